/*
 * Immutable value that identifies a receipt; two instances are equal only when the fiscal ID,
 * workplace and year-month all match.
 */
namespace Nexus.Retail.Shared.DTOs;

public readonly record struct ReceiptIdentity(decimal FiscalReceiptId, short WorkplaceId, string YearMonth);
