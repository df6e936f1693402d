/*
 * A drop-down toolbar that sits at the top of a full-screen window, built from the configured list
 * of overlay items. Enter builds and shows it, and Leave hides it. Rebuild builds it again only
 * when the item list or the size setting has changed. Tick polls the cursor position to reveal the
 * bar at the top edge or near the bar, and hides it after the auto-hide delay unless it is pinned.
 * UpdateState copies the current session's name, quality, recording state and the tab list into
 * the controls, and Place sets the bar's left position from a stored 0–1 offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace GoodRDP;

public sealed class FullScreenBar : Grid
{
    readonly App app;

    readonly Window host;

    private readonly StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 2 };

    /// <summary>
    /// Non-null when the bar belongs to a window that shows a single session. In that case it fixes
    /// the session, a name label replaces the session picker, and a button to move the session back
    /// into the main window is added.
    /// </summary>
    readonly int? sessionWindowId;

    /// <summary>
    /// True between Enter and Leave. UpdateState, Rebuild and Tick do nothing while it is false.
    /// </summary>
    bool active;

    /// <summary>
    /// Tracks whether the bar is revealed, so Show and Hide skip repeated work.
    /// </summary>
    bool shown;

    /// <summary>
    /// The last time the pointer was at the top edge or over the bar. The auto-hide delay is
    /// measured from this time.
    /// </summary>
    private DateTime lastInside = DateTime.MinValue;

    /// <summary>
    /// Pointer X in parent coordinates at the start of a grip drag, or null when no drag is
    /// running. Tick keeps the bar shown while it is set.
    /// </summary>
    double? dragX;

    /// <summary>
    /// OverlayOffset at the start of the drag, so each move is computed from the start of the drag
    /// instead of adding up small steps.
    /// </summary>
    double dragOffset;

    ToggleButton? pin;

    private ComboBox? sessions;

    private TextBlock? name;

    private FontIcon? signal;

    private TextBlock? quality;

    private AppBarButton? record;

    private TextBlock? held;

    /// <summary>
    /// Set while UpdateState fills the session picker, so SelectionChanged ignores selections made
    /// by code.
    /// </summary>
    bool syncing;

    private string signature = "";

    /// <summary>
    /// Session ids in the same order as the picker items, so a selected index maps back to an id.
    /// </summary>
    List<int> sessionIds = [];

    /// <summary>
    /// The session that commands act on. It is the window's own session if there is one; otherwise
    /// it is 0 while the main window shows the grid, or else the active session. Most commands skip
    /// their action when this is 0.
    /// </summary>
    int Session => sessionWindowId ?? (app.Main.ShowingGrid ? 0 : app.ActiveId);

    public FullScreenBar(App app, Window host, int? sessionWindowId)
    {
        this.app = app;
        this.host = host;
        this.sessionWindowId = sessionWindowId;
        VerticalAlignment = VerticalAlignment.Top;
        HorizontalAlignment = HorizontalAlignment.Left;
        Background = Ui.Brush("AcrylicInAppFillColorDefaultBrush");
        BorderBrush = Ui.Brush("SurfaceStrokeColorFlyoutBrush");
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(0, 0, 8, 8);
        Padding = new Thickness(4, 2, 4, 2);
        Children.Add(row);
        // Starts hidden; only Enter or Show makes the bar visible.
        Visibility = Visibility.Collapsed;
        Shadow = new ThemeShadow();
        Translation = new Vector3(0, 0, 32);
        // Moving the pointer onto the bar restarts the auto-hide timer.
        PointerEntered += (_, _) => lastInside = DateTime.Now;
        // The left margin depends on the bar's own width, so the bar is placed again whenever its
        // width changes.
        SizeChanged += (_, _) => Place();
    }

    public void Enter()
    {
        active = true;
        Build();
        Show();
        lastInside = DateTime.Now;
    }

    public void Leave()
    {
        active = false;
        Visibility = Visibility.Collapsed;
        shown = false;
    }

    /// <summary>
    /// Build throws away and recreates every control, so it runs only when the signature differs,
    /// for example after OverlaySize changes to "compact".
    /// </summary>
    public void Rebuild() { if (active && Sig() != signature) Build(); }

    /// <summary>
    /// For example, items pin and sep with size "compact" give "pin,sep|compact".
    /// </summary>
    string Sig() => string.Join(",", app.UI.OverlayItems) + "|" + app.UI.OverlaySize;

    private void Build()
    {
        signature = Sig();
        row.Children.Clear();
        // References are reset so that UpdateState skips controls whose item is no longer in the
        // list.
        pin = null;
        sessions = null;
        name = null;
        signal = null;
        quality = null;
        record = null;
        held = null;
        var compact = app.UI.OverlaySize == "compact";
        Border grip = new() { Width = 18, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Child = Ui.Icon("\uE784", 12) };
        ToolTipService.SetToolTip(grip, "Drag to move the bar along the top of the screen");
        grip.PointerPressed += (_, e) =>
        {
            // Measured against the same parent used in PointerMoved, so the difference between the
            // two is the distance dragged.
            dragX = e.GetCurrentPoint((UIElement)Parent).Position.X;
            dragOffset = app.UI.OverlayOffset;
            // Capture keeps move events arriving after the pointer leaves the narrow grip.
            grip.CapturePointer(e.Pointer);
        };
        grip.PointerMoved += (_, e) =>
        {
            if (dragX is not { } start || Parent is not FrameworkElement parent) return;
            // The offset is a fraction of the free space. With a parent 1000 wide and a bar 400
            // wide, room is 600, and dragging 150 right from offset 0.25 gives 0.5. If the bar
            // fills the parent, it cannot move.
            var room = parent.ActualWidth - ActualWidth;
            if (room <= 0) return;
            var dx = e.GetCurrentPoint(parent).Position.X - start;
            app.UI.OverlayOffset = Math.Clamp(dragOffset + dx / room, 0, 1);
            Place();
        };
        grip.PointerReleased += (_, e) =>
        {
            dragX = null;
            grip.ReleasePointerCapture(e.Pointer);
            // The new offset is saved once, on release, not on every move.
            Core.Send("setUI", app.UI);
        };
        row.Children.Add(grip);
        foreach (var item in app.UI.OverlayItems)
        {
            switch (item)
            {
                case "pin":
                    pin = new ToggleButton
                    {
                        Content = Ui.Icon("\uE718", 14),
                        Padding = new Thickness(8, 6, 8, 6),
                        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                        BorderThickness = new Thickness(0),
                    };
                    ToolTipService.SetToolTip(pin, "Keep the bar showing");
                    // Stores the pinned flag; Tick then keeps the bar shown and UpdateState swaps
                    // the pin glyph.
                    pin.Click += (_, _) => app.SetUI(u => u.OverlayPinned = pin.IsChecked ?? false);
                    row.Children.Add(pin);
                    break;

                case "session":
                    if (sessionWindowId is not null)
                    {
                        name = Ui.Text("", "BodyStrongTextBlockStyle");
                        name.VerticalAlignment = VerticalAlignment.Center;
                        name.Margin = new Thickness(8, 0, 8, 0);
                        row.Children.Add(name);
                    }
                    else
                    {
                        sessions = new ComboBox { MinWidth = compact ? 110 : 160, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
                        sessions.SelectionChanged += (_, _) =>
                        {
                            // Ignores changes made by code and any index outside sessionIds, such
                            // as -1 after the items are cleared.
                            if (syncing || sessions.SelectedIndex < 0 || sessions.SelectedIndex >= sessionIds.Count) return;
                            app.SetCapture(0);
                            app.Main.Select(sessionIds[sessions.SelectedIndex]);
                        };
                        row.Children.Add(sessions);
                    }
                    break;

                case "quality":
                {
                    Button q = new() { Padding = new Thickness(8, 4, 8, 4), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderThickness = new Thickness(0) };
                    var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                    signal = Ui.Icon("\uEC05", 14);
                    quality = Ui.Text("", "CaptionTextBlockStyle");
                    quality.VerticalAlignment = VerticalAlignment.Center;
                    panel.Children.Add(signal);
                    panel.Children.Add(quality);
                    q.Content = panel;
                    // Shows the connection details for the current session, anchored to this
                    // button.
                    q.Click += (_, _) => Dialogs.InfoFlyout(app, Session, q);
                    ToolTipService.SetToolTip(q, "Connection details");
                    row.Children.Add(q);
                    break;
                }
                case "sep":
                    row.Children.Add(new AppBarSeparator());
                    break;

                case "keys":
                {
                    AppBarButton keys = new() { Label = compact ? "" : "Send keys", Icon = Ui.Icon("\uE765", 16), LabelPosition = compact ? CommandBarLabelPosition.Collapsed : CommandBarLabelPosition.Default };
                    MenuFlyout menu = new();
                    // The target list is worked out each time the menu opens, and is empty when no
                    // session is shown.
                    menu.Opening += (_, _) => MainWindow.FillKeys(menu, () => Session == 0 ? [] : [Session]);
                    keys.Flyout = menu;
                    Tip(keys, "Send a key combination");
                    row.Children.Add(keys);
                    break;
                }
                case "ctrlaltdel":
                    Add("\uE765", "Ctrl+Alt+Del", "Send Ctrl+Alt+Del", () =>
                    {
                        if (Session != 0) app.SendCombo(["LeftCtrl", "LeftAlt", "Delete"], [Session]);
                    });
                    break;

                case "record":
                    record = Add("\uE7C8", "Record", "Record the session", () =>
                    {
                        if (Session != 0) app.ToggleRecording(Session);
                    });
                    // Stays collapsed until UpdateState finds that the session reports HeldResize.
                    held = Ui.Text("size held", "CaptionTextBlockStyle");
                    held.Foreground = new SolidColorBrush(Ui.StateColor("Connecting"));
                    held.VerticalAlignment = VerticalAlignment.Center;
                    held.Visibility = Visibility.Collapsed;
                    ToolTipService.SetToolTip(held, "The window changed size while recording; the remote desktop keeps its size until the recording ends");
                    row.Children.Add(held);
                    break;

                case "screenshot":
                    Add("\uE722", "Screenshot", "Save a screenshot", () =>
                    {
                        if (Session != 0) app.Screenshot(Session);
                    });
                    break;

                case "grid":
                    Add("\uF0E2", "All sessions", "Show every session", () =>
                    {
                        // Showing the grid is done on the main window, so a session window first
                        // brings the main window to the front.
                        if (sessionWindowId is null)
                            app.Main.ShowGrid(true);
                        else
                        {
                            app.Main.BringToFront();
                            app.Main.ShowGrid(true);
                        }
                    });
                    break;

                case "scale":
                {
                    AppBarButton scale = new() { Label = compact ? "" : "Scaling", Icon = Ui.Icon("\uE740", 16), LabelPosition = compact ? CommandBarLabelPosition.Collapsed : CommandBarLabelPosition.Default };
                    MenuFlyout menu = new();
                    (string mode, string text)[] modes = [("fit", "Fit to screen"), ("100", "Actual size"), ("stretch", "Stretch")];
                    // Each click handler captures its own mode from this iteration.
                    foreach (var (mode, text) in modes)
                    {
                        var option = new ToggleMenuFlyoutItem { Text = text };
                        option.Click += (_, _) => app.Main.SetScale(Session, mode);
                        menu.Items.Add(option);
                    }
                    menu.Opening += (_, _) =>
                    {
                        // Matches the menu items to modes by position, so the items must stay in
                        // the same order as modes.
                        int j = 0;
                        foreach (var option in menu.Items.OfType<ToggleMenuFlyoutItem>())
                            option.IsChecked = app.Scale(Session) == modes[j++].mode;
                    };
                    scale.Flyout = menu;
                    Tip(scale, "Scaling");
                    row.Children.Add(scale);
                    break;
                }
                case "minimise":
                    Add("\uE921", "Minimise", "Minimise", () =>
                    {
                        // Acts only in full screen. It leaves full screen first, then queues the
                        // minimise so it runs after the presenter has changed. If the presenter is
                        // not overlapped, the cast gives null and nothing happens.
                        if (host.AppWindow.Presenter is not FullScreenPresenter) return;
                        Exit();
                        host.DispatcherQueue.TryEnqueue(() =>
                            (host.AppWindow.Presenter as OverlappedPresenter)?.Minimize());
                    });
                    break;

                case "exit_fullscreen":
                    Add("\uE73F", "Exit full screen", "Leave full screen (F11)", Exit);
                    break;

                case "disconnect":
                    Add("\uE7E8", "Disconnect", "Disconnect the session", () =>
                    {
                        if (Session != 0) app.Disconnect(Session);
                    });
                    break;

                case "release_input":
                    Add("\uE765", "Release keyboard", "Give the keyboard back to Windows", () => app.ReleaseCapture(true));
                    break;
            }
        }
        // For session windows this button is added last, whatever the configured item list says.
        if (sessionWindowId is { } windowId)
            Add("\uE737", "Main window", "Move the session back into the main window", () => app.PopIn(windowId));
        // Fills the new controls with the current state straight away.
        UpdateState();
    }

    private void Exit()
    {
        // Only main and session windows are handled; any other host is left as it is.
        if (host is MainWindow main) main.SetFullScreen(false);
        else if (host is SessionWindow window) window.SetFullScreen(false);
    }

    static void Tip(FrameworkElement e, string tip) => ToolTipService.SetToolTip(e, tip);

    /// <summary>
    /// Creates a command button, sized by the compact setting, and adds it to the row. It returns
    /// the button for callers such as record that update it later.
    /// </summary>
    AppBarButton Add(string glyph, string label, string tip, Action click)
    {
        var compact = app.UI.OverlaySize == "compact";
        var button = new AppBarButton
        {
            Label = label,
            Icon = Ui.Icon(glyph, 16),
            LabelPosition = compact ? CommandBarLabelPosition.Collapsed : CommandBarLabelPosition.Default,
            IsCompact = compact,
        };
        button.Click += (_, _) => click();
        Tip(button, tip);
        row.Children.Add(button);
        return button;
    }

    public void UpdateState()
    {
        if (!active) return;
        var session = app.Session(Session);
        if (pin is not null)
        {
            pin.IsChecked = app.UI.OverlayPinned;
            ((FontIcon)pin.Content).Glyph = app.UI.OverlayPinned ? "\uE77A" : "\uE718";
        }
        if (sessions is not null)
        {
            // The picker items are replaced only when the ids or any name differ, so an unchanged
            // list is left untouched.
            var ids = app.TabIds.ToList();
            var names = ids.Select(i => app.Session(i)?.Name ?? "").ToList();
            syncing = true;
            if (!ids.SequenceEqual(sessionIds) || sessions.Items.Count != names.Count || names.Where((n, i) => sessions.Items[i] as string != n).Any())
            {
                sessionIds = ids;
                sessions.Items.Clear();
                foreach (var n in names) sessions.Items.Add(n);
            }
            // Gives -1, so nothing is selected, when the current session is not one of the tabs,
            // for example Session 0 while the grid shows.
            sessions.SelectedIndex = ids.IndexOf(Session);
            syncing = false;
        }

        if (name is not null) name.Text = session?.Name ?? "";
        if (session is not null)
        {
            // A connected session shows its quality colour; otherwise it shows the colour of its
            // state.
            if (signal is not null) signal.Foreground = new SolidColorBrush(session.Connected ? Ui.QualityColor(session.Quality) : Ui.StateColor(session.State));
            if (quality is not null)
                quality.Text = session.Connected
                    ? $"{(session.Rtt > 0 ? $"{Math.Round(session.Rtt)} ms · " : "")}{session.Fps:0} fps"
                    : Ui.StateText(session);
            if (record is not null)
            {
                bool recording = session.Recording != "";
                record.Icon = Ui.Icon(recording ? "\uE71A" : "\uE7C8", 16);
                record.Label = recording ? "Stop" : "Record";
                // While recording, the button shows Stop in the failed-state colour. ClearValue
                // gives the default foreground back.
                if (recording) record.Foreground = new SolidColorBrush(Ui.StateColor("Failed"));
                else record.ClearValue(Control.ForegroundProperty);
            }
            if (held is not null) held.Visibility = session.HeldResize ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Place()
    {
        if (Parent is not FrameworkElement parent) return;
        // The free space times the offset, so an offset of 0.5 with 600 free places the bar at
        // 300. A bar wider than its parent gives a negative value, which is clamped to 0.
        double left = (parent.ActualWidth - ActualWidth) * app.UI.OverlayOffset;
        Margin = new Thickness(Math.Max(0, left), 0, 0, 0);
    }

    private void Show()
    {
        // State is refreshed before the bar is placed, so its width reflects the current text.
        if (shown) return;
        shown = true;
        Visibility = Visibility.Visible;
        UpdateState();
        Place();
    }

    private void Hide()
    {
        if (!shown) return;
        shown = false;
        Visibility = Visibility.Collapsed;
    }

    public void Tick()
    {
        if (!active) return;
        // The rasterization scale comes from the XamlRoot, so the position cannot be converted
        // until content is loaded.
        if (host.Content is not FrameworkElement root || root.XamlRoot is null) return;
        // The cursor and the window position are in physical pixels and the layout is in DIPs, so
        // the difference is divided by the scale. At scale 1.5, 300 px right of the window gives x
        // 200.
        Win32.GetCursorPos(out var cursor);
        var origin = host.AppWindow.Position;
        double scale = root.XamlRoot.RasterizationScale;
        double y = (cursor.Y - origin.Y) / scale;
        double x = (cursor.X - origin.X) / scale;
        // Allows y down to -2, so a cursor just above the window edge still counts as inside.
        bool inside = x >= 0 && x < root.ActualWidth && y >= -2 && y < root.ActualHeight;
        bool atTop = inside && y <= 2;
        // A 16 DIP border around the bar keeps it open while the pointer moves near its edges.
        bool overBar = shown && inside && y <= ActualHeight + 16 && x >= Margin.Left - 16 && x <= Margin.Left + ActualWidth + 16;
        if (atTop || overBar || dragX is not null)
        {
            lastInside = DateTime.Now;
            Show();
        }

        if (shown)
        {
            // Refreshes state only when the tick lands in the first 20 ms of a second. That is
            // about once per second, if Tick runs often enough to hit that window.
            if (DateTime.Now.Millisecond < 20) UpdateState();
            // The delay is never below 0.5 s, so an OverlayAutoHide of 0 still waits half a
            // second.
            if (!app.UI.OverlayPinned && (DateTime.Now - lastInside).TotalSeconds > Math.Max(0.5, app.UI.OverlayAutoHide))
                Hide();
        }
        else if (app.UI.OverlayPinned)
        {
            // A pinned bar comes back even when the pointer is nowhere near it.
            Show();
        }
    }
}
