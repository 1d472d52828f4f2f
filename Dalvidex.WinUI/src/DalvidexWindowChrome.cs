/*
 * Gives the editor and its tool windows a shared look and placement. It applies Mica, dark caption
 * buttons and the executable's icon. It sizes a tool window by the monitor's DPI, clamps it to the
 * work area and centres it over MainWindow.Instance. OpenOrFocus keeps each tool to a single
 * instance through a getter and setter pair. ActivateAndRaise records every shown window in a
 * static set, so SetSecondaryWindowsAlwaysOnTop can copy the main window's topmost state onto the
 * open tools. Each platform step is best-effort: an unsupported feature or a failed call is
 * skipped, and nothing is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace Dalvidex.WinUI;

/// <summary>
/// The window treatment shared by the editor and the secondary tools: Mica behind the content, dark
/// caption buttons, the app icon, and the window sized and placed where it was asked for.
/// </summary>
internal static class DalvidexWindowChrome
{
    /// <summary>
    /// Returns the window's DPI, where 96 means 100% scaling; PrepareSecondary divides by 96 to
    /// turn logical sizes into physical pixels.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    /// <summary>
    /// Draw the content behind a window with Mica. Quietly a flat window where the platform cannot do it,
    /// which is not a fault.
    /// </summary>
    public static void TryApplyMica(Window window)
    {
        // When Mica is not supported, SystemBackdrop is left as it was.
        if (MicaController.IsSupported())
        {
            window.SystemBackdrop = new MicaBackdrop();
        }
    }

    /// <summary>
    /// Make the caption buttons read as dark by setting their colours directly. Quietly left alone where
    /// the platform offers no title bar customisation.
    /// </summary>
    public static void ApplyDarkCaptionButtons(Window window)
    {
        if (!AppWindowTitleBar.IsCustomizationSupported())
        {
            return;
        }
        AppWindowTitleBar titleBar = window.AppWindow.TitleBar;
        titleBar.ButtonForegroundColor = Colors.White;
        titleBar.ButtonHoverForegroundColor = Colors.White;
        titleBar.ButtonPressedForegroundColor = Colors.White;
        // An opaque grey, so inactive windows' buttons stand apart from the white used while
        // active.
        titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 0x99, 0x99, 0x99);
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        // Translucent white washes over the backdrop: alpha 0x33 on hover, with a fainter 0x22
        // while pressed.
        titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF);
        titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF);
    }

    /// <summary>
    /// Give a secondary tool window the Mica, dark title bar and icon it shares with the editor, sized
    /// for the display's scale, centred over the editor, and with a resizable, maximisable frame. Held to
    /// the display's work area, so an asked-for size on a small screen is reduced rather than opened off
    /// the edge of it.
    /// </summary>
    public static void PrepareSecondary(Window window, int width, int height)
    {
        TryApplyMica(window);
        ApplyDarkCaptionButtons(window);
        ApplyAppIcon(window);
        try
        {
            AppWindow appWindow = window.AppWindow;
            RectInt32 work = DisplayArea
                .GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary)
                .WorkArea;
            // For example, 144 DPI gives a scale of 1.5, so an asked width of 800 becomes 1200
            // physical pixels unless the work area is narrower.
            double scale = GetDpiForWindow(WindowNative.GetWindowHandle(window)) / 96.0;
            SizeInt32 size = new(
                (int)Math.Min(width * scale, work.Width),
                (int)Math.Min(height * scale, work.Height));
            // Centred over the editor when there is one, otherwise over the work area.
            AppWindow? asker = MainWindow.Instance?.AppWindow;
            // The editor's outer bounds, in the same screen coordinates as the work area.
            RectInt32 over = asker is null
                ? work
                : new RectInt32(asker.Position.X, asker.Position.Y, asker.Size.Width, asker.Size.Height);
            // Centre, then clamp. Because size was capped at the work area, the clamp's upper
            // bound is never below its lower one, so Math.Clamp cannot throw. For example, an
            // editor at X 100 that is 1000 wide, with a tool 1200 wide, gives 100 + (-200)/2 = 0,
            // which is then held inside the work area.
            int left = Math.Clamp(over.X + (over.Width - size.Width) / 2, work.X, work.X + work.Width - size.Width);
            int top = Math.Clamp(over.Y + (over.Height - size.Height) / 2, work.Y, work.Y + work.Height - size.Height);
            appWindow.MoveAndResize(new RectInt32(left, top, size.Width, size.Height));
            // Border, resizing and maximising are set only when the presenter is an
            // OverlappedPresenter; any other presenter keeps its own frame.
            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: true);
                presenter.IsResizable = true;
                presenter.IsMaximizable = true;
            }
        }
        catch
        {
            // A window that cannot be positioned is still a window.
        }
    }

    // The secondary tool windows that are open, tracked so the keep-above option, which is the main
    // window's state and nothing persisted for the tools, can be turned down as well as up when it changes.
    private static readonly HashSet<Window> OpenSecondaryWindows = new();

    /// <summary>
    /// Bring a window forwards and give it the focus. Activating a window Windows regards as already
    /// foreground does nothing on its own, so a momentary topmost toggle pulls it to the front.
    /// </summary>
    public static void ActivateAndRaise(Window window)
    {
        // Tracking comes first, so the window carries the main window's topmost state before it is
        // activated and raised.
        TrackSecondary(window);
        window.Activate();
        RaiseToFront(window);
        // Once more once the activation has been processed, as that can settle the z-order after these
        // ones and leave the window behind again; the echo is best-effort.
        window.DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => RaiseToFront(window));
    }

    /// <summary>
    /// Raise the tool window that is already open, or create one with <paramref name="factory" />, keep
    /// it through <paramref name="setWindow" /> until it closes, and raise that. Tools are singletons, so
    /// re-opening raises the one already open instead of stacking another.
    /// </summary>
    public static void OpenOrFocus<TWindow>(Func<TWindow?> getWindow, Action<TWindow?> setWindow, Func<TWindow> factory)
        where TWindow : Window
    {
        // The caller's getter and setter are the only record of the instance, so they must read
        // and write the same slot.
        TWindow? existing = getWindow();
        if (existing is null)
        {
            existing = factory();
            setWindow(existing);
            // Clearing the slot on close makes the next call build a fresh window instead of
            // raising a closed one.
            existing.Closed += (_, _) => setWindow(null);
        }
        ActivateAndRaise(existing);
    }

    /// <summary>
    /// Turn the always-on-top state the main window now has, or lost, onto every open tool window, so a
    /// tool opened beside a topmost main window comes up above it as well.
    /// </summary>
    public static void SetSecondaryWindowsAlwaysOnTop(bool on)
    {
        // Works on a copy of the set, so changes to it while pins are applied cannot break the
        // loop.
        foreach (Window window in OpenSecondaryWindows.ToArray())
        {
            ApplyPin(window, on);
        }
    }

    public static void RaiseToFront(Window window)
    {
        try
        {
            if (window.AppWindow?.Presenter is OverlappedPresenter presenter)
            {
                // Setting topmost and then restoring the prior value brings the window to the
                // front and leaves its pinned state as it was.
                bool prior = presenter.IsAlwaysOnTop;
                presenter.IsAlwaysOnTop = true;
                presenter.IsAlwaysOnTop = prior;
            }
        }
        catch
        {
            // A window that cannot be raised is still a window.
        }
    }

    private static void TrackSecondary(Window window)
    {
        // Add is false for a window already tracked, so the Closed handler is attached only once
        // per window however often it is raised.
        if (OpenSecondaryWindows.Add(window))
        {
            window.Closed += (_, _) => OpenSecondaryWindows.Remove(window);
        }
        // A tool opened beside a topmost main window comes up above it too.
        ApplyPin(window, MainWindow.Instance?.IsAlwaysOnTop == true);
    }

    private static void ApplyPin(Window window, bool on)
    {
        try
        {
            if (window.AppWindow?.Presenter is
                OverlappedPresenter presenter)
            {
                presenter.IsAlwaysOnTop = on;
            }
        }
        catch
        {
            // A window that cannot be pinned is still a window.
        }
    }

    /// <summary>
    /// Put the executable's own icon on the window, so the taskbar shows it instead of the default icon.
    /// </summary>
    public static void ApplyAppIcon(Window window)
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return;
            }
            // The icon is extracted once and the same handle is shared by every window.
            IntPtr icon = _appIcon;
            if (icon == IntPtr.Zero)
            {
                // The return value is the number of icons extracted; zero means the executable has
                // none at index 0.
                if (ExtractIconEx(exe, 0, out IntPtr large, out IntPtr small, 1) == 0)
                {
                    return;
                }
                // The large icon is preferred, and the small one is used only when no large one came
                // back.
                icon = large != IntPtr.Zero ? large : small;
                IntPtr unused = icon == large ? small : large;
                if (unused != IntPtr.Zero)
                {
                    DestroyIcon(unused);
                }
                _appIcon = icon;
            }
            if (icon == IntPtr.Zero)
            {
                return;
            }
            // Converts the native icon handle into the IconId that AppWindow.SetIcon takes.
            window.AppWindow.SetIcon(Win32Interop.GetIconIdFromIcon(icon));
        }
        catch (Exception)
        {
            // A stock icon is no reason to stop the window.
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, out IntPtr large, out IntPtr small, uint icons);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    // The executable's icon handle, kept for the life of the process and shared by all windows.
    private static IntPtr _appIcon;
}
