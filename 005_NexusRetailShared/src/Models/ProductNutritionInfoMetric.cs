/*
 * Maps a row of retail.ProductNutritionInfoMetric, also serialized with MemoryPack, tying an
 * article keyed by NomenclatureWorkplaceId and NomenclatureId to a nutrition entry by
 * NutritionalInfoId.
 */
using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

/// <summary>
/// The quantity of one nutritional value in an article, with its allergen flags.
/// </summary>
[Table("ProductNutritionInfoMetric", Schema = "retail")]
[MemoryPackable]
public partial class ProductNutritionInfoMetric
{
    /// <summary>
    /// The database assigns Id on insert, so a new row leaves it at 0.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Key]
    public decimal Id { get; set; }
    public decimal NutritionalInfoId { get; set; }
    public decimal NomenclatureId { get; set; }
    public short NomenclatureWorkplaceId { get; set; }
    public decimal Quantity { get; set; }
    public bool ContainsAllergen { get; set; }
    public bool MayContainAllergen { get; set; }
    public NutritionInformation? NutritionalInformation { get; set; }
}
