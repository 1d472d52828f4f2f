/*
 * Small editor members the property dock, the extract commands and the key capture row call: the
 * selection by id, the reel window's fit to its symbols, the keys a layout shortcut may use, and
 * adding a lamp or button from sprite files. Several of them run the program's own closure and
 * state-machine classes, whose fields are declared here beside them.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Dalvidex.Editing;
using Dalvidex.Layout;
using Windows.System;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>The font family an LED display edit sets.</summary>
    private sealed partial class hg
    {
        public string? value;
    }

    /// <summary>The element selected last, which single-element commands work on; null with nothing selected.</summary>
    private string? SelectedElementId => _selected.Count > 0 ? _selected[^1] : null;

    /// <summary>Replaces the selection with <paramref name="ids"/> and redraws it.</summary>
    private void SetSelection(IEnumerable<string> ids)
    {
        _selected.Clear();
        _selected.AddRange(ids);
        OnSelectionChanged();
    }

    /// <summary>Fits the reel window's height to its symbols' true shape, keeping its win line.</summary>
    private void FitSymbolsToAspect(string id) =>
        new ReelWindowCommits { owner = this, id = id }.OnFitToWinLine(this, new RoutedEventArgs());

    private static bool IsModifierKey(VirtualKey key) => VirtualKeys.IsModifier((int)key);

    /// <summary>The modifiers held as a key is captured, as the mask a key chord stores.</summary>
    private static int CaptureModifiers() => HeldModifiers();

    /// <summary>
    /// Whether a layout shortcut may use the key: one a player can find by its name on the
    /// keyboard, so the shortcut shown on the button is one that can be pressed.
    /// </summary>
    private static bool PermittedAliasKey(uint key) =>
        !KeyChordRules.KeyName((int)key).StartsWith("key ", StringComparison.Ordinal);

    /// <summary>Adds a lamp, or a button, from a dark sprite file and an optional lit one.</summary>
    private Task AddSpriteElementAsync(bool asButton)
    {
        var machine = new AddSpriteStateMachine
        {
            builder = AsyncTaskMethodBuilder.Create(),
            owner = this,
            asButton = asButton,
            state = -1,
        };
        machine.builder.Start(ref machine);
        return machine.builder.Task;
    }
}
