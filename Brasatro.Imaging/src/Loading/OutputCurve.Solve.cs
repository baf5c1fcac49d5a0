namespace Brasatro.Imaging.Loading;

internal static partial class OutputCurve
{
    /// <summary>
    /// Where the linear toe of slope <paramref name="toeSlope"/> meets the power segment
    /// (1 + a)·L^power − a, both in value and in slope: the breakpoint on the encoded axis and the
    /// offset a. 0.45 and 4.5 give about 0.0812 and 0.0993.
    /// </summary>
    internal static (double Breakpoint, double TailOffset) Solve(double power, double toeSlope)
    {
        // Equal slopes give 1 + a = s·L^(1-p)/p, equal values then a = s·L·(1/p - 1); the linear
        // break L is the one root of s·L^(1-p) - s·(1-p)·L - p, which rises on (0, 1).
        double low = 0, high = 1;
        for (int i = 0; i < 100; i++)
        {
            double mid = (low + high) / 2;
            if (toeSlope * Math.Pow(mid, 1 - power) - toeSlope * (1 - power) * mid - power < 0)
                low = mid;
            else
                high = mid;
        }

        double linear = (low + high) / 2;
        return (toeSlope * linear, toeSlope * linear * (1 / power - 1));
    }
}
