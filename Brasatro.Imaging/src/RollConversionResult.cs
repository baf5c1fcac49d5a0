namespace Brasatro.Imaging;

/// <summary>
/// A finished roll conversion: the positives written and the frames that could not be loaded
/// (see <see cref="RollFailure"/> for what is thrown instead).
/// </summary>
public sealed record RollConversionResult(IReadOnlyList<string> Saved, IReadOnlyList<string> Skipped);
