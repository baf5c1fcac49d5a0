using Avalonia.Media.Imaging;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>
/// Lets one render run at a time through whichever renderer is <see cref="Inner"/>, so previews and saves never
/// grade side by side. A call still waiting its turn gives up when its token is cancelled.
/// </summary>
public sealed class SerializedGradeRenderer(IGradeRenderer inner) : IGradeRenderer, IAsyncDisposable
{
	private readonly SemaphoreSlim _gate = new(1, 1);
	private volatile IGradeRenderer _inner = inner;
	private volatile bool _disposed;

	/// <summary>
	/// The renderer calls go to. Swapped in place, so holders of this wrapper keep their reference; a render already
	/// running finishes on the renderer it started on, and the replaced renderer stays its setter's to dispose.
	/// </summary>
	public IGradeRenderer Inner
	{
		get => _inner;
		set => _inner = value;
	}

	public Task<WriteableBitmap?> RenderPreviewAsync(IDensitySource frame, RenderParameters parameters, int width, int height, CancellationToken cancellationToken = default) =>
		OneAtATimeAsync(renderer => renderer.RenderPreviewAsync(frame, parameters, width, height, cancellationToken), cancellationToken);

	public Task<PixelBuffer?> RenderForSaveAsync(DensityFrame frame, RenderParameters parameters, CancellationToken cancellationToken = default) =>
		OneAtATimeAsync(renderer => renderer.RenderForSaveAsync(frame, parameters, cancellationToken), cancellationToken);

	private async Task<T> OneAtATimeAsync<T>(Func<IGradeRenderer, Task<T>> render, CancellationToken cancellationToken)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		await _gate.WaitAsync(cancellationToken);
		try
		{
			// Checked again once the turn comes: a call that queued before disposal does not reach a disposed
			// renderer.
			ObjectDisposedException.ThrowIf(_disposed, this);
			return await render(_inner);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>Waits for the running render, if any, then disposes <see cref="Inner"/>. Later calls throw.</summary>
	public async ValueTask DisposeAsync()
	{
		if (_disposed) return;
		_disposed = true;
		await _gate.WaitAsync();
		try
		{
			await Disposal.OfAsync(_inner);
		}
		finally
		{
			_gate.Release();
		}
	}
}
