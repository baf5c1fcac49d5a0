using System.Security.Cryptography;
using System.Text.Json;
using Brasatro.Core.Licensing;

namespace Brasatro.Tests.Licensing;

/// <summary>
/// Licences signed by a P-256 key pair made here, trusted only through the requests and local licences
/// built below - never by the compiled-in key ring.
/// </summary>
internal static class TestLicenses
{
    public const string KeyId = "test";
    public static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static IReadOnlyDictionary<string, string> TrustedKeys { get; } =
        new Dictionary<string, string> { [KeyId] = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()) };

    /// <summary>A licence file as the activation service hands it out, signed by the test key unless another is given.</summary>
    public static string Sign(string productLine = BuildInfo.ProductLine, DateTimeOffset? expires = null,
        ECDsa? key = null, string keyId = KeyId)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { product_line = productLine, expires_at = expires });
        byte[] signature;
        lock (Key)
        {
            signature = (key ?? Key).SignData(payload, HashAlgorithmName.SHA256);
        }

        return JsonSerializer.Serialize(new
        {
            key_id = keyId,
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(signature),
        });
    }

    public static LicenseCheckRequest Request(DateTimeOffset? now = null, DateTimeOffset? highWaterMark = null,
        DateTimeOffset? sunset = null) =>
        new(TrustedKeys, BuildInfo.ProductLine, now ?? Now, highWaterMark, sunset);

    /// <summary>A permit to write files, from the verifier judging a licence signed by the test key.</summary>
    public static WritePermit Permit() =>
        LicenseVerifier.Verify(Sign(), Request()).Permit
        ?? throw new InvalidOperationException("the test licence did not verify");

    /// <summary>A local licence over <paramref name="store"/>, trusting the test key, at the clock given.</summary>
    public static LocalLicense Local(LicenseStore store, Func<DateTimeOffset> now) =>
        new(store, now, TrustedKeys, BuildInfo.ProductLine);
}
