namespace Brasatro.Core.Abstractions;

/// <summary>
/// A rectangular buffer of image pixels. Consumers implement this over whatever
/// buffer they already have, so Brasatro.Core stays free of any particular image
/// library.
/// </summary>
public interface IImageBuffer
{
    /// <summary>
    /// Size in pixels. Each pixel is read and written as three 16-bit channels, each 0 to 65535.
    /// </summary>
    int Width { get; }
    int Height { get; }

    /// <summary>Read a pixel.</summary>
    (ushort R, ushort G, ushort B) GetPixel(int x, int y);

    /// <summary>Write a pixel.</summary>
    void SetPixel(int x, int y, ushort r, ushort g, ushort b);
}
