using Brasatro.Core.Abstractions;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;

namespace Brasatro.Gui;

/// <summary>
/// One roll's frames among a flat field's, corrected the way that field's own
/// estimate and gain say they were corrected.
/// </summary>
/// <remarks>
/// Corrections meet the pixels in one place, whatever the use: every decode goes
/// through <see cref="DecodeAsync"/>.
/// </remarks>
internal sealed class CorrectedFrames(IImageLoader loader, FlatFieldCorrection? correction)
{
	public async Task<PixelBuffer> DecodeAsync(string path)
	{
		var decoded = await loader.LoadAsync(path, DecodeSettings.Full);
		// Correction is applied in place to the decoded buffer; with no flat field the decode is
		// returned as it came.
		correction?.Apply(decoded);
		return decoded;
	}
}
