namespace Galrarel.Shared.Services;

/// <summary>Microsoft Store (partner) identifiers for Galrarel — MSIX package, entitlement, and product links.</summary>
public static class StoreIds
{
    /// <summary>MSIX package name from Partner Center.</summary>
    public const string PackageName = "M.Valdelin.Galrarel";

    /// <summary>Publisher string required for MSIX install.</summary>
    public const string Publisher = "CN=YOUR-PUBLISHER-ID";

    /// <summary>Publisher display name on Store and in Windows UI.</summary>
    public const string PublisherDisplayName = "M.Valdelin";

    /// <summary>Package Family Name: PackageName_publisherIdHash.</summary>
    public const string PackageFamilyName = "M.Valdelin.Galrarel_YOUR-PUBLISHER-HASH";

    /// <summary>10-character Store product ID (for ms-windows-store URIs).</summary>
    public const string AppStoreId = "YOUR-APP-STORE-ID";

    /// <summary>Store product ID for the paid add-on (entitlement target).</summary>
    public const string AddOnStoreId = "YOUR-ADDON-STORE-ID";

    /// <summary>Entitlement product ID from Partner Center add-on setup.</summary>
    public const string AddOnProductId = "galrarel_pro_feature";
}
