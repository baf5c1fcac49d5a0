namespace Brasatro.Gui;

/// <summary>Outcome of a batch save: the files written and the frames that failed.</summary>
public sealed record ExportResult(IReadOnlyList<string> Saved, IReadOnlyList<string> Failures, bool Cancelled);
