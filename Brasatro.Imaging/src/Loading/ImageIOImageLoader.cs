/*
 * Decodes an image file into an RGB PixelBuffer through a native bridge. A handle is opened, its
 * size is queried, the samples are read into a managed array pinned for the call, and the handle
 * is closed whatever happens. The constructor refuses to build a loader unless the availability
 * probe passes. That probe runs once and needs CoreImageNative's probe, a Swift library handle and
 * both the write and read exports. The requested decode settings are ignored.
 */
using System.Runtime.InteropServices;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// Decodes through the platform's ImageIO, by way of a native bridge library.
/// </summary>
public sealed class ImageIOImageLoader : IImageLoader
{
    public const string Name = "ImageIO";

    public ImageIOImageLoader()
    {
        if (!IsAvailable)
        {
            throw new InvalidOperationException("ImageIO's library isn't loadable on this machine");
        }
    }

    public static bool IsAvailable => ImageIONative.IsAvailable;

    /// <summary>
    /// Load runs synchronously, so its failures throw from this call rather than faulting the
    /// returned task.
    /// </summary>
    public Task<PixelBuffer> LoadAsync(string path, DecodeSettings decode) => Task.FromResult(Load(path));

    private static unsafe PixelBuffer Load(string path)
    {
        var handle = ImageIONative.ur_io_open(path);

        if (handle == IntPtr.Zero)
        {
            throw new IOException($"ImageIO cannot read '{path}'");
        }

        try
        {
            // Any non-zero status from the size query counts as no image.
            if (ImageIONative.ur_io_size(handle, out var width, out var height) is not 0)
            {
                throw new IOException($"ImageIO produced no image for '{path}'");
            }

            // Three samples per pixel, multiplied as long so the product can't wrap in int first;
            // 6000 by 4000 gives 72,000,000 elements.
            var rgb = new ushort[(long)width * height * 3];

            // Pinning stops the garbage collector from moving the array while native code writes
            // into it.
            fixed (ushort* pointer = rgb)
            {
                if (ImageIONative.ur_io_read(handle, pointer) is not 0)
                {
                    throw new IOException($"ImageIO could not draw '{path}'");
                }
            }

            return new PixelBuffer(width, height, rgb);
        }
        finally
        {
            // Reached on every path after a successful open, including the size and read failures
            // above.
            ImageIONative.ur_io_close(handle);
        }
    }
}

internal static partial class ImageIONative
{
    private const string Library = SwiftLibrary.Name;

    /// <summary>Whether the bridge library is present and exports what this loader calls.</summary>
    public static bool IsAvailable => Loads.Value;

    [DllImport(Library, ExactSpelling = true)]
    public static extern void ur_io_close(IntPtr handle);

    [DllImport(Library, ExactSpelling = true)]
    public static unsafe extern int ur_io_read(IntPtr handle, ushort* rgb);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr ur_io_open(string path);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    public static unsafe partial int ur_io_write(string path, string format, int width, int height, ushort* rgb,
        int depth, int compression, double quality, double ppi);

    private static bool Probe()
    {
        if (!CoreImageNative.Probe())
        {
            return false;
        }

        var handle = SwiftLibrary.Handle();

        return handle != IntPtr.Zero
            && NativeLibrary.TryGetExport(handle, "ur_io_write", out _)
            && NativeLibrary.TryGetExport(handle, "ur_io_read", out _);
    }

    [LibraryImport(Library)]
    public static partial int ur_io_size(IntPtr handle, out int width, out int height);

    /// <summary>
    /// Probe runs at most once, on the first read of IsAvailable, and its result is kept even when
    /// false.
    /// </summary>
    private static readonly Lazy<bool> Loads = new(Probe);
}
