using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// A frame's whole analysis, and the one place exposure is computed: its usable interior, its film
/// base, its density bounds, the block densities a roll pools, and the knobs-to-parameters mapping.
/// Immutable; pooling against a roll makes a new one.
/// </summary>
public sealed class FrameAnalysis
{
    /// <summary>The grid's long edge in blocks.</summary>
    private const int GridLongEdge = 64;

    /// <summary>The least density a channel's ceiling sits above its floor.</summary>
    private const double MinSpan = 0.05;

    /// <summary>The anchor at exposure 0, and how far one unit of exposure moves it (down: brighter).</summary>
    private const double NeutralAnchor = 0.68, ExposureReach = 0.3;

    /// <summary>The grade at contrast 0, and how far one unit of contrast moves it (down: harder);
    /// ±100 spans 50 to 180.</summary>
    private const double NominalGradeR = 115, ContrastReach = 0.65;

    /// <summary>Each channel's densest block.</summary>
    private readonly Density _high;

    /// <summary>The base measured on this frame's own rebate, when there was one.</summary>
    private readonly FilmBase? _measuredBase;

    private FrameAnalysis(PixelRect interior, Density[,] grid, Density high, FilmBase? measuredBase,
        FilmBase filmBase, SpanDeviation? span)
    {
        Interior = interior;
        Grid = grid;
        _high = high;
        _measuredBase = measuredBase;
        FilmBase = filmBase;
        Bounds = BoundsFor(filmBase, high, span);
        var (contrast, exposure) = AutoFor(FrameAdjustments.Neutral);
        Measured = FrameAdjustments.Neutral with { Contrast = contrast, Exposure = exposure };
    }

    /// <summary>The usable interior, in scan pixels, as <see cref="RebateAnalyzer"/> found it.</summary>
    public PixelRect Interior { get; }

    /// <summary>Block densities over the interior, [row, column], each a box mean in linear light.</summary>
    public Density[,] Grid { get; }

    /// <summary>The base: this frame's measured rebate, else the roll's pooled one, else inferred from
    /// <see cref="Grid"/>.</summary>
    public FilmBase FilmBase { get; }

    /// <summary>
    /// Per channel, the floor is the film base (unexposed film prints black) and the ceiling the
    /// densest block, or, under a roll's pooled span, the base plus this frame's mean span shared
    /// out in the roll's proportions.
    /// </summary>
    public DensityBounds Bounds { get; }

    /// <summary>The knobs as the frame opens: auto contrast and exposure, everything else at zero.</summary>
    public FrameAdjustments Measured { get; }

    /// <summary>Analyses a corrected scan; a pooled base stands in only where no rebate was measured.</summary>
    public static FrameAnalysis Analyze(IImageBuffer buffer, FilmBase? pooledFilmBase = null,
        SpanDeviation? pooledSpan = null)
    {
        var detection = RebateAnalyzer.Detect(buffer);
        var interior = detection.Interior;
        var (width, height) = DensityReduction.SizeFor(interior, GridLongEdge) ?? (interior.Width, interior.Height);
        var reduced = DensityReduction.Reduce(buffer, interior, width, height);
        var grid = new Density[height, width];
        double r = double.MinValue, g = double.MinValue, b = double.MinValue;
        for (int y = 0, i = 0; y < height; y++)
            for (var x = 0; x < width; x++, i += 3)
            {
                grid[y, x] = new Density(reduced[i], reduced[i + 1], reduced[i + 2]);
                (r, g, b) = (Math.Max(r, reduced[i]), Math.Max(g, reduced[i + 1]), Math.Max(b, reduced[i + 2]));
            }
        var filmBase = detection.FilmBase ?? pooledFilmBase ?? NormalizationAnalyzer.InferFilmBase(grid);
        return new FrameAnalysis(interior, grid, new Density(r, g, b), detection.FilmBase, filmBase, pooledSpan);
    }

    /// <summary>This frame under the roll's pooled base (unless it measured its own) and span.</summary>
    public FrameAnalysis WithRollPooling(FilmBase filmBase, SpanDeviation span) =>
        new(Interior, Grid, _high, _measuredBase, _measuredBase ?? filmBase, span);

    /// <summary>
    /// Each channel's span (densest block less the base) over the three channels' mean span: 1, 1, 1
    /// for a frame whose channels span alike.
    /// </summary>
    public SpanDeviation SpanAgainst(FilmBase filmBase)
    {
        var (r, g, b) = Spans(filmBase, _high);
        var mean = (r + g + b) / 3;
        return mean > 0 ? new SpanDeviation(r / mean, g / mean, b / mean) : new SpanDeviation(1, 1, 1);
    }

    /// <summary>
    /// The contrast and exposure knob values that give the auto grade and anchor, measured under the
    /// bounds the other knobs set.
    /// </summary>
    public (double Contrast, double Exposure) AutoFor(FrameAdjustments adjustments)
    {
        var auto = Resolve(Adjusted(adjustments), null, null);
        return ((NominalGradeR - auto.GradeR) / ContrastReach, (NeutralAnchor - auto.Anchor) / ExposureReach);
    }

    /// <summary>
    /// The knobs as render parameters: base offset and the point trims lower the bounds (right is
    /// more of that channel, brighter blacks, brighter whites), exposure lowers the anchor, contrast
    /// lowers the grade, shadows and highlights (±100) are the split grade (±1).
    /// </summary>
    public RenderParameters Resolve(FrameAdjustments adjustments) =>
        Resolve(Adjusted(adjustments),
            NeutralAnchor - (ExposureReach * adjustments.Exposure),
            NominalGradeR - (ContrastReach * adjustments.Contrast),
            new SplitGrade(adjustments.Shadows / 100, adjustments.Highlights / 100));

    /// <summary>
    /// Parameters against any bounds: a manual anchor or grade wins, else the auto one metered under
    /// those bounds. The anchor is held to 0..1 and the grade to 50..180.
    /// </summary>
    public RenderParameters Resolve(DensityBounds bounds, double? manualAnchor, double? manualGradeR,
        SplitGrade splitGrade = default)
    {
        var anchor = manualAnchor ?? AutoExposure.ComputeAnchor(NormalizationAnalyzer.MeasureMedianLuma(Grid, bounds));
        var gradeR = manualGradeR ?? AutoExposure.ComputeGradeR(NormalizationAnalyzer.MeasureTexturalRange(Grid, bounds));
        return new RenderParameters(bounds, Math.Clamp(anchor, 0.0, 1.0), Math.Clamp(gradeR, 50.0, 180.0), splitGrade);
    }

    private DensityBounds Adjusted(FrameAdjustments adjustments)
    {
        var (floor, ceiling) = Bounds;
        var offset = adjustments.BaseOffset;
        double black = adjustments.BlackPoint, white = adjustments.WhitePoint;
        return new DensityBounds(
            new Density(floor.R - offset.R - black, floor.G - offset.G - black, floor.B - offset.B - black),
            new Density(ceiling.R - offset.R - white, ceiling.G - offset.G - white, ceiling.B - offset.B - white));
    }

    private static DensityBounds BoundsFor(FilmBase filmBase, Density high, SpanDeviation? span)
    {
        var floor = filmBase.Density;
        var ceiling = high;
        if (span is { } pooled)
        {
            var (r, g, b) = Spans(filmBase, high);
            var mean = (r + g + b) / 3;
            ceiling = new Density(floor.R + (mean * pooled.R), floor.G + (mean * pooled.G), floor.B + (mean * pooled.B));
        }
        return new DensityBounds(floor, new Density(Math.Max(ceiling.R, floor.R + MinSpan),
            Math.Max(ceiling.G, floor.G + MinSpan), Math.Max(ceiling.B, floor.B + MinSpan)));
    }

    private static (double R, double G, double B) Spans(FilmBase filmBase, Density high) =>
        (high.R - filmBase.Density.R, high.G - filmBase.Density.G, high.B - filmBase.Density.B);
}
