/*
 * Finds the native brasatro_coreimage library. On most platforms it is found by name through the
 * platform search from this assembly; on iOS it is loaded from the framework binary under the
 * app's base directory. Returns IntPtr.Zero when loading fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Brasatro.Imaging.Loading;

internal static class SwiftLibrary
{
 public const string Name = "brasatro_coreimage";
 private const string Framework = "Frameworks/BrasatroCoreImage.framework/BrasatroCoreImage";

 public static IntPtr Handle()
 {
 if (!OperatingSystem.IsIOS())
 return NativeLibrary.TryLoad(Name, typeof(SwiftLibrary).Assembly, null, out IntPtr handle) ? handle : IntPtr.Zero;

 return NativeLibrary.TryLoad(
 Path.Combine(AppContext.BaseDirectory, Framework),
 out IntPtr iosHandle) ? iosHandle : IntPtr.Zero;
 }
}
