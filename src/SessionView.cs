using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace GoodRDP;

/// <summary>
/// One session's desktop: draws its frame, sends the pointer to it and takes the keyboard focus
/// on a press (the keys themselves come through KeyboardHook). While the session's recording area
/// is being chosen, a drag draws a rectangle instead.
/// </summary>
public sealed class SessionView : UserControl
{
    readonly App app;
    readonly int id;
    readonly CanvasControl canvas = new();
    Point? dragFrom;
    Rect? drag;
    // The press that activated the window stays local, and so does its release.
    bool swallowed;

    /// <summary>Physical pixels per remote pixel as last drawn; 1 until a frame is drawn.</summary>
    public double DrawScale { get; private set; } = 1;

    public SessionView(App app, int id)
    {
        this.app = app;
        this.id = id;
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        // The background makes the letterbox bars hit-testable too.
        Content = new Grid { Background = new SolidColorBrush(Colors.Black), Children = { canvas } };
        canvas.Draw += (_, e) => Draw(e);
        PointerPressed += Pressed;
        PointerMoved += Moved;
        PointerReleased += Released;
        PointerWheelChanged += (_, e) =>
        {
            var p = e.GetCurrentPoint(this).Properties;
            if (app.Selecting != id) Send(e, p.IsHorizontalMouseWheel ? 0 : p.MouseWheelDelta);
            e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Escape || app.Selecting != id) return;
            app.SetRegion(id, null);
            EndSelecting();
            e.Handled = true;
        };
        // Also raised when the window deactivates, where App.WindowDeactivated drops the capture anyway.
        LostFocus += (_, _) => { if (app.Capture == id) app.SetCapture(0); };
    }

    /// <summary>
    /// Where a frame is drawn inside the view, in DIPs. "fit" keeps the aspect and centres, "100" is
    /// one remote pixel per physical pixel (centred when it fits, else from the top-left on that
    /// axis), "stretch" fills the view; anything else is "fit".
    /// </summary>
    public static Rect Destination(string scale, double viewWidth, double viewHeight, int frameWidth, int frameHeight, double rasterScale)
    {
        if (viewWidth <= 0 || viewHeight <= 0 || frameWidth <= 0 || frameHeight <= 0) return default;
        if (scale == "stretch") return new Rect(0, 0, viewWidth, viewHeight);
        double w = frameWidth / rasterScale, h = frameHeight / rasterScale;
        // Fit: the constraining axis takes the view's size exactly, the other follows the aspect.
        if (scale != "100" && viewWidth * frameHeight > viewHeight * frameWidth) (w, h) = (viewHeight * frameWidth / frameHeight, viewHeight);
        else if (scale != "100") (w, h) = (viewWidth, viewWidth * frameHeight / frameWidth);
        return new Rect(Math.Max(0, (viewWidth - w) / 2), Math.Max(0, (viewHeight - h) / 2), w, h);
    }

    public void FrameChanged(FrameBuffer fb) => canvas.Invalidate();

    public void Invalidate() => canvas.Invalidate();

    public void CursorChanged()
    {
        if (app.Cursors.TryGetValue(id, out var c)) ProtectedCursor = c;
    }

    void Draw(CanvasDrawEventArgs e)
    {
        var ds = e.DrawingSession;
        double rs = XamlRoot?.RasterizationScale ?? 1;
        if (app.Frames.TryGetValue(id, out var fb) && fb.Bitmap is { } bmp)
        {
            var d = Destination(app.Scale(id), ActualWidth, ActualHeight, fb.Width, fb.Height, rs);
            ds.DrawImage(bmp, d);
            DrawScale = d.Width > 0 ? d.Width * rs / fb.Width : 1;
        }
        if (drag is { } r)
        {
            ds.FillRectangle(r, Color.FromArgb(0x40, 0x00, 0x78, 0xD4));
            ds.DrawRectangle(r, Color.FromArgb(0xFF, 0x00, 0x78, 0xD4), 2);
        }
    }

    // The remote pixel under a view point, clamped to 0..size-inset: a pointer stays on the last
    // pixel (inset 1), a region corner may sit on the far edge (inset 0). Null without a frame.
    Point? Remote(Point p, int inset)
    {
        if (!app.Frames.TryGetValue(id, out var fb) || XamlRoot is null) return null;
        var d = Destination(app.Scale(id), ActualWidth, ActualHeight, fb.Width, fb.Height, XamlRoot.RasterizationScale);
        if (d.Width <= 0 || d.Height <= 0) return null;
        return new Point(Math.Clamp((p.X - d.X) * fb.Width / d.Width, 0, fb.Width - inset),
                         Math.Clamp((p.Y - d.Y) * fb.Height / d.Height, 0, fb.Height - inset));
    }

    void Send(PointerRoutedEventArgs e, int wheel = 0)
    {
        var p = e.GetCurrentPoint(this);
        if (app.Session(id)?.Connected != true || Remote(p.Position, 1) is not { } r) return;
        var k = p.Properties;
        // Buttons held since the swallowed press would reach the server as a press of their own.
        int buttons = swallowed ? 0 : (k.IsLeftButtonPressed ? 1 : 0) | (k.IsRightButtonPressed ? 2 : 0) | (k.IsMiddleButtonPressed ? 4 : 0);
        Go.GoodRDPMouse(id, (int)r.X, (int)r.Y, buttons, wheel);
    }

    void Pressed(object sender, PointerRoutedEventArgs e)
    {
        e.Handled = true;
        Focus(FocusState.Pointer);
        CapturePointer(e.Pointer);
        if (app.Selecting == id)
        {
            // No capture: the hook would take Esc from the view.
            var p = e.GetCurrentPoint(this).Position;
            dragFrom = p;
            drag = new Rect(p, p);
            canvas.Invalidate();
            return;
        }
        app.SetCapture(id);
        swallowed = (DateTime.Now - App.PointerActivatedAt).TotalMilliseconds < 500 && !app.UI.FocusClickToSession;
        if (!swallowed) Send(e);
    }

    void Moved(object sender, PointerRoutedEventArgs e)
    {
        e.Handled = true;
        if (dragFrom is { } from)
        {
            drag = new Rect(from, e.GetCurrentPoint(this).Position);
            canvas.Invalidate();
        }
        else if (app.Selecting != id) Send(e);
    }

    void Released(object sender, PointerRoutedEventArgs e)
    {
        e.Handled = true;
        ReleasePointerCapture(e.Pointer);
        if (dragFrom is { } from)
        {
            if (Remote(from, 0) is { } a && Remote(e.GetCurrentPoint(this).Position, 0) is { } b &&
                new Rect(a, b) is { Width: >= 1, Height: >= 1 } r)
                app.SetRegion(id, r);
            EndSelecting();
        }
        else if (swallowed) swallowed = false;
        else if (app.Selecting != id) Send(e);
    }

    void EndSelecting()
    {
        dragFrom = null;
        drag = null;
        app.Selecting = 0;
        if (app.Pages.TryGetValue(id, out var page)) page.Update(app.Session(id));
        canvas.Invalidate();
    }
}
