/*
 * Declares the bindings to the native GPU library, plus the blittable uniform block that its
 * render calls take. A device handle comes first. A frame is then loaded onto that device from
 * density floats, and preview or save renders write into a byte buffer the caller supplies. Each
 * handle has its own release function. Error text is read separately through LastError.
 */
using System;
using System.Runtime.InteropServices;

namespace Brasatro.Gui;

internal static partial class GpuLibraryNative {
	private const string Library = "brasatro_gpu";

	/// <summary>
	/// Sequential layout keeps the field order the native side reads.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Uniforms {
		public float ScaleR;
		public float ScaleG;
		public float ScaleB;
		public float OffsetR;
		public float OffsetG;
		public float OffsetB;
		public float ToneLow;
		public float ToneHigh;
		/// <summary>
		/// Raw pointer to the LUT values; the caller must keep them fixed in memory for the whole
		/// native call.
		/// </summary>
		public unsafe float* Lut;
		public nuint LutLength;

		/// <summary>
		/// Each channel's Stretch tuple gives the scale in Item1 and the offset in Item2, converted
		/// to float.
		/// </summary>
		public static unsafe Uniforms From(Brasatro.Core.ColorTransform.DensityBounds bounds,
			Brasatro.Core.ColorTransform.PrintLut lut, float* values) {
			var (r, g, b) = Brasatro.Core.ColorTransform.PrintLut.Stretch(bounds);
			return new() {
				ScaleR = (float)r.Item1, ScaleG = (float)g.Item1, ScaleB = (float)b.Item1,
				OffsetR = (float)r.Item2, OffsetG = (float)g.Item2, OffsetB = (float)b.Item2,
				ToneLow = (float)lut.ToneLow, ToneHigh = (float)lut.ToneHigh,
				Lut = values, LutLength = (nuint)lut.Values.Length,
			};
		}
	}

	[LibraryImport(Library)] public static partial nint ur_gpu_device_create();
	[LibraryImport(Library)] public static partial void ur_gpu_device_release(nint device);
	[LibraryImport(Library)] public static partial int ur_gpu_device_supports_16bit_save(nint device);
	[LibraryImport(Library)] public static unsafe partial nint ur_gpu_frame_load(
		nint device, float* density, nuint densityLength, uint width, uint height);
	[LibraryImport(Library)] public static partial void ur_gpu_frame_release(nint frame);
	[LibraryImport(Library)] public static unsafe partial int ur_gpu_render_preview(
		nint device, nint frame, in Uniforms uniforms, uint width, uint height, byte* output, nuint outputLength);
	[LibraryImport(Library)] public static unsafe partial int ur_gpu_render_save(
		nint device, nint frame, in Uniforms uniforms, byte* output, nuint outputLength);
	[LibraryImport(Library)] private static unsafe partial nuint ur_gpu_last_error(byte[] buffer, nuint capacity);

	public static string LastError() {
		// A fixed 1024-byte buffer is used, and the native return value is ignored.
		var buffer = new byte[1024];
		_ = ur_gpu_last_error(buffer, (nuint)buffer.Length);
		// The text ends at the first zero byte. If there is none, IndexOf gives -1, Max turns it
		// into 0, and an empty string is returned.
		return System.Text.Encoding.UTF8.GetString(buffer, 0, Math.Max(Array.IndexOf(buffer, (byte)0), 0));
	}
}
