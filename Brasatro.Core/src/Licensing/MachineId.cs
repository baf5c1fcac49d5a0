using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Brasatro.Core.Licensing;

/// <summary>
/// An identifier for this machine, derived so the same machine always produces the same one.
///
/// <para>
/// <b>Deterministic, and the distinction matters.</b> Two requests from one machine have to present the
/// same value, or activation would count a reinstall as a second machine. So this is a hash of the
/// platform's own stable identifier, and not a fresh random one. The cost accepted for that is that a
/// VM clone copies the platform identifier along with the rest of the disk.
/// </para>
///
/// <para>
/// <b>Salted, before it leaves the machine.</b> The raw hardware identifier is personal data, and an
/// activation request is data that is <i>sent</i>. Hashing it at the source, with this scheme's own salt,
/// keeps every property the account side needs: the same machine still produces the same id, and the id
/// is still install-independent and machine-local. What it gives up is anything else: the id is useless
/// off the hardware it came from.
/// </para>
/// </summary>
public static class MachineId
{
    /// <summary>This scheme's salt. A new version of the identifier is a new salt, not an edit of this one.</summary>
    private const string Salt = "brasatro.machine-id.v1";

    /// <summary>
    /// Never throws: running as root, not having admin rights, and a failed probe are routine on servers
    /// and CI, and each of them falls back to a weaker identifier instead.
    /// </summary>
    public static string ForThisMachine { get; } = From(PlatformIdentifier());

    /// <summary>The salted identifier for a raw one. Exposed so the derivation is testable without the host.</summary>
    public static string From(string rawIdentifier)
    {
        // The raw value is trimmed before hashing, so "abc\n" read from a file and "abc" from a
        // process hash alike. The salt and a newline come first, so the same raw id under another
        // salt gives an unrelated result.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{Salt}\n{rawIdentifier.Trim()}"));
        // SHA-256 gives 32 bytes, which is 44 base64 characters with one '=' of padding. Dropping
        // the padding leaves 43, and swapping '+' and '/' for '-' and '_' gives the URL-safe shape
        // that IsSalted checks for.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// Whether a value has the shape of a salted identifier rather than a raw one: 43 characters of the
    /// URL-safe base64 alphabet.
    /// </summary>
    /// <remarks>
    /// A raw UUID is 36 characters and a <c>machine-id</c> file 32, so neither is mistaken for a salted id.
    /// </remarks>
    public static bool IsSalted(string value) =>
        value.Length == 43 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The platform's own stable identifier: <c>MachineGuid</c> from the registry on Windows,
    /// <c>IOPlatformUUID</c> on macOS, and <c>/etc/machine-id</c>, then <c>/var/lib/dbus/machine-id</c>
    /// elsewhere — each followed by <see cref="Fallback"/> when it yields nothing.
    /// </summary>
    private static string PlatformIdentifier()
    {
        // Each branch puts Fallback last, so the platform source is always tried before the
        // machine name.
        if (OperatingSystem.IsWindows())
        {
            return FirstNonEmpty(RegistryMachineGuid(), Fallback());
        }

        if (OperatingSystem.IsMacOS())
        {
            return FirstNonEmpty(PlatformUuidFromIoreg(), Fallback());
        }

        // On other platforms the systemd file is read first and the dbus copy second. Either one
        // may be missing.
        return FirstNonEmpty(
            ReadFile("/etc/machine-id"),
            ReadFile("/var/lib/dbus/machine-id"),
            Fallback());
    }

    /// <summary>The last resort: the machine's name and the operating system's description.</summary>
    private static string Fallback() =>
        Environment.MachineName + "|" + RuntimeInformation.OSDescription;

    /// <summary>
    /// <c>MachineName</c> rather than anything request-supplied, because an id that the request could name
    /// is one it could collide into an existing machine's entitlement.
    /// </summary>
    private static string FirstNonEmpty(params string?[] candidates) =>
        candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim() ?? Environment.MachineName;

    /// <summary>
    /// A missing or unreadable file is null rather than an exception, so FirstNonEmpty moves on to
    /// the next candidate.
    /// </summary>
    private static string? ReadFile(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The matching line from reg holds the name, then the type REG_SZ, then the value. The value
    /// is taken as the text after the type.
    /// </summary>
    private static string? RegistryMachineGuid() =>
        ValueAfter(Run("reg", @"query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid"), "MachineGuid", "REG_SZ");

    /// <summary>
    /// The matching ioreg line reads as a quoted name, then '=', then a quoted value. ValueAfter
    /// strips those quotes.
    /// </summary>
    private static string? PlatformUuidFromIoreg() =>
        ValueAfter(Run("ioreg", "-rd1 -c IOPlatformExpertDevice"), "IOPlatformUUID", "=");

    /// <summary>
    /// The text after <paramref name="separator"/> on the first line containing <paramref name="name"/>
    /// that has a non-empty value there, trimmed of whitespace and quotes. Anchored to a line rather than
    /// found anywhere in the output, so another value elsewhere in the output cannot be mistaken for the
    /// one being asked for.
    /// </summary>
    private static string? ValueAfter(string? output, string name, string separator)
    {
        if (output is null)
        {
            return null;
        }

        // Split on '\n' alone; a trailing '\r' on Windows output is removed by the Trim below.
        foreach (var line in output.Split('\n'))
        {
            if (!line.Contains(name, StringComparison.Ordinal))
            {
                continue;
            }

            var at = line.IndexOf(separator, StringComparison.Ordinal);
            // A line that names the key but lacks the separator is skipped, not treated as a
            // failure.
            if (at < 0)
            {
                continue;
            }

            var candidate = line[(at + separator.Length)..].Trim().Trim('"');
            // An empty value after the separator keeps the search going to later lines instead of
            // ending it.
            if (candidate.Length > 0)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Null on any failure rather than an exception: <c>ioreg</c> and <c>reg</c> are external binaries
    /// whose absence or a hung read must degrade to the fallback, never to a broken launch.
    /// </summary>
    private static string? Run(string fileName, string arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return null;
            }

            // Both streams are read at once so the child never stalls writing to a full pipe that
            // nobody is draining.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            // Two seconds at most. On timeout the whole process tree is killed and null returned,
            // so the caller falls back.
            if (!process.WaitForExit(TimeSpan.FromSeconds(2)))
            {
                process.Kill(entireProcessTree: true);
                return null;
            }

            return output.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Any exception, including a binary that is not installed, ends up in the fallback.
            return null;
        }
    }
}
