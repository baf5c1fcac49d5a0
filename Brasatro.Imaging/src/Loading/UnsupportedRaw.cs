/*
 * Builds the IOException messages used when the bundled decoder cannot read a file or the file
 * comes from a monochrome sensor.
 */
using System;
using System.IO;

namespace Brasatro.Imaging.Loading;

internal static class UnsupportedRaw
{
 public static IOException Exception(string path, string decoder, Exception? inner = null) =>
 new(
 $"the bundled decoder ({decoder}) cannot read '{path}': " +
 "if it is a camera raw, convert it to DNG with Adobe DNG Converter and open that; other images must be TIFF, JPEG or PNG",
 inner);

 public static IOException Monochrome(string path) =>
 new($"'{path}' is from a monochrome sensor, which is not supported yet");
}
