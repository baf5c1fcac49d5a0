using Brasatro.Imaging.Loading;

namespace Brasatro.Tests.Imaging;

public class DecodingTests
{
    [Fact]
    public async Task A_standard_tiff_decodes_to_its_own_pixels()
    {
        using var scratch = new ScratchFolder();
        var path = SyntheticNegatives.WriteRoll(scratch.Path, 1, calibration: false)[0];
        var written = SyntheticNegatives.Negative();

        var chosen = DecoderChoice.For(path, null);
        var decoded = await chosen.Loader.LoadAsync(path, DecodeSettings.Full);

        Assert.Equal((written.Width, written.Height), (decoded.Width, decoded.Height));
        // Magick.NET Q8 keeps 8 bits of each 16-bit sample: one 8-bit step is 257.
        for (int i = 0; i < written.Pixels.Length; i += 997)
        {
            Assert.InRange(decoded.Pixels[i] - written.Pixels[i], -257, 257);
        }
    }

    /// <summary>LibRaw (libraw_r, which CI installs) and the Magick.NET fallback both decode the DNG.</summary>
    [Theory]
    [InlineData(true, "LibRaw")]
    [InlineData(false, "Magick.NET")]
    public async Task A_raw_dng_decodes_with_its_bands_in_order(bool preferLibRaw, string decoder)
    {
        using var scratch = new ScratchFolder();
        var path = Path.Combine(scratch.Path, "frame.dng");
        SyntheticNegatives.WriteDng(path);

        var loader = LibRawEngine.NewLoader(preferLibRaw);
        var decoded = await loader.LoadAsync(path, DecodeSettings.Full);

        Assert.StartsWith(decoder, loader is LibRawImageLoader libRaw ? libRaw.Decoder : MagickRawImageLoader.Decoder);
        Assert.Equal((SyntheticNegatives.Width, SyntheticNegatives.Height), (decoded.Width, decoded.Height));
        // Bare base (the rebate) passes the most light, the holder the least, the picture between.
        var (margin, rebate, picture) = (decoded.GetPixel(2, 80), decoded.GetPixel(10, 80), decoded.GetPixel(60, 80));
        Assert.True(rebate.G > picture.G && picture.G > margin.G, $"{margin} {rebate} {picture}");
        // The orange mask: red passes more than blue.
        Assert.True(rebate.R > rebate.B);
        Assert.Equal(new RawCamera("Brasatro", "Synthetic"), LibRawEngine.CameraOf(path));
    }
}
