/*
 * Writes a synthetic buffer through each positive format and through the PNG saver, then reads the
 * files back with ImageMagick. For the positive formats it checks where the file lands and what it
 * is named. It also checks the file's format and size, its bit depth and compression for TIFF, and
 * sample values against the source buffer within a per-format tolerance. The PNG test only checks
 * that 16 bits survive and that no alpha channel is added.
 */
using Brasatro.Imaging;
using Brasatro.Imaging.Saving;
using Brasatro.Tests.Licensing;
using ImageMagick;

namespace Brasatro.Tests.Imaging;

public class SavingTests
{
    /// <summary>
    /// JPEG is lossy and 8-bit, so its tolerance is ten times TIFF's.
    /// </summary>
    [Theory]
    [InlineData(true, "frame_01_positive.tif", MagickFormat.Tiff, 300)]
    [InlineData(false, "frame_01_positive.jpg", MagickFormat.Jpeg, 3000)]
    public async Task A_positive_is_written_under_its_source_name_in_its_format(
        bool tiff, string name, MagickFormat format, int tolerance)
    {
        using var scratch = new ScratchFolder();
        var positive = SyntheticNegatives.Negative();
        var permit = TestLicenses.Permit();
        var positiveFormat = tiff ? PositiveFormat.Tiff(permit) : PositiveFormat.Jpeg(permit);

        // Only the source's file name stem survives; the directory part "scans/" plays no part in
        // the output path.
        var path = await positiveFormat.WriteAsync(positive, Path.Combine(scratch.Path, "positives"), "scans/frame_01.dng",
            EncodeOptions.Default);

        Assert.Equal(Path.Combine(scratch.Path, "positives", name), path);
        using var image = new MagickImage(path);
        Assert.Equal(format, image.Format);
        Assert.Equal((240u, 160u), (image.Width, image.Height));
        if (tiff)
        {
            // EncodeOptions.Default: 16-bit, deflated.
            Assert.Equal((16u, CompressionMethod.Zip), (image.Depth, image.Compression));
        }

        var written = image.GetPixels().ToShortArray(PixelMapping.RGB)!;
        // Three samples on row 80: red at column 2 in the holder margin, green at column 10 in the
        // rebate band, and blue at column 120 in the picture.
        foreach (var i in new[] { 3 * (80 * 240 + 2), 3 * (80 * 240 + 10) + 1, 3 * (80 * 240 + 120) + 2 })
        {
            Assert.InRange(written[i] - positive.Pixels[i], -tolerance, tolerance);
        }
    }

    [Fact]
    public async Task A_png_keeps_sixteen_bits_and_adds_no_alpha()
    {
        using var scratch = new ScratchFolder();
        // The saver's constructor is not public, so it is created through reflection and used
        // through IImageSaver.
        var saver = (IImageSaver)Activator.CreateInstance(typeof(PngImageSaver), nonPublic: true)!;
        var path = Path.Combine(scratch.Path, "frame_01.png");

        await saver.SaveAsync(SyntheticNegatives.Negative(), path, EncodeOptions.Default);

        using var image = new MagickImage(path);
        Assert.Equal((16u, false), (image.Depth, image.HasAlpha));
    }
}
