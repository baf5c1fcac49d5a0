using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// A frame reduced to browse size, still in density working space: what a roll shows while it is
/// browsed and caches on disk. Built like <see cref="ContactFrame"/>, at the cap the caller gives.
/// Immutable.
/// </summary>
public sealed record ProxyFrame : IDensitySource
{
    /// <summary>The array is stored as given, not copied.</summary>
    private ProxyFrame(float[] densityBuffer, int width, int height, FrameAnalysis analysis, FrameGeometry geometry)
    {
        DensityBuffer = densityBuffer;
        Width = width;
        Height = height;
        Analysis = analysis;
        Geometry = geometry;
    }

    /// <summary>RGB-interleaved density channels, <c>Width × Height × 3</c>.</summary>
    public float[] DensityBuffer { get; }

    public int Width { get; }

    public int Height { get; }

    public FrameAnalysis Analysis { get; }

    /// <summary>Native when built; <see cref="Oriented"/> produces the others.</summary>
    public FrameGeometry Geometry { get; }

    /// <summary>The reduced size for an interior of this size, or null when its long edge is within
    /// <paramref name="longEdgeCap"/> and there is nothing to reduce.</summary>
    public static (int Width, int Height)? SizeFor(PixelRect crop, int longEdgeCap) =>
        DensityReduction.SizeFor(crop, longEdgeCap);

    /// <summary>The analysis's interior reduced to fit <paramref name="longEdgeCap"/>; null when it
    /// already fits.</summary>
    public static ProxyFrame? FromAnalysis(IImageBuffer corrected, FrameAnalysis analysis, int longEdgeCap)
    {
        var crop = analysis.Interior;
        if (SizeFor(crop, longEdgeCap) is not (int width, int height)) return null;
        return new ProxyFrame(DensityReduction.Reduce(corrected, crop, width, height), width, height,
            analysis, FrameGeometry.Native);
    }

    /// <summary>A native proxy over density already reduced (a cache hit), taken as given.</summary>
    public static ProxyFrame FromDensity(float[] density, int width, int height, FrameAnalysis analysis) =>
        new(density, width, height, analysis, FrameGeometry.Native);

    /// <summary>The same proxy under another geometry, its buffer permuted; only a native proxy turns.</summary>
    public ProxyFrame Oriented(FrameGeometry geometry)
    {
        if (Geometry != FrameGeometry.Native)
            throw new InvalidOperationException("a frame can only be re-oriented from its native orientation");
        if (geometry == FrameGeometry.Native) return this;
        var (buffer, width, height) = DensityReduction.Permute(DensityBuffer, Width, Height, geometry);
        return new ProxyFrame(buffer, width, height, Analysis, geometry);
    }
}
