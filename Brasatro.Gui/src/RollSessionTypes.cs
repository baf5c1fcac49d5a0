using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Brasatro.Core;
using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

public sealed record RecentRoll(string Name, string Path, string Bookmark);

public sealed record RecentRolls
{
    public RecentRolls() => Rolls = Array.Empty<RecentRoll>();

    public IReadOnlyList<RecentRoll> Rolls { get; init; }

    public static RecentRolls Empty { get; } = new();

    /// <summary>Kept bounded so a careless drag cannot grow the window or the file forever.</summary>
    public const int Limit = 10;

    /// <summary>
    /// SpecialFolderOption.Create makes the base folder if it does not exist yet.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Brasatro", "recent-rolls.json");

    /// <summary>
    /// Moves the roll to the front and drops any older entry with the same Path, so reopening a
    /// roll reorders the list without adding to it. With 10 entries and a new path, the result is
    /// the new roll plus the first 9 old ones.
    /// </summary>
    public RecentRolls Remembered(RecentRoll roll) => this with
    {
        Rolls = new[] { roll }.Concat(Rolls.Where(r => r.Path != roll.Path).Take(Limit - 1)).ToArray(),
    };

    /// <summary>Unreadable or missing is the empty list: the list is convenience, not state.</summary>
    public static RecentRolls Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return Empty;
            var rolls = JsonSerializer.Deserialize<RecentRolls>(File.ReadAllText(path))?.Rolls;
            // The deserializer does not enforce non-null strings, so entries with missing fields
            // are dropped. Take(Limit) keeps a hand-edited file within bounds.
            return rolls is null ? Empty
                : new RecentRolls { Rolls = rolls.Where(r => r is not null && r.Name is not null && r.Path is not null && r.Bookmark is not null).Take(Limit).ToArray() };
        }
        catch (Exception)
        {
            return Empty;
        }
    }

    public void Save(string path)
    {
        try
        {
            // The path must include a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write failures are ignored, as load failures are.
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception) { }
    }
}

/// <summary>One frame on screen. Mutable where the controls write (adjustments, geometry);
/// the decoded image and its histograms are the expensive, immutable part.</summary>
public sealed class RollFrame
{
    public RollFrame(string path, FrameAnalysis analysis, ContactFrame? contact = null)
    {
        Path = path;
        FileName = System.IO.Path.GetFileName(path);
        Analysis = analysis;
        Contact = contact;
        Adjustments = analysis.Measured;
        Auto = analysis.AutoFor(FrameAdjustments.Neutral);
        Geometry = FrameGeometry.Native;
    }
    public string Path { get; }
    public string FileName { get; }
    public FrameAnalysis Analysis { get; }
    /// <summary>The frame at contact-print size, for the strip; null when the opening pass skipped it.</summary>
    public ContactFrame? Contact { get; }
    public FrameAdjustments Adjustments { get; internal set; }
    public (double Contrast, double Exposure) Auto { get; internal set; }
    public FrameGeometry Geometry { get; internal set; }
    public Verdict Verdict { get; internal set; }
}

/// <summary>A decoded frame, the decode path it took, and how long each step took.</summary>
public sealed record RollFrameLoad(IDensitySource Frame, RollFrameSource Source, double DecodeMs, double BuildMs);

public sealed record RollProgress(int Completed, int Total);

/// <summary>Why a roll opens with something excluded or left uncorrected. Typed, so the window formats it
/// without substring checks and a new reason can never go unsaid.</summary>
public abstract record RollWarning
{
    /// <summary>
    /// The private constructor means only the nested records can derive from RollWarning, so the
    /// switch in Message covers every case.
    /// </summary>
    private RollWarning() { }

    public sealed record Uncorrected : RollWarning;

    public sealed record SkippedOnOpen(SkippedFrame Frame) : RollWarning;

    public sealed record FrameFailed(int Index, string File, Exception Reason) : RollWarning;

    public string Message => this switch
    {
        Uncorrected => "no flat_field/dark_frame calibration in this folder; converting uncorrected",
        SkippedOnOpen(var s) => $"skipped {Path.GetFileName(s.File)}: {s.Reason.Message}",
        FrameFailed f => $"skipped {Path.GetFileName(f.File)}: {f.Reason.Message}",
        _ => throw new ArgumentOutOfRangeException()
    };
}
