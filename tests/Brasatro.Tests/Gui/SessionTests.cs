/*
 * Exercises RollSession and LoneFileSession on synthetic negatives written to a scratch folder,
 * each test with its own DensityCache directory. The tests cover opening a roll: an unreadable
 * file is skipped, missing calibration raises a warning, and a roll with nothing loadable fails.
 * They also cover stepping and jumping between frames and where a load comes from (decoded or
 * resident). Orientation kept on each frame and pick and reject verdicts are checked too. The
 * OpenAsync helper fixes the location and cache, and lets a test lower the resident buffer limit.
 */
using Brasatro.Core.ColorTransform;
using Brasatro.Gui;
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;
using Brasatro.Tests.Imaging;

namespace Brasatro.Tests.Gui;

public class SessionTests
{
    static Task<RollSession> OpenAsync(string folder, string cache, int residentBufferLimit = RollSession.DefaultResidentBufferLimit) =>
        RollSession.OpenAsync(RollLocation.OfPath(folder), cache: new DensityCache(cache),
            residentBufferLimit: residentBufferLimit);

    [Fact]
    public async Task A_roll_opens_steps_jumps_turns_and_keeps_verdicts()
    {
        using var scratch = new ScratchFolder();
        var roll = Path.Combine(scratch.Path, "roll");
        SyntheticNegatives.WriteRoll(roll, 3, calibration: false);
        // This file has a .tif name but text content, so it sorts among the frames. It should be
        // skipped with a warning rather than fail the open.
        File.WriteAllText(Path.Combine(roll, "frame_01b.tif"), "not a picture");
        var progress = new List<RollProgress>();

        using var session = await RollSession.OpenAsync(RollLocation.OfPath(roll), null,
            new SyncProgress<RollProgress>(progress.Add), cache: new DensityCache(Path.Combine(scratch.Path, "cache")));

        Assert.Equal(["frame_01.tif", "frame_02.tif", "frame_03.tif"], session.Frames.Select(frame => frame.FileName));
        // The progress total counts all four candidate files, the unreadable one included, though
        // only three become frames.
        Assert.Equal(4, progress.Last().Total);
        // The roll was written with calibration: false, which is what produces the Uncorrected
        // warning.
        Assert.Contains(session.Warnings, warning => warning is RollWarning.Uncorrected);
        Assert.Contains(session.Warnings, warning => warning is RollWarning.SkippedOnOpen { Frame.File: var file } && file.EndsWith("frame_01b.tif"));
        Assert.Equal(roll, ((ISession)session).RollFolder);
        Assert.NotNull(session.DecoderDescription);

        var first = await session.LoadCurrentAsync();
        Assert.Equal(0, session.Index);
        // The first load cannot be resident, since nothing has been loaded yet.
        Assert.NotEqual(RollFrameSource.Resident, first.Source);
        await session.StepForwardAsync();
        Assert.Equal(1, session.Index);
        await session.JumpToAsync(2);
        Assert.False(session.CanStepForward);
        // At the last index a step forward throws rather than wrapping round or staying put.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.StepForwardAsync());
        await session.StepBackAsync();
        Assert.Equal(1, session.Index);
        // After background work settles, frame 1, which was loaded before, is expected to come
        // from memory.
        await session.WhenIdleAsync();
        Assert.Equal(RollFrameSource.Resident, (await session.LoadCurrentAsync()).Source);

        // A quarter turn swaps the sides, is kept on the frame, and comes back on the next load.
        var native = (await session.LoadCurrentAsync()).Frame;
        // A quarter turn swaps the sides: a 300 by 200 frame comes back 200 by 300.
        var turned = await session.OrientAsync(FrameGeometry.Native.RotatedClockwise());
        Assert.Equal((native.Height, native.Width), (turned.Width, turned.Height));
        Assert.Equal(turned.Geometry, session.Current.Geometry);
        Assert.Equal(turned.Geometry, (await session.LoadCurrentAsync()).Frame.Geometry);
        // A full-resolution load of frame 1 skips writing the cache and still comes back in the
        // turned geometry.
        var full = await session.LoadFullAsync(1, populateCache: false);
        Assert.Equal(turned.Geometry, full.Geometry);
        // Each frame's geometry is passed through the flip. The current frame is left out of the
        // check because it carried a turn before being flipped.
        await session.OrientAllAsync(geometry => geometry.Flipped());
        Assert.All(session.Frames.Where(frame => frame != session.Current), frame => Assert.Equal(FrameGeometry.Native.Flipped(), frame.Geometry));

        session.ToggleVerdict(0, Verdict.Picked);
        session.SetVerdict(2, Verdict.Rejected);
        // Index 2 is rejected, not picked, so only index 0 is listed.
        Assert.Equal([0], session.PickedFrames);
        // Toggling the same verdict a second time clears it back to None.
        session.ToggleVerdict(0, Verdict.Picked);
        Assert.Equal(Verdict.None, session.VerdictOf(0));
        session.PickAll();
        Assert.Equal(3, session.PickedCount);
        session.ClearVerdicts();
        Assert.Equal(0, session.PickedCount);
    }

    [Fact]
    public async Task A_frame_that_will_not_open_is_passed_over_by_a_step_but_not_by_a_jump()
    {
        using var scratch = new ScratchFolder();
        var roll = Path.Combine(scratch.Path, "roll");
        var cache = Path.Combine(scratch.Path, "cache");
        var frames = SyntheticNegatives.WriteRoll(roll, 3, calibration: false);
        // No prefetch (one buffer), and nothing cached: every load is a decode.
        using var session = await OpenAsync(roll, cache, residentBufferLimit: 1);
        // The cache is removed after the open, so frame 1 must be decoded afresh from the damaged
        // file.
        if (Directory.Exists(cache)) Directory.Delete(cache, recursive: true);
        File.WriteAllText(frames[1], "gone bad since the open");

        await session.LoadCurrentAsync();
        // Stepping from 0 passes over the unreadable frame 1 and lands on 2. It records one
        // FrameFailed warning, for index 1.
        await session.StepForwardAsync();
        Assert.Equal(2, session.Index);
        var failed = Assert.Single(session.Warnings.OfType<RollWarning.FrameFailed>());
        Assert.Equal(1, failed.Index);

        // A jump to that frame throws instead. The index stays at 2, and a second FrameFailed
        // warning is added.
        await Assert.ThrowsAnyAsync<Exception>(() => session.JumpToAsync(1));
        Assert.Equal(2, session.Index);
        Assert.Equal(2, session.Warnings.OfType<RollWarning.FrameFailed>().Count());
    }

    [Fact]
    public async Task A_roll_of_nothing_loadable_does_not_open()
    {
        using var scratch = new ScratchFolder();
        File.WriteAllText(Path.Combine(scratch.Path, "a.tif"), "not a picture");
        File.WriteAllText(Path.Combine(scratch.Path, "b.tif"), "nor this");

        // Both files fail to decode, so the open throws RollFailedException carrying
        // NothingLoadable.
        var failure = await Assert.ThrowsAsync<RollFailedException>(
            () => OpenAsync(scratch.Path, Path.Combine(scratch.Path, ".cache")));
        Assert.IsType<RollFailure.NothingLoadable>(failure.Failure);
    }

    [Fact]
    public async Task A_lone_file_is_a_roll_of_one()
    {
        using var scratch = new ScratchFolder();
        var path = SyntheticNegatives.WriteRoll(scratch.Path, 1, calibration: false)[0];

        // A single file has no roll folder, and its positives folder is a "positives" folder
        // beside the file.
        using var session = await LoneFileSession.OpenAsync(RollLocation.OfPath(path), null, CancellationToken.None);
        Assert.Null(session.RollFolder);
        Assert.Equal(Path.Combine(scratch.Path, "positives"), session.PositivesFolder);
        Assert.Equal("frame_01.tif", Assert.Single(session.Frames).FileName);
        Assert.NotNull(session.DecoderDescription);

        var load = await session.LoadCurrentAsync(CancellationToken.None);
        Assert.Equal(RollFrameSource.Decoded, load.Source);
        // The loaded frame is as wide as the analysed interior, not the whole decoded file.
        Assert.Equal(session.Current.Analysis.Interior.Width, load.Frame.Width);
        Assert.Equal(RollFrameSource.Resident, (await session.LoadCurrentAsync(CancellationToken.None)).Source);

        var turned = await session.OrientAsync(FrameGeometry.Native.RotatedCounterClockwise());
        Assert.Equal((load.Frame.Height, load.Frame.Width), (turned.Width, turned.Height));
        Assert.Equal(turned.Geometry, (await session.LoadFullAsync(0, populateCache: true)).Geometry);

        File.WriteAllText(Path.Combine(scratch.Path, "bad.tif"), "not a picture");
        // A lone file that cannot be decoded makes OpenAsync itself throw.
        await Assert.ThrowsAnyAsync<Exception>(() => LoneFileSession.OpenAsync(
            RollLocation.OfPath(Path.Combine(scratch.Path, "bad.tif")), null, CancellationToken.None));
    }
}
