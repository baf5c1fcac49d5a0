using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// A fixture's decode result reduced to what a check compares: the mean
/// density of every <see cref="Block"/> px block, interleaved R,G,B,
/// laid out the way the decode put them. Density is <c>-Log10(value)</c>, with
/// the value floored at <c>0.0001</c> first.
/// </summary>
public sealed record BlockDensities(
    int Block,
    int Width,
    int Height,
    IReadOnlyList<double[]> Densities)
{
    private const string Resource = "Brasatro.Imaging.CoreImageDrift.json";

    /// <summary>
    /// Lazy's default mode parses once even under concurrent access, and it caches a thrown
    /// exception too, so a missing resource fails the same way on every access.
    /// </summary>
    private static readonly Lazy<BlockDensities> ShippedExpectation = new(() =>
    {
        var assembly = typeof(BlockDensities).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException(
                $"{Resource} isn't embedded in {assembly}");
        using StreamReader reader = new(stream);
        return Parse(reader.ReadToEnd());
    });

    /// <summary>The shipped fixture's expected result.</summary>
    public static BlockDensities Shipped => ShippedExpectation.Value;

    /// <summary>
    /// A missing property or a non-numeric value throws. Nothing here checks that the densities
    /// count agrees with width, height and block.
    /// </summary>
    public static BlockDensities Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // Each block is copied into its own double[] because JsonElements become unusable once the
        // document is disposed.
        return new BlockDensities(
            root.GetProperty("block").GetInt32(),
            root.GetProperty("width").GetInt32(),
            root.GetProperty("height").GetInt32(),
            [.. root.GetProperty("densities").EnumerateArray()
                .Select(block => block.EnumerateArray()
                    .Select(v => v.GetDouble()).ToArray())]);
    }

    /// <summary>
    /// Densities are rounded to 5 decimals, far finer than the 0.01 drift tolerance.
    /// </summary>
    public JsonObject ToJson(string osBuild) => new()
    {
        ["fixture"] = CoreImageDriftCheck.FixtureProvenance,
        ["macos-build"] = osBuild,
        ["block"] = Block,
        ["width"] = Width,
        ["height"] = Height,
        ["densities"] = new JsonArray([..Densities.Select(block =>
            (JsonNode)new JsonArray([..block.Select(d =>
                (JsonNode)JsonValue.Create(Math.Round(d, 5))!)]))]),
    };
}
