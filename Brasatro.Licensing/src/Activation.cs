using System.Net.Http.Json;
using System.Text.Json;
using Brasatro.Core.Licensing;

namespace Brasatro.Licensing;

/// <summary>
/// One row of one licence's seat table — one machine this key is running on.
/// </summary>
public sealed record Seat(string ActivationId, string MachineId, DateTimeOffset ActivatedAt);

/// <summary>The activations one licence currently stands against its seat limit.</summary>
public sealed record SeatTable(string? LicenseId, int SeatLimit, int SeatsUsed, IReadOnlyList<Seat> Seats)
{
    /// <summary>No answer held — nothing asked, nothing written down.</summary>
    public static SeatTable None { get; } = new(null, 0, 0, []);
}

/// <summary>
/// Turns a licence key into an installation and keeps it one — asking the
/// activation service to stand the key against a seat on this machine, and
/// holding the licence that answers.
/// </summary>
/// <remarks>
/// One record per question, sorted into what it decided: a licence held
/// (<see cref="ActivationOutcome.Activated"/>), the service declining
/// (<see cref="ActivationOutcome.Refused"/>), every seat taken
/// (<see cref="ActivationOutcome.SeatsFull"/>) or no answer
/// (<see cref="ActivationOutcome.Unreachable"/>).
/// </remarks>
public sealed class Activation
{
    /// <summary>The service this install asks; the empty string means unrouted.</summary>
    public const string DefaultServiceUrl = "";

    /// <summary>Development override for <see cref="ServiceUrl"/>.</summary>
    public const string ServiceOverrideVariable = "BRASATRO_ACTIVATION_SERVICE";

    /// <summary>
    /// The notice for an unrouted build (base is empty).
    /// </summary>
    public const string NotRoutedNotice =
        "This build has no activation service to reach. Reply to your purchase "
        + "receipt and we will send you a licence file.";

    private readonly HttpClient _http;
    private readonly string _serviceUrl;
    private readonly LocalLicense _local;
    /// <summary>
    /// The machine id is computed once, on first use.
    /// </summary>
    private readonly Lazy<string> _machineId;

    // The transport-failure wordings: no reply at all, and a reply that is
    // not the activation service's JSON object.
    private const string Offline = "We could not reach the activation service. Check your connection and try again -- nothing has been used up.";
    private const string Interrupted = "Something answered instead of the activation service. Try again in a few minutes -- nothing has been used up.";

    /// <summary>The one place <see cref="ServiceUrl"/> is decided: a non-blank override wins; otherwise no endpoint is routed yet.</summary>
    internal static string ServiceFrom(string? overrideUrl)
        => string.IsNullOrWhiteSpace(overrideUrl) ? DefaultServiceUrl : overrideUrl.Trim();

    /// <summary>A destination, a way to ask it, a machine to ask as, and a licence to hold the answer.</summary>
    public Activation(HttpClient http, string serviceUrl, Func<string> machineId, LocalLicense local)
    {
        _http = http;
        // Trailing slashes are dropped so the endpoint joins with a single slash. A URL of just
        // "/" becomes empty and counts as unconfigured.
        _serviceUrl = serviceUrl.TrimEnd('/');
        _local = local;
        _machineId = new(machineId);
    }

    /// <summary>The shared client, this install's activation service, this machine, this disk.</summary>
    public static Activation ForThisInstall()
        => new(Shared, ServiceUrl, () => Brasatro.Core.Licensing.MachineId.ForThisMachine, LocalLicense.OnThisMachine);

    /// <summary>The identifier this installation presents as — what every outcome below is keyed to.</summary>
    public string MachineId => _machineId.Value;

    /// <summary>True once an activation service is routed (<see cref="ServiceUrl"/> names one).</summary>
    public bool IsConfigured => _serviceUrl.Length > 0;

    /// <summary>
    /// Asks the service to stand licenseKey against a seat for this machine and adopts the licence
    /// it returns. Only the caller's cancellation is thrown; every other failure becomes an
    /// outcome.
    /// </summary>
    public async Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken cancellation = default)
    {
        // This is checked before any request. A blank key or an unrouted service gives a
        // non-retryable refusal with no table, so the outcome is Refused and nothing is sent.
        if (Unaskable(licenseKey) is { } nothingToSay) return AsActivation(nothingToSay);

        var answer = await AskAsync("activate", licenseKey, cancellation);
        // This check must come before the status check, because a transport failure carries no
        // Response and no readable Body. Its refusal is retryable, so it maps to Unreachable.
        if (answer.Refusal is { } refusal) return AsActivation(refusal);

        if (!answer.Response.IsSuccessStatusCode) return AsActivation(RefusalIn(answer));

        // The service's licence is adopted locally; one that does not verify
        // is reported as refused rather than held.
        if (!answer.Body.TryGetProperty("license", out var license))
            return new ActivationOutcome.Unreachable(Interrupted);

        // Adopt receives the licence element's raw JSON text. The verdict comes from the local
        // check, not from the HTTP status.
        var state = _local.Adopt(license.GetRawText());
        return state.Status != LicenseStatus.Licensed
            ? new ActivationOutcome.Refused("license_not_accepted", state.Description)
            : new ActivationOutcome.Activated(state);
    }

    /// <summary>
    /// Releases this installation's seat, so the same key can be activated
    /// on another machine.
    /// </summary>
    public async Task<DeactivationOutcome> DeactivateAsync(string licenseKey, CancellationToken cancellation = default)
    {
        if (Unaskable(licenseKey) is { } nothingToSay) return AsDeactivation(nothingToSay);

        var answer = await AskAsync("deactivate", licenseKey, cancellation);
        if (answer.Refusal is { } refusal) return AsDeactivation(refusal);

        if (!answer.Response.IsSuccessStatusCode) return AsDeactivation(RefusalIn(answer));

        // `freed` says whether a seat held by this installation was actually
        // released; only then is the local licence relinquished. The seat
        // table comes back in `machines`.
        bool freed = answer.Body.TryGetProperty("freed", out var didFree)
                     && didFree.ValueKind == JsonValueKind.True;
        // Only a JSON true counts as freed. A missing, false or non-boolean field keeps the local
        // licence and returns it unchanged.
        return new DeactivationOutcome.Deactivated(freed, SeatsIn(answer.Body), freed ? _local.Relinquish() : _local.Current());
    }

    /// <summary>The refusal given before asking: no key entered, or no service routed.</summary>
    private Refusal? Unaskable(string licenseKey) => String.IsNullOrWhiteSpace(licenseKey)
        ? new(false, "no_key", "Enter the licence key from your purchase receipt.")
        : IsConfigured ? null : new(false, "no_service", NotRoutedNotice);

    /// <summary>
    /// The seat table is tested before Retryable, so a no_seat_free refusal becomes SeatsFull even
    /// though it is not retryable.
    /// </summary>
    private static ActivationOutcome AsActivation(Refusal refusal) => refusal.Table is { } seats
        ? new ActivationOutcome.SeatsFull(seats, refusal.Message)
        : refusal.Retryable ? new ActivationOutcome.Unreachable(refusal.Message) : new ActivationOutcome.Refused(refusal.Reason, refusal.Message);

    /// <summary>
    /// Deactivation has no seats-full outcome, so a seat table carried by a refusal is dropped
    /// here.
    /// </summary>
    private static DeactivationOutcome AsDeactivation(Refusal refusal)
        => refusal.Retryable ? new DeactivationOutcome.Unreachable(refusal.Message) : new DeactivationOutcome.Refused(refusal.Reason, refusal.Message);

    /// <summary>One POST, reduced to a JSON body — or to the one refusal that can be read back without one.</summary>
    private async Task<Answer> AskAsync(string endpoint, string licenseKey, CancellationToken cancellation)
    {
        HttpResponseMessage response;
        // The filtered rethrow must stay first among these catches, because the broad catch below
        // also matches OperationCanceledException.
        try
        {
            // The key is trimmed before sending. The machine id is first computed here, so a
            // request that Unaskable turns away never computes it.
            response = await _http.PostAsJsonAsync(
                $"{_serviceUrl}/{endpoint}",
                new { license_key = licenseKey.Trim(), machine_id = MachineId },
                cancellation);
        }
        // Only the caller's own cancellation is passed on; anything else,
        // a timeout included, reads as offline.
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                        or NotSupportedException or UriFormatException
                                        or InvalidOperationException)
        { return Answer.NotGiven(Offline); }

        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(cancellation);
            // JSON that is not an object, such as an array, a string or null, counts as a foreign
            // reply whatever the status. An empty or non-JSON body throws JsonException and ends
            // up the same way.
            return body.ValueKind == JsonValueKind.Object ? new(response, body, null) : Answer.NotGiven(Interrupted);
        }
        // Only the caller's own cancellation is passed on; anything else
        // reads as an interrupted reply.
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            { throw; }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or
                                        HttpRequestException or OperationCanceledException)
        { return Answer.NotGiven(Interrupted); }
    }

    private static Refusal RefusalIn(Answer answer)
    {
        // A status that is not 2xx, with or without a body naming a reason.
        string? reason = answer.Body.TryGetProperty("reason", out var r) ? r.GetString() : null;
        // The error text is used only when reason names something non-empty.
        string message = answer.Body.TryGetProperty("error", out var e) ? e.GetString() ?? Interrupted : Interrupted;

        // Without a reason, only the status decides. A 503 maps to Unreachable and a 404 to
        // Refused("refused"), and in both cases any error text is replaced by the Interrupted
        // wording.
        return reason switch
        {
            "no_seat_free" => new(false, reason, message, SeatsIn(answer.Body)),
            "merchant_unavailable" => new(true, reason, message),
            null or { Length: 0 } => new((int)answer.Response!.StatusCode >= 500, "refused", Interrupted),
            _ => new(false, reason, message),
        };
    }

    /// <summary>The seat table a reply carries — taken from the body's <c>machines</c> array.</summary>
    private static SeatTable? SeatsIn(JsonElement body)
    {
        // A missing or non-array machines field yields an empty seat list, not null.
        var seats = body.TryGetProperty("machines", out var machines) && machines.ValueKind == JsonValueKind.Array
                  ? machines.EnumerateArray().Select(SeatIn).ToArray() : Array.Empty<Seat>();

        string licenseId = Text(body, "license_id");

        // An empty license_id becomes null. Missing counts fall back: with two machines and no
        // seats_used, SeatsUsed is 2, and with no seat_limit, SeatLimit is 0.
        return new(licenseId.Length > 0 ? licenseId : null,
                   Number(body, "seat_limit") ?? 0,
                   Number(body, "seats_used") ?? seats.Length,
                   seats);
    }

    private static Seat SeatIn(JsonElement seat) => new(
        Text(seat, "activation_id"),
        Text(seat, "machine_id"),
        Moment(seat, "activated_at"));

    /// <summary>
    /// A number that does not fit Int32, such as 2.5 or 3000000000, counts as absent, so the
    /// caller's fallback applies.
    /// </summary>
    private static int? Number(JsonElement body, string name) => body.TryGetProperty(name, out var element)
                                                               && element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int value)
                                         ? value : default(int?);

    private static string Text(JsonElement json, string name) => json.TryGetProperty(name, out var element)
                                                              && element.ValueKind == JsonValueKind.String ? element.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// A missing or unparsable time yields default(DateTimeOffset), which is
    /// DateTimeOffset.MinValue.
    /// </summary>
    private static DateTimeOffset Moment(JsonElement seat, string name) => seat.TryGetProperty(name, out var element)
                                                                        && element.ValueKind == JsonValueKind.String && element.TryGetDateTimeOffset(out var value)
                                         ? value : default;

    /// <summary>The activation service this install asks: the override variable when set, otherwise <see cref="DefaultServiceUrl"/>.</summary>
    public static string ServiceUrl { get; } = ServiceFrom(Environment.GetEnvironmentVariable(ServiceOverrideVariable));

    /// <summary>
    /// Exceeding this cancels the request without the caller's token being cancelled, so AskAsync
    /// reports it as Offline.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>One HttpClient, reused — handlers and their sockets are the thing worth not recreating.</summary>
    private static readonly HttpClient Shared = new() { Timeout = Patience };

    /// <summary>What an exchange did not decide — a value, also the shape of the failure that can be told apart (<see cref="Retryable"/>).</summary>
    /// <remarks>Shared by both directions (activation and deactivation); each maps it to its own outcome record.</remarks>
    private readonly record struct Refusal(bool Retryable, string Reason, string Message, SeatTable? Table = null);

    /// <summary>The reply read back — or the one refusal that can be read back without one (<see cref="NotGiven"/>).</summary>
    private readonly record struct Answer(HttpResponseMessage? Response, JsonElement Body, Refusal? Refusal)
    {
        /// <summary>
        /// Body stays the default JsonElement here, whose kind is Undefined, and TryGetProperty
        /// throws on that. Callers must check Refusal before reading Body or Response.
        /// </summary>
        public static Answer NotGiven(string message) => new(null, default, new Refusal(true, "unreachable", message));
    }
}
