/*
 * Defines the MemoryPack payloads for printing a fiscal receipt or a kitchen order. Both identify
 * the receipt by YearMonth, ReceiptId and ReceiptWorkplaceId, and the fiscal request adds optional
 * extra text, a nullable device number and a copy flag.
 */
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class PrintFiscalReceiptRequest
{
    public string YearMonth { get; set; } = string.Empty;
    public decimal ReceiptId { get; set; }
    public short ReceiptWorkplaceId { get; set; }
    public string TextSupplement { get; set; } = string.Empty;
    public short? DeviceNumber { get; set; } = null;
    public bool IsCopy { get; set; } = false;
}

[MemoryPackable]
public partial class PrintKitchenOrderRequest
{
    public string YearMonth { get; set; } = string.Empty;
    public decimal ReceiptId { get; set; }
    public short ReceiptWorkplaceId { get; set; }
}
