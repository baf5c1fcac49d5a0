using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brasatro.Core.ColorTransform;
using Brasatro.Core.Licensing;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>How the GPU worker came up.</summary>
public enum GpuWorkerStartup
{
    /// <summary>The worker is this build's and has a GPU: renders go to it.</summary>
    Ready,

    /// <summary>No worker next to the app, one that would not start or answer, or one without a GPU.</summary>
    Unavailable,

    /// <summary>The worker next to the app is another build's (<see cref="GpuWorkerClient.WorkerVersion"/>).</summary>
    VersionMismatch,
}

/// <summary>
/// The GPU worker: a renderer program shipped next to the app, started here as a child process and spoken to one
/// JSON object a line over its standard input and output. The hand-shake asks its version (it must be this build's,
/// <see cref="BuildInfo.Version"/>) and whether it has a GPU; after that each render names a frame file lent by
/// <see cref="FrameTransport"/>, the density stretch and the print table, and a file the worker writes the pixels
/// into. Requests go one at a time. A worker that fails is given up, and its renders fall to the CPU.
/// </summary>
public sealed class GpuWorkerClient : IAsyncDisposable
{
    /// <summary>The worker program's name, next to the app.</summary>
    public const string WorkerName = "brasatro-gpu-worker";

    /// <summary>How long the hand-shake may take before the worker counts as unavailable.</summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    private readonly string _workerPath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;

    /// <summary>The worker found next to the app.</summary>
    public GpuWorkerClient()
        : this(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? WorkerName + ".exe" : WorkerName)) { }

    /// <summary>The worker program at <paramref name="workerPath"/>.</summary>
    public GpuWorkerClient(string workerPath) => _workerPath = workerPath;

    /// <summary>The version the worker gave, or null before it answered.</summary>
    public string? WorkerVersion { get; private set; }

    /// <summary>Whether renders can go to the worker now.</summary>
    public bool IsGpuAvailable { get; private set; }

    /// <summary>Whether the worker's GPU writes the 16-bit images a save needs.</summary>
    public bool Supports16BitSave { get; private set; }

    /// <summary>Starts the worker and shakes hands; a worker that is not <see cref="GpuWorkerStartup.Ready"/> is stopped again.</summary>
    public async Task<GpuWorkerStartup> InitializeAsync()
    {
        if (!File.Exists(_workerPath)) return GpuWorkerStartup.Unavailable;
        try
        {
            _process = Process.Start(new ProcessStartInfo(_workerPath)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            var hello = await AskAsync(new JsonObject { ["op"] = "version" }).WaitAsync(Patience);
            WorkerVersion = hello.GetProperty("version").GetString();
            if (WorkerVersion != BuildInfo.Version)
            {
                await StopAsync();
                return GpuWorkerStartup.VersionMismatch;
            }
            var gpu = await AskAsync(new JsonObject { ["op"] = "gpu" }).WaitAsync(Patience);
            Supports16BitSave = gpu.GetProperty("save16").GetBoolean();
            IsGpuAvailable = gpu.GetProperty("gpu").GetBoolean();
        }
        catch (Exception e) when (e is IOException or Win32Exception or InvalidOperationException
                                      or JsonException or KeyNotFoundException or TimeoutException)
        {
            Console.WriteLine("[GPU] worker unavailable: " + e.Message);
            IsGpuAvailable = false;
        }
        if (IsGpuAvailable) return GpuWorkerStartup.Ready;
        await StopAsync();
        return GpuWorkerStartup.Unavailable;
    }

    /// <summary>
    /// The preview of the frame in <paramref name="path"/> at <paramref name="width"/>×<paramref name="height"/>, RGBA,
    /// or null without a GPU.
    /// </summary>
    public async Task<PreviewPixels?> GradeAndRenderAsync(string path, DensityBounds bounds, PrintLut lut, int width, int height)
    {
        if (!IsGpuAvailable) return null;
        var output = Path.Combine(Path.GetTempPath(), $"brasatro_preview_{Guid.NewGuid():N}.rgba");
        try
        {
            var request = RenderRequest("preview", path, bounds, lut, output);
            request["width"] = width;
            request["height"] = height;
            await AskAsync(request);
            var rgba = await File.ReadAllBytesAsync(output);
            return rgba.Length == width * height * 4
                ? new PreviewPixels(width, height, rgba)
                : throw new InvalidDataException($"the GPU worker wrote {rgba.Length} bytes for a {width}x{height} preview");
        }
        finally
        {
            File.Delete(output);
        }
    }

    /// <summary>The frame in <paramref name="path"/> at its own size, 16-bit RGB, or null where the GPU cannot write 16 bits.</summary>
    public async Task<PixelBuffer?> RenderForSaveAsync(string path, DensityBounds bounds, PrintLut lut)
    {
        if (!IsGpuAvailable || !Supports16BitSave) return null;
        var output = Path.Combine(Path.GetTempPath(), $"brasatro_save_{Guid.NewGuid():N}.rgb16");
        try
        {
            var answer = await AskAsync(RenderRequest("save", path, bounds, lut, output));
            int width = answer.GetProperty("width").GetInt32(), height = answer.GetProperty("height").GetInt32();
            var bytes = await File.ReadAllBytesAsync(output);
            if (bytes.Length != width * height * 3 * sizeof(ushort))
                throw new InvalidDataException($"the GPU worker wrote {bytes.Length} bytes for a {width}x{height} save");
            return new PixelBuffer(width, height, MemoryMarshal.Cast<byte, ushort>(bytes).ToArray());
        }
        finally
        {
            File.Delete(output);
        }
    }

    /// <summary>Stops the worker. A second call does nothing.</summary>
    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>A render request: the frame, the stretch that puts its bounds on tone 0..1 and the print table, as the in-process library takes them.</summary>
    private static JsonObject RenderRequest(string op, string path, DensityBounds bounds, PrintLut lut, string output)
    {
        var (r, g, b) = PrintLut.Stretch(bounds);
        return new JsonObject
        {
            ["op"] = op,
            ["frame"] = path,
            ["scale"] = new JsonArray(r.Item1, g.Item1, b.Item1),
            ["offset"] = new JsonArray(r.Item2, g.Item2, b.Item2),
            ["toneLow"] = lut.ToneLow,
            ["toneHigh"] = lut.ToneHigh,
            // The table's floats, little-endian, in base 64: a save table runs to 262,144 samples.
            ["lut"] = Convert.ToBase64String(MemoryMarshal.AsBytes(lut.Values.AsSpan())),
            ["output"] = output,
        };
    }

    /// <summary>
    /// One request and its answer. An answer naming an error throws it; a worker that stops answering is given up,
    /// so later renders go to the CPU.
    /// </summary>
    private async Task<JsonElement> AskAsync(JsonObject request)
    {
        await _gate.WaitAsync();
        try
        {
            var process = _process ?? throw new InvalidOperationException("the GPU worker is not running");
            string? line;
            try
            {
                await process.StandardInput.WriteLineAsync(request.ToJsonString());
                await process.StandardInput.FlushAsync();
                line = await process.StandardOutput.ReadLineAsync();
            }
            catch (IOException)
            {
                IsGpuAvailable = false;
                throw;
            }
            if (line is null)
            {
                IsGpuAvailable = false;
                throw new IOException("the GPU worker stopped");
            }
            var answer = JsonDocument.Parse(line).RootElement;
            return answer.TryGetProperty("error", out var error)
                ? throw new InvalidOperationException("GPU worker: " + error.GetString())
                : answer;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopAsync()
    {
        IsGpuAvailable = false;
        if (Interlocked.Exchange(ref _process, null) is not { } process) return;
        try
        {
            // The worker ends at the end of its input; one that does not is ended here.
            process.StandardInput.Close();
            using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await process.WaitForExitAsync(patience.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or InvalidOperationException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }
        finally
        {
            process.Dispose();
        }
    }
}
