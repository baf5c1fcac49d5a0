namespace Brasatro.Core.ColorTransform;

/// <summary>
/// The print: a frame's tone (0 at its floor, 1 at its ceiling) to linear light. Straight in log
/// output, mid grey at the anchor, its gradient set by the paper grade, with a soft shoulder into
/// white; a split grade bends the shadows and the highlights on either side of the anchor.
/// </summary>
public static class PrintCurve
{
    /// <summary>The grade whose slope is 1: one tone unit across the print's full log range.</summary>
    private const double NominalGradeR = 115d;

    /// <summary>Linear light the anchor tone prints at: mid grey.</summary>
    private const double MidGrey = 0.18;

    /// <summary>Output log10 range per unit of tone at slope 1 (about 7 stops over the frame).</summary>
    private const double LogGain = 2.2;

    /// <summary>Log10 lift at the middle of the shadows for a shadow grade of 1.</summary>
    private const double ShadowLift = 0.4;

    /// <summary>Extra log10 gradient above the anchor for a highlight grade of 1.</summary>
    private const double HighlightGain = 1.0;

    /// <summary>
    /// The print slope of paper range <paramref name="gradeR"/> (ISO R, 50 hard to 180 soft): 1 at the
    /// nominal 115, steeper as R falls. A textural range r printed at the grade
    /// <see cref="AutoExposure.ComputeGradeR"/> fits spans r × slope of the print.
    /// </summary>
    public static double GradeToSlope(double gradeR) => NominalGradeR / gradeR;

    /// <summary>
    /// Linear light 0..1 for <paramref name="tone"/>. The anchor prints mid grey; with
    /// <see cref="SplitGrade.Identity"/> the curve is the plain one. A positive shadow grade lifts
    /// the tones between black (tone 0) and the anchor, leaving both where they are; a positive
    /// highlight grade steepens the curve above the anchor, a negative one burns it in.
    /// </summary>
    public static double Apply(double tone, double slope, double anchor, SplitGrade split)
    {
        var log = LogGain * slope * (tone - anchor);
        if (tone < anchor)
        {
            // A bump that is 0 at tone 0 and at the anchor, 1 halfway between.
            var u = Math.Clamp(tone / anchor, 0.0, 1.0);
            log += split.Shadow * ShadowLift * 4 * u * (1 - u);
        }
        else
        {
            log += split.Highlight * HighlightGain * (tone - anchor);
        }
        var linear = MidGrey * Math.Pow(10, log);
        // The shoulder: linear / (1 + linear^4)^(1/4) approaches 1 and leaves mid grey all but untouched.
        return Math.Clamp(linear / Math.Pow(1 + Math.Pow(linear, 4), 0.25), 0.0, 1.0);
    }
}
