using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Brasatro.Imaging.Loading;

/// <summary>Resolves this assembly's native libraries: the ImageIO bridge from the Swift library's handle,
/// everything else through <see cref="LibRawNative"/>.</summary>
internal static class NativeResolver
{
    /// <summary>
    /// Runs before any code in this module, so the resolver is in place before the first P/Invoke.
    /// A zero from Resolve falls back to the runtime's default loading.
    /// </summary>
    [ModuleInitializer]
    internal static void Install() => NativeLibrary.SetDllImportResolver(
        typeof(NativeResolver).Assembly, Resolve);

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath) => name switch
    {
        SwiftLibrary.Name => SwiftLibrary.Handle(),
        _ => LibRawNative.Resolve(name),
    };
}
