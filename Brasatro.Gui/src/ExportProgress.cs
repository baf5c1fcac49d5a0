namespace Brasatro.Gui;

/// <summary>Progress of a batch save (<see cref="ExportService" />).</summary>
public sealed record ExportProgress(int Completed, int Total, string FileName);
