namespace Brasatro.Imaging.Saving;

/// <summary>
/// Which of the two image libraries to write with: the one asked for, or else ImageIO on iOS and MagickNet elsewhere.
/// </summary>
internal static class ImageLibraries
{
    /// <summary>
    /// An explicit request wins even where that library can't load. The ImageIO saver then throws.
    /// </summary>
    public static ImageLibrary OnThisPlatform(ImageLibrary? asked = null) => asked ?? (OperatingSystem.IsIOS() ? ImageLibrary.ImageIO : ImageLibrary.MagickNet);
}
