namespace Brasatro.Gui;

/// <summary>Disposes an object that may be asynchronously disposable, disposable, or neither.</summary>
public static class Disposal
{
	/// <summary>Prefers <see cref="IAsyncDisposable"/> over <see cref="IDisposable"/>; anything else is left alone.</summary>
	public static ValueTask OfAsync(object? target)
	{
		if (target is IAsyncDisposable asyncDisposable)
		{
			return asyncDisposable.DisposeAsync();
		}
		(target as IDisposable)?.Dispose();
		return ValueTask.CompletedTask;
	}
}
