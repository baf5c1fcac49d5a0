using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>
/// The reference renderer: pure control-flow math over density, on the CPU.
/// </summary>
public sealed class CpuGradeRenderer : IGradeRenderer
{
	public Task<WriteableBitmap?> RenderPreviewAsync(IDensitySource frame, RenderParameters parameters, int width, int height, CancellationToken cancellationToken = default)
	{
		if (width <= 0 || height <= 0)
		{
			return Task.FromResult<WriteableBitmap?>(null);
		}
		// The token is not passed on, so a render that has started always runs to the end.
		return Task.Run<WriteableBitmap?>(() => RenderPreview(frame, parameters, width, height));
	}

	public Task<PixelBuffer?> RenderForSaveAsync(DensityFrame frame, RenderParameters parameters, CancellationToken cancellationToken = default) =>
		Task.Run<PixelBuffer?>(() => RenderForSave(frame, parameters));

	/// <summary>
	/// The destination 16-bit pixels for a full-resolution render.
	/// </summary>
	private static PixelBuffer RenderForSave(DensityFrame frame, RenderParameters parameters)
	{
		var buffer = frame.DensityBuffer;
		// The lookup table is built from the parameters and the whole buffer before any row is
		// graded.
		var lut = PrintLut.ForSave(parameters, buffer);
		var bounds = parameters.Bounds;
		// Same layout as the source: three values per pixel, row after row.
		var pixels = new ushort[buffer.Length];
		// Each pixel reads and writes its own three values.
		Parallel.For(0, frame.Height, y =>
		{
			// Rows are taken as packed, with no padding between them.
			var row = y * frame.Width * 3;
			for (var i = row; i < row + frame.Width * 3; i += 3)
			{
				var (r, g, b) = Grade(buffer[i], buffer[i + 1], buffer[i + 2], bounds, lut);
				pixels[i] = r;
				pixels[i + 1] = g;
				pixels[i + 2] = b;
			}
		});
		return new PixelBuffer(frame.Width, frame.Height, pixels);
	}

	/// <remarks>
	/// Writes <see cref="PreviewBitmap"/>'s pixels through an unsafe pointer, in parallel
	/// over rows: each pixel is independent except for the shared input frame.
	/// </remarks>
	private static unsafe WriteableBitmap RenderPreview(IDensitySource frame, RenderParameters parameters, int width, int height)
	{
		var bounds = parameters.Bounds;
		var lut = PrintLut.For(parameters, frame.DensityBuffer);
		var bitmap = PreviewBitmap.Create(width, height);
		using var locked = bitmap.Lock();
		var basePtr = (byte*)locked.Address;
		// The bitmap's rows may be padded, so the stride steps rows rather than width times the
		// pixel size.
		var stride = locked.RowBytes;
		var buffer = frame.DensityBuffer;
		var srcWidth = frame.Width;
		var srcHeight = frame.Height;
		var scaleX = (double)srcWidth / width;
		var scaleY = (double)srcHeight / height;
		Parallel.For(0, height, y =>
		{
			var row = basePtr + y * stride;
			// Centres are mapped onto centres. Example: halving 4 px into 2 samples at 0.5 and
			// 2.5.
			var syf = (y + 0.5) * scaleY - 0.5;
			for (var x = 0; x < width; x++)
			{
				var sxf = (x + 0.5) * scaleX - 0.5;
				var (densityR, densityG, densityB) = SampleBilinear(buffer, srcWidth, srcHeight, sxf, syf);
				var (r, g, b) = Grade(densityR, densityG, densityB, bounds, lut);
				// The top byte of each 16-bit count feeds the 8-bit preview.
				PreviewBitmap.Write(row, x, (byte)(r >> 8), (byte)(g >> 8), (byte)(b >> 8));
			}
		});
		return bitmap;
	}

	/// <summary>
	/// Normalization then print model then encoding for one pixel, by the printer
	/// model.
	/// </summary>
	internal static (ushort R, ushort G, ushort B) Grade(double densityR, double densityG, double densityB, DensityBounds bounds, PrintLut lut)
	{
		var tone = NormalizedTone.FromDensity(new Density(densityR, densityG, densityB), bounds);
		return (Count(lut.Print(tone.R)), Count(lut.Print(tone.G)), Count(lut.Print(tone.B)));
	}

	/// <summary>
	/// Expects encoded values in 0..1; 0.5 gives 32768.
	/// </summary>
	private static ushort Count(double encoded) => (ushort)Math.Round(encoded * ushort.MaxValue, MidpointRounding.AwayFromZero);

	/// <summary>
	/// Bilinear density at a fractional source location, edge-clamped. Interpolation
	/// is over density, deliberately.
	/// </summary>
	internal static (double R, double G, double B) SampleBilinear(float[] buffer, int srcWidth, int srcHeight, double x, double y)
	{
		var x0 = (int)Math.Floor(x);
		var y0 = (int)Math.Floor(y);
		var fx = x - x0;
		var fy = y - y0;
		// Clamping after the fraction is taken keeps the weights while edge samples repeat the
		// border pixel.
		var x1 = Math.Clamp(x0 + 1, 0, srcWidth - 1);
		var y1 = Math.Clamp(y0 + 1, 0, srcHeight - 1);
		x0 = Math.Clamp(x0, 0, srcWidth - 1);
		y0 = Math.Clamp(y0, 0, srcHeight - 1);

		var i00 = (y0 * srcWidth + x0) * 3;
		var i10 = (y0 * srcWidth + x1) * 3;
		var i01 = (y1 * srcWidth + x0) * 3;
		var i11 = (y1 * srcWidth + x1) * 3;
		return (
			Lerp2(buffer[i00], buffer[i10], buffer[i01], buffer[i11], fx, fy),
			Lerp2(buffer[i00 + 1], buffer[i10 + 1], buffer[i01 + 1], buffer[i11 + 1], fx, fy),
			Lerp2(buffer[i00 + 2], buffer[i10 + 2], buffer[i01 + 2], buffer[i11 + 2], fx, fy));
	}

	private static double Lerp2(double v00, double v10, double v01, double v11, double fx, double fy) =>
		(v00 + ((v10 - v00) * fx)) * (1 - fy) + ((v01 + ((v11 - v01) * fx)) * fy);
}
