using Avalonia.Media.Imaging;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;
namespace Brasatro.Gui;
/// <summary>Probes the native <c>brasatro_gpu</c> library once and, when it loads, owns a device and renders with it. Creating the device is also a GPU-capability probe, not just a library probe - a failure there is reported, not swallowed.</summary>
public sealed class InProcessGradeRenderer : IGradeRenderer, IDisposable
{
    private readonly object _lock = new();

    private nint _device;
    // The frame currently uploaded, and its handle, so an edit re-renders without re-uploading. Only valid while _device is live.
    private IDensitySource? _frame;
    private nint _frameHandle;

    public InProcessGradeRenderer() : this(GpuLibraryNative.ur_gpu_device_create) { }

    /// <summary>Test seam for the probe: the native device creation is a call site to fake.</summary>
    internal InProcessGradeRenderer(Func<nint> createDevice)
    {
        try
        {
            _device = createDevice();
            if (_device == nint.Zero)
            {
                // A null handle without an exception means the library loaded but no device was
                // created; the native error text is kept as the reason.
                UnavailableReason = GpuLibraryNative.LastError();
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            UnavailableReason = ex.Message;
        }

        // Only queried when a device exists; a library that failed to load is never called again.
        Supports16BitSave = _device != nint.Zero && GpuLibraryNative.ur_gpu_device_supports_16bit_save(_device) == 1;
    }

    public bool IsGpuAvailable => _device != nint.Zero;
    public GpuWorkerStartup Startup => IsGpuAvailable ? GpuWorkerStartup.Ready : GpuWorkerStartup.Unavailable;
    public bool Supports16BitSave { get; }
    public string? UnavailableReason { get; }

    public async Task<WriteableBitmap?> RenderPreviewAsync(IDensitySource frame, RenderParameters parameters, int width, int height, CancellationToken cancellationToken = default)
    {
        var pixels = await RenderPreviewPixelsAsync(frame, parameters, width, height);
        return pixels is null ? null : PreviewBitmap.From(pixels);
    }

    /// <summary>The RGBA bytes before they are wrapped in an Avalonia bitmap. Unit tests call this directly: Avalonia refuses a bitmap off the UI thread, and there is no UI in a test.</summary>
    internal unsafe Task<PreviewPixels?> RenderPreviewPixelsAsync(IDensitySource frame, RenderParameters parameters, int width, int height)
    {
        // A zero or negative size, or no device, yields null instead of an exception.
        if (width <= 0 || height <= 0 || !IsGpuAvailable)
        {
            return Task.FromResult<PreviewPixels?>(null);
        }

        return Task.Run<PreviewPixels?>(() =>
        {
            // Four bytes per pixel, RGBA; e.g. 640 x 480 gives 1,228,800 bytes. The product is int
            // arithmetic, so very large sizes overflow.
            var rgba = new byte[width * height * 4];
            var lut = PrintLut.For(parameters, frame.DensityBuffer);
            Render(frame, (device, handle) =>
            {
                fixed (float* values = lut.Values)
                fixed (byte* dst = rgba)
                {
                    var uniforms = GpuLibraryNative.Uniforms.From(parameters.Bounds, lut, values);
                    return GpuLibraryNative.ur_gpu_render_preview(device, handle, in uniforms, (uint)width, (uint)height, dst, (nuint)rgba.Length);
                }
            });

            return new PreviewPixels(width, height, rgba);
        });
    }
    public unsafe Task<PixelBuffer?> RenderForSaveAsync(DensityFrame frame, RenderParameters parameters, CancellationToken cancellationToken = default)
    {
        // Null rather than a CPU fallback: callers must handle a missing save image when the
        // device lacks 16-bit output.
        if (!IsGpuAvailable || !Supports16BitSave)
        {
            return Task.FromResult<PixelBuffer?>(null);
        }

        return Task.Run<PixelBuffer?>(() =>
        {
            // 16 bit, unlike the preview above: the ushort[] is handed to the native side as bytes, without a copy.
            var rgb = new ushort[frame.Width * frame.Height * 3];
            var lut = PrintLut.ForSave(parameters, frame.DensityBuffer);
            Render(frame, (device, handle) =>
            {
                fixed (float* values = lut.Values)
                fixed (ushort* dst = rgb)
                {
                    var uniforms = GpuLibraryNative.Uniforms.From(parameters.Bounds, lut, values);
                    // The length passed is in bytes: two per ushort, e.g. a 100 x 100 frame is
                    // 30,000 ushorts and 60,000 bytes.
                    return GpuLibraryNative.ur_gpu_render_save(device, handle, in uniforms, (byte*)dst, (nuint)rgb.Length * 2);
                }
            });

            return new PixelBuffer(frame.Width, frame.Height, rgb);
        });
    }

    private void Render(IDensitySource frame, Func<nint, nint, int> render)
    {
        lock (_lock)
        {
            // Dispose zeroes _device under the same lock, so a render queued on the thread pool
            // after disposal throws here instead of calling native code with a released device.
            ObjectDisposedException.ThrowIf(_device == nint.Zero, this);
            var handle = Hold(frame);
            // The native render returns zero on success; any other value is turned into an
            // exception carrying the library's last error text.
            if (render(_device, handle) != 0)
            {
                throw new InvalidOperationException(GpuLibraryNative.LastError());
            }
        }
    }

    private nint Hold(IDensitySource frame)
    {
        // The cache key is object identity, not content: a different IDensitySource with equal
        // pixels is uploaded again, and a frame mutated in place keeps its stale GPU copy.
        if (ReferenceEquals(_frame, frame) && _frameHandle != nint.Zero)
        {
            return _frameHandle;
        }

        // The old handle is released before the new load, so if the load fails no frame is held
        // and the next render uploads again.
        ReleaseFrame();

        nint handle;
        unsafe
        {
            fixed (float* src = frame.DensityBuffer)
            {
                handle = GpuLibraryNative.ur_gpu_frame_load(_device, src, (nuint)frame.DensityBuffer.Length, (uint)frame.Width, (uint)frame.Height);
            }
        }

        if (handle == nint.Zero)
        {
            throw new InvalidOperationException(GpuLibraryNative.LastError());
        }

        _frame = frame;
        _frameHandle = handle;

        return handle;
    }
    private void ReleaseFrame()
    {
        if (_frameHandle != nint.Zero)
        {
            GpuLibraryNative.ur_gpu_frame_release(_frameHandle);
        }

        // Cleared even when no handle was held, so a half-set pair never survives.
        _frameHandle = nint.Zero;
        _frame = null;
    }

    /// <summary>Releases the device and the held frame. Idempotent - a second call finds the handles already zeroed.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            ReleaseFrame();
            if (_device != nint.Zero)
            {
                GpuLibraryNative.ur_gpu_device_release(_device);
            }

            // Zeroing makes a second Dispose a no-op and makes later renders throw
            // ObjectDisposedException.
            _device = nint.Zero;
        }
    }
}
