/*
 * Holds one row of the retail PrepayVoucherView table as plain properties with no logic of their
 * own; the Table attribute maps the class to that schema and name, and MemoryPackable has
 * MemoryPack's source generator add binary serialization to this partial class.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;
namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table("PrepayVoucherView", Schema = "retail")]
public partial class PrepayVoucherView
{
    public decimal Id { get; set; }
    public string Number { get; set; }
    public string VoucherCodeNomenclature { get; set; }
    public short VoucherWorkplaceId { get; set; }
    public decimal VoucherNomenclatureId { get; set; }
    public decimal Value { get; set; }
    public short ManagementWorkplaceId { get; set; }
    public decimal ManagementId { get; set; }
    public string Type { get; set; }
    public bool Active { get; set; }
    public bool Closed { get; set; }
    /// <summary>
    /// Being a non-nullable DateTime, this always holds a value and is DateTime.MinValue when never
    /// set.
    /// </summary>
    public DateTime ExpirationDate { get; set; }
    public decimal RemainedValue { get; set; }
    public decimal UsedValue { get; set; }
}
