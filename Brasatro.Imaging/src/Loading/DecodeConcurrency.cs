using System;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// How many files an open pass decodes at once.
/// </summary>
public static class DecodeConcurrency
{
    /// <summary>
    /// The memory one decode is budgeted (256 MiB): a peak scales with
    /// in-flight decodes rather than resident ones.
    /// </summary>
    public const long FootprintBytes = 256L << 20;

    /// <summary>
    /// Never fewer on a desktop host, whatever memory reports.
    /// </summary>
    public const int Minimum = 2;

    /// <summary>
    /// Decodes may use this fraction (one half) of a host's available memory,
    /// so every other memoryful thing has room to share.
    /// </summary>
    private const int MemoryShare = 2;

    /// <summary>
    /// The memory one decode is budgeted on an iPad.
    /// </summary>
    public const long IpadFootprintBytes = 3672000000L;

    public static int ForOpenPass(IImageLoader loader)
    {
        // A loader that parallelises each decode internally gets one file at a time, so decodes
        // don't compete for the same cores.
        if (loader.DecodesInParallel)
        {
            return 1;
        }

        if (OperatingSystem.IsIOS())
        {
            return ForOpenPassOnIpad(IosMemory.Available(), Environment.ProcessorCount);
        }

        GCMemoryInfo memory = GC.GetGCMemoryInfo();
        // When no memory load is reported, half the total is assumed to be available.
        return ForOpenPass(
            memory.MemoryLoadBytes > 0
                ? memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes
                : memory.TotalAvailableMemoryBytes / 2,
            Environment.ProcessorCount);
    }

    public static int ForOpenPass(long availableBytes, int processorCount)
    {
        // For example, 8 GiB available / 2 / 256 MiB = 16, which is then capped at the processor
        // count. A negative figure counts as zero.
        long byMemory = Math.Max(0L, availableBytes) / MemoryShare / FootprintBytes;
        // The floor of 2 wins even over processorCount, so a one-core host still gets 2.
        return (int)Math.Max(Minimum, Math.Min(byMemory, processorCount));
    }

    /// <summary>
    /// The floor here is 1. processorCount is raised to at least 1 so that Clamp's max never falls
    /// below its min, which would throw.
    /// </summary>
    public static int ForOpenPassOnIpad(long availableBytes, int processorCount) =>
        (int)Math.Clamp(
            Math.Max(0L, availableBytes) / MemoryShare / IpadFootprintBytes,
            1L,
            Math.Max(1, processorCount));
}
