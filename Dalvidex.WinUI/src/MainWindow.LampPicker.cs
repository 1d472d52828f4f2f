/*
 * The lamp picker a lamp reference row opens: a flyout listing the board's named lamps with a live
 * lit dot, the whole matrix as a grid of cells, a text filter and a lit-only filter, Identify to
 * flash the element on the canvas, and Learn to rank the lamps that change while the machine runs.
 * OpenLampPicker builds the controls and hands them to a LampPickerScope, which handles their events; a timer
 * reads the board's lamp states while the flyout is open.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Core.Devices;
using Dalvidex.Editing;
using Shapes = Microsoft.UI.Xaml.Shapes;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>The picker's state: what it picks for, and the controls its handlers read.</summary>
    private sealed partial class LampPickerScope
    {
        public MainWindow owner = null!;
        public int board;
        public string elementId = null!;
        public Action<string> pick = null!;
        public Flyout flyout = null!;
        public TextBox search = null!;
        public CheckBox showLit = null!;
        public ToggleSwitch identify = null!;
        public ToggleSwitch learn = null!;
        public TextBlock learnStatus = null!;
        public StackPanel learnList = null!;
        public LampLearnRanking learnRanking = null!;
        public TextBlock namedEmpty = null!;
        public List<NamedLampPickerRow> namedRows = null!;
        public List<MatrixLampCell> matrixCells = null!;
        public DispatcherQueueTimer timer = null!;
    }

    /// <summary>The element whose adorner Identify is flashing, and the flash's phase.</summary>
    private DispatcherQueueTimer? _lampIdentifyTimer;
    private string? _lampIdentifyId;
    private bool _lampIdentifyLit;

    /// <summary>
    /// Opens the picker under <paramref name="anchor"/> for the element's board. Choosing a lamp
    /// calls <paramref name="pick"/> with its reference; "(none)", offered when
    /// <paramref name="allowNone"/>, picks the empty reference.
    /// </summary>
    private void OpenLampPicker(Button anchor, string elementId, string? current, bool allowNone, Action<string> pick)
    {
        int board = _editModel?.Find(elementId)?.Board ?? 0;
        IReadOnlyDictionary<string, CabinetLampDefinition> lamps = LampCatalogueFor(board);
        var picker = new LampPickerScope
        {
            owner = this,
            board = board,
            elementId = elementId,
            pick = pick,
            flyout = new Flyout { Placement = FlyoutPlacementMode.LeftEdgeAlignedTop },
            search = new TextBox { PlaceholderText = "Find by name or address, such as r2c11" },
            showLit = new CheckBox { Content = "Lit only" },
            identify = new ToggleSwitch { Header = "Identify", OnContent = "Flashing", OffContent = "Off" },
            learn = new ToggleSwitch { Header = "Learn", OnContent = "Watching", OffContent = "Off" },
            learnStatus = new TextBlock { Text = LearnIdleText, TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["CaptionStyle"] },
            learnList = new StackPanel { Spacing = 4 },
            learnRanking = new LampLearnRanking(),
            namedEmpty = new TextBlock { Visibility = Visibility.Collapsed },
            namedRows = new List<NamedLampPickerRow>(),
            matrixCells = new List<MatrixLampCell>(),
            timer = DispatcherQueue.CreateTimer(),
        };
        picker.timer.Interval = BindingPickerRefresh;
        picker.timer.IsRepeating = true;

        void Choose(string lamp)
        {
            pick(lamp);
            picker.flyout.Hide();
        }

        var named = new StackPanel { Spacing = 2 };
        if (allowNone)
        {
            var none = new Button { Content = "(none)", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            none.Click += (_, _) => Choose(string.Empty);
            named.Children.Add(none);
        }
        foreach (CabinetLampDefinition lamp in lamps.Values.OrderBy(lamp => lamp.MatrixRow).ThenBy(lamp => lamp.MatrixColumn))
        {
            var dot = new Shapes.Ellipse { Width = 10, Height = 10, Fill = ResourceBrush("LampOffBrush"), VerticalAlignment = VerticalAlignment.Center };
            var label = new TextBlock
            {
                Text = $"{lamp.DisplayName}  ({lamp.Name}, r{lamp.MatrixRow}c{lamp.MatrixColumn})",
                FontWeight = string.Equals(lamp.Name, current, StringComparison.OrdinalIgnoreCase) ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var row = new Button
            {
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { dot, label } },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            string chosen = lamp.Name;
            row.Click += (_, _) => Choose(chosen);
            named.Children.Add(row);
            picker.namedRows.Add(new NamedLampPickerRow
            {
                Slug = lamp.Name,
                DisplayName = lamp.DisplayName,
                MatrixRow = lamp.MatrixRow,
                MatrixColumn = lamp.MatrixColumn,
                Container = row,
                Dot = dot,
            });
        }
        named.Children.Add(picker.namedEmpty);

        // The whole matrix, sixteen rows of thirty-two drives; only named cells can be bound.
        var matrix = new Grid { RowSpacing = 1, ColumnSpacing = 1 };
        for (int row = 0; row < 16; row++)
        {
            matrix.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (int column = 0; column < 32; column++)
        {
            matrix.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        for (int row = 0; row < 16; row++)
        {
            for (int column = 0; column < 32; column++)
            {
                var name = NamedLampAt(lamps, row, column);
                var cell = new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5), Background = ResourceBrush("LampOffBrush") };
                ToolTipService.SetToolTip(cell, name is { } lamp ? $"{lamp.DisplayName} ({lamp.Name}), r{row}c{column}" : $"r{row}c{column}");
                if (name is { } bindable)
                {
                    cell.BorderBrush = ResourceBrush("AccentBrush");
                    cell.BorderThickness = new Thickness(1);
                    cell.Tapped += (_, _) => Choose(bindable.Name);
                }
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, column);
                matrix.Children.Add(cell);
                picker.matrixCells.Add(new MatrixLampCell(row, column, name?.Name!, name?.DisplayName!, cell));
            }
        }

        picker.search.TextChanged += picker.OnSearchChanged;
        picker.showLit.Checked += picker.OnShowLitChecked;
        picker.showLit.Unchecked += picker.OnShowLitUnchecked;
        picker.identify.Toggled += picker.OnIdentifyToggled;
        picker.learn.Toggled += picker.OnLearnToggled;
        picker.timer.Tick += picker.OnTimerTick;
        picker.flyout.Opened += picker.OnFlyoutOpened;
        picker.flyout.Closed += picker.OnFlyoutClosed;

        var toggles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { picker.identify, picker.learn } };
        picker.flyout.Content = new ScrollViewer
        {
            MaxHeight = 560,
            Width = 420,
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    picker.search,
                    picker.showLit,
                    named,
                    matrix,
                    toggles,
                    picker.learnStatus,
                    picker.learnList,
                },
            },
        };
        picker.ApplyFilter();
        picker.flyout.ShowAt(anchor);
    }

    /// <summary>Flashes the element's adorner on the canvas until StopLampIdentify.</summary>
    private void StartLampIdentify(string elementId)
    {
        StopLampIdentify();
        _lampIdentifyId = elementId;
        _lampIdentifyTimer = DispatcherQueue.CreateTimer();
        _lampIdentifyTimer.Interval = LampIdentifyBlink;
        _lampIdentifyTimer.IsRepeating = true;
        _lampIdentifyTimer.Tick += (_, _) =>
        {
            _lampIdentifyLit = !_lampIdentifyLit;
            ShowLampIdentify();
        };
        _lampIdentifyTimer.Start();
    }

    /// <summary>Ends any flash and leaves the adorner clear; harmless when none is running.</summary>
    private void StopLampIdentify()
    {
        _lampIdentifyTimer?.Stop();
        _lampIdentifyTimer = null;
        _lampIdentifyLit = false;
        ShowLampIdentify();
        _lampIdentifyId = null;
    }

    private void ShowLampIdentify()
    {
        // An element on another board, or a layer being rebuilt, has no adorner to flash.
        if (_lampIdentifyId is { } id && _adorners.TryGetValue(id, out var adorner))
        {
            adorner.Fill = _lampIdentifyLit
                ? new SolidColorBrush(ResourceBrush("AccentBrush").Color) { Opacity = 0.5 }
                : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }
    }

    /// <summary>
    /// One board's lamp matrix rows and named lamp states from the latest snapshot: the host
    /// board's own, or a station's. False when the board is not in the snapshot.
    /// </summary>
    private bool TryGetLampStates(int board, out IReadOnlyList<uint> rows, out IReadOnlyDictionary<string, bool> named)
    {
        rows = Array.Empty<uint>();
        named = new Dictionary<string, bool>();
        if (!_host.TryGetSnapshot(out CabinetSnapshot snapshot))
        {
            return false;
        }
        if (snapshot.Boards.FirstOrDefault(station => station.Board == board) is { } station)
        {
            rows = station.LampMatrix;
            named = station.NamedLamps;
            return true;
        }
        if (board != (_layout?.HostBoard()?.Board ?? 0))
        {
            return false;
        }
        rows = snapshot.LampMatrix;
        named = snapshot.NamedLamps;
        return true;
    }

    /// <summary>Lights each named row's dot and each matrix cell as the machine drives it.</summary>
    private void RefreshLampPicker(List<NamedLampPickerRow> rows, List<MatrixLampCell> cells, IReadOnlyList<uint> matrix, IReadOnlyDictionary<string, bool> named)
    {
        SolidColorBrush on = ResourceBrush("LampOnBrush");
        SolidColorBrush off = ResourceBrush("LampOffBrush");
        foreach (NamedLampPickerRow row in rows)
        {
            row.Lit = named.TryGetValue(row.Slug, out bool lit) && lit;
            row.Dot.Fill = row.Lit ? on : off;
        }
        foreach (MatrixLampCell cell in cells)
        {
            bool lit = cell.Row < matrix.Count && (matrix[cell.Row] & (1u << cell.Column)) != 0;
            cell.Cell.Background = lit ? on : off;
        }
    }
}
