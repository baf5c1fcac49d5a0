using Brasatro.Core.ColorTransform;
using Brasatro.Imaging.Loading;
using Brasatro.Imaging.Saving;

namespace Brasatro.Imaging;

/// <summary>
/// A roll (the <see cref="RollFolder"/> the <see cref="RollOpeningPass"/> calibrates and decodes — the same
/// seam the interactive preview uses) rendered as contact sheets — the fixed auto pipeline, every frame
/// included (a load failure becomes a <see cref="ContactSheetCell.Skipped"/> cell, not a lost run, and is
/// reported). Each frame goes through the opening pass's own decode, then auto-adjust, crop and fit to a
/// cell; pages land in the roll's positives folder, flowing in roll order.
/// </summary>
public static class RollContactSheet
{
    /// <summary>
    /// <paramref name="concurrentDecodes"/>: optimization input, bounded above by the loader's capacity
    /// ceiling even when the caller asks for more; peak header-pool demand is a property of the run.
    /// </summary>
    public static async Task<RollContactSheetResult> RunAsync(
        RollFolder roll, IImageLoader loader,
        bool autoDensity = true, bool autoGrade = true, Action<RollConversionEvent>? report = null,
        int? concurrentDecodes = null)
    {
        var buffers = new PixelBuffer[roll.FrameFiles.Count];
        RollPassResult pass;
        try
        {
            pass = await RollOpeningPass.RunAsync(roll, loader, DecodeSettings.Full,
                (frame, buffer) =>
                {
                    buffers[frame.Index] = buffer;
                    return Task.CompletedTask;
                },
                new RollPassOptions
                {
                    Pair = CalibrationPairDecode.InsideThePass,
                    ConcurrentDecodes = concurrentDecodes,
                    FrameSkipped = skip => report?.Invoke(new RollConversionEvent.FrameSkipped(skip.File, skip.Reason.Message)),
                }, default);
        }
        catch (RollFailedException failed) { throw new InvalidOperationException(failed.Message, failed); }

        // One cell per frame file, so pages keep roll order with skipped frames holding their
        // place.
        var cells = new ContactSheetCell[roll.FrameFiles.Count];
        // A single shared Skipped instance fills every slot; only frames the pass delivered are
        // replaced below.
        Array.Fill(cells, new ContactSheetCell.Skipped());
        foreach (var (index, _, analysis) in pass.Frames)
        {
            var buffer = buffers[index];
            // Clearing the slot drops the array's hold on the full-size frame once it has been
            // reduced to a fitted cell.
            buffers[index] = null;
            // Not null: only indices the pass delivered are visited, and each was filled by the
            // callback.
            FilmTransform.ProcessImage(buffer!, analysis, autoDensity, autoGrade);
            cells[index] = new ContactSheetCell.Picture(ContactSheet.Fitted(buffer!.Crop(analysis.Interior)));
        }

        var pages = await ContactSheet.WriteAsync(roll.Name, cells, roll.PositivesFolder);
        return new RollContactSheetResult(pages, [.. pass.Skipped.Select(skip => skip.File)]);
    }
}
