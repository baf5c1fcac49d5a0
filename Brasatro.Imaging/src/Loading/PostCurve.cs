namespace Brasatro.Imaging.Loading;

/// <summary>
/// The curve applied to a raw decode's samples after LibRaw (see <see cref="OutputCurve"/>). The name
/// is one of the decode's hashed fields, so it goes into cache keys.
/// </summary>
public enum PostCurve
{
    /// <summary>The samples are kept as the decoder wrote them.</summary>
    None,

    /// <summary>The decoder's BT.709 curve is undone and the samples re-encoded as sRGB.</summary>
    Srgb,
}
