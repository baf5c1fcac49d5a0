/*
 * Reads a normalized frame file and turns it into 16-bit pixels. LoadDensityAsync checks the
 * 16-byte header, reads the rest of the file as one LZ4 block and decodes it into three floats per
 * pixel. LoadAsync then passes each float triple through Density, linear light and a 16-bit sRGB
 * encoding, and wraps the result in a PixelBuffer of the same width and height. A mismatch in
 * magic, version, dimensions or decoded size throws InvalidOperationException.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using K4os.Compression.LZ4;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Imaging.Loading;

public sealed class NormalizedFrameLoader
{
 public async Task<Core.Abstractions.IImageBuffer> LoadAsync(string path)
 {
 var (density, width, height) = await LoadDensityAsync(path);
 var pixels = EncodeToUshort(density);
 return new PixelBuffer(width, height, pixels);
 }

 public async Task<(float[] Density, int Width, int Height)> LoadDensityAsync(string path)
 {
 if (!File.Exists(path))
 throw new FileNotFoundException($"normalized frame not found: {path}");

 using FileStream stream = File.OpenRead(path);
 var (width, height) = await ReadHeaderAsync(stream);
 // Everything after the header is the compressed payload. A file shorter than the header has
 // already thrown in ReadHeaderAsync, because the exact header read hits end of stream.
 byte[] compressedData = new byte[stream.Length - NormalizedFrameFormat.HeaderSize];
 await stream.ReadExactlyAsync(compressedData);
 var density = DecompressData(compressedData, width, height);
 return (density, width, height);
 }

 private async Task<(int width, int height)> ReadHeaderAsync(FileStream stream)
 {
 byte[] header = new byte[NormalizedFrameFormat.HeaderSize];
 await stream.ReadExactlyAsync(header);

 // Header layout, all little-endian: magic at byte 0, version at 4, width at 8 and height at 12.
 uint magic = BinaryPrimitives.ReadUInt32LittleEndian(header[..4]);
 if (magic != NormalizedFrameFormat.MagicNumber)
 throw new InvalidOperationException($"magic mismatch: expected {NormalizedFrameFormat.MagicNumber:X8}, got {magic:X8}");

 int version = BinaryPrimitives.ReadInt32LittleEndian(header[4..8]);
 if (version != NormalizedFrameFormat.Version)
 throw new InvalidOperationException($"unsupported normalized frame version: expected {NormalizedFrameFormat.Version}, got {version}");

 int width = BinaryPrimitives.ReadInt32LittleEndian(header[8..12]);
 int height = BinaryPrimitives.ReadInt32LittleEndian(header[12..16]);

 if (width <= 0 || height <= 0)
 throw new InvalidOperationException($"invalid dimensions: {width}x{height}");

 return (width, height);
 }

 private float[] DecompressData(byte[] compressed, int width, int height)
 {
 // Sizes are computed in long so large dimensions cannot wrap. For example, 6000x4000 gives
 // 72,000,000 floats and 288,000,000 bytes, which is under Array.MaxLength, so both int casts
 // below are exact.
 long floatCountLong = (long)width * height * 3;
 long expectedBytesLong = floatCountLong * 4; // 4 bytes per float
 if (expectedBytesLong > Array.MaxLength)
 throw new InvalidOperationException($"invalid dimensions: {width}x{height}");

 int floatCount = (int)floatCountLong;
 int expectedBytes = (int)expectedBytesLong;

 float[] density = new float[floatCount];
 // The floats are filled in place through a byte view of the array, in the machine's own byte
 // order, unlike the header, which is read as little-endian. Any decoded count other than the
 // exact expected size is rejected below.
 int decodedBytes = LZ4Codec.Decode(compressed, MemoryMarshal.AsBytes(density.AsSpan()));

 if (decodedBytes != expectedBytes)
 throw new InvalidOperationException($"Decompressed data size mismatch. Expected {expectedBytes} bytes, got {decodedBytes} bytes.");

 return density;
 }

 private ushort[] EncodeToUshort(float[] density)
 {
 var pixels = new ushort[density.Length];
 // Steps by three because the buffer holds interleaved triples; DecompressData sizes it as
 // width*height*3, so its length is always a multiple of three.
 for (int i = 0; i < density.Length; i += 3)
 {
 var d = new Density(density[i], density[i + 1], density[i + 2]);
 (ushort r, ushort g, ushort b) = d.ToLinear().ToSrgb16();
 pixels[i] = r;
 pixels[i + 1] = g;
 pixels[i + 2] = b;
 }
 return pixels;
 }
}
