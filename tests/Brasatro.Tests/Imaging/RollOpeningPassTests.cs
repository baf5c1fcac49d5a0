/*
 * Runs the opening pass over a synthetic roll of three frames plus one unreadable file, then
 * checks what it kept, skipped, corrected and pooled. Each decoded frame is handed to a callback
 * that records it. The skipped file shows up both in the pass result and through the FrameSkipped
 * option. The recorded buffers are compared with the raw synthetic negative to show that the lamp
 * falloff was evened out. Finally the pooled base and span are recomputed from the recorded
 * analyses and must equal the pass's own.
 */
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;

namespace Brasatro.Tests.Imaging;

public class RollOpeningPassTests
{
    [Fact]
    public async Task The_pass_keeps_good_frames_skips_a_bad_file_corrects_and_pools()
    {
        using var scratch = new ScratchFolder();
        SyntheticNegatives.WriteRoll(scratch.Path, 3);
        // The file name sorts between frame_02 and frame_03, so it takes index 2 and frame_03
        // moves to index 3; that is why the kept indices below are 0, 1 and 3.
        File.WriteAllText(Path.Combine(scratch.Path, "frame_02b.tif"), "not a picture");
        var roll = RollFolder.Scan(RollLocation.OfPath(scratch.Path));
        var handed = new List<(RollPassFrame Frame, PixelBuffer Buffer)>();
        var reported = new List<SkippedFrame>();

        var pass = await RollOpeningPass.RunAsync(roll, DecoderChoice.For(roll, null).Loader, DecodeSettings.Full,
            (frame, buffer) =>
            {
                // The lock keeps the list whole if the pass calls back from more than one thread.
                lock (handed) handed.Add((frame, buffer));
                return Task.CompletedTask;
            },
            new RollPassOptions { FrameSkipped = reported.Add });

        Assert.Equal([0, 1, 3], pass.Frames.Select(frame => frame.Index));
        var skipped = Assert.Single(pass.Skipped);
        Assert.Equal((2, "frame_02b.tif"), (skipped.Index, Path.GetFileName(skipped.File)));
        Assert.Equal(skipped, Assert.Single(reported));

        // The lamp left the left rebate 0.85 as bright as the right one; the flat field evens them.
        Assert.NotNull(pass.Correction);
        var raw = SyntheticNegatives.Negative();
        // Columns 10 and 229 on row 80 both lie in the bare-base rebate band, with edge distance
        // 10, between Margin 8 and Margin+Band 14. They differ only by the lamp, so the raw gap
        // proves the falloff is there before correction.
        Assert.True(raw.GetPixel(229, 80).G - raw.GetPixel(10, 80).G > 2000);
        foreach (var (_, buffer) in handed)
        {
            // After correction the same two band pixels must agree to within 300, against a raw
            // gap of over 2000.
            Assert.InRange(buffer.GetPixel(229, 80).G - buffer.GetPixel(10, 80).G, -300, 300);
        }

        // Each frame finds its picture inside the rebate and the base on it; the roll pools the kept frames.
        var first = pass.Frames[0].Analysis;
        // Margin 8 plus Band 6 puts the picture between column 14 and column 226, which is 240
        // minus 14.
        Assert.True(first.Interior.X >= SyntheticNegatives.Margin + SyntheticNegatives.Band && first.Interior.Right <= 226);
        Assert.Equal(FilmBaseProvenance.Measured, first.FilmBase.Provenance);
        // The synthetic base is 0.85 blue and 0.25 red, a difference of 0.6, so the measured value
        // must land near it.
        Assert.InRange(first.FilmBase.Density.B - first.FilmBase.Density.R, 0.5, 0.7);
        // Handed order follows callback timing, so the analyses are re-sorted by frame index
        // before being pooled the way the pass pools them.
        var (pooledBase, pooledSpan) = RollAnalyzer.Pool([.. handed.OrderBy(h => h.Frame.Index).Select(h => h.Frame.Analysis)]);
        Assert.Equal((pooledBase, pooledSpan), (pass.PooledFilmBase, pass.PooledSpan));
    }
}
