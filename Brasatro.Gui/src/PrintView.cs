using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Gui;

/// <summary>
/// The live print: a <see cref="PrintShader"/> drawn straight onto the window's Skia canvas, fitted to this control's
/// bounds with its aspect kept and centred. A new <see cref="Parameters"/> only redraws. When the canvas cannot run
/// the shader, <see cref="Unavailable"/> says why, once per picture.
/// </summary>
public sealed class PrintView : Control
{
	private PrintShader? _print;
	private RenderParameters _parameters;
	private bool _reported;

	/// <summary>Raised on the UI thread with the reason the live print cannot be drawn here.</summary>
	public event Action<string>? Unavailable;

	public bool HasPicture => _print is not null;

	/// <summary>The print parameters the picture is drawn with; setting them redraws.</summary>
	public RenderParameters Parameters
	{
		get => _parameters;
		set
		{
			_parameters = value;
			InvalidateVisual();
		}
	}

	/// <summary>Shows <paramref name="print"/>, taking it over: the picture it replaces is released.</summary>
	public void Show(PrintShader print, RenderParameters parameters)
	{
		if (!ReferenceEquals(_print, print)) _print?.Release();
		_print = print;
		_reported = false;
		Parameters = parameters;
	}

	/// <summary>Drops and releases the picture; the view draws nothing until the next <see cref="Show"/>.</summary>
	public void Clear()
	{
		_print?.Release();
		_print = null;
		InvalidateVisual();
	}

	public override void Render(DrawingContext context)
	{
		if (_print is not { } print || print.Width <= 0 || print.Height <= 0) return;
		var scale = Math.Min(Bounds.Width / print.Width, Bounds.Height / print.Height);
		if (!(scale > 0)) return;
		var size = new Size(print.Width * scale, print.Height * scale);
		var fitted = new Rect(new Point((Bounds.Width - size.Width) / 2, (Bounds.Height - size.Height) / 2), size);
		context.Custom(new PrintDraw(this, print, _parameters, fitted));
	}

	private void Report(PrintShader print, string reason)
	{
		// Only the picture still shown is reported, and only once.
		if (_reported || !ReferenceEquals(_print, print)) return;
		_reported = true;
		Unavailable?.Invoke(reason);
	}

	/// <summary>Runs on the render thread with the parameters as they were when the frame was recorded.</summary>
	private sealed class PrintDraw(PrintView owner, PrintShader print, RenderParameters parameters, Rect bounds) : ICustomDrawOperation
	{
		public Rect Bounds => bounds;

		public bool HitTest(Point p) => false;

		public bool Equals(ICustomDrawOperation? other) =>
			other is PrintDraw draw && ReferenceEquals(draw.Print, print) && draw.Parameters == parameters && draw.Bounds == bounds;

		private PrintShader Print => print;
		private RenderParameters Parameters => parameters;

		public void Render(ImmediateDrawingContext context)
		{
			string? reason;
			if (context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) is not ISkiaSharpApiLeaseFeature feature)
			{
				reason = "the window does not draw with Skia";
			}
			else
			{
				using var lease = feature.Lease();
				// The CPU path would grade every frame; without a GPU the view leaves the picture to rendered
				// previews instead.
				if (lease.GrContext is not { } gpu)
				{
					reason = "the window draws without a GPU";
				}
				else
				{
					try
					{
						print.Draw(lease.SkCanvas, parameters, bounds.ToSKRect(), gpu);
						return;
					}
					catch (Exception e)
					{
						reason = e.Message;
					}
				}
			}
			Dispatcher.UIThread.Post(() => owner.Report(print, reason));
		}

		public void Dispose()
		{
		}
	}
}
