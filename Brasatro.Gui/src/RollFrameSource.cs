namespace Brasatro.Gui;

/// <summary>Where a <see cref="RollFrameLoad"/> came from, and so what it cost.</summary>
public enum RollFrameSource
{
    /// <summary>Already held in memory: no decode, no read.</summary>
    Resident,

    /// <summary>Decoded from the frame's file and built afresh.</summary>
    Decoded,

    /// <summary>Read back from the density cache on disk.</summary>
    DiskCache,
}
