/*
 * Takes and restores snapshots of the running machine through its host: save states of the whole
 * machine and snapshots of its battery-backed memory, kept in the machine's own snapshot folder.
 * The host does the work on its engine thread and posts a "message|stamp" result; a poll shows each
 * new result and re-reads the folder. Restoring a battery power-cycles the machine onto it, so both
 * restores ask first.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dalvidex.WinUI;

/// <summary>
/// Save states and battery snapshots of the running machine.
/// </summary>
public sealed class SnapshotsWindow : Window
{
    /// <summary>
    /// How often the window polls the host for a new snapshot result. A result therefore appears on
    /// screen at most about a quarter second after the host posts it.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(250);

    private readonly EmulatorHost _host;
    private readonly string _folder;
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Single, MinHeight = 220, MaxHeight = 360 };
    private readonly Button _restore = new() { Content = "Restore...", IsEnabled = false };
    private readonly Button _delete = new() { Content = "Delete", IsEnabled = false };
    private readonly TextBlock _result = SecondaryWindowLayout.Caption(string.Empty);
    private readonly DispatcherQueueTimer _timer;
    /// <summary>The last result shown, stamp included, so the same result is not shown twice.</summary>
    private string? _seenResult;

    public SnapshotsWindow(EmulatorHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        _folder = ArchivedSnapshot.FolderFor(host.BatterySramPath);
        // Starting from the host's current result keeps a result posted before the window opened
        // from being shown as new. Only results posted later appear.
        _seenResult = host.LastSnapshotResult;
        Title = "Snapshots";

        var saveState = new Button { Content = "Save state" };
        saveState.Click += (_, _) => Take(battery: false);
        var saveBattery = new Button { Content = "Snapshot the battery" };
        saveBattery.Click += (_, _) => Take(battery: true);
        _restore.Click += async (_, _) => await RestoreAsync();
        _delete.Click += (_, _) => Delete();
        // Restore and Delete are enabled only while a snapshot row is selected. Both handlers also
        // check the selection themselves and return when there is none.
        _list.SelectionChanged += (_, _) => _restore.IsEnabled = _delete.IsEnabled = _list.SelectedItem is ArchivedSnapshot;

        Content = SecondaryWindowLayout.Root(SecondaryWindowLayout.Stack(16,
            SecondaryWindowLayout.Title("Snapshots"),
            SecondaryWindowLayout.Caption(
                "A save state is the whole machine at one instant: processor, memory and devices, so "
                + "restoring it carries on from that very moment. A battery snapshot is only the "
                + "battery-backed memory, the meters and settings the ROM keeps across power cuts; "
                + "restoring it power-cycles the machine onto that memory."),
            SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(10,
                SecondaryWindowLayout.Header("TAKE"),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { saveState, saveBattery } })),
            SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(10,
                SecondaryWindowLayout.Header("KEPT FOR THIS MACHINE"),
                _list,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _restore, _delete } })),
            _result));

        // The list is filled once here. After that it is re-read after each delete and after each
        // new host result.
        Reload();
        // The timer is created on this window's dispatcher queue, so ShowResult runs on the UI
        // thread and can set the controls directly.
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = RefreshInterval;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => ShowResult();
        _timer.Start();
        // Stopping the timer on close ends the polling of the host once the window is gone.
        Closed += (_, _) => _timer.Stop();
        DalvidexWindowChrome.PrepareSecondary(this, 620, 720);
    }

    /// <summary>
    /// Take only queues the request. The host writes the file on its engine thread and reports
    /// through LastSnapshotResult, which ShowResult picks up before reloading the list.
    /// </summary>
    private void Take(bool battery)
    {
        try
        {
            // The folder may not exist yet for a machine never snapshotted. CreateDirectory does
            // nothing when the folder is already there.
            Directory.CreateDirectory(_folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _result.Text = "The snapshot folder cannot be created: " + ex.Message;
            return;
        }
        string path = ArchivedSnapshot.NewPath(_folder, battery, DateTime.Now);
        if (battery)
        {
            _host.RequestBatterySnapshot(path);
        }
        else
        {
            _host.RequestSaveState(path);
        }
        // This text stays until a later tick replaces it with the host's result.
        _result.Text = battery ? "Taking a battery snapshot..." : "Saving the machine's state...";
    }

    private async Task RestoreAsync()
    {
        if (_list.SelectedItem is not ArchivedSnapshot snapshot)
        {
            return;
        }
        // The dialog takes its XamlRoot from this window's content, so it opens over this window.
        var confirm = new ContentDialog
        {
            Title = snapshot.IsBattery ? "Restore this battery?" : "Restore this save state?",
            Content = snapshot.IsBattery
                ? "The machine power-cycles onto the battery memory taken at " + $"{snapshot.SavedAt:HH:mm:ss on dd MMM yyyy}. "
                  + "Its meters and settings go back to that moment; what they hold now is lost unless it was snapshotted."
                : "The running machine is replaced by the one saved at " + $"{snapshot.SavedAt:HH:mm:ss on dd MMM yyyy}. "
                  + "The game in progress now is lost unless it was saved.",
            PrimaryButtonText = "Restore",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
        };
        // Any answer other than the Restore button, including dismissing the dialog, leaves the
        // running machine as it is.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        if (snapshot.IsBattery)
        {
            // No result is posted for this one: the machine restarts on the file instead.
            _host.RequestRestoreBattery(snapshot.Path);
            // No result follows this request, so this text stays until some later result arrives.
            _result.Text = "The machine is power-cycling onto the battery snapshot.";
        }
        else
        {
            _host.RequestRestoreState(snapshot.Path);
            _result.Text = "Restoring the save state...";
        }
    }

    private void Delete()
    {
        if (_list.SelectedItem is not ArchivedSnapshot snapshot)
        {
            return;
        }
        try
        {
            File.Delete(snapshot.Path);
            _result.Text = "Deleted " + Path.GetFileName(snapshot.Path) + ".";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _result.Text = "Could not delete the snapshot: " + ex.Message;
        }
        // Reload runs whether or not the delete succeeded, so the list follows what is on disk
        // either way. A read error then replaces the delete message.
        Reload();
    }

    private void Reload()
    {
        try
        {
            _list.ItemsSource = ArchivedSnapshot.Scan(_folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On a read error the list keeps whatever it showed before.
            _result.Text = "The snapshot folder cannot be read: " + ex.Message;
        }
    }

    /// <summary>The host's result carries a stamp after the bar, so a repeated message still counts as new.</summary>
    private void ShowResult()
    {
        string? result = _host.LastSnapshotResult;
        // A result equal to the last one seen is not new. The stamp after the bar makes two equal
        // messages differ, so "Saved|12" followed by "Saved|13" is shown twice.
        if (result is null || result == _seenResult)
        {
            return;
        }
        _seenResult = result;
        // The last bar is taken, so a message that itself contains a bar keeps it: "a|b|7" shows
        // "a|b". A result with no bar is shown whole.
        int bar = result.LastIndexOf('|');
        _result.Text = bar < 0 ? result : result[..bar];
        // Re-reading on each new result brings in the file that a save has just written.
        Reload();
    }
}
