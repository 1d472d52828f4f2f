/*
 * Carries a coin event: the channel it came in on, and the board, which is 0 unless the caller
 * passes another value.
 */
namespace Dalvidex.WinUI.Controls;

public sealed class CabinetCoinEventArgs : EventArgs
{
    public CabinetCoinEventArgs(byte channel, int board = 0)
    {
        Channel = channel;
        Board = board;
    }

    public byte Channel { get; }

    /// <summary>
    /// The cabinet board the coin arrived on. Single-board titles always report board 0.
    /// </summary>
    public int Board { get; }
}
