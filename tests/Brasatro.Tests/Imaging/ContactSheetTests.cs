using Brasatro.Imaging;
using ImageMagick;

namespace Brasatro.Tests.Imaging;

public class ContactSheetTests
{
    [Fact]
    public async Task Cells_flow_onto_8x10_pages_in_roll_order_and_a_rerun_replaces_them()
    {
        using var scratch = new ScratchFolder();
        var red = new ushort[450 * 300 * 3];
        for (int i = 0; i < red.Length; i += 3) red[i] = ushort.MaxValue;
        // 46 cells: a page holds 45, so the last spills onto a second page; the second cell is skipped.
        var cells = Enumerable.Range(0, 46)
            .Select(i => i == 1 ? new ContactSheetCell.Skipped() : (ContactSheetCell)new ContactSheetCell.Picture(new PixelBuffer(450, 300, red)))
            .ToArray();

        var pages = await ContactSheet.WriteAsync("Roll 7", cells, scratch.Path);
        var again = await ContactSheet.WriteAsync("Roll 7", cells, scratch.Path);

        Assert.Equal(2, pages.Count);
        Assert.Equal(pages, again);
        Assert.Equal(2, Directory.GetFiles(scratch.Path).Length);
        Assert.All(pages, page => Assert.StartsWith("Roll 7", Path.GetFileName(page)));
        using var first = new MagickImage(pages[0]);
        Assert.Equal((MagickFormat.Jpeg, 2400u, 3000u), (first.Format, first.Width, first.Height));
        Assert.Equal(300, first.Density.X);
        var pixels = first.GetPixels();
        // Slot 0 holds a picture, slot 1 (the skipped frame) is blank paper, slot 2 a picture again.
        Assert.Equal(("red", "white", "red"), (Colour(pixels, 250), Colour(pixels, 725), Colour(pixels, 1200)));
    }

    /// <summary>The colour in the middle of the first row of cells at column x, to a JPEG's accuracy.</summary>
    private static string Colour(IPixelCollection<byte> pixels, int x) => pixels.GetPixel(x, 180).ToArray() switch
    {
        [> 240, < 15, < 15, ..] => "red",
        [> 240, > 240, > 240, ..] => "white",
        var other => string.Join(",", other),
    };
}
