/*
 * Opens and shuts the cabinet's doors and turns its service keys on the running machine. Each
 * door and key is a switch that holds its input through the host, the same inputs the function
 * keys press. A half-second poll of the host's snapshot shows what the machine actually reads, so
 * a door changed from the keyboard shows here too; a switch the user has just moved is left alone
 * until the machine reads it as asked.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Dalvidex.WinUI;

/// <summary>
/// The cabinet's doors and the attendant's keys and switches, for the running machine.
/// </summary>
public sealed class DoorsAndKeysWindow : Window
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The door switches, by cabinet input. A door's switch is closed, its input held down, while
    /// the door is shut.
    /// </summary>
    private static readonly (string Input, string Label)[] Doors =
    [
        ("cash-door", "Cash door"),
        ("serv-door", "Service door"),
        ("hopp-door", "Hopper door"),
    ];

    private static readonly (string Input, string Label)[] Keys =
    [
        ("refill", "Refill key"),
        ("test", "Test button"),
        ("topup", "Hopper top-up"),
        ("dump", "Hopper dump"),
    ];

    private readonly EmulatorHost _host;
    private readonly Dictionary<string, ToggleSwitch> _switches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>What the user last asked of each input, until the machine reads it that way.</summary>
    private readonly Dictionary<string, bool> _requested = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherQueueTimer _timer;
    /// <summary>Set while the poll moves a switch, so that move is not sent back to the machine.</summary>
    private bool _syncing;

    public DoorsAndKeysWindow(EmulatorHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        Title = "Doors and keys";

        var doors = SecondaryWindowLayout.Stack(10, Doors
            .Select(door => (UIElement)Switch(door.Input, door.Label, "Shut", "Open")).ToArray());
        var keys = SecondaryWindowLayout.Stack(10, Keys
            .Select(key => (UIElement)Switch(key.Input, key.Label, "Turned", "Off")).ToArray());
        Content = SecondaryWindowLayout.Root(SecondaryWindowLayout.Stack(16,
            SecondaryWindowLayout.Title("Doors and keys"),
            SecondaryWindowLayout.Caption(
                "These are the switches behind the cabinet's doors and the attendant's keys. The "
                + "ROM watches them: opening a door may stop play, log an event or start an audit, "
                + "and the keys open its refill, test and hopper routines. The function keys F3 to "
                + "F9 press the same switches while they are held."),
            SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(10, SecondaryWindowLayout.Header("DOORS"), doors)),
            SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(10, SecondaryWindowLayout.Header("KEYS AND SWITCHES"), keys))));

        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = RefreshInterval;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => ShowMachineState();
        _timer.Start();
        Closed += (_, _) => _timer.Stop();
        ShowMachineState();
        DalvidexWindowChrome.PrepareSecondary(this, 460, 640);
    }

    private ToggleSwitch Switch(string input, string label, string onContent, string offContent)
    {
        var toggle = new ToggleSwitch { Header = label, OnContent = onContent, OffContent = offContent };
        toggle.Toggled += (_, _) =>
        {
            if (_syncing)
            {
                return;
            }
            _requested[input] = toggle.IsOn;
            _host.SetInputState(input, toggle.IsOn);
        };
        _switches[input] = toggle;
        return toggle;
    }

    private void ShowMachineState()
    {
        if (!_host.TryGetSnapshot(out CabinetSnapshot snapshot))
        {
            return;
        }
        _syncing = true;
        try
        {
            foreach (var (input, toggle) in _switches)
            {
                if (!snapshot.InputStates.TryGetValue(input, out bool down))
                {
                    continue;
                }
                // A request still on its way to the machine keeps the switch where the user put it.
                if (_requested.TryGetValue(input, out bool asked))
                {
                    if (asked != down)
                    {
                        continue;
                    }
                    _requested.Remove(input);
                }
                toggle.IsOn = down;
            }
        }
        finally
        {
            _syncing = false;
        }
    }
}
