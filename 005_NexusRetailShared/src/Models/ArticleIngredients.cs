/*
 * Describes a named entry tied to an article, with database keys set through data annotations and
 * MemoryPack support.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class ArticleIngredients
{
    /// <summary>
    /// The database assigns Id on insert, so new rows leave it unset.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public decimal Id { get; set; }

    public decimal ArticleId { get; set; }

    public short ArticleWorkplaceId { get; set; }

    /// <summary>
    /// Validation rejects a CountryCode longer than 10 characters.
    /// </summary>
    [StringLength(10)]
    public string? CountryCode { get; set; }

    public string Name { get; set; }
}
