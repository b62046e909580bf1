/*
 * Invoice states numbered 0 to 5 in declared order; Unrequested is the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum InvoiceStatus
{
    Unrequested,
    Disabled,
    Requested,
    PartnerValidated,
    InvoiceCreated,
    InvoiceSent
}
