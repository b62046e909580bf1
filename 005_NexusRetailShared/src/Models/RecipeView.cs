/*
 * Carries a recipe header, with its lines and ingredient groups, between client and server through
 * MemoryPack; it maps no table. Its keys come in workplace-and-id pairs: the recipe's own, the
 * management's, and the optional product and group pairs.
 */
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class RecipeView
{
    public short WorkplaceId { get; set; }
    public decimal Id { get; set; }
    public string? RecipeCode { get; set; }
    public DateTime? DocumentDate { get; set; }
    /// <summary>
    /// Both parts are nullable, so a recipe may name no product.
    /// </summary>
    public short? ProductWorkplaceId { get; set; }
    public decimal? ProductId { get; set; }
    public string? ProductCode { get; set; }
    public short ManagementWorkplaceId { get; set; }
    public decimal ManagementId { get; set; }
    public decimal Price { get; set; }
    public decimal Quantity { get; set; }
    public bool IsValid { get; set; }
    public bool IsActive { get; set; }
    public bool IsCanceled { get; set; }
    public string? Allergens { get; set; }
    public int Priority { get; set; }
    public string? UnitMeasure { get; set; }
    public short? GroupWorkplaceId { get; set; }
    public decimal? GroupId { get; set; }
    public string? RecipeName { get; set; }
    /// <summary>
    /// Both lists start null and stay null unless the sender fills them.
    /// </summary>
    public List<RecipeLineView>? RecipeLineViews { get; set; }
    public List<RecipeIngredientGroupView>? RecipeIngredientGroupView { get; set; }
}

/// <summary>
/// One line of a recipe; its columns are not read in this library.
/// </summary>
[MemoryPackable]
public partial class RecipeLineView
{
}
