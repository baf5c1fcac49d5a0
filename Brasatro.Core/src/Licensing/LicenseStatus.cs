namespace Brasatro.Core.Licensing;

/// <summary>The outcome of evaluating a license file.</summary>
public enum LicenseStatus
{
    /// <summary>Signed by a trusted key, for this product line, within its validity bounds.</summary>
    Licensed,

    /// <summary>No license file found — the unlicensed state. Not an error.</summary>
    Missing,

    /// <summary>The file isn't in the expected format.</summary>
    Malformed,

    /// <summary>The signing key isn't one this build trusts.</summary>
    UntrustedKey,

    /// <summary>The signature doesn't verify over the payload.</summary>
    InvalidSignature,

    /// <summary>Signed by a trusted key, but issued for a different product line.</summary>
    WrongProductLine,

    /// <summary>The license has expired.</summary>
    Expired,

    /// <summary>The build is newer than the sunset date fixed for this product line.</summary>
    SunsetPassed,

    /// <summary>A recorded timestamp is ahead of the current clock.</summary>
    ClockRolledBack,
}
