/*
 * Carries a cabinet input event: the input's name, a Down flag, and the board, which is 0 unless
 * the caller passes another value.
 */
namespace Dalvidex.WinUI.Controls;

public sealed class CabinetInputEventArgs : EventArgs
{
    public CabinetInputEventArgs(string input, bool down, int board = 0)
    {
        Input = input;
        Down = down;
        Board = board;
    }

    public string Input { get; }

    public bool Down { get; }

    /// <summary>
    /// The cabinet board the input arrived on. Single-board titles always report board 0.
    /// </summary>
    public int Board { get; }
}
