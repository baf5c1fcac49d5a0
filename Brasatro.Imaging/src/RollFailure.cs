using Brasatro.Core.ColorTransform;

namespace Brasatro.Imaging;

/// <summary>
/// The roll-level failures a run throws rather than returns — a calibration that cannot be loaded, a run with
/// nothing to reduce, or a sample set it cannot reduce, has no result to report. Per-file problems inside a run
/// are reported as <see cref="SkippedFrame"/> instead of thrown: one corrupt frame never loses the rest of the roll.
/// </summary>
public abstract record RollFailure
{
    /// <summary>
    /// The private constructor closes the hierarchy to the nested records, so the switches in the
    /// exception cover every case.
    /// </summary>
    private RollFailure() { }

    /// <summary>The roll's calibration could not be loaded.</summary>
    public sealed record CalibrationNotLoaded(string Folder, Exception Reason) : RollFailure;
    /// <summary>Calibration decode found nothing loadable in the roll.</summary>
    public sealed record NothingLoadable(string Folder) : RollFailure;
    /// <summary>The decoded sample set could not produce a roll calibration.</summary>
    public sealed record CalibrationDoesNotFit(string File, Exception Reason) : RollFailure;
}

/// <summary>
/// A Failure, as exception: use only when the caller cannot meaningfully proceed otherwise (host-style pipelines).
/// </summary>
public sealed class RollFailedException(RollFailure failure) : Exception(Describe(failure), Cause(failure))
{
    /// <summary>The condition (a <see cref="RollFailure"/>) that halted the run.</summary>
    public RollFailure Failure { get; } = failure;

    /// <summary>
    /// The discard arm is unreachable while the nested set is unchanged. A new failure kind needs
    /// an arm here, and one in Cause if it carries an exception.
    /// </summary>
    private static string Describe(RollFailure failure) => failure switch
    {
        RollFailure.CalibrationNotLoaded(var folder, var reason) => $"failed to load calibration for {folder}: {reason.Message}",
        RollFailure.CalibrationDoesNotFit(var file, var reason) => $"calibration failed for {file}: {reason.Message}",
        RollFailure.NothingLoadable(var folder) => $"no loadable images found in {folder}",
        _ => throw new ArgumentOutOfRangeException(nameof(failure)),
    };

    // The underlying exception, for the cases that carry one.
    private static Exception? Cause(RollFailure failure) => failure switch
    {
        RollFailure.CalibrationNotLoaded(_, var reason) => reason,
        RollFailure.CalibrationDoesNotFit(_, var reason) => reason,
        _ => null,
    };
}
