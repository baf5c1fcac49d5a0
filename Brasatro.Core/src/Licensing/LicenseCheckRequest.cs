namespace Brasatro.Core.Licensing;

/// <summary>
/// Everything the verifier needs to judge a license file, and nothing it could reach for on its own.
///
/// The verifier asks the operating system for nothing — not the clock, not the keys. Both are
/// machine-mutable, and the latter would be circular: a key stored where it can be rewritten is a key
/// whoever lacks the license can also produce. With the clock passed in, the verifier is a pure
/// function, so the machine-bound, expiring and revoked cases are tested without wall time passing;
/// a verifier that called the clock itself could not be tested that way at all.
/// </summary>
public sealed record LicenseCheckRequest(
    IReadOnlyDictionary<string, string> TrustedKeys,
    string ProductLine,
    DateTimeOffset Now,

    /// <summary>
    /// The latest time this machine has seen. A clock set before it is winding the trial or the
    /// subscription backwards, and granting either back is the whole attack — so it is judged against
    /// this even when <paramref name="Now"/> looks harmless.
    /// </summary>
    DateTimeOffset? HighWaterMark = null,

    /// <summary>
    /// Licenses nothing at or after this instant. See <see cref="BuildInfo.Sunset"/>: a perpetual key
    /// read as an absolute indefinite grant would be valid forever, and a later release may have broken
    /// compatibility with it — so the line ships until the date the caller passes in.
    ///
    /// Deliberately passed in rather than read from <see cref="Brasatro.Core.Licensing.BuildInfo"/>:
    /// the verifier stays free of ambient state, the tests exercise it without a build input, and an
    /// environment override is a caller decision instead of something everyone inherits.
    /// </summary>
    DateTimeOffset? Sunset = null);
