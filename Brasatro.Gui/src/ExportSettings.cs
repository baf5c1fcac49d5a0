using System.Text.Json;
using System.Text.Json.Serialization;
using Brasatro.Core.Licensing;
using Brasatro.Imaging.Saving;

namespace Brasatro.Gui;

/// <summary>
///     How the converted frames are written: the file format with its options, and where the files go. Remembered
///     per-user (see <see cref="DefaultPath" />) so the next run opens on the same choice.
/// </summary>
public sealed record ExportSettings
{
    /// <summary>The settings used when nothing has been chosen.</summary>
    public static ExportSettings Default { get; } = new();

    /// <summary>
    /// Enums are written by name, so a saved file holds "Jpeg" or "Tiff" rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <inheritdoc cref="ExportFormat" />
    public ExportFormat Format { get; init; }

    /// <summary>The encoder options for <see cref="Format" />.</summary>
    public EncodeOptions Options { get; init; } = EncodeOptions.Default;

    /// <summary>Where the files are written.</summary>
    public string Destination { get; init; }

    /// <summary>Import the result into Photos instead of leaving the file.</summary>
    public bool ToPhotos { get; init; }

    /// <summary>The encoder of <see cref="Format" />, in the shape the saver speaks.</summary>
    public PositiveFormat PositiveFormat(WritePermit permit) => FormatFor(Format, permit);

    /// <summary>The encoder of <paramref name="format" />.</summary>
    public static PositiveFormat FormatFor(ExportFormat format, WritePermit permit) =>
        format == ExportFormat.Jpeg ? Brasatro.Imaging.Saving.PositiveFormat.Jpeg(permit) : Brasatro.Imaging.Saving.PositiveFormat.Tiff(permit);

    /// <summary>Where <see cref="Load" />/<see cref="Save" /> keep the settings — the per-user application data folder.</summary>
    public static string DefaultPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Brasatro",
        "export-settings.json");

    /// <summary>
    ///     The settings last saved by <see cref="Save" />, or the <see cref="Default" /> when there are none. A settings
    ///     file that will not parse is no export settings at all, so it goes the way of no file.
    /// </summary>
    public static ExportSettings Load(string path, ImageLibrary? library = null)
    {
        // A file holding JSON null, one that fails to parse and one that cannot be read all give
        // Default. Every loaded file goes through Sanitized, because it may have been edited by
        // hand.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<ExportSettings>(File.ReadAllText(path), Json)?.Sanitized(library) ?? Default : Default; }
        catch (Exception) { return Default; }
    }

    /// <summary>
    ///     Remembers these settings for the next run; losing them is not worth failing the export over, so an unwritable
    ///     folder is ignored.
    /// </summary>
    public void Save(string path)
    {
        try
        {
            // WriteAllText does not create folders, so the first save creates the Brasatro folder
            // itself.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception) { }
    }

    /// <summary>What <see cref="Load" /> keeps of a settings file: a TIFF depth of 8 or 16, the JPEG quality clamped to 1-100, and the deflate level fitted to the encoder.</summary>
    private ExportSettings Sanitized(ImageLibrary? library)
    {
        // Options can be null when the file holds "Options": null, because an explicit null
        // overrides the initializer.
        var options = Options ?? EncodeOptions.Default;
        // Any depth other than 8 becomes 16, so 12 becomes 16. A quality of 0 becomes 1 and 250
        // becomes 100.
        return (this with { Options = options with { TiffDepth = options.TiffDepth == 8 ? 8 : 16, JpegQuality = Math.Clamp(options.JpegQuality, 1, 100) } }).FittedToEncoder(library);
    }

    /// <summary>The options pulled back into what <paramref name="library" /> can encode: the TIFF deflate level clamped to its range.</summary>
    public ExportSettings FittedToEncoder(ImageLibrary? library = null) => this with
    {
        Options = Options with { TiffDeflateLevel = Brasatro.Imaging.Saving.PositiveFormat.TiffDeflateLevels(library).Clamp(Options.TiffDeflateLevel) }
    };
}
