using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Primitives;
using Brasatro.Core;
using Brasatro.Core.ColorTransform;
using Brasatro.Core.Licensing;
using Brasatro.Imaging.Loading;

namespace Brasatro.Gui;

/// <summary>
/// The main view: opens a roll of scans, shows a preview under the adjustment sliders, and saves,
/// exports or makes a contact sheet of the frames.
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// Asks for a roll first; a cancelled pick returns without touching the open roll.
    /// </summary>
    async Task OpenRollAsync()
    {
        var choice = await PickRollAsync();
        if (choice is not var (location, name)) return;

        await OpenRollAsync(location, name);
    }

    /// <summary>
    /// Opens a roll under a fresh load epoch. Every await is followed by an IsCurrent check, so a
    /// later open or navigation that began meanwhile wins and this one returns without installing
    /// its session.
    /// </summary>
    async Task OpenRollAsync(RollLocation location, string name)
    {
        // The epoch is taken before the old session closes, so progress reports and errors from
        // any earlier open stop painting at once.
        var load = _state.BeginLoad();
        RenderLoading();
        CloseSession();

        // The source is kept in _rollOpen so CloseSession, reached by the next open, can cancel
        // this analysis part way.
        var cancellation = new CancellationTokenSource();
        _rollOpen = cancellation;

        // Progress arrives on the captured context; a report from a superseded load is dropped so
        // it cannot overwrite the newer loading text.
        var progress = new Progress<RollProgress>(report =>
        {
            if (_state.IsCurrent(load)) LoadingText.Text = $"analysing roll... {report.Completed}/{report.Total}";
        });

        RollSession? session = null;
        RollFrameLoad current;
        try
        {
            session = await RollSession.OpenAsync(location, null, progress, cancellation.Token,
                cache: _densityCache);

            // A roll that finished opening after being superseded is not installed, and lets go of
            // its files.
            if (!_state.IsCurrent(load)) { session.Dispose(); return; }

            LoadingText.Text = $"loading {session.Current.FileName}...";
            current = await session.LoadCurrentAsync(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            session?.Dispose();
            return;
        }
        catch (Exception failed)
        {
            session?.Dispose();
            // A stale failure is swallowed; only the load still current may show an error.
            if (!_state.IsCurrent(load)) return;
            RenderError(load, name, failed.Message);
            return;
        }

        if (!_state.IsCurrent(load)) { session.Dispose(); return; }
        // The session is installed only once its first frame has loaded, so a failed open never
        // leaves a half-open roll behind.
        _session = session;
        _state.Opened(true);
        RememberRoll(name, session.Folder);

        ShowDecoder(session.DecoderDescription, session.DecoderReason);
        BuildContactStrip(session);
        LendRollFiles(session);
        await ShowFrameAsync(load, current);
    }

    // ---- roll navigation ------------------------------------------------------------------

    Task StepAsync(int delta)
    {
        // Stepping past either end of the roll is a no-op, not a wrap.
        var session = Roll;
        if (session is null) return Task.CompletedTask;

        var target = session.Index + delta;
        return target < 0 || target >= session.Frames.Count ? Task.CompletedTask : MoveToAsync(target, delta);
    }

    async Task MoveToAsync(int index, int delta = 0)
    {
        // The index is checked again because the roll may have closed or changed between the key
        // press and this call.
        var session = Roll;
        if (session is null || index < 0 || index >= session.Frames.Count) return;

        // Bank what this frame was left as before the decode overwrites the working frame, so a
        // frame arrives where its maker left it.
        if (_frame is { } leaving) session.Remember(CurrentAdjustments(), leaving.Geometry);

        // The epoch is taken after the leaving frame is banked, so a failure below still keeps
        // what the operator set on it.
        var load = _state.BeginLoad();
        RenderLoading();
        LoadingText.Text = $"loading {session.Frames[index].FileName}...";

        RollFrameLoad frame;
        try
        {
            // Adjacent steps go forward or back; anything else is a jump.
            frame = delta > 0 ? await session.StepForwardAsync()
                  : delta < 0 ? await session.StepBackAsync()
                  : await session.JumpToAsync(index);
        }
        catch (Exception failed)
        {
            // The error is worded by direction: a step names its neighbour, a jump names the file.
            if (!_state.IsCurrent(load)) return;
            RenderError(load, delta > 0 ? "the next frame" : delta < 0 ? "the previous frame"
                                       : session.Frames[index].FileName, failed.Message);
            // The roll position is redrawn because the session may already have moved its index
            // before the load failed.
            UpdateRollStatus();
            return;
        }

        // A step overtaken by another step or an open is dropped here, before it touches the
        // sliders.
        if (!_state.IsCurrent(load)) return;
        await ShowFrameAsync(load, frame);
    }

    /// <summary>
    /// Only call with a load that is still current and after _session is set; the entry is read
    /// from the session's current index, not from the frame passed in.
    /// </summary>
    async Task ShowFrameAsync(Epoch load, RollFrameLoad frame)
    {
        var entry = _session!.Current;

        _frame = frame.Frame;
        _fileName = entry.FileName;
        _decodeMs = frame.DecodeMs;
        _analyzeMs = frame.BuildMs;

        // _measured is set before ApplyAdjustments, because the reset button is enabled by
        // comparing the knobs against it.
        _measured = entry.Analysis.Measured;
        ApplyAdjustments(entry.Adjustments);
        ShowFilmBaseProvenance(frame.Frame.Analysis.FilmBase);

        UpdateRollStatus();
        OnCurrentFrameChanged();

        await RunRenderAsync();

        // The load ends only after the first render, so the dock stays held while the preview is
        // still blank.
        _state.EndLoad(load, shown: true);
        PaintDock();
    }

    /// <summary>Shows the roll half of the toolbar: which frame is open, the verdicts and the roll's warnings.</summary>
    void UpdateRollStatus()
    {
        var roll = Roll;
        if (roll is null)
        {
            RollPanel.IsVisible = false;
            ExportButton.IsVisible = false;
            ContactSheetButton.IsVisible = false;
            return;
        }

        RollPanel.IsVisible = true;
        RollPositionText.Text = $"frame {roll.Index + 1} / {roll.Frames.Count}";

        ExportButton.IsVisible = true;
        ContactSheetButton.IsVisible = true;
        UpdateVerdictStatus();

        RollNoticeText.Text = string.Join("\n", roll.Warnings.Select(warning => warning.Message));
        RollNoticeText.IsVisible = roll.Warnings.Count > 0;
        UpdateCellMarkers();
    }

    /// <summary>Lets go of the open roll and hides the roll toolbar.</summary>
    void CloseSession()
    {
        // Any export is cancelled and the state closed before the session is disposed, so nothing
        // still running writes through a disposed session.
        _state.CancelExport();
        _state.Closed();
        _rollOpen?.Cancel();
        _rollOpen = null;
        ShowDecoder(null, null);
        // The session is disposed before the contact strip and lent files drop, and is null from
        // here on, so late callbacks see no roll.
        _session?.Dispose();
        _session = null;
        DropContactStrip();
        LendRollFiles(null);
        RollPanel.IsVisible = false;
        RollNoticeText.IsVisible = false;
        PaintDock();
    }

    // ---- save -----------------------------------------------------------------------------

    async Task SaveAsync()
    {
        if (_frame is null || _session is not { } session) return;

        // With no write permit, saving does nothing, and no dialog is shown.
        var permit = _license.Permit;
        if (permit is null) return;

        // A save is an export of the current frame alone, and the run is expected to report
        // exactly one saved path.
        int[] current = [session.Index];
        var choice = await ChooseExportAsync("Save", session, current, permit);
        if (choice is not var (chosen, destination)) return;

        await WriteHeldAsync("rendering...", async () =>
        {
            // A pending debounced render is flushed first, so the knobs the operator sees are the
            // ones saved.
            if (_debounceTimer.IsEnabled)
            {
                _debounceTimer.Stop();
                await RunRenderAsync();
            }

            // The current knobs are banked before the run, which renders from the session and not
            // from the sliders.
            session.Remember(CurrentAdjustments(), session.Current.Geometry);

            var result = await ExportRun.RunAsync(session, current, _renderer,
                chosen.PositiveFormat(permit), chosen.Options, destination, true);
            // Exactly one saved path means success. A null result or none saved reads as failed,
            // listing any failures, or as "cancelled" when there are none.
            return result?.Saved is [var path]
                ? (StatusOkBrush, $"saved {Path.GetFileName(path)}")
                : (StatusErrorBrush, $"save failed: {(result is { Failures.Count: > 0 } ? string.Join("; ", result.Failures) : "cancelled")}");
        }, failed => $"save failed: {failed.Message}");
    }

    /// <summary>
    /// Holds the dock for a write that has to finish, says what is being made, and reports the
    /// outcome. Both ways the write can fail, a message and an exception, are answered here, so the
    /// busy status is never left standing.
    /// </summary>
    async Task WriteHeldAsync(string busy, Func<Task<(IBrush, string)>> write, Func<Exception, string> failed)
    {
        // The dock epoch is taken before writing starts; if the roll closes or changes during the
        // write, the final status is not shown over the new roll.
        var dock = _state.Dock;
        _state.BeginWriting();
        PaintDock();
        ShowWriteStatus(StatusBusyBrush, busy);

        (IBrush brush, string text) outcome;
        try
        {
            outcome = await write();
        }
        catch (Exception error)
        {
            outcome = (StatusErrorBrush, failed(error));
        }
        finally
        {
            // EndWriting runs on both success and exception, so the dock is always released.
            _state.EndWriting();
            PaintDock();
        }

        if (_state.IsCurrent(dock)) ShowWriteStatus(outcome.brush, outcome.text);
    }

    void ShowWriteStatus(IBrush brush, string text)
    {
        WriteStatusText.Foreground = brush;
        WriteStatusText.Text = text;
        WriteStatusText.IsVisible = true;
    }

    /// <summary>
    /// What is being written, in what format and where, asked in the export dialog. Collisions are
    /// counted against the chosen destination as well as the format.
    /// </summary>
    async Task<(ExportSettings, Destination)?> ChooseExportAsync(string verb, ISession session,
        IReadOnlyList<int> frames, WritePermit permit)
    {
        // The Photos side is worked out once and shared by the offer and the resolved destination,
        // so both agree.
        var photos = PhotosFor(session);

        var settings = await this.ShowDialogAsync<ExportSettings?>(ExportDialog.For(new(
            Verb: verb,
            Settings: _exportSettings,
            Destinations: DestinationOfferFor(session, photos),
            CountCollisions: (format, destination) =>
                DestinationAt(destination) is { } folder
                    ? ExportRun.CountCollisions(session, frames, ExportSettings.FormatFor(format, permit), folder) : 0,
            FrameCount: frames.Count)));
        // A cancelled dialog leaves the remembered settings as they were.
        if (settings is not { } chosen) return null;

        // The settings are saved to disk on every confirmed dialog, before writing starts.
        RememberExportSettings(chosen);
        return (chosen, DestinationFor(chosen, session, photos));
    }

    /// <summary>The Photos side of this roll, or null when no library is open.</summary>
    Destination.Photos? PhotosFor(ISession session)
        => PhotoLibrary is { } library ? Destination.Photos.For(session, library) : null;

    /// <summary>Where a write may go: the two folders the roll already has, a folder of the operator's own, Photos.</summary>
    DestinationOffer DestinationOfferFor(ISession session, Destination.Photos? photos)
        => new(
            RollFolder: session.RollFolder,
            DefaultDestination: session.PositivesFolder,
            PickFolder: PickDestinationPathAsync,
            FolderAt: DestinationAt,
            PhotosAlbum: photos?.Album);

    /// <summary>
    /// Where the chosen settings write on this roll: Photos when chosen and available, else the
    /// chosen folder, else the roll's positives folder.
    /// </summary>
    Destination DestinationFor(ExportSettings chosen, ISession session, Destination.Photos? photos)
        => chosen.ToPhotos && photos is not null
            ? photos
            : (string.IsNullOrEmpty(chosen.Destination) ? null : DestinationAt(chosen.Destination))
              ?? new Destination.Folder(session.PositivesFolder);

    /// <summary>
    /// Opens the folder picker for the export dialog and remembers the pick under its path, where
    /// <see cref="DestinationAt"/> finds it again.
    /// </summary>
    async Task<string?> PickDestinationPathAsync()
    {
        if (await PickDestinationAsync() is not { } folder) return null;

        // A later pick of the same path replaces the earlier one.
        _pickedDestinations[folder.Path] = folder;
        return folder.Path;
    }

    /// <summary>
    /// What a write may go to at this path: a folder picked in this sitting, or else the folder
    /// found at the path.
    /// </summary>
    Destination.Folder? DestinationAt(string? path)
        => _pickedDestinations.GetValueOrDefault(path!) ?? UnpickedDestination(path);

    /// <summary>Writes the contact sheet from the rendered frames, held like any write.</summary>
    async Task ContactSheetAsync()
    {
        // No sheet while the state forbids one, which also covers a write already in progress.
        if (Roll is not { } session || !_state.CanMakeContactSheet) return;

        // The visible frame is banked so the sheet renders it as shown, not as it was last stored.
        if (_frame is { } framed) session.Remember(CurrentAdjustments(), framed.Geometry);

        var photos = PhotosFor(session);
        var chosen = await this.ShowDialogAsync<ExportSettings?>(ContactSheetDialog.For(new(
            Settings: _exportSettings,
            Destinations: DestinationOfferFor(session, photos),
            FrameCount: session.Frames.Count)));
        if (chosen is null) return;

        var destination = DestinationFor(chosen, session, photos);
        await WriteHeldAsync("making contact sheet...", async () =>
        {
            var result = await ContactSheetRun.RunAsync(session, destination);
            return result.Failures.Count > 0
                ? (StatusErrorBrush, $"contact sheet: {string.Join("; ", result.Failures)}")
                : (StatusOkBrush, $"contact sheet written: {string.Join(", ", result.Saved)}");
        }, failed => $"contact sheet failed: {failed.Message}");
    }

    // ---- adjustments ----------------------------------------------------------------------

    void OnSliderDragged()
    {
        // Changes made in code through SetControlsSilently do not count as drags.
        if (_suppressControlEvents || _frame is null) return;

        // The reading follows the drag at once, where the preview has to wait out the debounce.
        if (TickLive()) return;

        // Stop then Start restarts the debounce interval, so rapid drags render once after they
        // settle.
        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    void ResetAdjustments()
    {
        if (_frame is null || _session is null) return;

        // Reset also restores the auto detents to the measured values, undoing any RetakeAuto.
        _session.Current.Auto = (_measured.Contrast, _measured.Exposure);
        ApplyAdjustments(_measured);
        _debounceTimer.Stop();
        _ = RunRenderAsync();
    }

    /// <summary>
    /// Recomputes this frame's auto contrast or auto exposure against the knobs as they stand, and
    /// replaces what that axis resets to.
    /// </summary>
    void RetakeAuto(Slider slider, Func<(double Contrast, double Exposure), double> axis)
    {
        // A disabled slider means the dock is held, so the retake is ignored.
        if (_frame is null || _session is null || !slider.IsEnabled) return;

        var entry = _session.Current;
        // Auto is recomputed against every current knob, so the other axis's present setting is
        // taken into account.
        var retaken = entry.Analysis.AutoFor(CurrentAdjustments());
        // Only the axis of the slider given is replaced; the other keeps its stored auto.
        entry.Auto = slider == ContrastSlider
            ? (retaken.Contrast, entry.Auto.Exposure)
            : (entry.Auto.Contrast, retaken.Exposure);

        var value = axis(retaken);
        // The detent moves before the value, so the readout shows "auto" for the new value.
        SliderDetent.SetDetent(slider, value);
        slider.Value = value;
        ShowReadouts();
    }

    void OnViewportResized()
    {
        // In the live view the print re-fits itself, so no re-render is queued on resize.
        if (_live) return;
        if (_frame is not { } frame) return;

        var (width, height) = FitPreviewSize(frame);
        // A re-render is queued only when the fitted pixel size actually changes.
        if (width == _previewWidth && height == _previewHeight) return;

        _debounceTimer.Stop();
        _debounceTimer.Start();
    }

    /// <summary>The preview size for this frame in the viewport, in physical pixels.</summary>
    (int Width, int Height) FitPreviewSize(IDensitySource frame)
        => PreviewSize.Fit(frame.Width, frame.Height,
            PreviewViewport.Bounds.Width * RenderScaling, PreviewViewport.Bounds.Height * RenderScaling);

    /// <summary>
    /// The adjustment sliders: the three film-base offsets, the two point trims, and the four print
    /// controls.
    /// </summary>
    Slider[] BaseOffsetSliders => [BaseRedSlider, BaseGreenSlider, BaseBlueSlider];
    Slider[] PointTrimSliders => [BlackPointSlider, WhitePointSlider];

    Slider[] PrintSliders =>
        [
            ExposureSlider, ContrastSlider, ShadowsSlider, HighlightsSlider,
        ];

    Slider[] AdjustmentSliders =>
        [
            .. BaseOffsetSliders, .. PointTrimSliders, .. PrintSliders,
        ];

    static void Bound(Slider slider, double limit, double step)
    {
        // The range is symmetric about zero, and the detent sits at zero.
        slider.Minimum = -limit;
        slider.Maximum = limit;
        slider.Value = 0;
        slider.SmallChange = step;
        slider.TickFrequency = step;
        SliderDetent.SetDetent(slider, 0);
    }

    /// <summary>The nine sliders with their numeric readouts and formats, shared by the constructor and
    /// <see cref="ShowReadouts"/> so model values and displayed numbers always agree.</summary>
    Readout[] Readouts =>
        [
            new(BaseRedSlider, BaseRedValue, Hundredths, true),
            new(BaseGreenSlider, BaseGreenValue, Hundredths, true),
            new(BaseBlueSlider, BaseBlueValue, Hundredths, true),
            new(BlackPointSlider, BlackPointValue, Hundredths, true),
            new(WhitePointSlider, WhitePointValue, Hundredths, true),
            new(ExposureSlider, ExposureValue, Hundredths, true),
            new(ContrastSlider, ContrastValue, Whole, true),
            new(ShadowsSlider, ShadowsValue, Whole, false),
            new(HighlightsSlider, HighlightsValue, Whole, false),
        ];

    void ShowReadouts()
    {
        foreach (var readout in Readouts)
            ShowReadout(readout);
    }

    void ShowReadout(Readout readout)
    {
        var value = readout.Slider.Value;
        // Exact equality is meant here: values set through SetDetent land on the detent exactly.
        var atDetent = value == SliderDetent.GetDetent(readout.Slider);
        // At its detent a slider that resets to an automatic value reads as auto.
        readout.Text.Text = atDetent && readout.AutoAtDetent ? "auto" : value.ToString(readout.Format);
        readout.Text.Foreground = (IBrush)Application.Current!.FindResource(atDetent ? "DockMutedBrush" : "DockAccentBrush")!;
    }

    void UpdateResetEnabled()
    {
        // Reset stays disabled while the knobs still equal the measured values.
        ResetButton.IsEnabled = _state.CanAdjust && CurrentAdjustments() != _measured;
    }

    FrameAdjustments CurrentAdjustments() => new(
        new Density(BaseRedSlider.Value, BaseGreenSlider.Value, BaseBlueSlider.Value),
        BlackPointSlider.Value, WhitePointSlider.Value,
        ContrastSlider.Value, ExposureSlider.Value,
        ShadowsSlider.Value, HighlightsSlider.Value);

    /// <summary>"Export", or "Export N" while a selection stands, so the dock always says what the click takes.</summary>
    string ExportButtonLabel
        => Roll is { PickedCount: > 0 } session ? $"Export {session.PickedCount}" : "Export";

    void RememberExportSettings(ExportSettings settings)
    {
        _exportSettings = settings;
        settings.Save(ExportSettings.DefaultPath);
    }

    void SetEveryVerdict(bool pick)
    {
        if (Roll is not { } session) return;

        if (pick) session.PickAll(); else session.ClearVerdicts();
        UpdateVerdictStatus();
        UpdateCellMarkers();
    }

    /// <summary>The two-way verdict count, and with it the dock: the exports wait for at least one pick.</summary>
    void UpdateVerdictStatus()
    {
        if (Roll is not { } session) { VerdictText.Text = string.Empty; return; }

        var picked = session.PickedCount;
        // Frames with no verdict are counted in neither total.
        var rejected = session.Frames.Count(frame => frame.Verdict == Verdict.Rejected);
        VerdictText.Text = $"{picked} picked, {rejected} rejected";

        _state.Verdicts(picked);
        PaintDock();
    }

    /// <summary>
    /// Holds the dock to what the roll state lets through, and relabels the export with the
    /// selection behind it.
    /// </summary>
    void PaintDock()
    {
        SaveButton.IsEnabled = _state.CanSave;

        // While an export runs, the same button cancels it.
        ExportButton.Content = _state.Exporting ? "Cancel" : ExportButtonLabel;
        ExportButton.IsEnabled = _state.CanExport || _state.CanCancelExport;

        ContactSheetButton.IsEnabled = _state.CanMakeContactSheet;

        foreach (var slider in AdjustmentSliders) slider.IsEnabled = _state.CanAdjust;
        UpdateResetEnabled();

        foreach (var button in GeometryButtons) button.IsEnabled = _state.CanTurn;

        PickAllButton.IsEnabled = _state.CanJudge;
        ClearVerdictsButton.IsEnabled = _state.CanJudge;
    }

    Button[] GeometryButtons => [RotateLeftButton, RotateRightButton, FlipButton];

    /// <summary>
    /// Turns this frame, or all of them: the whole roll when <see cref="_turnWholeRoll"/> is armed.
    /// The render re-traces this frame, and only when the turn still stands.
    /// </summary>
    async Task TurnAsync(Func<FrameGeometry, FrameGeometry> turn)
    {
        if (_frame is not { } framed || _session is not { } session) return;

        // The whole-roll arm is spent on any turn, including one that does not go through.
        var wholeRoll = _turnWholeRoll && Roll is not null;
        _turnWholeRoll = false;

        var epoch = _state.BeginTurn(wholeRoll);
        PaintDock();
        _debounceTimer.Stop();

        var turning = System.Diagnostics.Stopwatch.StartNew();
        IDensitySource oriented;
        try
        {
            // The whole roll is checked again because it may have closed since the flag was read.
            oriented = wholeRoll && Roll is { } roll
                ? await roll.OrientAllAsync(turn)
                : await session.OrientAsync(turn(framed.Geometry));
        }
        catch (Exception failed)
        {
            // A stale failure shows nothing; only a turn still current reports an error.
            var stillCurrent = _state.EndTurn(epoch, turned: false);
            PaintDock();
            if (stillCurrent) RenderFailed(failed.Message);
            return;
        }

        var turnCurrent = _state.EndTurn(epoch, turned: true);
        PaintDock();
        if (!turnCurrent)
        {
            // If the roll closed or changed during the turn, the result is dropped.
            if (_session != session || _frame is not { } meanwhile) return;

            // A whole-roll turn may have turned this frame too, so it takes the ordinary path below.
            if (!wholeRoll)
            {
                // A single-frame turn that was overtaken keeps the frame's own geometry and only
                // banks the knobs.
                session.Remember(CurrentAdjustments(), meanwhile.Geometry);
                return;
            }
        }

        _frame = oriented;
        _analyzeMs = turning.Elapsed.TotalMilliseconds;
        // The knobs are banked with the new geometry, so returning to this frame keeps the turn.
        session.Remember(CurrentAdjustments(), oriented.Geometry);
        if (Roll is { } current)
        {
            LayoutContactCells();
            if (wholeRoll) InvalidateEveryCell();
            else InvalidateCell(current.Index);
        }
        await RunRenderAsync();
    }

    void ApplyAdjustments(FrameAdjustments adjustments)
    {
        // Detents are set before the values, so readouts judge auto against this frame's auto
        // values.
        if (_session is not null) SliderDetent.SetDetent(ExposureSlider, _session.Current.Auto.Exposure);
        if (_session is not null) SliderDetent.SetDetent(ContrastSlider, _session.Current.Auto.Contrast);

        // Set silently, so loading a frame starts no drag and no debounce.
        SetControlsSilently(() =>
        {
            BaseRedSlider.Value = adjustments.BaseOffset.R;
            BaseGreenSlider.Value = adjustments.BaseOffset.G;
            BaseBlueSlider.Value = adjustments.BaseOffset.B;
            BlackPointSlider.Value = adjustments.BlackPoint;
            WhitePointSlider.Value = adjustments.WhitePoint;
            ExposureSlider.Value = adjustments.Exposure;
            ContrastSlider.Value = adjustments.Contrast;
            ShadowsSlider.Value = adjustments.Shadows;
            HighlightsSlider.Value = adjustments.Highlights;
        });

        ShowReadouts();
        UpdateResetEnabled();
    }

    void ShowFilmBaseProvenance(FilmBase filmBase)
    {
        // A measured base names its rebate edge when one was found; otherwise the base was
        // inferred.
        FilmBaseProvenanceText.Text = filmBase.Provenance == FilmBaseProvenance.Measured
            ? filmBase.Edge is { } edge
                ? $"measured, {edge.ToString().ToLowerInvariant()} rebate"
                : "measured"
            : "inferred, no rebate";
    }

    /// <summary>
    /// Resolves the frame's analysis against the current adjustments, renders at preview size, and
    /// unless superseded, shows it. A no-op when no frame is open.
    /// </summary>
    async Task<bool> RunRenderAsync()
    {
        if (_frame is null) return false;
        // The live path bypasses the bitmap render entirely.
        if (_live) return await RunLiveAsync();

        // Each preview takes its own epoch and token, and a newer preview cancels or outdates this
        // one.
        var preview = _state.BeginPreview();
        var frame = _frame;
        var parameters = frame.Analysis.Resolve(CurrentAdjustments());
        WriteableBitmap? bitmap;
        double ms;
        var (width, height) = FitPreviewSize(frame);

        try
        {
            // The outstanding count lets the contact strip wait while a preview runs; it is pumped
            // on every exit.
            _previewsOutstanding++;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bitmap = await _renderer.RenderPreviewAsync(frame, parameters, width, height, preview.Token);
            ms = sw.Elapsed.TotalMilliseconds;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception failed)
        {
            if (_state.EndPreview(preview.Epoch, landed: false))
                RenderFailed(failed.Message);
            return false;
        }
        finally
        {
            _previewsOutstanding--;
            PumpContactStrip();
        }

        // A superseded result is disposed, not shown.
        if (!_state.EndPreview(preview.Epoch, bitmap is not null))
        {
            bitmap?.Dispose();
            return false;
        }

        if (bitmap is null)
        {
            RenderFailed("no render engine could produce a preview");
            return false;
        }

        Console.WriteLine($"[Render] preview {width}x{height} in {ms:F1}ms " +
                           $"(anchor={parameters.Anchor:F2}, grade={parameters.GradeR:F1})");
        _previewWidth = width;
        _previewHeight = height;
        ApplyPicture(bitmap, parameters, ms);
        return true;
    }

    /// <summary>
    /// The live flavour of a render: the densities are prepared once per frame, and only the
    /// print parameters are re-applied per slider tick.
    /// </summary>
    async Task<bool> RunLiveAsync()
    {
        var preview = _state.BeginPreview();
        var frame = _frame!;

        var bakeTimer = System.Diagnostics.Stopwatch.StartNew();
        PrintShader? baked = null;

        // The bake runs again only for a new frame or when the live picture has been lost;
        // otherwise a tick only reapplies parameters.
        if (!ReferenceEquals(_liveFrame, frame) || !LivePrint.HasPicture)
        {
            try
            {
                // Off the UI thread: the oriented frame, re-expressed at the capped preview
                // resolution and ready to re-trace per tick.
                baked = await Task.Run(() => new PrintShader(DisplayDensity.Of(frame, 2560)));
            }
            catch (Exception failed)
            {
                if (_state.EndPreview(preview.Epoch, landed: false))
                    RenderFailed(failed.Message);
                return false;
            }
        }

        var bakeMs = bakeTimer.Elapsed.TotalMilliseconds;

        // A stale bake is released rather than shown, so a later frame's picture is never
        // overwritten.
        if (!_state.EndPreview(preview.Epoch, landed: true))
        {
            baked?.Release();
            return false;
        }

        var parameters = frame.Analysis.Resolve(CurrentAdjustments());
        if (baked is not null)
        {
            LivePrint.Show(baked, parameters);
            _liveFrame = frame;
            Console.WriteLine($"[Render] live {baked.Width}x{baked.Height} built in {bakeMs:F1}ms");
        }
        else
        {
            LivePrint.Parameters = parameters;
        }

        // There is no bitmap in live mode; the time passed is the bake time, which is near zero on
        // a plain tick.
        ApplyPicture(null, parameters, bakeMs);
        return true;
    }
}
