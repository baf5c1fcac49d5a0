/*
 * Builds a 65,536-entry table that inverts a power curve with a linear toe, set by Power and
 * ToeSlope, and re-encodes each result with GammaConverter.LinearToSrgb. Apply remaps pixels in
 * place through the table unless the curve is None.
 */
using System;

namespace Brasatro.Imaging.Loading;

using Core.ColorTransform;

internal static partial class OutputCurve
{
 private const double Power = 0.45;
 private const double ToeSlope = 4.5;
 private static readonly ushort[] ToSrgbTable = Build();

 public static ushort ToSrgb(ushort bt709) => ToSrgbTable[bt709];

 public static void Apply(PostCurve curve, ushort[] pixels)
 {
 if (curve is PostCurve.None)
 return;
 for (int i = 0; i < pixels.Length; i++)
 pixels[i] = ToSrgbTable[pixels[i]];
 }

 private static ushort[] Build()
 {
 (double breakpoint, double tailOffset) = Solve(Power, ToeSlope);

 var table = new ushort[65536];
 // Index 0 is left at 0. Every other index is sampled at the centre of its bin, and the last entry
 // is then forced to exactly 65535.
 for (int i = 1; i < table.Length; i++)
 {
 double x = (i + 0.5) / 65536.0;
 double value = x < breakpoint ? x / ToeSlope : Math.Pow((x + tailOffset) / (1.0 + tailOffset), 1.0 / Power);
 table[i] = (ushort)Math.Round(GammaConverter.LinearToSrgb(Math.Min(value, 1.0)) * 65535.0);
 }
 table[table.Length - 1] = 65535;
 return table;
 }
}
