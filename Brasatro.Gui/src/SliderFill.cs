/*
 * Draws a thin horizontal bar between the detent and the current value, plus an optional
 * one-unit-wide tick at the detent. Both are placed by mapping Minimum..Maximum onto the width
 * left after a ThumbInset at each end. The static constructor ties every styled property to a
 * repaint.
 */
namespace Brasatro.Gui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

/// <summary>
/// A bar that paints from a detent out to the current value, plus an optional
/// marker at the detent.
/// </summary>
public sealed class SliderFill : Control
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<SliderFill, double>(nameof(Value), defaultValue: 0.0);

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<SliderFill, double>(nameof(Minimum), defaultValue: 0.0);

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<SliderFill, double>(nameof(Maximum), defaultValue: 1.0);

    public static readonly StyledProperty<double> DetentProperty =
        AvaloniaProperty.Register<SliderFill, double>(nameof(Detent), defaultValue: 0.0);

    /// <summary>Bar between <see cref="Detent"/> and <see cref="Value"/>. Null to omit.</summary>
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<SliderFill, IBrush?>(nameof(Fill));

    /// <summary>Detent marker. Null to omit.</summary>
    public static readonly StyledProperty<IBrush?> DetentBrushProperty =
        AvaloniaProperty.Register<SliderFill, IBrush?>(nameof(DetentBrush));

    /// <summary>
    /// Horizontal inset at each end of the track, so the painted positions line up with
    /// the thumb's travel.
    /// </summary>
    public static readonly StyledProperty<double> ThumbInsetProperty =
        AvaloniaProperty.Register<SliderFill, double>(nameof(ThumbInset), defaultValue: 4.0);

    static SliderFill()
    {
        // Registering all seven properties here makes any change to them invalidate the visual, so
        // Render runs again without an explicit redraw call.
        AffectsRender<SliderFill>(
            ValueProperty, MinimumProperty, MaximumProperty, DetentProperty,
            FillProperty, DetentBrushProperty, ThumbInsetProperty);
    }

    public double Value       { get => GetValue(ValueProperty);       set => SetValue(ValueProperty, value); }
    public double Minimum     { get => GetValue(MinimumProperty);     set => SetValue(MinimumProperty, value); }
    public double Maximum     { get => GetValue(MaximumProperty);     set => SetValue(MaximumProperty, value); }
    public double Detent      { get => GetValue(DetentProperty);      set => SetValue(DetentProperty, value); }
    public IBrush? Fill       { get => GetValue(FillProperty);        set => SetValue(FillProperty, value); }
    public IBrush? DetentBrush { get => GetValue(DetentBrushProperty); set => SetValue(DetentBrushProperty, value); }
    public double ThumbInset  { get => GetValue(ThumbInsetProperty);  set => SetValue(ThumbInsetProperty, value); }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width, height = Bounds.Height;
        double range = Maximum - Minimum;
        double travel = width - 2 * ThumbInset;
        // Maps a value to an x coordinate, clamping it to the track ends. Example: width 108 and
        // inset 4 give a travel of 100, so with range 0..1 a value of 0.25 lands at 4 + 25 = 29,
        // and a value of 2 clamps to 104.
        double X(double value) => ThumbInset + Math.Clamp((value - Minimum) / range, 0.0, 1.0) * travel;

        // A zero or negative range would make X divide by zero or flip direction, and a
        // non-positive travel leaves no room to draw, so nothing is painted.
        if (range <= 0 || travel <= 0) return;

        double value  = X(Value);
        double detent = X(Detent);
        double cy = height / 2;

        // The fill is skipped when value and detent are under half a unit apart. It is 3 tall,
        // centred on cy, with a 1.5 corner radius that rounds its ends.
        if (Fill is { } fill && Math.Abs(value - detent) >= 0.5)
            context.DrawRectangle(fill, null, new Rect(Math.Min(value, detent), cy - 1.5, Math.Abs(value - detent), 3), 1.5, 1.5);

        // The tick is 10 tall and 1 wide, centred on the whole-number x nearest the detent.
        if (DetentBrush is { } detentBrush)
            context.DrawRectangle(detentBrush, null, new Rect(Math.Round(detent) - 0.5, cy - 5, 1, 10));
    }
}
