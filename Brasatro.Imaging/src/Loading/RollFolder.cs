/*
 * Describes a folder of film frames plus an optional flat-field and dark-frame pair. Scan lists
 * the folder's top-level files, drops sidecar extensions, picks out the calibration files by base
 * name and sorts the rest as frames. LoadCorrectionAsync later decodes the pair with a given
 * loader and passes both to FlatFieldCorrection.Compute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Imaging.Loading;

public sealed record RollFolder(string Folder, IReadOnlyList<string> FrameFiles, string? FlatFieldPath, string? DarkFramePath)
{
 private static readonly string[] SidecarExtensions = [".xmp", ".pp3", ".dop", ".on1", ".cos", ".thm", ".db", ".ini", ".txt", ".json", ".md"];

 /// <summary>
 /// Frames come first, followed by whichever calibration paths are present.
 /// </summary>
 public IReadOnlyList<string> Files => [.. FrameFiles, .. new[] { FlatFieldPath, DarkFramePath }.OfType<string>()];

 public string PositivesFolder => Path.Combine(Path.GetFullPath(Folder), "positives");

 /// <summary>
 /// Trailing separators are trimmed first, so "/scans/roll12/" gives "roll12" rather than an empty
 /// name.
 /// </summary>
 public string Name => Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(Folder)));

 public static RollFolder Scan(RollLocation location)
 {
 using RollAccess access = location.BeginAccess();
 var folder = access.Path;
 // Extensions are compared lower-cased, so .XMP is dropped as well as .xmp.
 var files = Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly)
 .Where(file => !SidecarExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
 .ToArray();
 var flatField = Single(files, "flat_field", folder);
 var darkFrame = Single(files, "dark_frame", folder);
 // Finding exactly one of the two files is an error; both or neither are accepted.
 if ((flatField == null) != (darkFrame == null))
 {
 var missing = flatField != null ? "dark_frame" : "flat_field";
 throw new InvalidOperationException(folder + " has one calibration file but not the other (missing " + missing +
 "); calibration requires both or neither");
 }

 // Frames exclude the calibration files and any name starting with a dot, and are sorted by file
 // name ignoring case.
 var frames = files
 .Where(file => file != flatField && file != darkFrame)
 .Where(file => !Path.GetFileName(file).StartsWith('.'))
 .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
 .ToArray();
 return new RollFolder(folder, frames, flatField, darkFrame);
 }

 public async Task<FlatFieldCorrection?> LoadCorrectionAsync(IImageLoader loader, DecodeSettings decode)
 {
 if (FlatFieldPath == null || DarkFramePath == null)
 return null;
 // A loader that decodes in parallel itself gets the two loads one after another. Otherwise both
 // loads run at once on the thread pool.
 if (loader.DecodesInParallel)
 {
 var flat = await loader.LoadAsync(FlatFieldPath, decode);
 var dark = await loader.LoadAsync(DarkFramePath, decode);
 return FlatFieldCorrection.Compute(flat, dark);
 }
 var flatLoad = Task.Run(() => loader.LoadAsync(FlatFieldPath, decode));
 var darkLoad = Task.Run(() => loader.LoadAsync(DarkFramePath, decode));
 var flatField = await flatLoad;
 var darkFrame = await darkLoad;
 return FlatFieldCorrection.Compute(flatField, darkFrame);
 }

 private static string? Single(IReadOnlyList<string> files, string basename, string folder)
 {
 // Matches by name without extension, ignoring case, so flat_field.tif and Flat_Field.dng both
 // count and together throw.
 var matches = files.Where(file => string.Equals(Path.GetFileNameWithoutExtension(file), basename, StringComparison.OrdinalIgnoreCase)).ToArray();
 if (matches.Length > 1)
 throw new InvalidOperationException($"multiple {basename} files in {folder}: " + string.Join(", ", matches.Select(Path.GetFileName)));
 return matches.Length == 1 ? matches[0] : null;
 }
}
