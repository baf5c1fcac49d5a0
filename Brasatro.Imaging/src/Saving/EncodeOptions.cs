using System.Text.Json.Serialization;

namespace Brasatro.Imaging.Saving;

/// <summary>
/// The range of deflate levels a TIFF writer accepts; a single fixed level where Min equals Max.
/// </summary>
public readonly record struct DeflateLevels(int Min, int Max)
{
    public bool Contains(int level) => level >= Min && level <= Max;

    public int Clamp(int level) => Math.Clamp(level, Min, Max);

    /// <summary>
    /// True for ImageIO's 6..6 range, where no level can be chosen.
    /// </summary>
    public bool IsFixed => Min == Max;
}

public sealed record EncodeOptions
{
    public static EncodeOptions Default { get; } = new();

    /// <summary>
    /// Only Deflate actually takes this one; LZW and none ignore it.
    ///
    /// 6 where it could be 1-9.
    /// </summary>
    public int TiffDeflateLevel { get; init; } = 6;

    public TiffCompression TiffCompression { get; init; }

    public int TiffDepth { get; init; } = 16;

    public int JpegQuality { get; init; } = 92;

    /// <summary>
    /// What MagickNet actually reads.
    /// </summary>
    [JsonIgnore]
    public uint TiffQuality => (uint)(Math.Clamp(TiffDeflateLevel, 1, 9) * 10);
}
