using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Brasatro.Gui;

/// <summary>
/// Where a dialog's files go: the roll's positives folder (the offer's default), a folder of the user's own (the one
/// remembered from last time, or one picked now) or, where a photo library exists, Photos. A remembered folder that
/// cannot be reached now, or that is the roll itself, gives way to the default with a notice
/// (<see cref="ExportDestination.Resolve"/>); a picked folder that is the roll itself is refused, since the roll's
/// own folder never takes exports.
/// </summary>
public sealed class DestinationPicker : UserControl
{
    private static readonly IBrush NoticeBrush = new SolidColorBrush(Color.Parse("#C8A45C"));

    private readonly RadioButton _positives;
    private readonly RadioButton _own;
    private readonly RadioButton _photos;
    private readonly Button _choose = new() { Content = "Choose...", Padding = new(10, 3) };
    private readonly TextBlock _where = new() { FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#999999")), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _notice = new() { FontSize = 11, Foreground = NoticeBrush, TextWrapping = TextWrapping.Wrap, IsVisible = false };

    private DestinationOffer _offer = new(null, string.Empty);
    // The folder of the user's own, or null while there is none.
    private string? _ownFolder;
    // Set while Show loads the choices, so loading them raises no Changed.
    private bool _showing;

    /// <summary>Raised when the user changes where the files go.</summary>
    public event Action? Changed;

    public DestinationPicker()
    {
        // One group per picker: the radios sit in different panels.
        var group = "destination-" + Guid.NewGuid().ToString("N");
        _positives = new RadioButton { GroupName = group, Content = "The roll's positives folder", IsChecked = true };
        _own = new RadioButton { GroupName = group, Content = "A folder of my own", IsEnabled = false };
        _photos = new RadioButton { GroupName = group, IsVisible = false };
        foreach (var choice in new[] { _positives, _own, _photos })
            choice.IsCheckedChanged += (_, _) => { if (choice.IsChecked == true) OnChoice(); };
        _choose.Click += async (_, _) => await PickAsync();

        var own = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _own, _choose } };
        Content = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "DESTINATION", FontSize = 11, Foreground = new SolidColorBrush(Color.Parse("#777777")) },
                _positives, own, _photos, _where, _notice,
            },
        };
    }

    /// <summary>Whether the files go to Photos rather than a folder.</summary>
    public bool ToPhotos => _photos.IsChecked == true;

    /// <summary>The folder the files go to (when not <see cref="ToPhotos"/>).</summary>
    public string Folder => _own.IsChecked == true && _ownFolder is { } own ? own : _offer.DefaultDestination;

    /// <summary>Loads the choices <paramref name="offer"/> holds, starting on what <paramref name="settings"/> chose last time.</summary>
    public void Show(DestinationOffer offer, ExportSettings settings)
    {
        _offer = offer;
        var resolved = ExportDestination.Resolve(settings.Destination, offer.RollFolder ?? string.Empty, offer.DefaultDestination, offer.Reaches);
        _ownFolder = resolved.Folder == offer.DefaultDestination ? null : resolved.Folder;

        _showing = true;
        _photos.IsVisible = offer.PhotosAlbum is not null;
        _photos.Content = $"Photos, in the album \u201C{offer.PhotosAlbum}\u201D";
        _choose.IsVisible = offer.PickFolder is not null;
        (settings.ToPhotos && offer.PhotosAlbum is not null ? _photos : _ownFolder is not null ? _own : _positives).IsChecked = true;
        _showing = false;

        Say(ExportDestination.FallbackNotice(resolved.FellBack));
        Paint();
    }

    /// <summary>
    /// <paramref name="settings"/> with this choice. The positives folder is remembered as no folder at all (the empty
    /// string), so the next roll starts on its own positives folder rather than on this one's.
    /// </summary>
    public ExportSettings Into(ExportSettings settings) => settings with
    {
        ToPhotos = ToPhotos,
        Destination = _positives.IsChecked == true ? string.Empty : _ownFolder ?? string.Empty,
    };

    private void OnChoice()
    {
        Paint();
        if (!_showing) Changed?.Invoke();
    }

    private async Task PickAsync()
    {
        if (_offer.PickFolder is not { } pick || await pick() is not { Length: > 0 } path) return;
        if (_offer.RollFolder is { Length: > 0 } roll && ExportDestination.IsRollFolder(path, roll))
        {
            Say(ExportDestination.RollFolderRefusal);
            return;
        }
        Say(null);
        // Picking the positives folder itself is the default choice, not a folder of one's own.
        if (ExportDestination.IsRollFolder(path, _offer.DefaultDestination))
        {
            _ownFolder = null;
            if (_positives.IsChecked == true) OnChoice(); else _positives.IsChecked = true;
            return;
        }
        _ownFolder = path;
        if (_own.IsChecked == true) OnChoice(); else _own.IsChecked = true;
    }

    private void Paint()
    {
        _own.IsEnabled = _ownFolder is not null;
        _own.Content = _ownFolder is null ? "A folder of my own" : Path.GetFileName(Path.TrimEndingDirectorySeparator(_ownFolder));
        _where.IsVisible = !ToPhotos;
        _where.Text = Folder;
    }

    private void Say(string? notice)
    {
        _notice.Text = notice;
        _notice.IsVisible = notice is not null;
    }
}
