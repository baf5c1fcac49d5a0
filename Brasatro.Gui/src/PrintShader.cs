using System.Runtime.InteropServices;
using Brasatro.Core.ColorTransform;
using SkiaSharp;

namespace Brasatro.Gui;

/// <summary>
/// A frame's display density, held ready to print at any size with any <see cref="RenderParameters"/>. On a GPU
/// canvas a Skia runtime shader grades every drawn pixel, so a slider tick costs only a new print table; on a CPU
/// canvas (a contact cell's surface) the same grade runs on the CPU, since Skia's bundled build runs runtime shaders
/// on the GPU only. Both paths grade as <see cref="CpuGradeRenderer"/> does: bilinear density, stretched to tone by
/// the bounds, printed through the <see cref="PrintLut"/> of <see cref="PrintCurve"/>.
/// </summary>
public sealed class PrintShader
{
	/// <summary>
	/// Entries per row of the print table's image: 16384 entries, the most <see cref="PrintLut"/> makes, are four
	/// rows, inside any GPU's texture limit. A power of two, so the row split is exact.
	/// </summary>
	private const int TableWidth = 4096;

	private const string Source = """
		uniform shader density;
		uniform shader table;
		uniform float2 origin;
		uniform float2 step;
		uniform float2 last;
		uniform float3 gain;
		uniform float3 offset;
		uniform float3 tone;
		uniform float tableWidth;

		half4 main(float2 p) {
			float2 s = (p - origin) * step - 0.5;
			float2 f = floor(s);
			float2 w = s - f;
			float2 a = clamp(f, float2(0), last) + 0.5;
			float2 b = clamp(f + 1, float2(0), last) + 0.5;
			float3 d = mix(mix(sample(density, a).rgb, sample(density, float2(b.x, a.y)).rgb, w.x),
				mix(sample(density, float2(a.x, b.y)).rgb, sample(density, b).rgb, w.x), w.y);
			float3 at = clamp((d * gain + offset - tone.x) / tone.y * tone.z, float3(0), float3(tone.z));
			float3 i = min(floor(at), float3(tone.z - 1));
			float3 u = at - i;
			float3 row = floor(i / tableWidth);
			float3 col = i - row * tableWidth;
			float3 row1 = floor((i + 1) / tableWidth);
			float3 col1 = i + 1 - row1 * tableWidth;
			float3 v = float3(
				mix(sample(table, float2(col.r, row.r) + 0.5).r, sample(table, float2(col1.r, row1.r) + 0.5).r, u.r),
				mix(sample(table, float2(col.g, row.g) + 0.5).r, sample(table, float2(col1.g, row1.g) + 0.5).r, u.g),
				mix(sample(table, float2(col.b, row.b) + 0.5).r, sample(table, float2(col1.b, row1.b) + 0.5).r, u.b));
			return half4(clamp(v, float3(0), float3(1)), 1);
		}
		""";

	private static readonly Lazy<(SKRuntimeEffect? Effect, string? Reason)> Effect = new(Compile);

	/// <summary>Why the print shader cannot run in this process, or null when it can.</summary>
	public static string? Unavailable => Effect.Value.Reason;

	private readonly object _lock = new();
	private readonly DisplayDensity _density;
	private SKImage? _image;
	// Three floats a pixel, made on the first CPU draw only.
	private float[]? _rgb;
	// The print table of the last parameters drawn, and its image once the shader has used it.
	private RenderParameters? _printed;
	private PrintLut? _lut;
	private SKImage? _table;
	private bool _released;

	/// <summary>Holds the density; nothing is copied until the first draw asks for it.</summary>
	public PrintShader(DisplayDensity density) => _density = density;

	public int Width => _density.Width;
	public int Height => _density.Height;

	/// <summary>
	/// Prints the whole frame into <paramref name="destination"/>, stretched to it. With a <paramref name="gpu"/>
	/// context the shader draws; without one the print is graded on the CPU at the destination's device size. Does
	/// nothing once released.
	/// </summary>
	public void Draw(SKCanvas canvas, RenderParameters parameters, SKRect destination, GRContext? gpu)
	{
		lock (_lock)
		{
			if (_released || Width <= 0 || Height <= 0 || destination.Width <= 0 || destination.Height <= 0) return;
			var (lut, table) = PrintFor(parameters, gpu is not null);
			if (gpu is null || table is null || !DrawShaded(canvas, parameters.Bounds, lut, table, destination))
			{
				DrawGraded(canvas, parameters.Bounds, lut, destination);
			}
		}
	}

	/// <summary>Lets go of the images. Safe to call while another thread draws, and more than once.</summary>
	public void Release()
	{
		lock (_lock)
		{
			_released = true;
			_image?.Dispose();
			_image = null;
			_table?.Dispose();
			_table = null;
			_lut = null;
			_rgb = null;
		}
	}

	private static (SKRuntimeEffect?, string?) Compile()
	{
		try
		{
			var effect = SKRuntimeEffect.Create(Source, out var errors);
			return effect is null ? (null, "the print shader does not compile: " + errors) : (effect, null);
		}
		catch (Exception e) when (e is DllNotFoundException or TypeInitializationException or EntryPointNotFoundException)
		{
			return (null, "Skia is not available: " + e.Message);
		}
	}

	/// <summary>
	/// The print table for these parameters over this frame's own tones (as <see cref="PrintLut.For(RenderParameters, float[])"/>
	/// takes them, here from the stored extremes), kept while the parameters stay; with its image for the shader.
	/// </summary>
	private (PrintLut, SKImage?) PrintFor(RenderParameters parameters, bool image)
	{
		if (_lut is null || _printed != parameters)
		{
			_table?.Dispose();
			_table = null;
			var (low, high) = PrintLut.ToneRange(_density.Min, _density.Max, parameters.Bounds);
			_lut = PrintLut.For(parameters, low, high);
			_printed = parameters;
		}
		if (image)
		{
			_table ??= TableImage(_lut.Values);
		}
		return (_lut, _table);
	}

	/// <summary>The table as rows of <see cref="TableWidth"/> half-float entries, each in its pixel's red.</summary>
	private static SKImage TableImage(float[] values)
	{
		var rows = (values.Length + TableWidth - 1) / TableWidth;
		var pixels = new Half[TableWidth * rows * 4];
		for (var i = 0; i < values.Length; i++)
		{
			pixels[i * 4] = (Half)values[i];
			pixels[i * 4 + 3] = (Half)1f;
		}
		var info = new SKImageInfo(TableWidth, rows, SKColorType.RgbaF16, SKAlphaType.Premul);
		return SKImage.FromPixelCopy(info, MemoryMarshal.AsBytes(pixels.AsSpan()), TableWidth * 8);
	}

	private bool DrawShaded(SKCanvas canvas, DensityBounds bounds, PrintLut lut, SKImage table, SKRect destination)
	{
		if (Effect.Value.Effect is not { } effect) return false;
		// Half floats as stored, which Skia uploads to the GPU once and keeps while the image lives.
		_image ??= SKImage.FromPixelCopy(new SKImageInfo(Width, Height, SKColorType.RgbaF16, SKAlphaType.Premul),
			MemoryMarshal.AsBytes(_density.Pixels.AsSpan()), Width * 8);
		var (r, g, b) = PrintLut.Stretch(bounds);
		var uniforms = new SKRuntimeEffectUniforms(effect)
		{
			{ "origin", new[] { destination.Left, destination.Top } },
			{ "step", new[] { Width / destination.Width, Height / destination.Height } },
			{ "last", new[] { Width - 1f, Height - 1f } },
			{ "gain", new[] { (float)r.Item1, (float)g.Item1, (float)b.Item1 } },
			{ "offset", new[] { (float)r.Item2, (float)g.Item2, (float)b.Item2 } },
			{ "tone", new[] { (float)lut.ToneLow, (float)(lut.ToneHigh - lut.ToneLow), lut.Values.Length - 1f } },
			{ "tableWidth", (float)TableWidth },
		};
		using var densityShader = _image.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
		using var tableShader = table.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
		var children = new SKRuntimeEffectChildren(effect)
		{
			{ "density", densityShader },
			{ "table", tableShader },
		};
		using var shader = effect.ToShader(true, uniforms, children);
		if (shader is null) return false;
		// Nearest sampling: the shader reads texel centres and interpolates itself, as the CPU path does.
		using var paint = new SKPaint { Shader = shader, FilterQuality = SKFilterQuality.None };
		canvas.DrawRect(destination, paint);
		return true;
	}

	/// <summary>The CPU grade of <see cref="CpuGradeRenderer"/>, at the device size the destination covers.</summary>
	private unsafe void DrawGraded(SKCanvas canvas, DensityBounds bounds, PrintLut lut, SKRect destination)
	{
		var device = canvas.TotalMatrix.MapRect(destination);
		var width = Math.Max(1, (int)Math.Round(device.Width));
		var height = Math.Max(1, (int)Math.Round(device.Height));
		var rgb = _rgb ??= Rgb(_density);
		int srcWidth = Width, srcHeight = Height;
		var scaleX = (double)srcWidth / width;
		var scaleY = (double)srcHeight / height;
		using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
		var basePtr = (byte*)bitmap.GetPixels();
		var stride = bitmap.RowBytes;
		Parallel.For(0, height, y =>
		{
			var row = basePtr + y * stride;
			var syf = (y + 0.5) * scaleY - 0.5;
			for (var x = 0; x < width; x++)
			{
				var (densityR, densityG, densityB) = CpuGradeRenderer.SampleBilinear(rgb, srcWidth, srcHeight, (x + 0.5) * scaleX - 0.5, syf);
				var (r, g, b) = CpuGradeRenderer.Grade(densityR, densityG, densityB, bounds, lut);
				PreviewBitmap.Write(row, x, (byte)(r >> 8), (byte)(g >> 8), (byte)(b >> 8));
			}
		});
		canvas.DrawBitmap(bitmap, destination);
	}

	/// <summary>The stored half-float density widened back to three floats a pixel.</summary>
	private static float[] Rgb(DisplayDensity density)
	{
		var rgb = new float[density.Width * density.Height * 3];
		for (var i = 0; i < rgb.Length / 3; i++)
		{
			rgb[i * 3] = (float)density.Pixels[i * 4];
			rgb[i * 3 + 1] = (float)density.Pixels[i * 4 + 1];
			rgb[i * 3 + 2] = (float)density.Pixels[i * 4 + 2];
		}
		return rgb;
	}
}
