namespace Brasatro.Imaging;

/// <summary>
/// A finished roll contact-sheet pass: the pages written and the frames that could not be loaded
/// (see <see cref="RollFailure"/> for what is thrown instead).
/// </summary>
public sealed record RollContactSheetResult(IReadOnlyList<string> Pages, IReadOnlyList<string> Skipped);
