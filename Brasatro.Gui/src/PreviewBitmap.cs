/*
 * Creates opaque 96-DPI RGBA8888 writable bitmaps for previews and fills them, either one pixel at
 * a time through a raw row pointer or by copying a whole packed pixel buffer row by row.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Brasatro.Gui;

// writable RGBA bitmaps for the previews
internal static class PreviewBitmap
{
    public static WriteableBitmap Create(int width, int height)
    {
        return new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Rgba8888, AlphaFormat.Opaque);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void Write(byte* row, int x, byte r, byte g, byte b)
    {
        // Each pixel spans 4 bytes, so x = 3 lands at offset 12; alpha is set to 255 to match the
        // opaque format.
        var px = row + (x * 4);
        px[0] = r;
        px[1] = g;
        px[2] = b;
        px[3] = 255;
    }

    // one tightly packed RGBA row per scanline; the framebuffer row can be padded
    public static WriteableBitmap From(PreviewPixels pixels)
    {
        var result = Create(pixels.Width, pixels.Height);
        using var fb = result.Lock();
        var stride = pixels.Width * 4;
        for (var y = 0; y < pixels.Height; y++)
        {
            // A 10-pixel-wide image copies 40 bytes per row, written at y times RowBytes, which
            // may exceed 40.
            Marshal.Copy(pixels.Rgba, y * stride, fb.Address + (y * fb.RowBytes), stride);
        }
        return result;
    }
}
