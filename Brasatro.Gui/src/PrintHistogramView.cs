using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Gui;

/// <summary>
/// The print's histogram: how many pixels land on each output level, per channel, for a frame printed with given
/// parameters. Counted from an even grid of samples through the same grade as the previews, so it follows every
/// slider tick at little cost.
/// </summary>
public sealed class PrintHistogramView : Control
{
	/// <summary>Output levels per channel: two 8-bit levels a bin.</summary>
	private const int Bins = 128;

	/// <summary>About this many pixels are sampled, whatever the frame's size.</summary>
	private const int Samples = 1 << 14;

	private static readonly IBrush[] ChannelBrushes =
	[
		new SolidColorBrush(Color.FromArgb(0x90, 0xFF, 0x55, 0x55)),
		new SolidColorBrush(Color.FromArgb(0x90, 0x55, 0xD9, 0x7A)),
		new SolidColorBrush(Color.FromArgb(0x90, 0x66, 0x99, 0xFF)),
	];

	private int[][]? _counts;

	/// <summary>Counts the print of <paramref name="frame"/> with <paramref name="parameters"/> and redraws.</summary>
	public void Show(IDensitySource frame, RenderParameters parameters)
	{
		_counts = Count(frame, parameters);
		InvalidateVisual();
	}

	/// <summary>Empties the histogram, for when no picture is shown.</summary>
	public void Clear()
	{
		_counts = null;
		InvalidateVisual();
	}

	/// <summary>Per channel, the sampled pixels in each bin of the 8-bit print.</summary>
	internal static int[][] Count(IDensitySource frame, RenderParameters parameters)
	{
		int[][] counts = [new int[Bins], new int[Bins], new int[Bins]];
		var buffer = frame.DensityBuffer;
		var pixels = frame.Width * frame.Height;
		if (pixels == 0) return counts;
		var step = Math.Max(1, (int)Math.Sqrt((double)pixels / Samples));
		var sampled = new List<int>();
		Density min = new(double.MaxValue, double.MaxValue, double.MaxValue), max = new(double.MinValue, double.MinValue, double.MinValue);
		for (var y = step / 2; y < frame.Height; y += step)
		{
			for (var x = step / 2; x < frame.Width; x += step)
			{
				var i = (y * frame.Width + x) * 3;
				sampled.Add(i);
				min = new(Math.Min(min.R, buffer[i]), Math.Min(min.G, buffer[i + 1]), Math.Min(min.B, buffer[i + 2]));
				max = new(Math.Max(max.R, buffer[i]), Math.Max(max.G, buffer[i + 1]), Math.Max(max.B, buffer[i + 2]));
			}
		}
		// The table spans the samples' own tones, as a preview's spans its frame's.
		var (low, high) = PrintLut.ToneRange(min, max, parameters.Bounds);
		var lut = PrintLut.For(parameters, low, high);
		foreach (var i in sampled)
		{
			var (r, g, b) = CpuGradeRenderer.Grade(buffer[i], buffer[i + 1], buffer[i + 2], parameters.Bounds, lut);
			counts[0][(r >> 8) * Bins / 256]++;
			counts[1][(g >> 8) * Bins / 256]++;
			counts[2][(b >> 8) * Bins / 256]++;
		}
		return counts;
	}

	public override void Render(DrawingContext context)
	{
		var area = new Rect(Bounds.Size);
		if (Application.Current?.FindResource("DockSunkenBrush") is IBrush sunken)
			context.DrawRectangle(sunken, null, area, 3, 3);
		if (_counts is not { } counts || area.Width <= 0 || area.Height <= 0) return;
		// The tallest bin away from the clipped ends sets the scale, so a pile at pure black or white does not flatten
		// the rest.
		var peak = 1;
		foreach (var channel in counts)
			for (var bin = 1; bin < Bins - 1; bin++)
				peak = Math.Max(peak, channel[bin]);
		for (var c = 0; c < counts.Length; c++)
		{
			var geometry = new StreamGeometry();
			using (var figure = geometry.Open())
			{
				figure.BeginFigure(new Point(0, area.Height), true);
				for (var bin = 0; bin < Bins; bin++)
				{
					var height = Math.Min(1.0, (double)counts[c][bin] / peak) * (area.Height - 2);
					figure.LineTo(new Point(bin * area.Width / Bins, area.Height - height));
					figure.LineTo(new Point((bin + 1) * area.Width / Bins, area.Height - height));
				}
				figure.LineTo(new Point(area.Width, area.Height));
				figure.EndFigure(true);
			}
			context.DrawGeometry(ChannelBrushes[c], null, geometry);
		}
	}
}
