using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;
using Brasatro.Imaging.Saving;

namespace Brasatro.Gui;

/// <summary>
/// Makes sure an <see cref="IDensitySource"/> has an on-disk file that <see cref="GpuWorkerClient"/> can read.
/// A frame whose file stack can hold its file is used where it lies, so the pipeline pays no extra copy.
/// Otherwise the frame is written once into the temp directory and the same path is reused for as long as
/// the frame is current. The written file is removed when the frame is replaced or the transport is disposed. Thread-safe.
/// </summary>
public sealed class FrameTransport : IDisposable, IAsyncDisposable
{
    // Guards the cache; held only for the brief bookkeeping, never across the file spill.
    private readonly object _lock = new();

    private IDensitySource? _frame;
    private Task<string>? _path;
    // A file held from the frame's own file stack rather than a spill of the frame.
    private IDisposable? _hold;
    private bool _disposed;
    private IDensityFileSource? _files;

    /// <summary>The frame's own on-disk file stack, when its library keeps one: the frame is then reused where
    /// it lies, and nothing is written for it.</summary>
    public IDensityFileSource? Files
    {
        get { lock (_lock) return _files; }
        set { lock (_lock) _files = value; }
    }

    /// <summary>
    /// Returns the path to a file holding <paramref name="frame"/> — its own file stack, or a file written
    /// here. Subsequent calls with the same frame return the same task; a new frame is re-spilled.
    /// </summary>
    public Task<string> PathForAsync(IDensitySource frame)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // A repeat call with the same frame, by reference, gets the cached task even while the
            // write is still running, so concurrent callers share one write.
            if (ReferenceEquals(_frame, frame) && _path is not null)
                return _path;

            // Lets go of the previous frame's file first. Deletion of a spill is scheduled but not
            // awaited, so the lock stays brief.
            Release();
            _frame = frame;
            // A frame that came from a file stack is reused where it lies, rather than written out a second time.
            var held = _files?.TryHoldFile(frame);
            _hold = held;
            _path = held is not null
                ? Task.FromResult(held.Path)
                : WriteAsync(frame);
            return _path;
        }
    }

    /// <summary>
    /// Task.Run keeps the write off the caller's thread and outside the lock; the lock only stores
    /// the task.
    /// </summary>
    private static Task<string> WriteAsync(IDensitySource frame) => Task.Run(async () =>
    {
        // A GUID in the name keeps spills from different frames and transports from colliding.
        var path = Path.Combine(Path.GetTempPath(), $"brasatro_frame_{Guid.NewGuid():N}.bin");
        await new NormalizedFrameSaver().SaveAsync(frame, path);
        return path;
    });

    /// <inheritdoc />
    public void Dispose() => Teardown();

    /// <inheritdoc />
    public ValueTask DisposeAsync() => new(Teardown() ?? Task.CompletedTask);

    // Idempotent: a second call is a no-op.
    private Task? Teardown()
    {
        lock (_lock)
        {
            if (_disposed) return null;
            _disposed = true;
            // The deletion task is returned so DisposeAsync can await it; Dispose does not wait
            // for it.
            var done = Release();
            _frame = null;
            return done;
        }
    }

    /// <summary>Lets go of a held file, or removes the written file once its write has finished.</summary>
    private Task Release()
    {
        if (_hold is { } held)
        {
            held.Dispose();
            _hold = null;
            _path = null;
            return Task.CompletedTask;
        }

        var done = DeleteWhenWritten(_path);
        _path = null;
        return done;
    }

    private static Task DeleteWhenWritten(Task<string>? write) => write?.ContinueWith(t =>
    {
        // A write that faulted or was cancelled has no path, and reading Result would throw.
        if (t.Status != TaskStatus.RanToCompletion) return;
        try { File.Delete(t.Result); } catch { /* best effort */ }
    }) ?? Task.CompletedTask;
}
