/*
 * Header row of a retail fiscal receipt with its status flags, counters and optional lines;
 * MemoryPack's default layout follows declaration order, so reordering members changes the binary
 * format.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table(nameof(FiscalReceiptView), Schema = "retail")]
public partial class FiscalReceiptView {
	public string YearMonth { get; set; } = string.Empty;

	public short WorkplaceId { get; set; }

	/// <summary>
	/// Whole numbers of at most 18 digits, held in a decimal.
	/// </summary>
	[Column(TypeName = "numeric(18,0)")]
	public decimal Id { get; set; }

	public DateTime DocumentDate { get; set; }

	public short? TableWorkplaceId { get; set; }

	public decimal? TableId { get; set; }

	public short? CustomerWorkplaceId { get; set; }

	public decimal? CustomerId { get; set; }

	public short ManagementWorkplaceId { get; set; }

	public decimal ManagementId { get; set; }

	public bool Valid { get; set; }

	public bool Canceled { get; set; }

	public bool Printing { get; set; }

	public int OrderNumber { get; set; }

	public int ZetNumber { get; set; }

	public short DeviceNumber { get; set; }

	public decimal? Value { get; set; }

	/// <summary>
	/// Null and empty mean different things here, so callers must check for null before iterating.
	/// </summary>
	public List<FiscalReceiptLineView>? FiscalReceiptLineViews { get; set; }
}
