/*
 * Shows an Avalonia dialog that edits a copy of an ExportSettings value and closes with that
 * value, merged with the chosen destination, or with null on Cancel. Each user edit builds a new
 * settings record with `with` and then calls WriteControls, which redraws every control from that
 * record. The _updating flag stops the change events raised by that redraw from writing back and
 * looping. The For factory applies a request before the dialog is shown, and the summary line is
 * refreshed after every redraw and every destination change.
 */
using Avalonia.Controls;
using Brasatro.Imaging.Saving;

namespace Brasatro.Gui;

/// <summary>Asks the format, the encoding options and the destination for a batch of frames.</summary>
public partial class ExportDialog : DialogView<ExportSettings>
{
    /// <summary>
    /// A row's position in each table is its combo-box index; RowOf and ValueAt convert between
    /// values and indexes.
    /// </summary>
    private static readonly (ExportFormat Format, string Name)[] Formats =
    [
        (ExportFormat.Tiff, "TIFF (16-bit, archival)"),
        (ExportFormat.Jpeg, "JPEG"),
    ];

    private static readonly (TiffCompression Compression, string Name)[] Compressions =
    [
        (TiffCompression.Deflate, "Zip (deflate)"),
        (TiffCompression.Lzw, "LZW"),
        (TiffCompression.None, "None"),
    ];

    private static readonly (int Depth, string Name)[] Depths = [(16, "16-bit"), (8, "8-bit")];

    /// <summary>
    /// Set only while WriteControls assigns control values, so the selection and value handlers
    /// return early.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Placeholder until Apply runs; because its collision counter is null, UpdateSummary never
    /// counts overwrites for it.
    /// </summary>
    private ExportDialogRequest _request = new("Export", ExportSettings.Default,
        new DestinationOffer(null, string.Empty, null, null, null), null, 1);
    private ExportSettings _settings = ExportSettings.Default;

    public ExportDialog()
    {
        InitializeComponent();
        FormatBox.ItemsSource = Formats.Select(row => row.Name).ToArray();
        TiffCompressionBox.ItemsSource = Compressions.Select(row => row.Name).ToArray();
        TiffDepthBox.ItemsSource = Depths.Select(row => row.Name).ToArray();
        FormatBox.SelectionChanged += (_, _) => OnFormatChanged();
        PresetList.SelectionChanged += (_, _) => OnPresetChanged();
        TiffCompressionBox.SelectionChanged += (_, _) => OnAdvancedChanged();
        TiffDepthBox.SelectionChanged += (_, _) => OnAdvancedChanged();
        DeflateLevelBox.ValueChanged += (_, _) => OnAdvancedChanged();
        JpegQualityBox.ValueChanged += (_, _) => OnAdvancedChanged();
        DestinationPicker.Changed += UpdateSummary;
        CancelButton.Click += (_, _) => Close(null);
        // The destination is merged into the settings only here, at confirmation time.
        ConfirmButton.Click += (_, _) => Close(DestinationPicker.Into(_settings));
    }

    public static ExportDialog For(ExportDialogRequest request)
    {
        var dialog = new ExportDialog();
        dialog.Apply(request);
        return dialog;
    }

    private void Apply(ExportDialogRequest request)
    {
        _request = request;
        // The controls show the fitted settings, while the destination picker is given the
        // request's settings as passed in.
        _settings = request.Settings.FittedToEncoder();
        Title = request.Verb;
        ConfirmButton.Content = request.Verb;
        DestinationPicker.Show(request.Destinations, request.Settings);
        WriteControls();
    }

    /// <summary>Loads <see cref="_settings"/> into the controls. Programmatic, so it must not fire the handlers that write back into <see cref="_settings"/>.</summary>
    private void WriteControls()
    {
        _updating = true;
        FormatBox.SelectedIndex = RowOf(Formats, _settings.Format);
        var tiff = _settings.Format == ExportFormat.Tiff;
        TiffOptions.IsVisible = tiff;
        JpegOptions.IsVisible = !tiff;

        var options = _settings.Options;
        TiffCompressionBox.SelectedIndex = RowOf(Compressions, options.TiffCompression);
        TiffDepthBox.SelectedIndex = RowOf(Depths, options.TiffDepth);
        // When the device's deflate range is fixed, the box is disabled and the label names the
        // single level.
        var deflate = PositiveFormat.TiffDeflateLevels();
        DeflateLevelBox.Minimum = deflate.Min;
        DeflateLevelBox.Maximum = deflate.Max;
        DeflateLevelBox.Value = options.TiffDeflateLevel;
        JpegQualityBox.Value = options.JpegQuality;
        DeflateLevelBox.IsEnabled = options.TiffCompression == TiffCompression.Deflate && !deflate.IsFixed;
        DeflateLevelLabel.Text = deflate.IsFixed
            ? $"Deflate level ({deflate.Min}, the only level this device writes)"
            : $"Deflate level ({deflate.Min}–{deflate.Max})";
        DeflateTradeText.IsVisible = !deflate.IsFixed;

        var presets = EncodePresets.For(_settings.Format);
        PresetList.ItemsSource = presets.Select(preset => preset.Name).ToArray();
        var preset = EncodePresets.Find(_settings.Format, options);
        // An index of -1 clears the selection when the options match no preset, and
        // OnPresetChanged ignores -1.
        PresetList.SelectedIndex = preset is null ? -1 : presets.ToList().IndexOf(preset);
        PresetNoticeText.Text = preset is null ? "Custom — these values were set on the Advanced tab." : string.Empty;
        // Cleared before UpdateSummary so later user edits are handled again.
        _updating = false;
        UpdateSummary();
    }

    private void OnFormatChanged()
    {
        if (_updating) return;
        // The options are kept when the format changes, and the redraw swaps the visible panel and
        // the preset list.
        _settings = _settings with { Format = ValueAt(Formats, FormatBox.SelectedIndex) };
        WriteControls();
    }

    private void OnPresetChanged()
    {
        if (_updating || PresetList.SelectedIndex < 0) return;
        var presets = EncodePresets.For(_settings.Format);
        // Ignores an index outside the current preset list.
        if (PresetList.SelectedIndex >= presets.Count) return;
        _settings = _settings with { Options = presets[PresetList.SelectedIndex].Apply(_settings.Options) };
        WriteControls();
    }

    private void OnAdvancedChanged()
    {
        if (_updating) return;
        // All four advanced controls are read together, so editing one also stores the current
        // values of the others, including the hidden format's.
        _settings = _settings with
        {
            Options = _settings.Options with
            {
                TiffCompression = ValueAt(Compressions, TiffCompressionBox.SelectedIndex),
                TiffDepth = ValueAt(Depths, TiffDepthBox.SelectedIndex),
                TiffDeflateLevel = (int)(DeflateLevelBox.Value ?? _settings.Options.TiffDeflateLevel),
                JpegQuality = (int)(JpegQualityBox.Value ?? _settings.Options.JpegQuality),
            },
        };
        WriteControls();
    }

    /// <summary>
    /// A value missing from the table maps to row 0, so a depth of 12 would show as "16-bit".
    /// </summary>
    private static int RowOf<T>((T Item, string Name)[] rows, T value)
        => Math.Max(0, Array.FindIndex(rows, row => EqualityComparer<T>.Default.Equals(row.Item, value)));

    /// <summary>
    /// An out-of-range index, such as -1 when nothing is selected, falls back to the first row's
    /// value.
    /// </summary>
    private static T ValueAt<T>((T Item, string Name)[] rows, int index) => rows[index >= 0 && index < rows.Length ? index : 0].Item;

    /// <summary>
    /// Names what the Export button will do. Overwrites are counted here so a retained file is never replaced without the user having been told.
    /// </summary>
    private void UpdateSummary()
    {
        // A FrameCount of 1 gives "1 frame" and 3 gives "3 frames".
        var count = _request.FrameCount == 1 ? "1 frame" : $"{_request.FrameCount} frames";
        if (DestinationPicker.ToPhotos)
        {
            SummaryText.Text = $"{count} to add to Photos; nothing there will be replaced.";
            return;
        }
        var folder = DestinationPicker.Folder;
        var countCollisions = _request.CountCollisions;
        // Without a counter or a folder, the summary gives only the frame count.
        if (countCollisions is null || folder.Length == 0)
        {
            SummaryText.Text = $"{count} to write.";
            return;
        }
        // Collisions are counted again on every refresh, using the current format and folder.
        var overwrites = countCollisions(_settings.Format, folder);
        SummaryText.Text = overwrites == 0
            ? $"{count} to write; nothing at the destination will be replaced."
            : $"{count} to write; {overwrites} existing {(overwrites == 1 ? "file" : "files")} at the destination will be overwritten.";
    }
}
