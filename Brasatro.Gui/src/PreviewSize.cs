namespace Brasatro.Gui;

/// <summary>The pixel size a frame is rendered at to fill a box.</summary>
public static class PreviewSize
{
	/// <summary>
	/// The largest size of the source's aspect that fits inside <paramref name="maxWidth"/> ×
	/// <paramref name="maxHeight"/>: 6000x4000 in 450x300 is 450x300, 4000x6000 is 200x300. Each side is at least
	/// one pixel.
	/// </summary>
	public static (int Width, int Height) Fit(int sourceWidth, int sourceHeight, double maxWidth, double maxHeight)
	{
		var scale = Math.Min(maxWidth / sourceWidth, maxHeight / sourceHeight);
		return (Side(sourceWidth * scale), Side(sourceHeight * scale));
	}

	private static int Side(double value) =>
		double.IsFinite(value) ? Math.Max(1, (int)Math.Round(value, MidpointRounding.AwayFromZero)) : 1;
}
