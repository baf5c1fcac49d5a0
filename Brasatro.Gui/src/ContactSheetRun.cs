using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>
/// Rendering the sheet, which needs frames' pixels and so cannot live in the models.
/// </summary>
public static class ContactSheetRun
{
	/// <summary>
	/// Renders the session's frames into as many sheets as they fill and puts them in its folder.
	/// </summary>
	public static async Task<ContactSheetResult> RunAsync(RollSession session, Destination destination, CancellationToken cancellationToken = default)
	{
		// The folder check needs no access, so it is made before the destination is opened.
		if (destination.IsRefusedFor(session.Folder))
		{
			return Refuse(ExportDestination.RollFolderRefusal);
		}
		using var access = destination.BeginAccess();
		// Asked only after access has begun, since the refusal may depend on what that access can
		// reach.
		var refusal = await destination.RefusalAsync();
		if (refusal is not null)
		{
			return Refuse(refusal);
		}
		var cells = await CellsAsync(session, cancellationToken);
		var produced = await destination.WriteContactSheetAsync(session.Name, cells);
		return new ContactSheetResult(produced, []);
	}

	/// <summary>
	/// Each loaded frame graded as the sheet would show it, oriented as it persisted.
	/// </summary>
	public static Task<IReadOnlyList<ContactSheetCell>> CellsAsync(RollSession session, CancellationToken cancellationToken = default)
	{
		return Task.Run<IReadOnlyList<ContactSheetCell>>(async () =>
		{
			var frames = session.Frames;
			var halfTurned = FrameGeometry.RollHalfTurned(frames.Select(frame => frame.Geometry));
			// Keyed by the skipped frame's index, which the loop below compares with the output
			// position.
			var skippedIndexes = session.Warnings.OfType<RollWarning.SkippedOnOpen>().Select(warning => warning.Frame.Index).ToHashSet();
			// One cell per loaded frame plus one per skipped picture, so the list never grows past
			// this.
			var cells = new List<ContactSheetCell>(frames.Count + skippedIndexes.Count);
			using var printer = new ContactPrinter();

			// Output positions, not frame indexes: a skipped picture is a cell of its
			// own on the sheet and takes the slot after the frames above it, so the
			// frames' indexes drift once one appears.
			var next = 0;
			// Continues after the last frame while a skipped picture claims the next slot, so
			// trailing skips still get their cells.
			while (next < frames.Count || skippedIndexes.Contains(cells.Count))
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (skippedIndexes.Contains(cells.Count))
				{
					cells.Add(new ContactSheetCell.Skipped());
					// The position has moved on, so the loop checks again whether the following
					// slot is also a skip.
					continue;
				}
				var index = next++;
				// Every cell is turned by the roll's shared half-turn, so frames stay consistent
				// with one another on the sheet.
				var source = (await NativeTurnAsync(session, index, cancellationToken))(frames[index].Geometry.OnSheet(halfTurned));
				cells.Add(new ContactSheetCell.Picture(Print(printer, source, frames[index].Analysis.Resolve(frames[index].Adjustments))));
			}
			return cells;
		}, cancellationToken);
	}

	/// <summary>
	/// The native frame a cell is graded from, and the half-turn it is oriented by.
	/// </summary>
	private static async Task<Func<FrameGeometry, IDensitySource>> NativeTurnAsync(RollSession session, int index, CancellationToken cancellationToken)
	{
		// A frame that already has a contact is used as it is, with no full-resolution load.
		if (session.Frames[index].Contact is ContactFrame contact)
		{
			return contact.Oriented;
		}
		// Otherwise the frame is loaded at full size, without filling the cache, and turned back to
		// its native orientation.
		var native = (await session.LoadFullAsync(index, false, cancellationToken)).Native();
		return native.Oriented;
	}

	/// <summary>
	/// The printing the GUI previews show — normalization and print grade — at a
	/// size fit for one grid cell rather than the preview's.
	/// </summary>
	private static PixelBuffer Print(ContactPrinter printer, IDensitySource source, RenderParameters parameters)
	{
		// Example: a 6000x4000 source fits 450x300, and a portrait 4000x6000 fits 200x300,
		// assuming Fit keeps the aspect ratio.
		var (width, height) = PreviewSize.Fit(source.Width, source.Height, ContactSheet.CellWidth, ContactSheet.CellHeight);
		var rgba = printer.Render(source, parameters, width, height).Rgba;
		// RGB only: the printer's fourth byte of each RGBA pixel is dropped.
		var pixels = new ushort[width * height * 3];
		for (var pixel = 0; pixel < width * height; pixel++)
		{
			// Each 8-bit channel is widened to the 16-bit range the sheet buffer holds.
			pixels[pixel * 3] = PixelBuffer.Widened(rgba[pixel * 4]);
			pixels[pixel * 3 + 1] = PixelBuffer.Widened(rgba[pixel * 4 + 1]);
			pixels[pixel * 3 + 2] = PixelBuffer.Widened(rgba[pixel * 4 + 2]);
		}
		return new PixelBuffer(width, height, pixels);
	}

	internal static ContactSheetResult Refuse(string why) => new([], [why]);
}
