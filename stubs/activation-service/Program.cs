// Stand-in for Brasatro Film's activation service: the licence server that stands a licence key against
// a seat on a machine and issues the signed licence file. That server cannot be had, so this answers the
// same two endpoints (POST /activate and POST /deactivate, JSON in and out, as
// Brasatro.Licensing/src/Activation.cs reads them) on 127.0.0.1 - and, having no keys, no seats and
// no signing key, it refuses every request. It issues no licence.
//
// Start: dotnet run --project stubs/activation-service [-- <port>]   (port 5080 when none is given)
// Then:  BRASATRO_ACTIVATION_SERVICE=http://127.0.0.1:5080
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"activation-service stand-in on http://127.0.0.1:{port} (refuses every key)");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var response = context.Response;
    var path = request.Url?.AbsolutePath.TrimEnd('/');
    if (request.HttpMethod != "POST" || path is not ("/activate" or "/deactivate"))
    {
        response.StatusCode = 404;
        response.Close();
        continue;
    }

    // The request is read for its key only: a blank one gets the service's own no_key refusal.
    string? key = null;
    try
    {
        using var body = JsonDocument.Parse(request.InputStream);
        key = body.RootElement.TryGetProperty("license_key", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
    }
    catch (JsonException)
    {
    }

    var refusal = string.IsNullOrWhiteSpace(key)
        ? new { reason = "no_key", error = "Enter the licence key from your purchase receipt." }
        : new { reason = "unknown_key", error = "This activation service knows no licence key; it is a stand-in and issues no licence." };
    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(refusal));
    response.StatusCode = string.IsNullOrWhiteSpace(key) ? 400 : 403;
    response.ContentType = "application/json";
    response.OutputStream.Write(bytes);
    response.Close();
    Console.WriteLine($"{path}: refused ({refusal.reason})");
}
