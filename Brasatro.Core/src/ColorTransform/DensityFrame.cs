using System;
using System.Threading.Tasks;
using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// A colour frame as film density - red, green and blue straight-line density
/// per pixel - which is the domain the print renderers work in.
///
/// A frame always carries the analysis of the frame it crops from. Against a
/// strip the power is shared; standalone it is the frame's own; either way the
/// geometry is applied by the caller and everything downstream - render, export,
/// display - is shared. Resolve here only forwards:
/// <see cref="FrameAnalysis"/> is the one place exposure is computed, and takes
/// whichever bounds apply.
/// </summary>
public sealed record DensityFrame(float[] DensityBuffer, FrameAnalysis Analysis,
	FrameGeometry Geometry = default) : IDensitySource
{
	// SizeOf, not the raster's dimensions: a quarter turn is non-square by
	// layout, and taking the raster's would scan the frame the wrong way round
	// and leave holes in the display buffer.
	public int Width => Geometry.SizeOf(Analysis.Interior).Width;

	public int Height => Geometry.SizeOf(Analysis.Interior).Height;

	/// <summary>
	/// The crop of the analysed frame. Also the bounds Resolve fits against.
	/// </summary>
	public PixelRect Crop => Analysis.Interior;

	public DensityBounds Bounds => Analysis.Bounds;

	public FilmBase FilmBase => Analysis.FilmBase;

	public static DensityFrame Analyze(IImageBuffer buffer, FrameGeometry geometry = default) =>
		FromAnalysis(buffer, FrameAnalysis.Analyze(buffer), geometry);

	public static DensityFrame FromAnalysis(IImageBuffer buffer, FrameAnalysis analysis,
		FrameGeometry geometry = default) =>
		new(Build(buffer, analysis, geometry), analysis, geometry);

	/// <summary>
	/// Re-presents the frame through a geometry against the buffer it was first
	/// built from. Paths are never composed: the oriented buffer maps straight
	/// back to the pristine one, so a rotation is always a re-read of the
	/// original, never of a previous rotation. The analysis is untouched.
	/// </summary>
	public DensityFrame WithGeometry(IImageBuffer pristine, FrameGeometry geometry) =>
		FromAnalysis(pristine, Analysis, geometry);

	/// <summary>
	/// The same image as seen through a new geometry, without the trip through
	/// the raster: nothing is re-asked of it and rotation is a pure permutation
	/// of the density. Bounds and FilmBase do not move.
	/// Must follow a native frame: a frame is already oriented, and re-seeing
	/// it through a second geometry is a coding error, not a request this
	/// method can answer.
	/// </summary>
	public DensityFrame Oriented(FrameGeometry geometry)
	{
		// Geometry is applied to the native layout only, so a second orientation is refused rather
		// than composed.
		if (Geometry != FrameGeometry.Native)
			throw new System.InvalidOperationException("a frame can only be re-oriented from its native orientation");
		// Native to native returns this same instance, not a copy.
		if (geometry == FrameGeometry.Native) return this;
		var crop = Analysis.Interior;
		var (w, h) = geometry.SizeOf(crop);
		var density = new float[w * h * 3];
		// The source is native, so each target pixel reads straight from its
		// native position within the crop.
		Parallel.For(0, h, y =>
		{
			for (int x = 0; x < w; x++)
			{
				var (nx, ny) = geometry.NativePixel(x, y, crop);
				// DensityBuffer holds only the crop, with row stride crop.Width. NativePixel gives
				// frame coordinates, so the crop origin is subtracted first.
				int src = (((ny - crop.Y) * crop.Width) + (nx - crop.X)) * 3;
				int i = ((y * w) + x) * 3;
				density[i] = DensityBuffer[src]; density[i + 1] = DensityBuffer[src + 1]; density[i + 2] = DensityBuffer[src + 2];
			}
		});
		return new DensityFrame(density, Analysis, geometry);
	}

	/// <summary>
	/// The frame back in its native orientation, through geometry alone. The
	/// inverse of <see cref="Oriented"/>.
	/// </summary>
	public DensityFrame Native()
	{
		if (Geometry == FrameGeometry.Native) return this;
		var crop = Analysis.Interior;
		// The native buffer is always crop-sized, whatever the current geometry's Width and
		// Height.
		var native = new float[crop.Width * crop.Height * 3];
		int w = Width;
		Parallel.For(0, Height, y =>
		{
			for (int x = 0; x < w; x++)
			{
				var (nx, ny) = Geometry.NativePixel(x, y, crop);
				int src = (((ny - crop.Y) * crop.Width) + (nx - crop.X)) * 3;
				int i = ((y * w) + x) * 3;
				// This is the scatter form of Oriented's gather: the same index pair, with source
				// and target swapped.
				native[src] = DensityBuffer[i]; native[src + 1] = DensityBuffer[i + 1]; native[src + 2] = DensityBuffer[i + 2];
			}
		});
		// Geometry is left to its default, which is what Native checks against.
		return new DensityFrame(native, Analysis);
	}

	private static float[] Build(IImageBuffer buffer, FrameAnalysis analysis, FrameGeometry geometry)
	{
		// Permuted by position rather than read in order. Native is the
		// identity map.
		var crop = analysis.Interior;
		var (w, h) = geometry.SizeOf(crop);
		var density = new float[w * h * 3];
		Parallel.For(0, h, y =>
		{
			for (int x = 0; x < w; x++)
			{
				var (nx, ny) = geometry.NativePixel(x, y, crop);
				// GetPixel takes frame coordinates from NativePixel, not crop-relative ones.
				var (r, g, b) = buffer.GetPixel(nx, ny);
				var d = Density.FromLinear(LinearRgb.FromSrgb16(r, g, b));
				int i = ((y * w) + x) * 3;
				// Density is narrowed to float for storage. Every reader of DensityBuffer sees
				// these float values.
				density[i] = (float)d.R; density[i + 1] = (float)d.G; density[i + 2] = (float)d.B;
			}
		});
		return density;
	}

	/// <summary>
	/// Resolves this frame's analysis against any bounds, returned whole. One
	/// normalisation mechanism, two scopes: a frame's own bounds for manual
	/// working, and the strip's window once steady state has learned it.
	/// </summary>
	public RenderParameters Resolve(FrameAdjustments adjustments) => Analysis.Resolve(adjustments);

	public RenderParameters Resolve(DensityBounds bounds, double? manualAnchor, double? manualGradeR,
		SplitGrade splitGrade = default) =>
		Analysis.Resolve(bounds, manualAnchor, manualGradeR, splitGrade);
}
