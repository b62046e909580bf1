/*
 * Maps a row of the retail.ArticleText table, which holds a name and description, and can be
 * serialized with MemoryPack.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[Table("ArticleText", Schema = "retail")]
[MemoryPackable]
public partial class ArticleText
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public decimal Id { get; set; }

    public decimal? NomenclatureId { get; set; }

    public short? NomenclatureWorkplaceId { get; set; }

    [StringLength(50)]
    public string? CountryCode { get; set; }

    /// <summary>
    /// MaxLength with no value allows the longest string the provider supports.
    /// </summary>
    [MaxLength]
    public string Name { get; set; }

    /// <summary>
    /// Unlike Name, Description is limited to 50 characters.
    /// </summary>
    [StringLength(50)]
    public string Description { get; set; }

    /// <summary>
    /// The database mapping ignores Article, so code must fill it after loading.
    /// </summary>
    [NotMapped]
    public ArticleView Article { get; set; }
}
