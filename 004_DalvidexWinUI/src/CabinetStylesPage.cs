/*
 * The Manage Cabinet Styles dialog. It works on a copy of the manifest: Duplicate adds a style
 * captured from what the selected style shows, Rename and Delete change the selected style, and
 * Base, the layout without a style, can only be duplicated. Nothing reaches the layout until Done,
 * when the edited manifest is handed back for the caller to apply as one undoable change; Cancel,
 * or Done with nothing changed, hands back null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalvidex.Layout;

namespace Dalvidex.WinUI;

/// <summary>
/// Duplicates, renames and deletes a layout's cabinet styles.
/// </summary>
internal static class CabinetStylesPage
{
    /// <summary>
    /// Shows the dialog over <paramref name="root"/> with <paramref name="activeSkinId"/>'s row
    /// selected. Returns the edited manifest, or null when the user cancels or changes nothing.
    /// </summary>
    public static async Task<LayoutManifest?> ShowAsync(XamlRoot root, LayoutManifest manifest, Guid? activeSkinId)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(manifest);
        LayoutManifest working = manifest;
        var styles = new ListView { SelectionMode = ListViewSelectionMode.Single, MinHeight = 150, MaxHeight = 260 };
        var name = new TextBox { Header = "Style name" };
        var duplicate = new Button { Content = "Duplicate" };
        var rename = new Button { Content = "Rename" };
        var delete = new Button { Content = "Delete" };
        var message = SecondaryWindowLayout.Caption(string.Empty);

        // Row 0 is Base, with no tag; each style's row carries its id.
        Guid? Selected() => (styles.SelectedItem as ListViewItem)?.Tag as Guid?;
        void Reload(Guid? select)
        {
            styles.Items.Clear();
            styles.Items.Add(new ListViewItem { Content = "Base" });
            foreach (CabinetSkin skin in working.Skins)
            {
                styles.Items.Add(new ListViewItem { Content = skin.Name, Tag = skin.Id });
            }
            int index = working.Skins.ToList().FindIndex(skin => skin.Id == select);
            styles.SelectedIndex = index + 1;
        }
        // The name must be new among the styles, other than the one being renamed.
        bool Valid(string proposed, Guid? except)
        {
            if (proposed.Length == 0)
            {
                message.Text = "Enter a style name first.";
                return false;
            }
            if (working.Skins.Any(skin => skin.Id != except && string.Equals(skin.Name, proposed, StringComparison.OrdinalIgnoreCase)))
            {
                message.Text = "That style name is already in use.";
                return false;
            }
            return true;
        }

        styles.SelectionChanged += (_, _) =>
        {
            Guid? id = Selected();
            name.Text = CabinetSkinVisuals.Find(working, id)?.Name ?? "Base";
            rename.IsEnabled = delete.IsEnabled = id is not null;
            message.Text = id is null
                ? "Base cannot be renamed or deleted. Duplicate it to start a new style."
                : "Visual edits made while this style is active are stored in it.";
        };
        duplicate.Click += (_, _) =>
        {
            string proposed = name.Text.Trim();
            proposed = proposed.EndsWith(" copy", StringComparison.OrdinalIgnoreCase) ? proposed : proposed + " copy";
            if (!Valid(proposed, null))
            {
                return;
            }
            // The copy starts as a full capture of what the selected style shows.
            LayoutManifest shown = CabinetSkinVisuals.Resolve(working, Selected());
            var copy = new CabinetSkin
            {
                Id = Guid.NewGuid(),
                Name = proposed,
                BackgroundColour = shown.BackgroundColour,
                Overrides = shown.Elements.Select(element => CabinetSkinVisuals.Capture(element, element.Id)).ToList(),
            };
            working = working with { Skins = working.Skins.Append(copy).ToList() };
            Reload(copy.Id);
        };
        rename.Click += (_, _) =>
        {
            string proposed = name.Text.Trim();
            if (Selected() is not { } id || !Valid(proposed, id))
            {
                return;
            }
            working = working with { Skins = working.Skins.Select(skin => skin.Id == id ? skin with { Name = proposed } : skin).ToList() };
            Reload(id);
        };
        delete.Click += (_, _) =>
        {
            if (Selected() is not { } id)
            {
                return;
            }
            working = working with { Skins = working.Skins.Where(skin => skin.Id != id).ToList() };
            Reload(null);
        };

        var dialog = new ContentDialog
        {
            Title = "Manage cabinet styles",
            Content = SecondaryWindowLayout.Stack(12,
                SecondaryWindowLayout.Caption(
                    "A cabinet style dresses the same layout another way: its own images, colours and "
                    + "visibility per element, over the bindings the layout keeps."),
                styles,
                name,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { duplicate, rename, delete } },
                message),
            PrimaryButtonText = "Done",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
        };
        Reload(activeSkinId);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || ReferenceEquals(working, manifest))
        {
            return null;
        }
        return working;
    }
}
