/*
 * Lists byte offsets of MCF5206e registers from the module base, and numbers its interrupt sources
 * in step with the Icr registers.
 */
namespace Dalvidex.Core.Devices;

/// <summary>Register offsets within the MCF5206e module base area.</summary>
public static class MbarRegisters
{
    public const uint Simr = 0x00;
    public const uint Marb = 0x06;
    /// <summary>
    /// Icr1 to Icr15 take one byte each, consecutive from 0x14 to 0x22, so IcrN sits at 0x13 + N.
    /// </summary>
    public const uint Icr1 = 0x14;
    public const uint Icr2 = 0x15;
    public const uint Icr3 = 0x16;
    public const uint Icr4 = 0x17;
    public const uint Icr5 = 0x18;
    public const uint Icr6 = 0x19;
    public const uint Icr7 = 0x1A;
    public const uint Icr8 = 0x1B;
    public const uint Icr9 = 0x1C;
    public const uint Icr10 = 0x1D;
    public const uint Icr11 = 0x1E;
    public const uint Icr12 = 0x1F;
    public const uint Icr13 = 0x20;
    public const uint Icr14 = 0x21;
    public const uint Icr15 = 0x22;
    public const uint Imr = 0x36;
    public const uint Ipr = 0x3A;
    public const uint Dcrr = 0x46;
    public const uint Dctr = 0x4A;
    public const uint Dcar0 = 0x4C;
    public const uint Dcmr0 = 0x50;
    public const uint Dccr0 = 0x57;
    /// <summary>
    /// Each chip-select group repeats every 0x0C bytes: Csar, Csmr and Cscr of group n sit at 0x64,
    /// 0x68 and 0x6E plus 0x0C times n, so Csar7 = 0x64 + 0x54 = 0xB8.
    /// </summary>
    public const uint Csar0 = 0x64;
    public const uint Csmr0 = 0x68;
    public const uint Cscr0 = 0x6E;
    public const uint Csar1 = 0x70;
    public const uint Csmr1 = 0x74;
    public const uint Cscr1 = 0x7A;
    public const uint Csar2 = 0x7C;
    public const uint Csmr2 = 0x80;
    public const uint Cscr2 = 0x86;
    public const uint Csar3 = 0x88;
    public const uint Csmr3 = 0x8C;
    public const uint Cscr3 = 0x92;
    public const uint Csar4 = 0x94;
    public const uint Csmr4 = 0x98;
    public const uint Cscr4 = 0x9E;
    public const uint Csar5 = 0xA0;
    public const uint Csmr5 = 0xA4;
    public const uint Cscr5 = 0xAA;
    public const uint Csar6 = 0xAC;
    public const uint Csmr6 = 0xB0;
    public const uint Cscr6 = 0xB6;
    public const uint Csar7 = 0xB8;
    public const uint Csmr7 = 0xBC;
    public const uint Cscr7 = 0xC2;
    public const uint Dmcr = 0xC6;
    /// <summary>
    /// These entries mark block starts: the timers are 0x20 apart, and the UARTs and DMA channels
    /// are 0x40 apart.
    /// </summary>
    public const uint Timer1Base = 0x100;
    public const uint Timer2Base = 0x120;
    public const uint Uart1Base = 0x140;
    public const uint Uart2Base = 0x180;
    public const uint Madr = 0x1E0;
    public const uint Mfdr = 0x1E4;
    public const uint Mbcr = 0x1E8;
    public const uint Mbsr = 0x1EC;
    public const uint Mbdr = 0x1F0;
    public const uint Dma0Base = 0x200;
    public const uint Dma1Base = 0x240;
}

/// <summary>
/// Each value equals the number of that source's Icr register above, so its offset is Icr1 + value
/// - 1; Timer1 = 9 gives 0x14 + 8 = 0x1C, which is Icr9.
/// </summary>
public enum Mcf5206eInterruptSource
{
    ExternalIrq1 = 1,
    ExternalIrq2 = 2,
    Timer1 = 9,
    Timer2 = 10,
    Mbus = 11,
    Uart1 = 12,
    Uart2 = 13,
    Dma0 = 14,
    Dma1 = 15
}
