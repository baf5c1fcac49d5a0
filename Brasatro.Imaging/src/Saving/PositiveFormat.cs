using Brasatro.Core.Abstractions;
using Brasatro.Core.Licensing;

namespace Brasatro.Imaging.Saving;

/// <summary>
/// Where a positive may now land: a session's result folder, under its source's name, in one of the two formats the export screen offers.
///
/// <para>
/// What stops a new writer from spelling the suffix wrong, or the format picker from drifting away from what's actually written - the encoding and the extension are one piece
/// of data, chosen once.
/// </para>
/// </summary>
public sealed record PositiveFormat
{
    public PositiveFormat(IImageSaver saver, string suffix, WritePermit permit)
    {
        // The permit is checked but never stored. It gates construction, so no format exists
        // without one.
        ArgumentNullException.ThrowIfNull(permit);

        Saver = saver;
        Suffix = suffix;
    }

    public IImageSaver Saver { get; }

    public string Suffix { get; }

    public static PositiveFormat Tiff(WritePermit permit, ImageLibrary? library = null) =>
        new(ImageLibraries.OnThisPlatform(library) is ImageLibrary.ImageIO ? ImageIOImageSaver.Tiff() : new TiffImageSaver(), "_positive.tif", permit);

    public static PositiveFormat Jpeg(WritePermit permit, ImageLibrary? library = null) =>
        new(ImageLibraries.OnThisPlatform(library) is ImageLibrary.ImageIO ? ImageIOImageSaver.Jpeg() : new JpegImageSaver(), "_positive.jpg", permit);

    /// <summary>
    /// These ranges match the savers: ImageIO refuses every level except 6, while MagickNet takes 1
    /// through 9.
    /// </summary>
    public static DeflateLevels TiffDeflateLevels(ImageLibrary? library = null) => ImageLibraries.OnThisPlatform(library) is ImageLibrary.ImageIO ? new(Min: ImageIOEncoding.DeflateLevel, Max: ImageIOEncoding.DeflateLevel) : new(Min: 1, Max: 9);

    /// <summary>
    /// The directory and only the last extension are dropped, so "scans/roll.01.dng" gives
    /// "roll.01_positive.tif".
    /// </summary>
    public string NameFor(string sourcePath) => Path.GetFileNameWithoutExtension(sourcePath) + Suffix;

    public string PathIn(string folder, string sourcePath) => Path.Combine(folder, NameFor(sourcePath));

    /// <summary>
    /// <paramref name="positive"/> is the positive itself, already rendered - whatever image it came from is not involved here, writing one of these is all this type does.
    /// </summary>
    public Task<string> WriteAsync(IImageBuffer positive, string folder, string sourcePath, EncodeOptions options) => Task.Run(async () =>
    {
        // Creates the folder and any missing parents on every write. An existing folder is left as
        // it is.
        Directory.CreateDirectory(folder);

        string path = PathIn(folder, sourcePath);
        // The whole write runs on the thread pool, so a saver that blocks does not hold the
        // caller.
        await Saver.SaveAsync(positive, path, options);

        return path;
    });
}
