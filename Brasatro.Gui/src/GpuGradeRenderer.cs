using Avalonia.Media.Imaging;

using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>
///     Runs the grade on the GPU through <see cref="GpuWorkerClient" />. Returns null when the GPU is not available
///     (or, for saving, cannot write 16 bits), so the caller can fall back to the CPU.
/// </summary>
public sealed class GpuGradeRenderer : IGradeRenderer
{
    private readonly GpuWorkerClient _client;
    private readonly FrameTransport _transport;

    public GpuGradeRenderer(GpuWorkerClient client, FrameTransport transport)
    {
        _client = client;
        _transport = transport;
    }

    public async Task<WriteableBitmap?> RenderPreviewAsync(IDensitySource frame, RenderParameters parameters,
        int width, int height, CancellationToken cancellationToken = default)
    {
        // A zero or negative size returns null rather than throwing, so the fallback gets the
        // call.
        if (width <= 0 || height <= 0 || !_client.IsGpuAvailable) return null;

        // The transport hands back the same file for the same frame, so repeated previews do not
        // rewrite it.
        var path = await _transport.PathForAsync(frame);
        var pixels = await _client.GradeAndRenderAsync(path, parameters.Bounds, PrintLut.For(parameters, frame.DensityBuffer), width, height);
        // When the worker gives no pixels, null is returned and the CPU fallback renders instead.
        return pixels is null ? null : PreviewBitmap.From(pixels);
    }

    public async Task<PixelBuffer?> RenderForSaveAsync(DensityFrame frame, RenderParameters parameters, CancellationToken cancellationToken = default)
    {
        // A save needs 16-bit output, so a GPU without it leaves the save to the CPU.
        if (!_client.IsGpuAvailable || !_client.Supports16BitSave) return null;

        var path = await _transport.PathForAsync(frame);
        return await _client.RenderForSaveAsync(path, parameters.Bounds, PrintLut.ForSave(parameters, frame.DensityBuffer));
    }
}
