/*
 * Hosts the main window's controls. The constructor sets slider bounds and wires buttons, slider
 * readouts and geometry gestures to their handlers. It also sets up a self-stopping debounce timer
 * that starts a render, and it starts licensing, the GPU worker and the update check. A
 * single-file open takes a load token from the dock state, closes the old session, opens and loads
 * the new file, and installs it only while that token is still current. Closing cancels any roll
 * open, abandons the dock state, gives the renderer five seconds to shut down, then disposes the
 * transport and GPU worker client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brasatro.Core;
using Brasatro.Core.ColorTransform;
using Brasatro.Core.Licensing;
using Avalonia.Controls.Primitives;
using Brasatro.Imaging.Loading;
using Brasatro.Imaging.Saving;
using Brasatro.Imaging;
using Brasatro.Licensing;

namespace Brasatro.Gui;

// The view behind the main window: builds every render and loads every file
// off the UI thread, debounces live slider input, and draws both the live
// preview and the Contact Strip.
public partial class MainView : UserControl
{
    private readonly DispatcherTimer _debounceTimer;

    private readonly DockState _state;
    private WriteableBitmap? _currentBitmap;
    private IDensitySource? _liveFrame;
    private IDensitySource? _frame;
    /// <summary>
    /// Custom format with positive;negative;zero sections: 0.254 shows as +0.25, -0.1 as -0.10, and
    /// zero as 0.00 with no sign.
    /// </summary>
    private const string Hundredths = "+0.00;-0.00;0.00";
    /// <summary>
    /// Same three sections at whole-number precision: 12.4 shows as +12 and -3 as -3.
    /// </summary>
    private const string Whole = "+0;-0;0";
    // Whether the next turn applies to the whole roll: set by a long press,
    // or by Shift held on a geometry button.
    private bool _turnWholeRoll;
    private const double CellChrome = 22.0;
    private const double DefaultCellHeight = 120.0;
    private const double WheelStep = 60.0;
    private const double CellBorderThickness = 2.0;
    private const double RejectedOpacity = 0.35;
    private GpuWorkerClient? _gpuWorkerClient;
    /// <summary>
    /// Every render goes through this serialized wrapper around the CPU renderer; CloseAsync
    /// disposes it under a five-second limit.
    /// </summary>
    private readonly SerializedGradeRenderer _renderer = new(new CpuGradeRenderer());
    private LicenseState _license = LicenseAtStartup();
    /// <summary>
    /// Live view starts on only when the print shader reports no reason for being unavailable; the
    /// LivePrint.Unavailable handler can turn it off later.
    /// </summary>
    private bool _live = PrintShader.Unavailable is null;
    private FrameAdjustments _measured = FrameAdjustments.Neutral;
    private readonly DensityCache _densityCache = NewDensityCache();
    /// <summary>
    /// Read once, when the view is built, from the default settings path.
    /// </summary>
    private ExportSettings _exportSettings = ExportSettings.Load(ExportSettings.DefaultPath);
    // A destination chosen in the export dialog, by picking a folder in the
    // file manager.
    private readonly Dictionary<string, Destination.Folder> _pickedDestinations = new();
    // The current file, as the caption shows it.
    private string _fileName = String.Empty;
    // The installed session — a SINGLE FILE open or a roll. `Roll` is the
    // roll the contact-sheet strip shows — none over a single file.
    private ISession? _session;
    /// <summary>
    /// Null both when no session is installed and when the session is a single file.
    /// </summary>
    private RollSession? Roll => _session as RollSession;
    // An open that is not the current one stops fetching at once — the
    // window no longer wants it, and neither does the drive under it.
    private CancellationTokenSource? _rollOpen;

    private double _decodeMs, _analyzeMs;
    private readonly ContactPrinter _cellPrinter = new();
    private int _previewWidth, _previewHeight;
    private readonly List<ContactCellView> _cellViews = new();
    private int _lastParametersIndex = -1;
    private bool _suppressControlEvents;
    private static double MinCellHeight => 0.0;
    private ContactCells<WriteableBitmap>? _cells;
    private CancellationTokenSource? _cellCancellation;
    private bool _cellRendering;
    private int _previewsOutstanding;
    private RenderParameters? _lastParameters;
    private int? _dragTarget;
    private bool _manualScroll;
    private DispatcherTimer? _stripResizeTimer;
    private readonly Brasatro.Licensing.Activation _activation =
        Brasatro.Licensing.Activation.ForThisInstall();
    private readonly AppUpdater _updater = new();
    private readonly FrameTransport _transport = new();

    private bool _closed;
    private TopLevel? _keyRoot;

    public MainView()
    {
        // Must run before anything below touches the named sliders and buttons.
        InitializeComponent();
        // The dock state is told once, here, whether the startup license allows writing.
        _state = new DockState(_license.CanWrite);

        foreach (var slider in BaseOffsetSliders)
            Bound(slider, 0.3, 0.01);
        foreach (var slider in PointTrimSliders)
            Bound(slider, 0.3, 0.01);
        Bound(ExposureSlider, 1.0, 0.01);
        Bound(ContrastSlider, 100.0, 1.0);
        Bound(ShadowsSlider, 100.0, 1.0);
        Bound(HighlightsSlider, 100.0, 1.0);

        // A DispatcherTimer repeats until stopped, so stopping it inside Tick makes each pause in
        // slider input produce exactly one render.
        _debounceTimer = new DispatcherTimer { Interval = DebounceInterval };
        _debounceTimer.Tick += (_, _) =>
        {
            _debounceTimer.Stop();
            RunRenderAsync();
        };

        // Each handler awaits its own task, so a long open, save or export never blocks the UI
        // thread while it runs.
        OpenButton.Click += async (_, _) => await OpenAndLoadAsync();
        OpenFolderButton.Click += async (_, _) => await OpenRollAsync();
        SaveButton.Click += async (_, _) => await SaveAsync();
        ExportButton.Click += async (_, _) => await RunExportAsync();
        ContactSheetButton.Click += async (_, _) => await ContactSheetAsync();
        // Both buttons share one method: true marks every frame picked, false clears every
        // verdict.
        PickAllButton.Click += (_, _) => SetEveryVerdict(true);
        ClearVerdictsButton.Click += (_, _) => SetEveryVerdict(false);

        foreach (var readout in Readouts)
        {
            // A foreach variable is fresh on each pass, so every lambda updates its own slider's
            // readout before rechecking the reset button and feeding the debounce.
            readout.Slider.ValueChanged += (_, _) =>
            {
                ShowReadout(readout);
                UpdateResetEnabled();
                OnSliderDragged();
            };
        }
        // Fills the readouts with the starting slider values before any change arrives.
        ShowReadouts();
        ResetButton.Click += (_, _) => ResetAdjustments();
        // Double-tapping a slider restores its automatic value, retaken for the current adjustments.
        ExposureSlider.DoubleTapped += (_, _) => RetakeAuto(ExposureSlider, auto => auto.Exposure);
        ContrastSlider.DoubleTapped += (_, _) => RetakeAuto(ContrastSlider, auto => auto.Contrast);

        // Each button passes a geometry transform; _turnWholeRoll, set by the handlers below,
        // decides whether it reaches one frame or the whole roll.
        RotateLeftButton.Click += async (_, _) => await TurnAsync(g => g.RotatedCounterClockwise());
        RotateRightButton.Click += async (_, _) => await TurnAsync(g => g.RotatedClockwise());
        FlipButton.Click += async (_, _) => await TurnAsync(g => g.Flipped());

        foreach (var button in GeometryButtons)
        {
            // Started sets the flag and Cancelled clears it; Completed leaves it set, so the click
            // that ends a long press still turns the whole roll.
            button.AddHandler(InputElement.HoldingEvent, (_, e) =>
            {
                if (e.HoldingState == HoldingState.Started)
                    _turnWholeRoll = true;
                else if (e.HoldingState == HoldingState.Cancelled)
                    _turnWholeRoll = false;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Tunnel routing runs this before the button handles the press, so every new press
            // resets the flag from Shift and clears a previous long press before any Click.
            button.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                _turnWholeRoll = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            }, RoutingStrategies.Tunnel);
            // Keyboard activation follows the same rule: Shift held when the key goes down turns
            // the whole roll.
            button.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                _turnWholeRoll = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            }, RoutingStrategies.Tunnel);
        }

        PreviewViewport.SizeChanged += (_, _) => OnViewportResized();
        // When live printing fails mid-session, the view logs the reason, falls back to preview
        // rendering, clears the live print and renders at once so the image does not go stale.
        LivePrint.Unavailable += reason =>
        {
            Console.WriteLine("[Render] live view unavailable, rendering previews: " + reason);
            _live = false;
            ClearLivePrint();
            RunRenderAsync();
        };
        // An unavailable shader already left _live false in its initializer, so this only logs the
        // reason.
        if (PrintShader.Unavailable is { } unavailable)
            Console.WriteLine("[Render] live view unavailable, rendering previews: " + unavailable);

        WireContactStrip();
        ShowRecentRolls();
        WireShortcuts();
        // Null shows just the product name and version; RenderEmpty then draws the empty state
        // before the platform work starts.
        ShowDecoder(null);
        RenderEmpty();
        StartPlatform();
    }

    private void ShowDecoder(string? decoder, string? reason = null)
    {
        // With a decoder D and reason R the caption reads "Brasatro Film <version> · D (R)";
        // without a reason it reads "Brasatro Film <version> · D".
        VersionText.Text = decoder is null
            ? "Brasatro Film " + BuildInfo.Version
            : reason is null
                ? "Brasatro Film " + BuildInfo.Version + " · " + decoder
                : $"Brasatro Film {BuildInfo.Version} · {decoder} ({reason})";
    }

    private static LicenseState LicenseAtStartup() => LicenseCheck.AtStartup();

    // Decoded frames are held up to sixteen GiB.
    private static DensityCache NewDensityCache() =>
        new(null, null, null, DensityCache.CeilingBytes);

    /// <summary>
    /// The GPU worker setup and the update check are called without awaiting, so the constructor
    /// returns before they finish.
    /// </summary>
    private void StartPlatform()
    {
        LicenseButton.Click += async (_, _) => await ChangeLicenseAsync();
        ShowLicenseState();
        InitializeGpuWorkerAsync();
        CheckForUpdateAsync();
    }

    /// <summary>
    /// Falls back to Control when there is no application or platform settings to ask.
    /// </summary>
    private static KeyModifiers CommandModifiers =>
        Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.Control;

    private async Task<(RollLocation, string)?> PickRollAsync()
    {
        var start = await TryGetTestDataFolderAsync();
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Open a folder as a Roll",
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });
        // A cancelled picker, or a folder with no local path, yields null and nothing opens.
        if (folders.Count == 0 || folders[0].Path.LocalPath is not { } path)
            return null;
        // Trimming a trailing separator makes GetFileName return the folder's own name:
        // "/photos/roll1/" gives "roll1".
        return (RollLocation.OfPath(path), System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar)));
    }

    private void LendRollFiles(IDensityFileSource? files)
    {
        // Passing null withdraws the files from the transport.
        _transport.Files = files;
    }

    private async Task<Destination.Folder?> PickDestinationAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Export to",
            AllowMultiple = false,
        });
        // Only a non-empty local path becomes a destination; cancelling or picking storage without
        // a local path gives null.
        return folders.Count > 0 && folders[0].TryGetLocalPath() is { Length: > 0 } path
            ? new Destination.Folder(path, null)
            : null;
    }

    private Destination.Folder UnpickedDestination(string path) => new(path, null);

    /// <summary>
    /// Always null in this view.
    /// </summary>
    private IPhotoLibrary? PhotoLibrary => null;

    private void ClosingPlatform()
    {
        _closed = true;
        _updater.ApplyAtExit();
    }

    private async Task ClosedPlatformAsync()
    {
        // The transport is disposed before the GPU worker client, which is skipped if it was never
        // created.
        await _transport.DisposeAsync();
        if (_gpuWorkerClient != null)
            await _gpuWorkerClient.DisposeAsync();
    }

    public async Task CloseAsync()
    {
        ClosingPlatform();
        // Cancels any roll still opening before the dock state is abandoned and the renderer is
        // torn down.
        _rollOpen?.Cancel();
        _state.Abandon();
        try
        {
            // WaitAsync throws TimeoutException after five seconds; the catch logs it, so closing
            // carries on to ClosedPlatformAsync even if renderer disposal hangs or fails.
            await _renderer.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception e)
        {
            Console.WriteLine("Renderer teardown did not finish: " + e.Message);
        }
        await ClosedPlatformAsync();
    }

    /// <summary>
    /// Falls back to 1.0 while the view is not attached to a top level.
    /// </summary>
    private double RenderScaling => TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;

    /// <summary>
    /// Throws if the view is not yet attached to a top level.
    /// </summary>
    private IStorageProvider StorageProvider => TopLevel.GetTopLevel(this)!.StorageProvider;

    private async Task OpenAndLoadAsync()
    {
        var start = await TryGetTestDataFolderAsync();
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open a raw or standard image file",
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });
        if (files.Count == 0 || files[0].Path.LocalPath is not { } path)
            return;
        await OpenFileAsync(path);
    }

    private async Task OpenFileAsync(string path)
    {
        // Each later step checks this token, so a newer open started while this one awaits wins
        // and this one quietly backs out.
        var load = _state.BeginLoad();
        RenderLoading();
        CloseSession();
        LoneFileSession? session = null;
        RollFrameLoad frame;
        try
        {
            // This single-file open takes no cancellation token, unlike roll opens, which go
            // through _rollOpen.
            session = await LoneFileSession.OpenAsync(RollLocation.OfPath(path), null, CancellationToken.None);
            frame = await session.LoadCurrentAsync(CancellationToken.None);
        }
        catch (Exception e)
        {
            // The session is still null if OpenAsync itself threw; the error is drawn only while
            // this load is current, named by the file's name alone.
            session?.Dispose();
            if (_state.IsCurrent(load))
                RenderError(load, System.IO.Path.GetFileName(path), e.Message);
            return;
        }
        // A superseded load disposes its session instead of installing it over the newer one.
        if (!_state.IsCurrent(load))
        {
            session.Dispose();
            return;
        }
        _session = session;
        _state.Opened(false);
        ShowDecoder(session.DecoderDescription, session.DecoderReason);
        // The load token travels on so that showing the frame can also give way to a newer open.
        await ShowFrameAsync(load, frame);
    }
}
