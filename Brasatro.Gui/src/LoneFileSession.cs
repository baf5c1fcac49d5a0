using System.Diagnostics;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;

namespace Brasatro.Gui;

/// <summary>
/// One file opened on its own: a roll of one. The decoder is voted for as a roll's is, the frame
/// decodes through <see cref="CorrectedFrames"/> (with no calibration pair, uncorrected) and is
/// analysed alone. With no neighbours to browse and no cache to fill, the frame is decoded once
/// at its own size and held for the session's life.
/// </summary>
public sealed class LoneFileSession : ISession
{
    readonly RollAccess _access;
    readonly DensityFrame _native;
    // What the open cost, reported by the first load; every later load is resident.
    RollFrameLoad? _opened;

    LoneFileSession(RollAccess access, RollFrame frame, DensityFrame native, double decodeMs, double buildMs,
        string? decoder, string? decoderReason)
    {
        _access = access;
        _native = native;
        _opened = new RollFrameLoad(native, RollFrameSource.Decoded, decodeMs, buildMs);
        Frames = [frame];
        PositivesFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(frame.Path))!, "positives");
        DecoderDescription = decoder;
        DecoderReason = decoderReason;
    }

    public string? RollFolder => null;
    public string PositivesFolder { get; }
    public IReadOnlyList<RollFrame> Frames { get; }
    public int Index => 0;
    public RollFrame Current => Frames[0];

    public string? DecoderDescription { get; }
    public string? DecoderReason { get; }

    /// <summary>
    /// Decode and analyse the file. `loader` is injectable as for a roll; left null, the decoder
    /// the file votes for is used. The access is held until Dispose, or released here on failure.
    /// </summary>
    public static Task<LoneFileSession> OpenAsync(
        RollLocation location, IImageLoader? loader = null, CancellationToken cancellationToken = default) =>
        Task.Run(async () =>
        {
            var access = location.BeginAccess();
            try
            {
                var path = access.Path;
                string? decoderName = null, decoderReason = null;
                if (loader is null)
                {
                    var chosen = DecoderChoice.For(path, DecoderChoice.OverrideFromEnvironment());
                    loader = chosen.Loader;
                    decoderName = chosen.Description;
                    decoderReason = chosen.Reason;
                }
                var stopwatch = Stopwatch.StartNew();
                var buffer = await new CorrectedFrames(loader, null).DecodeAsync(path);
                var decodeMs = stopwatch.Elapsed.TotalMilliseconds;
                cancellationToken.ThrowIfCancellationRequested();

                stopwatch.Restart();
                var analysis = FrameAnalysis.Analyze(buffer);
                var native = DensityFrame.FromAnalysis(buffer, analysis);
                return new LoneFileSession(access, new RollFrame(path, analysis), native,
                    decodeMs, stopwatch.Elapsed.TotalMilliseconds, decoderName, decoderReason);
            }
            catch
            {
                access.Dispose();
                throw;
            }
        }, cancellationToken);

    /// <summary>The frame, oriented as its Geometry.</summary>
    public async Task<RollFrameLoad> LoadCurrentAsync(CancellationToken cancellationToken = default)
    {
        var load = Interlocked.Exchange(ref _opened, null)
            ?? new RollFrameLoad(_native, RollFrameSource.Resident, 0, 0);
        return load with { Frame = await OrientAsync(Current.Geometry, cancellationToken) };
    }

    public void Remember(FrameAdjustments adjustments, FrameGeometry geometry)
    {
        Current.Adjustments = adjustments;
        Current.Geometry = geometry;
    }

    /// <inheritdoc />
    public async Task<IDensitySource> OrientAsync(FrameGeometry geometry, CancellationToken cancellationToken = default)
    {
        // Native comes back as the held frame itself; any other turn is a copy.
        var oriented = await Task.Run(() => _native.Oriented(geometry), cancellationToken);
        Current.Geometry = geometry;
        return oriented;
    }

    /// <summary>
    /// The frame at its own size, which is what is held: there is no cache to populate, so
    /// `populateCache` changes nothing.
    /// </summary>
    public Task<DensityFrame> LoadFullAsync(int index, bool populateCache, CancellationToken cancellationToken = default)
    {
        if (index != 0)
            throw new ArgumentOutOfRangeException(nameof(index), index, "a single file has one frame");
        return Task.Run(() => _native.Oriented(Current.Geometry), cancellationToken);
    }

    public void Dispose() => _access.Dispose();
}
