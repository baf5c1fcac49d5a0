namespace Brasatro.Core.ColorTransform;

/// <summary>
/// The per-channel extrema of a frame's usable interior (negative side), reported by
/// <see cref="FrameAnalysis"/>: <see cref="Floor"/> holds each channel's minimum and
/// <see cref="Ceiling"/> each channel's maximum. These are not the extrema of the single
/// luminance channel.
/// </summary>
public readonly record struct DensityBounds(Density Floor, Density Ceiling);
