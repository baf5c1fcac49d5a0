namespace Brasatro.Core.ColorTransform;

/// <summary>Shadow and highlight grade values.</summary>
public readonly record struct SplitGrade(double Shadow, double Highlight)
{
    /// <summary>The default grade.</summary>
    public static readonly SplitGrade Identity;
}

/// <summary>
/// The parameters used to render a frame: density bounds, anchor, grade and an
/// optional split grade.
/// </summary>
public readonly record struct RenderParameters(DensityBounds Bounds, double Anchor, double GradeR, SplitGrade SplitGrade = default);
