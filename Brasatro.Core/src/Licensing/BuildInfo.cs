using System.Globalization;
using System.Reflection;

namespace Brasatro.Core.Licensing;

/// <summary>Facts fixed when this build was made.</summary>
public static class BuildInfo
{
    /// <summary>The product line licences are issued for; a licence naming another line licenses nothing here.</summary>
    public const string ProductLine = "brasatro-film";

    /// <summary>
    /// The instant this build's line stops licensing anything, or null for none. A build input: the MSBuild
    /// property <c>BrasatroSunset</c> (an ISO 8601 date), stored in the assembly's metadata.
    /// </summary>
    public static DateTimeOffset? Sunset { get; } =
        typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BrasatroSunset")?.Value is { Length: > 0 } text
            ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)
            : null;

    /// <summary>This build's version, without any source-revision suffix.</summary>
    public static string Version { get; } =
        (typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(BuildInfo).Assembly.GetName().Version?.ToString() ?? "0")
        .Split('+')[0];
}
