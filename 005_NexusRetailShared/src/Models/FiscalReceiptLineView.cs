/*
 * Row of the retail fiscal receipt line table, serializable with MemoryPack, where each reference
 * is a pair of workplace number and decimal identifier.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
[Table(nameof(FiscalReceiptLineView), Schema = "retail")]
public partial class FiscalReceiptLineView {
	public string YearMonth { get; set; } = string.Empty;

	public short WorkplaceId { get; set; }

	public decimal Id { get; set; }

	/// <summary>
	/// With ReceiptId, this pair matches a FiscalReceiptView's WorkplaceId and Id.
	/// </summary>
	public short ReceiptWorkplaceId { get; set; }

	public decimal ReceiptId { get; set; }

	public short ProductWorkplaceId { get; set; }

	public decimal ProductId { get; set; }

	public string? ProductCode { get; set; }

	public decimal Quantity { get; set; }

	public decimal SalePriceWithVAT { get; set; }
}
