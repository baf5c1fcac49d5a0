/*
 * Exports the roll's picked frames and shows modal dialogs for this view. An export call either
 * cancels the run in progress or, given a roll, at least one picked frame and a license permit,
 * asks for settings and a destination. It then brackets the run with a token from the shared
 * state, reports progress in the status text and paints a final status. The state is checked
 * against the dock captured at the start, so a run outliving a new load leaves the new status
 * alone. Dialogs show in a window of their own when the view sits in a window, otherwise in the
 * view's overlay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Brasatro.Core.ColorTransform;
using Brasatro.Core.Licensing;
using Brasatro.Licensing;

namespace Brasatro.Gui;

public partial class MainView : UserControl
{
    // a slider plus its value readout
    private sealed record Readout(Slider Slider, TextBlock Text, string Format, bool AutoAtDetent);
    // a contact cell's controls
    private sealed record ContactCellView(Border Container, Image Picture, TextBlock Number,
        Border Badge, TextBlock BadgeText);
    /// <summary>
    /// Quietly returns when there is no roll, nothing is picked or no permit is held, since the
    /// output format is derived from the permit.
    /// </summary>
    private async Task RunExportAsync()
    {
        // a second click while an export runs cancels it, after this frame, rather than racing it
        if (_state.Exporting)
        {
            _state.CancelExport();
            PaintDock();
            WriteStatusText.Text = "cancelling after this frame...";
            return;
        }
        if (Roll is not { } roll)
        {
            return;
        }
        if (roll.PickedCount == 0 || _license.Permit is not { } permit)
        {
            return;
        }
        if (_frame is { } frame)
        {
            // The shown frame's current adjustments and geometry are handed to the roll before the
            // picked frames are read for export.
            roll.Remember(CurrentAdjustments(), frame.Geometry);
        }
        _debounceTimer.Stop();
        var pickedFrames = roll.PickedFrames;
        // The count is taken once and used in every message, e.g. "cancelled: 2 of 5 frames
        // exported".
        var total = pickedFrames.Count;
        var chosen = await ChooseExportAsync("Export", roll, pickedFrames, permit);
        if (chosen is not { } choice)
        {
            return;
        }
        var (settings, destination) = choice;
        // The dock is captured before the run begins, so the IsCurrent checks below compare
        // against the export's own starting state.
        var dock = _state.Dock;
        // This token is later passed to EndExport, which closes this run in the finally block.
        var stopToken = _state.BeginExport();
        PaintDock();
        WriteStatusText.Foreground = StatusBusyBrush;
        WriteStatusText.Text = $"exporting... 0/{total}";
        WriteStatusText.IsVisible = true;
        // Progress<T> captures the UI thread's synchronization context here, so the handler may
        // touch controls.
        var progress = new Progress<ExportProgress>(report =>
        {
            // a frame finishing after a cancel or a new load must not report over the new status
            if (_state.IsCurrent(dock) && report.FileName is { Length: > 0 } name)
            {
                // Completed counts finished frames, so with 2 of 5 done the message reads "(3/5)".
                WriteStatusText.Text = $"exporting {name} ({report.Completed + 1}/{report.Total})";
            }
        });
        using var renderCancel = new CancellationTokenSource();
        ExportResult? summary = null;
        Exception? stopped = null;
        try
        {
            summary = await ExportRun.RunAsync(roll, pickedFrames, _renderer,
                settings.PositiveFormat(permit), settings.Options, destination,
                populateCache: false, progress, stopToken, renderCancel.Token);
        }
        catch (Exception e)
        {
            // Any exception is held and shown as a failure only after the export state is ended
            // below.
            stopped = e;
        }
        finally
        {
            // Runs whether the export finished, was cancelled or threw, so the dock is repainted
            // out of its exporting state.
            _state.EndExport(stopToken);
            PaintDock();
        }
        if (!_state.IsCurrent(dock))
        {
            return;   // a new load began - its status text must not be painted over
        }
        // A thrown error wins, then a cancelled summary, then failures joined with "; ", otherwise
        // success naming the destination.
        if (stopped is not null)
        {
            WriteStatusText.Foreground = StatusErrorBrush;
            WriteStatusText.Text = $"export failed: {stopped.Message}";
        }
        else if (summary is not null)
        {
            (WriteStatusText.Foreground, WriteStatusText.Text) = summary is { Cancelled: true }
                ? (StatusBusyBrush,
                    $"cancelled: {summary.Saved.Count} of {total} frames exported")
                : summary.Failures is { Count: > 0 } failures
                    ? (StatusErrorBrush,
                        $"exported {summary.Saved.Count} of {total} frames; " +
                        string.Join("; ", failures))
                    : (StatusOkBrush,
                        $"exported {summary.Saved.Count} frames to {destination.Name}");
        }
        WriteStatusText.IsVisible = true;
    }
    // shows the dialog in a window of its own when hosted in one, otherwise over this view
    private async Task<T?> ShowDialogAsync<T>(DialogView<T> dialog) where T : class
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            var host = new Window
            {
                Title = dialog.Title,
                Content = dialog,
                Background = dialog.Background,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };
            // closing the dialog window answers it with nothing, so the await below ends
            host.Closed += (_, _) => dialog.Close(null);
            // The task is kept but not awaited yet, as it completes only when the window closes:
            // the answer is awaited, the host closed, and then this task awaited.
            var dialogClosed = host.ShowDialog(window);
            T? answer = await dialog.Answer;
            host.Close();
            await dialogClosed;
            return answer;
        }
        // Overlay path; the finally block hides and empties the overlay even if the answer faults.
        OverlayFrame.Child = dialog;
        OverlayLayer.IsVisible = true;
        try
        {
            return await dialog.Answer;
        }
        finally
        {
            OverlayLayer.IsVisible = false;
            OverlayFrame.Child = null;
        }
    }
}
