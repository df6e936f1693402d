/*
 * Builds and rebuilds the settings screen, where each control reads its starting value from app.UI
 * and writes changes back through app.SetUI. Refresh clears the body panel and recreates every
 * card, so it must run before the page shows anything and again after any change that alters the
 * displayed text. The building flag is raised for the whole of Refresh so that setting initial
 * values on toggles and combo boxes does not write settings back. The bar-items list is one
 * ListView kept across refreshes: its rows carry item ids in their Tag, and every add, remove,
 * drag or reset saves the list's current order as OverlayItems.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace GoodRDP;

/// <summary>Settings: where recordings go, the keyboard, the bar's behaviour, session
/// windows, the connections file, passwords, FreeRDP and version information.</summary>
public sealed class SettingsPage : UserControl
{
    /// <summary>
    /// Source of current settings (UI, Schema, FreeRDP status) and the only path for saving them,
    /// through SetUI.
    /// </summary>
    private readonly App app;
    /// <summary>
    /// Emptied and refilled by every Refresh; the constructor wraps it in a scroll viewer once.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 4, Padding = new Thickness(32, 20, 32, 32), MaxWidth = 1000 };
    /// <summary>
    /// Created once and moved into each new card by BarItemsCard, so its drag-reorder handler is
    /// attached only once.
    /// </summary>
    private readonly ListView barItems = new()
    {
        SelectionMode = ListViewSelectionMode.Single,
        CanReorderItems = true,
        AllowDrop = true,
        MaxHeight = 340,
    };
    /// <summary>
    /// True while Refresh runs; Toggle and Combo handlers skip their change callbacks while it is
    /// set.
    /// </summary>
    private bool building;

    /// <summary>The bar's own entries. Sep is the separator; everything else is a control
    /// the bar can show.</summary>
    public static readonly Dictionary<string, (string Label, string Icon)> BarItems = new()
    {
        ["pin"] = ("Pin", "\uE718"),
        ["session"] = ("Session switcher", "\uE737"),
        ["quality"] = ("Connection quality", "\uEC05"),
        ["sep"] = ("Separator", "\uE76F"),
        ["keys"] = ("Send keys menu", "\uE765"),
        ["ctrlaltdel"] = ("Ctrl+Alt+Del", "\uE765"),
        ["record"] = ("Record", "\uE7C8"),
        ["screenshot"] = ("Screenshot", "\uE722"),
        ["grid"] = ("All sessions", "\uF0E2"),
        ["scale"] = ("Scaling", "\uE740"),
        ["minimise"] = ("Minimise", "\uE921"),
        ["exit_fullscreen"] = ("Exit full screen", "\uE73F"),
        ["disconnect"] = ("Disconnect", "\uE7E8"),
        ["release_input"] = ("Release keyboard", "\uE765"),
    };

    // What releases the keyboard from a session.
    private static readonly (string Value, string Label)[] ReleaseKeys =
    {
        ("RightCtrl", "Right Ctrl"), ("RightAlt", "Right Alt (AltGr)"),
        ("ScrollLock", "Scroll Lock"), ("Pause", "Pause"), ("", "None (use the bar or click outside)"),
    };

    /// <summary>
    /// Builds only the scroll container; no cards exist until Refresh is called.
    /// </summary>
    public SettingsPage(App app)
    {
        this.app = app;
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;

        // A finished drag has already reordered Items, so committing reads the new order straight
        // from the list.
        barItems.DragItemsCompleted += (_, _) => CommitBar();
    }

    public void Refresh()
    {
        building = true;
        body.Children.Clear();
        var ui = app.UI;

        // --- Recordings and screenshots
        body.Children.Add(Ui.Heading("Recordings and screenshots"));
        // An empty RecordDir means the user's Videos folder; otherwise environment variables such
        // as %USERPROFILE% are expanded before display and opening.
        var dir = ui.RecordDir == "" ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) : Environment.ExpandEnvironmentVariables(ui.RecordDir);
        var folderRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Ui.Button("Open", () => Open(dir), "\uE8B7"), Ui.Button("Change…", () => ChooseFolder()) } };
        body.Children.Add(Ui.Card("Save to", dir + "\nFiles are named after the connection and the time.",
            folderRow, "\uE8B7"));

        // If the stored rate is not one of the five, Combo falls back to the first entry, 10.
        var fpsBox = Combo([10, 15, 25, 30, 60], v => $"{v} frames per second", ui.RecordFPS, v => app.SetUI(x => x.RecordFPS = v));
        body.Children.Add(Ui.Card("Recording frame rate", "Higher rates make bigger files.", fpsBox, "\uE7C8"));

        // The setting is stored as "hide", so the toggle shows its inverse and inverts again when
        // saving.
        body.Children.Add(Ui.Card("Include the pointer", "In recordings and screenshots.",
            Toggle(!ui.RecordHidePointer, v => app.SetUI(x => x.RecordHidePointer = !v)), "\uE722"));

        // --- Keyboard and mouse
        body.Children.Add(Ui.Heading("Keyboard and mouse"));
        var keyNames = ReleaseKeys.Select(k => k.Value).ToArray();
        // A stored key outside ReleaseKeys is shown as RightCtrl; the empty value is a real
        // choice, "None".
        var releaseBox = Combo(keyNames, v => ReleaseKeys.First(k => k.Value == v).Label,
            ReleaseKeys.Any(k => k.Value == ui.ReleaseKey) ? ui.ReleaseKey : "RightCtrl",
            v => app.SetUI(x => x.ReleaseKey = v));
        body.Children.Add(Ui.Card("Give the keyboard back with",
            "While a session has the keyboard, every key goes to it, the Windows key and Alt+Tab included. " +
            "Press this key, or click outside the session, to give it back. Ctrl+Alt+End sends Ctrl+Alt+Del.",
            releaseBox, "\uE765"));

        body.Children.Add(Ui.Card("Click-through", "A click that brings a GoodRDP window to the front also clicks the remote desktop.",
            Toggle(ui.FocusClickToSession, v => app.SetUI(x => x.FocusClickToSession = v)), "\uE7F4"));

        // --- Full-screen bar
        body.Children.Add(Ui.Heading("Full-screen bar"));
        // Any stored size other than "standard" or "compact" selects index 0, "standard".
        var sizeBox = Combo(["standard", "compact"], v => v == "compact" ? "Compact (icons only)" : "Standard (icons and names)",
            ui.OverlaySize, v => app.SetUI(x => x.OverlaySize = v));
        body.Children.Add(Ui.Card("Size", null, sizeBox, "\uE740"));

        double[] delays = [1, 2, 3, 5, 10];
        // Snaps a stored delay to the closest offered one; for 4 the distances are 3, 2, 1, 1, 6,
        // and MinBy keeps the first minimum, 3.
        double nearest = delays.MinBy(s => Math.Abs(s - ui.OverlayAutoHide));
        // Pluralises every value except 1, giving "1 second" but "2 seconds".
        var hideBox = Combo(delays, v => $"{v} second{(v == 1 ? "" : "s")}", nearest, v => app.SetUI(x => x.OverlayAutoHide = v));
        body.Children.Add(Ui.Card("Hide after", "The bar appears when the pointer reaches the top of the screen. Drag its handle to move it along the top.",
            hideBox, "\uED1A"));

        body.Children.Add(Ui.Card("Keep the bar showing", "Pin it so it doesn't hide.",
            Toggle(ui.OverlayPinned, v => app.SetUI(x => x.OverlayPinned = v)), "\uE718"));

        // Built after the flag is raised, though its list changes save through explicit CommitBar
        // calls rather than combo or toggle callbacks.
        body.Children.Add(BarItemsCard());

        // --- Session windows
        body.Children.Add(Ui.Heading("Session windows"));
        (string Value, string Label)[] popActions = [("", "Ask what to do"), ("return", "Move it back to the main window"), ("disconnect", "Disconnect it")];
        // An unrecognised PopCloseAction falls back to index 0, the empty value meaning "Ask what
        // to do".
        var popBox = Combo(popActions.Select(p => p.Value).ToArray(), v => popActions.First(p => p.Value == v).Label,
            ui.PopCloseAction, v => app.SetUI(x => x.PopCloseAction = v));
        body.Children.Add(Ui.Card("Closing a session window",
            "A connection you moved to its own window opens there next time, on the same display.", popBox, "\uE8A7"));

        // --- Connections and passwords
        body.Children.Add(Ui.Heading("Connections"));
        // The /select argument opens Explorer with the config file highlighted; the path is quoted
        // for spaces.
        var showBox = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Ui.Button("Show in File Explorer", () => Process.Start("explorer.exe", "/select,\"" + app.ConfigPath + "\""), null) } };
        body.Children.Add(Ui.Card("Connections file", app.ConfigPath + "\nA plain-text TOML file. GoodRDP notices when it changes, for example after “goodrdp import”. Passwords aren't in it.",
            showBox, "\uE8A5"));

        var keyWarning = "";
        // If the core call fails or returns null, the warning stays empty and the card shows the
        // default Credential Manager text.
        try { keyWarning = Core.Get<string>("keyringWarning") ?? ""; } catch (CoreException) { }
        var manager = Ui.Button("Open Credential Manager", () => Process.Start(new ProcessStartInfo("control.exe", "/name Microsoft.CredentialManager") { UseShellExecute = true }));
        body.Children.Add(Ui.Card("Passwords", keyWarning != "" ? keyWarning : "Kept in Windows Credential Manager, under “goodrdp”.", manager, "\uE72E"));

        var moveRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { Ui.Button("Import…", () => Dialogs.ImportTOML(app), "\uE8B5"),
                Ui.Button("Export…", () => Dialogs.ExportTOML(app, ""), "\uEDE1") } };
        body.Children.Add(Ui.Card("Back up or move your connections", "Every group and connection, as one GoodRDP file.", moveRow, "\uE8C8"));

        // --- FreeRDP and about
        body.Children.Add(Ui.Heading("About"));
        var freerdp = app.FreeRDP;
        // Re-runs the FreeRDP check, then rebuilds the page so the card reflects the new result.
        var recheck = Ui.Button("Check again", () => { app.CheckFreeRDP(false); Refresh(); });
        // When FreeRDP is fine, the card shows its version and no button; otherwise it shows the
        // problem, any detail on a second line, and the recheck button.
        body.Children.Add(Ui.Card("FreeRDP",
            freerdp.Ok ? $"Version {freerdp.Version ?? "?"}, included with GoodRDP" : freerdp.What + (freerdp.Detail != null ? "\n" + freerdp.Detail : ""),
            freerdp.Ok ? null : recheck, "\uE7F4"));

        body.Children.Add(AboutCard());
        // Cleared only after every control has its initial value, so later user changes reach
        // their callbacks.
        building = false;
    }

    /// <summary>
    /// Treats the first reported component as GoodRDP itself for the title and lists the rest as
    /// "name version" lines; if the versions call fails, the title has no version and the list is
    /// empty.
    /// </summary>
    private Border AboutCard()
    {
        Versions? v = null;
        try { v = Core.Get<Versions?>("versions"); } catch (CoreException) { }
        var goodrdp = v?.Components.FirstOrDefault()?.Version ?? "";
        var detail = string.Join("\n", (v?.Components ?? []).Skip(1).Select(c => $"{c.Name} {c.Version}"));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(Ui.Button("Licences", () => LicencesWindow.Open(app), "\uE8A5"));
        row.Children.Add(Ui.Button("Copy version info", () =>
        {
            var package = new DataPackage();
            package.SetText(v?.Line ?? app.VersionLine);
            Clipboard.SetContent(package);
            app.Toast(true, "Copied");
        }, "\uE8C8"));

        var card = Ui.Card($"GoodRDP for Windows {goodrdp}",
            "An RDP client for xrdp and Windows servers, built on FreeRDP.\n" + detail, row, null);

        // The app's icon, to the left of the text.
        if (card.Child is Grid grid)
        {
            // Only added when the card's child is a Grid, placed at index 0 so it sits before the
            // text.
            grid.Children.Insert(0, new Image
            {
                Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "GoodRDP-64.png"))),
                Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return card;
    }

    private Border BarItemsCard()
    {
        // Repopulated from the saved order each time, replacing rows from the previous Refresh.
        barItems.Items.Clear();
        foreach (var item in app.UI.OverlayItems) barItems.Items.Add(BarRow(item));

        var add = new DropDownButton { Content = Ui.Icon("\uE710", 14) };
        ToolTipService.SetToolTip(add, "Add an item");
        var menu = new MenuFlyout();
        // Rebuilt on every opening so it offers only items not already on the bar; "sep" is always
        // offered since several separators are allowed.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            var have = Current();
            foreach (var id in app.Schema.OverlayItems.Where(i => i == "sep" || !have.Contains(i)))
            {
                // An id with no entry in BarItems is labelled with the id itself and a generic
                // icon.
                var (label, icon) = BarItems.GetValueOrDefault(id, (id, "\uE712"));
                menu.Items.Add(Ui.Item(label, () =>
                {
                    // New rows go just after the selection, so with row 2 selected the item lands
                    // at 3; with nothing selected it is appended.
                    int at = barItems.SelectedIndex;
                    if (at >= 0) barItems.Items.Insert(at + 1, BarRow(id));
                    else barItems.Items.Add(BarRow(id));
                    CommitBar();
                }, icon));
            }
            // Shown disabled when every schema item is present and the schema offers no separator.
            if (menu.Items.Count == 0) menu.Items.Add(new MenuFlyoutItem { Text = "Everything is on the bar", IsEnabled = false });
        };
        add.Flyout = menu;

        var remove = new Button { Content = Ui.Icon("\uE74D", 14) };
        ToolTipService.SetToolTip(remove, "Remove the selected item");
        remove.Click += (_, _) =>
        {
            // Does nothing without a selection, so no save happens.
            if (barItems.SelectedIndex < 0) return;
            barItems.Items.RemoveAt(barItems.SelectedIndex);
            CommitBar();
        };

        var reset = Ui.Button("Restore defaults", () =>
        {
            // Copies the defaults into a new collection, then Refresh rebuilds the list from them.
            app.SetUI(x => x.OverlayItems = [.. app.Schema.DefaultOverlayItems]);
            Refresh();
        });

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, remove, reset } };
        // The previous Refresh's card still holds barItems, and an element takes only one parent.
        if (barItems.Parent is Border old) old.Child = null;
        var box = new Border
        {
            Child = barItems, BorderBrush = Ui.Brush("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Background = Ui.Brush("CardBackgroundFillColorSecondaryBrush"), Padding = new Thickness(0, 4, 0, 4),
        };
        var stack = new StackPanel { Spacing = 8, Children = { toolbar, box } };
        return Ui.Card("Items on the bar", "Drag to change the order.", stack, "\uE76F", null, true);
    }

    private static ListViewItem BarRow(string item)
    {
        // The Tag holds the id, which Current reads back when saving; the label is only for
        // display.
        var (label, icon) = BarItems.GetValueOrDefault(item, (item, "\uE712"));
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
            Children = { Ui.Icon(icon, 14), new TextBlock { Text = label } } };
        return new ListViewItem { Content = stack, Tag = item };
    }

    /// <summary>The bar's current members, in order.</summary>
    private List<string> Current() => [.. barItems.Items.OfType<ListViewItem>().Select(i => (string)i.Tag)];

    private void CommitBar()
    {
        // Snapshots the ids before SetUI so the saved list is independent of later changes to the
        // ListView.
        var items = Current();
        app.SetUI(x => x.OverlayItems = items);
    }

    // --- Controls

    private ToggleSwitch Toggle(bool on, Action<bool> change)
    {
        var toggle = new ToggleSwitch { IsOn = on, OnContent = "On", OffContent = "Off", MinWidth = 0 };
        // Reports the new state only for user changes, not for the initial IsOn set during
        // Refresh.
        toggle.Toggled += (_, _) => { if (!building) change(toggle.IsOn); };
        return toggle;
    }

    private ComboBox Combo<T>(T[] values, Func<T, string> label, T selected, Action<T> change)
    {
        var box = new ComboBox { MinWidth = 220 };
        foreach (var v in values) box.Items.Add(label(v));
        // IndexOf returns -1 for a value not in the list, which Math.Max turns into the first
        // entry.
        box.SelectedIndex = Math.Max(0, Array.IndexOf(values, selected));
        // The index check skips moments when the selection is cleared and SelectedIndex is -1.
        box.SelectionChanged += (_, _) => { if (!building && box.SelectedIndex >= 0) change(values[box.SelectedIndex]); };
        return box;
    }

    // --- Folders

    private static void Open(string dir)
    {
        // Creates the folder first so Explorer has something to open; any failure is ignored and
        // nothing opens.
        try { Directory.CreateDirectory(dir); Process.Start("explorer.exe", "\"" + dir + "\""); } catch (Exception) { }
    }

    private async void ChooseFolder()
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary, FileTypeFilter = { "*" } };
        // A desktop app must tie the picker to a window handle before showing it; the main window
        // is used.
        InitializeWithWindow.Initialize(picker, app.Main.Hwnd);
        var folder = await picker.PickSingleFolderAsync();
        // A cancelled picker returns null, leaving the setting unchanged.
        if (folder == null) return;
        app.SetUI(x => x.RecordDir = folder.Path);
        // Rebuilds the page so the Save to card shows the new path.
        Refresh();
    }
}
