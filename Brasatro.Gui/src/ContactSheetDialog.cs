namespace Brasatro.Gui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

/// <summary>
/// Everything a contact sheet dialog is shown from, handed in together: the previous settings, the destinations
/// on offer, and <paramref name="FrameCount"/>, the roll's number of frames, which the dialog shows.
/// </summary>
public sealed record ContactSheetDialogRequest(ExportSettings Settings, DestinationOffer Destinations, int FrameCount);

/// <summary>
/// Asks where a roll's contact sheets go, as 8×10 sheets at 300 ppi.
/// </summary>
public partial class ContactSheetDialog : DialogView<ExportSettings>
{
	public ContactSheetDialog()
	{
		InitializeComponent();
		Title = "Contact Sheet";

		DestinationPicker.Changed += WriteSummary;
		CancelButton.Click += (_, _) => Close(null);
		// The chosen destination is folded into the settings handed in, so other previous settings
		// carry through.
		ConfirmButton.Click += (_, _) => Close(DestinationPicker.Into(_request.Settings));
	}

	public static ContactSheetDialog For(ContactSheetDialogRequest request)
	{
		var dialog = new ContactSheetDialog();
		dialog.Apply(request);
		return dialog;
	}

	/// <summary>
	/// Placeholder until Apply; For always calls Apply before the dialog is shown.
	/// </summary>
	private ContactSheetDialogRequest _request = new(ExportSettings.Default, new DestinationOffer(null, string.Empty, null, null, null), FrameCount: 0);

	private void Apply(ContactSheetDialogRequest request)
	{
		_request = request;
		DestinationPicker.Show(request.Destinations, request.Settings);
		// Written once here since the picker's Changed event only fires on later edits.
		WriteSummary();
	}

	private void WriteSummary()
	{
		// Singular only for exactly one frame; zero reads "0 frames".
		var frames = _request.FrameCount is 1 ? "1 frame" : $"{_request.FrameCount} frames";
		SummaryText.Text = DestinationPicker.ToPhotos
			? $"{frames} on 8×10 sheets at 300 ppi, added to Photos; nothing there is replaced."
			: $"{frames} on 8×10 sheets at 300 ppi; a sheet of this roll already there is replaced.";
	}
}
