/*
 * Decodes a raw through Magick.NET. The request must be a LibRawDecode, and its fields become DNG
 * read defines. A grayscale result is rejected as monochrome. Any other image is oriented and
 * stripped of alpha. It is then flattened to interleaved RGB samples and passed through the
 * decode's post curve. A failed read is reported as an unsupported raw, as the LibRaw loader does.
 */
using System.Reflection;
using ImageMagick;

namespace Brasatro.Imaging.Loading;

/// <summary>Decodes raws through Magick.NET's own raw delegate - the fallback where no LibRaw library
/// binds.</summary>
public sealed class MagickRawImageLoader : IImageLoader
{
    public static string Decoder => "Magick.NET " + typeof(MagickImage).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];

    public Task<PixelBuffer> LoadAsync(string path, DecodeSettings requested)
    {
        var decode = LibRawDecode.Of(requested);
        // Disposed when the method leaves, whether it returns or throws.
        using var image = Read(path, Settings(decode));

        if (image.ColorSpace is ColorSpace.Gray)
        {
            throw UnsupportedRaw.Monochrome(path);
        }

        // Rotating before the pixels are taken keeps the width and height passed on consistent
        // with the array's layout.
        image.AutoOrient();
        image.Alpha(AlphaAction.Remove);

        var pixels = image.GetPixels().ToShortArray(PixelMapping.RGB)
            ?? throw new IOException($"ImageMagick returned no pixel data for '{path}'.");

        OutputCurve.Apply(decode.PostCurve, pixels);

        return Task.FromResult(new PixelBuffer((int)image.Width, (int)image.Height, pixels));
    }

    private static MagickReadSettings Settings(LibRawDecode decode)
    {
        // Name and PostCurve are discarded here; the curve is applied after reading.
        var (_, noAutoBright, outputColor, demosaicQuality, _) = decode;

        var settings = new MagickReadSettings();

        // Format writes booleans as "true"/"false" and numbers culture-invariantly, the same text
        // Fields produces.
        settings.SetDefine(MagickFormat.Dng, "no-auto-bright", DecodeSettings.Format(noAutoBright));
        settings.SetDefine(MagickFormat.Dng, "output-color", DecodeSettings.Format(outputColor));
        settings.SetDefine(MagickFormat.Dng, "interpolation-quality", DecodeSettings.Format(demosaicQuality));

        //Leaves the channels unscaled by the camera's white balance.
        settings.SetDefine(MagickFormat.Dng, "use-camera-wb", "false");

        return settings;
    }

    private static MagickImage Read(string path, MagickReadSettings settings)
    {
        try
        {
            return new MagickImage(path, settings);
        }
        catch (MagickException exception)
        {
            // Any Magick.NET failure while reading becomes the unsupported-raw exception, passed
            // this decoder's name and the original exception.
            throw UnsupportedRaw.Exception(path, Decoder, exception);
        }
    }
}
