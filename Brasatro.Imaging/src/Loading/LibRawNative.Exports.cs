/*
 * Binds LibRaw's C exports as unmanaged function pointers and wraps each one in a method that
 * forwards the call. The constructor resolves every export from an already loaded library handle
 * through Export. Most wrappers pass a handle from libraw_init straight through. Open marshals the
 * path to UTF-8, and libraw_dcraw_make_mem_image turns the native out-pointer into an out
 * parameter. Camera runs its own init, open, read and close cycle to read the make and model
 * without decoding pixels.
 */
using System.Runtime.InteropServices;

namespace Brasatro.Imaging.Loading;

/// <summary>The libraw_* exports this code calls, each bound from the loaded library at construction.</summary>
internal sealed unsafe partial class LibRawNative
{
    /// <summary>
    /// C signatures as called here: int returns are LibRaw status codes, and 0 means success, which
    /// is what Camera's check of Open relies on.
    /// </summary>
    private readonly delegate* unmanaged<int> _versionNumber;
    private readonly delegate* unmanaged<uint, IntPtr> _init;
    private readonly delegate* unmanaged<IntPtr, byte*, int> _openFile;
    private readonly delegate* unmanaged<IntPtr, int> _unpack;
    private readonly delegate* unmanaged<IntPtr, int> _dcrawProcess;
    private readonly delegate* unmanaged<IntPtr, int*, IntPtr> _makeMemImage;
    private readonly delegate* unmanaged<IntPtr, void> _clearMem;
    private readonly delegate* unmanaged<IntPtr, void> _close;
    private readonly delegate* unmanaged<int, IntPtr> _strerror;
    private readonly delegate* unmanaged<IntPtr, IntPtr> _iparams;
    private readonly delegate* unmanaged<IntPtr, int, void> _noAutoBright;
    private readonly delegate* unmanaged<IntPtr, int, void> _outputColor;
    private readonly delegate* unmanaged<IntPtr, int, void> _demosaic;
    private readonly delegate* unmanaged<IntPtr, int, void> _outputBps;

    /// <summary>Binds every export up front; a missing one throws <see cref="EntryPointNotFoundException"/>.</summary>
    private LibRawNative(string name, IntPtr library, bool threaded)
    {
        Name = name;
        Threaded = threaded;
        // Each cast only reinterprets the address Export returns, so the pointer type must match
        // the C declaration; a mismatch is not caught at bind time and only shows when the
        // function is called.
        _versionNumber = (delegate* unmanaged<int>)Export(library, "libraw_versionNumber");
        _init = (delegate* unmanaged<uint, IntPtr>)Export(library, "libraw_init");
        _openFile = (delegate* unmanaged<IntPtr, byte*, int>)Export(library, "libraw_open_file");
        _unpack = (delegate* unmanaged<IntPtr, int>)Export(library, "libraw_unpack");
        _dcrawProcess = (delegate* unmanaged<IntPtr, int>)Export(library, "libraw_dcraw_process");
        _makeMemImage = (delegate* unmanaged<IntPtr, int*, IntPtr>)Export(library, "libraw_dcraw_make_mem_image");
        _clearMem = (delegate* unmanaged<IntPtr, void>)Export(library, "libraw_dcraw_clear_mem");
        _close = (delegate* unmanaged<IntPtr, void>)Export(library, "libraw_close");
        _strerror = (delegate* unmanaged<int, IntPtr>)Export(library, "libraw_strerror");
        _iparams = (delegate* unmanaged<IntPtr, IntPtr>)Export(library, "libraw_get_iparams");
        _noAutoBright = (delegate* unmanaged<IntPtr, int, void>)Export(library, "libraw_set_no_auto_bright");
        _outputColor = (delegate* unmanaged<IntPtr, int, void>)Export(library, "libraw_set_output_color");
        _demosaic = (delegate* unmanaged<IntPtr, int, void>)Export(library, "libraw_set_demosaic");
        _outputBps = (delegate* unmanaged<IntPtr, int, void>)Export(library, "libraw_set_output_bps");
    }

    /// <summary>Whether the system's libraw_r binds here; the answer is <see cref="Shared"/>'s, so bound once.</summary>
    public static bool Probe() => Shared is not null;

    /// <summary>
    /// LibRaw packs its version as major&lt;&lt;16 | minor&lt;&lt;8 | patch, so 0.20.2 arrives as
    /// 5122 and Version turns it back into text.
    /// </summary>
    public int libraw_versionNumber() => _versionNumber();

    /// <summary>The library's version, e.g. "0.20.2".</summary>
    public string Version() => Unpacked(libraw_versionNumber());

    /// <summary>
    /// Returns the handle the other wrappers take, or IntPtr.Zero when LibRaw cannot allocate one,
    /// which Camera checks before use.
    /// </summary>
    public IntPtr libraw_init(uint flags) => _init(flags);

    /// <summary>libraw_open_file, with the path passed as UTF-8.</summary>
    public int Open(IntPtr handle, string path)
    {
        // StringToCoTaskMemUTF8 makes a NUL-terminated UTF-8 copy in unmanaged memory, so paths
        // with non-ASCII characters reach LibRaw intact; the finally frees it whether the open
        // returns or throws.
        var utf8 = Marshal.StringToCoTaskMemUTF8(path);
        try
        {
            return _openFile(handle, (byte*)utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    public int libraw_unpack(IntPtr handle) => _unpack(handle);

    public int libraw_dcraw_process(IntPtr handle) => _dcrawProcess(handle);

    public IntPtr libraw_dcraw_make_mem_image(IntPtr handle, out int error)
    {
        // code is a stack local, so &code needs no pinning, unlike the out parameter, which would
        // have to be fixed before its address could be taken.
        int code;
        var image = _makeMemImage(handle, &code);
        error = code;
        return image;
    }

    /// <summary>
    /// Frees the image returned by libraw_dcraw_make_mem_image; it takes that image pointer, not
    /// the LibRaw handle.
    /// </summary>
    public void libraw_dcraw_clear_mem(IntPtr image) => _clearMem(image);

    public void libraw_close(IntPtr handle) => _close(handle);

    /// <summary>LibRaw's own message for a return code.</summary>
    public string Error(int code) => Marshal.PtrToStringUTF8(_strerror(code)) ?? $"error {code}";

    /// <summary>
    /// The four setters write output parameters on a handle, and LibRaw reads them when it
    /// processes, so they belong between open and libraw_dcraw_process.
    /// </summary>
    public void libraw_set_no_auto_bright(IntPtr handle, int value) => _noAutoBright(handle, value);

    public void libraw_set_output_color(IntPtr handle, int value) => _outputColor(handle, value);

    public void libraw_set_demosaic(IntPtr handle, int value) => _demosaic(handle, value);

    public void libraw_set_output_bps(IntPtr handle, int value) => _outputBps(handle, value);

    /// <summary>
    /// The make and model the file's metadata names, read without decoding; null when it cannot be
    /// opened or names no make.
    /// </summary>
    public RawCamera? Camera(string path)
    {
        // Flags 0 asks for LibRaw's default options; a fresh handle is used so reading metadata
        // touches no decode in progress.
        var handle = libraw_init(0);
        // A failed init is reported the same way as an unreadable file: null, with no error code.
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // Any nonzero LibRaw code counts as unreadable here, and the code itself is dropped.
            if (Open(handle, path) != 0)
            {
                return null;
            }

            // libraw_iparams_t begins char guard[4], char make[64], char model[64].
            var iparams = _iparams(handle);
            // Make sits after the 4-byte guard and model after guard plus make, 4 + 64 = 68; each
            // is read up to its first NUL, and a null string becomes empty.
            var make = Marshal.PtrToStringUTF8(iparams + 4) ?? "";
            var model = Marshal.PtrToStringUTF8(iparams + 68) ?? "";
            // An empty make gives null even when a model was read.
            return make.Length == 0 ? null : new RawCamera(make, model);
        }
        finally
        {
            // Runs on every path after a successful init, including a failed open, so the handle
            // from libraw_init is always released.
            libraw_close(handle);
        }
    }
}
