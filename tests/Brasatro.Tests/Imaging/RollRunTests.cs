/*
 * Drives two whole-roll jobs over a roll folder that holds three good frames and one unreadable
 * file. The batch conversion writes cropped TIFF positives into a positives folder beside the
 * frames. The contact sheet writes its page into that same folder. In both jobs the unreadable
 * file is reported as skipped rather than failing the run. BadRoll builds the shared folder, so
 * both tests see the same roll layout.
 */
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;
using Brasatro.Imaging.Saving;
using Brasatro.Tests.Licensing;
using ImageMagick;

namespace Brasatro.Tests.Imaging;

public class RollRunTests
{
    [Fact]
    public async Task A_roll_converts_to_cropped_positives_reporting_the_bad_file()
    {
        using var scratch = new ScratchFolder();
        var roll = BadRoll(scratch.Path);
        var events = new List<RollConversionEvent>();

        var result = await RollBatchConvert.RunAsync(roll, DecoderChoice.For(roll, null).Loader,
            PositiveFormat.Tiff(TestLicenses.Permit()), EncodeOptions.Default, report: events.Add);

        var positives = Path.Combine(scratch.Path, "positives");
        // Only the three good frames are saved, each named after its source with "_positive.tif",
        // in a positives folder inside the roll folder.
        Assert.Equal(new[] { "frame_01", "frame_02", "frame_03" }.Select(name => Path.Combine(positives, name + "_positive.tif")), result.Saved);
        // FrameFiles[2] is the unreadable file, because it sorts between frame_02 and frame_03.
        Assert.Equal([roll.FrameFiles[2]], result.Skipped);
        // Four events, as many as the roll's files, good and bad.
        Assert.Equal(4, events.Count);
        using var positive = new MagickImage(result.Saved[0]);
        // Cropped to the picture inside the rebate, at 3:2.
        Assert.True(positive.Width < SyntheticNegatives.Width - 2 * (SyntheticNegatives.Margin + SyntheticNegatives.Band));
        // Width × 2 equal to height × 3 means width to height is 3:2.
        Assert.Equal(positive.Width * 2, positive.Height * 3);
        // A positive: the thin (bright on the negative) left of the picture prints darker than its dense right.
        var row = positive.GetPixels().ToShortArray(0, (int)positive.Height / 2, positive.Width, 1, PixelMapping.RGB)!;
        // With RGB mapping, row[1] is the green of the row's first pixel and row[^2] the green of
        // its last. The picture grows denser to the right on the negative, so the positive must be
        // clearly brighter there.
        Assert.True(row[1] + 5000 < row[^2]);
    }

    [Fact]
    public async Task A_roll_makes_contact_sheet_pages_in_its_positives_folder()
    {
        using var scratch = new ScratchFolder();
        var roll = BadRoll(scratch.Path);

        var result = await RollContactSheet.RunAsync(roll, DecoderChoice.For(roll, null).Loader);

        var page = Assert.Single(result.Pages);
        Assert.Equal(Path.Combine(scratch.Path, "positives"), Path.GetDirectoryName(page));
        Assert.StartsWith(roll.Name, Path.GetFileName(page));
        Assert.Equal([roll.FrameFiles[2]], result.Skipped);
    }

    /// <summary>Three good frames and an unreadable third file, with the calibration pair.</summary>
    private static RollFolder BadRoll(string folder)
    {
        SyntheticNegatives.WriteRoll(folder, 3);
        File.WriteAllText(Path.Combine(folder, "frame_02b.tif"), "not a picture");
        return RollFolder.Scan(RollLocation.OfPath(folder));
    }
}
