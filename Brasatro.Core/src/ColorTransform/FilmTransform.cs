using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

public readonly record struct FilmTransformResult(double Anchor, double GradeR);

public readonly record struct FilmBaseCast(double R, double G, double B);

/// <summary>
/// Inline reference path for the traditional non-XYZ negative transform.
/// Each pixel is linearized, converted to density, normalized against the frame bounds and mapped through
/// the print curve per channel (identity split grade). Math is held in double precision; only the final
/// sRGB output is quantized to u16.
/// </summary>
public static class FilmTransform
{
    /// <summary>
    /// Runs the frame analysis before any pixel is rewritten, then delegates. The pooled film base
    /// and span go to the analysis unchanged.
    /// </summary>
    public static FilmTransformResult ProcessImage(IImageBuffer buffer,
        bool autoDensity = true,
        bool autoGrade = true,
        FilmBase? pooledFilmBase = null,
        SpanDeviation? pooledSpan = null,
        double? manualAnchor = null,
        double? manualGradeR = null)
    {
        var analysis = FrameAnalysis.Analyze(buffer, pooledFilmBase, pooledSpan);
        return ProcessImage(buffer, analysis, autoDensity, autoGrade, manualAnchor, manualGradeR);
    }

    /// <summary>
    /// Exposure anchor and texture endpoint come from <see cref="FrameAnalysis"/>.
    /// <paramref name="manualAnchor"/> and <paramref name="manualGradeR"/> override the automated values.
    /// </summary>
    public static FilmTransformResult ProcessImage(IImageBuffer buffer,
        FrameAnalysis analysis,
        bool autoDensity = true,
        bool autoGrade = true,
        double? manualAnchor = null,
        double? manualGradeR = null)
    {
        var densities = analysis.Grid;
        var bounds = analysis.Bounds;

        // A manual value always wins over the auto flags. With auto off and no manual value, the
        // anchor falls back to 0.5 and the grade to 115.
        var anchorRaw = manualAnchor
            ?? (autoDensity ? AutoExposure.ComputeAnchor(NormalizationAnalyzer.MeasureMedianLuma(densities, bounds)) : 0.5);
        var gradeRaw = manualGradeR
            ?? (autoGrade ? AutoExposure.ComputeGradeR(NormalizationAnalyzer.MeasureTexturalRange(densities, bounds)) : 115.0);

        // Clamping covers manual input too, so a manual grade of 200 runs as 180 and an anchor of
        // -0.1 runs as 0.
        var anchor = Math.Clamp(anchorRaw, 0.0, 1.0);
        var gradeR = Math.Clamp(gradeRaw, 50.0, 180.0);
        var slope = PrintCurve.GradeToSlope(gradeR);

        // Rows run in parallel and rewrite the buffer in place. Bounds and measurements come from
        // the analysis taken beforehand, so no row reads another row's output.
        Parallel.For(0, buffer.Height, y =>
        {
            for (var x = 0; x < buffer.Width; x++)
            {
                var (r, g, b) = buffer.GetPixel(x, y);
                var lin = LinearRgb.FromSrgb16(r, g, b);
                var dens = Density.FromLinear(lin);
                var norm = NormalizedTone.FromDensity(dens, bounds);
                var identity = SplitGrade.Identity;
                var outR = PrintCurve.Apply(norm.R, slope, anchor, identity);
                var outG = PrintCurve.Apply(norm.G, slope, anchor, identity);
                var outB = PrintCurve.Apply(norm.B, slope, anchor, identity);
                var outLin = new LinearRgb(outR, outG, outB);
                var (outR16, outG16, outB16) = outLin.ToSrgb16();
                buffer.SetPixel(x, y, outR16, outG16, outB16);
            }
        });

        // Reports the clamped values actually applied.
        return new FilmTransformResult(anchor, gradeR);
    }
}
