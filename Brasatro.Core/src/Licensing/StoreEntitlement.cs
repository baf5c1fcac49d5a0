namespace Brasatro.Core.Licensing;

/// <summary>
/// Store-distributed builds hold their entitlement in the store client, not in a file, so the store's
/// own check is the source and this is the thin constant it pairs with.
/// </summary>
internal static class StoreEntitlement
{
    /// <summary>The state a store-distributed build holds from its launch: licensed by the store.</summary>
    internal static LicenseState AtStartup() => LicenseState.LicensedByStore();
}
