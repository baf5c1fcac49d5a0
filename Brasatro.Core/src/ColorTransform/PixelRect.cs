namespace Brasatro.Core.ColorTransform;

/// <summary>
/// A rectangle of whole pixels in frame coordinates: its top-left corner and its size.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    /// <summary>One past the last column.</summary>
    public int Right => X + Width;

    /// <summary>One past the last row.</summary>
    public int Bottom => Y + Height;

    /// <summary>The whole of a <paramref name="width"/> by <paramref name="height"/> frame.</summary>
    public static PixelRect WholeFrame(int width, int height) => new(0, 0, width, height);
}
