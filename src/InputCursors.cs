using System.Runtime.InteropServices;
using Microsoft.UI.Input;

namespace GoodRDP;

/// <summary>Builds a pointer cursor from the remote desktop's BGRA cursor image.</summary>
public static unsafe class InputCursors
{
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAPV5HEADER
    {
        public uint bV5Size; public int bV5Width, bV5Height; public ushort bV5Planes, bV5BitCount;
        public uint bV5Compression, bV5SizeImage; public int bV5XPelsPerMeter, bV5YPelsPerMeter;
        public uint bV5ClrUsed, bV5ClrImportant, bV5RedMask, bV5GreenMask, bV5BlueMask, bV5AlphaMask, bV5CSType;
        public fixed int bV5Endpoints[9];
        public uint bV5GammaRed, bV5GammaGreen, bV5GammaBlue, bV5Intent, bV5ProfileData, bV5ProfileSize, bV5Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICONINFO { public int fIcon; public int xHotspot, yHotspot; public nint hbmMask, hbmColor; }

    [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint hdc, BITMAPV5HEADER* bmi, uint usage, out void* bits, nint section, uint offset);
    [DllImport("gdi32.dll")] static extern nint CreateBitmap(int w, int h, uint planes, uint bitCount, void* bits);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint o);
    [DllImport("user32.dll")] static extern nint CreateIconIndirect(ICONINFO* info);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);

    // IInputCursorStaticsInterop (Microsoft.UI.Input.InputCursor.Interop.h).
    static readonly Guid InteropIid = new("ac6f5065-90c4-46ce-beb7-05e138e54117");

    /// <summary>A 32-bit cursor from top-down BGRA pixels; null when Windows can't make one.</summary>
    public static InputCursor? FromPixels(byte* bgra, int w, int h, int hotX, int hotY)
    {
        if (bgra == null || w <= 0 || h <= 0) return null;
        var bmi = new BITMAPV5HEADER
        {
            bV5Size = (uint)sizeof(BITMAPV5HEADER), bV5Width = w, bV5Height = -h, bV5Planes = 1, bV5BitCount = 32,
            bV5Compression = 3 /* BI_BITFIELDS */, bV5RedMask = 0x00FF0000, bV5GreenMask = 0x0000FF00,
            bV5BlueMask = 0x000000FF, bV5AlphaMask = 0xFF000000,
        };
        nint color = CreateDIBSection(0, &bmi, 0, out void* bits, 0, 0);
        if (color == 0) return null;
        // The alpha channel does the masking; the monochrome mask only has to exist.
        nint mask = CreateBitmap(w, h, 1, 1, null);
        try
        {
            Buffer.MemoryCopy(bgra, bits, (long)w * h * 4, (long)w * h * 4);
            var info = new ICONINFO { fIcon = 0, xHotspot = hotX, yHotspot = hotY, hbmMask = mask, hbmColor = color };
            nint cursor = CreateIconIndirect(&info);
            if (cursor == 0) return null;
            using var factory = WinRT.ActivationFactory.Get("Microsoft.UI.Input.InputCursor", InteropIid);
            nint result;
            var vtable = *(nint**)factory.ThisPtr;
            // Slot 6: the first method after IUnknown's three and IInspectable's three.
            int hr = ((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)vtable[6])(factory.ThisPtr, cursor, &result);
            // The InputCursor holds a copy, so the handle goes at once.
            DestroyIcon(cursor);
            if (hr < 0 || result == 0) return null;
            try { return InputCursor.FromAbi(result); }
            finally { Marshal.Release(result); }
        }
        catch (Exception) { return null; }
        finally
        {
            DeleteObject(color);
            if (mask != 0) DeleteObject(mask);
        }
    }
}
