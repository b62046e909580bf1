/*
 * Receipt states; ReceiptValidated is zero and therefore the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum ReceiptStatus
{
    ReceiptValidated,
    ReceiptInvalid,
    ReceiptPrinted
}
