using Brasatro.Core.ColorTransform;

namespace Brasatro.Tests.Core;

public class FrameAnalysisTests
{
    [Fact]
    public void Analysing_a_framed_negative_finds_the_interior_and_measures_the_base()
    {
        var analysis = FrameAnalysis.Analyze(SyntheticNegative.Framed());

        var interior = analysis.Interior;
        // Holder and rebate take 21 pixels on every side; the interior lies inside the picture.
        Assert.InRange(interior.X, 21, 40);
        Assert.InRange(interior.Y, 21, 40);
        Assert.InRange(interior.Right, 260, 279);
        Assert.InRange(interior.Bottom, 160, 179);
        Assert.Equal(FilmBaseProvenance.Measured, analysis.FilmBase.Provenance);
        Assert.Equal(SyntheticNegative.Mask.R, analysis.FilmBase.Density.R, 0.02);
        Assert.Equal(SyntheticNegative.Mask.B, analysis.FilmBase.Density.B, 0.02);
        // The floor is the base and the ceiling the densest picture, per channel: the mask is gone.
        Assert.Equal(analysis.FilmBase.Density, analysis.Bounds.Floor);
        Assert.Equal(SyntheticNegative.Mask.G + 1.5, analysis.Bounds.Ceiling.G, 0.1);
    }

    [Theory]
    [InlineData(0.05, 0.3, 0.0)]
    [InlineData(1.2, 0.4, 0.0)]
    [InlineData(0.3, 1.2, 0.3)]
    [InlineData(0.3, 1.2, -0.3)]
    public void The_auto_anchor_stays_in_the_metered_range(double density, double range, double whitePoint)
    {
        var analysis = FrameAnalysis.Analyze(SyntheticNegative.Framed(density, range));

        var (_, exposure) = analysis.AutoFor(FrameAdjustments.Neutral with { WhitePoint = whitePoint });
        var anchor = analysis.Resolve(FrameAdjustments.Neutral with { WhitePoint = whitePoint, Exposure = exposure }).Anchor;

        Assert.InRange(anchor, AutoExposure.MeteredAnchorMin, AutoExposure.MeteredAnchorMax);
    }

    [Fact]
    public void Resolve_moves_anchor_grade_and_bounds_the_way_the_knobs_say()
    {
        var analysis = FrameAnalysis.Analyze(SyntheticNegative.Framed());
        var measured = analysis.Resolve(analysis.Measured);
        var auto = analysis.Resolve(analysis.Bounds, null, null);

        // The knobs as the frame opens print the auto anchor and grade against the frame's own bounds.
        Assert.Equal(auto.Anchor, measured.Anchor, 9);
        Assert.Equal(auto.GradeR, measured.GradeR, 9);
        Assert.Equal(analysis.Bounds, measured.Bounds);

        var brighter = analysis.Resolve(analysis.Measured with { Exposure = analysis.Measured.Exposure + 0.5 });
        var harder = analysis.Resolve(analysis.Measured with { Contrast = analysis.Measured.Contrast + 50 });
        var trimmed = analysis.Resolve(analysis.Measured with
        {
            BaseOffset = new Density(0.1, 0, 0), BlackPoint = 0.2, WhitePoint = -0.2, Shadows = 40, Highlights = -60,
        });
        var mid = (measured.Anchor + 0.5) / 2;
        Assert.True(Print(brighter, mid) > Print(measured, mid));
        Assert.True(harder.GradeR < measured.GradeR);
        Assert.True(Print(harder, 1) - Print(harder, 0.2) > Print(measured, 1) - Print(measured, 0.2));
        Assert.Equal(measured.Bounds.Floor.R - 0.3, trimmed.Bounds.Floor.R, 9);
        Assert.Equal(measured.Bounds.Floor.G - 0.2, trimmed.Bounds.Floor.G, 9);
        Assert.Equal(measured.Bounds.Ceiling.R + 0.1, trimmed.Bounds.Ceiling.R, 9);
        Assert.Equal(new SplitGrade(0.4, -0.6), trimmed.SplitGrade);
        // Black (tone 0) and mid grey (the anchor) stay where they are under a shadow grade.
        Assert.Equal(Print(measured, 0), Print(trimmed with { Bounds = measured.Bounds }, 0), 9);
        Assert.True(Print(trimmed with { Bounds = measured.Bounds }, measured.Anchor / 2) > Print(measured, measured.Anchor / 2));
    }

    [Fact]
    public void Pooling_keeps_a_measured_base_and_gives_an_unmeasured_frame_the_rolls()
    {
        var framed = FrameAnalysis.Analyze(SyntheticNegative.Framed());
        var bare = FrameAnalysis.Analyze(new SyntheticNegative(120, 80, 0, 0, (x, y) => 0.2 + (x % 7) / 6.0));
        var (pooledBase, span) = RollAnalyzer.Pool([framed, bare]);

        Assert.Equal(FilmBaseProvenance.Inferred, bare.FilmBase.Provenance);
        Assert.Equal(framed.FilmBase, framed.WithRollPooling(pooledBase, span).FilmBase);
        var pooled = bare.WithRollPooling(pooledBase, span);
        Assert.Equal(pooledBase, pooled.FilmBase);
        Assert.Equal(pooledBase.Density, pooled.Bounds.Floor);
    }

    private static double Print(RenderParameters parameters, double tone) =>
        PrintCurve.Apply(tone, PrintCurve.GradeToSlope(parameters.GradeR), parameters.Anchor, parameters.SplitGrade);
}
