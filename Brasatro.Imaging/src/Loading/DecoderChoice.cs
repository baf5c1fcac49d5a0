namespace Brasatro.Imaging.Loading;

/// Which decoder reads a roll's raws, and the reasoning to show for it. Not a string, so
/// nothing downstream has to compare strings to see which one was chosen.
public sealed record DecoderDecision(Decoder Decoder, string Reason);

/// Which decoder reads a roll's raws, and the loader to hand them to. The choice and the
/// construction stay together: a loader states how it handles the settings it's given
/// (<see cref="IImageLoader.SettingsFor"/>), and a decoder ignoring a correction looks exactly
/// like one that was never given it.
public sealed record ChosenDecoder(Decoder Decoder, IImageLoader Loader, string Description, string Reason);

/// Which decoder reads a roll's raws, and why, setting which one it is asked.
public static class DecoderChoice
{
	/// What <see cref="OverrideFromEnvironment"/> reads, the same way every other knob of the app
	/// does.
	public const string EnvironmentVariable = "BRASATRO_DECODER";

	/// The override set in the environment — `libraw` or `coreimage` — or `null` when none is.
	/// Read here rather than left to every caller to repeat. A value that isn't one of those two
	/// throws, as `--decoder` does: a misspelling that quietly fell back to choosing would be a
	/// decision the person at the keyboard never made if nobody happened to notice it in the log.
	public static Decoder? OverrideFromEnvironment()
	{
		var value = Environment.GetEnvironmentVariable(EnvironmentVariable);
		// An empty variable counts as unset. Any other value must parse, case-insensitively, or it
		// throws.
		return value is { Length: > 0 } ? ParseOverride(value) : null;
	}

	/// One of the two decoders, by their lowercase names; `null` for no value, and a throw for
	/// a value that is neither.
	public static Decoder? ParseOverride(string? value) =>
		value?.ToLowerInvariant() switch
		{
			null => null,
			"libraw" => Decoder.LibRaw,
			"coreimage" => Decoder.CoreImage,
			_ => throw new ArgumentException($"unknown decoder '{value}': use libraw or coreimage"),
		};

	/// The decoder for a roll, given an explicit choice when there is one. LibRaw decodes
	/// everything it's offered; Core Image decodes what it passed its drift check on, from a
	/// camera that has a Camera Transform. Forcing Core Image where those conditions don't
	/// hold is an error naming which one fails, rather than a fallback.
	public static ChosenDecoder For(RollFolder roll, Decoder? forced) =>
		For(roll.Files, forced);

	/// <summary>
	/// A single file is a roll of one and goes through the same vote.
	/// </summary>
	public static ChosenDecoder For(string path, Decoder? forced) => For([path], forced);

	/// What the decoder and its reader are asked per machine; the default is this
	/// machine's, which is what this overload — and so every call that names no
	/// machine — means.
	public static ChosenDecoder For(IEnumerable<string> files, Decoder? forced) =>
		For(files, forced, CoreImageFacts.ThisMachine);

	/// One roll's files, not one: the roll's decoder is chosen once for all of them. A
	/// Core Image path eligible for a roll minus a disqualified member would leave the rest
	/// of the roll unprocessed; each decoder can only parallelise the files it was chosen for,
	/// so mixing the two within a roll holds up either the rest of its decoding or the rest
	/// of its processing.
	///
	/// Files whose extension says a standard format — `.tif`, `.jpg`, `.png` — don't take
	/// part in the vote: they're routed to the reader that handles those natively either way
	/// (<see cref="StandardImageLoader"/>, or ImageIO on iOS), whatever the roll's raws
	/// are decoded by — so a TIFF run doesn't take the Core Image path from a roll whose
	/// raws qualify for it.
	///
	/// One machine's answer, for contexts that know which machine they're for rather than the one
	/// they're on — a test of the rule that has to hold for every machine it ships to, or a
	/// caller asking what it would mean elsewhere. <see cref="CoreImageFacts.ForThisMachine"/>
	/// gathers the facts for the one the process is running on.
	public static ChosenDecoder For(
		IEnumerable<string> files, Decoder? forced, CoreImageFacts facts)
	{
		// Materialised once, because Decide and the All below both enumerate it. An array is
		// reused as it is.
		var rollFiles = files as string[] ?? [.. files];
		var decision = Decide(rollFiles, forced, facts);
		// Names the standard reader only when every file is standard. An empty list or a mixed
		// roll names the raw decoder, e.g. [a.tif, b.JPG] gives the reader, [a.tif, b.nef] the
		// decoder.
		var standardReader = rollFiles.Length > 0 && rollFiles.All(IsStandard)
			? $"{facts.StandardReader} (no raw decoder needed)" : null;
		// Both branches go through Route, so standard files reach NewStandardLoader whichever
		// decoder wins.
		return decision.Decoder == Decoder.CoreImage
			? new(Decoder.CoreImage,
				Route(facts.NewCoreImageLoader(facts.Transforms), facts.NewStandardLoader()),
				standardReader ?? facts.CoreImageDecoder(),
				decision.Reason)
			: new(Decoder.LibRaw, Route(LibRawEngine.NewLoader(preferLibRaw: true),
				facts.NewStandardLoader()),
				standardReader ?? $"{LibRawEngine.Decoder} ({LibRawEngine.Name})",
				decision.Reason);
	}

	/// The extensions a roll's loader handles itself rather than handing to its raw
	/// decoder — what TIFF and the rest mean to both of them. A member of them doesn't
	/// disqualify a roll from Core Image, so it takes no part in the vote.
	static readonly string[] StandardExtensions = [".tif", ".tiff", ".jpg", ".jpeg", ".png"];

	/// <summary>
	/// Lowercased, so ".TIF" matches. A file with no extension gives "" and counts as raw.
	/// </summary>
	static bool IsStandard(string path) =>
		StandardExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

	/// A roll's loader: raws go to what the roll was decided for — the choice and the
	/// construction that matches it decided together, per the interface's contract — and
	/// standard formats to the reader that handles them natively, whatever that was.
	internal static IImageLoader Route(IImageLoader raw, IImageLoader standard) =>
		new Routed(raw, standard);

	/// <summary>
	/// SettingsFor answers for the raw decoder alone, so its adjusted settings are what every load
	/// of the roll is given, standard files included.
	/// </summary>
	sealed class Routed(IImageLoader raw, IImageLoader standard) : IImageLoader
	{
		/// Whether loads may overlap is the raw decoder's to say.
		public bool DecodesInParallel => raw.DecodesInParallel;

		public DecodeSettings SettingsFor(DecodeSettings requested) => raw.SettingsFor(requested);

		/// <summary>
		/// The same extension test as the vote, so a file left out of the vote never reaches the
		/// raw decoder.
		/// </summary>
		public Task<PixelBuffer> LoadAsync(string path, DecodeSettings decode) =>
			(IsStandard(path) ? standard : raw).LoadAsync(path, decode);
	}

	/// Which decoder the roll's files imply, stopped at the first file that disqualifies
	/// it — once the roll can't be all Core Image, the rest don't change the answer — or
	/// a decoder is being forced. Only files whose format says raw take part at all:
	/// TIFFs, JPEGs and PNGs are read by the loader's own path, whatever the roll is
	/// decoded with, and don't speak to whether its raws belong to either decoder.
	///
	/// Its questions are put to the facts rather than to this machine.
	public static DecoderDecision Decide(
		IEnumerable<string> files, Decoder? forced, CoreImageFacts facts)
	{
		// Select stays lazy over this array, so FirstOrDefault below stops checking at the first
		// disqualifying raw.
		var raws = files.Where(path => !IsStandard(path)).ToArray();
		// A roll with no raws has nothing to decide over unless Core Image is forced:
		// those files go to the standard reader.
		if (raws.Length == 0 && forced != Decoder.CoreImage)
			return new(Decoder.LibRaw, null);
		// Forcing LibRaw skips every Core Image question. Otherwise machine-wide reasons come
		// first, and per-file checks run only when the machine qualifies, since ?? short-circuits.
		var unavailable = forced is Decoder.LibRaw ? "LibRaw was asked for"
			: Unavailable(facts) ?? raws.Select(path => Disqualifies(path, facts))
				.FirstOrDefault(reason => reason is not null);
		// Forced Core Image with no raws can only fail on the machine checks.
		if (forced is Decoder.CoreImage && unavailable is not null)
			throw new InvalidOperationException($"can't force Core Image: {unavailable}");
		// Null means every raw passed, or there are none and Core Image was forced.
		if (unavailable is null)
			return new(Decoder.CoreImage, null);
		// Reached when LibRaw is forced or Core Image is ruled out. Without LibRaw no decoder is
		// left, so it throws instead of returning one that can't load.
		if (!facts.LibRawDecodes)
			throw new InvalidOperationException(
				$"can't decode these raws on this {facts.Os ?? "machine"}: {unavailable}, and LibRaw didn't load here");
		// The reason is null when LibRaw was asked for, and otherwise carries the first reason
		// Core Image was ruled out.
		return new(Decoder.LibRaw, forced is Decoder.LibRaw ? null : $"not Core Image: {unavailable}");
	}

	/// Why Core Image can't decode a file, or `null` when it could: not on an OS it
	/// runs on, a library that didn't load, or a drift check that failed.
	private static string? Unavailable(CoreImageFacts facts)
	{
		// The order sets which single reason is reported when several hold.
		if (facts.Os is null)
			return "it runs on macOS and iPadOS only";
		if (!facts.LibraryLoaded)
			return "its library didn't load";
		return facts.DriftFailure is not null
			? $"its output failed the drift check on this {facts.Os}: {facts.DriftFailure}" : null;
	}

	/// Why Core Image can't decode this file, or `null` when it can.
	private static string? Disqualifies(string path, CoreImageFacts facts)
	{
		var file = Path.GetFileName(path);
		// LibRaw's reading of the camera is used only for the message, to name the camera Core
		// Image failed to identify.
		if (facts.CameraOf(path) is not { } camera)
			return facts.LibRawCameraOf(path) is { } libRawCamera
				? $"'{file}' is from a {libRawCamera}, and Core Image on this {facts.Os} reads no camera from it"
				: $"Core Image on this {facts.Os} reads no camera from '{file}'";
		// The lookup uses the camera as Core Image read it, not LibRaw's.
		if (!facts.Transforms.Cameras.TryGetValue(camera, out var entry))
			return $"'{file}' is from a {camera}, which has no Camera Transform";
		// Having a transform isn't enough: its Core Image model must also be among those this
		// machine supports.
		return facts.SupportedModels.Contains(entry.CoreImageModel)
			? null : $"'{file}' is from a {camera}, which Core Image on this {facts.Os} doesn't support";
	}
}
