namespace Brasatro.Imaging.Loading;

/// <summary>
/// LibRaw reports Make and Model as a pair, and on a lot of bodies Model itself arrives with the make prepended (Make "Canon", Model "Canon EOS R3").
/// </summary>
public readonly record struct RawCamera(string Make, string Model)
{
    /// <summary>
    /// Only the make's first word is compared, ignoring case, and an empty Make always returns
    /// Model alone.
    /// </summary>
    public override string ToString() => Model.StartsWith(Make.Split(' ')[0], StringComparison.OrdinalIgnoreCase) ? Model : $"{Make} {Model}";
}
