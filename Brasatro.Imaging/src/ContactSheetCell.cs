namespace Brasatro.Imaging;

/// <summary>
/// One place on a contact sheet, in roll order: a frame's picture, or a frame that could not be
/// loaded, which keeps its place empty so the frames after it stay where they belong.
/// </summary>
public abstract record ContactSheetCell
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Skipped and Picture
    /// are the only cells.
    /// </summary>
    private ContactSheetCell()
    {
    }

    /// <summary>A frame that could not be loaded: its cell is left blank.</summary>
    public sealed record Skipped : ContactSheetCell;

    /// <summary>A frame's positive, already graded; one larger than a cell is fitted to it.</summary>
    public sealed record Picture(PixelBuffer Buffer) : ContactSheetCell;
}
