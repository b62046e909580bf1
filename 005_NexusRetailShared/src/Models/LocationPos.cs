/*
 * Links one location to one point of sale through their two ids, with optional navigations to both
 * rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table("LocationPos", Schema = "retail")]
public partial class LocationPos
{
    public decimal LocationId { get; set; }
    public decimal PosId { get; set; }

    public virtual Location? Location { get; set; }
    public virtual PointOfSaleView? PointOfSale { get; set; }
}
