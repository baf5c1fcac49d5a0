using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Brasatro.Core;
using Brasatro.Core.Licensing;
using Brasatro.Imaging;

namespace Brasatro.Gui;

public partial class MainView : UserControl
{
    /// <summary>Pause before the heavy work, long enough that a run of clicks
    /// shows one frame rather than many.</summary>
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(120);

    private static readonly IBrush StatusBusyBrush = new SolidColorBrush(Color.Parse("#CCCCCC"));
    private static readonly IBrush StatusOkBrush = new SolidColorBrush(Color.Parse("#8FCB8F"));
    private static readonly IBrush StatusErrorBrush = new SolidColorBrush(Color.Parse("#FF8080"));

    // Roll-strip marker colours.
    private static readonly IBrush CellIdleBrush = new SolidColorBrush(Color.Parse("#2B2B2B"));
    private static readonly IBrush CellCurrentBrush = new SolidColorBrush(Color.Parse("#E0E0E0"));
    private static readonly IBrush CellTargetBrush = new SolidColorBrush(Color.Parse("#8A8A8A"));
    private static readonly IBrush CellFailedBrush = new SolidColorBrush(Color.Parse("#FF8080"));
    private static readonly IBrush CellNumberBrush = new SolidColorBrush(Color.Parse("#BBB"));

    // Verdict badge over a contact-strip cell, and the wash a rejected frame
    // gets.
    private static readonly IBrush BadgeIdleBrush = new SolidColorBrush(Color.Parse("#66000000"));
    private static readonly IBrush BadgePickedBrush = new SolidColorBrush(Color.Parse("#CC2F7A34"));
    private static readonly IBrush BadgeRejectedBrush = new SolidColorBrush(Color.Parse("#CC8B2F2F"));
    private static readonly IBrush BadgeTextBrush = new SolidColorBrush(Color.Parse("#EEE"));
    private static readonly IBrush CellRejectedBrush = new SolidColorBrush(Color.Parse("#5A3030"));

    /// <summary>Follows the pointer across the strip while a drag is held,
    /// and does nothing otherwise.</summary>
    private void OnContactPointerMoved(object sender, PointerEventArgs e)
    {
        var next = _dragTarget;
        if (next is null) return;
        // The drag target is only the gate; the cell under the pointer replaces it, and past the
        // last cell stays on the last one.
        next = CellAt(e.GetPosition(ContactCellPanel).X);
        // Markers are repainted only when the pointer crosses into another cell, not on every
        // move.
        if (next == _dragTarget) return;
        _dragTarget = next;
        UpdateCellMarkers();
    }

    /// <summary>
    /// Ends a drag, and moves to the cell it ended on unless that is the
    /// frame already shown.
    /// </summary>
    private void OnContactPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragTarget is not { } target)
        {
            return;
        }

        // Cleared before the release of capture and the repaint, so the markers drop the drag
        // highlight and later moves are ignored.
        _dragTarget = null;
        e.Pointer.Capture(null);
        UpdateCellMarkers();

        // Releasing on the frame already shown, or while navigation is blocked, only ends the
        // drag.
        if (Roll is not { } roll || target == roll.Index || !_state.CanNavigate)
        {
            return;
        }

        // Not awaited; the handler returns and the move runs on its own.
        _ = MoveToAsync(target);
    }

    /// <summary>The cell under horizontal <paramref name="x"/>, the last one
    /// past the end, or null when the strip is empty.</summary>
    private int? CellAt(double x)
    {
        if (_cellViews.Count == 0)
        {
            return null;
        }

        for (int cell = 0; cell < _cellViews.Count; cell++)
        {
            // Cells are read left to right, so the first whose right edge lies past x is the one
            // under it; anything left of the first cell counts as cell 0.
            if (x < _cellViews[cell].Container.Bounds.Right)
            {
                return cell;
            }
        }

        // To the right of the last cell, or over the padding at the end.
        return _cellViews.Count - 1;
    }

    /// <summary>
    /// Says what the copy on this machine may do, and offers activation or
    /// deactivation when an activation service is configured.
    /// </summary>
    private void ShowLicenseState()
    {
        var licensed = _license.Status is LicenseStatus.Licensed;
        LicenseButton.IsVisible = _activation.IsConfigured;
        LicenseButton.Content = licensed ? "Deactivate this machine..." : "Activate...";

        if (licensed)
        {
            // A licence with a sunset shows its own description, ahead of any day count.
            if (_license.Sunset is not null)
            {
                LicenseText.Foreground = StatusBusyBrush;
                LicenseText.Text = _license.Description;
                LicenseText.IsVisible = true;
                return;
            }

            // No day count means an unlimited licence, so nothing is shown.
            if (_license.DaysRemaining(DateTimeOffset.UtcNow) is not { } days)
            {
                LicenseText.IsVisible = false;
                return;
            }

            LicenseText.Foreground = StatusBusyBrush;
            // Singular only for exactly one day, as in "1 day left", "0 days left".
            LicenseText.Text = $"Beta licence: {days} day{(days == 1 ? "" : "s")} left.";
            LicenseText.IsVisible = true;
            return;
        }

        LicenseText.Foreground = StatusErrorBrush;
        // Without an activation service the user is told how else to get a licence, except when
        // the server is unknown, where the description stands alone.
        LicenseText.Text = _activation.IsConfigured || _license.Status is LicenseStatus.UntrustedKey
            ? _license.Description
            : _license.Description + " This build has no activation service to reach. "
                + "Reply to your purchase receipt and we will send you a licence file.";
        LicenseText.IsVisible = true;
    }

    /// <summary>
    /// Opens the activation dialog and applies the licence it returns. With
    /// nothing returned, everything stays as it was.
    /// </summary>
    private async Task ChangeLicenseAsync()
    {
        var wasLicensed = _license.Status is LicenseStatus.Licensed;
        var owner = (Window)TopLevel.GetTopLevel(this)!;
        var changed = await ActivationDialog.ShowAsync(owner, _activation, wasLicensed);
        // Null means the dialog was closed without a change.
        if (changed is null)
        {
            return;
        }

        // The licence is replaced before the state is told it may write, so the text, the state
        // and the dock all read the new licence.
        _license = changed;
        ShowLicenseState();
        _state.Licensed(_license.CanWrite);
        PaintDock();
    }

    /// <summary>
    /// Stages a newer build while the user works, and names it once there is
    /// something to install. The check itself is silent: with nothing to
    /// install, nothing is shown.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        var stagedVersion = await _updater.StageUpdateAsync();
        // A window closed during the download gets no text set on it.
        if (stagedVersion is null || _closed)
        {
            return;
        }

        UpdateText.Foreground = StatusBusyBrush;
        UpdateText.Text = "Version " + stagedVersion + " downloaded. It will be applied when you quit.";
        UpdateText.IsVisible = true;
    }

    /// <summary>
    /// Starts the GPU worker in the background and switches the renderer over
    /// to it once it is up. The window is already live and rendering on the
    /// CPU meanwhile, so a machine where the worker cannot start stays a
    /// working CPU session.
    /// </summary>
    private async Task InitializeGpuWorkerAsync()
    {
        try
        {
            var client = new GpuWorkerClient();
            // Kept before initialising, so the worker can be reached while it is still starting.
            _gpuWorkerClient = client;
            var outcome = await client.InitializeAsync();
            if (_closed)
            {
                // Raced a window close; take the worker back down rather than
                // leaving it running with no owner.
                await client.DisposeAsync();
                return;
            }

            // A worker from another build is named, so the fall back to the
            // CPU does not happen without a reason given.
            if (outcome == GpuWorkerStartup.VersionMismatch)
            {
                WorkerErrorText.Text = $"GPU renderer disabled: the worker next to this app is version {client.WorkerVersion ?? "unknown"}, "
                    + $"this app is {BuildInfo.Version}. Reinstall Brasatro Film to restore it. Rendering on the CPU until then.";
                WorkerErrorText.IsVisible = true;
            }

            if (outcome == GpuWorkerStartup.Ready)
            {
                // The GPU renderer is wrapped with a CPU one; the renderer in use is swapped in
                // place, so callers keep their reference.
                _renderer.Inner = new GpuFirstGradeRenderer(new GpuGradeRenderer(client, _transport), new CpuGradeRenderer());
            }
        }
        catch (Exception e)
        {
            // This task nobody awaits: the window stays live, rendering on the CPU.
            Console.WriteLine("Failed to initialize GPU worker: " + e.Message);
        }
    }

    /// <summary>
    /// Raises a button's click as a pointer would, but only when the button
    /// is enabled and visible; says whether it did.
    /// </summary>
    private static bool Press(Button button)
    {
        // Effective state, so a button disabled or hidden through a parent is not pressed either.
        if (!button.IsEffectivelyEnabled || !button.IsEffectivelyVisible)
        {
            return false;
        }

        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        return true;
    }

    private void WireShortcuts()
    {
        // The key handler goes on the top level, which is only known once attached, and comes off
        // on detach so a detached view takes no keys.
        AttachedToVisualTree += (_, _) =>
        {
            _keyRoot = TopLevel.GetTopLevel(this);
            _keyRoot?.AddHandler(KeyDownEvent, OnShortcutKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _keyRoot?.RemoveHandler(KeyDownEvent, OnShortcutKeyDown);
            _keyRoot = null;
        };

        // The platform's command modifier, spelled as the platform does, for
        // the tooltips.
        var modifier = CommandModifiers == KeyModifiers.Meta ? "⌘" : "Ctrl+";
        // The Shift sign that goes with the command modifier in the rotate tooltips, "⇧" with Meta
        // and "Shift+" otherwise.
        var whole = CommandModifiers == KeyModifiers.Meta ? "⇧" : "Shift+";
        ToolTip.SetTip(SaveButton, "Save (" + modifier + "S)");
        ToolTip.SetTip(ExportButton, "Export the picked frames of this Roll, with each frame's own adjustments (" + modifier + "E)");
        ToolTip.SetTip(RotateLeftButton, $"Rotate counter-clockwise ({modifier}[; Shift or {whole}{modifier}[: every frame in the Roll)");
        ToolTip.SetTip(RotateRightButton, $"Rotate clockwise ({modifier}]; Shift or {whole}{modifier}]: every frame in the Roll)");
    }

    /// <summary>
    /// Tunnelled, so the window's shortcuts are seen before a focused control
    /// handles the key: the command arrows, save, export, the rotations (with
    /// Shift, for the whole Roll), and P and X to pick or reject the frame
    /// shown.
    /// </summary>
    private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
    {
        // Nothing under the overlay answers to a key while it is shown.
        if (OverlayLayer.IsVisible)
        {
            return;
        }

        // Exact equality, so a chord with any extra modifier is not a command; Shift plus the
        // command modifier is taken only by the rotations and falls through to nothing else.
        var command = e.KeyModifiers == CommandModifiers;
        var wholeRoll = e.KeyModifiers == (CommandModifiers | KeyModifiers.Shift);

        if (command || wholeRoll)
        {
            Button? turn = e.Key switch
            {
                Key.OemOpenBrackets => RotateLeftButton,
                Key.OemCloseBrackets => RotateRightButton,
                _ => null,
            };
            if (turn != null)
            {
                // Read by the rotate handler when the pressed button raises its click, so it must
                // be set before Press is called.
                _turnWholeRoll = wholeRoll;
                // Handled only when the button actually fired; a disabled or hidden button leaves
                // the key to the focused control.
                e.Handled = Press(turn);
                return;
            }
        }

        if (command)
        {
            // Save and export go through their buttons, so they are gated as
            // the buttons are.
            Button? action = e.Key switch
            {
                Key.S => SaveButton,
                Key.E => ExportButton,
                _ => null,
            };
            if (action != null)
            {
                e.Handled = Press(action);
                return;
            }

            var step = e.Key switch
            {
                Key.Left => -1,
                Key.Right => 1,
                _ => 0,
            };
            // Left and right with the command modifier and nothing else; the key is left unhandled
            // while navigation is blocked, so a focused control still sees it.
            if (step == 0 || !_state.CanNavigate)
            {
                return;
            }

            e.Handled = true;
            _ = StepAsync(step);
            return;
        }

        // Past this point only a bare key counts, so Shift+P or Alt+X never judges a frame.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // A bare P or X in a text field is still a letter.
        if (e.Source is TextBox or NumericUpDown or AutoCompleteBox)
        {
            return;
        }

        var verdict = e.Key switch
        {
            Key.P => Verdict.Picked,
            Key.X => Verdict.Rejected,
            _ => Verdict.None,
        };
        // Verdict.None doubles as "not a verdict key", so any other bare key returns here
        // unhandled.
        if (verdict == Verdict.None || Roll is not { } roll || !_state.CanJudge)
        {
            return;
        }

        e.Handled = true;
        SetVerdict(roll.Index, verdict);
    }
}
