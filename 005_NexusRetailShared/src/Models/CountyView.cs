/*
 * Holds one county read from retail.CountyView, with nullable warnings off. Its strings start as
 * empty strings rather than null.
 */
#nullable disable

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[Table("CountyView", Schema = "retail")]
[MemoryPackable]
public partial class CountyView
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Key]
    [Column(Order = 1)]
    public decimal Id { get; set; }

    [StringLength(30)]
    public string Name { get; set; } = string.Empty;

    [StringLength(30)]
    public string CountySign { get; set; } = string.Empty;

    /// <summary>
    /// Not mapped, so it is never loaded from the database and stays empty until code sets it.
    /// </summary>
    [NotMapped]
    public string NormalizedName { get; set; } = string.Empty;
}
