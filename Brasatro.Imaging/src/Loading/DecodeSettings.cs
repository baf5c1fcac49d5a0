using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Brasatro.Imaging.Loading;

/// <summary>
/// The parameters a camera RAW is decoded with.
/// </summary>
public abstract record DecodeSettings(string Name)
{
    /// <summary>Decodes a negative at demosaic quality 3.</summary>
    public static readonly LibRawDecode Full = LibRawDecode.ForNegatives("Full", 3);

    /// <summary>Decodes a negative at demosaic quality 0 - the cheapest interpolation.</summary>
    public static readonly LibRawDecode Analysis = LibRawDecode.ForNegatives("Analysis", 0);

    /// <summary>The decode's settings in written order, each value as it is written.</summary>
    public IReadOnlyList<(string Field, string Value)> Fields => FieldsOf(this, GetType(), "");

    /// <summary>The identity of the decode - changes exactly when <see cref="Fields"/> does.</summary>
    public string Hash
    {
        get
        {
            // The type name leads, so two decode kinds with identical fields still hash apart.
            // Name is declared on this base record, and DeclaredOnly reads only the runtime type's
            // own properties, so renaming a decode leaves its hash alone.
            var text = string.Join(";", [GetType().Name, .. Fields.Select(f => $"{f.Field}={f.Value}")]);

            // Keeps the first 16 hex characters, which is the first 8 bytes of the SHA-256 digest.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16);
        }
    }

    /// <summary>
    /// Sealed, so derived records keep this ToString rather than synthesising one that lists every
    /// member.
    /// </summary>
    public sealed override string ToString() => Name;

    /// <summary>Every value a decode's properties hold, in declaration order. Values that are not scalars are
    /// flattened, under their own name as a prefix.</summary>
    internal static IReadOnlyList<(string Field, string Value)> FieldsOf(object value, Type type, string prefix)
    {
        var fields = new List<(string Field, string Value)>();

        // DeclaredOnly also keeps Fields and Hash out, since reading Fields here would recurse.
        // Reflection doesn't promise an order, and the metadata token keeps it stable, so the hash
        // doesn't shift between runs.
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).OrderBy(property => property.MetadataToken))
        {
            var field = prefix + property.Name;

            // An unset value throws rather than silently dropping out of the hash.
            var item = property.GetValue(value)
                ?? throw new InvalidOperationException($"decode field '{field}' is unset");

            switch (item)
            {
                case bool or string or Enum or IFormattable:
                    fields.Add((field, Format(item)));
                    break;

                // Anything else is flattened by its own properties; a type with none adds no
                // fields.
                default:
                    fields.AddRange(FieldsOf(item, item.GetType(), field + "."));
                    break;
            }
        }

        return fields;
    }

    /// <summary>
    /// Written as "true"/"false" and in the invariant culture, so 0.5 never becomes "0,5" and the
    /// hash is the same under every locale.
    /// </summary>
    internal static string Format(object? field) => field switch
    {
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => field!.ToString()!,
    };
}
