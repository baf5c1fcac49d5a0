using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Brasatro.Core.Abstractions;
using Brasatro.Imaging;
using Brasatro.Imaging.Saving;

namespace Brasatro.Gui;

/// <summary>
/// Where exports land. A folder is a path; Photos is a library with no path at all.
/// So the output is this value rather than a string that happens to be a path.
/// </summary>
public abstract record Destination
{
	/// <summary>
	/// The private constructor keeps the nested Folder and Photos records as the only kinds of
	/// destination, so code that switches over them covers every case.
	/// </summary>
	private Destination() { }

	/// <summary>
	/// What this destination is called where a person reads it.
	/// </summary>
	public abstract string? Name { get; }

	/// <summary>
	/// Writes a positive in the given format. The returned string says where the file
	/// went, as a person reads it.
	/// </summary>
	public abstract Task<string> WriteAsync(PositiveFormat format, IImageBuffer positive, string sourcePath, EncodeOptions options);

	/// <summary>
	/// Writes the roll's contact sheets and returns where each one went.
	/// </summary>
	public abstract Task<IReadOnlyList<string>> WriteContactSheetAsync(string rollName, IReadOnlyList<ContactSheetCell> cells);

	/// <summary>
	/// Whatever holds this destination's access while it is used.
	/// </summary>
	public abstract IDisposable BeginAccess();

	/// <summary>
	/// Whether the export of this source in this format is already there.
	/// </summary>
	public abstract bool Holds(PositiveFormat format, string sourcePath);

	/// <summary>
	/// Whether exports of this roll are refused here.
	/// </summary>
	public abstract bool IsRefusedFor(string rollFolder);

	/// <summary>
	/// Whether the destination holds the access it needs, or needs the user first.
	/// </summary>
	/// <returns>Why it does not, or null when it will.</returns>
	public virtual Task<string?> RefusalAsync() => Task.FromResult<string?>(null);

	/// <summary>
	/// A folder the user chooses; the one the exports are written under.
	/// </summary>
	/// <param name="Access">
	/// What holds this folder's access while it is used, or null when there is none to
	/// hold and a plain path is the access.
	/// </param>
	public sealed record Folder(string Path, Func<IDisposable>? Access = null) : Destination
	{
		/// <summary>
		/// What a person reads from it: the folder's own name.
		/// </summary>
		public override string Name => System.IO.Path.GetFileName(Path);

		/// <summary>
		/// Whatever holds this folder's access, which is nothing where a plain path is
		/// the access.
		/// </summary>
		public override IDisposable BeginAccess() => Access?.Invoke() ?? NoAccess.Instance;

		/// <summary>
		/// Whether it is there to write into.
		/// </summary>
		public bool Exists
		{
			get
			{
				// Access is held only while the folder is looked at and is given back before the
				// property returns.
				using var _ = BeginAccess();
				return Directory.Exists(Path);
			}
		}

		public override Task<string> WriteAsync(PositiveFormat format, IImageBuffer positive, string sourcePath, EncodeOptions options) =>
			format.WriteAsync(positive, Path, sourcePath, options);

		public override Task<IReadOnlyList<string>> WriteContactSheetAsync(string rollName, IReadOnlyList<ContactSheetCell> cells) =>
			ContactSheet.WriteAsync(rollName, cells, Path, null);

		public override bool Holds(PositiveFormat format, string sourcePath)
		{
			// The check runs inside the access, because outside it the folder may not be readable
			// and the file would look absent.
			using var _ = BeginAccess();
			return File.Exists(format.PathIn(Path, sourcePath));
		}

		/// <summary>
		/// Refused when this folder is the roll's own folder, by
		/// <see cref="ExportDestination.IsRollFolder"/>; nothing is refused without a roll.
		/// </summary>
		public override bool IsRefusedFor(string rollFolder)
		{
			// An empty or null roll folder is never refused, so a still with no roll can export
			// anywhere.
			return !string.IsNullOrEmpty(rollFolder) && ExportDestination.IsRollFolder(Path, rollFolder);
		}
	}

	/// <summary>
	/// The photo library, by album. There is no path to write into: each file is staged
	/// in a temporary folder and added to the library under the album.
	/// </summary>
	/// <param name="Album">What the exports are collected under.</param>
	/// <param name="Library">What adds the files to the library and asks for access to it.</param>
	public sealed record Photos(string Album, IPhotoLibrary Library) : Destination
	{
		public override string Name => $"{Album} in Photos";

		/// <summary>
		/// The Photos destination for a roll, under the roll's own name, or the positives
		/// folder's name when there is no roll.
		/// </summary>
		public static Photos For(ISession session, IPhotoLibrary library) => new(
			System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(session.RollFolder ?? session.PositivesFolder)),
			library);

		/// <summary>
		/// The library asks for its own access in RefusalAsync, so there is nothing to hold here.
		/// </summary>
		public override IDisposable BeginAccess() => NoAccess.Instance;

		/// <summary>
		/// Asks the library for access; a refusal says how to allow it.
		/// </summary>
		public override async Task<string?> RefusalAsync() =>
			await Library.RequestAccessAsync()
				? null
				: "Photos access was refused; allow it in Settings to export to Photos";

		public override async Task<string> WriteAsync(PositiveFormat format, IImageBuffer positive, string sourcePath, EncodeOptions options)
		{
			// Every write gets its own temporary folder, so writes running together never share or
			// delete each other's files.
			DirectoryInfo staging = Directory.CreateTempSubdirectory("brasatro-photos");
			try
			{
				string file = await format.WriteAsync(positive, staging.FullName, sourcePath, options);
				// The file must be added before the finally block runs, because the staging folder
				// and everything in it is deleted there.
				await Library.AddAsync(file, Album);
				// The result names the album and the file, such as "Roll 12/frame01.tif", because
				// the library has no path to show.
				return System.IO.Path.Combine(Album, System.IO.Path.GetFileName(file));
			}
			finally
			{
				staging.Delete(recursive: true);
			}
		}

		public override async Task<IReadOnlyList<string>> WriteContactSheetAsync(string rollName, IReadOnlyList<ContactSheetCell> cells)
		{
			DirectoryInfo staging = Directory.CreateTempSubdirectory("brasatro-photos");
			try
			{
				var added = new List<string>();
				// All sheets are written before any is added, so a failed write adds nothing to
				// the album.
				IReadOnlyList<string> sheets = await ContactSheet.WriteAsync(rollName, cells, staging.FullName, null);
				foreach (string file in sheets)
				{
					// If adding fails partway, sheets added earlier stay in the album and the list
					// of what was added is not returned.
					await Library.AddAsync(file, Album);
					added.Add(System.IO.Path.Combine(Album, System.IO.Path.GetFileName(file)));
				}
				return added;
			}
			finally
			{
				staging.Delete(recursive: true);
			}
		}

		/// <summary>
		/// The library is never searched, so an export to Photos is never taken as already there.
		/// </summary>
		public override bool Holds(PositiveFormat format, string sourcePath) => false;

		/// <summary>
		/// Nothing is refused here.
		/// </summary>
		public override bool IsRefusedFor(string rollFolder) => false;
	}

	private sealed class NoAccess : IDisposable
	{
		/// <summary>
		/// One shared instance is enough because disposing it does nothing.
		/// </summary>
		public static readonly NoAccess Instance = new();

		public void Dispose() { }
	}
}
