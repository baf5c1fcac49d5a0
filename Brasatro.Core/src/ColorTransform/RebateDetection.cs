namespace Brasatro.Core.ColorTransform;

/// <summary>The boundary between the unexposed rebate and the exposed image area.</summary>
public sealed record RebateDetection(
    IReadOnlyList<RebateBand> Bands, PixelRect Interior, FilmBase? FilmBase);
