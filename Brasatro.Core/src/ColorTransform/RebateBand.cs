namespace Brasatro.Core.ColorTransform;

/// <summary>
/// One flat run along a rebate edge, with its flatness and density.
/// </summary>
public readonly record struct RebateBand(
    RebateEdge Edge, int Start, int End, double Flatness, Density Density);
