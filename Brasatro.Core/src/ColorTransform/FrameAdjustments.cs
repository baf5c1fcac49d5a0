namespace Brasatro.Core.ColorTransform;

/// <summary>
/// The seven knobs a frame is printed with. <see cref="BaseOffset"/> (per channel), <see cref="BlackPoint"/>
/// and <see cref="WhitePoint"/> are densities (±0.3) that move the bounds; <see cref="Exposure"/> (±1.0)
/// moves the anchor, <see cref="Contrast"/> (±100) the grade, and <see cref="Shadows"/> and
/// <see cref="Highlights"/> (±100) the split grade. <see cref="FrameAnalysis.Resolve(FrameAdjustments)"/>
/// turns them into render parameters.
/// </summary>
public sealed record FrameAdjustments(Density BaseOffset, double BlackPoint, double WhitePoint,
    double Contrast, double Exposure, double Shadows, double Highlights)
{
    /// <summary>Every knob at zero.</summary>
    public static FrameAdjustments Neutral { get; } = new(default(Density), 0, 0, 0, 0, 0, 0);
}
