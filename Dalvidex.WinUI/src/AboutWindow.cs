/*
 * Builds a fixed about window whose content comes from SecondaryWindowLayout helpers and whose
 * build line is read from the assembly's own version metadata when the window is constructed.
 */
using Microsoft.UI.Xaml;
using System;
using System.Linq;

namespace Dalvidex.WinUI
{
    public sealed class AboutWindow : Window
    {
        public AboutWindow()
        {
            Title = "About DALVIDEX";
            Content = SecondaryWindowLayout.Root(SecondaryWindowLayout.Stack(16,
                SecondaryWindowLayout.Title("DALVIDEX"),
                SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(8,
                    SecondaryWindowLayout.Body("The Pluto Fruit Machine Emulator: a from-scratch emulation of the Pluto 6 board, running a dump of the reference machine."),
                    SecondaryWindowLayout.Caption("The emulated chips answer the ROM's reads and writes, and the ROM does everything else. Nothing in the game code is patched."))),
                SecondaryWindowLayout.Panel(SecondaryWindowLayout.Stack(8,
                    SecondaryWindowLayout.Header("BUILD"),
                    SecondaryWindowLayout.Mono(BuildVersion)))));
            DalvidexWindowChrome.PrepareSecondary(this, 520, 400);
        }

        private static string BuildVersion =>
            typeof(AboutWindow).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
                .FirstOrDefault()
                ?.InformationalVersion
            ?? typeof(AboutWindow).Assembly.GetName().Version?.ToString()
            ?? "unknown";
    }
}
