/*
 * Maps article columns whose database names differ from the property names onto a
 * MemoryPack-serializable class in the retail schema.
 */
using MemoryPack;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table("NotMappedArticleView", Schema = "retail")]
public partial class NotMappedArticleView
{
    [Column("Id")]
    public decimal Id { get; set; }
    
    [Column("Pct_lcr")]
    public short WorkplaceId { get; set; }
    
    [Column("Denumire")]
    public string? Name { get; set; }
    
    [Column("Cod_pr")]
    public string? NomenclatureCode { get; set; }
    
    [Column("IsBundleProduct")]
    public bool IsBundleProduct { get; set; }
    
    /// <summary>
    /// Kept in memory only: NotMapped excludes it from the table mapping.
    /// </summary>
    [NotMapped]
    public bool IsInvalid { get; set; }
}
