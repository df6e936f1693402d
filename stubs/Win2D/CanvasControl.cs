// Stands in for Win2D's CanvasControl and its Draw event: drawing happens in managed
// memory and is shown through an Image over a WriteableBitmap.
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.UI.Xaml;

public sealed class CanvasDrawEventArgs
{
    internal CanvasDrawEventArgs(CanvasDrawingSession session) => DrawingSession = session;
    public CanvasDrawingSession DrawingSession { get; }
}

public sealed class CanvasControl : UserControl
{
    public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;

    readonly Image image = new() { Stretch = Stretch.Fill };
    WriteableBitmap? bitmap;
    byte[] pixels = [];

    public CanvasControl()
    {
        // A Canvas asks for no space, so the bitmap's size never feeds back into the control's layout.
        Content = new Microsoft.UI.Xaml.Controls.Canvas { Children = { image } };
        SizeChanged += (_, _) => Invalidate();
    }

    // Redraws at once: clears to transparent, raises Draw and shows the result.
    public void Invalidate()
    {
        if (XamlRoot is null)
            return;
        double scale = XamlRoot.RasterizationScale;
        int w = (int)Math.Round(ActualWidth * scale), h = (int)Math.Round(ActualHeight * scale);
        if (w == 0 || h == 0)
            return;
        if (bitmap is null || bitmap.PixelWidth != w || bitmap.PixelHeight != h)
        {
            bitmap = new WriteableBitmap(w, h);
            pixels = new byte[w * h * 4];
            image.Source = bitmap;
        }
        else
            Array.Clear(pixels);
        image.Width = ActualWidth;
        image.Height = ActualHeight;
        Draw?.Invoke(this, new CanvasDrawEventArgs(new CanvasDrawingSession(pixels, w, h, scale)));
        pixels.CopyTo(bitmap.PixelBuffer);
        bitmap.Invalidate();
    }
}
