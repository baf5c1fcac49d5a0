using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>
/// A keeper of frames that already lie on disk in a file of their own, which it can lend out
/// instead of having the frame written again (see <see cref="FrameTransport.Files"/>).
/// </summary>
public interface IDensityFileSource
{
    /// <summary>
    /// The file holding exactly <paramref name="frame"/>, held in place until the hold is
    /// disposed; null when the frame is not one of this source's files.
    /// </summary>
    DensityCache.HeldFile? TryHoldFile(IDensitySource frame);
}
