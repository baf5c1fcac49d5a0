using Avalonia.Media.Imaging;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>
/// Grades a frame's density into a print: a preview bitmap at a given size, or the full-resolution 16-bit pixels a
/// save writes. A null result means this engine could not render the call, so a fallback may take it.
/// </summary>
public interface IGradeRenderer
{
	Task<WriteableBitmap?> RenderPreviewAsync(IDensitySource frame, RenderParameters parameters, int width, int height, CancellationToken cancellationToken = default);

	Task<PixelBuffer?> RenderForSaveAsync(DensityFrame frame, RenderParameters parameters, CancellationToken cancellationToken = default);
}
