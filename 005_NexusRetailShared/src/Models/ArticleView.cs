/*
 * Maps one row of the retail.ArticleView table to a class that Entity Framework reads and
 * MemoryPack can serialize. Several Column attributes make property names differ from database
 * column names, so queries must use the C# names. Properties marked NotMapped are never read from
 * or written to the table.
 */
using MemoryPack;
using Nexus.Retail.Shared.Enums;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

[Table("ArticleView", Schema = "retail")]
[MemoryPackable]
public partial class ArticleView
{ 
    /// <summary>
    /// The Product* columns appear under Article* names; all three are nullable, so a row may lack
    /// them.
    /// </summary>
    [Column("ProductWorkplaceId")]
    public short? ArticleWorkplaceId { get; set; }
    [Column("ProductId")]
    public decimal? ArticleId { get; set; }
    [StringLength(3)]
    [Column("ProductCode")]
    public string? ArticleCode { get; set; }
    public short ClassWorkplaceId { get; set; }
    public decimal ClassId { get; set; }
    [StringLength(110)]
    public string Name { get; set; }
    [StringLength(120)]
    public string Description { get; set; }   
    public decimal InternalVAT { get; set; }    
    public decimal ExternalVAT { get; set; }
    public string UnitMeasure { get; set; }
    public decimal? SalePrice { get; set; }
    public decimal? SalePriceWithVAT { get; set; }
    public decimal ManagementId { get; set; }
    public short ManagementWorkplaceId { get; set; }
    public int IsCompositeProduct { get; set; }
    public decimal NetWeight { get; set; }
    public short? RecipeWorkplaceId { get; set; }
    public decimal? RecipeId { get; set; }
    /// <summary>
    /// The Kiosk columns map to ProductId and OptionId, so this ProductId is not the ProductId
    /// column, which is ArticleId.
    /// </summary>
    [Column("KioskProduct")]
    public decimal? ProductId { get; set; }
    [Column("KioskOption")]
    public decimal? OptionId { get; set; }
    [Column("SGRGuarantee")]
    public short SGRGuaranteeQuantity { get; set; }
    /// <summary>
    /// A quantity of 0 or below gives false; 1 or more gives true.
    /// </summary>
    [NotMapped]
    public bool HasSGRGuarantee => SGRGuaranteeQuantity >= 1;
    public decimal? SGRValue { get; set; }
    public bool IsBundleProduct { get; set; }

    /// <summary>
    /// ManagementId and ManagementWorkplaceId together form the composite key to ManagementView.
    /// </summary>
    [ForeignKey("ManagementId, ManagementWorkplaceId")]
    public virtual ManagementView ManagementView { get; set; }
    public List<ArticleText> ArticleTexts { get; set; }
    public List<RecipeView> RecipeViews { get; set; }
    public List<ProductNutritionInfoMetric>? NutritionalValues { get; set; }
    public List<ArticleIngredients> ArticleIngredients { get; set; }
    [NotMapped]
    public List<PreparationMethod> PreparationMethods { get; set; }
    [NotMapped]
    public int Stock { get; set; }
    [Column(TypeName = "varchar(50)")]
    public SellingType SellingType { get; set; }

    public bool Weighable { get; set; }
    public decimal EnergyValue { get; set; }
    public decimal Proteins { get; set; }
    public decimal Fats { get; set; }
    public decimal Carbohydrates { get; set; }
    public decimal Fibers { get; set; }
    /// <summary>
    /// New instances start as valid until a value is assigned.
    /// </summary>
    public bool Valid { get; set; } = true;
}
