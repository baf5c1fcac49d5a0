/*
 * Holds CIRAWFilter's per-image decode knobs as one record, with a preset that fixes all of them,
 * including a 5500 neutral temperature and an extended linear Rec. 2020 working space. Settings
 * turns the record into key and value pairs by taking the field names and values from
 * DecodeSettings.FieldsOf and rewriting each name as a key.
 */
namespace Brasatro.Imaging.Loading;

using System.Text.RegularExpressions;
using Brasatro.Imaging;
using Brasatro.Imaging.Loading;

/// <summary>
/// CIRAWFilter's per-image knobs. <see cref="Settings"/> spells each one as a
/// lowercase, hyphenated key with its value.
/// </summary>
public sealed record CoreImageLooks(
    float NeutralTemperature,
    float NeutralTint,
    float Boost,
    float BoostShadow,
    float Exposure,
    float BaselineExposure,
    float LocalToneMap,
    float ExtendedDynamicRange,
    bool GamutMapping,
    bool LensCorrection,
    float LuminanceNoiseReduction,
    float ColorNoiseReduction,
    float Sharpness,
    float Contrast,
    float Detail,
    float MoireReduction,
    string WorkingSpace)
{
    /// <summary>Every knob pinned to a fixed value.</summary>
    public static readonly CoreImageLooks Pinned = new(
        NeutralTemperature: 5500,
        NeutralTint: 0,
        Boost: 0,
        BoostShadow: 0,
        Exposure: 0,
        BaselineExposure: 0,
        LocalToneMap: 0,
        ExtendedDynamicRange: 0,
        GamutMapping: false,
        LensCorrection: false,
        LuminanceNoiseReduction: 0,
        ColorNoiseReduction: 0,
        Sharpness: 0,
        Contrast: 0,
        Detail: 0,
        MoireReduction: 0,
        WorkingSpace: "extended-linear-rec2020");

    /// <summary>
    /// The regex puts a hyphen before each capital letter except the first character, and the
    /// result is then lowercased, so "BoostShadow" becomes "Boost-Shadow" and then "boost-shadow",
    /// and "LuminanceNoiseReduction" becomes "luminance-noise-reduction". The values pass through
    /// unchanged.
    /// </summary>
    internal IEnumerable<(string, string)> Settings =>
        DecodeSettings.FieldsOf(this, typeof(CoreImageLooks), "").Select(look => (
            Regex.Replace(look.Field, "(?<!^)([A-Z])", "-$1").ToLowerInvariant(), look.Value));
}
