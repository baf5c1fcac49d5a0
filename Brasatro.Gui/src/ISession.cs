using Brasatro.Core.ColorTransform;

namespace Brasatro.Gui;

/// <summary>
/// What the window has open: a roll (<see cref="RollSession"/>) or a single file
/// (<see cref="LoneFileSession"/>). Saving, exporting and turning go through this alone.
/// </summary>
public interface ISession : IDisposable
{
    /// <summary>The roll's own folder; null for a lone file, which has no roll to write beside.</summary>
    string? RollFolder { get; }

    /// <summary>Where positives go by default.</summary>
    string PositivesFolder { get; }

    IReadOnlyList<RollFrame> Frames { get; }
    int Index { get; }
    RollFrame Current { get; }

    /// <summary>Bank the knobs and orientation the current frame was left at.</summary>
    void Remember(FrameAdjustments adjustments, FrameGeometry geometry);

    /// <summary>The current frame turned to <paramref name="geometry"/>, which it then keeps.</summary>
    Task<IDensitySource> OrientAsync(FrameGeometry geometry, CancellationToken cancellationToken = default);

    /// <summary>The frame at <paramref name="index"/> at its own size, oriented as its Geometry.</summary>
    Task<DensityFrame> LoadFullAsync(int index, bool populateCache, CancellationToken cancellationToken = default);
}
