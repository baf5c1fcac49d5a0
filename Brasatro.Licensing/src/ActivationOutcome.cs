using Brasatro.Core.Licensing;

namespace Brasatro.Licensing;

/// <summary>What one activation request decided.</summary>
public abstract record ActivationOutcome
{
    /// <summary>
    /// The private constructor means only the nested records can derive from ActivationOutcome, so a
    /// switch over these four covers every case.
    /// </summary>
    private ActivationOutcome() { }

    /// <summary>The service issued a licence and it verified here; <paramref name="State"/> is what it licenses.</summary>
    public sealed record Activated(LicenseState State) : ActivationOutcome;

    /// <summary>The service, or the local check of what it sent, declined: <paramref name="Reason"/> is the machine-readable why.</summary>
    public sealed record Refused(string Reason, string Message) : ActivationOutcome;

    /// <summary>Every seat of the key is taken; <paramref name="Table"/> names the machines holding them.</summary>
    public sealed record SeatsFull(SeatTable Table, string Message) : ActivationOutcome;

    /// <summary>No answer that decided anything; trying again may help, and nothing was used up.</summary>
    public sealed record Unreachable(string Message) : ActivationOutcome;
}

/// <summary>What one deactivation request decided.</summary>
public abstract record DeactivationOutcome
{
    /// <summary>Only the nested records derive from DeactivationOutcome.</summary>
    private DeactivationOutcome() { }

    /// <summary>
    /// The service answered. <paramref name="Freed"/> says whether this machine's seat was released (and
    /// the local licence with it); <paramref name="State"/> is what this machine holds afterwards.
    /// </summary>
    public sealed record Deactivated(bool Freed, SeatTable? Seats, LicenseState State) : DeactivationOutcome
    {
        /// <summary>What to tell the person; the dialog shows it when nothing was freed.</summary>
        public string Message => Freed
            ? "This machine's seat is free; the key can be activated on another machine."
            : "This machine held no seat for that key, so nothing was freed. The licence here is unchanged.";
    }

    /// <summary>The service declined; <paramref name="Reason"/> is the machine-readable why.</summary>
    public sealed record Refused(string Reason, string Message) : DeactivationOutcome;

    /// <summary>No answer that decided anything; trying again may help.</summary>
    public sealed record Unreachable(string Message) : DeactivationOutcome;
}
