using System.Buffers.Binary;

using K4os.Compression.LZ4;

using Brasatro.Core.Abstractions;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Imaging.Saving;

/// <summary>
/// Persists a film's density frame: a 16-byte header naming the magic, the format's version and the dimensions, followed by the frame's float density buffer,
/// LZ4-compressed.
/// </summary>
public sealed class NormalizedFrameSaver
{
    /// <summary>
    /// Only PixelBuffer is accepted. It is analyzed into a density frame before saving.
    /// </summary>
    public Task SaveAsync(IImageBuffer buffer, string path) => buffer switch
    {
        PixelBuffer pixels   => SaveAsync(DensityFrame.Analyze(pixels), path),
        _                    => throw new NotSupportedException($"unsupported buffer type: {buffer.GetType().Name}"),
    };

    /// <summary>
    /// Takes an already analyzed frame, so nothing is converted back to a raster and re-analyzed just to be persisted.
    /// </summary>
    public async Task SaveAsync(IDensitySource frame, string path)
    {
        (byte[] compressed, int length) = CompressData(frame.DensityBuffer);

        using FileStream stream = File.Create(path);

        // The header stores no body length, so the compressed body runs to the end of the file.
        await WriteHeaderAsync(stream, frame.Width, frame.Height);
        await stream.WriteAsync(new ReadOnlyMemory<byte>(compressed, 0, length));
    }


    private static (byte[] compressed, int length) CompressData(float[] data)
    {
        // Each float becomes four bytes in the machine's own order. Only the header has a fixed
        // byte order.
        Span<byte> body = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan());
        // Sized for the worst case so Encode never runs out of room. Only the returned length is
        // written.
        byte[] compressed = new byte[LZ4Codec.MaximumOutputSize(body.Length)];

        return (compressed, LZ4Codec.Encode(body, compressed, LZ4Level.L00_FAST));
    }


    /// <summary>
    /// magic 0x4E4F524D, little-endian uint32; then version 2, int32; width, int32; height, int32.
    /// </summary>
    private async Task WriteHeaderAsync(FileStream stream, int width, int height)
    {
        Span<byte> header = stackalloc byte[NormalizedFrameFormat.HeaderSize];

        BinaryPrimitives.WriteUInt32LittleEndian(header[0..4], NormalizedFrameFormat.MagicNumber);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..8], NormalizedFrameFormat.Version);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..12], width);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..16], height);

        await stream.WriteAsync(header.ToArray());
    }
}
