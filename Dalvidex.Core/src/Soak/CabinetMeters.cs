using Dalvidex.Core.Memory;

namespace Dalvidex.Core.Soak;

/// <summary>
/// Reads the cabinet's credit meters from bus RAM.
/// </summary>
///
/// <remarks>
/// An averaging machine meters credits differently per product, so every read goes
/// through a <see cref="CabinetMeterMap"/> rather than a constant. Reads are live.
///
/// Where the map carries <c>AimPercentAddress</c> (mapped for the PTP ROM only), the
/// asked payback percentage is readable too.
/// </remarks>
public sealed class CabinetMeters
{
    /// <summary>
    /// Bus address of the cabinet's credit meter, for the PTP ROM.
    /// </summary>
    public const uint CreditAddress = 0x6011CB14;
    /// <summary>
    /// Bus address of the cabinet's stake meter, for the PTP ROM.
    /// </summary>
    public const uint StakeAddress = 0x6011CB10;
    /// <summary>Bus address of the bank meter (prizes paid), PTP ROM.</summary>
    public const uint BankAddress = 0x6011CB50;
    /// <summary>Bus address of the device-error/hopper byte (non-zero = fault latch), PTP ROM.</summary>
    public const uint DeviceErrorAddress = 0x60101D38;

    /// <summary>
    /// Bus address of the percentage-key word the running program latched, PTP ROM.
    /// </summary>
    public const uint PercentageKeyAddress = 0x6011CAFC;

    /// <summary>
    /// Bus address of the asked sold-payback percentage, PTP ROM.
    /// </summary>
    public const uint AimPercentAddress = 0x60101380;

    private readonly PlutoBus _bus;

    /// <summary>Reads the map for the image the machine was built from.</summary>
    public CabinetMeters(Machine machine)
        : this((machine ?? throw new ArgumentNullException(nameof(machine))).Bus,
            CabinetMeterMap.ForImage(machine.ImageSha256))
    {
    }

    /// <summary>
    /// Reads the cabinet's meters from a bus, under the map given — or the PTP ROM's
    /// when none is.
    /// </summary>
    /// <remarks>
    /// A caller wiring its own ROM should pass that ROM's map: another ROM's memory
    /// answers at the PTP addresses too.
    /// </remarks>
    public CabinetMeters(PlutoBus bus, CabinetMeterMap? map = null)
    {
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        Map = map ?? CabinetMeterMap.PTP;
    }

    /// <summary>The map the reads go through.</summary>
    public CabinetMeterMap Map { get; }

    /// <summary>
    /// The credit meter. Reads 0 when the map has none.
    /// </summary>
    public int Credit => Map.CreditAddress is { } address ? (int)_bus.ReadLong(address) : 0;

    /// <summary>
    /// The stake meter. Reads 0 when the map has none.
    /// </summary>
    public int Stake => Map.StakeAddress is { } address ? (int)_bus.ReadLong(address) : 0;

    /// <summary>The bank meter. Reads 0 when the map has none.</summary>
    public int Bank => Map.BankAddress is { } address ? (int)_bus.ReadLong(address) : 0;

    /// <summary>
    /// Whether the cabinet has faulted (the device-error byte reads non-zero). False when
    /// the map has no address.
    /// </summary>
    public bool DeviceErrorLatched
        => Map.DeviceErrorAddress is { } address && _bus.ReadByte(address) != 0;

    /// <summary>
    /// The percentage-key word the program latched for the current game. Reads 0 when the
    /// map has no address.
    /// </summary>
    public int PercentageKey
        => Map.PercentageKeyAddress is { } address ? _bus.ReadWord(address) : 0;

    /// <summary>
    /// The asked sold-payback percentage the game has copied this game. Null when the
    /// percentage key reads 0, the map has no address, or the copy reads 0 or less.
    /// </summary>
    public int? TargetPercent
    {
        get
        {
            if (PercentageKey == 0 || Map.AimPercentAddress is not { } address)
            {
                return null;
            }

            var value = _bus.ReadWord(address);

            return value > 0 ? value : null;
        }
    }
}
