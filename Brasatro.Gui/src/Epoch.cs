namespace Brasatro.Gui;

/// <summary>Which of the window's two counters an <see cref="Epoch"/> was taken from.</summary>
public enum EpochScope
{
    /// <summary>What is drawn: previews and turns of the frame on screen.</summary>
    Picture,

    /// <summary>What the dock holds: opens and steps to another frame.</summary>
    Dock,
}

/// <summary>
/// A moment of the window's work, as the counter of its scope stood when the work began; see
/// <see cref="DockState.IsCurrent"/>.
/// </summary>
public readonly record struct Epoch(EpochScope Scope, int Value);
