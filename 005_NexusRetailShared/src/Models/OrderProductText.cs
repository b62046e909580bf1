/*
 * A name text in one culture, stored as a row of retail.OrderProductText and serialized with
 * MemoryPack.
 */
using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

[Table("OrderProductText", Schema = "retail")]
[MemoryPackable]
public partial class OrderProductText
{
    /// <summary>
    /// The database assigns Id on insert.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Key]
    public decimal Id { get; set; }

    [StringLength(50)]
    public string CountryCode { get; set; } = String.Empty;

    [StringLength(50)]
    public string Name { get; set; } = String.Empty;
}
