/*
 * Tests FrameAnalysis on the synthetic negatives from SyntheticNegatives. The tests check that
 * Analyze finds the picture inside the holder and rebate and measures the film base, and that
 * Resolve turns each adjustment knob into moves of anchor, grade, split grade and bounds. They
 * also check that AutoFor re-derives exposure and contrast after a trim, and that roll pooling
 * replaces only an inferred base. The Print helper evaluates the resolved print curve at a tone,
 * so the assertions compare printed values rather than internal state.
 */
using Brasatro.Core.ColorTransform;
using static Brasatro.Tests.Imaging.SyntheticNegatives;

namespace Brasatro.Tests.Core;

public class FrameAnalysisTests
{
    [Fact]
    public void Analysing_a_framed_negative_finds_the_interior_and_measures_the_base()
    {
        var analysis = FrameAnalysis.Analyze(Negative(lit: false));

        var interior = analysis.Interior;
        // Holder and rebate take 14 pixels on every side; the interior lies inside the picture.
        Assert.InRange(interior.X, 14, 33);
        // Each range is 20 values wide, so the detected edge may lie up to 19 pixels inside the
        // rebate on either side without failing.
        Assert.InRange(interior.Y, 14, 33);
        Assert.InRange(interior.Right, 207, 226);
        Assert.InRange(interior.Bottom, 127, 146);
        // A frame with its rebate in view gets a Measured base; the cropped frame in the pooling
        // test, which has none, comes out Inferred.
        Assert.Equal(FilmBaseProvenance.Measured, analysis.FilmBase.Provenance);
        Assert.Equal(Base[0], analysis.FilmBase.Density.R, 0.02);
        Assert.Equal(Base[2], analysis.FilmBase.Density.B, 0.02);
        // The floor is the base and the ceiling the densest picture, per channel: the mask is gone.
        Assert.Equal(analysis.FilmBase.Density, analysis.Bounds.Floor);
        // The densest green of the synthetic picture is 1.45 above the base; the wider 0.1
        // tolerance allows for how the ceiling is estimated.
        Assert.Equal(Base[1] + 1.45, analysis.Bounds.Ceiling.G, 0.1);
    }

    [Fact]
    public void Auto_retaken_under_a_trim_prints_the_auto_anchor_and_grade_of_the_trimmed_bounds()
    {
        var analysis = FrameAnalysis.Analyze(Negative(lit: false));
        // Only the white point moves, by 0.3, so any change in the auto values comes from the
        // trimmed bounds alone.
        var trimmed = FrameAdjustments.Neutral with { WhitePoint = 0.3 };

        var (contrast, exposure) = analysis.AutoFor(trimmed);
        var dialled = analysis.Resolve(trimmed with { Contrast = contrast, Exposure = exposure });
        var auto = analysis.Resolve(dialled.Bounds, null, null);

        // Guards the test against passing trivially: the trim must really move the auto exposure
        // away from the measured one, to three decimals.
        Assert.NotEqual(analysis.Measured.Exposure, exposure, 3);
        // The three-argument Resolve with null knobs is the reference this test treats as auto for
        // the given bounds.
        Assert.Equal(auto.Anchor, dialled.Anchor, 9);
        Assert.Equal(auto.GradeR, dialled.GradeR, 9);
    }

    [Fact]
    public void Resolve_moves_anchor_grade_and_bounds_the_way_the_knobs_say()
    {
        var analysis = FrameAnalysis.Analyze(Negative(lit: false));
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
        // A tone halfway between the anchor and 0.5, so the brightness check sits away from both
        // ends of the curve.
        var mid = (measured.Anchor + 0.5) / 2;
        Assert.True(Print(brighter, mid) > Print(measured, mid));
        // A higher contrast knob lowers GradeR, yet the print range between tones 0.2 and 1
        // widens, so a lower GradeR means a steeper curve.
        Assert.True(harder.GradeR < measured.GradeR);
        Assert.True(Print(harder, 1) - Print(harder, 0.2) > Print(measured, 1) - Print(measured, 0.2));
        // Every bound drops by the base offset, the floor also by the black point, and the ceiling
        // by the white point. For example, R floor is −0.1 − 0.2 = −0.3, G floor is −0.2, and R
        // ceiling is −0.1 + 0.2 = +0.1.
        Assert.Equal(measured.Bounds.Floor.R - 0.3, trimmed.Bounds.Floor.R, 9);
        Assert.Equal(measured.Bounds.Floor.G - 0.2, trimmed.Bounds.Floor.G, 9);
        Assert.Equal(measured.Bounds.Ceiling.R + 0.1, trimmed.Bounds.Ceiling.R, 9);
        // Shadows 40 and Highlights −60 arrive as 0.4 and −0.6, the knobs divided by 100.
        Assert.Equal(new SplitGrade(0.4, -0.6), trimmed.SplitGrade);
        // Black (tone 0) and mid grey (the anchor) stay where they are under a shadow grade.
        Assert.Equal(Print(measured, 0), Print(trimmed with { Bounds = measured.Bounds }, 0), 9);
        // The bounds are put back to the measured ones so only the split grade differs; at half
        // the anchor, deep in the shadows, a positive shadow grade lifts the print.
        Assert.True(Print(trimmed with { Bounds = measured.Bounds }, measured.Anchor / 2) > Print(measured, measured.Anchor / 2));
    }

    [Fact]
    public void Pooling_keeps_a_measured_base_and_gives_an_unmeasured_frame_the_rolls()
    {
        var framed = FrameAnalysis.Analyze(Negative(lit: false));
        // The crop starts at Margin + Band, cutting away holder and rebate so no unexposed base is
        // left to measure.
        var bare = FrameAnalysis.Analyze(Negative(lit: false).Crop(new PixelRect(Margin + Band, Margin + Band, 120, 80)));
        var (pooledBase, span) = RollAnalyzer.Pool([framed, bare]);

        Assert.Equal(FilmBaseProvenance.Inferred, bare.FilmBase.Provenance);
        // A measured frame keeps its own base whatever the roll pools.
        Assert.Equal(framed.FilmBase, framed.WithRollPooling(pooledBase, span).FilmBase);
        var pooled = bare.WithRollPooling(pooledBase, span);
        Assert.Equal(pooledBase, pooled.FilmBase);
        // As in the first test, the floor follows the base, here the pooled one.
        Assert.Equal(pooledBase.Density, pooled.Bounds.Floor);
    }

    /// <summary>
    /// GradeR is turned into a slope first; the anchor and split grade then shape the curve around
    /// it.
    /// </summary>
    private static double Print(RenderParameters parameters, double tone) =>
        PrintCurve.Apply(tone, PrintCurve.GradeToSlope(parameters.GradeR), parameters.Anchor, parameters.SplitGrade);
}
