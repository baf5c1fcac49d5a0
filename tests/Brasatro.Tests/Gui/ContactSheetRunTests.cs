/*
 * Runs ContactSheetRun on a three-frame synthetic roll, first into a separate folder, where it
 * writes one 2400×3000 JPEG page named after the roll, then into the roll's own folder, where the
 * run must end in one failure, save nothing and leave no JPEG among the roll's files.
 */
using Brasatro.Gui;
using Brasatro.Tests.Imaging;
using ImageMagick;

namespace Brasatro.Tests.Gui;

public sealed class ContactSheetRunTests
{
    [Fact]
    public async Task The_roll_makes_a_sheet_page_and_its_own_folder_is_refused()
    {
        using var scratch = new ScratchFolder();
        using var roll = await ExportTests.OpenRollAsync(scratch.Path, 3);
        var sheets = Path.Combine(scratch.Path, "sheets");

        var result = await ContactSheetRun.RunAsync(roll, new Destination.Folder(sheets));

        Assert.Empty(result.Failures);
        Assert.Equal(Path.Combine(sheets, roll.Name + "_contact_sheet_1.jpg"), Assert.Single(result.Saved));
        using (var page = new MagickImage(result.Saved[0]))
            Assert.Equal((2400, 3000), ((int)page.Width, (int)page.Height));

        var refused = await ContactSheetRun.RunAsync(roll, new Destination.Folder(roll.Folder));
        Assert.Empty(refused.Saved);
        Assert.Single(refused.Failures);
        Assert.DoesNotContain(Directory.GetFiles(roll.Folder), file => file.EndsWith(".jpg"));
    }
}
