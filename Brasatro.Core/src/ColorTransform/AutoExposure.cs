namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Chooses the frame's exposure from the frame itself: the midtone anchor from its median tone, and the
/// grade from the spread of its textural zone.
/// </summary>
public static class AutoExposure
{
    /// <summary>
    /// The midtone the frame grades against when its own median sits exactly there — the point the
    /// density curve is anchored at.
    /// </summary>
    private const double AssumedAnchor = 0.68;

    /// <summary>Fraction of the measured tone deviation applied to the anchor.</summary>
    private const double AnchorMeterStrength = 0.2;

    /// <summary>How far the metered anchor may move from <see cref="AssumedAnchor"/> either way.</summary>
    private const double AnchorMeterBand = 0.12;

    /// <summary>The grade a frame receives when its textural range already meets the target.</summary>
    private const double NominalGradeR = 115d;

    /// <summary>
    /// The anchor moved <see cref="AnchorMeterStrength"/> of the way from <see cref="AssumedAnchor"/>
    /// toward the frame's median tone, held within [<see cref="MeteredAnchorMin"/>,
    /// <see cref="MeteredAnchorMax"/>].
    /// </summary>
    public static double ComputeAnchor(double medianTone) =>
        Math.Clamp(AssumedAnchor + AnchorMeterStrength * (medianTone - AssumedAnchor),
            MeteredAnchorMin, MeteredAnchorMax);

    /// <summary>The lower edge of <see cref="ComputeAnchor"/>'s metered range.</summary>
    public const double MeteredAnchorMin = 0.56;

    /// <summary>The upper edge of <see cref="ComputeAnchor"/>'s metered range.</summary>
    public const double MeteredAnchorMax = 0.8;

    /// <summary>The textural range the exposure is fitted to.</summary>
    private const double TargetTexturalRatio = 0.7;

    /// <summary>
    /// How far the exposure is shifted toward the fit: 0 keeps <see cref="NominalGradeR"/>, 1 is
    /// the fit itself. The clamp to [50, 180] bounds the exposure it can reach either way.
    /// </summary>
    private const double AdaptationStrength = 0.5;

    /// <summary>
    /// The exposure with which a textural range <paramref name="texturalRange"/> (the
    /// <see cref="NormalizationAnalyzer.MeasureTexturalRange"/>, the textural-zone log-luma spread) maps to
    /// <see cref="TargetTexturalRatio"/>, eased toward <see cref="NominalGradeR"/> by
    /// <see cref="AdaptationStrength"/>.
    /// </summary>
    public static double ComputeGradeR(double texturalRange)
    {
        // The floor keeps a zero or negative range from dividing by zero.
        var safeRange = Math.Max(texturalRange, 1e-6);
        var rawGain = TargetTexturalRatio / safeRange;
        // This works out to NominalGradeR × range / TargetTexturalRatio. A range of 0.7 gives 115,
        // a range of 0.35 gives a fit of 57.5 that eases to 86.25, and a range of 1.4 gives a fit
        // of 230 that eases to 172.5. The upper bound of 180 is hit once the range passes about
        // 1.49.
        var fittedR = NominalGradeR / rawGain;
        // Pulled toward the fit, then held to the same [50, 180] bound — so the raw fit's own reach is not
        // disturbed, the easing is applied after it.
        return Math.Clamp(NominalGradeR + AdaptationStrength * (fittedR - NominalGradeR), 50d, 180d);
    }
}
