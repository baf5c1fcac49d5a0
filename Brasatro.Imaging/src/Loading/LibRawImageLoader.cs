using System.Runtime.InteropServices;

namespace Brasatro.Imaging.Loading;

/// <summary>Decodes through libraw_r - the thread-safe build, loaded at runtime rather than linked.</summary>
public sealed class LibRawImageLoader : IImageLoader
{
    private readonly LibRawNative library;
    private readonly int? threads;

    public LibRawImageLoader(int? threads = null)
        : this(LibRawNative.Shared ?? throw new InvalidOperationException("No loadable libraw_r on this machine."), threads)
    {
    }

    /// <param name="library">The bound LibRaw build.</param>
    /// <param name="threads">The OpenMP team size a decode runs at, or null for the library's default - the
    /// machine's processor count. Process-global, because the team is: setting it again repoints every
    /// loader. Only applied where the library is threaded.</param>
    internal LibRawImageLoader(LibRawNative library, int? threads = null)
    {
        this.library = library;
        this.threads = threads;
    }

    /// <summary>
    /// Parallel only on the threaded build, and only when the team isn't pinned to one thread or
    /// fewer.
    /// </summary>
    public bool DecodesInParallel => library.Threaded && threads is null or > 1;

    public string Decoder => $"LibRaw {library.Version()}";

    public Task<PixelBuffer> LoadAsync(string path, DecodeSettings requested)
    {
        var decode = LibRawDecode.Of(requested);
        var handle = library.libraw_init(0);

        if (handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("LibRaw failed to initialise a decoder.");
        }

        try
        {
            // Set again on every load, because the team is process-global and another loader may
            // have resized it.
            if (library.Threaded && threads is { } team)
            {
                LibRawNative.TrySetOmpThreads(team);
            }

            var opened = library.Open(handle, path);

            // Checked before Check, so an unsupported file raises UnsupportedRaw rather than a
            // generic IOException.
            if (opened == LibRawNative.FileUnsupported)
            {
                throw UnsupportedRaw.Exception(path, Decoder, null);
            }

            Check(opened, "open", path);
            // Options go in after open and before unpack; moving Apply past unpack would leave
            // them unread.
            Apply(handle, decode);
            Check(library.libraw_unpack(handle), "unpack", path);
            Check(library.libraw_dcraw_process(handle), "process", path);

            // This image is owned separately from the handle and is freed before the handle
            // closes.
            var image = library.libraw_dcraw_make_mem_image(handle, out var error);

            if (image == IntPtr.Zero)
            {
                throw new IOException($"LibRaw could not produce an image for '{path}': {library.Error(error)}");
            }

            try
            {
                return Task.FromResult(Copy(image, path, decode));
            }
            finally
            {
                library.libraw_dcraw_clear_mem(image);
            }
        }
        finally
        {
            library.libraw_close(handle);
        }
    }

    private void Apply(IntPtr handle, LibRawDecode decode)
    {
        var (_, noAutoBright, outputColor, demosaicQuality, _) = decode;

        //Set before unpacking, where LibRaw reads them.
        library.libraw_set_no_auto_bright(handle, noAutoBright ? 1 : 0);
        library.libraw_set_output_color(handle, outputColor);
        library.libraw_set_demosaic(handle, demosaicQuality);

        //16 bits per sample, rather than LibRaw's default 8.
        library.libraw_set_output_bps(handle, 16);
    }

    private static unsafe PixelBuffer Copy(IntPtr image, string path, LibRawDecode decode)
    {
        // The header is read first; the samples follow it in the same block.
        var processed = Marshal.PtrToStructure<LibRawNative.ProcessedImage>(image);

        //A monochrome sensor gives one plane rather than three.
        if (processed.Type is LibRawNative.ImageBitmap && processed.Colors is 1)
        {
            throw UnsupportedRaw.Monochrome(path);
        }

        if (processed.Type is not LibRawNative.ImageBitmap || processed.Colors is not 3 || processed.Bits is not 16)
        {
            throw new IOException($"LibRaw returned an unexpected image for '{path}': " +
                $"type {processed.Type}, {processed.Colors} colours, {processed.Bits} bits.");
        }

        // 16 bytes, one int and four ushorts and a uint, so the samples begin at offset 16.
        var size = Marshal.SizeOf<LibRawNative.ProcessedImage>();
        int width = processed.Width;
        int height = processed.Height;
        // For example, 6000×4000 gives 72,000,000 samples.
        var rgb = new ushort[width * height * 3];

        // Copied into managed memory so the native image can be freed in LoadAsync's finally.
        new ReadOnlySpan<ushort>((void*)IntPtr.Add(image, size), rgb.Length).CopyTo(rgb);

        //Applies the decode's output curve to the linear samples.
        OutputCurve.Apply(decode.PostCurve, rgb);

        return new PixelBuffer(width, height, rgb);
    }

    /// <summary>
    /// Any non-zero LibRaw code is a failure, reported with the library's own message.
    /// </summary>
    private void Check(int code, string stage, string path)
    {
        if (code != 0)
        {
            throw new IOException($"LibRaw {stage} failed for '{path}': {library.Error(code)}");
        }
    }
}
