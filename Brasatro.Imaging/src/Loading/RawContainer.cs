/*
 * Checks whether a raw image file is cut short by following the offsets its own headers declare
 * and testing each against the file length. Shortfall picks a walker by the leading bytes: RAF,
 * little- or big-endian TIFF, or an ISO base media file with ftyp at offset 4. Unrecognised files
 * give null. Each walker returns a sentence about the first problem found, or null when everything
 * fits. All reads go through Reader, which refuses out-of-range requests instead of throwing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brasatro.Imaging.Loading;

internal static class RawContainer
{
 private const int MaxIfds = 64;
 /// <summary>
 /// Tag pairs in which the first tag lists start offsets and the second lists byte counts, each
 /// with the label used in the message.
 /// </summary>
 private static readonly (ushort Pointers, ushort Lengths, string Part)[] Ranges = [
 (273, 279, "strip"), (324, 325, "tile"), (513, 514, "preview"),
 ];
 /// <summary>
 /// Tags whose values are offsets of further IFDs to walk.
 /// </summary>
 private static readonly ushort[] IfdPointers = [330, 34665];
 private static readonly HashSet<ushort> TagsRead = [.. Ranges.SelectMany(range => new ushort[] { range.Pointers, range.Lengths }), .. IfdPointers];

 public static string? Shortfall(string path)
 {
 using var file = File.OpenRead(path);
 var view = new Reader(file);
 Span<byte> magic = stackalloc byte[16];
 // A file shorter than 16 bytes leaves a shorter span, so the checks below still hold. Under four
 // bytes, nothing matches and null is returned.
 magic = magic[..file.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false)];
 if (magic.StartsWith("FUJIFILMCCD-RAW "u8))
 return Raf(view);
 if (magic.StartsWith("II*\0"u8))
 return Tiff(view, littleEndian: true);
 if (magic.StartsWith("MM\0*"u8))
 return Tiff(view, littleEndian: false);
 if (magic.Length >= 8 && magic.Slice(4, 4).SequenceEqual("ftyp"u8))
 return Bmff(view);
 return null;
 }

 private static string? Raf(Reader file)
 {
 // Three big-endian offset and length pairs at 84.
 if (!file.TryRead(84, 24, out var header))
 return file.PastEnd(108, "header");
 var parts = new[] { "preview", "CFA header", "CFA" };
 for (int i = 0; i < parts.Length; i++)
 {
 long offset = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(i * 8));
 long length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(i * 8 + 4));
 if (offset + length > file.Length)
 return file.PastEnd(offset + length, parts[i]);
 }
 return null;
 }

 private static string? Tiff(Reader file, bool littleEndian)
 {
 var order = new ByteOrder(littleEndian);
 if (!file.TryRead(4, 4, out var first))
 return file.PastEnd(8, "header");
 // Breadth-first walk of IFDs. Missing is true for the first IFD and for IFDs named by pointer
 // tags, so an unreadable one is reported. Next-IFD links are queued with false and are skipped if
 // unreadable.
 var queue = new Queue<(long Offset, bool Missing)>([(order.Uint(first), true)]);
 var seen = new HashSet<long>();
 while (queue.TryDequeue(out var ifd))
 {
 var (offset, missing) = ifd;
 // Offset 0 ends a chain and seen stops loops. Once more than MaxIfds distinct offsets have been
 // added, every later IFD is skipped.
 if (offset == 0 || !seen.Add(offset) || seen.Count > MaxIfds)
 continue;
 // A directory is a two-byte count, twelve bytes per entry and a four-byte next offset, so 10
 // entries give 126 bytes. If even the count cannot be read, two bytes are asked for, so the read
 // below fails and takes the same path.
 long directory = file.TryRead(offset, 2, out var count)
 ? 2 + order.Ushort(count) * 12L + 4
 : 2;
 if (!file.TryRead(offset, directory, out var bytes))
 {
 if (!missing)
 continue;
 return file.PastEnd(offset + directory, "IFD");
 }
 int entries = order.Ushort(bytes);
 var values = new Dictionary<ushort, uint[]>();
 for (int i = 0; i < entries; i++)
 {
 var entry = bytes.AsSpan(2 + i * 12, 12);
 ushort tag = order.Ushort(entry);
 if (!TagsRead.Contains(tag))
 continue;
 int width = TypeWidth(order.Ushort(entry[2..]));
 // The byte size is type width times value count. Values of four bytes or less sit inline in the
 // entry's last four bytes; otherwise those bytes hold the file offset of the values.
 long length = width * order.Uint(entry[4..]);
 long at = order.Uint(entry[8..]);
 byte[]? data;
 if (length <= 4)
 {
 data = entry.Slice(8, (int)length).ToArray();
 }
 else if (!file.TryRead(at, length, out data))
 return file.PastEnd(at + length, $"tag {tag}");
 values[tag] = Numbers(data, width, order.Ushort, order.Uint);
 }
 // Starts and lengths are paired by index up to the shorter list, and the first region that ends
 // past the file is reported.
 foreach (var (pointers, lengths, part) in Ranges)
 if (values.TryGetValue(pointers, out var starts) && values.TryGetValue(lengths, out var lens))
 for (int j = 0; j < Math.Min(starts.Length, lens.Length); j++)
 if (starts[j] + (long)lens[j] > file.Length)
 return file.PastEnd((long)starts[j] + lens[j], part);
 foreach (ushort tag in IfdPointers)
 if (values.TryGetValue(tag, out var targets))
 foreach (uint target in targets)
 queue.Enqueue((target, true));
 // The last four bytes of the directory hold the next-IFD offset.
 queue.Enqueue((order.Uint(bytes.AsSpan((int)directory - 4)), false));
 }
 return null;
 }

 /// <summary>
 /// Byte size of one value of a TIFF field type; unknown types count as one byte.
 /// </summary>
 private static int TypeWidth(ushort type) => type switch
 {
 3 or 8 => 2, // SHORT or SSHORT
 4 or 9 or 11 or 13 => 4, // LONG, SLONG, FLOAT or IFD
 5 or 10 or 12 => 8, // RATIONAL, SRATIONAL or DOUBLE
 _ => 1,
 };

 /// <summary>
 /// Only 2- and 4-byte types yield numbers. Other widths give an empty array, so such tags never
 /// produce ranges or pointers.
 /// </summary>
 private static uint[] Numbers(byte[] data, int width, Func<ReadOnlySpan<byte>, ushort> asShort, Func<ReadOnlySpan<byte>, uint> asUint) => width switch
 {
 2 => Enumerable.Range(0, data.Length / 2).Select(i => (uint)asShort(data.AsSpan(i * 2))).ToArray(),
 4 => Enumerable.Range(0, data.Length / 4).Select(i => asUint(data.AsSpan(i * 4))).ToArray(),
 _ => Array.Empty<uint>(),
 };

 /// <summary>
 /// Walks top-level boxes in order. Each box starts with a big-endian 32-bit size followed by a
 /// four-byte type.
 /// </summary>
 private static string? Bmff(Reader file)
 {
 long position = 0;
 bool media = false;
 while (position < file.Length)
 {
 long size = 8;
 if (!file.TryRead(position, size, out var header))
 return file.PastEnd(position + size, "box header");
 long length = BinaryPrimitives.ReadUInt32BigEndian(header);
 int headerSize = 8;
 // Size 1 means a 64-bit size follows the type, which makes the header 16 bytes. Size 0 means the
 // box runs to the end of the file.
 if (length == 1)
 {
 if (!file.TryRead(position + 8, 8, out var extended))
 return file.PastEnd(position + 16, "box header");
 length = (long)BinaryPrimitives.ReadUInt64BigEndian(extended);
 headerSize = 16;
 }
 else if (length == 0)
 length = file.Length - position;
 // A size smaller than its own header is reported rather than walked, since position must advance
 // past each header.
 if (length < headerSize)
 return $"a box at 0x{position:x} is {length} bytes long";
 media |= header.AsSpan(4, 4).SequenceEqual("mdat"u8);
 if (position + length > file.Length)
 return file.PastEnd(position + length, "box");
 position += length;
 }
 // A file whose boxes all fit but that has no mdat box is still reported.
 return media ? null : $"it ends at 0x{file.Length:x} with no media data";
 }

 /// <summary>
 /// Bounds-checked random access over the file; Length is captured once at construction.
 /// </summary>
 private sealed class Reader
 {
 private readonly FileStream file;

 public Reader(FileStream file)
 {
 this.file = file;
 Length = file.Length;
 }

 public long Length { get; }

 public bool TryRead(long offset, long length, out byte[] bytes)
 {
 bytes = [];
 // A negative, out-of-file or over-int-sized request returns false with an empty array and leaves
 // the stream position untouched.
 if (offset < 0 || length < 0 || offset + length > Length || length > int.MaxValue)
 return false;
 bytes = new byte[length];
 file.Position = offset;
 file.ReadExactly(bytes);
 return true;
 }

 public string PastEnd(long end, string part) => $"its {part} runs to 0x{end:x}, past its end at 0x{Length:x}";
 }

 /// <summary>
 /// Reads TIFF integers in the byte order chosen by the file's II or MM mark.
 /// </summary>
 private sealed class ByteOrder(bool littleEndian)
 {
 public uint Uint(ReadOnlySpan<byte> b) => littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
 public ushort Ushort(ReadOnlySpan<byte> b) => littleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b);
 }
}
