namespace Brasatro.Imaging.Saving;

/// <summary>The image library a file is written with (see <see cref="ImageLibraries"/>).</summary>
public enum ImageLibrary
{
    ImageIO,

    MagickNet,
}
