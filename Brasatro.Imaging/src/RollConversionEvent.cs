using Brasatro.Core.ColorTransform;

namespace Brasatro.Imaging;

/// <summary>
/// One human-diagnostic event from converting a roll.
/// </summary>
public abstract record RollConversionEvent
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so FrameSkipped and
    /// FrameSaved are the only events.
    /// </summary>
    private RollConversionEvent()
    {
    }

    /// <summary>
    /// A frame was left out of the conversion, with the reason why. The rest of the roll carries on.
    /// </summary>
    public sealed record FrameSkipped(string File, string Reason) : RollConversionEvent;

    /// <summary>
    /// A frame was converted and written under <paramref name="OutputPath"/>, under the
    /// <paramref name="FilmBase"/> the roll was converted under.
    /// </summary>
    public sealed record FrameSaved(string File, string OutputPath, FilmBase FilmBase) : RollConversionEvent;
}
