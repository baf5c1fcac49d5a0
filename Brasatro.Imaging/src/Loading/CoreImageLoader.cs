using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// The platform RAW converter loader, for the models its OS supports. It
/// declines a RAW whose camera has no Camera Transform or that this OS's
/// Core Image does not support.
/// </summary>
public sealed class CoreImageLoader : IImageLoader
{
    // Rows rendered per strip: bounds what a decode holds beyond its output.
    private const int StripRows = 256;

    /// <summary>
    /// Each Lazy asks the dylib once per process. The build and the model set then stay fixed for
    /// that process.
    /// </summary>
    private static readonly Lazy<bool> CoreImageLoads = new(CoreImageNative.Probe);
    private static readonly Lazy<string> BuildNumber = new(CoreImageNative.OsBuild);
    private static readonly Lazy<IReadOnlySet<string>> Supported =
        new(CoreImageNative.SupportedModels);

    private readonly CameraTransformTable _transforms;
    private readonly CoreImageDecode _full;

    public CoreImageLoader(CameraTransformTable transforms)
    {
        if (!IsAvailable)
        {
            throw new InvalidOperationException(
                "Core Image's library isn't loadable on this machine");
        }

        _transforms = transforms;
        // One mapped decode is built per loader, and Mapped compares requests against this
        // instance.
        _full = new CoreImageDecode(
            DecodeSettings.Full.Name, CoreImageLooks.Pinned, transforms.Version, OsBuild);
    }

    /// <summary>True when this machine's Core Image library loads and reports a build.</summary>
    public static bool IsAvailable => CoreImageLoads.Value;

    /// <summary>The OS renderer's name, for a key and for the console.</summary>
    public static string Os => OperatingSystem.IsIOS() ? "iPadOS" : "macOS";

    /// <summary>The build number, e.g. "25A604a".</summary>
    public static string Build => BuildNumber.Value;

    /// <summary>
    /// The OS+build string: a key component, so an OS update is a full cache
    /// invalidation and never a mix of two renderers.
    /// </summary>
    public static string OsBuild => Os + " " + Build;

    /// <summary>The user-facing name, e.g. "Core Image (macOS 25A604a)".</summary>
    public static string Decoder => "Core Image (" + OsBuild + ")";

    /// <summary>
    /// The camera models this machine's Core Image supports. A camera whose
    /// model is absent here is declined even when the transform table has an
    /// entry for it.
    /// </summary>
    public static IReadOnlySet<string> SupportedModels => Supported.Value;

    /// <summary>
    /// The camera a RAW was shot by, exactly as its maker wrote it, without
    /// decoding. Null when the file doesn't say; a file that can't be opened is
    /// the same null and surfaces properly when it's decoded.
    /// </summary>
    public static RawCamera? CameraOf(string path) => CoreImageNative.Camera(path);

    /// <summary>
    /// True: each decode already spreads its strips across the cores.
    /// </summary>
    public bool DecodesInParallel => true;

    public DecodeSettings SettingsFor(DecodeSettings requested) => Mapped(requested);

    public Task<PixelBuffer> LoadAsync(string path, DecodeSettings decode)
    {
        // Mapped runs first, so an unmapped Decode fails before the file's camera is looked up.
        CoreImageLooks looks = Mapped(decode).Looks;
        return Task.FromResult(Decode(path, looks, (width, height, strips) =>
        {
            // The camera is looked up once Decode has opened the file, so a truncated or unreadable
            // file is reported as such rather than declined as an unsupported camera.
            CameraTransform transform = TransformFor(path);
            // This holds width*height*3 ushorts. A 6000x4000 frame is 72 million values, or 144
            // MB.
            ushort[] pixels = new ushort[width * height * 3];
            strips((top, rows, strip) =>
            {
                // Rows run in parallel. Each row writes only its own slice of pixels and only
                // reads the strip.
                Parallel.For(0, rows, row =>
                {
                    // The strip is RGBA (4 floats per pixel) and the output is RGB (3), so alpha
                    // is dropped. Pixel x of row r reads at (r*width + x)*4 and writes at ((top +
                    // r)*width + x)*3.
                    int source = row * width * 4;
                    int target = (top + row) * width * 3;
                    for (int x = 0; x < width; x++)
                    {
                        var (red, green, blue) = transform.Apply(
                            strip[source], strip[source + 1], strip[source + 2]);
                        pixels[target] = Encode(red);
                        pixels[target + 1] = Encode(green);
                        pixels[target + 2] = Encode(blue);
                        source += 4;
                        target += 3;
                    }
                });
            });
            return new PixelBuffer(width, height, pixels);
        }));
    }

    private CoreImageDecode Mapped(DecodeSettings requested)
    {
        // This accepts the plain Full setting or the value SettingsFor handed back, so a round
        // trip through SettingsFor still loads.
        if (requested != DecodeSettings.Full && requested != _full)
        {
            throw new InvalidOperationException(
                "Core Image has no " + requested.Name
                + " Decode; only the Full Decode is mapped");
        }

        return _full;
    }

    /// <summary>
    /// Decode <paramref name="path"/> to linear floats with no Camera
    /// Transform, for the fixture regression.
    /// </summary>
    public static (int Width, int Height, float[] Rgb) LoadUntransformed(string path)
    {
        if (!IsAvailable)
        {
            throw new InvalidOperationException(
                "Core Image's library isn't loadable on this machine");
        }

        return Decode(path, CoreImageLooks.Pinned, (width, height, strips) =>
        {
            float[] rgb = new float[width * height * 3];
            strips((top, rows, strip) =>
            {
                int source = 0;
                int target = top * width * 3;
                // Only rows*width pixels are read. Past that point, the reused strip still holds
                // the previous strip's rows.
                for (int i = 0; i < rows * width; i++)
                {
                    rgb[target] = strip[source * 4];
                    rgb[target + 1] = strip[source * 4 + 1];
                    rgb[target + 2] = strip[source * 4 + 2];
                    source++;
                    target += 3;
                }
            });
            return (width, height, rgb);
        });
    }

    private delegate T Builder<T>(
        int width, int height, Action<Action<int, int, float[]>> strips);

    /// <summary>
    /// Open, pin the looks, and hand each 256-row strip of the render (top to
    /// bottom) to the caller's accumulator.
    /// </summary>
    private static T Decode<T>(string path, CoreImageLooks looks, Builder<T> build)
    {
        // The container check runs before the native open, so a truncated file is reported as
        // incomplete rather than as unreadable.
        string? shortfall;
        try
        {
            shortfall = RawContainer.Shortfall(path);
        }
        catch (UnauthorizedAccessException ex)
        {
            // This is rewrapped as IOException so callers that catch IOException, such as the
            // drift check, see it.
            throw new IOException($"{Decoder} could not read '{path}'", ex);
        }

        if (shortfall != null)
        {
            throw new IOException($"'{path}' is incomplete: {shortfall}");
        }

        nint handle = CoreImageNative.ur_ci_open(path);
        if (handle == nint.Zero)
        {
            throw new IOException($"{Decoder} could not read '{path}'");
        }

        try
        {
            // Looks are applied before the size is read and before any row renders.
            Apply(handle, looks);

            if (CoreImageNative.ur_ci_size(handle, out int width, out int height) != 0)
            {
                throw new IOException(
                    $"{Decoder} produced no image for '{path}'");
            }

            // build must consume every strip before it returns, because the finally block closes
            // the handle as soon as it does.
            return build(width, height, visit => Strips(handle, width, height, path, visit));
        }
        finally
        {
            CoreImageNative.ur_ci_close(handle);
        }
    }

    private CameraTransform TransformFor(string path)
    {
        RawCamera? camera = CoreImageNative.Camera(path);
        // Declines come in this order: no camera in the file, no transform entry for it, then a
        // model this OS's Core Image doesn't list.
        if (camera is not { } raw)
        {
            throw UnsupportedRaw.Exception(path, Decoder, null);
        }

        if (!_transforms.Cameras.TryGetValue(raw, out CameraTransformEntry? entry))
        {
            throw new IOException(
                $"'{path}' is from a {raw}, which has no Camera Transform for {Decoder}");
        }

        if (!SupportedModels.Contains(entry.CoreImageModel))
        {
            throw new IOException(
                $"'{path}' is from a {raw}, which {Decoder} does not support");
        }

        return entry.Transform;
    }

    // The pinned set must be exactly what the dylib reports it applied:
    // a key that silently doesn't apply would turn the decode
    // version into a lie.
    private static void Apply(nint handle, CoreImageLooks looks)
    {
        foreach ((string key, string value) in looks.Settings)
        {
            // Any nonzero status aborts the decode rather than rendering with a partial set of
            // looks.
            if (CoreImageNative.ur_ci_set(handle, key, value) != 0)
            {
                throw new InvalidOperationException(
                    $"Core Image look '{key}={value}' has no mapping; "
                    + "a setting that does not reach the decoder is ADR 0011's bug");
            }
        }
    }

    /// <summary>
    /// Render the image in 256-row strips and hand each strip's pixels to
    /// <paramref name="visit"/>. Strips bound what this renderer holds beyond
    /// the caller's output to one strip, reused for every read.
    /// </summary>
    private static unsafe void Strips(
        nint handle, int width, int height, string path, Action<int, int, float[]> visit)
    {
        // One buffer of width*256*4 floats is reused for every strip and handed to visit by
        // reference. visit must copy what it needs before returning.
        float[] strip = new float[width * StripRows * 4];
        for (int top = 0; top < height; top += StripRows)
        {
            // The last strip can be short. For example, 1000 rows give strips of 256, 256, 256 and
            // 232.
            int rows = Math.Min(StripRows, height - top);
            // The buffer is pinned only for the native call, so the GC may move it between strips.
            fixed (float* pixels = strip)
            {
                if (CoreImageNative.ur_ci_render_rows(handle, top, rows, pixels) != 0)
                {
                    throw new IOException(
                        $"{Decoder} could not render '{path}'");
                }
            }

            visit(top, rows, strip);
        }
    }

    // The shared sRGB encoding curve, to 16 bits.
    private static ushort Encode(float linear) =>
        (ushort)Math.Round(
            GammaConverter.LinearToSrgb(Math.Clamp(linear, 0f, 1f)) * 65535.0);
}
