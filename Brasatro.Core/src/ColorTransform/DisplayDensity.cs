using System;
using System.Threading.Tasks;
using Brasatro.Core.Abstractions;
using static Brasatro.Core.ColorTransform.DensityReduction;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// A frame's film density as half-precision RGBA, reduced to a long edge cap,
/// which is all the display ever shows. Carries the extremes of the stored
/// values.
/// </summary>
public sealed class DisplayDensity
{
	private DisplayDensity(Half[] pixels, int width, int height, Density min, Density max) =>
		(Pixels, Width, Height, Min, Max) = (pixels, width, height, min, max);

	public Half[] Pixels { get; }
	public int Width { get; }
	public int Height { get; }
	public Density Min { get; }
	public Density Max { get; }

	public static DisplayDensity Of(IDensitySource source, int longEdgeCap = 2560) =>
		Of(source.DensityBuffer, source.Width, source.Height, longEdgeCap);

	public static DisplayDensity Of(float[] density, int width, int height, int longEdgeCap = 2560)
	{
		// Only an oversized frame is reduced. Otherwise the caller's buffer is read as is, at its
		// own size.
		if (SizeFor(PixelRect.WholeFrame(width, height), longEdgeCap) is var (w, h))
		{
			density = ReduceDensity(density, width, height, w, h);
			(width, height) = (w, h);
		}

		// Four halves per pixel: RGB density plus a constant alpha.
		var pixels = new Half[width * height * 4];
		var one = (Half)1f;
		float minR = float.MaxValue, minG = float.MaxValue, minB = float.MaxValue;
		float maxR = float.MinValue, maxG = float.MinValue, maxB = float.MinValue;
		// An empty frame leaves the sentinel seeds as Min and Max.
		var gate = new object();
		// Parallel by row with local min/max folded under a lock, in the same
		// pass as the store.
		Parallel.For(0, height,
			() => (minR, minG, minB, maxR, maxG, maxB),
			(y, _, local) =>
			{
				for (int x = 0; x < width; x++)
				{
					int i = (y * width) + x;
					// Float for the arithmetic and Half for the store. The
					// extremes are taken of the stored values - the range that
					// is displayed is the range that is measured.
					var r = (Half)density[i * 3];
					var g = (Half)density[(i * 3) + 1];
					var b = (Half)density[(i * 3) + 2];
					pixels[i * 4] = r;
					pixels[(i * 4) + 1] = g;
					pixels[(i * 4) + 2] = b;
					pixels[(i * 4) + 3] = one;
					local = (Math.Min(local.Item1, (float)r), Math.Min(local.Item2, (float)g),
						Math.Min(local.Item3, (float)b), Math.Max(local.Item4, (float)r),
						Math.Max(local.Item5, (float)g), Math.Max(local.Item6, (float)b));
				}
				return local;
			},
			local =>
			{
				// Min and max do not depend on merge order, so the result matches a sequential
				// pass.
				lock (gate)
				{
					minR = Math.Min(minR, local.Item1); minG = Math.Min(minG, local.Item2);
					minB = Math.Min(minB, local.Item3); maxR = Math.Max(maxR, local.Item4);
					maxG = Math.Max(maxG, local.Item5); maxB = Math.Max(maxB, local.Item6);
				}
			});

		return new DisplayDensity(pixels, width, height,
			new Density(minR, minG, minB), new Density(maxR, maxG, maxB));
	}
}
