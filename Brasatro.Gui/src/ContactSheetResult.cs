namespace Brasatro.Gui;

using System.Collections.Generic;

/// <summary>
/// Where a confirmed contact sheet's sheets were written, and what failed.
/// </summary>
public sealed record ContactSheetResult(IReadOnlyList<string> Saved, IReadOnlyList<string> Failures);
