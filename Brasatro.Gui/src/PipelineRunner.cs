namespace Brasatro.Gui;

using Brasatro.Core.Abstractions;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;
using Brasatro.Imaging.Saving;
using System.Diagnostics;

/// <summary>A decoded source plus the one-time cost of producing it.</summary>
public sealed record LoadResult(PixelBuffer Pristine, double DecodeMs);

/// <summary>An analyzed frame plus the one-time cost of producing it.</summary>
public sealed record AnalyzeResult(IDensitySource Frame, double AnalyzeMs);

/// <summary>
/// Off-UI-thread execution of the pipeline's one-time costs. Each method captures its
/// inputs, does the work on the pool, and returns a result record carrying both the
/// payload and how long it took.
/// </summary>
public static class PipelineRunner
{
    /// <summary>Decode the file at full detail. The source of truth every later stage starts from.</summary>
    public static Task<LoadResult> LoadAsync(string path) => Task.Run(async () =>
    {
        var loader = new CompositeImageLoader();
        var sw = Stopwatch.StartNew();
        var image = await loader.LoadAsync(path, DecodeSettings.Full);
        // Only the decode is timed; the Task.Run hop and the result wrapping stay outside the
        // figure.
        double ms = sw.Elapsed.TotalMilliseconds;
        // Only a PixelBuffer is accepted; any other buffer type the loader returns fails here
        // rather than reaching the later stages.
        return new LoadResult(
            image as PixelBuffer ?? throw new InvalidOperationException($"Expected {nameof(PixelBuffer)} from image loader, got {image.GetType().Name}."),
            ms);
    });

    /// <summary>
    /// Analyses the pristine buffer - film base, interior and density bounds - using the default
    /// frame geometry.
    /// </summary>
    public static Task<AnalyzeResult> AnalyzeAsync(PixelBuffer pristine) => Task.Run(() =>
    {
        var sw = Stopwatch.StartNew();
        // Detection always uses the default geometry; a different orientation goes through
        // OrientAsync, which does not repeat detection.
        var frame = DensityFrame.Analyze(pristine, default(FrameGeometry));
        return new AnalyzeResult(frame, sw.Elapsed.TotalMilliseconds);
    });

    /// <summary>
    /// Swap the analyzed frame's orientation without re-running detection.
    /// </summary>
    public static Task<AnalyzeResult> OrientAsync(DensityFrame frame, IImageBuffer pristine, FrameGeometry geometry) => Task.Run(() =>
    {
        var sw = Stopwatch.StartNew();
        // The pristine buffer is handed in again so the new geometry is applied to the source
        // pixels, not to an already oriented frame.
        var reoriented = frame.WithGeometry(pristine, geometry);
        return new AnalyzeResult(reoriented, sw.Elapsed.TotalMilliseconds);
    });

    /// <summary>
    /// Encode the rendered positive and write it into the output folder, or beside the
    /// source when no folder is given. The file name comes from the format, so the
    /// suffix and the encoder always belong together.
    /// </summary>
    public static Task<string> SaveAsync(PixelBuffer graded, string sourcePath, PositiveFormat format, EncodeOptions options, string? outputFolder = null) => Task.Run(async () =>
    {
        string newName = format.NameFor(sourcePath);
        string outPath;
        // An empty folder string counts as no folder, so the output goes beside the source rather
        // than into the working directory.
        if (outputFolder is not null && outputFolder.Length > 0)
        {
            // Creating the folder first lets the saver write into a directory that did not exist
            // yet; an existing folder is left as it is.
            Directory.CreateDirectory(outputFolder);
            outPath = Path.Combine(outputFolder, newName);
        }
        else
        {
            outPath = SiblingPath(sourcePath, newName);
        }
        await format.Saver.SaveAsync(graded, outPath, options);
        return outPath;
    });

    private static string SiblingPath(string sourcePath, string newName)
    {
        // GetFullPath first, so a bare file name still yields its working directory rather than an
        // empty directory name.
        string dir = Path.GetDirectoryName(Path.GetFullPath(sourcePath))!;
        return Path.Combine(dir, newName);
    }
}
