/*
 * Error codes with explicit numbers 1 to 8; zero matches no member, so default(OperationalErrors)
 * has no name.
 */
namespace Nexus.Retail.Shared.Enums;

public enum OperationalErrors
{
    AddOrderError = 1,
    RegisterCardPaymentError = 2,
    RegisterOnlinePaymentError = 3,
    RegisterCashPaymentError = 4,
    PrintReceiptError = 5,
    PrintOrderReferenceError = 6,
    GenerateZReportError = 7,
    InvoiceError = 8
}
