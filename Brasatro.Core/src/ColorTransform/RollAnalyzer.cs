using System.Collections.Generic;
using System.Linq;

namespace Brasatro.Core.ColorTransform;

/// <summary>Pools per-frame analysis results across a whole roll.</summary>
public static class RollAnalyzer
{
    /// <summary>Average the per-frame span deviations, channel by channel.</summary>
    public static SpanDeviation PoolSpan(IReadOnlyList<SpanDeviation> perFrameSpans) =>
        new(perFrameSpans.Average(span => span.R),
            perFrameSpans.Average(span => span.G),
            perFrameSpans.Average(span => span.B));

    /// <summary>Infer the film base from the density grids of all frames together.</summary>
    public static FilmBase InferFilmBase(IReadOnlyList<Density[,]> perFrameGrids) =>
        NormalizationAnalyzer.InferFilmBase(PoolGrids(perFrameGrids));

    /// <summary>Infer the roll's film base, then pool each frame's span against it.</summary>
    public static (FilmBase, SpanDeviation) Pool(IReadOnlyList<FrameAnalysis> frames)
    {
        // The base is inferred first because every frame's span is measured against this one
        // shared roll base.
        var filmBase = InferFilmBase(frames.Select(frame => frame.Grid).ToArray());
        // PoolSpan's Average throws on an empty list, so Pool needs at least one frame.
        var span = PoolSpan(frames.Select(frame => frame.SpanAgainst(filmBase)).ToArray());
        return (filmBase, span);
    }

    /// <summary>
    /// Flattens all frames row by row into one 1-by-total grid. For example, two 2x3 frames give
    /// 1x12, and frame shapes are lost.
    /// </summary>
    private static Density[,] PoolGrids(IReadOnlyList<Density[,]> grids)
    {
        int total = grids.Sum(grid => grid.Length);
        var pooled = new Density[1, total];
        int index = 0;
        foreach (var grid in grids)
        {
            int rows = grid.GetLength(0);
            int columns = grid.GetLength(1);
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    pooled[0, index++] = grid[row, column];
                }
            }
        }
        return pooled;
    }
}
