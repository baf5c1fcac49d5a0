namespace Brasatro.Imaging.Loading;

using System.Text.Json;
using Brasatro.Imaging;

/// <summary>The values Camera Transform assigns a camera.</summary>
/// <param name="CoreImageModel">The CIRAWFilter model name of this row's camera.</param>
public sealed record CameraTransformEntry(string CoreImageModel, CameraTransform Transform);

/// <summary>
/// Camera Transform's camera database: the model name of each camera and the
/// matrices assigned to it, keyed by make and model.
/// </summary>
public sealed record CameraTransformTable(
    string Version,
    IReadOnlyDictionary<RawCamera, CameraTransformEntry> Cameras
) {
    /// <summary>
    /// Must equal the embedded resource's manifest name exactly. A mismatch makes the stream null,
    /// and loading throws.
    /// </summary>
    const string Resource = "Brasatro.Imaging.CameraTransforms.json";

    /// <summary>The table we ship.</summary>
    public static CameraTransformTable Shipped => ShippedTable.Value;

    /// <summary>
    /// The table is read and parsed once, on the first use of Shipped. Lazy keeps a thrown
    /// exception, so a missing or malformed resource fails every later access too.
    /// </summary>
    static readonly Lazy<CameraTransformTable> ShippedTable = new(() =>
    {
        using var stream = typeof(CameraTransformTable).Assembly
            .GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException($"{Resource} isn't embedded in {typeof(CameraTransformTable).Assembly}");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    });

    /// <summary>
    /// Parse a CameraTransforms.json. A camera that appears twice is a
    /// <see cref="FormatException"/>.
    /// </summary>
    public static CameraTransformTable Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var cameras = new Dictionary<RawCamera, CameraTransformEntry>();

        foreach (var row in root.GetProperty("cameras").EnumerateArray())
        {
            var camera = new RawCamera(
                row.GetProperty("make").GetString()!,
                row.GetProperty("model").GetString()!);
            // The nested matrix rows are flattened in row order, so [[1,2],[3,4]] becomes 1,2,3,4.
            // Nothing here checks their lengths.
            var transform = new CameraTransform(
                row.GetProperty("matrix").EnumerateArray()
                    .SelectMany(r => r.EnumerateArray())
                    .Select(v => v.GetSingle()).ToArray(),
                row.GetProperty("offset").EnumerateArray()
                    .Select(v => v.GetSingle()).ToArray());

            // A row whose make and model give an equal RawCamera key is rejected rather than
            // overwriting the first.
            if (!cameras.TryAdd(camera, new CameraTransformEntry(
                row.GetProperty("core-image").GetString()!, transform)))
            {
                throw new FormatException($"the Camera Transform table has two rows for {camera}");
            }
        }

        // The version must be a JSON integer. It is kept as invariant-culture text, so 12 is
        // always "12".
        return new CameraTransformTable(root.GetProperty("version").GetInt32().ToString(
            System.Globalization.CultureInfo.InvariantCulture), cameras);
    }
}
