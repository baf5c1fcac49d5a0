using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// P/Invoke to the small C dylib that wraps Core Image only. Every
/// entry's buffers follow the dylib's fixed contract: NUL-terminated UTF-8
/// text, pixels as R,G,B,A float32 rows.
/// </summary>
internal static partial class CoreImageNative
{
    private const string Library = SwiftLibrary.Name;

    /// <summary>
    /// True when this machine can use Core Image: it runs macOS or iOS, and
    /// the dylib loads and reports an OS build.
    /// </summary>
    public static bool Probe()
    {
        // The platform check comes first, so no dylib load is attempted on other systems.
        if (!(OperatingSystem.IsMacOS() || OperatingSystem.IsIOS()))
        {
            return false;
        }

        // A failed library load surfaces on the first call as one of these three exceptions. Each
        // one means unavailable, not an error.
        try
        {
            // An empty build means the library answered but reported nothing, which also counts as
            // unavailable.
            return OsBuild().Length > 0;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        catch (BadImageFormatException)
        {
            return false;
        }
    }

    /// <summary>The OS build string, e.g. "25A604a", or empty when unavailable.</summary>
    public static string OsBuild()
    {
        // Any nonzero status yields an empty string, which Probe reads as unavailable.
        byte[] buffer = new byte[64];
        return ur_ci_os_build(buffer, buffer.Length) != 0
            ? ""
            : Text(buffer);
    }

    /// <summary>
    /// The camera a RAW was shot by, exactly as its maker wrote it, without
    /// decoding. Null when the file doesn't say; a file that can't be opened is
    /// the same null and surfaces properly when it's decoded.
    /// </summary>
    public static RawCamera? Camera(string path)
    {
        byte[] make = new byte[256];
        byte[] model = new byte[256];
        // Make and model go into separate 256-byte buffers. A nonzero status gives null rather
        // than a partial camera.
        return ur_ci_camera(path, make, make.Length, model, model.Length) != 0
            ? null
            : new RawCamera(Text(make), Text(model));
    }

    /// <summary>
    /// The RAW camera models Core Image names on this machine's OS, or empty if
    /// none. A set, so a model named more than once counts once.
    /// </summary>
    public static IReadOnlySet<string> SupportedModels()
    {
        // Ordinal comparison means model names match byte for byte, with no culture or case
        // folding.
        HashSet<string> models = new(StringComparer.Ordinal);
        byte[] buffer = new byte[256];
        int count = ur_ci_supported_count();
        for (int index = 0; index < count; index++)
        {
            // The buffer is reused across indexes. An index whose read fails is skipped, and the
            // remaining ones are still collected.
            if (ur_ci_supported_model(index, buffer, buffer.Length) == 0)
            {
                models.Add(Text(buffer));
            }
        }

        return models;
    }

    /// <summary>
    /// A NUL-terminated UTF-8 buffer as text. A buffer with no NUL in it wasn't
    /// filled by the dylib's contract and reads as empty.
    /// </summary>
    private static string Text(byte[] buffer) =>
        System.Text.Encoding.UTF8.GetString(buffer, 0,
            Math.Max(Array.IndexOf(buffer, (byte)0), 0));

    /// <summary>
    /// Utf8 marshalling passes the path as NUL-terminated UTF-8, matching the dylib's text
    /// contract.
    /// </summary>
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int ur_ci_camera(
        string path, byte[] make, int makeCapacity, byte[] model, int modelCapacity);

    [LibraryImport(Library)]
    private static partial int ur_ci_supported_count();

    [LibraryImport(Library)]
    private static unsafe partial int ur_ci_supported_model(
        int index, byte[] name, int capacity);

    [LibraryImport(Library)]
    private static unsafe partial int ur_ci_os_build(byte[] buffer, int capacity);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint ur_ci_open(string path);

    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)]
    public static partial int ur_ci_set(nint handle, string key, string value);

    [LibraryImport(Library)]
    public static partial int ur_ci_size(nint handle, out int width, out int height);

    [LibraryImport(Library)]
    public static partial void ur_ci_close(nint handle);

    [LibraryImport(Library)]
    public static unsafe partial int ur_ci_render_rows(nint handle, int top, int rows, float* rgba);
}
