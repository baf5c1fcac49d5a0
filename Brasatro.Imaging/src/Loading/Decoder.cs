namespace Brasatro.Imaging.Loading;

/// <summary>The two raw decoders a roll can be read with (see <see cref="DecoderChoice"/>).</summary>
public enum Decoder
{
    LibRaw,

    CoreImage,
}
