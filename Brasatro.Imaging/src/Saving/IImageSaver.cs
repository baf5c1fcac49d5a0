using Brasatro.Core.Abstractions;

namespace Brasatro.Imaging.Saving;

/// <summary>Encodes a buffer to a file in one format.</summary>
public interface IImageSaver
{
    Task SaveAsync(IImageBuffer buffer, string path, EncodeOptions options);
}
