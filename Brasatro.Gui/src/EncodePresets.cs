using Brasatro.Imaging.Saving;

namespace Brasatro.Gui;

// A named encoding profile. Apply moves the options to the profile's values, and Fits tells whether
// the options already follow it, that is, applying it changes nothing.
public sealed record EncodePreset(
    string Name,
    Func<EncodeOptions, EncodeOptions> Apply)
{
    /// <summary>
    /// This relies on record value equality. Because a preset only sets its own fields, quality 92
    /// fits "High" whatever the other options hold.
    /// </summary>
    public bool Fits(EncodeOptions options) => Apply(options) == options;
}

// The presets the export dialog offers per format. TIFF presets are limited to the deflate levels
// the chosen library can write; Find returns the first preset the options already follow.
public static class EncodePresets
{
    public static IReadOnlyList<EncodePreset> Tiff { get; } =
    [
        new("Fast", options => options with {
            TiffCompression = TiffCompression.Deflate, TiffDeflateLevel = 6, TiffDepth = 16 }),
        new("Balanced", options => options with {
            TiffCompression = TiffCompression.Deflate, TiffDeflateLevel = 8, TiffDepth = 16 }),
        new("Small", options => options with {
            TiffCompression = TiffCompression.Deflate, TiffDeflateLevel = 9, TiffDepth = 16 }),
    ];

    public static IReadOnlyList<EncodePreset> Jpeg { get; } =
    [
        new("Maximum", options => options with { JpegQuality = 100 }),
        new("High", options => options with { JpegQuality = 92 }),
        new("Medium", options => options with { JpegQuality = 80 }),
    ];

    public static IReadOnlyList<EncodePreset> For(
        ExportFormat format, ImageLibrary? library = null)
    {
        // JPEG presets do not depend on the library, so they are returned unfiltered.
        if (format == ExportFormat.Jpeg) return Jpeg;
        var levels = PositiveFormat.TiffDeflateLevels(library);
        // Each preset is judged by applying it to the defaults. If the library offered only levels
        // 6 and 9, "Balanced" at level 8 would be dropped, while a preset without deflate is
        // always kept.
        return Tiff.Where(preset =>
            {
                var options = preset.Apply(EncodeOptions.Default);
                return options.TiffCompression != TiffCompression.Deflate
                    || levels.Contains(options.TiffDeflateLevel);
            }).ToArray();
    }

    public static EncodePreset? Find(
        ExportFormat format, EncodeOptions options, ImageLibrary? library = null) =>
        For(format, library).FirstOrDefault(
            preset => preset.Fits(options));
}
