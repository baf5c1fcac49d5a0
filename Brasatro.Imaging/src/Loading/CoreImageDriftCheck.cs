using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// The regression that would turn the next OS's renderer change into data, not
/// a mystery. A fixed 360x360 Fuji CFA crop lives in the assembly;
/// this process decodes it through the loader once and compares the block
/// densities with the shipped JSON. A block over <see cref="Tolerance"/>
/// density is reported, once per process.
/// </summary>
public static class CoreImageDriftCheck
{
    private const string FixtureResource = "Brasatro.Imaging.CoreImageDrift.dng";

    /// <summary>
    /// Where the fixture comes from.
    /// </summary>
    public const string FixtureProvenance =
        "FUJIFILM X-T5, DSCF4868.RAF via Adobe DNG Converter, CFA crop 360x360 at (6078, 2322)";

    /// <summary>
    /// Two Bayer periods, so every block holds R, G and B in both orientations.
    /// </summary>
    public const int Block = 24;

    /// <summary>
    /// How far a block's density may move before it counts as drift.
    /// </summary>
    public const double Tolerance = 0.01;

    private const double Floor = 0.0001;

    /// <summary>
    /// This catches every exception, unlike Run, so reading ThisProcess never throws. A failure
    /// becomes the report itself.
    /// </summary>
    private static readonly Lazy<string> Process = new(() =>
    {
        try
        {
            return Run(BlockDensities.Shipped);
        }
        catch (Exception ex)
        {
            return "the drift check didn't run: " + ex.Message;
        }
    });

    /// <summary>
    /// What this process's decodes did to the fixture, or null when nothing
    /// about them needs reporting. Computed once per process.
    /// </summary>
    public static string ThisProcess => Process.Value;

    /// <summary>The comparison, as a string that says what moved where.</summary>
    public static string? Run(BlockDensities expected)
    {
        try
        {
            // Only I/O and invalid-operation failures become a report here. Any other exception
            // reaches the caller.
            return Compare(Measure(), expected);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            return "the drift fixture didn't decode: " + ex.Message;
        }
    }

    /// <summary>
    /// Decode the embedded fixture with the pinned looks and no Camera
    /// Transform, and reduce it to block densities.
    /// </summary>
    public static BlockDensities Measure()
    {
        var (width, height, rgb) = WithFixture(path =>
            CoreImageLoader.LoadUntransformed(path));
        return Densities(width, height, rgb);
    }

    /// <summary>Reduce a frame of linear RGB to the shipped vocabulary.</summary>
    public static BlockDensities Densities(int width, int height, float[] rgb)
    {
        List<double[]> blocks = [];
        // Only whole blocks count, so a trailing edge narrower than Block is dropped. The 360x360
        // fixture gives 15x15 = 225 blocks, stored row by row.
        for (int blockTop = 0; blockTop + Block <= height; blockTop += Block)
        {
            for (int blockLeft = 0; blockLeft + Block <= width; blockLeft += Block)
            {
                double[] sums = new double[3];
                for (int y = blockTop; y < blockTop + Block; y++)
                {
                    // rgb is interleaved R,G,B, so pixel (x, y) starts at (y * width + x) * 3.
                    int offset = (y * width + blockLeft) * 3;
                    for (int x = blockLeft; x < blockLeft + Block; x++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            sums[c] += rgb[offset + c];
                        }

                        offset += 3;
                    }
                }

                // This is the mean per channel over 24*24 = 576 pixels. A mean of 0.1 gives
                // density 1.0. The floor caps density at 4 for black or negative means, so Log10
                // never sees zero.
                blocks.Add([.. sums.Select(
                    s => -Math.Log10(Math.Max(s / (Block * Block), Floor)))]);
            }
        }

        return new BlockDensities(Block, width, height, blocks);
    }

    /// <summary>
    /// How a decode moved away from its fixture, or null when it hasn't. The
    /// wording is the report.
    /// </summary>
    public static string? Compare(BlockDensities measured, BlockDensities expected)
    {
        // Dimensions are checked first, then block size and count, because the indexing below
        // assumes both lists line up block for block.
        if (measured.Width != expected.Width || measured.Height != expected.Height)
        {
            return $"the fixture decoded {measured.Width}x{measured.Height}, "
                + $"not {expected.Width}x{expected.Height}";
        }

        if (measured.Block != expected.Block
            || measured.Densities.Count != expected.Densities.Count)
        {
            return $"the fixture's expected result is for {expected.Block}px "
                + $"blocks, not {measured.Block}px";
        }

        int blocksPerRow = expected.Width / expected.Block;
        // Only the single worst channel of the worst block is reported. Its sign says which way
        // the density moved.
        var (block, c, off) = Enumerable.Range(0, expected.Densities.Count)
            .SelectMany(block => Enumerable.Range(0, 3).Select(
                c => (block, c,
                    off: measured.Densities[block][c] - expected.Densities[block][c])))
            .MaxBy(e => Math.Abs(e.off));
        if (Math.Abs(off) <= Tolerance)
        {
            return null;
        }

        // The block index becomes (column, row). With 15 blocks per row, block 17 is (2, 1).
        // Invariant culture keeps the decimal point fixed.
        return string.Create(CultureInfo.InvariantCulture,
            $"the fixture's {"RGB"[c]} is {off:+0.000;-0.000} density off at block "
            + $"({block % blocksPerRow}, {block / blocksPerRow}), beyond {Tolerance}");
    }

    /// <summary>
    /// The decoder choice for the fixture, for the console to show.
    /// </summary>
    public static DecoderDecision FixtureDecision(CoreImageFacts facts) =>
        WithFixture(fixture => DecoderChoice.Decide([fixture], null, facts));

    internal static T WithFixture<T>(Func<string, T> use)
    {
        // Each call gets a fresh GUID name, so concurrent callers never share a file.
        string path = Path.Combine(
            Path.GetTempPath(), $"brasatro-drift-{Guid.NewGuid():N}.dng");
        try
        {
            using Stream resource = typeof(CoreImageDriftCheck).Assembly
                    .GetManifestResourceStream(FixtureResource)
                ?? throw new InvalidOperationException(
                    $"{FixtureResource} isn't embedded");
            // The copy is closed before use, so the decoder opens a complete file with no writer
            // holding it.
            using (FileStream file = File.Create(path))
            {
                resource.CopyTo(file);
            }

            return use(path);
        }
        finally
        {
            // This runs whether use returns or throws, so no fixture copy outlives the call.
            File.Delete(path);
        }
    }
}
