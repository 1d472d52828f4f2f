/*
 * Turns CPU cycles into ticks of a 16-bit counter and reports reference events. Advance divides
 * the cycles by a prescaler and clock-source divider taken from TMR, carrying the leftover cycles
 * between calls. AdvanceTicks then moves TCN toward TRR, latches a reference event in TER and
 * counts it in ReferenceEventCount. After each event the counter either restarts at zero or runs
 * on with 16-bit wrap, as set by the free-run/restart bit. The interrupt callback follows the TER
 * event bit gated by the ORI bit of TMR.
 */
using System.IO;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

public sealed class Mcf5206eTimer
{
    public const byte ReferenceEvent = 0x02;

    private const ushort ResetEnable = 0x0001;
    private const ushort ClockMask = 0x0006;
    private const ushort FreeRunRestart = 0x0008;
    private const ushort OutputReferenceInterrupt = 0x0010;

    private readonly Action<bool> _interruptRequest;
    /// <summary>
    /// Holds cycles not yet forming a whole tick; it is discarded whenever the counter stops, is
    /// cleared or its divisor configuration changes.
    /// </summary>
    private long _dividerRemainder;

    public Mcf5206eTimer(Action<bool> interruptRequest)
    {
        _interruptRequest = interruptRequest ?? throw new ArgumentNullException(nameof(interruptRequest));
        Reset();
    }

    public ushort Tmr { get; private set; }
    public ushort Trr { get; private set; }
    public ushort Tcr { get; private set; }
    public ushort Tcn { get; private set; }
    public byte Ter { get; private set; }
    public long ReferenceEventCount { get; private set; }
    public bool InterruptAsserted => (Ter & ReferenceEvent) != 0 && (Tmr & OutputReferenceInterrupt) != 0;

    public void Reset()
    {
        Tmr = 0;
        Trr = ushort.MaxValue;
        Tcr = 0;
        Tcn = 0;
        Ter = 0;
        ReferenceEventCount = 0;
        _dividerRemainder = 0;
        _interruptRequest(false);
    }

    public void Advance(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        long timerDivider = Divider;
        // Nothing counts while the RST enable bit is clear or the clock field selects a zero
        // divider.
        if ((Tmr & ResetEnable) == 0 || timerDivider == 0 || cycles == 0)
            return;

        // The remainder is added before dividing so that fractional ticks carry across calls. For
        // example, with a divider of 16, a remainder of 10 and a step of 40 cycles, 50 cycles give
        // 3 ticks with 2 left over.
        long devicePeriod = _dividerRemainder + cycles;
        long ticks = devicePeriod / timerDivider;
        _dividerRemainder = devicePeriod - ticks * timerDivider;
        if (ticks != 0)
            AdvanceTicks(ticks);
    }

    internal void WriteTmr(ushort value)
    {
        // Mask 0xff06 covers the prescaler byte and the clock field; changing only other bits,
        // such as restart or ORI, keeps the partial tick.
        bool divisorConfigurationChanged = ((Tmr ^ value) & 0xff06) != 0;
        Tmr = value;
        if ((Tmr & ResetEnable) == 0)
        {
            Tcn = 0;
            _dividerRemainder = 0;
        }
        else if (divisorConfigurationChanged)
        {
            _dividerRemainder = 0;
        }
        UpdateInterrupt();
    }

    internal void WriteTrr(ushort value) => Trr = value;

    /// <summary>
    /// The written value is not taken; any write zeroes TCN and the partial tick.
    /// </summary>
    internal void WriteTcn()
    {
        Tcn = 0;
        _dividerRemainder = 0;
    }

    internal void WriteTer(byte value)
    {
        // Write-one-to-clear: only the event bits set in value are cleared.
        Ter &= unchecked((byte)~value);
        UpdateInterrupt();
    }

    /// <summary>
    /// Clock field 1 gives 1 cycle and 2 gives 16; 0 and 3 give zero, which stops counting. The
    /// result is then multiplied by prescaler + 1. For example, TMR 0x0305 has clock field 2 and
    /// prescaler 3, so one tick costs 4 * 16 = 64 cycles.
    /// </summary>
    private long Divider
    {
        get
        {
            int clock = (Tmr & ClockMask) >> 1;
            int timerClockPeriod = clock switch { 1 => 1, 2 => 16, _ => 0 };
            return timerClockPeriod == 0 ? 0 : ((Tmr >> 8) + 1L) * timerClockPeriod;
        }
    }

    private void AdvanceTicks(long ticks)
    {
        // Ticks needed to pass TRR from the current count. With TCN 0 and TRR 9 that is 10. If TCN
        // is already above TRR, the count must first wrap through 0x10000.
        long ticksToReference = Tcn <= Trr ? Trr - Tcn + 1L : 0x1_0000L - Tcn + Trr + 1L;
        if (ticks < ticksToReference)
        {
            Tcn = unchecked((ushort)(Tcn + ticks));
            return;
        }

        ticks -= ticksToReference;
        RecordReferenceEvents(1);
        // In restart mode each further TRR + 1 ticks is another event and TCN keeps the remainder.
        // For example, with TRR 9, TCN 0 and 25 ticks: 10 reach the first event, 15 remain, 15 /
        // 10 adds one more event, and TCN ends at 5.
        if ((Tmr & FreeRunRestart) != 0)
        {
            long count = (long)Trr + 1;
            long quotient = ticks / count;
            if (quotient != 0)
                RecordReferenceEvents(quotient);
            Tcn = unchecked((ushort)(ticks % count));
        }
        else
        {
            // In free-run mode the counter passes TRR and wraps at 16 bits, so further events come
            // once every 0x10000 ticks. With TRR 9, TCN 0 and 25 ticks, TCN ends at 10 + 15 = 25
            // after one event.
            long quotient = ticks / 0x1_0000L;
            if (quotient != 0)
                RecordReferenceEvents(quotient);
            Tcn = unchecked((ushort)(((long)Trr + 1 + (ticks % 0x1_0000L)) & 0xffff));
        }
        UpdateInterrupt();
    }

    private void RecordReferenceEvents(long count)
    {
        ReferenceEventCount += count;
        // The TER event bit stays set until firmware clears it through WriteTer;
        // ReferenceEventCount keeps counting regardless.
        Ter |= ReferenceEvent;
    }

    private void UpdateInterrupt() => _interruptRequest(InterruptAsserted);

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "TIMR");
        writer.Write(Tmr);
        writer.Write(Trr);
        writer.Write(Tcr);
        writer.Write(Tcn);
        writer.Write(Ter);
        writer.Write(ReferenceEventCount);
        writer.Write(_dividerRemainder);
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "TIMR");
        Tmr = reader.ReadUInt16();
        Trr = reader.ReadUInt16();
        Tcr = reader.ReadUInt16();
        Tcn = reader.ReadUInt16();
        Ter = reader.ReadByte();
        ReferenceEventCount = reader.ReadInt64();
        _dividerRemainder = reader.ReadInt64();
        UpdateInterrupt();
    }
}
