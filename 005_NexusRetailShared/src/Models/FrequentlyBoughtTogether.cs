/*
 * Maps one row of the ai.frequently_bought_together_view database view onto a
 * MemoryPack-serializable object, where every referenced entity is identified by a pair of a short
 * pl_ column and a decimal id_ column.
 */
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

/// <summary>
/// Recommendation relation between a product and one of its frequently-bought-together partners.
/// </summary>
[MemoryPackable]
[Table("frequently_bought_together_view", Schema = "ai")]
public partial class FrequentlyBoughtTogether
{
    [Column("id")]
    public decimal Id { get; set; }

    [Column("pl_gest")]
    public short GroupWorkplace { get; set; }

    [Column("id_gest")]
    public decimal GroupId { get; set; }

    [Column("pl_pr")]
    public short ProductWorkplace { get; set; }

    [Column("id_pr")]
    public decimal ProductId { get; set; }

    /// <summary>
    /// The pl_sim and id_sim pair identifies the partner product.
    /// </summary>
    [Column("pl_sim")]
    public short SimilarProductWorkplace { get; set; }

    [Column("id_sim")]
    public decimal SimilarProductId { get; set; }
}
