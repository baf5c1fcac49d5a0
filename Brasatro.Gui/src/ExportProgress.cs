namespace Brasatro.Gui;

/// <summary>Progress of a batch save (<see cref="ExportRun" />).</summary>
public sealed record ExportProgress(int Completed, int Total, string FileName);
