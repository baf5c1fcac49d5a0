using System.Reflection;
using System.Runtime.InteropServices;

namespace Brasatro.Imaging.Loading;

/// <summary>LibRaw's C API, bound at runtime from whichever build loads - the system's thread-safe
/// libraw_r, or the statically linked build (on iOS, the main program).</summary>
internal sealed partial class LibRawNative
{
    private const string StaticLibrary = "brasatro_libraw";
    private const string Omp = "omp";

    /// <summary>
    /// The processed-image type for uncompressed pixels, as opposed to an embedded JPEG.
    /// </summary>
    public const int ImageBitmap = 2;

    /// <summary>LIBRAW_FILE_UNSUPPORTED - a file this libraw cannot decode.</summary>
    public const int FileUnsupported = -2;

    /// <summary>
    /// Bound by the name "omp", which the assembly resolver maps onto whichever OpenMP runtime
    /// loads.
    /// </summary>
    [DllImport(Omp, ExactSpelling = true)]
    private static extern void omp_set_num_threads(int threads);

    /// <summary>Loaded lazily, on first use; null where no library binds.</summary>
    public static LibRawNative? Shared => _shared.Value;

    public static LibRawNative? Static => _static.Value;

    /// <summary>
    /// Tried in order, so the bare name wins over the Homebrew paths, then the versioned sonames,
    /// then the Windows name.
    /// </summary>
    private static IntPtr SharedHandle() => Load(
        ["libraw_r", "/opt/homebrew/lib/libraw_r.dylib", "/usr/local/lib/libraw_r.dylib",
         "libraw_r.so.25", "libraw_r.so.24", "libraw_r.so.23", "raw_r.dll"]);

    /// <summary>
    /// On iOS the static build is linked into the main program itself.
    /// </summary>
    private static IntPtr StaticHandle() => OperatingSystem.IsIOS()
        ? NativeLibrary.GetMainProgramHandle()
        : Load([StaticLibrary]);

    /// <summary>Resolves the OpenMP runtime for the assembly's DllImport resolver; any other name falls
    /// through.</summary>
    internal static IntPtr Resolve(string name) => name == Omp
        ? Load([Omp, "libomp", "/opt/homebrew/opt/libomp/lib/libomp.dylib", "/usr/local/opt/libomp/lib/libomp.dylib",
                "gomp", "libgomp.so.1", "libomp140.x86_64.dll", "vcomp140.dll"])
        : IntPtr.Zero;

    /// <summary>
    /// The first candidate that loads wins; zero when none does.
    /// </summary>
    private static IntPtr Load(params string[] candidates)
    {
        foreach (var path in candidates)
        {
            if (NativeLibrary.TryLoad(path, typeof(LibRawNative).Assembly, null, out var handle))
            {
                return handle;
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>Null where nothing resolves, or where what resolved is not a usable libraw - a missing
    /// export, or no positive version number.</summary>
    private static LibRawNative? Bind(string name, IntPtr library, bool threaded)
    {
        if (library == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // A missing export surfaces as EntryPointNotFoundException, so a partial library
            // counts as none.
            var native = new LibRawNative(name, library, threaded);

            // A version of zero or below rejects the library too.
            return native.libraw_versionNumber() > 0 ? native : null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    public string Name { get; }

    /// <summary>True for the system's libraw_r, false for the static build.</summary>
    public bool Threaded { get; }

    /// <summary>
    /// Throws rather than returning zero, so a missing symbol fails binding instead of failing at
    /// call time.
    /// </summary>
    private static IntPtr Export(IntPtr library, string name) =>
        NativeLibrary.TryGetExport(library, name, out var address)
            ? address
            : throw new EntryPointNotFoundException(name);

    /// <summary>Resizes the library's OpenMP team. Process-global: every handle shares it, and setting it
    /// again repoints all of them.</summary>
    public static void TrySetOmpThreads(int threads)
    {
        // With no OpenMP runtime, or no such export, the team stays at its default.
        try
        {
            omp_set_num_threads(threads);
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
            //A runtime without this export leaves the team at its default.
        }
    }

    /// <summary>
    /// Major, minor and patch are packed a byte apart: 0x1501 unpacks to "0.21.1".
    /// </summary>
    private static string Unpacked(int version) =>
        $"{version >> 16}.{(version >> 8) & 0xFF}.{version & 0xFF}";

    /// <summary>
    /// Bound once per process; a null result is cached, so a failed lookup is not retried.
    /// </summary>
    private static readonly Lazy<LibRawNative?> _shared = new(() => Bind("libraw_r", SharedHandle(), true));
    private static readonly Lazy<LibRawNative?> _static = new(() => Bind(StaticLibrary, StaticHandle(), false));

    [StructLayout(LayoutKind.Sequential)]
    public struct ProcessedImage
    {
        /// <summary>
        /// Field order and widths must match LibRaw's processed-image header, or Copy reads the
        /// wrong offsets.
        /// </summary>
        public int Type;
        public ushort Height, Width, Colors, Bits;
        public uint DataSize;
    }
}
