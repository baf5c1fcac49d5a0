using Avalonia.Media.Imaging;

using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>
///     Grades with the primary (GPU) renderer and uses the CPU as the fallback. Each call falls back independently,
///     so a GPU failure or an unavailable GPU mid-session still gets a CPU render for that call rather than failing.
/// </summary>
public sealed class GpuFirstGradeRenderer(IGradeRenderer primary, IGradeRenderer fallback) : IGradeRenderer, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// A null from the primary, meaning the GPU is unavailable, also falls through to the CPU, not
    /// only an exception.
    /// </summary>
    public async Task<WriteableBitmap?> RenderPreviewAsync(
        IDensitySource frame, RenderParameters parameters,
        int width, int height, CancellationToken cancellationToken = default) =>
        await TryPrimaryAsync(() => primary.RenderPreviewAsync(frame, parameters, width, height, cancellationToken)) ??
        await fallback.RenderPreviewAsync(frame, parameters, width, height, cancellationToken);

    public async Task<PixelBuffer?> RenderForSaveAsync(DensityFrame frame, RenderParameters parameters, CancellationToken cancellationToken = default) =>
        await TryPrimaryAsync(() => primary.RenderForSaveAsync(frame, parameters, cancellationToken)) ??
        await fallback.RenderForSaveAsync(frame, parameters, cancellationToken);

    /// <summary>
    /// Cancellation and disposal propagate instead of falling back, so a cancelled or torn-down
    /// render is not redone on the CPU.
    /// </summary>
    private static async Task<T?> TryPrimaryAsync<T>(Func<Task<T?>> render) where T : class
    {
        try { return await render(); }
        catch (Exception e) when (e is not OperationCanceledException and not ObjectDisposedException)
        {
            Console.WriteLine("[Render] GPU render failed, falling back to CPU: " + e.Message);
            return null;
        }
    }

    public void Dispose()
    {
        (primary as IDisposable)?.Dispose();
        (fallback as IDisposable)?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // Each renderer is awaited in turn, with the primary disposed before the fallback.
        await Disposal.OfAsync(primary);
        await Disposal.OfAsync(fallback);
    }
}
