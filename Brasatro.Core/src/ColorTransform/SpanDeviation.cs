namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Per-channel span deviation, measured per frame and pooled across the roll.
/// </summary>
public readonly record struct SpanDeviation(double R, double G, double B);
