/*
 * Compares the print renderers with each other and tests the wrapper that serializes renders. The
 * CPU preview is read back row by row into a packed RGBA array as the reference. The
 * ContactPrinter output must then match it within two levels, and so must the PrintShader output
 * where a software GL context can be made. The second test drives SerializedGradeRenderer with
 * HeldRenderer, whose renders block until released, to check queuing, cancelling a waiting call,
 * swapping the inner renderer and disposal.
 */
using System.Runtime.InteropServices;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Brasatro.Core.ColorTransform;
using Brasatro.Gui;
using Brasatro.Imaging;
using Brasatro.Tests.Imaging;
using SkiaSharp;

namespace Brasatro.Tests.Gui;

public class RenderTests
{
    [AvaloniaFact]
    public async Task Print_shader_prints_what_the_cpu_renderer_prints()
    {
        var frame = DensityFrame.Analyze(SyntheticNegatives.Negative(lit: false));
        var parameters = frame.Analysis.Resolve(FrameAdjustments.Neutral);
        // Every renderer below draws at this one fitted size, so their byte arrays line up pixel
        // for pixel.
        var (width, height) = PreviewSize.Fit(frame.Width, frame.Height, 120, 90);

        using var bitmap = (await new CpuGradeRenderer().RenderPreviewAsync(frame, parameters, width, height))!;
        var reference = new byte[width * height * 4];
        // A locked row can be longer than width * 4 bytes (RowBytes), so each row is copied on its
        // own into a tightly packed array of 4 bytes a pixel.
        using (var locked = bitmap.Lock())
            for (var y = 0; y < height; y++)
                Marshal.Copy(locked.Address + y * locked.RowBytes, reference, y * width * 4, width * 4);
        // Every fourth byte is alpha and is left out of the minimum, so the colour bytes alone
        // must span more than 100 levels. This stops the checks below from comparing two
        // featureless images.
        Assert.True(reference.Max() - reference.Where((_, i) => i % 4 != 3).Min() > 100, "the print has its tones");

        // A CPU surface, as the contact strip draws its cells.
        using var printer = new ContactPrinter();
        AssertClose(reference, printer.Render(frame, parameters, width, height).Rgba);

        // The shader itself runs only on a GPU canvas: Mesa's software GL, through EGL, where the machine has it.
        if (PrintShader.Unavailable is null && SoftwareGpu.Context() is { } gpu)
        {
            // The surface is 8 bits per channel and 4 bytes a pixel, so width * 4 is both its row
            // stride and the packed row size of the reference.
            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(gpu, false, info);
            var print = new PrintShader(DisplayDensity.Of(frame));
            print.Draw(surface.Canvas, parameters, SKRect.Create(width, height), gpu);
            surface.Canvas.Flush();
            var shaded = new byte[width * height * 4];
            // The array is pinned so the garbage collector cannot move it while Skia writes to its
            // address. It is freed as soon as the read is done.
            var pinned = GCHandle.Alloc(shaded, GCHandleType.Pinned);
            Assert.True(surface.ReadPixels(info, pinned.AddrOfPinnedObject(), width * 4, 0, 0));
            pinned.Free();
            print.Release();
            AssertClose(reference, shaded);
        }
    }

    private static void AssertClose(byte[] expected, byte[] actual)
    {
        // Length is checked first because Zip stops at the shorter array, which would otherwise
        // hide missing pixels.
        Assert.Equal(expected.Length, actual.Length);
        // Half-float density and the print table's own tone span may move a level by one, or two at most.
        Assert.True(expected.Zip(actual).Max(pair => Math.Abs(pair.First - pair.Second)) <= 2);
    }

    [Fact]
    public async Task Serialized_renderer_runs_one_render_at_a_time()
    {
        var first = new HeldRenderer();
        var serialized = new SerializedGradeRenderer(first);
        // None of the three calls is awaited. The first enters the held renderer, and the other
        // two wait behind it; the third has its own token.
        var running = serialized.RenderPreviewAsync(null!, default, 1, 1);
        var queued = serialized.RenderPreviewAsync(null!, default, 1, 1);
        using var cancel = new CancellationTokenSource();
        var abandoned = serialized.RenderPreviewAsync(null!, default, 1, 1, cancel.Token);
        await first.Entered.Task;
        // Only one call has reached the renderer while the first is still held.
        Assert.Equal(1, first.Calls);

        // A call still waiting its turn gives up when cancelled, without reaching the renderer.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abandoned);

        // A swapped renderer takes the next call; the one running finishes where it started.
        var second = new HeldRenderer();
        // Inner is swapped while the first render is still held, so the queued call should go to
        // the new renderer.
        serialized.Inner = second;
        first.Release.SetResult();
        await running;
        await second.Entered.Task;
        // Each renderer saw exactly one call: the running render stayed on first, and the queued
        // one went to second.
        Assert.Equal((1, 1), (first.Calls, second.Calls));

        // Disposal waits for the running render, then disposes the renderer; later calls are refused.
        var disposing = serialized.DisposeAsync().AsTask();
        // Disposal cannot finish while the queued render is still held inside second.
        Assert.False(disposing.IsCompleted);
        second.Release.SetResult();
        await queued;
        await disposing;
        Assert.True(second.Disposed);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => serialized.RenderPreviewAsync(null!, default, 1, 1));
    }

    private sealed class HeldRenderer : IGradeRenderer, IDisposable
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops awaiters of these sources from running inline
        /// inside TrySetResult or SetResult, on the caller's stack.
        /// </summary>
        public readonly TaskCompletionSource Entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int Calls;
        public bool Disposed;

        public async Task<WriteableBitmap?> RenderPreviewAsync(IDensitySource frame, RenderParameters parameters, int width, int height, CancellationToken cancellationToken = default)
        {
            // Entries are counted, not completions, so a call counts as soon as the serializer
            // lets it through.
            Calls++;
            Entered.TrySetResult();
            await Release.Task;
            return null;
        }

        public Task<PixelBuffer?> RenderForSaveAsync(DensityFrame frame, RenderParameters parameters, CancellationToken cancellationToken = default) =>
            Task.FromResult<PixelBuffer?>(null);

        /// <summary>
        /// Disposed lets the test see whether disposing the serializer also disposes the inner
        /// renderer.
        /// </summary>
        public void Dispose() => Disposed = true;
    }

    /// <summary>A GL context on Mesa's software renderer, made current on this thread, or null where there is none.</summary>
    private static class SoftwareGpu
    {
        private const string Egl = "libEGL.so.1";

        public static GRContext? Context()
        {
            // Each failed step returns null so the shader check is skipped. A missing libEGL shows
            // up as DllNotFoundException at the first call and is handled the same way.
            try
            {
                // EGL_PLATFORM_SURFACELESS_MESA, an OpenGL ES 2 context, no surface.
                var display = eglGetPlatformDisplay(0x31DD, 0, 0);
                if (display == 0 || !eglInitialize(display, out _, out _) || !eglBindAPI(0x30A0)) return null;
                var configs = new nint[1];
                eglChooseConfig(display, [0x3040, 4, 0x3038], configs, 1, out _);
                var context = eglCreateContext(display, configs[0], 0, [0x3098, 2, 0x3038]);
                // The context is made current on this thread with no draw or read surface, and
                // GRContext.CreateGl then builds on whatever GL context is current.
                if (context == 0 || !eglMakeCurrent(display, 0, 0, context)) return null;
                // eglGetProcAddress is handed to Skia so it can look up each GLES function by
                // name.
                return GRContext.CreateGl(GRGlInterface.CreateGles(eglGetProcAddress));
            }
            catch (DllNotFoundException)
            {
                return null;
            }
        }

        [DllImport(Egl)] private static extern nint eglGetProcAddress(string name);
        [DllImport(Egl)] private static extern nint eglGetPlatformDisplay(int platform, nint display, nint attributes);
        [DllImport(Egl)] private static extern bool eglInitialize(nint display, out int major, out int minor);
        [DllImport(Egl)] private static extern bool eglBindAPI(int api);
        [DllImport(Egl)] private static extern bool eglChooseConfig(nint display, int[] attributes, nint[] configs, int size, out int count);
        [DllImport(Egl)] private static extern nint eglCreateContext(nint display, nint config, nint share, int[] attributes);
        [DllImport(Egl)] private static extern bool eglMakeCurrent(nint display, nint draw, nint read, nint context);
    }
}
