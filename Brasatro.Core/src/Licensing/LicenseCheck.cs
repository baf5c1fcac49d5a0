namespace Brasatro.Core.Licensing;

/// <summary>The licence check the program makes as it starts.</summary>
public static class LicenseCheck
{
    /// <summary>The licence this machine holds now, judged with this build's keys, line, sunset and the real clock.</summary>
    public static LicenseState AtStartup() => LocalLicense.OnThisMachine.Current();
}
