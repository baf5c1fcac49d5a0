using System.Security.Cryptography;

namespace Brasatro.Core.Licensing;

/// <summary>
/// The public keys a verifier accepts, compiled in.
///
/// <para>
/// Compiled in rather than read from disk or anywhere a user could write — a key stored where tampering
/// is possible is a key that can be swapped for one the tamperer holds. The distribution procedure is in
/// <c>docs/license-signing.md</c>.
/// </para>
///
/// <para>
/// <b>They are SubjectPublicKeyInfo, base64-encoded</b> — 91 bytes for a P-256 key, and what
/// <c>ECDsa.ImportSubjectPublicKeyInfo</c> reads back. The curve is pinned in the encoding rather than in
/// a byte-count convention.
/// </para>
/// </summary>
public static class TrustedSigningKeys
{
    /// <summary>Key id of the first bundled signing key.</summary>
    public const string Key1 = "1";

    /// <summary>Key id of the second bundled signing key.</summary>
    public const string Key2 = "2";

    /// <summary>
    /// Each value stays base64 SubjectPublicKeyInfo. An empty string here drops that id from
    /// Default entirely, so the dictionary only ever holds ids with a key. A key moved to a
    /// different id no longer matches anything that names the old one.
    /// </summary>
    private const string Key1PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKnECCTs7DVRJs4umh1GRQcqXl/BXYCnht1UrqHZhfofpqel0Jc9h76AIlDN96kCHyfaJzK04M1/RABdW+g8GWg==";
    private const string Key2PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqyu1KskCJNb4yRgJNs1eEkbWe0a6CaQ0VpC79Si2DAzz5VfpgntMGuPoSx1wNOWXmizYuQ/4PXV9vErp8i+8Jg==";

    /// <summary>
    /// The bundled keys by id, skipping any left empty — so a placeholder resolves to no key at all
    /// rather than to one that could never verify.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Default { get; } = new Dictionary<string, string>
        {
            [Key1] = Key1PublicKey,
            [Key2] = Key2PublicKey,
        }
        .Where(pair => pair.Value.Length > 0)
        .ToDictionary(pair => pair.Key, pair => pair.Value);
}
