/*
 * Writes an analysed frame to DensityCache and checks that a read returns the same density buffer.
 * The read hits only while the key and the source file are both unchanged.
 */
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Tests.Imaging;

public class DensityCacheTests
{
    [Fact]
    public async Task A_written_frame_reads_back_under_its_key_and_misses_under_another()
    {
        using var scratch = new ScratchFolder();
        var source = SyntheticNegatives.WriteRoll(scratch.Path, 1, calibration: false)[0];
        var frame = DensityFrame.Analyze(SyntheticNegatives.Negative());
        var cache = new DensityCache(Path.Combine(scratch.Path, "cache"));
        var key = new DensityCache.Key("decode", "none", frame.Crop);

        await cache.WriteAsync(source, key, frame);

        Assert.Equal(frame.DensityBuffer, await cache.TryReadAsync(source, key));
        Assert.Null(await cache.TryReadAsync(source, key with { CalibrationTag = "other" }));
        // Appending a byte to the source makes the entry miss, so an entry depends on the source
        // file itself and not only on its Key.
        File.AppendAllText(source, " ");
        Assert.Null(await cache.TryReadAsync(source, key));
    }
}
