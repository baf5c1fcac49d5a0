/*
 * Drives ExportRun over a synthetic roll with the CPU renderer. The tests export picked frames to
 * TIFF, save the shown frame as JPEG, cancel an export partway through, and export a roll with a
 * frame corrupted after opening. Output files are named frame_NN_positive after their 1-based
 * frame number. OpenRollAsync is also used by ContactSheetRunTests.
 */
using Brasatro.Gui;
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;
using Brasatro.Imaging.Saving;
using Brasatro.Tests.Imaging;
using Brasatro.Tests.Licensing;
using ImageMagick;

namespace Brasatro.Tests.Gui;

public sealed class ExportTests
{
    [Fact]
    public async Task Export_writes_the_picked_frames_and_save_the_one_shown()
    {
        using var scratch = new ScratchFolder();
        using var roll = await OpenRollAsync(scratch.Path, 3);
        var tiff = ExportSettings.FormatFor(ExportFormat.Tiff, TestLicenses.Permit());
        var output = new Destination.Folder(Path.Combine(scratch.Path, "out"));
        roll.SetVerdict(0, Verdict.Picked);
        roll.SetVerdict(2, Verdict.Picked);
        // The output folder does not exist yet, so nothing would be overwritten.
        Assert.Equal(0, ExportRun.CountCollisions(roll, roll.PickedFrames, tiff, output));

        var exported = await ExportRun.RunAsync(roll, roll.PickedFrames, new CpuGradeRenderer(), tiff, EncodeOptions.Default, output);

        // Indices 0 and 2 become frame_01 and frame_03: the index plus one, two digits.
        Assert.Equal(["frame_01_positive.tif", "frame_03_positive.tif"], exported.Saved.Select(Path.GetFileName));
        Assert.Empty(exported.Failures);
        // The full-size decode gives the dimensions the written TIFF must have; default options
        // write it at 16 bits.
        var frame = await roll.LoadFullAsync(2, false);
        using (var image = new MagickImage(exported.Saved[1]))
            Assert.Equal((frame.Width, frame.Height, 16), ((int)image.Width, (int)image.Height, (int)image.Depth));
        // A second export over the same folder would replace both.
        Assert.Equal(2, ExportRun.CountCollisions(roll, [0, 1, 2], tiff, output));

        // Save: the frame shown, alone, as JPEG.
        var saved = await ExportRun.RunAsync(roll, [roll.Index], new CpuGradeRenderer(),
            ExportSettings.FormatFor(ExportFormat.Jpeg, TestLicenses.Permit()), EncodeOptions.Default, output, true);
        // The shown frame is index 0, so the single JPEG is frame_01.
        Assert.Equal("frame_01_positive.jpg", Path.GetFileName(Assert.Single(saved.Saved)));
    }

    [Fact]
    public async Task A_cancelled_export_stops_after_the_frame_in_hand()
    {
        using var scratch = new ScratchFolder();
        using var roll = await OpenRollAsync(scratch.Path, 3);
        using var cancel = new CancellationTokenSource();
        // The user's second press lands while the second frame is announced.
        var progress = new SyncProgress<ExportProgress>(report => { if (report.Completed == 1) cancel.Cancel(); });

        var result = await ExportRun.RunAsync(roll, [0, 1, 2], new CpuGradeRenderer(),
            ExportSettings.FormatFor(ExportFormat.Jpeg, TestLicenses.Permit()), EncodeOptions.Default,
            new Destination.Folder(Path.Combine(scratch.Path, "out")), false, progress, cancel.Token);

        Assert.True(result.Cancelled);
        // The report with Completed == 1 arrives after the first frame is written, so frames two
        // and three are never written.
        Assert.Equal(["frame_01_positive.jpg"], result.Saved.Select(Path.GetFileName));
        // Only the one file is in the folder, so the cancelled export leaves no partial file
        // behind.
        Assert.Single(Directory.GetFiles(Path.Combine(scratch.Path, "out")));
    }

    [Fact]
    public async Task A_frame_that_fails_is_listed_and_the_rest_are_written()
    {
        using var scratch = new ScratchFolder();
        using var roll = await OpenRollAsync(scratch.Path, 3);
        // The file goes bad after the roll was opened, so its full-size decode fails.
        File.WriteAllText(roll.Frames[1].Path, "not a picture any more");

        var result = await ExportRun.RunAsync(roll, [0, 1, 2], new CpuGradeRenderer(),
            ExportSettings.FormatFor(ExportFormat.Tiff, TestLicenses.Permit()), EncodeOptions.Default,
            new Destination.Folder(Path.Combine(scratch.Path, "out")));

        Assert.False(result.Cancelled);
        // A frame that fails is skipped and the frames after it are still written.
        Assert.Equal(["frame_01_positive.tif", "frame_03_positive.tif"], result.Saved.Select(Path.GetFileName));
        // The failure line starts with the source file's name and a colon; index 1 is
        // frame_02.tif.
        Assert.StartsWith("frame_02.tif: ", Assert.Single(result.Failures));
    }

    /// <summary>A roll of <paramref name="frames"/> synthetic negatives in scratch/roll, its cache in scratch/cache.</summary>
    internal static async Task<RollSession> OpenRollAsync(string scratch, int frames)
    {
        var folder = Path.Combine(scratch, "roll");
        // The negatives are written to disk before the roll is opened, so OpenAsync finds all of
        // them.
        SyntheticNegatives.WriteRoll(folder, frames);
        return await RollSession.OpenAsync(RollLocation.OfPath(folder), cache: new DensityCache(Path.Combine(scratch, "cache")));
    }
}
