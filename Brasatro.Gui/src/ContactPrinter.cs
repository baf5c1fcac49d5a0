namespace Brasatro.Gui;

using System;
using Brasatro.Core.ColorTransform;

/// <summary>
/// Draws a contact sheet's cells, keeping one print transform across cells for as long as the source stays the same.
/// </summary>
public sealed class ContactPrinter : IDisposable
{
	private IDensitySource? _source;
	private PrintShader? _print;

	/// <summary>
	/// One cell at <paramref name="width"/>×<paramref name="height"/>, drawn by <see cref="PrintShader.Draw"/> at
	/// this cell's own size.
	/// </summary>
	public unsafe PreviewPixels Render(IDensitySource source, RenderParameters parameters, int width, int height)
	{
		// The transform is rebuilt only when the source object changes, so cells of one roll share
		// it.
		if (!ReferenceEquals(source, _source) || _print is null)
		{
			// Released before replacing, so a new source never leaves the old transform alive.
			_print?.Release();
			_print = null;
			_print = new PrintShader(DisplayDensity.Of(source, 2560));
			_source = source;
		}
		// Four bytes per pixel for Rgba8888; a 200×150 cell takes 120,000 bytes.
		var pixels = new byte[width * height * 4];
		var info = new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul);
		// Pinned while Skia draws straight into the managed buffer; the surface must not outlive
		// this block.
		fixed (byte* address = pixels)
		{
			using var surface = SkiaSharp.SKSurface.Create(info, (nint)address, width * 4)
				?? throw new InvalidOperationException("could not make a cell surface");
			_print.Draw(surface.Canvas, parameters, SkiaSharp.SKRect.Create(width, height), null);
			// Flushed inside the pinned block so every pixel is written before the buffer can
			// move.
			surface.Flush();
		}
		return new PreviewPixels(width, height, pixels);
	}

	public void Dispose()
	{
		_print?.Release();
		_print = null;
		_source = null;
	}
}
