using Brasatro.Core.Abstractions;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// Decodes camera-raw files into an <see cref="IImageBuffer"/>. Prefers the native
/// <see cref="LibRawImageLoader">LibRaw</see> backend when `libraw_r` is available, and falls
/// back to Magick.NET's decode path (<see cref="MagickRawImageLoader"/>) when it isn't. The
/// fallback is supported behaviour, not a stub: the one-time probe may not find
/// <c>libraw_r</c> on every machine.
/// </summary>
public sealed class RawImageLoader : IImageLoader {

  /// <summary>One-time, cached probe for `libraw_r` ABI compatibility.</summary>
  private static readonly Lazy<bool> LibRawLoads = new(LibRawNative.Probe);

  private readonly IImageLoader _engine;

  /// <summary>The name the raw engine loaded this session, for About/diagnostics: `"libraw_r"`
  /// when the native probe succeeded (otherwise `"Magick.NET"`).</summary>
  public static string Engine => LibRawLoads.Value ? "libraw_r" : "Magick.NET";

  /// <summary>Human-readable identifier of the raw decode engine used.</summary>
  public static string Decoder => LibRawLoads.Value ? new LibRawImageLoader().Decoder : MagickRawImageLoader.Decoder;

  /// <summary>
  /// Follows whichever engine was picked at construction, so it can differ between LibRaw and
  /// Magick.NET machines.
  /// </summary>
  public bool DecodesInParallel => _engine.DecodesInParallel;

  public RawImageLoader() : this(preferLibRaw: true) { }

  /// <param name="preferLibRaw">
  /// <c>true</c> (default): prefer LibRaw and fall back to Magick.NET only if `libraw_r` is
  /// unavailable. <c>false</c>: always use Magick.NET.
  /// </param>
  public RawImageLoader(bool preferLibRaw) {
    // The probe runs at most once per process, and only when LibRaw is preferred and no earlier
    // call has already evaluated it.
    _engine = preferLibRaw && LibRawLoads.Value
      ? new LibRawImageLoader()
      : new MagickRawImageLoader();
  }

  public Task<PixelBuffer> LoadAsync(string path, DecodeSettings decode)
    => _engine.LoadAsync(path, decode);

}
