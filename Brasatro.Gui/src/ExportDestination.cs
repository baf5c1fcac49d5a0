namespace Brasatro.Gui;

// Where exports go by default, and the rule that keeps them out of the roll's own folder: files
// written there would be read back as frames the next time the roll is opened.
//
// Resolve is pure over the directory check it is handed, so every fallback outcome can be reached
// without touching the disk.
public sealed record ResolvedDestination(string Folder, DestinationFallback FellBack);

/// <summary>Why the remembered folder was not used: it was not, it is missing, or it is the roll itself.</summary>
public enum DestinationFallback { None, Missing, RollFolder }

public static class ExportDestination
{
    public const string RollFolderRefusal =
        "that folder is the roll itself — files written there would be read back as frames the next "
        + "time it is opened";

    /// <summary>
    /// An empty path on either side never counts as the roll. Normalising resolves relative paths
    /// and drops a trailing separator, so "Roll" and "Roll/" are equal.
    /// </summary>
    public static bool IsRollFolder(string destination, string rollFolder) =>
        destination.Length > 0
        && rollFolder.Length > 0
        && Normalize(destination).Equals(Normalize(rollFolder), PathComparison);

    public static ResolvedDestination Resolve(
        string? remembered, string rollFolder, string fallback,
        Func<string, bool>? exists = null)
    {
        // A missing remembered folder, or one equal to the default, yields no notice. The default
        // itself is not checked.
        if (remembered is not { Length: > 0 } candidate || candidate == fallback)
            return new(fallback, DestinationFallback.None);
        // Existence is checked first, so a missing folder reports Missing even if it names the
        // roll.
        if (!(exists ?? Directory.Exists)(candidate))
            return new(fallback, DestinationFallback.Missing);
        return IsRollFolder(candidate, rollFolder)
            ? new(fallback, DestinationFallback.RollFolder)
            : new(candidate, DestinationFallback.None);
    }

    // The sentence the dialog shows when the remembered folder was replaced by the default.
    public static string? FallbackNotice(DestinationFallback fellBack) => fellBack switch
    {
        DestinationFallback.None => null,
        DestinationFallback.RollFolder =>
            "the folder used last time is this roll itself — falling back to the default",
        _ => "the folder used last time can't be reached — falling back to the default",
    };

    /// <summary>
    /// Only Linux compares paths case-sensitively; other systems ignore case.
    /// </summary>
    static StringComparison PathComparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
