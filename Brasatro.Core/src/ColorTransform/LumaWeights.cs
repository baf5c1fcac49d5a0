namespace Brasatro.Core.ColorTransform;

/// <summary>Single source of truth for BT.709 luminance weights (HDTV, linear-light luma).</summary>
internal static class LumaWeights
{
    /// <summary>
    /// The three weights sum to 1, so a grey with equal R, G and B keeps its value as luma.
    /// </summary>
    public const double R = 0.2126;
    public const double G = 0.7152;
    public const double B = 0.0722;
}
