namespace Brasatro.Core.Licensing;

/// <summary>
/// What this copy may do, as the verifier (or the store) decided it: a status, the words for it, and —
/// only when licensed — the <see cref="WritePermit"/> that saving asks for.
///
/// <para>
/// The constructor is private and the factories internal, so a licensed state, and with it a permit,
/// comes only from <see cref="LicenseVerifier"/> or <see cref="StoreEntitlement"/>.
/// </para>
/// </summary>
public sealed class LicenseState
{
    private readonly DateTimeOffset? _expires;

    private LicenseState(LicenseStatus status, string description, bool guardsTheClock,
        DateTimeOffset? expires = null, DateTimeOffset? sunset = null)
    {
        Status = status;
        Description = description;
        GuardsTheClock = guardsTheClock;
        _expires = expires;
        Sunset = sunset;
        Permit = status == LicenseStatus.Licensed ? WritePermit.Issue() : null;
    }

    /// <summary>The verdict.</summary>
    public LicenseStatus Status { get; }

    /// <summary>A sentence for the person at the machine: what the verdict means for them.</summary>
    public string Description { get; }

    /// <summary>
    /// True when the clock was judged against the high-water mark and found credible, so the moment
    /// judged may become the new mark. A state that never reached the clock check vouches for nothing.
    /// </summary>
    public bool GuardsTheClock { get; }

    /// <summary>The permit to write files; null unless <see cref="LicenseStatus.Licensed"/>.</summary>
    public WritePermit? Permit { get; }

    /// <summary>Whether saving is allowed — whether a permit is held.</summary>
    public bool CanWrite => Permit is not null;

    /// <summary>The instant this build's line stops licensing anything, when the build has one.</summary>
    public DateTimeOffset? Sunset { get; }

    /// <summary>Whole days left before the licence expires (0 on its last day); null when it never expires.</summary>
    public int? DaysRemaining(DateTimeOffset now) =>
        _expires is { } expires ? Math.Max(0, (int)Math.Floor((expires - now).TotalDays)) : null;

    /// <summary>A store-distributed build: licensed by the store client, with no file, expiry or sunset.</summary>
    internal static LicenseState LicensedByStore() =>
        new(LicenseStatus.Licensed, "Licensed through the store.", guardsTheClock: false);

    /// <summary>A signed licence that passed every check at a credible clock.</summary>
    internal static LicenseState Licensed(DateTimeOffset? expires, DateTimeOffset? sunset) => new(
        LicenseStatus.Licensed,
        sunset is { } s ? $"Licensed. This version licenses nothing after {s:yyyy-MM-dd}."
            : expires is { } e ? $"Licensed until {e:yyyy-MM-dd}."
            : "Licensed.",
        guardsTheClock: true, expires, sunset);

    /// <summary>Any verdict short of licensed. Expiry and sunset are judged after the clock, so they guard it.</summary>
    internal static LicenseState Refused(LicenseStatus status, DateTimeOffset? expires = null, DateTimeOffset? sunset = null) => new(
        status,
        status switch
        {
            LicenseStatus.Missing => "Not activated: saving positives needs a licence.",
            LicenseStatus.Malformed => "The licence file could not be read.",
            LicenseStatus.UntrustedKey => "The licence was issued by a server this build does not know.",
            LicenseStatus.InvalidSignature => "The licence file has been altered or damaged.",
            LicenseStatus.WrongProductLine => "The licence is for another Brasatro product.",
            LicenseStatus.Expired => $"The licence expired on {expires:yyyy-MM-dd}.",
            LicenseStatus.SunsetPassed => $"This version stopped licensing on {sunset:yyyy-MM-dd}. Install a newer version to keep saving.",
            LicenseStatus.ClockRolledBack => "This computer's clock is set earlier than a time it has already shown. Correct the date and time.",
            _ => throw new ArgumentOutOfRangeException(nameof(status)),
        },
        guardsTheClock: status is LicenseStatus.Expired or LicenseStatus.SunsetPassed,
        expires, sunset);
}
