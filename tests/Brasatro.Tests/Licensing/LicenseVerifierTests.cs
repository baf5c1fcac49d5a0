/*
 * Feeds LicenseVerifier.Verify one licence file and check request per case and checks the
 * resulting status. It also checks the rules that hang off the status: only Licensed gives write
 * permission, three statuses guard the clock, and the day count truncates. Licences are signed
 * with TestLicenses, then altered through the file, the signing key, the key id or the request's
 * mark and sunset.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Brasatro.Core.Licensing;

namespace Brasatro.Tests.Licensing;

public class LicenseVerifierTests
{
    private static readonly DateTimeOffset Now = TestLicenses.Now;

    [Theory]
    [InlineData("signed", LicenseStatus.Licensed)]
    [InlineData("no file", LicenseStatus.Missing)]
    [InlineData("garbage", LicenseStatus.Malformed)]
    [InlineData("changed payload", LicenseStatus.InvalidSignature)]
    [InlineData("another key, trusted id", LicenseStatus.InvalidSignature)]
    [InlineData("another key, unknown id", LicenseStatus.UntrustedKey)]
    [InlineData("compiled-in keys", LicenseStatus.InvalidSignature)]
    [InlineData("another product line", LicenseStatus.WrongProductLine)]
    [InlineData("expiry passed", LicenseStatus.Expired)]
    [InlineData("clock before the mark", LicenseStatus.ClockRolledBack)]
    [InlineData("sunset passed", LicenseStatus.SunsetPassed)]
    public void Verify_gives_each_case_its_status_and_only_licensed_a_permit(string @case, LicenseStatus expected)
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = TestLicenses.Request();
        // The fallback arm covers "signed", "clock before the mark" and "sunset passed": a valid
        // licence expiring 10.5 days after Now.
        var file = @case switch
        {
            "no file" => null,
            "garbage" => "{\"key_id\": \"test\", \"payload\": \"not base64!\"",
            "changed payload" => WithPayloadOf(TestLicenses.Sign(), TestLicenses.Sign(expires: Now.AddYears(50))),
            "another key, trusted id" => TestLicenses.Sign(key: other),
            "another key, unknown id" => TestLicenses.Sign(key: other, keyId: "other"),
            "compiled-in keys" => TestLicenses.Sign(keyId: TrustedSigningKeys.Key1),
            "another product line" => TestLicenses.Sign(productLine: "brasatro-other"),
            "expiry passed" => TestLicenses.Sign(expires: Now.AddSeconds(-1)),
            _ => TestLicenses.Sign(expires: Now.AddDays(10.5)),
        };
        request = @case switch
        {
            "compiled-in keys" => request with { TrustedKeys = TrustedSigningKeys.Default },
            "clock before the mark" => request with { HighWaterMark = Now.AddMinutes(1) },
            "sunset passed" => request with { Sunset = Now },
            _ => request,
        };

        var state = LicenseVerifier.Verify(file, request);

        Assert.Equal(expected, state.Status);
        Assert.Equal(expected == LicenseStatus.Licensed, state.CanWrite);
        // Licensed, Expired and SunsetPassed guard the clock; the other statuses do not.
        Assert.Equal(expected is LicenseStatus.Licensed or LicenseStatus.Expired or LicenseStatus.SunsetPassed, state.GuardsTheClock);
        if (expected == LicenseStatus.Licensed)
        {
            // An expiry 10.5 days ahead counts as 10 days remaining.
            Assert.Equal(10, state.DaysRemaining(Now));
        }
    }

    [Fact]
    public void Verify_a_licence_without_expiry_has_no_day_count_and_a_sunset_before_its_date_licenses()
    {
        // The licence has no expiry and the sunset is one day after now.
        var state = LicenseVerifier.Verify(TestLicenses.Sign(), TestLicenses.Request(sunset: Now.AddDays(1)));

        Assert.Equal(LicenseStatus.Licensed, state.Status);
        Assert.Null(state.DaysRemaining(Now));
        Assert.Equal(Now.AddDays(1), state.Sunset);
    }

    /// <summary>The first licence with the second's payload: a signature over other bytes.</summary>
    private static string WithPayloadOf(string licence, string donor)
    {
        // Every envelope field is a string, so a string dictionary round-trips the licence.
        var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(licence)!;
        fields["payload"] = JsonSerializer.Deserialize<Dictionary<string, string>>(donor)!["payload"];
        return JsonSerializer.Serialize(fields);
    }
}
