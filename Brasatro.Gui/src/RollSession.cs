using System.Diagnostics;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;

namespace Brasatro.Gui;

/// <summary>
/// One open Roll: the frames of its folder plus the one at a time the viewer renders.
///
/// The session never holds more than `residentBufferLimit` frames at their display size and
/// keeps the rest on disk at the size browsing actually renders at. Stepping to a non-resident
/// frame is a decode and comes back a resident frame -- the latency stays hidden while the
/// neighbours are already resident -- and every later pass hits the proxy cache.
/// </summary>
public sealed class RollSession : ISession, IDisposable, IDensityFileSource
{
    string ISession.RollFolder => Folder;

    readonly RollAccess _access;
    readonly RollFolder _folder;
    readonly CorrectedFrames _frames;
    readonly List<RollWarning> _warnings;
    readonly DensityCache _cache;

    // The two key spaces a browse uses; computed once, since both go with the Roll.
    readonly string _decodeSettingsHash;
    readonly string _calibrationTag;
    readonly int _proxyLongEdgeCap;
    readonly List<IDisposable> _holds;
    readonly SemaphoreSlim _prefetchGate;

    // Both small; a Roll browses one direction at a time and keeps a couple of frames
    // either way in reserve.
    public const int DefaultResidentBufferLimit = 8;
    public const int PrefetchRadius = 3;

    public string DecoderDescription { get; }
    public string DecoderReason { get; }

    readonly object _gate = new();
    volatile int _index;

    // frame index -> load, plus an LRU order over them; bounded by ResidentBufferLimit.
    readonly Dictionary<int, RollFrameLoad> _resident = [];
    readonly LinkedList<int> _order = new();
    readonly Dictionary<int, LinkedListNode<int>> _nodes = [];
    readonly Dictionary<int, Task<RollFrameLoad>> _inFlight = [];
    Task _prefetch = Task.CompletedTask;
    readonly CancellationTokenSource _life = new();

    RollSession(
        RollAccess access,
        RollFolder folder, IImageLoader loader, FlatFieldCorrection? correction,
        IReadOnlyList<RollFrame> frames, SpanDeviation? pooledSpan, List<RollWarning> warnings,
        DensityCache cache, string decodeSettingsHash, string calibrationTag,
        int residentBufferLimit, int proxyLongEdgeCap,
        string decoder, string decoderReason)
    {
        _access = access;
        _folder = folder; _frames = new CorrectedFrames(loader, correction);
        DecoderDescription = decoder; DecoderReason = decoderReason;
        // At most two prefetch decodes run together, and fewer if the loader's open-pass
        // concurrency is lower.
        var prefetchConcurrency = Math.Min(2, DecodeConcurrency.ForOpenPass(loader));
        _prefetchGate = new SemaphoreSlim(prefetchConcurrency, prefetchConcurrency);
        Frames = frames; PooledSpan = pooledSpan; _warnings = warnings;
        _cache = cache; _decodeSettingsHash = decodeSettingsHash; _calibrationTag = calibrationTag;
        _proxyLongEdgeCap = proxyLongEdgeCap; ResidentBufferLimit = residentBufferLimit;
        // Every frame's browse entry is held for the session's lifetime and released in Dispose.
        _holds = frames.Select(frame => cache.Hold(frame.Path, BrowseKeyFor(frame.Analysis))).ToList();
    }

    public IReadOnlyList<RollFrame> Frames { get; }
    public int ResidentBufferLimit { get; }

    /// <summary>
    /// How many frames either way of the current one a step may prefetch. Bounded by room:
    /// a frame loaded further out could not stay resident at all -- the current one needs
    /// a buffer too -- so the number of buffers fixes it.
    /// </summary>
    int Reach => Math.Clamp((ResidentBufferLimit - 1) / 2, 0, PrefetchRadius);

    public string PositivesFolder => _folder.PositivesFolder;
    public string Folder => _folder.Folder;
    public string Name => _folder.Name;

    /// <summary>The pooled deviation span the whole Roll is corrected against; null = uncorrected.</summary>
    public SpanDeviation? PooledSpan { get; }

    public IReadOnlyList<RollWarning> Warnings { get { lock (_gate) return _warnings.ToArray(); } }

    public int Index => _index;
    public RollFrame Current => Frames[Index];
    public bool CanStepBack => Index > 0;
    public bool CanStepForward => Index < Frames.Count - 1;

    /// <summary>Most recently used first; a test's window into what is resident.</summary>
    public IReadOnlyList<int> ResidentFrames { get { lock (_gate) return _order.ToArray(); } }

    /// <summary>
    /// Open the Roll: scan it, pool the deviation span, write the browse proxies.
    /// `loader`/`cache` are injectable so a test drives a recording loader and an isolated
    /// cache; left null the chosen decoder and the default cache are used.
    /// </summary>
    public static Task<RollSession> OpenAsync(
        RollLocation location,
        IImageLoader? loader = null,
        IProgress<RollProgress>? progress = null,
        CancellationToken cancellationToken = default,
        DensityCache? cache = null,
        int residentBufferLimit = DefaultResidentBufferLimit,
        int proxyLongEdgeCap = 2560,
        int contactLongEdgeCap = ContactFrame.LongEdgeCap) =>
        Task.Run(async () =>
        {
            // On success the session owns this access and releases it in Dispose. Any failure
            // during the open releases it here instead.
            var access = location.BeginAccess();
            try
            {
                return await OpenWithinAsync(
                    location, access, loader, progress, cancellationToken,
                    cache, residentBufferLimit, proxyLongEdgeCap, contactLongEdgeCap);
            }
            catch
            {
                access.Dispose();
                throw;
            }
        }, cancellationToken);

    static async Task<RollSession> OpenWithinAsync(
        RollLocation location,
        RollAccess access,
        IImageLoader? loader,
        IProgress<RollProgress>? progress,
        CancellationToken cancellationToken,
        DensityCache? cache,
        int residentBufferLimit,
        int proxyLongEdgeCap,
        int contactLongEdgeCap)
    {
        var roll = RollFolder.Scan(location);
        string? decoderName = null;
        string? decoderReason = null;

        // Which decoder opens this Roll is decided before the pass, not inside it: the
        // choice has to be on screen while the open bar is still up; a choice taken
        // mid-pass could not be.
        if (loader is null)
        {
            var chosen = DecoderChoice.For(roll, DecoderChoice.OverrideFromEnvironment());
            loader = chosen.Loader;
            decoderName = chosen.Description;
            decoderReason = chosen.Reason;
        }

        var densityCache = cache ?? new DensityCache();
        var decodeHash = loader.SettingsFor(DecodeSettings.Full).Hash;
        var calibrationTag = DensityCache.CalibrationTagFor(roll.FlatFieldPath, roll.DarkFramePath);

        // The opening pass and the browse proxies share one decode apiece; the pass hands
        // each decoded frame straight to proxy + cache rather than decoding again afterwards.
        var contacts = new ContactFrame[roll.FrameFiles.Count];
        var pass = await RollOpeningPass.RunAsync(
            roll, loader, DecodeSettings.Full, new FrameInHand(
                    async (frame, buffer) =>
                    {
                        try
                        {
                            // `contacts` is indexed by frame index. A frame the pass skips leaves
                            // its slot null, which is why the contact is read with `?.` below.
                            contacts[frame.Index] = ContactFrame.FromAnalysis(
                                buffer, frame.Analysis, contactLongEdgeCap);
                            var proxy = ProxyFrame.FromAnalysis(
                                buffer, frame.Analysis, proxyLongEdgeCap);
                            // A null proxy means nothing is cached for this frame, and browsing
                            // decodes it on demand.
                            if (proxy is not null)
                            {
                                await densityCache.WriteAsync(
                                    frame.File,
                                    BrowseKey(decodeHash, calibrationTag, frame.Analysis, proxyLongEdgeCap),
                                    proxy);
                            }
                        }
                        catch (Exception)
                        {
                            // a proxy that cannot be written costs the next open a decode
                        }
                    }),
            new RollPassOptions
            {
                // A Roll's calibration pair is decoded full size, ahead of the pass
                Pair = CalibrationPairDecode.AheadOfThePass,
                Progress = progress is null ? null : new PassProgress(progress),
            },
            cancellationToken);

        var warnings = new List<RollWarning>();
        if (pass.Correction is null)
            warnings.Add(new RollWarning.Uncorrected());
        warnings.AddRange(pass.Skipped.Select(skip => new RollWarning.SkippedOnOpen(skip)));

        var frames = pass.Frames
            .Select(frame => new RollFrame(
                frame.File, frame.Analysis,
                contacts[frame.Index]?.WithAnalysis(frame.Analysis)))
            .ToArray();

        return new RollSession(
            access, roll, loader, pass.Correction, frames, pass.PooledSpan, warnings,
            densityCache, decodeHash, calibrationTag,
            Math.Max(1, residentBufferLimit), proxyLongEdgeCap,
            decoderName, decoderReason);
    }

    static DensityCache.Key BrowseKey(string decodeSettingsHash, string calibrationTag, FrameAnalysis analysis, int cap) =>
        new(decodeSettingsHash, calibrationTag, analysis.Interior, ProxyFrame.SizeFor(analysis.Interior, cap));

    DensityCache.Key BrowseKeyFor(FrameAnalysis analysis) =>
        BrowseKey(_decodeSettingsHash, _calibrationTag, analysis, _proxyLongEdgeCap);

    /// <summary>A one-to-one frame's own key space; proxy size null (see DensityCache.Key).</summary>
    DensityCache.Key FullKeyFor(FrameAnalysis analysis) =>
        new(_decodeSettingsHash, _calibrationTag, analysis.Interior);

    // ---- browsing, rotation state ----

    /// <summary>
    /// Remember what the loupe is showing: its adjustments and its orientation (per frame --
    /// turning a frame rotates only that frame).
    /// </summary>
    public void Remember(FrameAdjustments adjustments, FrameGeometry geometry)
    {
        Current.Adjustments = adjustments;
        Current.Geometry = geometry;
    }

    // ---- the picks: a per-frame Verdict the loupe sets and every position reads ----

    public Verdict VerdictOf(int index) => Frames[index].Verdict;
    public void SetVerdict(int index, Verdict verdict) => Frames[index].Verdict = verdict;

    /// <summary>Apply `verdict` to the frame, or clear it if that verdict is already there.</summary>
    public void ToggleVerdict(int index, Verdict verdict) =>
        Frames[index].Verdict = Frames[index].Verdict == verdict ? Verdict.None : verdict;

    public void PickAll()
    {
        foreach (var frame in Frames) frame.Verdict = Verdict.Picked;
    }

    public void ClearVerdicts()
    {
        foreach (var frame in Frames) frame.Verdict = Verdict.None;
    }

    public IReadOnlyList<int> PickedFrames =>
        Enumerable.Range(0, Frames.Count).Where(index => Frames[index].Verdict == Verdict.Picked).ToArray();
    public int PickedCount => Frames.Count(frame => frame.Verdict == Verdict.Picked);

    /// <summary>
    /// Step to the adjacent readable frame, skipping any that will not open (each is
    /// warned about exactly once, and the step still lands somewhere), so the call
    /// fails only when no frame further along can be read at all.
    /// </summary>
    public Task<RollFrameLoad> StepBackAsync(CancellationToken cancellationToken = default) =>
        OpenFromAsync(Index - 1, -1, cancellationToken);

    public Task<RollFrameLoad> StepForwardAsync(CancellationToken cancellationToken = default) =>
        OpenFromAsync(Index + 1, 1, cancellationToken);

    /// <summary>Go to a named frame; unlike the steps, this one's failure is the caller's.</summary>
    public async Task<RollFrameLoad> JumpToAsync(int index, CancellationToken cancellationToken = default)
    {
        if (index < 0 || index >= Frames.Count)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"the Roll has {Frames.Count} frames");
        try { return await GoToAsync(index, cancellationToken); }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            // A jump warns and rethrows. It never moves on to another frame.
            Warn(new RollWarning.FrameFailed(index, Frames[index].Path, error));
            throw;
        }
    }

    /// <summary>
    /// Load the current frame again, or the next readable one after it if it will not open.
    /// </summary>
    public Task<RollFrameLoad> LoadCurrentAsync(CancellationToken cancellationToken = default) =>
        OpenFromAsync(Index, 1, cancellationToken);

    /// <summary>
    /// The current frame, oriented as `geometry`: the loupe's own source. The geometry is
    /// remembered on the frame once the oriented copy is ready.
    /// </summary>
    public async Task<IDensitySource> OrientAsync(
        FrameGeometry geometry, CancellationToken cancellationToken = default)
    {
        var frame = Frames[Index];
        var native = await NativeAsync(Index, cancellationToken);
        var oriented = await Task.Run(() => Oriented(native.Frame, geometry), cancellationToken);
        // Geometry is recorded only after the oriented copy succeeded, so a cancelled or failed
        // turn leaves the frame's remembered orientation unchanged.
        frame.Geometry = geometry;
        return oriented;
    }

    /// <summary>
    /// Orient every frame the same way: one decision, every frame. The current frame's turn
    /// is computed from its own Geometry; every other frame's follows from its own.
    /// Returns the current frame oriented, for the loupe.
    /// </summary>
    public async Task<IDensitySource> OrientAllAsync(
        Func<FrameGeometry, FrameGeometry> turn, CancellationToken cancellationToken = default)
    {
        var current = Frames[Index];
        var frame = await OrientAsync(turn(current.Geometry), cancellationToken);
        foreach (var other in Frames)
            if (!ReferenceEquals(other, current)) other.Geometry = turn(other.Geometry);
        return frame;
    }

    /// <summary>Settles once no decode -- demand or prefetch -- is running or queued.</summary>
    public async Task WhenIdleAsync()
    {
        // The loop repeats because awaiting one round can start another: a finished step queues
        // fresh prefetches.
        while (true)
        {
            Task[] pending;
            lock (_gate)
                pending = _inFlight.Values.Append(_prefetch)
                    .Where(task => !task.IsCompleted)
                    .ToArray();
            if (pending.Length == 0) return;
            // Failures are swallowed so that idleness is reported even when a decode faulted. The
            // exception still surfaces to whoever awaited that decode.
            try { await Task.WhenAll(pending); } catch { /* outcomes belong to their callers */ }
        }
    }

    async Task<RollFrameLoad> OpenFromAsync(int start, int direction, CancellationToken cancellationToken)
    {
        for (var index = start; index >= 0 && index < Frames.Count; index += direction)
        {
            try
            {
                return await GoToAsync(index, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                // A frame that will not open is warned about and then passed over. The loop keeps
                // going in `direction` until a frame opens or the Roll ends.
                Warn(new RollWarning.FrameFailed(index, Frames[index].Path, error));
            }
        }
        // This is reached only when every frame from `start` to the end in `direction` failed, or
        // `start` was already out of range.
        throw new InvalidOperationException("no further frame in this Roll could be opened");
    }

    /// <summary>
    /// Load `index` and make it current, then top up the neighbours around wherever it landed
    /// (gated: only `Reach` adjacent frames go beyond what is resident).
    /// </summary>
    public async Task<RollFrameLoad> GoToAsync(int index, CancellationToken cancellationToken = default)
    {
        var load = await LoadAsync(index, cancellationToken);
        // The index moves only after the load succeeded. A failed load throws before this line and
        // leaves the current frame as it was.
        _index = index;
        lock (_gate)
            Trim(index);
        var prefetch = PrefetchNeighboursAsync();
        lock (_gate)
        {
            // Prefetches are chained rather than replaced, so WhenIdleAsync waits for every
            // earlier round as well as this one.
            _prefetch = _prefetch.IsCompleted
                ? prefetch
                : Task.WhenAll(_prefetch, prefetch);
        }
        return load;
    }

    /// <summary>
    /// The decoded, corrected frame at `index`, oriented as that frame's own Geometry; a
    /// frame in its native orientation comes back as the load itself.
    /// </summary>
    public async Task<RollFrameLoad> LoadAsync(int index, CancellationToken cancellationToken = default)
    {
        if (index < 0 || index >= Frames.Count)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"the Roll has {Frames.Count} frames");
        var target = Frames[index];
        var native = await NativeAsync(index, cancellationToken);
        // A native-orientation frame is returned as the resident load itself, with no copy.
        if (target.Geometry == FrameGeometry.Native) return native;
        return native with
        {
            Frame = await Task.Run(() => Oriented(native.Frame, target.Geometry), cancellationToken),
        };
    }

    /// <summary>
    /// Orient the frame at its display size. A resident one stays where Roll owns it and
    /// a disk-cached one turns in a copy -- turning reallocates the buffer, and turning
    /// the cache's own read-only bytes would poison every later session on the Roll.
    /// </summary>
    static IDensitySource Oriented(IDensitySource frame, FrameGeometry geometry) =>
        frame switch
        {
            ProxyFrame proxy => proxy.Oriented(geometry),
            DensityFrame full => full.Oriented(geometry),
            _ => throw new ArgumentException(
                "a Roll browses proxies and full frames, not " + frame.GetType().Name, nameof(frame)),
        };

    /// <summary>
    /// One frame decoded at its own size -- the inspector's full-resolution answer to a
    /// proxy, oriented as the frame's Geometry. With `populateCache` a fresh decode is
    /// written to the cache under the frame's one-to-one key.
    /// </summary>
    public async Task<DensityFrame> LoadFullAsync(
        int index, bool populateCache, CancellationToken cancellationToken = default)
    {
        if (index < 0 || index >= Frames.Count)
            throw new ArgumentOutOfRangeException(nameof(index), index, $"the Roll has {Frames.Count} frames");
        var target = Frames[index];
        var key = FullKeyFor(target.Analysis);
        // The hold keeps the one-to-one cache file in place while it is read or written.
        var held = _cache.Hold(target.Path, key);
        try
        {
            // a frame already cached at its full size needs no decode
            var density = await _cache.TryReadAsync(target.Path, key);
            DensityFrame native;
            if (density is not null)
                native = new DensityFrame(density, target.Analysis);
            else
            {
                var buffer = await _frames.DecodeAsync(target.Path);
                // The decode itself takes no token, so cancellation is observed as soon as the
                // decode returns.
                cancellationToken.ThrowIfCancellationRequested();
                native = await Task.Run(() => DensityFrame.FromAnalysis(buffer, target.Analysis), cancellationToken);
                // Only a fresh decode is written. A cache hit is already stored.
                if (populateCache) await _cache.WriteAsync(target.Path, key, native);
            }
            return target.Geometry == FrameGeometry.Native
                ? native
                : await Task.Run(() => native.Oriented(target.Geometry), cancellationToken);
        }
        finally { held?.Dispose(); }
    }

    // A frame's decoded, corrected image, resident or disk-cached or decoded fresh.
    async Task<RollFrameLoad> NativeAsync(int index, CancellationToken cancellationToken)
    {
        Task<RollFrameLoad> build;
        lock (_gate)
        {
            if (_resident.TryGetValue(index, out var hit))
            {
                Touch(index);
                return hit with { Source = RollFrameSource.Resident, DecodeMs = 0, BuildMs = 0 };
            }
            // The same frame mid-way through another pass -- a prefetch reaching it
            // while a step lands on it -- is awaited, not decoded a second time.
            // Without this both builds read the native buffer, decide it is not
            // there, and write it.
            if (_inFlight.TryGetValue(index, out var pending))
                build = pending;
            else
            {
                // The build is registered in `_inFlight` under the same lock that found no entry,
                // so a second caller for this index always sees it and awaits it instead of
                // starting another decode. `Task.Run` keeps the caller's lock from covering any of
                // BuildAsync's synchronous work.
                build = Task.Run(() => BuildAsync(index));
                _inFlight[index] = build;
                // The continuation removes the entry whether the build succeeded, failed or
                // faulted. It runs on the default scheduler, outside the caller's context.
                build.ContinueWith(
                    finished => Settle(index, finished), TaskScheduler.Default);
            }
        }

        // Cancelling here abandons only this wait. The shared build keeps running, so another
        // waiter or a prefetch still gets its result, and on success it is made resident anyway.
        return await build.WaitAsync(cancellationToken);
    }

    async Task<RollFrameLoad> BuildAsync(int index)
    {
        var fromDisk = await CachedAsync(index);
        if (fromDisk is not null) return fromDisk;

        var target = Frames[index];
        var key = BrowseKeyFor(target.Analysis);
        var stopwatch = Stopwatch.StartNew();
        var buffer = await _frames.DecodeAsync(target.Path);
        var decodeMs = stopwatch.Elapsed.TotalMilliseconds;

        stopwatch.Restart();
        // `key.IsProxy` decides the kind of frame: a proxy only when the browse key carries a
        // proxy size, otherwise the frame at its own size.
        IDensitySource built = !key.IsProxy
            ? DensityFrame.FromAnalysis(buffer, target.Analysis)
            : ProxyFrame.FromAnalysis(buffer, target.Analysis, _proxyLongEdgeCap)!;
        var buildMs = stopwatch.Elapsed.TotalMilliseconds;
        // The write happens before the frame is made resident, so the next session or an evicted
        // step finds it on disk.
        await _cache.WriteAsync(target.Path, key, built);

        return Reside(index, new RollFrameLoad(built, RollFrameSource.Decoded, decodeMs, buildMs));
    }

    async Task<RollFrameLoad?> CachedAsync(int index)
    {
        var target = Frames[index];
        var key = BrowseKeyFor(target.Analysis);
        var stopwatch = Stopwatch.StartNew();
        var density = await _cache.TryReadAsync(target.Path, key);
        if (density is null) return null;
        // A cache hit is rebuilt as the same kind the key describes: a proxy at the key's stored
        // size, otherwise the frame at its own size.
        IDensitySource frame = key.ProxySize is { } size
            ? ProxyFrame.FromDensity(density, size.Width, size.Height, target.Analysis)
            : new DensityFrame(density, target.Analysis);
        return Reside(index, new RollFrameLoad(frame, RollFrameSource.DiskCache, 0, stopwatch.Elapsed.TotalMilliseconds));
    }

    /// <summary>Decode the next <see cref="Reach"/> frames each way, if not yet resident.</summary>
    Task PrefetchNeighboursAsync()
    {
        var centre = Index;
        var reach = Reach;
        var prefetches = new List<Task>(reach * 2);
        for (var offset = 1; offset <= reach; offset++)
        {
            prefetches.Add(PrefetchAsync(centre + offset));
            prefetches.Add(PrefetchAsync(centre - offset));
        }
        return Task.WhenAll(prefetches);
    }

    async Task PrefetchAsync(int index)
    {
        // With a `Reach` of 0 there is no room to keep a neighbour, and a closed session starts no
        // new work.
        if (Reach == 0 || _life.IsCancellationRequested) return;
        if (index < 0 || index >= Frames.Count) return;
        lock (_gate)
        {
            if (_resident.ContainsKey(index) || _inFlight.ContainsKey(index)) return;
        }

        // A disk hit costs no decode and no slot.
        try { if (await CachedAsync(index) is not null) return; }
        catch (Exception) { }

        // At most `prefetchConcurrency` prefetch decodes run at once. Demand loads through
        // NativeAsync never take this gate, so a step is never queued behind prefetches.
        try { await _prefetchGate.WaitAsync(_life.Token); }
        catch (OperationCanceledException) { return; }
        try
        {
            // This is checked again after the gate is entered. The user may have stepped away
            // while this prefetch queued, and a frame now outside `Reach` would only be trimmed
            // straight back out.
            if (Math.Abs(index - Index) > Reach) return;    // the browse has moved on
            await NativeAsync(index, _life.Token);
        }
        catch (Exception) { }
        finally { _prefetchGate.Release(); }
    }

    // Make the frame resident and most recently used, then trim back to the buffer limit;
    // a closed session keeps nothing.
    RollFrameLoad Reside(int index, RollFrameLoad load)
    {
        // Once the session is closing, a build that finishes late is handed back to its waiter but
        // never kept, so Dispose's clearing stays final.
        if (_life.IsCancellationRequested) return load;
        lock (_gate)
        {
            _resident[index] = load;
            Touch(index);
            Trim(index);
            return load;
        }
    }

    void Trim(int spare)
    {
        // Eviction walks from the tail, the least recently used end, toward the most recently
        // used.
        var node = _order.Last;
        while (node is not null && _resident.Count > ResidentBufferLimit)
        {
            // The previous node is taken before removal, because removing `node` detaches it from
            // the list.
            var previous = node.Previous;
            var index = node.Value;
            // The current frame and `spare` are never evicted, even when they are the oldest. The
            // resident count can therefore stay above the limit: with a limit of 1, current frame
            // 2 and spare 5, both remain resident.
            if (index != Index && index != spare)
            {
                _resident.Remove(index);
                _nodes.Remove(index);
                _order.Remove(node);
            }
            node = previous;
        }
    }

    /// <inheritdoc />
    public DensityCache.HeldFile? TryHoldFile(IDensitySource frame)
    {
        // a rotated frame is a copy; only a native one is the cache's own file
        if (frame.Geometry != FrameGeometry.Native) return null;
        RollFrame? match = null;
        lock (_gate)
            foreach (var (index, load) in _resident)
                if (ReferenceEquals(load.Frame, frame)) { match = Frames[index]; break; }
        return match is null ? null : _cache.TryHoldFile(match.Path, BrowseKeyFor(match.Analysis));
    }

    void Touch(int index)
    {
        if (_nodes.TryGetValue(index, out var node)) _order.Remove(node);
        else node = new LinkedListNode<int>(index);
        _order.AddFirst(node);
        _nodes[index] = node;
    }

    void Settle(int index, Task<RollFrameLoad> finished)
    {
        lock (_gate)
            if (_inFlight.TryGetValue(index, out var pending) && ReferenceEquals(pending, finished))
                _inFlight.Remove(index);
    }

    void Warn(RollWarning warning)
    {
        lock (_gate) _warnings.Add(warning);
    }

    /// <summary>
    /// Close the Roll. Cancels the prefetches, clears the picks, releases the cache holds
    /// and frees the resident frames; clearing them before the access is released leaves
    /// nothing alive while the volume unmounts.
    /// </summary>
    public void Dispose()
    {
        // Cancellation comes first so that no prefetch queues new work and no late build becomes
        // resident while the rest is torn down.
        _life.Cancel();
        ClearVerdicts();
        foreach (var hold in _holds) hold.Dispose();
        lock (_gate)
        {
            _resident.Clear();
            _order.Clear();
            _nodes.Clear();
        }
        // The access is released last, after the holds and resident frames are gone.
        _access.Dispose();
    }

    sealed class PassProgress(IProgress<RollProgress> inner) : IProgress<RollPassProgress>
    {
        public void Report(RollPassProgress value) =>
            inner.Report(new RollProgress(value.Completed, value.Total));
    }
}
