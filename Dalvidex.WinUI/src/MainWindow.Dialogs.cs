/*
 * Builds and shows the editor's modal dialogs and reads the clipboard. AskNewLayoutAsync assembles
 * a ContentDialog in code from two NumberBoxes, three preset buttons that write into those boxes,
 * and a pair of radio buttons. On Create it returns the size and start choice. ShowMessageAsync
 * waits for a single OK. PasteLampNameAsync trims the clipboard text and matches it against the
 * board's lamp catalogue without regard to case, reporting any refusal through SetStatus rather
 * than throwing. Every dialog is hosted on RootGrid's XamlRoot. The private enums and native
 * structs after them are declarations only, with no behaviour of their own.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Ask for the size of a new layout, from a preset or typed in, and whether it starts with every
    /// catalogue part laid out in a grid. Null when the dialog is cancelled.
    /// </summary>
    private async Task<(double Width, double Height, bool FillCatalogue)?> AskNewLayoutAsync()
    {
        // Starts at the Cabinet preset's width, so opening the dialog and pressing Create gives a
        // 980 x 1180 layout.
        var widthBox = new NumberBox
        {
            Header = "Width",
            Minimum = 320,
            Maximum = 7680,
            Value = 980,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 190,
        };
        var heightBox = new NumberBox
        {
            Header = "Height",
            Minimum = 240,
            Maximum = 4320,
            Value = 1180,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 190,
        };

        // A local function that closes over both boxes, so a preset button writes its pair into
        // them and the user can still edit the values before pressing Create.
        Button Preset(string label, double width, double height)
        {
            var button = new Button { Content = label };
            button.Click += (_, _) =>
            {
                widthBox.Value = width;
                heightBox.Value = height;
            };
            return button;
        }

        var presets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        presets.Children.Add(Preset("Cabinet (980 x 1180)", 980, 1180));
        presets.Children.Add(Preset("Tall cabinet (1000 x 1600)", 1000, 1600));
        presets.Children.Add(Preset("Full door (1200 x 2100)", 1200, 2100));

        var sizes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(0, 12, 0, 0),
        };
        sizes.Children.Add(widthBox);
        sizes.Children.Add(heightBox);

        // Both radio buttons share a parent panel with no GroupName, so they are exclusive;
        // clearing the catalogue choice means the empty surface was picked.
        var catalogueChoice = new RadioButton { Content = "Every catalogue part, in a grid", IsChecked = true };
        var emptyChoice = new RadioButton { Content = "An empty surface and the readout" };
        var startWith = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        startWith.Children.Add(new TextBlock { Text = "Start with:" });
        startWith.Children.Add(catalogueChoice);
        startWith.Children.Add(emptyChoice);

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(new TextBlock { Text = "Choose a preset or enter a custom size:" });
        content.Children.Add(presets);
        content.Children.Add(sizes);
        content.Children.Add(startWith);

        // A ContentDialog in WinUI 3 has to be given a XamlRoot before ShowAsync; DefaultButton
        // makes Enter press Create.
        var dialog = new ContentDialog
        {
            Title = "New layout",
            Content = content,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        // Cancel, Escape and any other close all give a result other than Primary, and every one
        // of them yields null.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }
        // A NumberBox holds NaN when it has been cleared, so an emptied width box falls back to
        // the 980 default: NaN, so 980. The height falls back to 1180 in the same way.
        double width = double.IsNaN(widthBox.Value) || widthBox.Value <= 0 ? 980 : widthBox.Value;
        double height = double.IsNaN(heightBox.Value) || heightBox.Value <= 0 ? 1180 : heightBox.Value;
        // IsChecked is a nullable bool, and a null value counts as false, which means the empty
        // surface.
        return (width, height, catalogueChoice.IsChecked.GetValueOrDefault());
    }

    /// <summary>Show a message with a single OK button and wait for it to be dismissed.</summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = RootGrid.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// The lamp name on the clipboard, as the board's lamp catalogue spells it, or null with the reason
    /// put in the status bar when there is no text or it names no lamp of that board.
    /// </summary>
    private async Task<string?> PasteLampNameAsync(int board)
    {
        string text;
        try
        {
            // Any exception caught below is reported the same way as an empty clipboard, so a
            // paste never throws to the caller.
            string clipboardText = await Clipboard.GetContent().GetTextAsync();
            text = clipboardText.Trim();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or COMException)
        {
            SetStatus("There is no text on the clipboard to paste.");
            return null;
        }
        if (text.Length == 0)
        {
            SetStatus("There is no text on the clipboard to paste.");
            return null;
        }
        // Returns the catalogue's own spelling rather than the clipboard's. For example, pasting "
        // reel lamp " matches a key "Reel Lamp" and gives "Reel Lamp". If two keys differ only in
        // case, the first one enumerated wins.
        string? lamp = LampCatalogueFor(board).Keys
            .FirstOrDefault(name => string.Equals(name, text, StringComparison.OrdinalIgnoreCase));
        if (lamp is null)
        {
            SetStatus("'" + text + "' is not a lamp this board names. Copy one from the lamp matrix.");
            return null;
        }
        return lamp;
    }

    private enum AlignEdge
    {
        Left,
        CentreX,
        Right,
        Top,
        CentreY,
        Bottom,
    }

    /// <summary>
    /// Native-sized integer parameters keep the callback's shape the same width in 32- and 64-bit
    /// processes.
    /// </summary>
    private delegate nint AspectRatioSubclassProc(
        nint window, uint message, nuint wParam, nint lParam, nuint subclassId, nuint referenceData);

    /// <summary>
    /// Field order and the Bool marshalling are the layout native code sees, so fields must not be
    /// reordered or retyped.
    /// </summary>
    private struct DwmBlurBehind
    {
        public uint DwFlags;

        [MarshalAs(UnmanagedType.Bool)]
        public bool FEnable;

        public nint HRgnBlur;

        [MarshalAs(UnmanagedType.Bool)]
        public bool FTransitionOnMaximized;
    }

    private enum ExtractSlots
    {
        Both,
        Dark,
        Lit,
    }

    /// <summary>
    /// Four ints in sequential layout; the order left, right, top, bottom is the layout handed
    /// across interop.
    /// </summary>
    private struct Margins
    {
        public int CxLeftWidth;
        public int CxRightWidth;
        public int CyTopHeight;
        public int CyBottomHeight;
    }

    /// <summary>
    /// Sequential left, top, right, bottom ints; Right and Bottom are edges, not a width and
    /// height.
    /// </summary>
    private struct NativeRectangle
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Compass points listed clockwise, starting at the top-left corner.
    /// </summary>
    private enum ResizeGrip
    {
        NorthWest,
        North,
        NorthEast,
        East,
        SouthEast,
        South,
        SouthWest,
        West,
    }
}
