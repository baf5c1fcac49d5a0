namespace Brasatro.Imaging.Loading;

/// Everything <see cref="DecoderChoice.For(RollFolder, Decoder?)"/> asks about the machine — which OS
/// this is, whether LibRaw decodes here, whether Core Image passed its drift check here, which
/// cameras it reads here, which it knows transforms for. Gathering them is what reaches the Core
/// Image library, so it is gathered once rather than on every frame, and so the choice can be
/// decided for any machine rather than only for the one it runs on.
public sealed record CoreImageFacts(
	string? Os,
	bool LibRawDecodes,
	bool LibraryLoaded,
	string? DriftFailure,
	Func<string, RawCamera?> CameraOf,
	IReadOnlySet<string> SupportedModels,
	CameraTransformTable Transforms,
	Func<string, RawCamera?> LibRawCameraOf,
	Func<string> CoreImageDecoder,
	// What those facts make of the machine are wired here too, so that answering for a machine
	// it isn't is answering about that machine and not this one: the decoder it would use
	// there, and the reader that would do its standard formats there.
	Func<CameraTransformTable, IImageLoader> NewCoreImageLoader,
	string StandardReader,
	Func<IImageLoader> NewStandardLoader)
{
	/// <summary>
	/// Lazy's default mode is thread-safe, so the drift check runs at most once per process, on the
	/// first read of ThisMachine.
	/// </summary>
	readonly static Lazy<CoreImageFacts> Machine = new(() => ForThisMachine(() => CoreImageDriftCheck.ThisProcess));

	/// The facts of the machine this process runs on, gathered on first use.
	public static CoreImageFacts ThisMachine => Machine.Value;

	/// This machine's, read once over <see cref="CoreImageDriftCheck.ThisProcess"/>. The check is
	/// taken as a parameter so that answering about any other machine never touches the
	/// library, or anything it reads.
	public static CoreImageFacts ForThisMachine(Func<string> driftCheck)
	{
		// Read once, so LibraryLoaded, DriftFailure and SupportedModels all rest on the same
		// answer.
		var loaded = CoreImageLoader.IsAvailable;
		// The reader's name and its constructor are picked together, so a roll's Description names
		// the reader that actually loads its standard files.
		var (standardReader, newStandardLoader) = OperatingSystem.IsIOS()
			? ("ImageIO", new Func<IImageLoader>(() => new ImageIOImageLoader()))
			: (StandardImageLoader.Name, new Func<IImageLoader>(() => new StandardImageLoader()));

		// Os stays null off macOS and iOS, which Unavailable treats as Core Image not running
		// here.
		return new(
			Os: OperatingSystem.IsMacOS() || OperatingSystem.IsIOS() ? CoreImageLoader.Os : null,
			LibRawDecodes: LibRawEngine.Decodes,
			LibraryLoaded: loaded,
			// The drift check runs the library over fixtures, so it is run only where it
			// answers for this machine — where the library loaded.
			DriftFailure: loaded ? driftCheck() : null,
			CameraOf: CoreImageLoader.CameraOf,
			SupportedModels: loaded ? CoreImageLoader.SupportedModels : new HashSet<string>(),
			Transforms: CameraTransformTable.Shipped,
			LibRawCameraOf: LibRawEngine.CameraOf,
			CoreImageDecoder: () => CoreImageLoader.Decoder,
			NewCoreImageLoader: transforms => new CoreImageLoader(transforms),
			StandardReader: standardReader,
			NewStandardLoader: newStandardLoader);
	}
}
