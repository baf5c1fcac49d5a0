/*
 * Checks that ExportSettings round-trips through its JSON file, that out-of-range values in a
 * hand-edited file are corrected on load, and that an unparsable file falls back to Default.
 */
using Brasatro.Gui;
using Brasatro.Imaging.Saving;
using Brasatro.Tests.Imaging;

namespace Brasatro.Tests.Gui;

public sealed class ExportSettingsTests
{
    [Fact]
    public void Settings_are_remembered_and_a_hand_edited_file_is_kept_in_range()
    {
        using var scratch = new ScratchFolder();
        var path = Path.Combine(scratch.Path, "Brasatro", "export-settings.json");
        var chosen = ExportSettings.Default with
        {
            Format = ExportFormat.Jpeg,
            Options = EncodeOptions.Default with { JpegQuality = 80, TiffCompression = TiffCompression.Lzw },
            Destination = "/some/where",
        };

        chosen.Save(path);
        Assert.Equal(chosen, ExportSettings.Load(path));
        // The format is written by name, not as its enum number.
        Assert.Contains("\"Jpeg\"", File.ReadAllText(path));

        File.WriteAllText(path, """{ "Format": "Tiff", "Options": { "JpegQuality": 250, "TiffDepth": 12, "TiffDeflateLevel": 40 } }""");
        var edited = ExportSettings.Load(path).Options;
        // JpegQuality 250, TiffDepth 12 and TiffDeflateLevel 40 come back as 100, 16 and 9.
        Assert.Equal((100, 16, 9), (edited.JpegQuality, edited.TiffDepth, edited.TiffDeflateLevel));

        File.WriteAllText(path, "not json");
        // Assert.Same: the Default instance itself is returned, not a copy.
        Assert.Same(ExportSettings.Default, ExportSettings.Load(path));
    }
}
