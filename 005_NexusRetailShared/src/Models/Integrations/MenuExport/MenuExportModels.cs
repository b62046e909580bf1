using MemoryPack;
using Nexus.Retail.Shared.ViewModels.Integrations;
using System.Collections.Generic;

namespace Nexus.Retail.Shared.Models.Integrations.MenuExport;

/// <summary>
/// Request payload for exporting the current workplace menu into partner snapshots.
/// </summary>
[MemoryPackable]
public sealed partial class MenuExportRequest
{
    /// <summary>
    /// Workplace identifier used to resolve the store website and menu environment.
    /// </summary>
    public short WorkplaceId { get; set; }

    /// <summary>
    /// Optional location identifier used when the store groups menu items by location.
    /// </summary>
    public decimal? LocationId { get; set; }

    /// <summary>
    /// Optional POS identifier used when the store groups menu items by POS.
    /// </summary>
    public decimal? PosId { get; set; }

    /// <summary>
    /// ISO currency code used for partner payload serialization. Defaults to RON.
    /// </summary>
    public string Currency { get; set; } = "RON";

    /// <summary>
    /// Primary language used for localized labels and product names. Defaults to RO.
    /// </summary>
    public string PrimaryLanguage { get; set; } = "RO";

    /// <summary>
    /// Supported storefront languages for consumers of this export.
    /// </summary>
    public List<string> SupportedLanguages { get; set; } = new();

    /// <summary>
    /// Partner-facing restaurant or chain name.
    /// </summary>
    public string PartnerName { get; set; } = string.Empty;

    /// <summary>
    /// Stable partner store identifier.
    /// </summary>
    public string StoreId { get; set; } = string.Empty;

    /// <summary>
    /// Store environment label such as PROD or SANDBOX.
    /// </summary>
    public string StoreEnvironment { get; set; } = string.Empty;

    /// <summary>
    /// Public HTTP base URL where exported image assets are hosted for Wolt and Glovo consumers.
    /// </summary>
    public string PublicImageBaseUrl { get; set; } = string.Empty;
}

/// <summary>
/// Serialization-friendly wrapper containing the intermediate menu and partner payloads.
/// </summary>
[MemoryPackable]
public sealed partial class MenuExportPayloads
{
    /// <summary>
    /// Intermediate restaurant-only menu export model produced from workplace items and categories.
    /// </summary>
    public MenuExportData Menu { get; set; } = new();

    /// <summary>
    /// Serialized Wolt snapshot payload.
    /// </summary>
    public string WoltPayloadJson { get; set; } = string.Empty;

    /// <summary>
    /// Serialized Glovo snapshot payload.
    /// </summary>
    public string GlovoPayloadJson { get; set; } = string.Empty;

    /// <summary>
    /// Non-blocking diagnostics gathered during menu preparation and payload serialization.
    /// </summary>
    public List<MenuExportDiagnosticEntry> Diagnostics { get; set; } = new();
}

/// <summary>
/// Partner-agnostic intermediate menu model.
/// </summary>
[MemoryPackable]
public sealed partial class MenuExportData
{
    /// <summary>
    /// ISO currency code assumed for all exported prices.
    /// </summary>
    public string Currency { get; set; } = "RON";

    /// <summary>
    /// Primary language used for the main product name in the exported partner snapshot.
    /// </summary>
    public string PrimaryLanguage { get; set; } = "RO";

    /// <summary>
    /// List of languages that should be exported for each product name and description when available.
    /// </summary>
    public List<string> SupportedLanguages { get; set; } = new();

    /// <summary>
    /// Flat list of parent categories that contain the menu items.
    /// </summary>
    public List<MenuExportCategory> Categories { get; set; } = new();
}

/// <summary>
/// Intermediate parent category model containing localized category labels and subcategories.
/// </summary>
[MemoryPackable]
public sealed partial class MenuExportCategory
{
    /// <summary>
    /// Stable category identifier.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Localized display names keyed by two-letter language code (for example RO, EN).
    /// </summary>
    public Dictionary<string, string> Names { get; set; } = new();

    /// <summary>
    /// Localized category descriptions keyed by two-letter language code when available.
    /// </summary>
    public Dictionary<string, string> Descriptions { get; set; } = new();

    /// <summary>
    /// Parent category ordering value.
    /// </summary>
    public int OrderIndex { get; set; }

    /// <summary>
    /// Direct child subcategories of the parent category.
    /// </summary>
    public List<MenuExportSubcategory> Subcategories { get; set; } = new();

}
