using System.Globalization;

namespace Brasatro.Core.Licensing;

/// <summary>
/// Where this machine keeps its licence file and its clock's high-water mark: two small files in one
/// folder. Judging either is <see cref="LicenseVerifier"/>'s job; this only reads and writes them.
/// </summary>
public sealed class LicenseStore(string folder)
{
    private string LicensePath => Path.Combine(folder, "license.json");
    private string MarkPath => Path.Combine(folder, "clock-mark");

    /// <summary>The process's own: a folder under the user's application data.</summary>
    public static LicenseStore Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brasatro Film"));

    /// <summary>The stored licence as written; null when there is none.</summary>
    public string? ReadLicenseFile() => File.Exists(LicensePath) ? File.ReadAllText(LicensePath) : null;

    /// <summary>Stores a licence, replacing any before it.</summary>
    public void WriteLicenseFile(string contents)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(LicensePath, contents);
    }

    /// <summary>Removes the stored licence; nothing to remove is not an error.</summary>
    public void RemoveLicenseFile() => File.Delete(LicensePath);

    /// <summary>The latest moment this machine has been seen at; null before the first, or when unreadable.</summary>
    public DateTimeOffset? ReadHighWaterMark() =>
        File.Exists(MarkPath) && DateTimeOffset.TryParse(File.ReadAllText(MarkPath).Trim(),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var mark)
            ? mark : null;

    /// <summary>
    /// Moves the mark to <paramref name="moment"/> — forward only. The check is here rather than with the
    /// caller, so no caller can move the mark back, whatever clock it read.
    /// </summary>
    public void AdvanceHighWaterMark(DateTimeOffset moment)
    {
        if (ReadHighWaterMark() is { } mark && moment <= mark)
        {
            return;
        }

        Directory.CreateDirectory(folder);
        File.WriteAllText(MarkPath, moment.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
    }
}
