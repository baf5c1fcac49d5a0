using Brasatro.Core.Abstractions;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// Routes each file to the decoder that suits it: camera raws go to <see cref="RawImageLoader"/>;
/// TIFF, JPEG and PNG files go to <see cref="StandardImageLoader"/>.
/// This composite is the host's single <see cref="IImageLoader"/>.
/// </summary>
public sealed class CompositeImageLoader : IImageLoader {

  private static readonly string[] StandardExtensions = [".tif", ".tiff", ".jpg", ".jpeg", ".png"];

  private readonly IImageLoader _raw;
  private readonly IImageLoader _standard;

  public CompositeImageLoader() : this(new RawImageLoader(), new StandardImageLoader()) { }

  /// <param name="raw">The decoder for camera raws — in production a <see cref="RawImageLoader"/>.</param>
  /// <param name="standard">The decoder for TIFF / JPEG / PNG — in production a <see cref="StandardImageLoader"/>.</param>
  internal CompositeImageLoader(IImageLoader raw, IImageLoader standard) {
    _raw = raw;
    _standard = standard;
  }

  /// <summary>
  /// Reports only the raw decoder's capability; the standard decoder's is not consulted.
  /// </summary>
  public bool DecodesInParallel => _raw.DecodesInParallel;

  public Task<PixelBuffer> LoadAsync(string path, DecodeSettings decode) {
    // Lower-cased so ".JPG" and ".Tiff" match the list; with no extension this is empty and routes
    // to raw.
    var ext = Path.GetExtension(path).ToLowerInvariant();
    // Any extension not in the list, including none at all, goes to the raw decoder, so unknown
    // files fail there rather than in the standard one.
    var loader = StandardExtensions.Contains(ext) ? _standard : _raw;
    return loader.LoadAsync(path, decode);
  }

}
