namespace Brasatro.Imaging.Loading;

/// <summary>Decodes the file at the given path into a linear <see cref="PixelBuffer"/>.</summary>
public interface IImageLoader
{
    /// <summary>
    /// ImageIO ignores the decode, and the LibRaw and Magick loaders accept only a LibRawDecode.
    /// </summary>
    Task<PixelBuffer> LoadAsync(string path, DecodeSettings decode);

    /// <summary>Whether any number of decodes may run on this loader at once.</summary>
    bool DecodesInParallel => false;

    /// <summary>Of the decoding parameters requested for images this loader can decode, those it produces.</summary>
    DecodeSettings SettingsFor(DecodeSettings requested) => requested;
}
