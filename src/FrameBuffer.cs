using Microsoft.Graphics.Canvas;

namespace GoodRDP;

/// <summary>
/// Pulls frames from the native session into a BGRA byte buffer and keeps the GPU texture
/// up to date via SetPixelBytes on the dirty rect, or re-creates it when the size changes.
/// </summary>
public sealed class FrameBuffer
{
    private byte[] buf = Array.Empty<byte>();
    private byte[] region = Array.Empty<byte>();

    public int Width;
    public int Height;
    public CanvasBitmap? Bitmap;
    /// <summary>Increments on every frame update.</summary>
    public int Generation;

    /// <summary>Pull the new frame ID into the buffer. true if the texture changed and needs drawing.</summary>
    public unsafe bool Update(int id)
    {
        int w = Width, h = Height;
        int* dirty = stackalloc int[4];
        int r;
        fixed (byte* p = buf)
            r = Go.GoodRDPFrame(id, p, Width * 4, &w, &h, dirty);

        if (r == 2) // size changed → reallocate and re-upload all
        {
            Width = w;
            Height = h;
            buf = new byte[w * h * 4];
            // Call again with the reallocated buffer so the frame is written at the new size; this
            // second result decides whether anything is uploaded.
            fixed (byte* p = buf)
                r = Go.GoodRDPFrame(id, p, w * 4, &w, &h, dirty);
            Bitmap?.Dispose();
            Bitmap = null;
        }
        if (r != 1)
            return false;

        try
        {
            if (Bitmap is null)
            {
                Bitmap = CanvasBitmap.CreateFromBytes(CanvasDevice.GetSharedDevice(), buf, Width, Height,
                    Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 96f, CanvasAlphaMode.Ignore);
            }
            else
            {
                int dx = dirty[0], dy = dirty[1], dw = dirty[2], dh = dirty[3];
                int need = dw * dh * 4;
                // region is kept across frames and reallocated only when the dirty area's byte
                // count changes.
                if (region.Length != need)
                    region = new byte[need];
                for (int row = 0; row < dh; row++)
                    Buffer.BlockCopy(buf, ((dy + row) * Width + dx) * 4, region, row * dw * 4, dw * 4);
                Bitmap.SetPixelBytes(region, dx, dy, dw, dh);
            }
        }
        catch (Exception)
        {
            // Dispose of the texture and rebuild it next frame.
            Bitmap?.Dispose();
            Bitmap = null;
            return false;
        }
        Generation++;
        return true;
    }
}
