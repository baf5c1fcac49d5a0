/*
 * Where a calibration pair is decoded relative to a pass, and the async callback given each frame
 * with its buffer.
 */
using System.Threading.Tasks;

namespace Brasatro.Imaging;

public enum CalibrationPairDecode
{
 InsideThePass,

 AheadOfThePass,
}

public delegate Task FrameInHand(RollPassFrame frame, PixelBuffer buffer);
