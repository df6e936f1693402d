/*
 * Static helpers that build WinUI controls styled from the application's resource dictionary and
 * turn session data into display strings. Brush and Style look up resources by key, and the
 * control builders use them for theme styles and colours. Card composes Icon, Secondary and Brush
 * into one bordered settings row. The formatting helpers read a SessionInfo. StatusLeft and
 * Subtitle join parts with separators, and StateText, SecurityLabel and KeyName map raw codes to
 * readable labels.
 */
using System.Collections.Immutable;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using Windows.UI;

namespace GoodRDP;

public static class Ui
{
    public static FontIcon Icon(string glyph, double size = 16) =>
        new() { Glyph = glyph, FontSize = size };

    /// <summary>
    /// Casts the resource stored under the key, so a key that holds something other than a Brush
    /// fails at the cast.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    public static TextBlock Text(string s, string? style = null, bool wrap = false)
    {
        // Text defaults to a single line that ends with an ellipsis when it is too long.
        var tb = new TextBlock { Text = s, TextTrimming = TextTrimming.CharacterEllipsis };
        if (style != null) tb.Style = Style(style);
        // Wrapping clears the ellipsis trimming so that wrapped text shows in full.
        if (wrap) { tb.TextWrapping = TextWrapping.Wrap; tb.TextTrimming = TextTrimming.None; }
        return tb;
    }

    /// <summary>
    /// Unlike Text, this wraps by default; the secondary brush is set afterwards as a local value
    /// on top of the caption style.
    /// </summary>
    public static TextBlock Secondary(string s, bool wrap = true)
    {
        var tb = Text(s, "CaptionTextBlockStyle", wrap);
        tb.Foreground = Brush("TextFillColorSecondaryBrush");
        return tb;
    }

    public static Button Button(string label, Action click,
        string? glyph = null, bool accent = false)
    {
        var b = new Button();
        // With a glyph, the content becomes a horizontal row of a 14-size icon and the label;
        // without one, the label string itself is the content.
        if (glyph is not null)
            b.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { Icon(glyph, 14), new TextBlock { Text = label } },
            };
        else
            b.Content = label;
        if (accent) b.Style = Style("AccentButtonStyle");
        // The handler ignores sender and event args and just calls the action, so callers pass
        // plain lambdas.
        b.Click += (_, _) => click();
        return b;
    }

    public static MenuFlyoutItem Item(string text, Action click,
        string? glyph = null, bool enabled = true)
    {
        var i = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        if (glyph is not null) i.Icon = Icon(glyph, 16);
        i.Click += (_, _) => click();
        return i;
    }

    public static AppBarButton BarButton(string label, string glyph, Action click, string? tip = null)
    {
        var b = new AppBarButton { Label = label, Icon = Icon(glyph, 16) };
        // The tooltip falls back to the label when no tip is given.
        ToolTipService.SetToolTip(b, tip ?? label);
        b.Click += (_, _) => click();
        return b;
    }

    /// A settings card: title + description on the left, control on the right
    /// (or below, when stacked — for textareas and other controls that need the
    /// full width).
    public static Border Card(string title, string? description, UIElement control,
        string? glyph = null, UIElement? extra = null, bool stack = false)
    {
        // Three columns: the icon (Auto), the title and description (Star, taking the leftover
        // width) and the control (Auto).
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (glyph is not null)
        {
            // The icon keeps the default column 0.
            var icon = Icon(glyph, 20);
            icon.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(icon);
        }
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(description)) text.Children.Add(Secondary(description));
        if (extra is not null) text.Children.Add(extra);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Only a FrameworkElement is placed; any other UIElement passed as control is not added to
        // the grid.
        if (control is FrameworkElement fe)
        {
            if (stack)
            {
                // Stacked controls go in the second row, starting under the text and spanning into
                // the control column, so they take the full width beside the icon column.
                Grid.SetRow(fe, 1);
                Grid.SetColumn(fe, 1);
                Grid.SetColumnSpan(fe, 2);
                // Rows are defined only when stacking; otherwise the grid has its single implicit
                // row.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            else
            {
                Grid.SetColumn(fe, 2);
                fe.VerticalAlignment = VerticalAlignment.Center;
            }
            grid.Children.Add(fe);
        }

        return new Border
        {
            Child = grid,
            Background = Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(16, 12, 16, 12),
            MinHeight = 64,
        };
    }

    public static TextBlock Heading(string s)
    {
        var tb = Text(s, "BodyStrongTextBlockStyle");
        // The extra top margin separates a heading from the cards above it.
        tb.Margin = new Thickness(1, 18, 0, 4);
        return tb;
    }

    public static Ellipse Dot(Color c, double size = 8) =>
        new()
        {
            Width = size,
            Height = size,
            Fill = new SolidColorBrush(c),
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// Matching is exact and case-sensitive; Reconnecting shares Connecting's colour, and any
    /// unlisted state gets the last colour.
    /// </summary>
    public static Color StateColor(string state) => state switch
    {
        "Connected" => Color.FromArgb(255, 0x0F, 0x9D, 0x58),
        "Connecting" or "Reconnecting" => Color.FromArgb(255, 0xF7, 0xA4, 0x00),
        "Failed" => Color.FromArgb(255, 0xD1, 0x34, 0x38),
        _ => Color.FromArgb(255, 0x8A, 0x8A, 0x8A),
    };

    /// <summary>
    /// Uses the same four colours in the same order as StateColor, so Good matches Connected and
    /// Poor matches Failed.
    /// </summary>
    public static Color QualityColor(string q) => q switch
    {
        "Good" => Color.FromArgb(255, 0x0F, 0x9D, 0x58),
        "Fair" => Color.FromArgb(255, 0xF7, 0xA4, 0x00),
        "Poor" => Color.FromArgb(255, 0xD1, 0x34, 0x38),
        _ => Color.FromArgb(255, 0x8A, 0x8A, 0x8A),
    };

    public static string StateText(SessionInfo s)
    {
        // A pending certificate check takes precedence over a pending sign-in, and both take
        // precedence over the state text; only "Failed" is reworded.
        if (s.Cert != null) return "Checking certificate";
        if (s.Auth != null) return "Waiting for sign-in";
        return s.State == "Failed" ? "Couldn't connect" : s.State;
    }

    public static string SecurityLabel(string v) => v switch
    {
        "auto" => "Negotiated",
        "tls" => "TLS",
        "nla" => "NLA",
        "rdp" => "RDP security",
        _ => v.ToUpperInvariant(),
    };

    /// Subtitle under a session's name.
    public static string Subtitle(SessionInfo s)
    {
        // Example: with state "Connected", no certificate or sign-in pending, Security "tls", Rtt
        // 23.6 and a non-empty Recording, the result is "Connected · TLS · 24 ms · Recording".
        var parts = new List<string> { StateText(s) };
        if (s.Connected)
        {
            parts.Add(SecurityLabel(s.Security));
            if (s.Rtt > 0) parts.Add($"{Math.Round(s.Rtt)} ms");
            if (s.Recording != "") parts.Add("Recording");
        }
        return string.Join(" · ", parts);
    }

    public static string Kbps(double v) =>
        v >= 1000 ? $"{v / 1000:0.0} Mbit/s" : $"{v:0} kbit/s";

    /// The status line of a session.
    public static string StatusLeft(SessionInfo s, double scale)
    {
        if (!s.Connected) return s.Host;
        var parts = new List<string>();
        // The scale is appended only when it differs from 1 by more than .01; for example
        // 1920×1080 at 1.25 gives "1920×1080 @ 125%".
        parts.Add($"{s.Width}×{s.Height}" + (Math.Abs(scale - 1) > .01 ? $" @ {Math.Round(scale * 100)}%" : ""));
        // The codec name is shown only when the gfx option is "true"; an unlisted codec shows as
        // "GFX".
        if (s.Option("gfx") == "true")
            parts.Add(s.Option("codec") switch
            {
                "avc444" => "H.264 AVC444",
                "avc420" => "H.264 AVC420",
                "rfx" => "RemoteFX",
                "progressive" => "Progressive",
                _ => "GFX",
            });
        parts.Add($"{s.Fps:0} fps");
        parts.Add(Kbps(s.InKbps));
        // A null channel list counts as empty; channels without a label are dropped and the rest
        // keep their order.
        var channels = (s.Channels ?? new())
            .Select(c => c switch
            {
                "cliprdr" => "Clipboard",
                "rdpsnd" => "Audio",
                "rdpdr" => "Drives",
                "audin" => "Microphone",
                _ => "",
            })
            .Where(n => n != "")
            .ToList();
        if (channels.Count > 0) parts.Add(string.Join(" · ", channels));
        if (s.HeldResize) parts.Add("Size held while recording");
        // Top-level parts use a wider two-space separator than the inner " · " of the channel
        // list, so the groups stay visually distinct.
        return string.Join("  ·  ", parts);
    }

    public static string KeyName(App app, string sc) => sc switch
    {
        "RightCtrl" => "Right Ctrl",
        "RightAlt" => "Right Alt",
        "" => "",
        _ => sc,
    };

    /// The note about keyboard capture.
    public static string StatusRight(App app, SessionInfo s, bool captured)
    {
        if (!s.Connected) return "";
        if (!captured) return "Click the desktop to type into it";
        // The release key comes from app.UI.ReleaseKey; an empty key leaves out the release
        // clause.
        var key = KeyName(app, app.UI.ReleaseKey);
        return "All keys go to the remote desktop (Ctrl+Alt+End for Ctrl+Alt+Del)" +
               (key == "" ? "" : " · " + key + " releases them");
    }
}
