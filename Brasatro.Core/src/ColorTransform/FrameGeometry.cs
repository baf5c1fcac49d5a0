namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Where a frame stands relative to the scan it came from: an optional left-right mirror of the
/// native scan, then a number of clockwise quarter turns. The default is <see cref="Native"/>.
/// </summary>
public readonly record struct FrameGeometry
{
    /// <summary>Clockwise quarter turns, 0 to 3.</summary>
    private readonly int _turns;

    /// <summary>Whether the native scan is mirrored left to right before the turns.</summary>
    private readonly bool _mirrored;

    private FrameGeometry(int turns, bool mirrored) => (_turns, _mirrored) = (turns & 3, mirrored);

    /// <summary>The frame as scanned.</summary>
    public static FrameGeometry Native => default;

    public FrameGeometry RotatedClockwise() => new(_turns + 1, _mirrored);

    public FrameGeometry RotatedCounterClockwise() => new(_turns + 3, _mirrored);

    /// <summary>
    /// Mirrored left to right as the frame is seen now. A mirror after k turns is the mirror before
    /// -k turns, so the turns reverse.
    /// </summary>
    public FrameGeometry Flipped() => new(4 - _turns, !_mirrored);

    /// <summary>The oriented size of <paramref name="crop"/>: its sides swap on a quarter turn.</summary>
    public (int Width, int Height) SizeOf(PixelRect crop) =>
        (_turns & 1) == 0 ? (crop.Width, crop.Height) : (crop.Height, crop.Width);

    /// <summary>
    /// The native frame coordinates of oriented pixel (<paramref name="x"/>, <paramref name="y"/>),
    /// which lie inside <paramref name="crop"/>.
    /// </summary>
    public (int X, int Y) NativePixel(int x, int y, PixelRect crop)
    {
        int w = crop.Width, h = crop.Height;
        // Undo the turns: each clockwise quarter turn sent native (u, v) to (h - 1 - v, u).
        var (u, v) = _turns switch
        {
            0 => (x, y),
            1 => (y, h - 1 - x),
            2 => (w - 1 - x, h - 1 - y),
            _ => (w - 1 - y, x),
        };
        return (crop.X + (_mirrored ? w - 1 - u : u), crop.Y + v);
    }

    /// <summary>Whether most of a roll's frames are turned upside down (exactly two quarter turns).</summary>
    public static bool RollHalfTurned(IEnumerable<FrameGeometry> geometries)
    {
        int turned = 0, count = 0;
        foreach (var geometry in geometries)
        {
            count++;
            if (geometry._turns == 2) turned++;
        }
        return turned * 2 > count;
    }

    /// <summary>
    /// This frame as a contact sheet shows it: its own mirror and its own quarter turn (portrait stays
    /// portrait), with the roll's shared half-turn in place of its own, so the cells all read the same
    /// way up.
    /// </summary>
    public FrameGeometry OnSheet(bool halfTurned) => new((_turns == 2 ? 0 : _turns) + (halfTurned ? 2 : 0), _mirrored);
}
