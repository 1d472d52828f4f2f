/*
 * Shows a secondary window describing the emulated board and the ROM image in use, built entirely
 * in code from SecondaryWindowLayout pieces.
 */
using Microsoft.UI.Xaml;

namespace Dalvidex.WinUI;

public sealed class MachineInfoWindow : Window
{
    public MachineInfoWindow()
    {
        Title = "Machine and ROM info";
        Content = SecondaryWindowLayout.Root(SecondaryWindowLayout.Stack(
            16,
            SecondaryWindowLayout.Title("Machine and ROM"),
            SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(
                8,
                SecondaryWindowLayout.Header("MACHINE"),
                SecondaryWindowLayout.Body("The reference machine"),
                SecondaryWindowLayout.Caption(
                    "Pluto 6 board, ColdFire MCF5206e at 40 MHz."))),
            SecondaryWindowLayout.Panel(CreateRom())));
        DalvidexWindowChrome.PrepareSecondary(this, 620, 520);
    }

    /// <summary>
    /// Reads MainWindow.RomIdentity once, when the window is built. When it is null only a short
    /// notice appears; otherwise the ROM name is shown, followed by its path, SHA-256 hash and
    /// CompactFlash root, each under its own caption.
    /// </summary>
    private static UIElement CreateRom()
    {
        var identity = MainWindow.RomIdentity;
        if (identity is null)
        {
            return SecondaryWindowLayout.Stack(
                8,
                SecondaryWindowLayout.Header("ROM"),
                SecondaryWindowLayout.Body(
                    "The ROM image could not be located from this build's "
                    + "working directory."));
        }

        return SecondaryWindowLayout.Stack(
            8,
            SecondaryWindowLayout.Header("ROM"),
            SecondaryWindowLayout.Body(identity.Value.Name),
            SecondaryWindowLayout.Caption("Path"),
            SecondaryWindowLayout.Mono(identity.Value.Path),
            SecondaryWindowLayout.Caption("SHA-256"),
            SecondaryWindowLayout.Mono(identity.Value.Sha256),
            SecondaryWindowLayout.Caption("CompactFlash root"),
            SecondaryWindowLayout.Mono(identity.Value.CompactFlashRoot));
    }
}
