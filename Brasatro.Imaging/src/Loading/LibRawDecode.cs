namespace Brasatro.Imaging.Loading;

/// <summary>The LibRaw parameters a raw is decoded with.</summary>
/// <param name="NoAutoBright">Skip libraw's automatic brightness rescale, which differs from frame to frame.</param>
/// <param name="OutputColor">LibRaw's output_color - 0 keeps the camera's raw colour space.</param>
/// <param name="DemosaicQuality">LibRaw's <c>user_qual</c> - how the missing channels are interpolated.</param>
public sealed record LibRawDecode(string Name, bool NoAutoBright, int OutputColor, int DemosaicQuality,
    PostCurve PostCurve) : DecodeSettings(Name)
{
    /// <summary>
    /// Every negative decode skips the auto-bright rescale, keeps the camera's colour space and
    /// applies the sRGB post curve; only the demosaic quality differs.
    /// </summary>
    internal static LibRawDecode ForNegatives(string name, int demosaicQuality) =>
        new(name, true, 0, demosaicQuality, PostCurve.Srgb);

    /// <summary>
    /// Any other decode kind throws here, before a file is opened.
    /// </summary>
    internal static LibRawDecode Of(DecodeSettings decode) => decode as LibRawDecode
        ?? throw new InvalidOperationException($"LibRaw cannot run the {decode.Name} Decode described for {decode.GetType().Name}");
}

/// <summary>LibRaw opened through whichever build can actually open a file - the system library where it
/// has one, the statically linked one on iOS, where it has none.</summary>
public static class LibRawEngine
{
    /// <summary>
    /// iOS only ever uses the static build, and other platforms only the shared one.
    /// </summary>
    private static LibRawNative? Library => OperatingSystem.IsIOS() ? LibRawNative.Static : LibRawNative.Shared;

    /// <summary>
    /// Off iOS, Magick.NET always stands in, so this is false only on iOS without the static build.
    /// </summary>
    public static bool Decodes => Library is not null || !OperatingSystem.IsIOS();

    public static string Name => Library?.Name ?? "Magick.NET";

    /// <summary>What an image loaded now decodes with, and its version.</summary>
    public static string Decoder => Library is { } library
        ? new LibRawImageLoader(library).Decoder
        : MagickRawImageLoader.Decoder;

    /// <summary>The camera a file was shot on, where LibRaw is available.</summary>
    public static RawCamera? CameraOf(string path) => Library?.Camera(path);

    /// <summary>The loader a decode runs on - LibRaw where a library binds and it is preferred, Magick.NET
    /// otherwise.</summary>
    public static IImageLoader NewLoader(bool preferLibRaw = true) => preferLibRaw && Library is { } library
        ? new LibRawImageLoader(library)
        : new MagickRawImageLoader();
}
