using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

/// <summary>
/// Links a <see cref="Product"/> to an <see cref="OptionCategory"/>, with the category's position
/// on that product.
/// </summary>
[MemoryPackable]
[Table("ProductOptionCategory", Schema = "retail")]
public partial class ProductOptionCategory
{
    [Key]
    [Column(Order = 0)]
    public decimal ProductId { get; set; }

    [Key]
    [Column(Order = 1)]
    public short ProductWorkplaceId { get; set; }

    [Key]
    [Column(Order = 2)]
    public decimal OptionCategoryId { get; set; }

    [Key]
    [Column(Order = 3)]
    public short OptionCategoryWorkplaceId { get; set; }

    public int OrderIndex { get; set; }
}
