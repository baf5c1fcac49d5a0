using Brasatro.Imaging.Loading;

namespace Brasatro.Imaging;

/// <summary>
/// One kept frame of the pass: its index in the roll, its path, and its analysis.
/// </summary>
public sealed record RollPassFrame(int Index, string File, Brasatro.Core.ColorTransform.FrameAnalysis Analysis);

/// <summary>
/// The pass's position: frames handled so far of a roll's whole. <c>Total</c> counts every frame,
/// so a pass that finishes reports <c>Completed == Total</c> even when some of them were skipped.
/// </summary>
public sealed record RollPassProgress(int Completed, int Total);

/// <summary>How <see cref="RollOpeningPass.RunAsync"/> arrives at the roll's correction.</summary>
public sealed record RollPassOptions
{
    /// <summary>
    /// <see cref="CalibrationPairDecode.AheadOfThePass"/>, the default, derives the correction first,
    /// through the roll's own <see cref="RollFolder.LoadCorrectionAsync"/>, and then corrects and
    /// analyses each frame as soon as it decodes.
    /// <see cref="CalibrationPairDecode.InsideThePass"/> is the reference: the frames and the
    /// pair's two files are decoded first, then the correction is derived and the frames analysed.
    /// </summary>
    public CalibrationPairDecode Pair { get; init; } = CalibrationPairDecode.AheadOfThePass;

    /// <summary>
    /// How many decodes run at once. <c>null</c> is per the loader, and is ignored by a loader that
    /// does not decode in parallel, which is fed one file at a time. The reference's analysis loop
    /// also runs this wide, or one per processor when it is <c>null</c>.
    /// </summary>
    public int? ConcurrentDecodes { get; init; }

    /// <summary>
    /// Reports as frames are handled. Called from decode tasks, under the same lock that serialises
    /// <see cref="FrameSkipped"/>.
    /// </summary>
    public IProgress<RollPassProgress>? Progress { get; init; }

    /// <summary>
    /// Sees each frame the loader turned away, the moment it is known. The same frames are also in
    /// <see cref="RollPassResult.Skipped"/>.
    /// </summary>
    public Action<SkippedFrame>? FrameSkipped { get; init; }
}

/// <summary>
/// Everything an <see cref="RollOpeningPass.RunAsync"/> settled: the roll's correction, its frames
/// — the kept ones, each carrying its analysis pooled against the roll — the ones it kept out, and
/// the pooled film base and span.
/// </summary>
public sealed record RollPassResult(Brasatro.Core.ColorTransform.FlatFieldCorrection Correction,
    IReadOnlyList<RollPassFrame> Frames, IReadOnlyList<SkippedFrame> Skipped,
    Brasatro.Core.ColorTransform.FilmBase PooledFilmBase, Brasatro.Core.ColorTransform.SpanDeviation PooledSpan);

/// <summary>
/// The opening pass over a roll: each frame is decoded once, corrected against the roll's
/// calibration pair, analysed and handed to the caller, and the kept frames' analyses are pooled
/// against the roll once they all are in hand.
/// </summary>
public static class RollOpeningPass
{
    /// <summary>
    /// How many decodes the pass runs at once: for a loader that decodes in parallel, the requested
    /// count or the loader's own for an open pass, at least one; one for any other loader.
    /// </summary>
    public static int WidthFor(IImageLoader loader, int? concurrentDecodes)
        => loader.DecodesInParallel ? Math.Max(1, concurrentDecodes ?? DecodeConcurrency.ForOpenPass(loader)) : 1;

    /// <summary>
    /// Opens a roll: derives its correction, decodes every frame, and hands each frame that decoded
    /// to <paramref name="onFrame"/> corrected and analysed. A pair that fails to load or to derive a
    /// correction from throws <see cref="RollFailure.CalibrationNotLoaded"/>; a frame that cannot be
    /// corrected or analysed throws <see cref="RollFailure.CalibrationDoesNotFit"/> for the lowest
    /// such frame; a roll with no kept frame throws <see cref="RollFailure.NothingLoadable"/>. Frames
    /// the loader turns away turn up in the result's <see cref="RollPassResult.Skipped">skipped</see>
    /// list (and through <see cref="RollPassOptions.FrameSkipped"/>, the moment they are known).
    /// <para>
    /// The result's <see cref="RollPassResult.Frames"/> are in file order, each carrying its analysis
    /// pooled against the other kept frames.
    /// </para>
    /// </summary>
    public static async Task<RollPassResult> RunAsync(RollFolder roll, IImageLoader loader, DecodeSettings? decode,
        FrameInHand onFrame, RollPassOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new RollPassOptions();
        int count = roll.FrameFiles.Count;
        int width = WidthFor(loader, options.ConcurrentDecodes);
        // These arrays are indexed by frame, so parallel tasks write separate slots without a
        // lock. A null slot means no analysis, no skip, or no failure for that frame.
        var analyses = new Brasatro.Core.ColorTransform.FrameAnalysis[count];
        var skipped = new SkippedFrame[count];
        var calibrationFailures = new Exception?[count];
        var reporting = new object();
        int completed = 0;

        options.Progress?.Report(new RollPassProgress(0, count));

        void Advance(SkippedFrame? skip)
        {
            lock (reporting)
            {
                if (skip is not null)
                {
                    options.FrameSkipped?.Invoke(skip);
                }

                // The increment happens under the lock, so reported counts rise one at a time with
                // no repeats. Each frame is counted once: skipped frames are counted in DecodeFrame,
                // kept ones by the caller.
                options.Progress?.Report(new RollPassProgress(++completed, count));
            }
        }

        // Decodes one frame; a file the loader turns away is recorded as skipped and comes back null.
        async Task<PixelBuffer?> DecodeFrame(int i, CancellationToken token)
        {
            try
            {
                return await loader.LoadAsync(roll.FrameFiles[i], decode);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                skipped[i] = new SkippedFrame(i, roll.FrameFiles[i], ex);
                Advance(skipped[i]);
                return null;
            }
        }

        Brasatro.Core.ColorTransform.FlatFieldCorrection correction;

        if (options.Pair == CalibrationPairDecode.AheadOfThePass)
        {
            correction = await CorrectionAheadAsync(roll, loader, decode, cancellationToken);

            // Starting at count lets every index through until a frame fails.
            int lowestFailure = count; // frames above the lowest calibration failure are passed over

            await Parallel.ForEachAsync(Enumerable.Range(0, count), new ParallelOptions
            {
                MaxDegreeOfParallelism = width,
                CancellationToken = cancellationToken,
            }, async (i, token) =>
            {
                // A frame above the lowest calibration failure so far is passed over before its
                // decode is paid for. Frames below the bound still run, so the failure Pool
                // reports is the lowest one whatever order the tasks finish in.
                if (i > Volatile.Read(ref lowestFailure))
                {
                    return;
                }

                var buffer = await DecodeFrame(i, token);

                if (buffer is null)
                {
                    return;
                }

                // Checked again because the bound may have dropped while this frame was decoding.
                // A frame passed over here is not counted in progress, but the pass then throws
                // anyway.
                if (i > Volatile.Read(ref lowestFailure))
                {
                    return;
                }

                if (await CorrectAndAnalyse(i, buffer, correction))
                {
                    Advance(null);
                    return;
                }

                // Wind the bound back to here only while this is still the lowest failure seen.
                int lowest = Volatile.Read(ref lowestFailure);
                while (i < lowest)
                {
                    Interlocked.CompareExchange(ref lowestFailure, i, lowest);
                    lowest = Volatile.Read(ref lowestFailure);
                }
            });
        }
        else
        {
            // The reference: every frame and the pair decoded first, then the correction, then the
            // analyses.
            correction = await CorrectionAfterCollectionAsync();
        }

        // A cancellation that lands after the loop ends is thrown here, before Pool can turn the
        // incomplete arrays into a roll failure.
        cancellationToken.ThrowIfCancellationRequested();

        return Pool(roll, correction, analyses, skipped, calibrationFailures);

        static async Task<Brasatro.Core.ColorTransform.FlatFieldCorrection> CorrectionAheadAsync(RollFolder roll,
            IImageLoader loader, DecodeSettings? decode, CancellationToken cancellationToken)
        {
            try
            {
                return await roll.LoadCorrectionAsync(loader, decode);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure that arrives after cancellation was requested is reported as
                // cancellation, not as a calibration failure.
                cancellationToken.ThrowIfCancellationRequested();

                throw new RollFailedException(new RollFailure.CalibrationNotLoaded(roll.Folder, ex));
            }
        }

        // A half that failed to load names the pair, flat-field first; so does a pair the correction
        // cannot be derived from.
        Brasatro.Core.ColorTransform.FlatFieldCorrection CorrectionFrom(RollFolder roll, PixelBuffer[] pair, Exception?[] failures)
        {
            // If both halves failed, the flat-field's exception is the one reported.
            var failure = failures[0] ?? failures[1];

            if (failure is not null)
            {
                throw new RollFailedException(new RollFailure.CalibrationNotLoaded(roll.Folder, failure));
            }

            try
            {
                return Brasatro.Core.ColorTransform.FlatFieldCorrection.Compute(pair[0], pair[1]);
            }
            catch (Exception ex)
            {
                throw new RollFailedException(new RollFailure.CalibrationNotLoaded(roll.Folder, ex));
            }
        }

        static RollPassResult Pool(RollFolder roll, Brasatro.Core.ColorTransform.FlatFieldCorrection correction,
            Brasatro.Core.ColorTransform.FrameAnalysis[] analyses, SkippedFrame[] skipped, Exception?[] calibrationFailures)
        {
            // A frame whose pixels the pair won't calibrate: settled now that the roll has finished
            // — the lowest frame index, whatever order the pass happened to find it in.
            for (int i = 0; i < calibrationFailures.Length; i++)
            {
                if (calibrationFailures[i] is { } failure)
                {
                    throw new RollFailedException(new RollFailure.CalibrationDoesNotFit(roll.FrameFiles[i], failure));
                }
            }

            var kept = Enumerable.Range(0, analyses.Length).Where(i => analyses[i] is not null).ToArray();

            if (kept.Length == 0)
            {
                throw new RollFailedException(new RollFailure.NothingLoadable(roll.Folder));
            }

            // Pooling waits for every kept frame. The analysis handed to onFrame during the pass
            // is the unpooled one; only the result carries the pooled version.
            var (pooledFilmBase, pooledSpan) = Brasatro.Core.ColorTransform.RollAnalyzer.Pool(
                kept.Select(i => analyses[i]).ToArray());

            return new RollPassResult(correction,
                kept.Select(i => new RollPassFrame(i, roll.FrameFiles[i],
                    analyses[i].WithRollPooling(pooledFilmBase, pooledSpan))).ToArray(),
                skipped.OfType<SkippedFrame>().ToArray(),
                pooledFilmBase, pooledSpan);
        }

        async Task<Brasatro.Core.ColorTransform.FlatFieldCorrection> CorrectionAfterCollectionAsync()
        {
            // The pair's two files ride as two more items on the same loop, after the frames.
            bool calibrated = roll.FlatFieldPath is not null && roll.DarkFramePath is not null;
            var buffers = new PixelBuffer?[count];
            var pair = new PixelBuffer[2];
            var pairFailures = new Exception?[2];

            // With both calibration paths set, indices count and count + 1 are the flat-field and
            // the dark frame. For example, 36 frames make 38 items, with the pair at 36 and 37.
            await Parallel.ForEachAsync(Enumerable.Range(0, count + (calibrated ? 2 : 0)), new ParallelOptions
            {
                MaxDegreeOfParallelism = width,
                CancellationToken = cancellationToken,
            }, async (i, token) =>
            {
                if (i < count)
                {
                    // A null return was already counted as skipped inside DecodeFrame, so only decoded
                    // frames advance here. In this mode progress reaches Total once decoding ends,
                    // before any analysis.
                    buffers[i] = await DecodeFrame(i, token);
                    if (buffers[i] is not null)
                    {
                        Advance(null);
                    }

                    return;
                }

                // Flat-field at 0, dark frame at 1; a failure is held until both halves are in.
                int half = i - count;

                try
                {
                    pair[half] = await loader.LoadAsync(half == 0 ? roll.FlatFieldPath! : roll.DarkFramePath!,
                        decode);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    pairFailures[half] = ex;
                }
            });

            // A cancellation here stops the pass before the pair is judged or any frame is
            // analysed.
            cancellationToken.ThrowIfCancellationRequested();

            // The pair's verdict comes before any frame is corrected.
            var calibration = calibrated ? CorrectionFrom(roll, pair, pairFailures) : null;

            // The analysis loop, on the buffers the collection already holds, each released once it
            // has been handed over.
            await Parallel.ForAsync(0, count, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, options.ConcurrentDecodes ?? Environment.ProcessorCount),
                CancellationToken = cancellationToken,
            }, async (i, token) =>
            {
                if (buffers[i] is not { } buffer)
                {
                    return;
                }

                // The outcome is not used here. Failures sit in calibrationFailures and are
                // settled in Pool. Unlike the ahead mode, every decoded frame is still analysed.
                await CorrectAndAnalyse(i, buffer, calibration);
                // Dropping the reference lets the frame's pixels be collected once onFrame has
                // returned.
                buffers[i] = null;
            });

            return calibration!;
        }

        // Corrects the frame in place and analyses it; a frame that cannot be corrected or analysed
        // is recorded as a calibration failure, any other is handed to onFrame.
        async Task<bool> CorrectAndAnalyse(int i, PixelBuffer buffer, Brasatro.Core.ColorTransform.FlatFieldCorrection? correction)
        {
            Brasatro.Core.ColorTransform.FrameAnalysis analysis;

            try
            {
                // The buffer is corrected in place, so onFrame receives corrected pixels. Only an
                // InvalidOperationException counts as a calibration failure; any other exception,
                // or one from onFrame, ends the loop.
                correction?.Apply(buffer);
                analysis = Brasatro.Core.ColorTransform.FrameAnalysis.Analyze(buffer);
            }
            catch (InvalidOperationException ex)
            {
                calibrationFailures[i] = ex;
                return false;
            }

            analyses[i] = analysis;
            // onFrame can run concurrently, up to the loop's width, and in no fixed order. It is
            // not called under the reporting lock.
            await onFrame(new RollPassFrame(i, roll.FrameFiles[i], analysis), buffer);
            return true;
        }
    }
}
