using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models;

/// <summary>
/// Models a many-to-many relation between the <see cref="Option"/> and <see cref="OptionCategory">OptionCategory</see>, including the <b>OrderIndex</b> that specifies the priority of the <see cref="Option"/> in the <see cref="OptionCategory"/>.
/// </summary> 
[MemoryPackable]
[Table("OptionCategoryOption", Schema = "retail")]
public partial class OptionCategoryOption
{
    /// <summary>
    /// The four key columns pair an option (Id plus workplace) with a category (Id plus workplace),
    /// so one option appears in a category at most once.
    /// </summary>
    [Key]
    [Column(Order = 0)]
    public decimal OptionId { get; set; }

    [Key]
    [Column(Order = 1)]
    public short OptionWorkplaceId { get; set; }

    [Key]
    [Column(Order = 2)]
    public decimal CategoryId { get; set; }

    [Key]
    [Column(Order = 3)]
    public short CategoryWorkplaceId { get; set; }

    /// <summary>
    /// Position of the option inside this category; OrderedOptions sorts by it and puts options
    /// without a link row last.
    /// </summary>
    public int OrderIndex { get; set; }

    /// <summary>
    /// Not serialized by MemoryPack, so after a binary round trip only the key columns and
    /// OrderIndex remain.
    /// </summary>
    [MemoryPackIgnore]
    public Option Option { get; set; }

    [MemoryPackIgnore]
    public OptionCategory OptionCategory { get; set; }
}
