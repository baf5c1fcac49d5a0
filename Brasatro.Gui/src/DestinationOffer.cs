using System;
using System.IO;
using System.Threading.Tasks;

namespace Brasatro.Gui;

/// <summary>
/// What the main view offers its users to export to.
/// </summary>
/// <param name="RollFolder">
/// The roll's own folder, or null for a still with nowhere of its own.
/// </param>
/// <param name="DefaultDestination">
/// Where exports go by default.
/// </param>
/// <param name="PickFolder">
/// What asks the user for a folder, or null where none can be asked for.
/// </param>
/// <param name="FolderAt">
/// How a saved path is made into a <see cref="Destination.Folder"/>, or null where the
/// path is its own folder.
/// </param>
/// <param name="PhotosAlbum">
/// The album positives go to in the photo library, or null where there is none.
/// </param>
public sealed record DestinationOffer(
	string? RollFolder,
	string DefaultDestination,
	Func<Task<string?>>? PickFolder = null,
	Func<string, Destination.Folder?>? FolderAt = null,
	string? PhotosAlbum = null)
{
	/// <summary>
	/// Whether the path a saved destination names is there now, asked of
	/// <see cref="FolderAt"/> when there is one.
	/// </summary>
	public bool Reaches(string path)
	{
		// A folder that needs held access is checked through its Destination, which holds that
		// access while it looks.
		if (FolderAt is { } at)
		{
			// When FolderAt gives back null for the path, the saved destination counts as
			// unreachable.
			return at(path) is { } destination && destination.Exists;
		}
		// With no FolderAt, the path is checked directly as a plain folder.
		return Directory.Exists(path);
	}

}
