/*
 * Runs a soak test on a second machine built from the open cabinet's ROM, separate from the
 * cabinet being played. The constructor lays out the controls and wires Run, Stop and window close
 * to one shared cancellation source. RunAsync copies the ROM settings on the UI thread, then
 * builds and drives the machine on a worker. Progress is posted back through the dispatcher queue,
 * and the formatted report is shown when the worker returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Dalvidex.WinUI;

/// <summary>
/// Soaks a separate machine from the open game, end to end, and reports on it.
/// </summary>
/// <remarks>
/// This opens *its own* machine from the same ROM rather than borrowing the
/// cabinet the player is using, so the open cabinet is untouched. The run
/// runs off the UI thread; the window stays responsive.
/// </remarks>
public sealed class SoakTestWindow : Window
{
    /// <summary>
    /// Starting value of the games box, and the count used when the box has been cleared.
    /// </summary>
    private const int DefaultSpins = 60;

    /// <summary>
    /// NumberBox holds a double, which becomes NaN when the user empties it, so RunAsync checks for
    /// NaN before rounding.
    /// </summary>
    private readonly NumberBox _spins = new()
    {
        Value = DefaultSpins, Minimum = 1, Maximum = 100000,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        Width = 160,
    };
    private readonly Button _run = new() { Content = "Run soak" };
    private readonly Button _stop = new() { Content = "Stop", IsEnabled = false };
    /// <summary>
    /// Maximum 1 only fills the bar until a run sets Maximum to its game count.
    /// </summary>
    private readonly ProgressBar _progress =
        new() { Minimum = 0, Maximum = 1, Value = 0 };
    private readonly TextBlock _state = SecondaryWindowLayout.Caption("Idle.");
    private readonly TextBox _report = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        FontFamily = new FontFamily("Consolas"),
        FontSize = 12,
        MinHeight = 300,
        Text = "No run yet.",
    };

    /// <summary>
    /// Non-null exactly while a run is in flight, so it also serves as the busy flag at the top of
    /// RunAsync. Stop and Closed cancel through it.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public SoakTestWindow()
    {
        Title = "Soak test";
        // Horizontal scrolling too: the report's lines are not wrapped.
        ScrollViewer.SetHorizontalScrollBarVisibility(
            _report, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(
            _report, ScrollBarVisibility.Auto);

        // RunAsync catches its own failures, so this async handler does not rethrow into the UI.
        _run.Click += async (_, _) => await RunAsync();
        _stop.Click += (_, _) => _cancellation?.Cancel();

        StackPanel controls = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        controls.Children.Add(new TextBlock
        {
            Text = "Games",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (SolidColorBrush)Application.Current.Resources["TextPrimaryBrush"],
        });
        controls.Children.Add(_spins);
        controls.Children.Add(_run);
        controls.Children.Add(_stop);

        Grid root = new()
        {
            Padding = new Thickness(16),
            RowSpacing = 10,
        };
        // Five auto-sized rows, except the last, which takes the remaining height so the report
        // grows with the window.
        for (int i = 0; i < 5; i++)
        {
            root.RowDefinitions.Add(new RowDefinition
            {
                Height = i == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
            });
        }

        TextBlock intro = SecondaryWindowLayout.Caption(
            "Boots a separate machine from the same ROM and plays it, trapping "
            + "the ways it can go wrong. The cabinet you are playing is untouched. "
            + "A run of 60 games takes a minute or so of real time.");
        intro.TextWrapping = TextWrapping.Wrap;
        Add(root, 0, SecondaryWindowLayout.Title("Soak test"));
        Add(root, 1, intro);
        Add(root, 2, controls);
        Add(root, 3, Stack(_progress, _state));
        Add(root, 4, _report);
        Content = root;

        DalvidexWindowChrome.PrepareSecondary(this, 820, 700);

        // A run still in flight is cancelled once the window goes.
        Closed += (_, _) => _cancellation?.Cancel();
    }

    private static void Add(
        Grid grid, int row, FrameworkElement child)
    {
        Grid.SetRow(child, row);
        grid.Children.Add(child);
    }

    private static StackPanel Stack(params FrameworkElement[] children)
    {
        StackPanel panel = new() { Spacing = 6 };
        foreach (FrameworkElement child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Captures inputs, runs the soak on a worker, shows the report, and always restores the idle
    /// state in finally.
    /// </summary>
    private async Task RunAsync()
    {
        // A second click while a run is active does nothing.
        if (_cancellation is not null)
        {
            return;
        }

        MainWindow? main = MainWindow.Instance;
        CabinetProfile? profile = main?.MachineProfile;
        // An empty RomPath counts the same as having no profile at all.
        if (profile is null || profile.RomPath.Length == 0)
        {
            _state.Text = "There is no machine open to soak.";
            return;
        }

        // Capture what the worker needs now; the open cabinet can be
        // swapped while this run is in flight.
        string romPath = profile.RomPath;
        string compactFlashRoot = profile.CompactFlashRoot;
        // Rounded to a whole count, so 12.6 gives 13; Math.Round rounds halves to even, so 2.5
        // gives 2.
        int games = (int)Math.Round(double.IsNaN(_spins.Value)
            ? DefaultSpins
            : _spins.Value);

        _cancellation = new CancellationTokenSource();
        _run.IsEnabled = false;
        _stop.IsEnabled = true;
        _progress.Maximum = games;
        _progress.Value = 0;
        _state.Text = "Booting the machine...";
        _report.Text = "Running.";

        CancellationToken token = _cancellation.Token;
        // The worker must not touch controls, so it reaches the UI only through this captured
        // queue.
        DispatcherQueue queue = DispatcherQueue;

        try
        {
            // If the token is already cancelled before the delegate starts, the task ends
            // cancelled and the await throws into the catch below.
            string report = await Task.Run(() =>
            {
                // Built here, on the worker: the machine is not for the UI thread.
                Core.Machine machine = new(
                    Core.Memory.S19Image.Load(romPath),
                    compactFlashRoot,
                    enkaAttached: true);
                // The runner reports progress through the Progress callback and polls
                // CancellationRequested, so Stop takes effect at the runner's next check.
                Core.Soak.SoakRunner runner = new(machine)
                {
                    Progress = (played, requested) => queue.TryEnqueue(() =>
                    {
                        _progress.Value = played;
                        _state.Text = $"Played {played:N0} of {requested:N0} games.";
                    }),
                    // Reads the captured token, not the window's field.
                    CancellationRequested = () => token.IsCancellationRequested,
                };
                // Only the formatted text crosses back to the UI thread.
                return Core.Soak.SoakReport.Format(runner.Run(games));
            }, token);

            _report.Text = report;
            // Pass is detected by an ordinal search for this exact text, spacing included, so it
            // has to match what SoakReport.Format writes; anything else counts as findings.
            _state.Text = report.Contains("RESULT           PASS", StringComparison.Ordinal)
                ? "Finished: every invariant held."
                : "Finished: see the findings below.";
        }
        catch (Exception ex)
        {
            // The full exception, with its stack trace, goes to the report; the short message goes
            // to the state line.
            _report.Text = ex.ToString();
            _state.Text = "The run stopped: " + ex.Message;
        }
        finally
        {
            // Runs on the UI thread after the await. Clearing the field is what lets the next Run
            // click through.
            _cancellation.Dispose();
            _cancellation = null;
            _run.IsEnabled = true;
            _stop.IsEnabled = false;
        }
    }
}
