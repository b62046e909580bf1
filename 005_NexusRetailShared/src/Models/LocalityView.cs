/*
 * Maps a locality row in the retail schema, serializable with MemoryPack, carrying an optional
 * county id and a normalized name that is never stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table("LocalityView", Schema = "retail")]
public partial class LocalityView
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Key]
    [Column(Order = 1)]
    public decimal Id { get; set; }

    /// <summary>
    /// Caps Name at 200 characters for validation and column size.
    /// </summary>
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    public decimal? CountyId { get; set; }

    /// <summary>
    /// Not mapped, so it is never read from or written to the table and stays empty until code sets
    /// it.
    /// </summary>
    [NotMapped]
    public string NormalizedName { get; set; } = string.Empty;
}
