using System.Text.Json;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.Graphics;
using Windows.UI;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace GoodRDP;

/// <summary>
/// A row entry that keeps its Dot and Count elements for later updates.
/// </summary>
public sealed class ListItem
{
    public string Id = "";
    public string Name = "";
    public bool IsGroup;
    public Ellipse Dot;
    public TextBlock Count;
}

/// <summary>
/// The main window: connections on the left, session tabs on the right, and in the content area
/// the selected session's page, Settings, the log or the tile grid.
/// </summary>
public sealed class MainWindow : Window
{
    readonly App app;
    readonly TabView tabs = new() { IsAddTabButtonVisible = false, CanReorderTabs = false, TabWidthMode = TabViewWidthMode.SizeToContent };
    // The one place a shown page lives: a page can have only one parent, so the tabs carry no content.
    readonly Border host = new();
    readonly InfoBar banner = new() { IsClosable = false, Severity = InfoBarSeverity.Warning };
    readonly LogPage log;
    readonly SettingsPage settings;
    readonly StackPanel empty;
    // What the content area shows besides a session: "", "settings", "log" or "grid".
    string view = "";
    bool syncing, confirmed;

    public Sidebar Sidebar { get; }
    public FullScreenBar Overlay { get; }
    public TileGrid Tiles { get; }
    public ToastHost Toasts { get; } = new();
    // Only while it shows, so the 250 ms refresh skips a hidden log.
    public LogPage? LogPage => view == "log" ? log : null;
    public int ActiveId => tabs.SelectedItem is TabViewItem { Tag: int id } ? id : 0;
    public bool ShowingGrid => view == "grid";
    public bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;
    public bool IsClosed { get; private set; }
    public nint Hwnd { get; }

    public MainWindow(App app)
    {
        this.app = app;
        Hwnd = WindowNative.GetWindowHandle(this);
        Title = "GoodRDP";
        SystemBackdrop = new MicaBackdrop();
        double s = Win32.GetDpiForWindow(Hwnd) / 96.0;
        AppWindow.Resize(new SizeInt32((int)(1280 * s), (int)(800 * s)));

        Sidebar = new Sidebar(app) { Width = 280 };
        Overlay = new FullScreenBar(app, this, null);
        Tiles = new TileGrid(app);
        log = new LogPage(app) { Host = this };
        settings = new SettingsPage(app);
        banner.ActionButton = Ui.Button("Check again", () => app.CheckFreeRDP());

        var heading = Ui.Text("No open sessions", "SubtitleTextBlockStyle");
        var hint = Ui.Secondary("Double-click a connection to connect, or open an .rdp file.");
        var open = Ui.Button("Open .rdp file…", () => Dialogs.OpenRDPPicker(app), "\uE8E5");
        heading.HorizontalAlignment = open.HorizontalAlignment = HorizontalAlignment.Center;
        hint.TextAlignment = TextAlignment.Center;
        empty = new StackPanel
        {
            Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children = { heading, hint, open },
        };

        tabs.SelectionChanged += (_, _) => { if (!syncing && ActiveId != 0) Select(ActiveId); };
        tabs.TabCloseRequested += (_, e) => { if (e.Tab.Tag is int id) app.Close(id); };

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRowSpan(Sidebar, 3);
        Grid.SetColumn(banner, 1);
        Grid.SetColumn(tabs, 1); Grid.SetRow(tabs, 1);
        Grid.SetColumn(host, 1); Grid.SetRow(host, 2);
        // The bar and the toasts span the whole window, over everything else.
        foreach (var top in new FrameworkElement[] { Overlay, Toasts }) { Grid.SetRowSpan(top, 3); Grid.SetColumnSpan(top, 2); }
        foreach (var e in new UIElement[] { Sidebar, banner, tabs, host, Overlay, Toasts }) root.Children.Add(e);
        Content = root;
        Prepare(app, this, root, () => SetFullScreen(!IsFullScreen));
        host.Child = empty;

        AppWindow.Closing += async (_, e) =>
        {
            if (confirmed || !app.HasLiveSessions) return;
            e.Cancel = true;
            if (await Dialogs.ConfirmQuit(app, this)) { confirmed = true; Close(); }
        };
        Closed += (_, _) =>
        {
            IsClosed = true;
            app.Shutdown();
            // Listed first: an editor may remove itself from the map as it closes.
            foreach (var w in app.SessionWindows.Values.ToList()) w.ForceClose();
            foreach (var w in app.Editors.Values.ToList()) w.Close();
            Application.Current.Exit();
        };
    }

    // Icon, activation and F11, shared with SessionWindow.
    internal static void Prepare(App app, Window w, UIElement root, Action toggleFullScreen)
    {
        w.AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "GoodRDP.ico"));
        w.Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated) app.WindowDeactivated(w);
            else if (e.WindowActivationState == WindowActivationState.PointerActivated) App.PointerActivatedAt = DateTime.Now;
        };
        var f11 = new KeyboardAccelerator { Key = VirtualKey.F11 };
        f11.Invoked += (_, e) => { toggleFullScreen(); e.Handled = true; };
        root.KeyboardAccelerators.Add(f11);
    }

    internal static void Raise(Window w)
    {
        if (w.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
        w.Activate();
    }

    public void BringToFront() => Raise(this);

    public void UpdateBanner()
    {
        banner.Title = app.FreeRDP.What;
        banner.Message = app.FreeRDP.Detail ?? "";
        banner.IsOpen = !app.FreeRDP.Ok;
    }

    public void FocusSidebar() => Sidebar.FocusList();

    TabViewItem? Tab(int id) => tabs.TabItems.OfType<TabViewItem>().FirstOrDefault(t => t.Tag is int i && i == id);

    TabViewItem NewTab(int id)
    {
        var t = new TabViewItem { Tag = id, Header = app.Session(id)?.Name ?? "" };
        // Clicking the tab that is already selected raises no SelectionChanged, yet must leave
        // Settings, the log or the grid; the tab marks the tap handled, hence handledEventsToo.
        t.AddHandler(UIElement.TappedEvent, new TappedEventHandler((_, _) => Select(id)), true);
        t.ContextFlyout = new MenuFlyout { Items = { Ui.Item("Open in new window", () => app.PopOut(id, null, false), "\uE8A7") } };
        return t;
    }

    /// <summary>
    /// The tab list changed, or Settings was left: rebuilds the tabs from app.TabIds, keeps the
    /// selection (or the tab now in its place) and shows it; the grid stays if it shows.
    /// </summary>
    public void SessionsChanged()
    {
        int keep = ActiveId, at = tabs.SelectedIndex;
        var ids = app.TabIds;
        syncing = true;
        if (!tabs.TabItems.OfType<TabViewItem>().Select(t => (int)t.Tag).SequenceEqual(ids))
        {
            tabs.TabItems.Clear();
            foreach (int id in ids) tabs.TabItems.Add(NewTab(id));
        }
        if (!ids.Contains(keep)) keep = ids.Count == 0 ? 0 : ids[Math.Clamp(at, 0, ids.Count - 1)];
        tabs.SelectedItem = Tab(keep);
        syncing = false;
        if (view != "grid") Leave();
        ShowCurrent();
    }

    public void Select(int id)
    {
        if (Tab(id) is not { } t) return;
        syncing = true;
        tabs.SelectedItem = t;
        syncing = false;
        Leave();
        ShowCurrent();
    }

    // Back to the session view from Settings, the log or the grid.
    void Leave()
    {
        view = "";
        Sidebar.SettingsSelected(false);
    }

    void ShowCurrent() => Show(view switch
    {
        "settings" => settings,
        "log" => log,
        "grid" => Tiles,
        _ => app.Pages.TryGetValue(ActiveId, out var p) ? p : empty,
    });

    void Show(UIElement e)
    {
        if (host.Child == e) return;
        // Keys captured for what this window showed must not go on to something now hidden.
        if (app.Capture != 0 && !app.SessionWindows.ContainsKey(app.Capture)) app.SetCapture(0);
        host.Child = null;
        if (e is SessionPage p) p.Detach();
        host.Child = e;
    }

    public void ShowSettings()
    {
        settings.Refresh();
        view = "settings";
        ShowCurrent();
        Sidebar.SettingsSelected(true);
    }

    public void ShowLog(int sessionId)
    {
        Leave();
        view = "log";
        ShowCurrent();
        log.Show(sessionId);
        // Asked for from a popped-out session too, whose window would hide this one.
        BringToFront();
    }

    public void ShowGrid(bool on)
    {
        if (on == ShowingGrid) return;
        Leave();
        if (on) view = "grid";
        ShowCurrent();
        if (on) Tiles.Update();
    }

    public void SetFullScreen(bool on)
    {
        AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
        Sidebar.Visibility = tabs.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        if (on) Overlay.Enter(); else Overlay.Leave();
        // The page hides its own bars in full screen; told now rather than on the next tick.
        if (host.Child is SessionPage p) p.Update(app.Session(ActiveId));
    }

    public void SetScale(int sessionId, string mode)
    {
        if (sessionId == 0) return;  // the grid: no session to scale
        app.ViewScale[sessionId] = mode;
        if (app.Pages.TryGetValue(sessionId, out var p)) p.View.Invalidate();
    }

    public void Update()
    {
        foreach (var t in tabs.TabItems.OfType<TabViewItem>())
        {
            if (app.Session((int)t.Tag) is not { } s) continue;
            // Compared first: rewriting an open tooltip every tick would close it.
            if (t.Header as string != s.Name) t.Header = s.Name;
            var sub = Ui.Subtitle(s);
            if (ToolTipService.GetToolTip(t) as string != sub) ToolTipService.SetToolTip(t, sub);
        }
        Overlay.UpdateState();
        if (ShowingGrid) Tiles.Update();
    }

    // Names from the schema's scancode table.
    static readonly (string Label, string[] Keys)[] Combos =
    [
        ("Ctrl+Alt+Del", ["LeftCtrl", "LeftAlt", "Delete"]),
        ("Alt+Tab", ["LeftAlt", "Tab"]),
        ("Alt+F4", ["LeftAlt", "F4"]),
        ("Windows key", ["LeftWin"]),
        ("Windows+L", ["LeftWin", "L"]),
        ("Ctrl+Shift+Esc", ["LeftCtrl", "LeftShift", "Escape"]),
        ("Print Screen", ["PrintScreen"]),
    ];

    // Called on every opening, so the menu is cleared first.
    public static void FillKeys(MenuFlyout menu, Func<int[]> targets)
    {
        menu.Items.Clear();
        foreach (var (label, keys) in Combos) menu.Items.Add(Ui.Item(label, () => App.Current.SendCombo(keys, targets())));
    }
}
