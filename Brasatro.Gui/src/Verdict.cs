namespace Brasatro.Gui;

/// <summary>What the operator decided of a frame: kept for export, thrown out, or not yet judged.</summary>
public enum Verdict
{
    None,
    Picked,
    Rejected,
}
