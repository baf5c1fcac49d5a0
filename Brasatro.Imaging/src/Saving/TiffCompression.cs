namespace Brasatro.Imaging.Saving;

/// <summary>A TIFF's compression. Deflate (Zip) is the zero member, so <see cref="EncodeOptions.Default"/> deflates.</summary>
public enum TiffCompression
{
    Deflate,

    Lzw,

    None,
}
