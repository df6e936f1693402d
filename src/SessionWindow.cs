using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;

namespace GoodRDP;

/// <summary>
/// A session popped out of the main window into its own.
/// </summary>
public sealed class SessionWindow : Window
{
    readonly App app;
    readonly int id;
    readonly SessionPage page;
    // Restarted on every move or resize, so the layout is saved once the window settles.
    readonly DispatcherQueueTimer settle;
    RectInt32 normal;
    bool forcing;

    public FullScreenBar Overlay { get; }
    public ToastHost Toasts { get; } = new();
    public bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;
    // Read by the keyboard hook on every key, so looked up once.
    public nint Hwnd { get; }

    // Read live while the window is normal, else the last normal rectangle, in screen pixels.
    public RectInt32 RestoreRect => Normal ? Placement : normal;
    bool Normal => AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Restored };
    RectInt32 Placement => new(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);

    public SessionWindow(App app, int id, SessionPage page)
    {
        this.app = app;
        this.id = id;
        this.page = page;
        Hwnd = WindowNative.GetWindowHandle(this);
        Overlay = new FullScreenBar(app, this, id);
        var root = new Grid { Children = { page, Overlay, Toasts } };
        Content = root;
        MainWindow.Prepare(app, this, root, () => SetFullScreen(!IsFullScreen));
        normal = Placement;
        Update();

        settle = DispatcherQueue.CreateTimer();
        settle.Interval = TimeSpan.FromMilliseconds(500);
        settle.IsRepeating = false;
        settle.Tick += (_, _) => app.RememberLayout(id);
        AppWindow.Changed += (_, e) =>
        {
            if (!e.DidPositionChange && !e.DidSizeChange && !e.DidPresenterChange) return;
            if (Normal) normal = Placement;
            settle.Stop();
            settle.Start();
        };
        // The user's close goes to the app, which returns the session, disconnects it or asks.
        AppWindow.Closing += (_, e) =>
        {
            if (forcing) return;
            e.Cancel = true;
            app.SessionWindowClosing(id);
        };
        Closed += (_, _) => settle.Stop();
    }

    public void ForceClose()
    {
        forcing = true;
        Close();
    }

    public void BringToFront() => MainWindow.Raise(this);

    public void SetFullScreen(bool on)
    {
        AppWindow.SetPresenter(on ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
        if (on) Overlay.Enter(); else Overlay.Leave();
        // The page hides its own bars in full screen; told now rather than on the next tick.
        page.Update(app.Session(id));
    }

    public void Update()
    {
        string title = (app.Session(id)?.Name ?? "Session") + " — GoodRDP";
        if (Title != title) Title = title;
        Overlay.UpdateState();
    }
}
