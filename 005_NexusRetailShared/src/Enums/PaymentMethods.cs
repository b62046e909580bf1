/*
 * Payment methods used by ICartService and IPosService; Cash is zero and the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum PaymentMethods
{
    Cash,
    CardOnline,
    CardPOS,
    PartialPayment,
    ModernPayment,
    CustomPayment
}
