using System.Security.Cryptography;

namespace Brasatro.Core.Licensing;

/// <summary>
/// The file this machine is holding, judged now.
///
/// <para>
/// <b>The clock is what is being judged here, so it is never read twice.</b> One <c>now</c> is taken and
/// passed to both ends — the high-water mark is read with it and advanced to it — because reading the
/// clock twice and letting the two disagree is the same door <see cref="LicenseStore.AdvanceHighWaterMark"/>
/// closes from inside the store: a clock set backwards between the two reads.
/// </para>
/// </summary>
public sealed class LocalLicense(
    LicenseStore store,
    Func<DateTimeOffset> now,
    IReadOnlyDictionary<string, string> trustedKeys,
    string productLine,
    DateTimeOffset? sunset = null)
{
    /// <summary>
    /// This machine's, with the process's own paths, this build's key ring and age, and the real clock.
    /// The parameters exist for tests, which need someone else's store, clock and keys without touching
    /// anyone's real ones.
    /// </summary>
    public static LocalLicense OnThisMachine { get; } = new(
        LicenseStore.Default,
        () => DateTimeOffset.UtcNow,
        TrustedSigningKeys.Default,
        BuildInfo.ProductLine,
        BuildInfo.Sunset);

    /// <summary>What this machine is licensed to do, right now. Advances the mark when the clock has.</summary>
    public LicenseState Current()
    {
        // The one reading of the clock that both judges the file and, if the verdict allows it,
        // becomes the new mark. A second read could land on another time.
        var moment = now();
        var state = LicenseVerifier.Verify(
            store.ReadLicenseFile(),
            new LicenseCheckRequest(trustedKeys, productLine, moment, store.ReadHighWaterMark(), sunset));

        // Only once the clock is credible. Writing down a rollback's time would move the mark back as
        // well, and the clock would have won for good — keeping the mark where it was is what lets a
        // later reading of the real time catch it.
        if (state.GuardsTheClock)
        {
            // The mark moves to the moment that was just judged, never to a later read of the
            // clock.
            store.AdvanceHighWaterMark(moment);
        }

        return state;
    }

    /// <summary>
    /// Verifies a file a person handed over and stores it only when it is one — so a pasted mistake
    /// neither becomes the license file nor, through the clock guard, advances the mark.
    /// </summary>
    public LicenseState Adopt(string fileContents)
    {
        // Judged against the mark already on disk, before anything is written, so a bad paste is
        // caught here.
        var candidate = LicenseVerifier.Verify(
            fileContents,
            new LicenseCheckRequest(trustedKeys, productLine, now(), store.ReadHighWaterMark()));

        // Anything short of Licensed is handed back as it stands. The stored file is untouched, and
        // since Current is never reached, the mark does not move either.
        if (candidate.Status != LicenseStatus.Licensed)
        {
            return candidate;
        }

        // Written before Current so that Current reads the new file back through the store. The
        // returned state and any advance of the mark then come from what is actually stored.
        store.WriteLicenseFile(fileContents);
        return Current();
    }

    /// <summary>Removes the license file and settles what is licensed now — the trial, if one was used.</summary>
    public LicenseState Relinquish()
    {
        // Removed first, so the Current that follows sees no file and settles on whatever remains
        // without one.
        store.RemoveLicenseFile();
        return Current();
    }
}
