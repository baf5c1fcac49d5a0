using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

namespace Brasatro.Gui;

/// <summary>
/// The whole face of a dock dial (the DockDial slider template has no track or thumb): a ramp showing what the
/// dial does, a <see cref="SliderFill"/> from the detent out to the value, and a needle at the value. Dragging
/// sideways turns the dial from where it stood - the press does not jump it - in steps counted from the detent,
/// catching on the detent as it passes; the value is written back to the templated slider.
/// </summary>
public sealed class DialFace : Control
{
	public static readonly StyledProperty<double> ValueProperty =
		AvaloniaProperty.Register<DialFace, double>(nameof(Value));

	public static readonly StyledProperty<double> MinimumProperty =
		AvaloniaProperty.Register<DialFace, double>(nameof(Minimum));

	public static readonly StyledProperty<double> MaximumProperty =
		AvaloniaProperty.Register<DialFace, double>(nameof(Maximum), defaultValue: 1.0);

	public static readonly StyledProperty<double> StepProperty =
		AvaloniaProperty.Register<DialFace, double>(nameof(Step));

	public static readonly StyledProperty<double> DetentProperty =
		AvaloniaProperty.Register<DialFace, double>(nameof(Detent));

	/// <summary>The gradient under the dial; a plain track when null.</summary>
	public static readonly StyledProperty<IBrush?> RampProperty =
		AvaloniaProperty.Register<DialFace, IBrush?>(nameof(Ramp));

	/// <summary>How close, in pixels, a drag must pass the detent to be caught by it.</summary>
	private const double Catch = 4.0;

	private static readonly IBrush Track = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));

	private readonly SliderFill _fill = new() { IsHitTestVisible = false };
	private (double X, double Value)? _drag;

	static DialFace()
	{
		AffectsRender<DialFace>(ValueProperty, MinimumProperty, MaximumProperty, DetentProperty, RampProperty);
	}

	public DialFace()
	{
		VisualChildren.Add(_fill);
		Cursor = new Cursor(StandardCursorType.SizeWestEast);
		ApplyBrushes();
	}

	public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
	public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
	public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
	public double Step { get => GetValue(StepProperty); set => SetValue(StepProperty, value); }
	public double Detent { get => GetValue(DetentProperty); set => SetValue(DetentProperty, value); }
	public IBrush? Ramp { get => GetValue(RampProperty); set => SetValue(RampProperty, value); }

	private double Travel => Bounds.Width - 2 * _fill.ThumbInset;

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == ValueProperty) _fill.Value = Value;
		else if (change.Property == MinimumProperty) _fill.Minimum = Minimum;
		else if (change.Property == MaximumProperty) _fill.Maximum = Maximum;
		else if (change.Property == DetentProperty) _fill.Detent = Detent;
	}

	private void ApplyBrushes()
	{
		_fill.Minimum = Minimum;
		_fill.Maximum = Maximum;
		_fill.Fill = Resource("DockAccentBrush");
		_fill.DetentBrush = Resource("DockMutedBrush");
	}

	private static IBrush? Resource(string key) => Application.Current?.FindResource(key) as IBrush;

	public override void Render(DrawingContext context)
	{
		var cy = Bounds.Height / 2;
		var inset = _fill.ThumbInset;
		if (Travel <= 0 || Maximum <= Minimum) return;
		// The ramp runs the dial's travel under the fill; the needle stands at the value across both.
		context.DrawRectangle(Ramp ?? Track, null, new Rect(inset, cy + 5, Travel, 4), 2, 2);
		context.DrawRectangle(Track, null, new Rect(inset, cy - 0.5, Travel, 1));
		var x = inset + Math.Clamp((Value - Minimum) / (Maximum - Minimum), 0, 1) * Travel;
		context.DrawRectangle(Resource("DockTextBrush") ?? Brushes.White, null, new Rect(Math.Round(x) - 1, cy - 8, 2, 16), 1, 1);
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
		_drag = (e.GetPosition(this).X, Value);
		e.Pointer.Capture(this);
	}

	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if (_drag is not var (startX, startValue) || Travel <= 0) return;
		var range = Maximum - Minimum;
		var turned = startValue + (e.GetPosition(this).X - startX) / Travel * range;
		var value = Math.Abs(turned - Detent) / range * Travel <= Catch ? Detent
			// Rounded to twelve places so whole steps read back clean: 0.137 + 42 × 0.01 is 0.557, not 0.55699….
			: Step > 0 ? Math.Round(Detent + Math.Round((turned - Detent) / Step) * Step, 12)
			: turned;
		value = Math.Clamp(value, Minimum, Maximum);
		if (value == Value) return;
		// The slider owns the value; the template binding brings it back here.
		if (TemplatedParent is RangeBase slider) slider.Value = value;
		else Value = value;
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		_drag = null;
		e.Pointer.Capture(null);
	}

	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
	{
		base.OnPointerCaptureLost(e);
		_drag = null;
	}
}
