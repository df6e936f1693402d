/*
 * Shows one session's log at a time in a read-only monospace text box, with a combo box for
 * choosing the session, a host-and-state summary, and buttons that copy the log or save it as a
 * .txt file. Refresh does the work: it rebuilds the combo only when session ids or names change,
 * settles which session is shown, and fetches the log from Core only when that session's LogCount
 * differs from the last count loaded. Show and the combo's handler set lines to -1 to force a
 * fetch. Save does nothing until Host is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace GoodRDP;

// Every session's log, one session at a time.
public sealed class LogPage : UserControl {
    readonly App app;
    public Window? Host;

    readonly ComboBox sessions = new() { MinWidth = 260 };
    readonly TextBox text;
    readonly TextBlock summary = Ui.Secondary("");

    List<int> ids = new();
    /// <summary>
    /// shown is the displayed session id, with 0 meaning none chosen; lines is the LogCount last
    /// loaded, and -1 means the next Refresh must fetch.
    /// </summary>
    int shown, lines = -1;
    /// <summary>
    /// True while Refresh sets the combo's items and selection, so the SelectionChanged handler
    /// ignores those changes.
    /// </summary>
    bool syncing;

    public LogPage(App app) {
        this.app = app;

        text = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12 };
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(text, ScrollBarVisibility.Auto);

        sessions.SelectionChanged += (_, _) => {
            // Ignores selections made by Refresh and indexes outside ids, such as -1 when the
            // selection is cleared.
            if (syncing || sessions.SelectedIndex < 0 || sessions.SelectedIndex >= ids.Count) return;
            shown = ids[sessions.SelectedIndex];
            lines = -1;
            Refresh();
        };

        var top = new Grid { ColumnSpacing = 8, Padding = new Thickness(16, 12, 16, 8) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(sessions);
        summary.VerticalAlignment = VerticalAlignment.Center;
        summary.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(summary, 1);
        top.Children.Add(summary);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(Ui.Button("Copy", () => {
            var p = new DataPackage();
            p.SetText(text.Text);
            Clipboard.SetContent(p);
        }, "\uE8C8"));
        buttons.Children.Add(Ui.Button("Save…", async () => {
            // The save picker needs an owner window handle, so it cannot open without Host.
            if (Host == null) return;
            string stem = app.Session(shown)?.Name ?? "session";
            var picker = new FileSavePicker {
                SuggestedFileName = stem + " log",
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            };
            picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(Host));
            var file = await picker.PickSaveFileAsync();
            if (file == null) return;
            // A failed write becomes a toast showing the exception message.
            try {
                await File.WriteAllTextAsync(file.Path, text.Text);
            } catch (Exception e) { app.Toast(false, e.Message); }
        }, "\uEDE1"));
        Grid.SetColumn(buttons, 2);
        top.Children.Add(buttons);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(top);
        var body = new Border { Child = text, Padding = new Thickness(16, 0, 16, 16) };
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Content = root;
    }

    public void Show(int id) {
        shown = id; lines = -1;
        Refresh();
    }

    // The session list changes underneath us, so the combo is only rebuilt
    // when it differs, or its selection would jump on every poll.
    public void Refresh() {
        var live = app.Sessions.Keys.OrderBy(i => i).ToList();
        var names = live.Select(i => app.Session(i).Name + (app.Session(i).Ended ? " (ended)" : "")).ToList();
        syncing = true;
        // The name check runs only when the ids match, so index i stays within Items. A session
        // that ends keeps its id but gains " (ended)", which forces a rebuild.
        if (!live.SequenceEqual(ids) || names.Where((n, i) => sessions.Items[i] as string != n).Any()) {
            ids = live;
            sessions.Items.Clear();
            foreach (var n in names) sessions.Items.Add(n);
        }
        // Falls back to the highest id. With no sessions, LastOrDefault gives 0 and IndexOf gives
        // -1, which clears the selection.
        if (shown == 0 || !ids.Contains(shown)) shown = ids.LastOrDefault();
        sessions.SelectedIndex = ids.IndexOf(shown);
        syncing = false;

        var s = app.Session(shown);
        if (s == null) { text.Text = "No sessions."; summary.Text = ""; return; }
        summary.Text = s.Host + " · " + Ui.StateText(s);
        // An unchanged count skips the fetch, so polling reloads the text only when new lines
        // exist.
        if (s.LogCount == lines) return;
        SessionDetail d;
        // On a CoreException, lines keeps its old value, so the next Refresh tries again.
        try { d = Core.Get<SessionDetail>("detail", new { id = shown }); }
        catch (CoreException) { return; }
        lines = s.LogCount;

        // Pin to the bottom only if already there — scrolling up to read must
        // not be undone by the next line arriving.
        var scroll = FindScroll(text);
        // A 4-pixel tolerance still counts the view as at the bottom. If no ScrollViewer is found,
        // the view also counts as at the bottom.
        bool atBottom = scroll == null || scroll.VerticalOffset >= scroll.ScrollableHeight - 4;
        text.Text = string.Join("\r\n", (d.Log ?? new()).Select(l => l.At + "  " + l.Text));
        // Scrolling to double.MaxValue clamps to the end, so the newest line shows.
        if (atBottom) { text.SelectionStart = text.Text.Length; scroll?.ChangeView(null, double.MaxValue, null, disableAnimation: true); }
    }

    static ScrollViewer? FindScroll(DependencyObject d) {
        // Searches the visual tree depth-first and returns the first ScrollViewer, which is the
        // one inside the text box's template.
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++) {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is ScrollViewer sv) return sv;
            if (FindScroll(c) is { } found) return found;
        }
        return null;
    }
}
