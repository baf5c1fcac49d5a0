using Avalonia;
using Avalonia.Controls;

namespace Brasatro.Gui;

/// <summary>
/// The value a slider rests at when untouched - zero, or the frame's auto value - attached to the slider so its
/// <see cref="DialFace"/> can mark it and catch a drag there, and the readouts can tell "at auto" from moved.
/// </summary>
public sealed class SliderDetent
{
	public static readonly AttachedProperty<double> DetentProperty =
		AvaloniaProperty.RegisterAttached<SliderDetent, Slider, double>("Detent");

	private SliderDetent()
	{
	}

	public static double GetDetent(Slider slider) => slider.GetValue(DetentProperty);

	public static void SetDetent(Slider slider, double value) => slider.SetValue(DetentProperty, value);
}
