/*
 * Drives Activation against an in-process HTTP handler that returns a canned reply for every
 * request and counts each request in _asked. The licence store lives in a per-test scratch folder
 * that is removed on Dispose. The local licence trusts only the test signing key at a fixed clock,
 * so verification depends only on what the reply carries. The tests cover several paths: a licence
 * that is adopted then relinquished, one signed by an untrusted key, a full seat table, refusals
 * against network failures, and refusals made before any request is sent.
 */
using System.Net;
using System.Text;
using System.Security.Cryptography;
using Brasatro.Core.Licensing;
using Brasatro.Licensing;
using Brasatro.Tests.Imaging;

namespace Brasatro.Tests.Licensing;

public sealed class ActivationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and a zero
    /// request count.
    /// </summary>
    private readonly ScratchFolder _folder = new();
    private int _asked;

    public void Dispose() => _folder.Dispose();

    /// <summary>An activation over a store in the temp folder, whose service answers with <paramref name="reply"/>.</summary>
    private (Activation Activation, LicenseStore Store) With(Func<HttpResponseMessage> reply, string serviceUrl = "http://127.0.0.1:5080/")
    {
        var store = new LicenseStore(_folder.Path);
        // The count is raised before the reply runs, so a reply that throws is still counted as a
        // request.
        var http = new HttpClient(new Answering(() => { _asked++; return reply(); }));
        // The machine id is fixed and the local licence checks against the test key ring at
        // TestLicenses.Now.
        return (new Activation(http, serviceUrl, () => "this-machine", TestLicenses.Local(store, () => TestLicenses.Now)), store);
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    [Fact]
    public async Task Activate_adopts_a_verified_licence_and_deactivate_relinquishes_it()
    {
        // Sign returns JSON, so the licence is embedded as a nested object; the same reply serves
        // the later deactivation, whose "freed" flag it supplies.
        var (activation, store) = With(() => Json(HttpStatusCode.OK, $"{{\"license\": {TestLicenses.Sign()}, \"freed\": true}}"));

        // The key is padded with spaces and still activates.
        var outcome = Assert.IsType<ActivationOutcome.Activated>(await activation.ActivateAsync(" KEY-1 "));
        Assert.True(outcome.State.CanWrite);
        Assert.NotNull(store.ReadLicenseFile());

        // Deactivation empties the store, so the state falls back to Missing.
        var freed = Assert.IsType<DeactivationOutcome.Deactivated>(await activation.DeactivateAsync("KEY-1"));
        Assert.True(freed.Freed);
        Assert.Equal(LicenseStatus.Missing, freed.State.Status);
        Assert.Null(store.ReadLicenseFile());
    }

    [Fact]
    public async Task Activate_a_licence_no_trusted_key_signed_is_refused_and_not_stored()
    {
        // A fresh key that is not in the trusted ring signs under the trusted id "test", so the
        // signature cannot verify.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (activation, store) = With(() => Json(HttpStatusCode.OK, $"{{\"license\": {TestLicenses.Sign(key: other)}}}"));

        var refused = Assert.IsType<ActivationOutcome.Refused>(await activation.ActivateAsync("KEY-1"));
        Assert.Equal("license_not_accepted", refused.Reason);
        Assert.Null(store.ReadLicenseFile());
    }

    [Fact]
    public async Task Activate_seats_full_reads_the_seat_list()
    {
        var (activation, _) = With(() => Json(HttpStatusCode.Conflict, """
            {"reason": "no_seat_free", "error": "Every seat is taken.", "license_id": "L7", "seat_limit": 2,
             "machines": [{"activation_id": "a1", "machine_id": "m1", "activated_at": "2026-05-01T00:00:00Z"},
                          {"activation_id": "a2", "machine_id": "m2", "activated_at": "2026-05-02T00:00:00Z"}]}
            """));

        // The 409 body becomes the seat table; two machines are listed, so the used count equals
        // the limit of 2.
        var full = Assert.IsType<ActivationOutcome.SeatsFull>(await activation.ActivateAsync("KEY-1"));
        Assert.Equal("Every seat is taken.", full.Message);
        Assert.Equal((2, 2, "L7"), (full.Table.SeatLimit, full.Table.SeatsUsed, full.Table.LicenseId));
        Assert.Equal(["m1", "m2"], full.Table.Seats.Select(s => s.MachineId));
        Assert.Equal(new DateTimeOffset(2026, 5, 2, 0, 0, 0, TimeSpan.Zero), full.Table.Seats[1].ActivatedAt);
    }

    [Fact]
    public async Task Activate_refused_and_unreachable_are_told_apart()
    {
        var (refusing, _) = With(() => Json(HttpStatusCode.Forbidden, """{"reason": "unknown_key", "error": "No such key."}"""));
        // A 403 carrying a reason and an error maps to a Refused record that compares equal by
        // value.
        Assert.Equal(new ActivationOutcome.Refused("unknown_key", "No such key."), await refusing.ActivateAsync("KEY-1"));

        // A thrown HttpRequestException makes both activation and deactivation Unreachable, not
        // Refused.
        var (offline, _) = With(() => throw new HttpRequestException("no route"));
        Assert.IsType<ActivationOutcome.Unreachable>(await offline.ActivateAsync("KEY-1"));
        Assert.IsType<DeactivationOutcome.Unreachable>(await offline.DeactivateAsync("KEY-1"));

        // A 200 whose body is not JSON is also treated as Unreachable rather than as a refusal.
        var (foreign, _) = With(() => Json(HttpStatusCode.OK, "<html>captive portal</html>"));
        Assert.IsType<ActivationOutcome.Unreachable>(await foreign.ActivateAsync("KEY-1"));
    }

    [Fact]
    public async Task A_blank_key_or_an_unrouted_service_is_refused_without_asking()
    {
        // Both replies throw, so any request would fail the call; the zero count at the end proves
        // none was sent.
        var (routed, _) = With(() => throw new InvalidOperationException("asked"));
        // An empty service URL leaves the activation unconfigured, and it refuses with the
        // not-routed notice.
        var (unrouted, _) = With(() => throw new InvalidOperationException("asked"), serviceUrl: "");

        Assert.Equal("no_key", Assert.IsType<ActivationOutcome.Refused>(await routed.ActivateAsync("  ")).Reason);
        Assert.False(unrouted.IsConfigured);
        Assert.Equal(new ActivationOutcome.Refused("no_service", Activation.NotRoutedNotice), await unrouted.ActivateAsync("KEY-1"));
        Assert.IsType<DeactivationOutcome.Refused>(await unrouted.DeactivateAsync("KEY-1"));
        Assert.Equal(0, _asked);
    }

    private sealed class Answering(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        /// <summary>
        /// The reply ignores the request and the token.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(reply());
    }
}
