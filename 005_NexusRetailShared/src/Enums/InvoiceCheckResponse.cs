/*
 * Invoice check result; Valid is zero, so an unset value reads Valid.
 */
namespace Nexus.Retail.Shared.Enums;

public enum InvoiceCheckResponse
{
    Valid,
    Invalid,
    NotAvailable
}
