using System.Runtime.InteropServices;

namespace Brasatro.Imaging.Loading;

public static partial class IosMemory
{
    /// <summary>
    /// The assembly resolver returns zero for this name, so the runtime loads the path itself.
    /// </summary>
    [LibraryImport("/usr/lib/libSystem.dylib")]
    private static partial nuint os_proc_available_memory();

    /// <summary>Memory this process can still allocate before iOS terminates it for its footprint -
    /// decreasing as it allocates.</summary>
    public static long Available() => (long)os_proc_available_memory();
}
