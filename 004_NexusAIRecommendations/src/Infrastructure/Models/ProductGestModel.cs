using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Nexus.AI.Recommendations.Infrastructure.Models;

/// <summary>
/// A product held by a gest (stock location).
/// </summary>
[Keyless]
[Table("produse_gestiuni")]
public class ProductGestModel
{
    [Column("pl_pr")] public short ProductPunctLucru { get; set; }
    [Column("id_pr")] public decimal ProductId { get; set; }
    [Column("pl_gest")] public short GestPunctLucru { get; set; }
    [Column("id_gest")] public decimal GestId { get; set; }
}
