/*
 * Builds the main window's visual tree out of the controls MainWindow.Controls.cs creates, as a XAML page
 * would have: RootGrid's five rows (title bar, toolbar, notice bar, body, status bar), the body's
 * columns of docks, dividers, cabinet card, side panel and statistics dock, the toolbar with its
 * overflow drawer, the menu bar, and the welcome and machine gallery overlays over the body. Menu
 * items show the shortcuts the key handlers run as accelerator text only, so no key is registered
 * twice. Everything edit mode or a chromeless mode shows starts collapsed, since the toolbar
 * overflow records each command's own visibility when it starts. The lists whose item types are not
 * bindable get a small template that their ContainerContentChanging fills in code.
 */
#pragma warning disable CA1416
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Dalvidex.Editing;
using Dalvidex.WinUI.Controls;

namespace Dalvidex.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Places every control in its row, column, panel or menu, gives it its text, icon and tooltip,
    /// and makes RootGrid the window's content. Runs once, straight after InitializeComponent, so the
    /// rows, menus and XamlRoot exist before anything in the constructor reads them.
    /// </summary>
    private void ComposeWindow()
    {
        // The default XAML namespace declaration, spliced into every template string given to
        // XamlReader.Load below; without it the parser could not resolve DataTemplate, Grid,
        // TextBlock or ItemsWrapGrid in those strings.
        const string Presentation = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'";
        // Resource and NamedStyle cast application resources directly, so each key used with them
        // must name a resource of exactly that type, or the cast throws while the window is being
        // composed.
        Brush Resource(string key) => (Brush)Application.Current.Resources[key];
        Style NamedStyle(string key) => (Style)Application.Current.Resources[key];
        // At sets both attached properties and returns the same element, so placement can be
        // written inline inside Children.Add. The column defaults to 0, so At(BodyRootGrid, 3)
        // means row 3, column 0.
        T At<T>(T element, int row, int column = 0) where T : FrameworkElement
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            return element;
        }
        // Item only sets display text. With keys left null the accelerator text is not touched, so
        // the item shows no shortcut at all.
        T Item<T>(T item, string text, string? keys = null) where T : MenuFlyoutItem
        {
            item.Text = text;
            if (keys is not null) item.KeyboardAcceleratorTextOverride = keys;
            return item;
        }
        // A null entry stands for a separator.
        void Fill(IList<MenuFlyoutItemBase> items, params MenuFlyoutItemBase?[] entries)
        {
            // Each null becomes its own new separator, so two nulls in a row would give two
            // separators.
            foreach (var entry in entries) items.Add(entry ?? new MenuFlyoutSeparator());
        }
        // Sub and Bar fill an instance the caller passes in, so fields such as MenuEditBar keep
        // their identity. A plain new MenuBarItem is passed where nothing else refers to the menu.
        MenuFlyoutSubItem Sub(MenuFlyoutSubItem sub, string text, params MenuFlyoutItemBase?[] entries)
        {
            sub.Text = text;
            Fill(sub.Items, entries);
            return sub;
        }
        MenuBarItem Bar(MenuBarItem bar, string title, params MenuFlyoutItemBase?[] entries)
        {
            bar.Title = title;
            Fill(bar.Items, entries);
            return bar;
        }
        // On the strip a command shows its icon only; RebuildToolbar gives it its label in the drawer.
        AppBarButton Command(AppBarButton button, IconElement icon, string label, string tip)
        {
            button.Icon = icon;
            button.Label = label;
            button.LabelPosition = CommandBarLabelPosition.Collapsed;
            ToolTipService.SetToolTip(button, tip);
            return button;
        }
        // Toggle repeats Command's setup for AppBarToggleButton, which is a separate type, so the
        // toggles also collapse their labels on the strip and carry the same kind of tooltip.
        AppBarToggleButton Toggle(AppBarToggleButton toggle, IconElement icon, string label, string tip)
        {
            toggle.Icon = icon;
            toggle.Label = label;
            toggle.LabelPosition = CommandBarLabelPosition.Collapsed;
            ToolTipService.SetToolTip(toggle, tip);
            return toggle;
        }
        // Builds a FontIcon from a code point, for commands that use a glyph instead of a Symbol
        // value.
        FontIcon Glyph(string glyph) => new() { Glyph = glyph };
        // Docks get a fixed width and an 8 pixel inner padding. The body columns they sit in are
        // Auto, so each column takes exactly the dock's width.
        Border Dock(Border dock, double width, UIElement content)
        {
            dock.Style = NamedStyle("CardStyle");
            dock.Width = width;
            dock.Padding = new Thickness(8);
            dock.Child = content;
            return dock;
        }
        // The divider is a narrow column of its own; a transparent fill makes all of it take the pointer.
        SplitterStrip Divider(SplitterStrip strip)
        {
            // The strip is 8 pixels wide, and stretching both content alignments lets the
            // transparent Border cover the whole strip rather than shrink to nothing.
            strip.Width = 8;
            strip.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            strip.VerticalContentAlignment = VerticalAlignment.Stretch;
            strip.Content = new Border { Background = new SolidColorBrush(Colors.Transparent) };
            return strip;
        }
        TextBlock Header(string text) => new() { Text = text, Style = NamedStyle("SectionHeaderStyle") };
        TextBlock Caption(string text) => new() { Text = text, Style = NamedStyle("CaptionStyle") };

        // ---- Window frame: title bar, toolbar, notice bar, body and status bar ----
        // A transparent fill keeps the backdrop showing while letting dropped files land anywhere, and
        // the root takes focus so the keyboard reaches the cabinet before anything is clicked.
        RootGrid.Background = new SolidColorBrush(Colors.Transparent);
        RootGrid.IsTabStop = true;
        // Row indexes used below follow this order: 0 title bar, 1 toolbar, 2 notice bar, 3 body,
        // 4 status bar. Only row 3 is star sized, so it takes all height the others leave, and the
        // overlays and chromeless buttons are also placed in it.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
        {
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = height });
        }

        // ---- Title bar: the menu bar, the drag region with the title, and the caption buttons' inset ----
        TitleBarRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column 0 is Auto for the menu bar, which stays at column 0 by default, column 1 is star
        // for the drag region, and the third column is the TitleBarRightSpacer field, left without
        // content here.
        TitleBarRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TitleBarRoot.ColumnDefinitions.Add(TitleBarRightSpacer);
        TitleBarRoot.Children.Add(MainMenuBar);
        TitleBarText.Style = NamedStyle("CaptionStyle");
        TitleBarText.TextWrapping = TextWrapping.NoWrap;
        TitleBarText.VerticalAlignment = VerticalAlignment.Center;
        TitleBarText.TextTrimming = TextTrimming.CharacterEllipsis;
        TitleBarText.Margin = new Thickness(12, 0, 12, 0);
        // The title lives inside the drag region, so it spans the star column and is cut with an
        // ellipsis when the window is narrow rather than wrapping.
        TitleBarDragRegion.Children.Add(TitleBarText);
        TitleBarRoot.Children.Add(At(TitleBarDragRegion, 0, 1));
        RootGrid.Children.Add(At(TitleBarRoot, 0));

        // The loop runs over MenuZoomLevels.Length and indexes this array with the same i, so
        // MenuZoomLevels must have at most six items or indexing throws.
        string[] zoomPercents = ["100", "150", "200", "300", "400", "800"];
        for (var i = 0; i < MenuZoomLevels.Length; i++)
        {
            // OnMenuViewZoomLevel parses the percent back out of the Tag.
            MenuZoomLevels[i].Tag = zoomPercents[i];
            // For example, "150" becomes Tag "150" and the visible text "150%".
            MenuZoomLevels[i].Text = zoomPercents[i] + "%";
        }
        (InsertElementKind Kind, string Text)[] inserts =
        [
            (InsertElementKind.StaticImage, "Image..."),
            (InsertElementKind.GlassOverlay, "Glass Overlay"),
            (InsertElementKind.TextLabel, "Text Label"),
            (InsertElementKind.Lamp, "Lamp"),
            (InsertElementKind.Button, "Button"),
            (InsertElementKind.ReelWindow, "Reel Window"),
            (InsertElementKind.VfdDisplay, "VFD Display"),
            (InsertElementKind.LedDisplay, "LED Display"),
            (InsertElementKind.CreditReadout, "Credit Readout"),
            (InsertElementKind.BankReadout, "Bank Readout"),
            (InsertElementKind.PayoutChute, "Payout Chute"),
            (InsertElementKind.WinPlan, "Win Plan"),
            (InsertElementKind.VideoDisplay, "Video Screen"),
        ];
        // As with zoom, inserts is indexed by position, so MenuInsertElements must have at most
        // its thirteen entries, and item i always gets kind and text i.
        for (var i = 0; i < MenuInsertElements.Length; i++)
        {
            // TryGetInsertKind reads the kind straight from the Tag.
            MenuInsertElements[i].Tag = inserts[i].Kind;
            MenuInsertElements[i].Text = inserts[i].Text;
        }
        // The Background item is tagged on its own because it sits after a separator in the Insert
        // menu, apart from the element array.
        MenuInsertBackground.Tag = InsertElementKind.Background;
        // Station autoplay items and cabinet styles are filled in when a machine or layout loads.
        MenuAutoplayStations.Visibility = Visibility.Collapsed;
        // The Edit, Insert and Arrange menus belong to edit mode, which starts off.
        MenuEditBar.Visibility = Visibility.Collapsed;
        MenuInsertBar.Visibility = Visibility.Collapsed;
        MenuArrangeBar.Visibility = Visibility.Collapsed;
        // These three items start disabled and stay so until something else enables them; they are
        // still placed in the File menu below.
        MenuFileSave.IsEnabled = false;
        MenuFileSaveAs.IsEnabled = false;
        MenuFileImportSkin.IsEnabled = false;

        // Open Recent gets no entries here, so it is an empty submenu when the window first
        // appears.
        MainMenuBar.Items.Add(Bar(new MenuBarItem(), "File",
            Item(MenuFileNewLayout, "New Layout", "Ctrl+N"),
            Item(MenuFileNewLinkedCabinet, "New Linked Cabinet..."),
            null,
            Item(MenuFileOpenLayout, "Open Layout...", "Ctrl+O"),
            Item(MenuFileOpenRom, "Open ROM..."),
            Item(MenuFileBrowseMachines, "Browse Machines..."),
            Sub(MenuOpenRecent, "Open Recent"),
            null,
            Item(MenuFileSave, "Save", "Ctrl+S"),
            Item(MenuFileSaveAs, "Save As...", "Ctrl+Shift+S"),
            Item(MenuFileRevert, "Revert to Saved"),
            Item(MenuFileImportSkin, "Import Skin..."),
            null,
            Item(MenuFileCloseLayout, "Close Layout", "Ctrl+W"),
            null,
            Item(MenuFileSettings, "Settings...", "Ctrl+,"),
            null,
            Item(MenuFileExit, "Exit")));
        // The Edit bar is the MenuEditBar field collapsed above, so that one Visibility value
        // hides or shows the whole menu.
        MainMenuBar.Items.Add(Bar(MenuEditBar, "Edit",
            Item(MenuUndo, "Undo", "Ctrl+Z"),
            Item(MenuRedo, "Redo", "Ctrl+Y"),
            null,
            Item(MenuCut, "Cut", "Ctrl+X"),
            Item(MenuCopy, "Copy", "Ctrl+C"),
            Item(MenuPaste, "Paste", "Ctrl+V"),
            Item(MenuDuplicate, "Duplicate", "Ctrl+D"),
            Item(MenuDelete, "Delete", "Del"),
            null,
            Item(MenuCopyFormat, "Copy Format", "Ctrl+Shift+C"),
            Item(MenuPasteFormat, "Paste Format", "Ctrl+Shift+V"),
            null,
            Item(MenuSelectAll, "Select All", "Ctrl+A"),
            Item(MenuLockSelection, "Lock selection"),
            null,
            Item(MenuReelSymbols, "Edit Reel Symbols...")));
        // The Zoom Level submenu spreads MenuZoomLevels into a collection expression, followed by
        // a separator and Fit to Window as its last item.
        MainMenuBar.Items.Add(Bar(new MenuBarItem(), "View",
            Item(MenuEditMode, "Edit Layout", "F2"),
            null,
            Item(MenuShowToolbar, "Toolbar", "Ctrl+T"),
            Item(MenuStatsPanel, "Statistics", "Ctrl+P"),
            Item(MenuSidePanel, "Side Panel"),
            Item(MenuStationOutlines, "Station Outlines"),
            Item(MenuLampMatrix, "Lamp Matrix..."),
            null,
            Sub(new MenuFlyoutSubItem(), "Zoom Level",
                [.. MenuZoomLevels, null, Item(MenuZoomReset, "Fit to Window", "Ctrl+0")]),
            null,
            Item(MenuFullscreen, "Full Screen", "F11"),
            Item(MenuDesktopMachine, "Desktop Machine", "Ctrl+Shift+D"),
            Item(MenuAlwaysOnTop, "Always on Top"),
            null,
            Item(MenuArcade, "Arcade...")));
        // The Insert menu passes a single collection expression as the params array: the element
        // items in order, a separator, Background, another separator, then the two sprite items.
        MainMenuBar.Items.Add(Bar(MenuInsertBar, "Insert",
            [.. MenuInsertElements,
            null,
            Item(MenuInsertBackground, "Background"),
            null,
            Item(MenuAddLampFromSprites, "Lamp from Sprites..."),
            Item(MenuAddButtonFromSprites, "Button from Sprites...")]));
        MainMenuBar.Items.Add(Bar(MenuArrangeBar, "Arrange",
            Item(MenuBringToFront, "Bring to Front"),
            Item(MenuBringForward, "Bring Forward", "Ctrl+]"),
            Item(MenuSendBackward, "Send Backward", "Ctrl+["),
            Item(MenuSendToBack, "Send to Back"),
            null,
            Item(MenuGroup, "Group", "Ctrl+G"),
            Item(MenuUngroup, "Ungroup", "Ctrl+Shift+G"),
            null,
            Sub(MenuAlign, "Align",
                Item(MenuAlignLeft, "Left"),
                Item(MenuAlignCentre, "Centre"),
                Item(MenuAlignRight, "Right"),
                null,
                Item(MenuAlignTop, "Top"),
                Item(MenuAlignMiddle, "Middle"),
                Item(MenuAlignBottom, "Bottom")),
            Sub(MenuDistribute, "Distribute",
                Item(MenuDistributeHorizontally, "Horizontally"),
                Item(MenuDistributeVertically, "Vertically"))));
        // Machine, Cabinet and Developer use bar fields, unlike File, View and Help, so they can
        // be reached after composition.
        MainMenuBar.Items.Add(Bar(MenuMachineBar, "Machine",
            Item(MenuPause, "Pause"),
            Item(MenuMachineReset, "Reset", "Ctrl+R"),
            Item(MenuMachineClearRam, "Clear RAM", "Ctrl+Shift+R"),
            null,
            Item(MenuAutoplay, "Autoplay", "Ctrl+G"),
            Sub(MenuAutoplayStations, "Autoplay Stations"),
            Item(MenuSound, "Sound", "Ctrl+M"),
            null,
            Item(MenuSnapshots, "Snapshots..."),
            Item(MenuRewind, "Rewind..."),
            null,
            Item(MenuShowBatteryFile, "Show Battery File")));
        MainMenuBar.Items.Add(Bar(MenuCabinetBar, "Cabinet",
            Sub(MenuCabinetStyle, "Cabinet Style"),
            Item(MenuManageCabinetStyles, "Manage Cabinet Styles..."),
            null,
            Item(MenuCabinetDoorsKeys, "Doors and Keys..."),
            Item(MenuCabinetPlugsSwitches, "Plugs and Switches..."),
            Item(MenuCabinetKeyMapping, "Key Mapping..."),
            Item(MenuCabinetMachineInfo, "Machine Info..."),
            null,
            Item(MenuCabinetAddStation, "Add Station..."),
            Item(MenuCabinetRemoveStation, "Remove Station...")));
        MainMenuBar.Items.Add(Bar(MenuDeveloperBar, "Developer",
            Item(MenuTurbo, "Turbo"),
            Item(MenuSoakTest, "Soak Test..."),
            Item(MenuDumpRam, "Dump RAM", "Ctrl+D"),
            Item(MenuLogging, "Logging..."),
            null,
            Item(MenuFactoryResetLayouts, "Factory Reset Layouts...")));
        // Help is the last bar added, so it appears at the right end of the menu bar.
        MainMenuBar.Items.Add(Bar(new MenuBarItem(), "Help",
            Item(MenuHelpContents, "Contents", "F1"),
            Item(MenuHelpShortcuts, "Keyboard Shortcuts"),
            null,
            Item(MenuHelpCheckUpdates, "Check for Updates..."),
            Item(MenuHelpAbout, "About DALVIDEX")));

        // ---- Toolbar: the command strip with its overflow drawer, then the fixed commands ----
        ToolbarRoot.Padding = new Thickness(8, 0, 8, 0);
        // ToolbarRoot column 0 is star for the command strip group and column 1 is Auto for the
        // fixed commands on the right.
        ToolbarRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ToolbarRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Inside the group the strip takes the star column and the overflow button sits in the
        // Auto column 1 next to it.
        LeftToolbarGroup.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        LeftToolbarGroup.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        LeftCommandStrip.Orientation = Orientation.Horizontal;
        LeftCommandStrip.VerticalAlignment = VerticalAlignment.Center;

        SkinSelector.PlaceholderText = "Cabinet style";
        SkinSelector.MinWidth = 150;
        SkinSelector.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(SkinSelector, "Cabinet style");
        // The selector and its separator show only once the layout has styles of its own.
        SkinSelector.Visibility = Visibility.Collapsed;
        SkinSelectorSeparator.Visibility = Visibility.Collapsed;

        ExtractSpriteButton.Content = new SymbolIcon(Symbol.Crop);
        ToolTipService.SetToolTip(ExtractSpriteButton, "Extract a lamp, button or image from the photo");
        // The extract items are built through Item without keys, so none shows accelerator text.
        ExtractSpriteButton.Flyout = new MenuFlyout
        {
            Items =
            {
                Item(MenuExtractLamp, "Lamp from the Photo"),
                Item(MenuExtractButton, "Button from the Photo"),
                Item(MenuExtractImage, "Image from the Photo"),
            },
        };

        // The drop-down starts showing 100%, matching the first zoom level.
        ZoomDropDown.Content = "100%";
        ToolTipService.SetToolTip(ZoomDropDown, "Zoom (Ctrl+0 fits the window)");
        ZoomSlider.Width = 240;
        AutomationProperties.SetName(ZoomSlider, "Zoom percent");
        ZoomOutButton.Content = new SymbolIcon(Symbol.ZoomOut);
        ToolTipService.SetToolTip(ZoomOutButton, "Zoom out");
        ZoomNumberBox.Width = 120;
        // Spin buttons are hidden; the Zoom out and Zoom in buttons on either side of the box do
        // that job.
        ZoomNumberBox.SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden;
        AutomationProperties.SetName(ZoomNumberBox, "Zoom percent");
        ZoomInButton.Content = new SymbolIcon(Symbol.ZoomIn);
        ToolTipService.SetToolTip(ZoomInButton, "Zoom in");
        ZoomResetButton.Content = "Fit to Window";
        ZoomResetButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        ToolTipService.SetToolTip(ZoomResetButton, "Ctrl+0");
        // The flyout stacks the slider, then the row of out button, number box and in button, then
        // the stretched Fit to Window button.
        ZoomDropDown.Flyout = new Flyout
        {
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    ZoomSlider,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { ZoomOutButton, ZoomNumberBox, ZoomInButton },
                    },
                    ZoomResetButton,
                },
            },
        };

        // Array order is the left-to-right order on the toolbar. SkinSelectorSeparator comes just
        // before SkinSelector, and both were collapsed above, so the selector and its separator
        // appear together.
        FrameworkElement[] strip =
        [
            Command(OpenLayoutButton, new SymbolIcon(Symbol.OpenFile), "Open", "Open a layout (Ctrl+O)"),
            SkinSelectorSeparator,
            SkinSelector,
            new AppBarSeparator(),
            Command(ResetButton, new SymbolIcon(Symbol.Refresh), "Reset", "Power-cycle the board (Ctrl+R)"),
            Command(ClearRamButton, new SymbolIcon(Symbol.Delete), "Clear RAM", "Clear RAM and reboot (Ctrl+Shift+R)"),
            new AppBarSeparator(),
            Toggle(TurboToggle, Glyph("\uE945"), "Turbo", "Run the machine as fast as it will go"),
            Toggle(PauseToggle, new SymbolIcon(Symbol.Pause), "Pause", "Pause the machine"),
            Toggle(AutoplayToggle, Glyph("\uE8EE"), "Autoplay", "Autoplay (Ctrl+G)"),
            Toggle(SoundToggle, new SymbolIcon(Symbol.Volume), "Sound", "Sound (Ctrl+M)"),
            new AppBarSeparator(),
            Toggle(EditModeToggle, new SymbolIcon(Symbol.Edit), "Edit layout", "Edit the layout (F2)"),
            Command(SaveLayoutButton, new SymbolIcon(Symbol.Save), "Save", "Save the layout (Ctrl+S)"),
            Toggle(SnapToGuidesToggle, new SymbolIcon(Symbol.AlignCenter), "Snap to guides", "Snap to the other elements' edges and centres"),
            Toggle(SnapToGridToggle, new SymbolIcon(Symbol.ViewAll), "Snap to grid", "Snap to the grid"),
            ExtractSpriteButton,
            ZoomDropDown,
        ];
        // Every strip element, separators included, goes into LeftCommandStrip in this order.
        foreach (var command in strip)
        {
            LeftCommandStrip.Children.Add(command);
        }
        // The edit-mode commands start hidden; SetEditMode shows them.
        foreach (var command in new FrameworkElement[] { SaveLayoutButton, SnapToGuidesToggle, SnapToGridToggle, ExtractSpriteButton, ZoomDropDown })
        {
            command.Visibility = Visibility.Collapsed;
        }
        LeftToolbarGroup.Children.Add(LeftCommandStrip);
        // Command configures the button in place, so its return value is not needed here.
        Command(ToolbarOverflowButton, new SymbolIcon(Symbol.More), "More", "More commands");
        // The overflow button starts collapsed, and its flyout hosts ToolbarOverflowPanel.
        ToolbarOverflowButton.Visibility = Visibility.Collapsed;
        ToolbarOverflowButton.Flyout = new Flyout { Content = ToolbarOverflowPanel };
        LeftToolbarGroup.Children.Add(At(ToolbarOverflowButton, 0, 1));
        ToolbarRoot.Children.Add(LeftToolbarGroup);
        // The statistics, settings and hide-toolbar commands go into ToolbarRoot column 1, outside
        // LeftCommandStrip, so they are not part of the strip.
        ToolbarRoot.Children.Add(At(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Toggle(StatsPanelToggle, Glyph("\uE9D2"), "Statistics", "Statistics (Ctrl+P)"),
                Command(SettingsButton, new SymbolIcon(Symbol.Setting), "Settings", "Settings (Ctrl+,)"),
                Command(HideToolbarButton, Glyph("\uE70E"), "Hide toolbar", "Hide the toolbar (Ctrl+T)"),
            },
        }, 0, 1));
        // The whole toolbar goes into RootGrid row 1.
        RootGrid.Children.Add(At(ToolbarRoot, 1));

        // ---- Notice bar: the update offer brings its own button ----
        NoticeBar.Margin = new Thickness(16, 8, 16, 0);
        // The button is handed to NoticeBar as its action button but starts collapsed.
        UpdateNowButton.Content = "Update Now";
        UpdateNowButton.Visibility = Visibility.Collapsed;
        NoticeBar.ActionButton = UpdateNowButton;
        RootGrid.Children.Add(At(NoticeBar, 2));

        // ---- Body: left dock | divider | cabinet | side panel | divider | statistics | divider | right dock ----
        CabinetColumn.Width = new GridLength(7, GridUnitType.Star);
        // Body column indexes: 0 left dock, 1 left divider, 2 cabinet, 3 side panel, 4 statistics
        // divider, 5 statistics, 6 right divider, 7 right dock.
        BodyRootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        BodyRootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        BodyRootGrid.ColumnDefinitions.Add(CabinetColumn);
        BodyRootGrid.ColumnDefinitions.Add(SidePanelColumn);
        // These four Auto columns are indexes 4 to 7.
        for (var i = 0; i < 4; i++)
        {
            BodyRootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        // The element list: each row has its own show and lock toggles, tagged with the element's id.
        ElementList.SelectionMode = ListViewSelectionMode.Extended;
        ElementList.CanDragItems = true;
        ElementList.CanReorderItems = true;
        ElementList.AllowDrop = true;
        // The handler below finds controls by child index, so the order in this string matters:
        // column 0 holds a StackPanel of label and kind, columns 1 and 2 hold the shown and locked
        // toggles. Reordering it makes the casts throw.
        ElementList.ItemTemplate = (DataTemplate)XamlReader.Load(
            $"<DataTemplate {Presentation}><Grid ColumnSpacing='2'><Grid.ColumnDefinitions>"
            + "<ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>"
            + "<StackPanel VerticalAlignment='Center'><TextBlock TextTrimming='CharacterEllipsis'/>"
            + "<TextBlock FontSize='11' Opacity='0.7' TextTrimming='CharacterEllipsis'/></StackPanel>"
            + "<ToggleButton Grid.Column='1' Padding='6,4' ToolTipService.ToolTip='Shown while playing'><FontIcon FontSize='12' Glyph='&#xE7B3;'/></ToggleButton>"
            + "<ToggleButton Grid.Column='2' Padding='6,4' ToolTipService.ToolTip='Locked'><FontIcon FontSize='12' Glyph='&#xE72E;'/></ToggleButton>"
            + "</Grid></DataTemplate>");
        ElementList.ContainerContentChanging += (_, args) =>
        {
            // Items that are not ElementListEntry, or containers whose root is not a Grid, are
            // left as they are.
            if (args.Item is not ElementListEntry entry || args.ItemContainer.ContentTemplateRoot is not Grid row)
            {
                return;
            }
            // The first TextBlock gets the label and the second the kind, in the smaller, dimmer
            // style the template gives it.
            var labels = (StackPanel)row.Children[0];
            ((TextBlock)labels.Children[0]).Text = entry.Label;
            ((TextBlock)labels.Children[1]).Text = entry.Kind;
            var shown = (ToggleButton)row.Children[1];
            var locked = (ToggleButton)row.Children[2];
            // Both toggles carry the element's id in Tag, which is how the shared click handlers
            // know which element a row belongs to.
            shown.Tag = entry.Id;
            locked.Tag = entry.Id;
            shown.IsChecked = entry.Visible;
            locked.IsChecked = entry.Locked;
            // Containers are reused, so each handler comes off before it goes on, leaving one subscription.
            shown.Click -= OnElementListVisibilityClick;
            shown.Click += OnElementListVisibilityClick;
            locked.Click -= OnElementListLockClick;
            locked.Click += OnElementListLockClick;
        };
        // The filter panel starts collapsed, with a Machine caption above the filter control.
        BoardFilterPanel.Spacing = 4;
        BoardFilterPanel.Visibility = Visibility.Collapsed;
        BoardFilter.HorizontalAlignment = HorizontalAlignment.Stretch;
        BoardFilterPanel.Children.Add(Caption("Machine"));
        BoardFilterPanel.Children.Add(BoardFilter);
        // The toolbox wraps horizontally at four tiles per row, each 58 by 56.
        InsertToolboxItems.ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
            $"<ItemsPanelTemplate {Presentation}><ItemsWrapGrid Orientation='Horizontal' MaximumRowsOrColumns='4' ItemWidth='58' ItemHeight='56'/></ItemsPanelTemplate>");
        var leftDock = new Grid { RowSpacing = 8 };
        // Left dock rows: ELEMENTS header, filter, element list, INSERT header, toolbox. Only the
        // list row is star, so it takes the height the others leave.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
        {
            leftDock.RowDefinitions.Add(new RowDefinition { Height = height });
        }
        leftDock.Children.Add(At(Header("ELEMENTS"), 0));
        leftDock.Children.Add(At(BoardFilterPanel, 1));
        leftDock.Children.Add(At(ElementList, 2));
        leftDock.Children.Add(At(Header("INSERT"), 3));
        leftDock.Children.Add(At(InsertToolboxItems, 4));
        // The left dock is 260 wide in body column 0, with its divider in column 1.
        BodyRootGrid.Children.Add(At(Dock(LeftDockPanel, 260, leftDock), 0, 0));
        BodyRootGrid.Children.Add(At(Divider(LeftDockSplitter), 0, 1));

        // The cabinet card sits in body column 2, the star column.
        CabinetCard.Style = NamedStyle("CardStyle");
        CabinetCard.Child = Cabinet;
        BodyRootGrid.Children.Add(At(CabinetCard, 0, 2));

        // The side panel carries the machine's own displays as text beside the cabinet.
        VfdText.FontFamily = new FontFamily("Consolas");
        VfdText.FontSize = 16;
        VfdText.TextWrapping = TextWrapping.Wrap;
        DisplayText.FontFamily = new FontFamily("Consolas");
        DisplayText.TextWrapping = TextWrapping.Wrap;
        // The side panel scroller goes in column 3 with a 16 pixel left margin from the cabinet.
        SidePanelScroller.Margin = new Thickness(16, 0, 0, 0);
        SidePanelScroller.Content = new StackPanel
        {
            Spacing = 8,
            Children = { Caption("VFD"), VfdText, Caption("Display"), DisplayText },
        };
        BodyRootGrid.Children.Add(At(SidePanelScroller, 0, 3));

        // The statistics dock: the cabinet panel, with the station panels below it once stations exist.
        StatsDockHost.Width = 300;
        StatsDockHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StatsDockHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        StatsDockHost.Children.Add(At(CabinetStatsPanel, 1));
        // StatsDockSplitter and StatsDockHost are not in the collapsed list below, so this method
        // leaves them visible.
        BodyRootGrid.Children.Add(At(Divider(StatsDockSplitter), 0, 4));
        BodyRootGrid.Children.Add(At(StatsDockHost, 0, 5));

        // Right dock: header in row 0, and PropertyHost inside a ScrollViewer in the star row 1,
        // so long property lists scroll within the dock.
        PropertyDockHeader.Style = NamedStyle("SectionHeaderStyle");
        PropertyHost.Spacing = 8;
        var rightDock = new Grid { RowSpacing = 8 };
        rightDock.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightDock.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        rightDock.Children.Add(PropertyDockHeader);
        rightDock.Children.Add(At(new ScrollViewer { Content = PropertyHost }, 1));
        BodyRootGrid.Children.Add(At(Divider(RightDockSplitter), 0, 6));
        // The right dock is 300 wide in column 7, with its divider in column 6.
        BodyRootGrid.Children.Add(At(Dock(RightDockPanel, 300, rightDock), 0, 7));
        // The docks and their dividers belong to edit mode, which starts off.
        foreach (var part in new FrameworkElement[] { LeftDockPanel, LeftDockSplitter, RightDockSplitter, RightDockPanel })
        {
            part.Visibility = Visibility.Collapsed;
        }
        // The body goes into RootGrid row 3, before the overlays added later in the same row.
        RootGrid.Children.Add(At(BodyRootGrid, 3));

        // ---- Welcome overlay: open something, the recent list, and what is already shipped ----
        WelcomeRecentList.IsItemClickEnabled = true;
        WelcomeRecentList.SelectionMode = ListViewSelectionMode.None;
        WelcomeRecentList.MaxHeight = 320;
        WelcomeRecentList.ItemTemplate = (DataTemplate)XamlReader.Load(
            $"<DataTemplate {Presentation}><TextBlock TextTrimming='CharacterEllipsis'/></DataTemplate>");
        // Each recent row shows only the file name, with the full path as the container's tooltip.
        WelcomeRecentList.ContainerContentChanging += (_, args) =>
        {
            if (args.Item is RecentEntry entry && args.ItemContainer.ContentTemplateRoot is TextBlock name)
            {
                name.Text = entry.FileName;
                ToolTipService.SetToolTip(args.ItemContainer, entry.FullPath);
            }
        };
        WelcomeNoRecent.Text = "Nothing has been opened yet.";
        WelcomeNoRecent.Foreground = Resource("TextSecondaryBrush");
        WelcomeClearRecent.Content = "Clear the list";
        WelcomeOpenLayoutButton.Content = "Open a Layout...";
        WelcomeOpenRomButton.Content = "Open a ROM...";
        WelcomeBrowseMachinesButton.Content = "Browse Machines...";
        WelcomeArcadeButton.Content = "Arcade...";
        WelcomeRelaunchArcade.Content = "Relaunch Arcade";
        WelcomeCloseArcade.Content = "Close Arcade";
        // WelcomeShippedMachine is stretched here but gets no content in this method.
        foreach (var button in new Button[] { WelcomeOpenLayoutButton, WelcomeOpenRomButton, WelcomeBrowseMachinesButton, WelcomeShippedMachine, WelcomeArcadeButton })
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        WelcomeArcadeRow.Orientation = Orientation.Horizontal;
        WelcomeArcadeRow.Spacing = 8;
        WelcomeArcadeRow.Children.Add(WelcomeRelaunchArcade);
        WelcomeArcadeRow.Children.Add(WelcomeCloseArcade);
        // The lanes grid is capped at 1000 wide, with one equal star column per lane and 16 pixels
        // between.
        var lanes = new Grid { ColumnSpacing = 16, MaxWidth = 1000 };
        (string Title, UIElement[] Content)[] laneContents =
        [
            ("OPEN", [WelcomeOpenLayoutButton, WelcomeOpenRomButton, WelcomeBrowseMachinesButton]),
            ("RECENT", [WelcomeNoRecent, WelcomeRecentList, WelcomeClearRecent]),
            ("SHIPPED", [WelcomeShippedMachine, WelcomeArcadeButton, WelcomeArcadeRow]),
        ];
        // A column is added per iteration, so the column count always matches laneContents, and
        // lane i lands in column i as a card with a header.
        for (var i = 0; i < laneContents.Length; i++)
        {
            lanes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lane = new StackPanel { Spacing = 8 };
            lane.Children.Add(Header(laneContents[i].Title));
            foreach (var part in laneContents[i].Content)
            {
                lane.Children.Add(part);
            }
            lanes.Children.Add(At(new Border { Style = NamedStyle("CardStyle"), Padding = new Thickness(16), Child = lane }, 0, i));
        }
        // The welcome overlay shares row 3 with the body and is added after it, so when shown it
        // draws over the body; it starts collapsed.
        WelcomeOverlay.Background = Resource("CabinetBackgroundBrush");
        WelcomeOverlay.Visibility = Visibility.Collapsed;
        WelcomeOverlay.Child = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 24,
                Padding = new Thickness(32),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "Choose a machine", Style = NamedStyle("SubtitleTextBlockStyle"), HorizontalAlignment = HorizontalAlignment.Center },
                    lanes,
                },
            },
        };
        RootGrid.Children.Add(At(WelcomeOverlay, 3));

        // ---- Machine gallery overlay: one tile per bundle of the library ----
        MachineGalleryGrid.IsItemClickEnabled = true;
        MachineGalleryGrid.SelectionMode = ListViewSelectionMode.None;
        // Each tile is 220 wide: a 140 high image, a semibold name and a smaller, dimmer source
        // line, read by child index in the handler below.
        MachineGalleryGrid.ItemTemplate = (DataTemplate)XamlReader.Load(
            $"<DataTemplate {Presentation}><StackPanel Width='220' Spacing='4' Padding='8'>"
            + "<Image Height='140' Stretch='Uniform'/><TextBlock FontWeight='SemiBold' TextTrimming='CharacterEllipsis'/>"
            + "<TextBlock FontSize='12' Opacity='0.7'/></StackPanel></DataTemplate>");
        MachineGalleryGrid.ContainerContentChanging += (_, args) =>
        {
            if (args.Item is MachineLibraryEntry entry && args.ItemContainer.ContentTemplateRoot is StackPanel tile)
            {
                ((Image)tile.Children[0]).Source = entry.Thumbnail;
                ((TextBlock)tile.Children[1]).Text = entry.Name;
                ((TextBlock)tile.Children[2]).Text = entry.Source;
                ToolTipService.SetToolTip(args.ItemContainer, entry.BundlePath);
            }
        };
        // The ring is set active from the start; only MachineGalleryEmpty is collapsed here, so
        // the grid, ring and empty message all share row 1 and overlap.
        MachineGalleryProgress.IsActive = true;
        MachineGalleryProgress.Width = 48;
        MachineGalleryProgress.Height = 48;
        MachineGalleryEmpty.HorizontalAlignment = HorizontalAlignment.Center;
        MachineGalleryEmpty.VerticalAlignment = VerticalAlignment.Center;
        MachineGalleryEmpty.Visibility = Visibility.Collapsed;
        MachineGalleryCloseButton.Content = new SymbolIcon(Symbol.Cancel);
        MachineGalleryCloseButton.HorizontalAlignment = HorizontalAlignment.Right;
        ToolTipService.SetToolTip(MachineGalleryCloseButton, "Close (Esc)");
        // The MACHINES header and the close button both sit in row 0; right alignment keeps the
        // button clear of the header.
        var gallery = new Grid { RowSpacing = 12 };
        gallery.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        gallery.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        gallery.Children.Add(Header("MACHINES"));
        gallery.Children.Add(MachineGalleryCloseButton);
        gallery.Children.Add(At(MachineGalleryGrid, 1));
        gallery.Children.Add(At(MachineGalleryProgress, 1));
        gallery.Children.Add(At(MachineGalleryEmpty, 1));
        // The gallery overlay is added after the welcome overlay in the same row, so it draws
        // above it and the body.
        MachineGalleryOverlay.Background = Resource("SmokeFillColorDefaultBrush");
        MachineGalleryOverlay.Visibility = Visibility.Collapsed;
        MachineGalleryOverlay.Child = new Border
        {
            Style = NamedStyle("CardStyle"),
            Margin = new Thickness(32),
            Padding = new Thickness(16),
            Child = gallery,
        };
        RootGrid.Children.Add(At(MachineGalleryOverlay, 3));

        // ---- Chromeless chrome: shown only as the desktop machine or an arcade tile ----
        DesktopMachineMoveGrip.Content = Glyph("\uE7C2");
        DesktopMachineMoveGrip.HorizontalAlignment = HorizontalAlignment.Left;
        ToolTipService.SetToolTip(DesktopMachineMoveGrip, "Drag to move the machine");
        DesktopMachineExitButton.Content = Glyph("\uE73F");
        DesktopMachineExitButton.HorizontalAlignment = HorizontalAlignment.Right;
        ToolTipService.SetToolTip(DesktopMachineExitButton, "Back to the window (Ctrl+Shift+D)");
        ArcadeCloseButton.Content = new SymbolIcon(Symbol.Cancel);
        ArcadeCloseButton.HorizontalAlignment = HorizontalAlignment.Right;
        ToolTipService.SetToolTip(ArcadeCloseButton, "Close this machine (Ctrl+Shift+Q)");
        // These three buttons are the last children put in row 3, so they draw above the body and
        // both overlays; all start collapsed at the top with an 8 pixel margin.
        foreach (var button in new Button[] { DesktopMachineMoveGrip, DesktopMachineExitButton, ArcadeCloseButton })
        {
            button.VerticalAlignment = VerticalAlignment.Top;
            button.Margin = new Thickness(8);
            button.Visibility = Visibility.Collapsed;
            RootGrid.Children.Add(At(button, 3));
        }

        // ---- Status bar: the status line, then the machine's readouts ----
        StatusBarRoot.Padding = new Thickness(12, 4, 12, 4);
        StatusBarRoot.ColumnSpacing = 12;
        StatusBarRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StatusBarRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        StatusBarRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ScratchBadge.Background = Resource("WarningBrush");
        ScratchBadge.CornerRadius = new CornerRadius(4);
        ScratchBadge.Padding = new Thickness(6, 1, 6, 1);
        ScratchBadge.VerticalAlignment = VerticalAlignment.Center;
        ScratchBadge.Visibility = Visibility.Collapsed;
        // The badge text is fixed black on the warning brush.
        ScratchBadge.Child = new TextBlock
        {
            Text = "SCRATCH",
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.Black),
        };
        ToolTipService.SetToolTip(ScratchBadge, "This window plays a copy of a machine another cabinet owns: nothing it does is saved.");
        StatusBarRoot.Children.Add(ScratchBadge);
        StatusText.TextTrimming = TextTrimming.CharacterEllipsis;
        StatusBarRoot.Children.Add(At(StatusText, 0, 1));
        ModeText.Foreground = Resource("AccentBrush");
        PcText.FontFamily = new FontFamily("Consolas");
        StableLight.Width = 10;
        StableLight.Height = 10;
        var readouts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // Readouts appear left to right in this order, followed by the light and its text as one
        // pair.
        foreach (var readout in new FrameworkElement[] { ModeText, RunStateText, RateText, InstructionText, PcText, ReelSummaryText, CcTalkText, CreditText, StatusRomText })
        {
            readouts.Children.Add(readout);
        }
        readouts.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { StableLight, StableText },
        });
        // StableLight is not a text, so it is centred on its own after this loop.
        foreach (var text in new[] { StatusText, ModeText, RunStateText, RateText, InstructionText, PcText, ReelSummaryText, CcTalkText, CreditText, StatusRomText, StableText })
        {
            text.FontSize = 12;
            text.VerticalAlignment = VerticalAlignment.Center;
        }
        StableLight.VerticalAlignment = VerticalAlignment.Center;
        StatusBarRoot.Children.Add(At(readouts, 0, 2));
        RootGrid.Children.Add(At(StatusBarRoot, 4));

        // The tree is handed to the window last, once every row, column and overlay is in place.
        Content = RootGrid;
    }
}
