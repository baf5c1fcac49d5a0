/*
 * Magic value, format version and header byte size checked by NormalizedFrameLoader.
 */
namespace Brasatro.Imaging;

internal static class NormalizedFrameFormat
{
 public const uint MagicNumber = 0x4E4F524D;
 public const int Version = 2;
 public const int HeaderSize = 16;
}
