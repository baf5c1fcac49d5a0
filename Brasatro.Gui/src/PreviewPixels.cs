namespace Brasatro.Gui;

/// <summary>
/// A rendered preview as tightly packed RGBA bytes, four per pixel, row after row, before any Avalonia bitmap
/// wraps it (<see cref="PreviewBitmap.From"/>).
/// </summary>
public sealed record PreviewPixels(int Width, int Height, byte[] Rgba);
