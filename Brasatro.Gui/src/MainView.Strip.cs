using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging.Loading;

namespace Brasatro.Gui;

public partial class MainView : UserControl
{
    /// <summary>The strip's inner margin on each side, as MainView.axaml sets it on ContactCellPanel.</summary>
    private const double StripMargin = 6.0;

    private RecentRolls _recentRolls = RecentRolls.Load(RecentRolls.DefaultPath);

    // ---- the picture ----------------------------------------------------------------------

    /// <summary>Blanks the picture while a file or frame loads, and holds the dock.</summary>
    private void RenderLoading()
    {
        // The old frame goes with its picture, so a render queued for it cannot paint over the
        // loading text.
        _frame = null;
        _debounceTimer.Stop();
        ClearPicture();
        LoadingText.Text = "loading...";
        LoadingText.IsVisible = true;
        ErrorText.IsVisible = false;
        PaintDock();
    }

    /// <summary>Says why <paramref name="name"/> did not open, and ends the load with nothing shown.</summary>
    private void RenderError(Epoch load, string name, string message)
    {
        ClearPicture();
        LoadingText.IsVisible = false;
        ErrorText.Text = $"could not open {name}: {message}";
        ErrorText.IsVisible = true;
        // An open that failed leaves nothing open; a step that failed leaves its roll.
        if (_session is null) FileNameText.Text = "no file open";
        _state.EndLoad(load, shown: false);
        PaintDock();
    }

    /// <summary>The view with nothing open.</summary>
    private void RenderEmpty()
    {
        ClearPicture();
        LoadingText.IsVisible = false;
        ErrorText.IsVisible = false;
        FileNameText.Text = "no file open";
        StatusText.Text = string.Empty;
        PaintDock();
    }

    /// <summary>A frame that is open but could not be drawn; the knobs stay, so another try is a drag away.</summary>
    private void RenderFailed(string message)
    {
        ClearPicture();
        LoadingText.IsVisible = false;
        ErrorText.Text = $"could not render {_fileName}: {message}";
        ErrorText.IsVisible = true;
    }

    /// <summary>
    /// Shows a finished render: the bitmap, or with none the live print already holding it; the
    /// timings; the histogram; and the strip's current cell, which follows the knobs.
    /// </summary>
    private void ApplyPicture(WriteableBitmap? bitmap, RenderParameters parameters, double ms)
    {
        var previous = _currentBitmap;
        _currentBitmap = bitmap;
        PreviewImage.Source = bitmap;
        if (!ReferenceEquals(previous, bitmap)) previous?.Dispose();
        PreviewImage.IsVisible = bitmap is not null;
        LivePrint.IsVisible = bitmap is null;
        LoadingText.IsVisible = false;
        ErrorText.IsVisible = false;

        FileNameText.Text = _fileName;
        StatusText.Text = $"decode  {_decodeMs,8:F1} ms\nanalyse {_analyzeMs,8:F1} ms\n"
                          + $"{(bitmap is null ? "live" : "render")}{ms,12:F1} ms";
        if (_frame is { } frame) PrintHistogramView.Show(frame, parameters);

        if (Roll is not { } roll || _cells is not { } cells) return;
        // Only a change made on this frame re-draws its cell; arriving on a frame draws nothing new.
        if (_lastParametersIndex == roll.Index && _lastParameters != parameters)
            cells.Retune(roll.Index);
        (_lastParameters, _lastParametersIndex) = (parameters, roll.Index);
        PumpContactStrip();
    }

    private void ClearPicture()
    {
        PreviewImage.Source = null;
        _currentBitmap?.Dispose();
        _currentBitmap = null;
        ClearLivePrint();
        PrintHistogramView.Clear();
    }

    /// <summary>
    /// Re-applies the knobs to the live print at once; false when there is no live picture of
    /// this frame to tune, and the debounced render has to make one.
    /// </summary>
    private bool TickLive()
    {
        if (!_live || _frame is not { } frame || !ReferenceEquals(_liveFrame, frame) || !LivePrint.HasPicture)
            return false;

        var stopwatch = Stopwatch.StartNew();
        var parameters = frame.Analysis.Resolve(CurrentAdjustments());
        LivePrint.Parameters = parameters;
        ApplyPicture(null, parameters, stopwatch.Elapsed.TotalMilliseconds);
        return true;
    }

    private void ClearLivePrint()
    {
        LivePrint.Clear();
        _liveFrame = null;
    }

    /// <summary>Sets controls without their change handlers starting a drag or a render.</summary>
    private void SetControlsSilently(Action set)
    {
        _suppressControlEvents = true;
        try { set(); }
        finally { _suppressControlEvents = false; }
    }

    /// <summary>Gives a frame the verdict, or takes it off when the frame already has it.</summary>
    private void SetVerdict(int index, Verdict verdict)
    {
        if (Roll is not { } roll) return;

        roll.ToggleVerdict(index, verdict);
        UpdateVerdictStatus();
        UpdateCellMarkers();
    }

    /// <summary>Where the pickers start: the folder BRASATRO_TEST_DATA names, when there is one.</summary>
    private async Task<IStorageFolder?> TryGetTestDataFolderAsync()
    {
        try
        {
            return Environment.GetEnvironmentVariable("BRASATRO_TEST_DATA") is { Length: > 0 } path && Directory.Exists(path)
                ? await StorageProvider.TryGetFolderFromPathAsync(path)
                : null;
        }
        catch (Exception)
        {
            // A start folder is a convenience: without one the picker opens where it likes.
            return null;
        }
    }

    // ---- recent rolls ---------------------------------------------------------------------

    /// <summary>Puts an opened roll first in the list, saves the list and offers it.</summary>
    private void RememberRoll(string name, string folder)
    {
        // A plain path is this platform's whole access, so there is no bookmark to keep.
        _recentRolls = _recentRolls.Remembered(new RecentRoll(name, folder, string.Empty));
        _recentRolls.Save(RecentRolls.DefaultPath);
        ShowRecentRolls();
    }

    /// <summary>The Recent rolls button, shown once the list holds a roll; each entry opens its roll again.</summary>
    private void ShowRecentRolls()
    {
        RecentRollsButton.IsVisible = _recentRolls.Rolls.Count > 0;
        var menu = new MenuFlyout();
        foreach (var roll in _recentRolls.Rolls)
        {
            var item = new MenuItem { Header = roll.Name };
            ToolTip.SetTip(item, roll.Path);
            item.Click += async (_, _) => await OpenRollAsync(RollLocation.OfPath(roll.Path), roll.Name);
            menu.Items.Add(item);
        }
        RecentRollsButton.Flyout = menu;
    }

    // ---- the contact strip ----------------------------------------------------------------

    private void WireContactStrip()
    {
        ContactCellPanel.PointerPressed += OnContactPointerPressed;
        ContactCellPanel.PointerMoved += (sender, e) => OnContactPointerMoved(sender!, e);
        ContactCellPanel.PointerReleased += OnContactPointerReleased;
        ContactCellPanel.PointerCaptureLost += (_, _) =>
        {
            if (_dragTarget is null) return;
            _dragTarget = null;
            UpdateCellMarkers();
        };
        // Tunnelled, so the wheel scrolls the strip sideways before the scroller reads it as vertical.
        ContactScroller.AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            ContactScroller.Offset = new Vector(
                Math.Max(0, ContactScroller.Offset.X - (e.Delta.Y + e.Delta.X) * WheelStep), 0);
            // The strip stays where the operator put it until the frame changes.
            _manualScroll = true;
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        ContactStripCheckBox.IsCheckedChanged += (_, _) =>
        {
            ShowContactStrip();
            LayoutContactCells();
        };

        // A strip dragged taller re-renders its cells once the drag pauses, not at every step.
        _stripResizeTimer = new DispatcherTimer { Interval = DebounceInterval };
        _stripResizeTimer.Tick += (_, _) =>
        {
            _stripResizeTimer.Stop();
            LayoutContactCells();
        };
        ContactStripPanel.SizeChanged += (_, _) =>
        {
            _stripResizeTimer.Stop();
            _stripResizeTimer.Start();
        };
    }

    /// <summary>
    /// A press on a cell's badge picks the frame or takes the pick off; anywhere else on a cell it
    /// starts a drag that moves to the cell it is released on.
    /// </summary>
    private void OnContactPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Roll is null || !e.GetCurrentPoint(ContactCellPanel).Properties.IsLeftButtonPressed) return;
        if (CellAt(e.GetPosition(ContactCellPanel).X) is not { } cell) return;

        e.Handled = true;
        var picture = _cellViews[cell].Picture;
        var at = e.GetPosition(picture);
        var target = e.Pointer.Type == PointerType.Touch ? ContactStrip.MinTouchTarget : 0;
        if (ContactStrip.IsOnBadge(at.X, at.Y, picture.Width, picture.Height, target))
        {
            if (_state.CanJudge) SetVerdict(cell, Verdict.Picked);
            return;
        }

        _dragTarget = cell;
        e.Pointer.Capture(ContactCellPanel);
        UpdateCellMarkers();
    }

    /// <summary>One cell per frame of the roll, empty until <see cref="PumpContactStrip"/> draws it.</summary>
    private void BuildContactStrip(RollSession session)
    {
        DropContactStrip();
        _cells = new ContactCells<WriteableBitmap>(session.Frames.Count);
        _cellCancellation = new CancellationTokenSource();
        (_lastParameters, _lastParametersIndex) = (null, -1);

        for (var index = 0; index < session.Frames.Count; index++)
        {
            var picture = new Image { Stretch = Avalonia.Media.Stretch.Uniform };
            var badgeText = new TextBlock
            {
                Foreground = BadgeTextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var badge = new Border
            {
                Child = badgeText,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(ContactStrip.BadgeMargin),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            var number = new TextBlock
            {
                Text = (index + 1).ToString(),
                FontSize = 10,
                Height = CellChrome - 2 * CellBorderThickness,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 2, 0, 0),
            };
            var stack = new StackPanel();
            stack.Children.Add(new Panel { Children = { picture, badge } });
            stack.Children.Add(number);
            var container = new Border
            {
                Child = stack,
                BorderThickness = new Thickness(CellBorderThickness),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(container, session.Frames[index].FileName);

            _cellViews.Add(new ContactCellView(container, picture, number, badge, badgeText));
            ContactCellPanel.Children.Add(container);
        }

        ShowContactStrip();
        LayoutContactCells();
        UpdateCellMarkers();
    }

    /// <summary>Takes the strip down: its cells, their pictures and any render still to come.</summary>
    private void DropContactStrip()
    {
        _cellCancellation?.Cancel();
        _cellCancellation = null;
        foreach (var view in _cellViews) view.Picture.Source = null;
        _cellViews.Clear();
        ContactCellPanel.Children.Clear();
        _cells?.Dispose();
        _cells = null;
        _dragTarget = null;
        // A cell still rendering holds the printer; it lets go of the old roll's print on its next
        // source instead.
        if (!_cellRendering) _cellPrinter.Dispose();
        ShowContactStrip();
    }

    /// <summary>Shows the strip's row while a roll is open and the Contact strip box is ticked.</summary>
    private void ShowContactStrip()
    {
        var shown = _cells is not null && ContactStripCheckBox.IsChecked == true;
        ContactStripPanel.IsVisible = ContactSplitter.IsVisible = shown;
        var row = ImageArea.RowDefinitions[2];
        row.Height = new GridLength(!shown ? 0
            : row.Height.Value > 0 ? row.Height.Value : DefaultCellHeight + CellChrome + 2 * StripMargin);
    }

    /// <summary>
    /// Sizes every cell to the strip's height (capped so no contact is blown up), each at its
    /// frame's turned aspect; a new height discards the cells, to be drawn again at it.
    /// </summary>
    private void LayoutContactCells()
    {
        if (Roll is not { } roll || _cells is not { } cells || !ContactStripPanel.IsVisible) return;

        var sizes = roll.Frames.Select(frame => frame.Contact is { } contact
            ? frame.Geometry.SizeOf(Brasatro.Core.ColorTransform.PixelRect.WholeFrame(contact.Width, contact.Height))
            : (Width: 0, Height: 0)).ToArray();
        var cap = ContactStrip.MaxCellHeight(sizes.Where(size => size.Height > 0), RenderScaling);
        var height = Math.Clamp(ImageArea.RowDefinitions[2].Height.Value - 2 * StripMargin - CellChrome,
            MinCellHeight, Math.Max(MinCellHeight, cap));

        if (cells.SetHeight((int)Math.Round(height * RenderScaling)))
            for (var index = 0; index < _cellViews.Count; index++) ShowCell(index);

        var badge = ContactStrip.BadgeSize(height);
        for (var index = 0; index < _cellViews.Count; index++)
        {
            var view = _cellViews[index];
            view.Picture.Height = height;
            view.Picture.Width = ContactStrip.CellWidth(height, sizes[index].Width, sizes[index].Height);
            view.Badge.Width = view.Badge.Height = badge;
            view.BadgeText.FontSize = badge * 0.6;
        }

        if (!_manualScroll) ScrollToCurrent();
        PumpContactStrip();
    }

    private void InvalidateCell(int index)
    {
        if (_cells is not { } cells) return;
        cells.Invalidate(index);
        ShowCell(index);
        PumpContactStrip();
    }

    private void InvalidateEveryCell()
    {
        if (_cells is not { } cells) return;
        for (var index = 0; index < cells.Count; index++)
        {
            cells.Invalidate(index);
            ShowCell(index);
        }
        PumpContactStrip();
    }

    /// <summary>A cell's picture is whatever the cells hold for it now, so none shows a disposed bitmap.</summary>
    private void ShowCell(int index)
    {
        if (_cells is { } cells && index < _cellViews.Count) _cellViews[index].Picture.Source = cells[index];
    }

    /// <summary>
    /// The cell borders (the frame shown, the drag's target, a frame that would not open), the
    /// verdict badges and the wash on a rejected frame.
    /// </summary>
    private void UpdateCellMarkers()
    {
        if (Roll is not { } roll || _cellViews.Count != roll.Frames.Count) return;

        var failed = roll.Warnings.OfType<RollWarning.FrameFailed>().Select(warning => warning.Index).ToHashSet();
        for (var index = 0; index < _cellViews.Count; index++)
        {
            var view = _cellViews[index];
            var verdict = roll.Frames[index].Verdict;
            view.Container.BorderBrush = index == roll.Index ? CellCurrentBrush
                : index == _dragTarget ? CellTargetBrush
                : failed.Contains(index) ? CellFailedBrush
                : CellIdleBrush;
            view.Container.Background = verdict == Verdict.Rejected ? CellRejectedBrush : CellIdleBrush;
            view.Picture.Opacity = verdict == Verdict.Rejected ? RejectedOpacity : 1.0;
            view.Number.Foreground = failed.Contains(index) ? CellFailedBrush : CellNumberBrush;
            view.Badge.Background = verdict switch
            {
                Verdict.Picked => BadgePickedBrush,
                Verdict.Rejected => BadgeRejectedBrush,
                _ => BadgeIdleBrush,
            };
            view.BadgeText.Text = verdict switch
            {
                Verdict.Picked => "✓",
                Verdict.Rejected => "✕",
                _ => string.Empty,
            };
        }
    }

    /// <summary>
    /// Starts the next cell the strip wants, one at a time and only while no preview runs: the
    /// contact, turned as its frame, printed with its frame's knobs (the shown frame's as they
    /// stand) on the CPU, then stored and shown.
    /// </summary>
    private void PumpContactStrip()
    {
        if (_cells is not { } cells || Roll is not { } roll || _cellCancellation is not { } cancellation
            || _cellRendering || _previewsOutstanding > 0 || !ContactStripPanel.IsVisible)
            return;
        if (cells.Issue() is not { } request) return;

        var frame = roll.Frames[request.Index];
        var parameters = request.Index == _lastParametersIndex && _lastParameters is { } shown
            ? shown
            : frame.Analysis.Resolve(frame.Adjustments);
        _cellRendering = true;
        _ = RenderCellAsync(cells, request, frame.Contact, frame.Geometry, parameters, cancellation.Token);
    }

    private async Task RenderCellAsync(ContactCells<WriteableBitmap> cells, ContactCellRequest request,
        ContactFrame? contact, FrameGeometry geometry, RenderParameters parameters, CancellationToken cancellationToken)
    {
        WriteableBitmap? bitmap = null;
        try
        {
            var pixels = await Task.Run(() =>
            {
                var source = (contact ?? throw new InvalidOperationException("no contact image")).Oriented(geometry);
                var width = (int)Math.Max(1, Math.Round(ContactStrip.CellWidth(request.Height, source.Width, source.Height)));
                return _cellPrinter.Render(source, parameters, width, request.Height);
            }, cancellationToken);
            bitmap = PreviewBitmap.From(pixels);
        }
        catch (OperationCanceledException) { }
        catch (Exception failed)
        {
            Console.WriteLine($"[Strip] cell {request.Index + 1} not drawn: {failed.Message}");
        }
        finally
        {
            _cellRendering = false;
        }

        // A strip taken down meanwhile gets nothing; the cell's own strip keeps only a current result.
        if (!ReferenceEquals(cells, _cells)) bitmap?.Dispose();
        else if (bitmap is null) cells.Fail(request);
        else
        {
            cells.Store(request, bitmap);
            ShowCell(request.Index);
        }
        PumpContactStrip();
    }

    /// <summary>The strip follows the frame shown: its cell is drawn first and scrolled into view.</summary>
    private void OnCurrentFrameChanged()
    {
        if (Roll is not { } roll || _cells is not { } cells) return;

        cells.Current = roll.Index;
        _manualScroll = false;
        ScrollToCurrent();
        PumpContactStrip();
    }

    /// <summary>Scrolls the current cell into view once the strip has been laid out.</summary>
    private void ScrollToCurrent() => Dispatcher.UIThread.Post(() =>
    {
        if (_manualScroll || Roll is not { } roll || roll.Index >= _cellViews.Count) return;
        var cell = _cellViews[roll.Index].Container;
        if (cell.TranslatePoint(default, ContactScroller) is not { } at) return;
        ContactScroller.Offset = new Vector(ContactStrip.OffsetToShow(
            at.X, cell.Bounds.Width, ContactScroller.Offset.X, ContactScroller.Viewport.Width), 0);
    }, DispatcherPriority.Background);
}
