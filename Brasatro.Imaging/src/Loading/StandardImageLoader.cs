/*
 * Decodes an image file with ImageMagick on the calling thread, removes alpha and returns its RGB
 * samples as 16-bit values in an already completed task. ImageMagick read failures surface as
 * IOException with the original exception inside.
 */
using System.IO;
using System.Threading.Tasks;
using ImageMagick;

namespace Brasatro.Imaging.Loading;

public sealed class StandardImageLoader : IImageLoader
{
 public static string Name => MagickRawImageLoader.Decoder;

 public Task<PixelBuffer> LoadAsync(string path, DecodeSettings decode)
 {
 using var image = Read(path);
 image.Alpha(AlphaAction.Remove);
 var pixels = image.GetPixels().ToShortArray(PixelMapping.RGB) ?? throw new IOException("ImageMagick returned no pixel data for '" + path + "'.");
 return Task.FromResult(new PixelBuffer((int)image.Width, (int)image.Height, pixels));
 }

 private static MagickImage Read(string path)
 {
 try
 {
 return new MagickImage(path);
 }
 catch (MagickException exception)
 {
 throw new IOException("ImageMagick cannot read '" + path + "': " + exception.Message, exception);
 }
 }
}
