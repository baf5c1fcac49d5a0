using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Exact per-channel extremes of a buffer of film density.
///
/// The result is keyed on the buffer, so callers asking about the same array
/// share one measurement instead of each walking the full frame again.
///
/// The table holds the extremes for the array's lifetime and lets them go
/// with it.
/// </summary>
public static class DensityExtremes
{
	/// <summary>
	/// Pixels per parallel work item. The item count rounds up, so 100,000 pixels make two items
	/// and the second covers the last 34,464.
	/// </summary>
	private const int Chunk = 65536;

	private sealed record Box(Density Min, Density Max);

	private static readonly ConditionalWeakTable<float[], Box> Measured = new();

	public static (Density Min, Density Max) Of(float[] density)
	{
		// Measure runs only when this array has no entry yet. Later writes to the same array are
		// not re-measured.
		var box = Measured.GetValue(density, Measure);
		return (box.Min, box.Max);
	}

	private static Box Measure(float[] density)
	{
		// Sentinel seeds: a buffer of fewer than three floats comes back with MaxValue minima and
		// MinValue maxima. Trailing floats past a whole pixel are ignored.
		float minR = float.MaxValue, minG = float.MaxValue, minB = float.MaxValue;
		float maxR = float.MinValue, maxG = float.MinValue, maxB = float.MinValue;
		int pixels = density.Length / 3;
		var gate = new object();
		// Chunks of pixels, each folded locally and merged under the lock.
		Parallel.For(0, (pixels + Chunk - 1) / Chunk,
			() => (minR, minG, minB, maxR, maxG, maxB),
			(c, _, local) =>
			{
				// Indices are in floats, three per pixel. The last chunk is clamped to the pixel
				// count, not to a full Chunk.
				for (int i = c * Chunk * 3,
					end = Math.Min((c + 1) * Chunk, pixels) * 3; i < end; i += 3)
				{
					float r = density[i], g = density[i + 1], b = density[i + 2];
					local = (Math.Min(local.Item1, r), Math.Min(local.Item2, g), Math.Min(local.Item3, b),
						Math.Max(local.Item4, r), Math.Max(local.Item5, g), Math.Max(local.Item6, b));
				}
				return local;
			},
			local =>
			{
				// min/max over exact floats are order-independent, so the parallel
				// result is identical to a sequential one.
				lock (gate)
				{
					minR = Math.Min(minR, local.Item1); minG = Math.Min(minG, local.Item2);
					minB = Math.Min(minB, local.Item3); maxR = Math.Max(maxR, local.Item4);
					maxG = Math.Max(maxG, local.Item5); maxB = Math.Max(maxB, local.Item6);
				}
			});
		return new Box(new Density(minR, minG, minB), new Density(maxR, maxG, maxB));
	}
}
