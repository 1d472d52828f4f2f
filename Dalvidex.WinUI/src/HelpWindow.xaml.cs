/*
 * Hosts the offline help pages: the NavigationView index drives a WebView2 that loads each page
 * from a virtual host mapped to the Assets/Help folder. Control runs one way, from selection to
 * navigation: SelectTag sets the sidebar item, OnNavSelectionChanged turns its tag into a URL, and
 * NavigationCompleted injects the current layout's keys once the shortcuts page loads. Nothing
 * navigates until InitialiseAsync has created the browser core and set _webReady. Links leaving
 * the help host are cancelled and handed to the default browser, and search results jump through
 * the same selection path.
 */
using System.IO;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WinRT;

namespace Dalvidex.WinUI;

/// <summary>
/// One row on the keyboard-shortcuts page.
/// </summary>
/// <param name="Keys">The key combination, exactly as printed on screen.</param>
/// <param name="Action">What it does.</param>
public sealed record HelpShortcut(string Keys, string Action);

/// <summary>
/// The in-app help system: a searchable index at left and a WebView2 showing the
/// bundled HTML pages at right.
/// </summary>
public sealed partial class HelpWindow : Window
{
    /// <summary>
    /// Tags are both sidebar item tags and HTML file names, so each must appear in Pages and in the
    /// XAML menu.
    /// </summary>
    public const string WelcomeTag = "welcome";
    public const string ShortcutsTag = "shortcuts";

    /// <summary>
    /// InitialiseAsync maps this name to the help folder, and NavigateTo and OnNavigationStarting
    /// both rely on the exact same value.
    /// </summary>
    private const string HelpHost = "dalvidex.help";

    /// <summary>Every page, in sidebar order; the pair is (file tag, title).</summary>
    private static readonly (string Tag, string Title)[] Pages =
    [
        ("welcome", "Welcome to DALVIDEX"),
        ("play", "Playing the machine"),
        ("autoplay", "Autoplay"),
        ("editor-overview", "The layout editor"),
        ("classic-layout", "Create a Classic layout"),
        ("arranging", "Arranging a layout"),
        ("bindings", "Binding lamps and buttons"),
        ("photo-skins", "Photo skins"),
        ("zoom-pan", "Zoom and pan"),
        ("stats", "The stats panel"),
        ("snapshots", "Snapshots and save states"),
        ("soak", "Soak testing"),
        ("plugs", "Percentage, stake and jackpot"),
        ("top-box", "The top box"),
        ("desktop-machine", "Desktop Machine"),
        ("kiosk", "Kiosk mode"),
        ("arcade", "Arcade mode"),
        ("shortcuts", "Keyboard shortcuts"),
        ("cli", "Command line"),
        ("updates", "Updates"),
        ("settings", "Settings"),
        ("about", "About DALVIDEX"),
    ];

    /// <summary>
    /// Always a tag present in Pages, because the constructor swaps unknown values for the welcome
    /// page.
    /// </summary>
    private readonly string _initialTag;
    private bool _webReady;
    /// <summary>
    /// Never null; ShowPage replaces it, and each completed load of the shortcuts page reads the
    /// latest list.
    /// </summary>
    private IReadOnlyList<HelpShortcut> _layoutKeys;

    public HelpWindow(string initialTag = WelcomeTag, IReadOnlyList<HelpShortcut>? layoutKeys = null)
    {
        // For example, "cli" is kept, while a tag not listed in Pages opens the welcome page
        // instead.
        _initialTag = Array.Exists(Pages, page => page.Tag == initialTag)
            ? initialTag : WelcomeTag;
        _layoutKeys = layoutKeys ?? [];

        InitializeComponent();
        Title = "DALVIDEX Help";
        DalvidexWindowChrome.PrepareSecondary(this, 1080, 800);

        // Setup waits for the first Loaded event and is not awaited by the constructor, so the
        // window can appear before the browser is ready.
        RootGrid.Loaded += async (_, _) => await InitialiseAsync();
    }

    /// <summary>
    /// Shows another page (re-entered via Help > ..., already open).
    /// </summary>
    internal void ShowPage(string tag, IReadOnlyList<HelpShortcut>? layoutKeys)
    {
        // The keys are stored even before the browser is ready, but in that case the requested tag
        // is not kept and the window stays on the page chosen at construction.
        _layoutKeys = layoutKeys ?? [];

        if (!_webReady)
            return;

        // The shell lives inside one page; changing the content means navigating,
        // not selecting the already-selected tab again.
        if (Nav.SelectedItem is NavigationViewItem { Tag: string current } && current == tag)
            NavigateTo(tag);
        else
            SelectTag(tag);
    }

    private async Task InitialiseAsync()
    {
        if (_webReady)
            return;

        try
        {
            // If the WebView2 runtime cannot be created, the window switches to the text fallback;
            // _webReady stays false, so no later call tries to navigate.
            await Web.EnsureCoreWebView2Async();
        }
        catch (Exception ex)
        {
            ShowRuntimeMissing(ex);
            return;
        }

        CoreWebView2 core = Web.CoreWebView2;

        // Pages load from the app folder, offline, no CDN: served over the WebView2
        // virtual host name so relative links and assets resolve.
        string assets = Path.Combine(AppContext.BaseDirectory, "Assets", "Help");
        // Allow lets pages on this host read the folder's files, so relative links, stylesheets
        // and images resolve against the mapped folder.
        core.SetVirtualHostNameToFolderMapping(HelpHost, assets,
            CoreWebView2HostResourceAccessKind.Allow);

        CoreWebView2Settings settings = core.Settings;
        // Browser menus, dev tools, status bar and browser shortcut keys are switched off; only
        // zoom stays enabled.
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsZoomControlEnabled = true;
        core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Dark;

        // Only the help host may navigate inside the window; anything else opens in
        // the default browser instead.
        core.NavigationStarting += OnNavigationStarting;
        core.NewWindowRequested += OnNewWindowRequested;

        // Handlers are attached before _webReady is set and SelectTag runs last, so the very first
        // navigation is already filtered and can trigger the key injection.
        core.NavigationCompleted += OnNavigationCompleted;
        _webReady = true;

        SelectTag(_initialTag);
    }

    private void ShowRuntimeMissing(Exception ex)
    {
        FallbackDetail.Text = ex.Message;
        FallbackPanel.Visibility = Visibility.Visible;
        Web.Visibility = Visibility.Collapsed;
        // Hiding the pane stops the index offering pages that could never load.
        Nav.IsPaneVisible = false;
    }

    private void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Items without a string tag are ignored.
        if (args.SelectedItem is NavigationViewItem { Tag: string tag })
            NavigateTo(tag);
    }

    private void NavigateTo(string tag)
    {
        if (!_webReady)
            return;

        // For example, tag "zoom-pan" loads zoom-pan.html from the help host.
        Web.CoreWebView2.Navigate($"https://{HelpHost}/{tag}.html");
    }

    private void SelectTag(string tag)
    {
        // Setting SelectedItem raises OnNavSelectionChanged, which performs the navigation; a tag
        // with no matching sidebar item selects nothing. Re-selecting the current item raises no
        // event, which is why ShowPage calls NavigateTo directly in that case.
        foreach (object? item in Nav.MenuItems)
        {
            if (item is NavigationViewItem { Tag: string page } && page == tag)
            {
                Nav.SelectedItem = item;
                return;
            }
        }
    }

    private void OnNavigationStarting(CoreWebView2 sender,
        CoreWebView2NavigationStartingEventArgs args)
    {
        // A URI that does not parse as absolute is let through; only parsed URIs on another host
        // are cancelled and passed to OpenExternal.
        if (Uri.TryCreate(args.Uri, UriKind.Absolute, out Uri? uri) &&
            !uri.Host.Equals(HelpHost, StringComparison.OrdinalIgnoreCase))
        {
            args.Cancel = true;
            OpenExternal(args.Uri);
        }
    }

    private void OnNewWindowRequested(CoreWebView2 sender,
        CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marking the request handled suppresses WebView2's own popup, so every new-window
        // request, whatever its host, goes to OpenExternal.
        args.Handled = true;
        OpenExternal(args.Uri);
    }

    private static void OpenExternal(string url)
    {
        try
        {
            // UseShellExecute is required because .NET defaults it to false, and a URL can only be
            // opened through the shell's association.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // No default browser: the link is simply not opened.
        }
    }

    /// <summary>
    /// NavigationCompleted also fires for failed loads; in that case the script finds no table body
    /// and returns without changes.
    /// </summary>
    private async void OnNavigationCompleted(CoreWebView2 sender,
        CoreWebView2NavigationCompletedEventArgs args)
    {
        // Matched on the path rather than the host, so the virtual host name can
        // change without silently losing the injection.
        if (sender.Source.EndsWith("shortcuts.html", StringComparison.OrdinalIgnoreCase))
            await InjectLayoutKeysAsync();
    }

    private async Task InjectLayoutKeysAsync()
    {
        // The camel-case policy turns Keys and Action into the keys and action fields the script
        // reads; one shortcut becomes [{"keys":"F5","action":"Spin"}], and the JSON is embedded
        // directly as a JavaScript literal.
        string json = JsonSerializer.Serialize(_layoutKeys,
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            });

        // One self-contained, re-runnable script; rebuilding the rows from scratch on
        // every navigation means reopening the page never duplicates them.
        string script =
            $$"""
            (function(){
                var data = {{json}};
                var body = document.getElementById('layout-keys-body');
                var table = document.getElementById('layout-keys-table');
                var empty = document.getElementById('layout-keys-empty');
                if (!body) return;
                body.innerHTML = '';
                if (!data || !data.length) {
                    if (table) table.hidden = true;
                    if (empty) empty.hidden = false;
                    return;
                }
                data.forEach(function(r){
                    var tr = document.createElement('tr');
                    var k = document.createElement('td'); k.className = 'k';
                    var kb = document.createElement('kbd'); kb.textContent = r.keys;
                    k.appendChild(kb);
                    var a = document.createElement('td'); a.textContent = r.action;
                    tr.appendChild(k); tr.appendChild(a); body.appendChild(tr);
                });
                if (table) table.hidden = false;
                if (empty) empty.hidden = true;
            })();
            """;

        // OnNavigationCompleted is async void, so an exception escaping here would surface on the
        // UI thread; the catch keeps it contained.
        try
        {
            await Web.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch
        {
            // The page degrades to its fallback copy.
        }
    }

    // --- search -------------------------------------------------------------

    private void OnSearchTextChanged(AutoSuggestBox box, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typed text refilters, so text set programmatically or by choosing a suggestion
        // leaves the list alone.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
            return;

        string text = box.Text.Trim();
        // Empty text clears the list; otherwise titles matching case-insensitively appear, so
        // "mode" gives Kiosk mode and Arcade mode.
        box.ItemsSource = text.Length == 0 ? Array.Empty<string>() : Matches(text);
    }

    private void OnSearchSuggestionChosen(AutoSuggestBox box, AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is string title)
            JumpToTitle(title);
    }

    private void OnSearchQuerySubmitted(AutoSuggestBox box, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Pressing Enter without a suggestion takes the first match in sidebar order: "lay" gives
        // Playing the machine ahead of The layout editor, and empty text matches every title and
        // lands on the welcome page.
        string? title = args.ChosenSuggestion as string
            ?? Matches(box.Text.Trim()).FirstOrDefault();

        if (title is not null)
            JumpToTitle(title);
    }

    /// <summary>
    /// Results keep the order of Pages, which is the sidebar order.
    /// </summary>
    private static List<string> Matches(string query) =>
        Pages.Where(page => page.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(page => page.Title)
            .ToList();

    /// <summary>
    /// When no title matches, Array.Find returns the default tuple, whose tag is null, so nothing
    /// is selected.
    /// </summary>
    private void JumpToTitle(string title)
    {
        (string tag, string _) = Array.Find(Pages, page => page.Title == title);

        if (tag is not null)
            SelectTag(tag);
    }
}
