using Brasatro.Core.ColorTransform;
using Brasatro.Imaging.Loading;
using Brasatro.Imaging.Saving;

namespace Brasatro.Imaging;

/// <summary>
/// Roll‑folder → positives: the editor's opening pass (<see cref="RollOpeningPass"/>, the same seam the
/// interactive preview uses), then auto‑adjust (density + grade) on each frame's own planes, crop to the
/// picture, and save. Each positive lands in the roll's positives folder at the path the
/// <see cref="PositiveFormat"/> gives it. Export ignores the operator's per‑frame overrides: it is the auto
/// pipeline, every loadable frame (a skip is reported, not failed), unattended. One decode per frame — the
/// pass hands over each frame's buffer under <see cref="DecodeSettings.Full"/>, which is kept until the frame
/// is saved.
/// </summary>
public static class RollBatchConvert
{
    /// <summary>
    /// Roll → positives. A roll-level failure of the opening pass surfaces as an
    /// <see cref="InvalidOperationException"/> carrying the original <see cref="RollFailedException"/>.
    ///
    /// <para><paramref name="concurrentDecodes"/>: optimization input, bounded above by the loader's capacity
    /// ceiling even when the caller asks for more; the decoded set held at once is a property of the run.</para>
    /// </summary>
    public static async Task<RollConversionResult> RunAsync(
        RollFolder roll, IImageLoader loader, PositiveFormat format, EncodeOptions options,
        bool autoDensity = true, bool autoGrade = true, Action<RollConversionEvent>? report = null,
        int? concurrentDecodes = null)
    {
        // One slot per frame file, indexed by frame index; skipped frames leave their slot null,
        // and only indices the pass reports in its frames are read back below.
        var buffers = new PixelBuffer[roll.FrameFiles.Count];
        RollPassResult pass;
        try
        {
            pass = await RollOpeningPass.RunAsync(roll, loader, DecodeSettings.Full,
                (frame, buffer) =>
                {
                    // With concurrent decodes this callback may run for several frames at once;
                    // each call writes only its own frame's slot.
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

        // The folder is created only after the opening pass succeeds, so a roll-level failure
        // leaves nothing on disk.
        var outDir = roll.PositivesFolder;
        Directory.CreateDirectory(outDir);
        var saved = new List<string>();
        foreach (var (index, file, analysis) in pass.Frames)
        {
            var buffer = buffers[index];
            // Adjustment runs on the whole decoded frame before the crop to the interior.
            FilmTransform.ProcessImage(buffer, analysis, autoDensity, autoGrade);
            var outPath = format.PathIn(outDir, file);
            // Saves run one at a time; a save failure propagates and ends the run, unlike a load
            // failure, and positives already written stay.
            await format.Saver.SaveAsync(buffer.Crop(analysis.Interior), outPath, options);
            saved.Add(outPath);
            report?.Invoke(new RollConversionEvent.FrameSaved(file, outPath, analysis.FilmBase));
        }
        // Skipped files are listed in the order the pass reported them.
        return new RollConversionResult(saved, [.. pass.Skipped.Select(skip => skip.File)]);
    }
}
