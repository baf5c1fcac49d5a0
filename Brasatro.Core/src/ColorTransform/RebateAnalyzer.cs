using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

public static class RebateAnalyzer
{
    private const double SearchFraction = 0.25, LineSpanFraction = 0.6;
    private const int MaxSamplesPerLine = 192, MaxLinesPerEdge = 700;
    private const double MinBandFraction = 0.005, MaxBandFraction = 0.05, MaxSplitFraction = 0.005;
    private const int MinBandLines = 3;
    private const double LineFlatness = 0.2, BaseTolerance = 0.12, BandFlatness = 0.15;
    private const double OpaqueEnter = 1.2, OpaqueExit = 0.6, MaxMarginFraction = 0.10, MarginClearanceFraction = 0.005;
    private const double TransitionFraction = 0.03, ErodeFraction = 0.1;
    private const int FloorGridCells = 48, FloorSamplesPerCell = 8;
    private const double FloorPercentile = 2;
    private const int MinDetectableAxis = 32;
    private const double InsetFraction = 0.01;
    // The band's typical thickness, assumed where it could not be measured.
    private const double AssumedBandFraction = 0.035;

    public static RebateDetection Detect(IImageBuffer buffer)
    {
        var whole = PixelRect.WholeFrame(buffer.Width, buffer.Height);
        if (buffer.Width < MinDetectableAxis || buffer.Height < MinDetectableAxis)
            return new RebateDetection([], whole, null);

        var floor = FrameFloor(buffer);
        var left = MeasureEdge(buffer, RebateEdge.Left, floor);
        var right = MeasureEdge(buffer, RebateEdge.Right, floor);
        var top = MeasureEdge(buffer, RebateEdge.Top, floor);
        var bottom = MeasureEdge(buffer, RebateEdge.Bottom, floor);
        // Nothing opaque on any edge: there is no rebate to find.
        if (new[] { left, right, top, bottom }.All(e => e.MaskLines == 0))
            return new RebateDetection([], whole, null);

        var findings = new[]
        {
            ScanEdge(left, floor), ScanEdge(right, floor),
            ScanEdge(top, floor), ScanEdge(bottom, floor),
        };

        // Each edge's boundary may use the opposite edge's band reach, so the findings are paired
        // left with right and top with bottom.
        var leftEdge = Boundary(findings[0], findings[1]);
        var rightEdge = Boundary(findings[1], findings[0]);
        var topEdge = Boundary(findings[2], findings[3]);
        var bottomEdge = Boundary(findings[3], findings[2]);

        var bands = findings.Where(e => e.Band is not null).Select(e => e.Band!.Value).ToArray();
        // If the boundaries cross, the whole frame is used and no 3:2 trim is applied.
        var contentRect = leftEdge < rightEdge && topEdge < bottomEdge
            ? new PixelRect(leftEdge, topEdge, rightEdge - leftEdge, bottomEdge - topEdge)
            : whole;
        if (contentRect != whole) contentRect = SnapToThreeByTwo(contentRect);
        // The film base is taken from the most uniform band found.
        var bestBand = bands.Length > 0 ? bands.MinBy(b => b.Flatness) : (RebateBand?)null;
        FilmBase? measuredBase = bestBand is { } band
            ? new FilmBase(band.Density, FilmBaseProvenance.Measured, band.Edge)
            : null;
        return new RebateDetection(bands, contentRect, measuredBase);
    }

    /// Trims the rectangle to 3:2 about its centre, cutting whichever side is
    /// too long for that ratio.
    private static PixelRect SnapToThreeByTwo(PixelRect rect)
    {
        var landscape = rect.Width >= rect.Height;
        int shorter = landscape ? rect.Height : rect.Width, longer = landscape ? rect.Width : rect.Height;
        // Compares long/short against 3/2 without division; when the longer side is at least 1.5
        // times the shorter, the shorter side sets the crop. For example, 1000 by 600 becomes 900 by 600.
        if (longer * 2 >= shorter * 3)
        {
            // the shorter side limits; round it to even so the longer side is exact
            shorter -= shorter % 2;
            longer = shorter / 2 * 3;
        }
        else
        {
            // The longer side limits here; rounding it down to a multiple of 3 keeps the shorter
            // side exact, so 800 by 600 becomes 798 by 532.
            longer -= longer % 3;
            shorter = longer / 3 * 2;
        }
        var width = landscape ? longer : shorter;
        var height = landscape ? shorter : longer;
        // Both sides only shrink, so the result stays inside the rectangle, centred with any odd
        // leftover pixel going to the right or bottom.
        return new PixelRect(rect.X + (rect.Width - width) / 2, rect.Y + (rect.Height - height) / 2, width, height);
    }

    /// Measures the lines stepping inward from an edge over its search depth.
    private static EdgeLines MeasureEdge(IImageBuffer buffer, RebateEdge edge, double floor)
    {
        int axis = edge is RebateEdge.Left or RebateEdge.Right ? buffer.Width : buffer.Height;
        // Lines are spaced so that about MaxLinesPerEdge are measured across the search depth, the
        // stride rounded down; for a 6000-pixel axis the depth is 1500 and the stride is 2, giving 750 lines.
        int stride = Math.Max(1, (int)(axis * SearchFraction) / MaxLinesPerEdge);
        // The line count times the stride never exceeds the search depth, so every offset stays
        // inside the frame.
        int samples = Math.Max(1, (int)(axis * SearchFraction) / stride);
        var lines = new Line[samples];
        for (int n = 0; n < samples; n++)
            lines[n] = MeasureLine(buffer, edge, n * stride);
        return new EdgeLines(edge, lines, OpaqueMaskLines(lines, floor, axis, stride), axis, stride);
    }

    private static EdgeFinding ScanEdge(EdgeLines measured, double floor)
    {
        var (edge, lines, maskLines, axis, stride) = measured;
        var finding = new EdgeFinding(edge, axis, maskLines, MaskDepth(maskLines, axis, stride), null, null, null);
        var run = WidestBaseRun(lines, floor, maskLines, axis, stride);
        if (run is not var (bandStart, bandEnd)) return finding;
        // Erode the run's ends past the transitions before measuring it.
        int erode = Math.Max(0, (int)((bandEnd - bandStart + 1) * ErodeFraction));
        var band = MeasureBand(edge, lines, bandStart + erode, bandEnd - erode, axis, stride, floor);
        return band is null ? finding : finding with
        {
            BandDepth = Math.Min(axis, (bandEnd + 1) * stride),
            BandReach = Math.Max(0, Math.Min(axis, (bandEnd + 1) * stride) - finding.MaskDepth),
            Band = band,
        };
    }

    /// The content boundary on one edge, in frame coordinates: past the measured
    /// band where there is one, else past the mask plus the opposite edge's band
    /// reach (or an assumed width), and zero where the edge has neither.
    private static int Boundary(EdgeFinding self, EdgeFinding opposite)
    {
        int axis = self.Axis;
        // Both branches add the same inset; the result is capped at the axis before conversion, so
        // a boundary never falls outside the frame.
        int depth = self is { BandDepth: { } band } ? band + Inset(axis)
            : self.MaskLines > 0 ? self.MaskDepth + (opposite.BandReach ?? (int)(axis * AssumedBandFraction)) + Inset(axis)
            : 0;
        return ToFrameCoordinate(self.Edge, axis, Math.Min(axis, depth));
    }

    private static int OpaqueMaskLines(Line[] lines, double floor, int axis, int stride)
    {
        // the outermost line must be opaque for there to be a margin at all
        if (lines[0].Luma < floor + OpaqueEnter) return 0;
        // The margin runs inward while lines stay above the exit level, no
        // deeper than the largest margin allowed.
        int span = Math.Min(lines.Length, Math.Max(1, (int)(axis * MaxMarginFraction) / stride));
        int run = 1;
        while (run < span && lines[run].Luma >= floor + OpaqueExit) run++;
        return run;
    }

    /// The widest run of flat, base-lit lines inward of the margin's end, starting
    /// within the transition zone after it; lines that are not base break the run.
    private static (int Start, int End)? WidestBaseRun(Line[] lines, double floor, int margin, int axis, int stride)
    {
        // Lines just past the margin are the opaque-to-base transition; a band must begin no later
        // than this.
        int latestStart = margin + Math.Max(1, (int)(axis * TransitionFraction) / stride);
        int minLines = Math.Max(MinBandLines, (int)(axis * MinBandFraction) / stride);
        int maxLines = (int)(axis * MaxBandFraction) / stride;
        int split = Math.Max(1, (int)(axis * MaxSplitFraction) / stride);
        (int Start, int End)? widest = null;
        int? runStart = null, dip = null;
        // Runs one past the last line so a run that reaches the end of the search depth is still
        // closed and considered.
        for (int n = margin; n <= lines.Length; n++)
        {
            if (n < lines.Length && IsBase(lines[n], floor))
            {
                runStart ??= n;
                dip = null;
            }
            else if (runStart is not null && n < lines.Length && lines[n].Luma > lines[(dip ?? n) - 1].Luma
                     && n - (dip ?? n) < split)
                // a brief darker dip inside the run is bridged if the base
                // resumes within the split limit
                dip ??= n;
            else
            {
                int end = (dip ?? n) - 1;
                if (runStart is { } begin
                    && begin <= latestStart && end - begin + 1 >= minLines && end - begin + 1 <= maxLines
                    && (widest is not var (wa, wb) || end - begin > wb - wa))
                    widest = (begin, end);
                runStart = null;
                dip = null;
            }
        }
        return widest;
    }

    /// A line is base when it is flat and its luma is within tolerance of the frame floor.
    private static bool IsBase(Line line, double floor) => line.Spread <= LineFlatness && line.Luma <= floor + BaseTolerance;

    private static RebateBand? MeasureBand(RebateEdge edge, Line[] lines, int start, int end, int axis, int stride, double floor)
    {
        var baseLines = lines[start..(end + 1)].Where(line => IsBase(line, floor)).ToArray();
        int n = baseLines.Length;
        if (n == 0) return null;
        var luma = new double[n];
        var r = new double[n];
        var g = new double[n];
        var b = new double[n];
        var spread = new double[n];
        for (int i = 0; i < n; i++)
        {
            var line = baseLines[i];
            luma[i] = line.Luma;
            r[i] = line.Density.R;
            g[i] = line.Density.G;
            b[i] = line.Density.B;
            spread[i] = line.Spread;
        }
        // A band is as rough as its worse measure: the luma spread across lines or the median
        // spread within a line.
        var flatness = Math.Max(Percentile(luma, 90) - Percentile(luma, 10), Percentile(spread, 50));
        if (flatness > BandFlatness) return null;
        // Inner and outer are distances from the edge; trailing edges convert them so the band's
        // start and end are frame coordinates in increasing order.
        int inner = start * stride, outer = Math.Min(axis, (end + 1) * stride);
        bool leading = edge is RebateEdge.Left or RebateEdge.Top;
        return new RebateBand(edge,
            leading ? inner : axis - outer, leading ? outer : axis - inner,
            flatness,
            new Density(Percentile(r, 50), Percentile(g, 50), Percentile(b, 50)));
    }

    /// The mask's depth in pixels, with a small clearance. Zero when the margin
    /// was not opaque at all.
    private static int MaskDepth(int maskLines, int axis, int stride) =>
        maskLines is 0 ? 0 : Math.Min(axis, maskLines * stride + (int)(axis * MarginClearanceFraction));

    private static int Inset(int axis) => (int)(axis * InsetFraction);

    private static int ToFrameCoordinate(RebateEdge edge, int axis, int depth) =>
        edge is RebateEdge.Left or RebateEdge.Top ? depth : axis - depth;

    private static Line MeasureLine(IImageBuffer buffer, RebateEdge edge, int offset)
    {
        // For left and right edges the line runs down the height; for top and bottom it runs
        // across the width.
        int axis = edge is RebateEdge.Left or RebateEdge.Right ? buffer.Height : buffer.Width;
        // Only the central part of the line is sampled, away from the corners.
        int start = (int)(axis * (1 - LineSpanFraction) / 2), end = axis - start;
        int stride = Math.Max(1, (end - start) / MaxSamplesPerLine);
        // Ceiling division matches the number of loop steps, so every slot is filled.
        int count = (end - start + stride - 1) / stride;
        var luma = new double[count];
        var r = new double[count];
        var g = new double[count];
        var b = new double[count];
        int taken = 0;
        for (int y = start; y < end; y += stride)
        {
            var (x, row) = edge switch
            {
                RebateEdge.Left => (offset, y),
                RebateEdge.Right => (buffer.Width - 1 - offset, y),
                RebateEdge.Top => (y, offset),
                _ => (y, buffer.Height - 1 - offset),
            };
            var (pr, pg, pb) = buffer.GetPixel(x, row);
            var density = Density.FromLinear(LinearRgb.FromSrgb16(pr, pg, pb));
            luma[taken] = density.Luma; r[taken] = density.R; g[taken] = density.G; b[taken] = density.B;
            taken++;
        }
        // the median, not the mean, so stray samples cannot drag the line's level
        return new Line(Percentile(luma, 50),
            Percentile(luma, 90) - Percentile(luma, 10),
            new Density(Percentile(r, 50), Percentile(g, 50), Percentile(b, 50)));
    }

    /// A low percentile of the frame's per-cell median luma: the level the film
    /// base is expected to sit near.
    private static double FrameFloor(IImageBuffer buffer)
    {
        // Capping cells at the frame size keeps every cell at least one pixel wide.
        int columns = Math.Min(FloorGridCells, buffer.Width), rows = Math.Min(FloorGridCells, buffer.Height);
        int cellWidth = buffer.Width / columns, cellHeight = buffer.Height / rows;
        int stepX = Math.Max(1, cellWidth / FloorSamplesPerCell), stepY = Math.Max(1, cellHeight / FloorSamplesPerCell);
        var cellLuma = new double[rows * columns];
        // Sized for the largest cell's sample count; each cell uses only its first taken entries.
        var scratch = new double[(cellHeight + stepY - 1) / stepY * ((cellWidth + stepX - 1) / stepX)];
        for (int cy = 0; cy < rows; cy++)
            for (int cx = 0; cx < columns; cx++)
            {
                int taken = 0;
                for (int y = cy * cellHeight; y < (cy + 1) * cellHeight; y += stepY)
                    for (int x = cx * cellWidth; x < (cx + 1) * cellWidth; x += stepX)
                    {
                        var (r, g, b) = buffer.GetPixel(x, y);
                        scratch[taken++] = Density.FromLinear(LinearRgb.FromSrgb16(r, g, b)).Luma;
                    }
                cellLuma[cy * columns + cx] = Percentile(scratch.AsSpan(..taken).ToArray(), 50);
            }
        // a low percentile rather than the minimum, so a few outlier cells cannot set it
        return Percentile(cellLuma, FloorPercentile);
    }

    private static double Percentile(double[] values, double percentile)
    {
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        // Linear interpolation between the nearest ranks; the 50th percentile of four values
        // averages the middle two. The input must not be empty.
        double position = percentile / 100 * (sorted.Length - 1);
        int below = (int)Math.Floor(position), above = (int)Math.Ceiling(position);
        return below == above ? sorted[below] : sorted[below] + (sorted[above] - sorted[below]) * (position - below);
    }

    private sealed record EdgeLines(RebateEdge Edge, Line[] Lines, int MaskLines, int Axis, int Stride);
    private sealed record EdgeFinding(RebateEdge Edge, int Axis, int MaskLines, int MaskDepth,
        int? BandDepth, int? BandReach, RebateBand? Band);

    /// A line's median luma, its spread (90th less 10th percentile), and its median density.
    private readonly record struct Line(double Luma, double Spread, Density Density);
}
