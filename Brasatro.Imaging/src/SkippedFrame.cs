using Brasatro.Imaging.Loading;

namespace Brasatro.Imaging;

/// <summary>A frame the run could not load — reported, not fatal (one corrupt file never loses the rest).</summary>
public sealed record SkippedFrame(int Index, string File, Exception Reason);
