using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;
/// <summary>
/// Models a localization text for an <see cref="OptionCategory"/>.
/// </summary>
[Table("OptionCategoryText", Schema = "retail")]
[MemoryPackable]
public partial class OptionCategoryText
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Key] public decimal Id { get; set; }

    /// <summary>
    /// Nullable pair pointing to the owning category's Id and workplace; both are needed to match
    /// the composite key.
    /// </summary>
    public decimal? CategoryId { get; set; }
    public short? CategoryWorkplaceId { get; set; }

    /// <summary>
    /// Not standard ISO-2 code. e.g RO- Romanian
    /// </summary>
    [StringLength(50)]
    public string CountryCode { get; set; }

    /// <summary>
    /// Limited to 50 characters, while Description allows 255.
    /// </summary>
    [StringLength(50)]
    public string Name { get; set; }

    [StringLength(255)]
    public string Description { get; set; }
}
