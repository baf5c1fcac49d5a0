using Brasatro.Core;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;
using Brasatro.Imaging.Saving;

namespace Brasatro.Gui;

/// <summary>
/// Batch export over the user's current selection: which frames to save, how
/// each is encoded and written. Owns the framing every save surface shares -
/// load the frame at full resolution, let the active engine transform it,
/// encode, write - together with the per-frame failure tally and the
/// cancellation contract. Save surfaces differ only in what the selection is
/// and which <see cref="Destination"/> the batch writes into. Stateless and
/// idle when no call is in flight.
/// </summary>
public static class ExportRun
{
    /// <summary>
    /// Renders and writes every frame in <paramref name="frames"/>, in order,
    /// through <paramref name="destination"/>, honouring
    /// <paramref name="cancellationToken"/> (the user's Cancel) and
    /// <paramref name="suspended"/> (the host app losing the foreground) at
    /// each frame boundary. A frame that fails is counted and the export moves
    /// on; the per-frame result carries the accounting. A refused destination
    /// stops before the first frame and comes back as a single failure stating
    /// why.
    /// </summary>
    public static async Task<ExportResult> RunAsync(
        ISession session,
        IReadOnlyList<int> frames,
        IGradeRenderer renderer,
        PositiveFormat format,
        EncodeOptions options,
        Destination destination,
        bool populateCache = false,
        IProgress<ExportProgress>? progress = null,
        CancellationToken cancellationToken = default,
        CancellationToken suspended = default)
    {
        var saved = new List<string>();
        var failures = new List<string>();

        // The access scope is taken before anything can fail, so it is always
        // released when the call leaves, however it leaves.
        using IDisposable access = destination.BeginAccess();
        string? refusal = await destination.RefusalAsync();
        if (refusal is not null)
        {
            // A refused destination returns before any frame runs, with no progress reports and
            // Cancelled false.
            return new ExportResult(saved, new[] { refusal }, Cancelled: false);
        }

        // Either token stops loading and rendering, but Stopped still reads the two source tokens
        // separately to decide how to report.
        using var stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, suspended);
        CancellationToken stop = stopping.Token;

        for (int position = 0; position < frames.Count; position++)
        {
            int index = frames[position];
            RollFrame frame = session.Frames[index];
            progress?.Report(new ExportProgress(position, frames.Count, frame.FileName));
            // Progress is reported before the stop check, so the last report names the frame the
            // batch stopped at.
            if (stop.IsCancellationRequested)
            {
                return Stopped(position);
            }

            try
            {
                DensityFrame decoded = await session.LoadFullAsync(index, populateCache, stop);
                // A null render becomes an exception, so it is counted as a failed frame like any
                // other error.
                PixelBuffer render = await renderer.RenderForSaveAsync(decoded, decoded.Resolve(frame.Adjustments), stop)
                    ?? throw new InvalidOperationException("no render engine could produce a full-resolution frame");
                // Checked again after rendering so a stop that arrives during a long render never
                // writes a file. A frame is either fully written or not written at all.
                if (stop.IsCancellationRequested)
                {
                    return Stopped(position);
                }

                saved.Add(await destination.WriteAsync(format, render, frame.Path, options));
            }
            catch (OperationCanceledException)
            {
                return Stopped(position);
            }
            // Once the host has left the foreground, any failure is treated as
            // part of the suspension rather than as a failed frame.
            catch (Exception) when (suspended.IsCancellationRequested)
            {
                return Stopped(position);
            }
            catch (Exception ex)
            {
                failures.Add($"{frame.FileName}: {ex.Message}");
                // The console gets the full exception. The returned failure keeps only the
                // message.
                Console.WriteLine($"[Export] {frame.FileName} failed: {ex}");
            }
        }

        // The closing report uses position equal to count and an empty name to mark completion. It
        // is skipped on every early return.
        progress?.Report(new ExportProgress(frames.Count, frames.Count, string.Empty));
        return new ExportResult(saved, failures, Cancelled: false);

        ExportResult Stopped(int position)
        {
            // Cancelled is set when the user's token fired, and also when neither token fired (an
            // OperationCanceledException raised from elsewhere). Only a suspension alone, without
            // Cancel, reports skips. If both fired, Cancel wins.
            if (cancellationToken.IsCancellationRequested || !suspended.IsCancellationRequested)
            {
                // The user's own Cancel: already-written frames stay reported.
                return new ExportResult(saved, failures, Cancelled: true);
            }

            // The host left the foreground: everything not yet written counts as
            // skipped so the report names the frames that never ran.
            foreach (int skipped in frames.Skip(position))
            {
                // Skip(position) includes the frame that was in progress, so it is reported as
                // skipped rather than silently dropped.
                failures.Add($"{session.Frames[skipped].FileName}: skipped, the app left the foreground");
            }

            return new ExportResult(saved, failures, Cancelled: false);
        }
    }

    /// <summary>
    /// How many of <paramref name="frames"/> the destination already holds an
    /// encoded artifact of at that format, before a batch overwrites them.
    /// </summary>
    public static int CountCollisions(
        ISession session,
        IReadOnlyList<int> frames,
        PositiveFormat format,
        Destination destination) =>
        frames.Count(index => destination.Holds(format, session.Frames[index].Path));
}
