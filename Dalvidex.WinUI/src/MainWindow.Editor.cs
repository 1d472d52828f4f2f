/*
 * Small editor members the property dock and the extract commands call: the selected element's
 * id, the reel window's fit to its symbols, and adding a lamp or button from sprite files. Several
 * of them run the program's own closure and state-machine classes, whose fields are declared here
 * beside them.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>The font family an LED display edit sets.</summary>
    private sealed partial class FontFamilyEdit
    {
        public string? value;
    }

    /// <summary>The element selected last, which single-element commands work on; null with nothing selected.</summary>
    private string? SelectedElementId => _selected.Count > 0 ? _selected[^1] : null;

    /// <summary>Fits the reel window's height to its symbols' true shape, keeping its win line.</summary>
    private void FitSymbolsToAspect(string id) =>
        new ReelWindowCommits { owner = this, id = id }.OnFitToWinLine(this, new RoutedEventArgs());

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
