namespace Dalvidex.Core.Devices;

/// <summary>
/// What each of a cabinet's two UARTs is attached to.
/// </summary>
public readonly record struct CabinetSerialWiring(
    UartAttachment Uart1,
    UartAttachment Uart2)
{
    /// <summary>
    /// Both channels on the cabinet's ccTalk port.
    /// </summary>
    public static CabinetSerialWiring CcTalkOnly { get; } =
        new(UartAttachment.CcTalk, UartAttachment.CcTalk);

    /// <summary>
    /// UART1 carries the link; UART2 stays on ccTalk.
    /// </summary>
    public static CabinetSerialWiring LinkOnUart1 { get; } =
        new(UartAttachment.Link, UartAttachment.CcTalk);

    /// <summary>
    /// UART2 carries the link; UART1 stays on ccTalk.
    /// </summary>
    public static CabinetSerialWiring LinkOnUart2 { get; } =
        new(UartAttachment.CcTalk, UartAttachment.Link);
}
