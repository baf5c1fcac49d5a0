using System;
using System.Threading.Tasks;
using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// The long edge cap, and the box mean a reduced density buffer is built from,
/// whether its source is an image crop or an existing density buffer.
/// </summary>
internal static class DensityReduction
{
	public static (int Width, int Height)? SizeFor(PixelRect crop, int longEdgeCap)
	{
		int longEdge = Math.Max(crop.Width, crop.Height);
		// Null means no reduction, and a long edge equal to the cap also counts. Callers then keep
		// the source size.
		if (longEdge <= longEdgeCap) return null;
		double scale = (double)longEdgeCap / longEdge;
		// Both edges use one scale, so the aspect ratio holds. 6000x4000 at cap 2560 gives scale
		// 0.42667 and a result of 2560x1707.
		return (Round(crop.Width * scale), Round(crop.Height * scale));
	}

	/// <summary>
	/// Box mean rather than a sampling grid: every source pixel contributes to
	/// the target pixels it overlaps in proportion to the overlap, averaged in
	/// linear light. The float target is written once, in the display buffer's
	/// order.
	///
	/// Source pixels are gathered through a light source, so the crop and a
	/// loaded density buffer reduce through the same code.
	/// </summary>
	public static float[] Reduce(IImageBuffer buffer, PixelRect crop, int width, int height) =>
		ReduceLight(new CroppedImage(buffer, crop), crop.Width, crop.Height, width, height);

	/// <summary>
	/// A display buffer's density is already film density, so it reduces through
	/// the same code with the pixel source swapped - no decode.
	/// </summary>
	public static float[] ReduceDensity(float[] source, int sourceWidth, int sourceHeight, int width, int height) =>
		ReduceLight(new DensityPixels(source, sourceWidth), sourceWidth, sourceHeight, width, height);

	private static float[] ReduceLight<TSource>(TSource source, int sourceWidth, int sourceHeight,
		int width, int height) where TSource : struct, ILightSource
	{
		var density = new float[width * height * 3];
		// Box size in source pixels. It can be fractional: 6000 across 2560 gives 2.34375 source
		// pixels per target pixel.
		double boxWidth = (double)sourceWidth / width;
		double boxHeight = (double)sourceHeight / height;
		Parallel.For(0, height, y =>
		{
			double y0 = y * boxHeight, y1 = (y + 1) * boxHeight;
			// The clamp keeps rounding in the last box's far edge from reaching a row past the
			// source.
			int rowFirst = (int)Math.Floor(y0), rowLast = Math.Min((int)Math.Ceiling(y1) - 1, sourceHeight - 1);
			for (int x = 0; x < width; x++)
			{
				double x0 = x * boxWidth, x1 = (x + 1) * boxWidth;
				int colFirst = (int)Math.Floor(x0), colLast = Math.Min((int)Math.Ceiling(x1) - 1, sourceWidth - 1);
				double dr = 0, dg = 0, db = 0, weight = 0;
				for (int sy = rowFirst; sy <= rowLast; sy++)
				{
					// This is the fractional vertical overlap. With y0 = 2.34375, row 2
					// contributes 0.65625 and row 3 a full 1.
					double wy = Math.Min(y1, sy + 1) - Math.Max(y0, sy);
					for (int sx = colFirst; sx <= colLast; sx++)
					{
						double w = wy * (Math.Min(x1, sx + 1) - Math.Max(x0, sx));
						var linear = source.At(sx, sy);
						// Dividing by the summed weight, not the nominal box area, keeps clamped
						// edge boxes a true mean.
						dr += linear.R * w; dg += linear.G * w; db += linear.B * w; weight += w;
					}
				}
				// Averaging happens in linear light before conversion. Averaging density directly
				// would give a geometric mean of the light instead.
				var d = Density.FromLinear(new LinearRgb(dr / weight, dg / weight, db / weight));
				int i = ((y * width) + x) * 3;
				density[i] = (float)d.R; density[i + 1] = (float)d.G; density[i + 2] = (float)d.B;
			}
		});
		return density;
	}

	/// <summary>
	/// Re-reads a density buffer through a geometry. Rotation is a permutation
	/// of an already-standardised buffer: no decode, no reduction.
	/// </summary>
	public static (float[] Density, int Width, int Height) Permute(
		float[] source, int sourceWidth, int sourceHeight, FrameGeometry geometry)
	{
		var extent = PixelRect.WholeFrame(sourceWidth, sourceHeight);
		var (w, h) = geometry.SizeOf(extent);
		var density = new float[w * h * 3];
		Parallel.For(0, h, y =>
		{
			for (int x = 0; x < w; x++)
			{
				var (nx, ny) = geometry.NativePixel(x, y, extent);
				// The extent starts at the origin, so no offset is subtracted here, unlike the
				// crop-based permutations.
				int src = ((ny * sourceWidth) + nx) * 3;
				int i = ((y * w) + x) * 3;
				density[i] = source[src]; density[i + 1] = source[src + 1]; density[i + 2] = source[src + 2];
			}
		});
		return (density, w, h);
	}

	/// <summary>
	/// The floor of 1 keeps a thin crop from collapsing. A 10000x3 crop at cap 2560 would otherwise
	/// round its short edge to 0.
	/// </summary>
	private static int Round(double value) => Math.Max(1, (int)Math.Round(value, MidpointRounding.AwayFromZero));

	private readonly struct CroppedImage(IImageBuffer buffer, PixelRect crop) : ILightSource
	{
		public LinearRgb At(int x, int y)
		{
			// One 48-bit read per pixel.
			var (r, g, b) = buffer.GetPixel(crop.X + x, crop.Y + y);
			return LinearRgb.FromSrgb16(r, g, b);
		}
	}

	private readonly struct DensityPixels(float[] density, int width) : ILightSource
	{
		public LinearRgb At(int x, int y)
		{
			int i = ((y * width) + x) * 3;
			return new Density(density[i], density[i + 1], density[i + 2]).ToLinear();
		}
	}

	private interface ILightSource
	{
		LinearRgb At(int x, int y);
	}
}
