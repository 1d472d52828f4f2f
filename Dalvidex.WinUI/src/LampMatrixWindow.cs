/*
 * Shows one board's lamp matrix live: sixteen rows of thirty-two lamp drives, lit as the running
 * machine drives them. Cells the board's catalogue names carry an outline and the lamp's name in
 * their tooltip. Clicking a cell copies its lamp reference, the catalogue name or else the rNcM
 * address, for the lamp picker's Paste. A repeating timer re-reads the owner's lamp states, and the
 * board picker lists the host and each station of a linked cabinet.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Core.Devices;

namespace Dalvidex.WinUI;

/// <summary>
/// The lamp matrix of the running machine, one board at a time.
/// </summary>
public sealed class LampMatrixWindow : Window
{
    /// <summary>
    /// The matrix is fixed at 16 rows by 32 columns, so one uint per row covers every column, one
    /// bit per lamp drive.
    /// </summary>
    private const int Rows = 16;
    private const int Columns = 32;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(100);

    private readonly MainWindow _owner;
    private readonly IReadOnlyList<(int Board, string Label)> _boards;
    /// <summary>
    /// Indexed [row, column]. BuildMatrix fills every cell before ShowBoard or Refresh reads it,
    /// which is why the constructor builds the grid before its first ShowBoard call.
    /// </summary>
    private readonly Border[,] _cells = new Border[Rows, Columns];
    private readonly TextBlock _catalogue = SecondaryWindowLayout.Caption(string.Empty);
    private readonly TextBlock _readout = SecondaryWindowLayout.Caption(string.Empty);
    private readonly SolidColorBrush _lit = Brush("LampOnBrush");
    private readonly SolidColorBrush _dark = Brush("LampOffBrush");
    private readonly SolidColorBrush _named = Brush("AccentBrush");
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Empty until ShowBoard loads the selected board's catalogue. CopyReference reads whatever
    /// ShowBoard last stored here.
    /// </summary>
    private IReadOnlyDictionary<string, CabinetLampDefinition> _lamps = new Dictionary<string, CabinetLampDefinition>();
    private int _board;

    public LampMatrixWindow(MainWindow owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        // The list may be empty. Then no board matches and the window falls back to board 0.
        _boards = owner.LampMatrixBoards();
        // The board in focus when it is listed, else the first.
        _board = _boards.Any(entry => entry.Board == owner.ActiveBoard)
            ? owner.ActiveBoard
            : _boards.Count > 0 ? _boards[0].Board : 0;
        Title = "Lamp matrix";

        var root = SecondaryWindowLayout.Stack(12,
            SecondaryWindowLayout.Title("Lamp matrix"),
            SecondaryWindowLayout.Caption(
                "Each cell is one lamp drive, lit while the machine drives it. Outlined cells are named "
                + "in the board's lamp catalogue. Click a cell to copy its lamp reference; Paste in a "
                + "lamp's properties binds it."));
        // The picker appears only when there is more than one board to choose between. Otherwise
        // the window stays on the board chosen above.
        if (_boards.Count > 1)
        {
            var picker = new ComboBox { Header = "Machine", MinWidth = 220, ItemsSource = _boards.Select(entry => entry.Label).ToArray() };
            // FindIndex gives -1 when no entry matches. Math.Max turns that into the first entry,
            // so the picker never starts with no selection.
            picker.SelectedIndex = Math.Max(0, _boards.ToList().FindIndex(entry => entry.Board == _board));
            picker.SelectionChanged += (_, _) =>
            {
                // SelectedIndex can be -1 while the selection is cleared. The range check keeps
                // that from indexing _boards.
                if (picker.SelectedIndex >= 0 && picker.SelectedIndex < _boards.Count)
                {
                    ShowBoard(_boards[picker.SelectedIndex].Board);
                }
            };
            root.Children.Add(picker);
        }
        root.Children.Add(_catalogue);
        root.Children.Add(SecondaryWindowLayout.Panel(BuildMatrix()));
        root.Children.Add(_readout);
        Content = SecondaryWindowLayout.Root(root);

        // Runs after the grid exists and before the timer starts. The first paint therefore comes
        // from ShowBoard's own Refresh rather than the first tick.
        ShowBoard(_board);
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = RefreshInterval;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Stopping the timer on close ends the 100 ms reads of the owner's lamp states for a
        // window that is gone.
        Closed += (_, _) => _timer.Stop();
        DalvidexWindowChrome.PrepareSecondary(this, 820, 640);
    }

    private static SolidColorBrush Brush(string key) => (SolidColorBrush)Application.Current.Resources[key];

    /// <summary>
    /// The grid is one row and one column larger than the matrix. Lamp (row, column) sits at grid
    /// (row + 1, column + 1), so lamp r3c5 goes to grid row 4, column 6.
    /// </summary>
    private Grid BuildMatrix()
    {
        // Row 0 and column 0 hold the row and column numbers.
        var grid = new Grid { RowSpacing = 2, ColumnSpacing = 2 };
        for (int row = 0; row <= Rows; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (int column = 0; column <= Columns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        for (int column = 0; column < Columns; column++)
        {
            Place(grid, SecondaryWindowLayout.Caption(column.ToString()), 0, column + 1);
        }
        for (int row = 0; row < Rows; row++)
        {
            Place(grid, SecondaryWindowLayout.Caption(row.ToString()), row + 1, 0);
            for (int column = 0; column < Columns; column++)
            {
                var cell = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Background = _dark };
                // A for loop's variable is shared across iterations. Without these copies, every
                // Tapped handler would see the loop's final row and column.
                int cellRow = row, cellColumn = column;
                cell.Tapped += (_, _) => CopyReference(cellRow, cellColumn);
                _cells[row, column] = cell;
                Place(grid, cell, row + 1, column + 1);
            }
        }
        return grid;
    }

    private static void Place(Grid grid, FrameworkElement child, int row, int column)
    {
        Grid.SetRow(child, row);
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    private void ShowBoard(int board)
    {
        _board = board;
        // ShowBoard is also called on each picker change. It swaps in the new board's catalogue
        // and redraws every outline and tooltip, so nothing from the previous board remains.
        _lamps = _owner.LampsForBoard(board);
        _catalogue.Text = _owner.BoardHasOwnLampTable(board)
            ? "Lamp names from this program's own lamp table."
            : "Lamp names from the default catalogue: this program declares no table of its own.";
        for (int row = 0; row < Rows; row++)
        {
            for (int column = 0; column < Columns; column++)
            {
                var name = MainWindow.NamedLampAt(_lamps, row, column);
                // A null name marks an unnamed drive, which gets no brush and a zero border,
                // leaving only named lamps outlined.
                _cells[row, column].BorderBrush = name is null ? null : _named;
                _cells[row, column].BorderThickness = new Thickness(name is null ? 0 : 2);
                ToolTipService.SetToolTip(_cells[row, column], name is { } named
                    ? $"{named.DisplayName} ({named.Name}), row {row}, column {column}"
                    : $"row {row}, column {column}");
            }
        }
        // Repaints the new board's lit lamps at once instead of waiting up to one timer interval.
        Refresh();
    }

    private void Refresh()
    {
        // When the owner has no states for this board, only the readout changes. The cells keep
        // the colours of the last successful read.
        if (!_owner.TryGetBoardLampStates(_board, out IReadOnlyList<uint>? rows, out _) || rows is null)
        {
            _readout.Text = "This board is not running.";
            return;
        }
        int lit = 0;
        for (int row = 0; row < Rows; row++)
        {
            // A board reporting fewer than 16 rows has its missing rows treated as a zero drive
            // word, so they show dark.
            uint drive = row < rows.Count ? rows[row] : 0;
            for (int column = 0; column < Columns; column++)
            {
                // Column N reads bit N of the row's word. A drive of 0x5 lights columns 0 and 2.
                bool on = (drive & (1u << column)) != 0;
                lit += on ? 1 : 0;
                _cells[row, column].Background = on ? _lit : _dark;
            }
        }
        // Picks singular or plural: one lit gives "1 lamp drive is on.", three give "3 lamp drives
        // are on."
        _readout.Text = $"{lit} lamp drive{(lit == 1 ? " is" : "s are")} on.";
    }

    private void CopyReference(int row, int column)
    {
        var name = MainWindow.NamedLampAt(_lamps, row, column);
        // Uses the catalogue name when the cell has one. Otherwise it builds an address, so an
        // unnamed cell at row 3, column 12 copies as "r3c12".
        string reference = name?.Name ?? $"r{row}c{column}";
        _owner.CopyLampText(reference, name is { } named
            ? $"Copied lamp '{named.Name}' ({named.DisplayName}). Paste binds it in a lamp's properties."
            : $"Copied the unnamed lamp at row {row}, column {column}.");
        _readout.Text = "Copied " + reference + ".";
    }
}
