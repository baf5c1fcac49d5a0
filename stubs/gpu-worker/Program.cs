// Stand-in for the GPU worker: the renderer program Brasatro Film ships next to the app and starts as a child process
// (GpuWorkerClient). The real worker grades frames on the GPU; it is not rebuilt here. This one answers the
// hand-shake honestly for a machine without one - its own version and "no GPU" - so the app's start-up path runs and
// rendering stays on the CPU. It reads one JSON request a line on standard input and answers one a line on standard
// output, and ends at the end of its input.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

var version = (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
    ?? "0").Split('+')[0];

while (Console.ReadLine() is { } line)
{
    string? op;
    try { op = JsonNode.Parse(line)?["op"]?.GetValue<string>(); }
    catch (Exception e) when (e is JsonException or InvalidOperationException) { op = null; }

    JsonObject answer = op switch
    {
        "version" => new() { ["version"] = version },
        "gpu" => new() { ["gpu"] = false, ["save16"] = false },
        "preview" or "save" => new() { ["error"] = "this worker has no GPU to render on" },
        _ => new() { ["error"] = $"unknown request: {line}" },
    };
    Console.WriteLine(answer.ToJsonString());
}
