using Brasatro.Core.Abstractions;
using Brasatro.Imaging.Loading;

namespace Brasatro.Imaging.Saving;

/// <summary>
/// The format, depth, compression and quality ImageIO is asked to write with, checked against what it can do.
/// </summary>
internal sealed record ImageIOEncoding
{
    /// <summary>
    /// ImageIO deflates at a fixed level, six.
    /// </summary>
    public const int DeflateLevel = 6;

    /// <summary>
    /// These are the TIFF standard's compression codes: 8 is Deflate, 5 is LZW and 1 is none.
    /// </summary>
    private const int Deflate = 8;

    private const int Lzw = 5;

    private const int NoCompression = 1;

    private ImageIOEncoding(string format, int depth, int compression, double quality)
    {
        Format = format;
        Depth = depth;
        Compression = compression;
        Quality = quality;
    }

    public string Format { get; }

    public int Depth { get; }

    public int Compression { get; }

    public double Quality { get; }

    public static ImageIOEncoding Tiff(EncodeOptions options)
    {
        // Only 8 and 16 bits per channel pass. SaveAsync builds the encoding before writing, so a
        // refusal leaves no file behind.
        if (options.TiffDepth is not 8 and not 16) throw Refused($"a {options.TiffDepth}-bit TIFF");

        int compression = options.TiffCompression switch
        {
            TiffCompression.Deflate => Deflate,
            TiffCompression.Lzw  => Lzw,
            TiffCompression.None => NoCompression,
            _ => throw Refused($"TIFF compression {options.TiffCompression}")
        };

        // Refused rather than written at ImageIO's own level: the slider would be doing nothing.
        if (options.TiffCompression is TiffCompression.Deflate && options.TiffDeflateLevel != DeflateLevel) throw Refused($"deflate level {options.TiffDeflateLevel}; it deflates at {DeflateLevel} only");

        // The quality is 0 because TIFF carries no quality here, and the deflate level is fixed.
        return new ImageIOEncoding("tiff", options.TiffDepth, compression, quality: 0);
    }


    public static ImageIOEncoding Jpeg(EncodeOptions options)
    {
        if (options.JpegQuality is < 1 or > 100) throw Refused($"JPEG quality {options.JpegQuality}");

        // JPEG is always 8-bit with compression 0, and quality 92 arrives as 0.92.
        return new ImageIOEncoding("jpeg", 8, 0, options.JpegQuality / 100.0);
    }


    /// <summary>
    /// Named "options" because every refusal comes from the EncodeOptions that were passed in.
    /// </summary>
    private static ArgumentException Refused(string what) => new($"ImageIO cannot write {what}", "options");
}

/// <summary>
/// Writes a buffer through ImageIO's encoders, where that library is available.
/// </summary>
public sealed class ImageIOImageSaver : IImageSaver
{
    private readonly Func<EncodeOptions, ImageIOEncoding> _encoding;

    private ImageIOImageSaver(Func<EncodeOptions, ImageIOEncoding> encoding)
    {
        // Checked at construction, so Tiff() and Jpeg() throw on a machine without ImageIO rather
        // than at the first save.
        if (!ImageIONative.IsAvailable) throw new InvalidOperationException("ImageIO's library isn't loadable on this machine");

        _encoding = encoding;
    }

    internal static ImageIOImageSaver Tiff() => new(ImageIOEncoding.Tiff);

    internal static ImageIOImageSaver Jpeg() => new(ImageIOEncoding.Jpeg);

    public Task SaveAsync(IImageBuffer buffer, string path, EncodeOptions options)
    {
        if (buffer is not PixelBuffer pixels) throw new NotSupportedException($"{nameof(ImageIOImageSaver)} only supports buffers produced by this project's loaders.");

        // Written on the caller's thread; callers such as PositiveFormat.WriteAsync already run on their own.
        Write(pixels, path, _encoding(options));
        // The file is already written by this point. A failure surfaces as a synchronous
        // exception, not as a faulted task.
        return Task.CompletedTask;
    }


    private static unsafe void Write(PixelBuffer buffer, string path, ImageIOEncoding encoding)
    {
        fixed (ushort* p = &buffer.Pixels.GetPinnableReference())
        {
            // Passes 0 pixels per inch, where the contact sheet passes 300.
            int err = ImageIONative.ur_io_write(path, encoding.Format, buffer.Width, buffer.Height, p, encoding.Depth, encoding.Compression, encoding.Quality, ppi: 0);

            if (err != 0) throw new IOException($"ImageIO could not write '{path}' ({err})");
        }
    }
}
