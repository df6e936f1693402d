/*
 * Shows bundled and third-party licences in a single window, with a list on the left and the
 * details of the selected entry on the right. Open either brings the existing instance forward or
 * creates one, clears the static reference when that window closes, and centres it over the main
 * window. The constructor loads the entries from Core under "licences" and adds one list row per
 * entry. Its selection handler fills the heading, detail line, link and licence text from the
 * entry at the selected index.
 */
using System;
using System.Collections.Generic;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace GoodRDP;

/// <summary>
/// Licences shown in-app. Only one instance is open at a time.
/// </summary>
public sealed class LicencesWindow : Window
{
    /// <summary>
    /// Set while a window is open and cleared by its Closed handler, so Open never creates a second
    /// one.
    /// </summary>
    static LicencesWindow open;

    public static void Open(App app)
    {
        if (open != null) { open.Activate(); return; }
        open = new LicencesWindow();
        open.Closed += (_, _) => open = null;
        var owner = app.Main.AppWindow;
        var s = open.AppWindow.Size;
        // The constructor has already resized the window, so s is the scaled size; for example,
        // owner x 100 and width 1280 with a 900-wide window gives x = 100 + 190 = 290.
        open.AppWindow.Move(new PointInt32(owner.Position.X + (owner.Size.Width - s.Width) / 2,
                                           owner.Position.Y + (owner.Size.Height - s.Height) / 2));
        open.Activate();
    }

    LicencesWindow()
    {
        Title = "Licences — GoodRDP";
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "GoodRDP.ico"));
        // A DPI of 96 is 100% scale, so at 144 DPI s is 1.5 and the window becomes 1350 by 900
        // pixels.
        double s = Win32.GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        AppWindow.Resize(new SizeInt32((int)(900 * s), (int)(600 * s)));

        List<LicenceEntry> items = new();
        // A CoreException or a null result leaves an empty list, so the window still opens, just
        // with no entries.
        try { items = Core.Get<List<LicenceEntry>>("licences") ?? new List<LicenceEntry>(); }
        catch (CoreException) { }

        var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        foreach (var l in items)
        {
            var stack = new StackPanel { Padding = new Thickness(0, 6, 0, 6) };
            stack.Children.Add(new TextBlock { Text = l.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            stack.Children.Add(Ui.Secondary(l.Version + " · " + l.License));
            list.Items.Add(new ListViewItem { Content = stack });
        }

        var head = Ui.Text("", "SubtitleTextBlockStyle", true);
        var detail = Ui.Secondary("", wrap: true);
        var link = new HyperlinkButton { Padding = new Thickness(0) };
        var text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12,
        };
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(text, ScrollBarVisibility.Auto);

        list.SelectionChanged += (_, _) =>
        {
            int i = list.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected; rows were added in the same order as
            // items, so a valid index maps straight to its entry.
            if (i < 0 || i >= items.Count) return;
            var l = items[i];
            head.Text = l.Name + " " + l.Version;

            var lines = new List<string> { l.License };
            if (l.Bundled)
                lines.Add(l.Where != "" && !l.Where.Contains("includ", StringComparison.OrdinalIgnoreCase)
                    ? "Included with GoodRDP (" + l.Where + ")"
                    : "Included with GoodRDP");
            if (l.Optional) lines.Add("Optional");
            if (l.Note != "") lines.Add(l.Note);
            detail.Text = string.Join(" · ", lines);

            link.Content = l.Url;
            // A URL that fails to parse still shows as text, but the link has nowhere to go.
            link.NavigateUri = Uri.TryCreate(l.Url, UriKind.Absolute, out var u) ? u : null;
            link.Visibility = l.Url == "" ? Visibility.Collapsed : Visibility.Visible;

            text.Text = l.LicenceText;
        };

        // Master-detail: the licence text gets the remaining space.
        var detailGrid = new Grid { RowSpacing = 6, Padding = new Thickness(20, 16, 20, 20) };
        // The heading, detail line and link take auto rows, and the fourth row is star-sized so it
        // gives the licence text the remaining height.
        for (int i = 0; i < 3; i++) detailGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        detailGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        detailGrid.Children.Add(head);
        Grid.SetRow(detail, 1); detailGrid.Children.Add(detail);
        Grid.SetRow(link, 2);   detailGrid.Children.Add(link);
        Grid.SetRow(text, 3);   detailGrid.Children.Add(text);

        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var listBox = new Border
        {
            Child = list,
            Padding = new Thickness(4, 8, 4, 8),
            BorderBrush = Ui.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
        };
        split.Children.Add(listBox);
        Grid.SetColumn(detailGrid, 1); split.Children.Add(detailGrid);

        Content = split;
        // This is set after the handler is attached so the first entry fills the pane on opening;
        // with no entries, the pane stays blank.
        if (items.Count > 0) list.SelectedIndex = 0;
    }
}
