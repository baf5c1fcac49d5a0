using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// A scanned frame after white balance and the auto density mask, down-scaled to contact-print size,
/// still in density working space — the working image for the frame analyser. Immutable.
/// </summary>
public sealed record ContactFrame : IDensitySource
{
    /// <summary>The down-scaled frame's long edge, in reduced pixels. Contact-print sized, like a
    /// lab's machine-scan input.</summary>
    public const int LongEdgeCap = 512;

    /// <summary>
    /// The array is stored as given, not copied. WithAnalysis passes the same one on, so two frames
    /// can share a single buffer.
    /// </summary>
    private ContactFrame(float[] densityBuffer, int width, int height, FrameAnalysis analysis,
        FrameGeometry geometry)
    {
        DensityBuffer = densityBuffer;
        Width = width;
        Height = height;
        Analysis = analysis;
        Geometry = geometry;
    }

    /// <summary>RGB-interleaved density channels, <c>Width × Height × 3</c>; the only owning store.</summary>
    public float[] DensityBuffer { get; }

    /// <summary>Reduced width, between 1 and <see cref="LongEdgeCap"/>.</summary>
    public int Width { get; }

    /// <summary>Reduced height, between 1 and <see cref="LongEdgeCap"/>.</summary>
    public int Height { get; }

    /// <summary>The per-frame contract this frame carries — CORRECTED decisions, the mask EXCLUDED.</summary>
    public FrameAnalysis Analysis { get; }

    /// <summary>Where this frame stands relative to the scan it came from. Native for one straight from
    /// the scanner; <see cref="Oriented"/> produces the others.</summary>
    public FrameGeometry Geometry { get; }

    /// <summary>The usable interior in full-scan pixel space — <see cref="Analysis"/>'s
    /// <see cref="FrameAnalysis.Interior"/>, kept off the frame because the analysis already carries it.</summary>
    public PixelRect Crop => Analysis.Interior;

    /// <summary>The frame's density bounds — <see cref="Analysis"/>'s
    /// <see cref="FrameAnalysis.Bounds"/>.</summary>
    public DensityBounds Bounds => Analysis.Bounds;

    /// <summary>The film base color — <see cref="Analysis"/>'s, not a field here: the analysis carries it,
    /// and a second copy on the frame could drift from it.</summary>
    public FilmBase FilmBase => Analysis.FilmBase;

    /// <summary>The reduced size that <see cref="FromAnalysis"/> produces for an interior of this size, or
    /// null when it needs no reduction (the frame keeps the interior's own size). Exposed so the
    /// pipeline's memory budget can be checked before the buffer is allocated.</summary>
    public static (int Width, int Height)? SizeFor(PixelRect crop, int longEdgeCap = LongEdgeCap) =>
        DensityReduction.SizeFor(crop, longEdgeCap);

    /// <summary>
    /// Builds the working image for one corrected frame: the analysis's <i>interior</i>, reduced to fit
    /// <see cref="LongEdgeCap"/>. Null when the interior has no pixels.
    /// </summary>
    public static ContactFrame FromAnalysis(IImageBuffer corrected, FrameAnalysis analysis,
        int longEdgeCap = LongEdgeCap)
    {
        var crop = analysis.Interior;
        // An interior within the cap is kept at its own size; one with no pixels returns here,
        // before any buffer is allocated.
        if ((SizeFor(crop, longEdgeCap) ?? (crop.Width, crop.Height)) is not (int width and > 0, int height and > 0))
        {
            return null!;
        }

        // Every frame built from a scan starts out Native, which is the only geometry Oriented
        // accepts as a starting point.
        return new ContactFrame(DensityReduction.Reduce(corrected, crop, width, height), width, height,
            analysis, FrameGeometry.Native);
    }

    /// <summary>The same reduced frame under a new analysis.</summary>
    public ContactFrame WithAnalysis(FrameAnalysis analysis) =>
        new(DensityBuffer, Width, Height, analysis, Geometry);

    /// <summary>
    /// The same frame under another geometry, its buffer permuted to match. Refuses to stack gestures:
    /// re-orienting an already-oriented frame would require composing transforms rather than starting
    /// from native.
    /// </summary>
    public ContactFrame Oriented(FrameGeometry geometry)
    {
        // The frame's own geometry is checked first, so asking an oriented frame for Native still
        // throws.
        if (Geometry != FrameGeometry.Native)
        {
            throw new InvalidOperationException("a frame can only be re-oriented from its native orientation");
        }

        // Native on a native frame is the same frame, with no copy made.
        if (geometry == FrameGeometry.Native)
        {
            return this;
        }

        // Width and height are taken from Permute rather than kept, because a permutation can
        // exchange them. The analysis carries over unchanged.
        var (buffer, width, height) = DensityReduction.Permute(DensityBuffer, Width, Height, geometry);
        return new ContactFrame(buffer, width, height, Analysis, geometry);
    }
}
