/*
 * A product's name and description in one culture, as a row of retail.ProductText that MemoryPack
 * also serializes; the product is the pair ProductWorkplaceId and ProductId.
 */
using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

[Table("ProductText", Schema = "retail")]
[MemoryPackable]
public partial class ProductText
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public decimal Id { get; set; }
    public decimal ProductId { get; set; }
    public short ProductWorkplaceId { get; set; }
    [StringLength(50)]
    public string? CountryCode { get; set; }
    [StringLength(50)]
    public string? Name { get; set; }
    public string? Description { get; set; }
}
