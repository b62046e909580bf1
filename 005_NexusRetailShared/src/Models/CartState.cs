/*
 * Holds one cart's checkout state as a MemoryPack-serializable object: its products and totals,
 * the card/cash payment split, identifiers of a pending payment, invoice and dining choices, links
 * to an existing order and receipt, and creation and update timestamps. The partial modifier lets
 * the MemoryPack source generator add the serialization code.
 */
using MemoryPack;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.ViewModels;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class CartState
{
    public string? CartId { get; set; }
    public string? UserId { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so a new cart can take items without first
    /// creating the list.
    /// </summary>
    public List<ProductViewModel> Products { get; set; } = new();
    /// <summary>
    /// A plain stored value; nothing here recomputes it from Products, so code that changes
    /// Products must also update this total.
    /// </summary>
    public decimal TotalPrice { get; set; }
    public decimal TipAmount { get; set; }
    public PaymentMethods PaymentMethod { get; set; }
    public decimal CardValue { get; set; }
    public decimal CashValue { get; set; }
    public bool ManualCardPayment { get; set; }
    public FiscalReceiptView? PendingPaymentReceiptView { get; set; }
    public string? PendingCheckoutSessionId { get; set; }
    public string? PendingPaymentLinkId { get; set; }
    public string? PendingPaymentDeviceId { get; set; }
    /// <summary>
    /// A new cart starts with a pending payment, an unrequested invoice and the take-away dining
    /// option.
    /// </summary>
    public PaymentStatus PaymentStatus { get; set; } = PaymentStatus.Pending;
    public bool IsCheckoutInProgress { get; set; }
    public InvoiceStatus InvoiceStatus { get; set; } = InvoiceStatus.Unrequested;
    public InvoiceInformation? InvoiceInformation { get; set; }
    public string? SpecialRequestMessage { get; set; }
    public PartnerView? PartnerView { get; set; }
    public DiningOptions DiningOption { get; set; } = DiningOptions.TakeAway;
    public PhysicalTableView? PhysicalTable { get; set; }
    public PushSubscriptionResult? PushSubscription { get; set; }
    public string? OrderNumber { get; set; }
    public decimal? OrderId { get; set; }
    public Order? ExistingOrder { get; set; }
    public FiscalReceiptView? ReceiptView { get; set; }
    public bool RequiresPriceRebuild { get; set; }
    public string? PriceRebuildOrderNumber { get; set; }
    public string? ClientShortName { get; set; }
    public string? StripeAccountId { get; set; }
    public string? LocationId { get; set; }
    public string? PosId { get; set; }
    /// <summary>
    /// Both timestamps take the UTC time when the object is built; LastUpdated is not refreshed
    /// when properties change.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
}
