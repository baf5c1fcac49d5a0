namespace Brasatro.Core.ColorTransform;

/// <summary>
/// The density view a frame supplies to the roll analyzer: density buffer and
/// dimensions, plus the frame's analysis and geometry.
/// </summary>
public interface IDensitySource
{
    /// <summary>
    /// Density values as a flat array for a frame of Width by Height.
    /// </summary>
    float[] DensityBuffer { get; }
    int Width { get; }
    int Height { get; }
    FrameAnalysis Analysis { get; }
    FrameGeometry Geometry { get; }
}
