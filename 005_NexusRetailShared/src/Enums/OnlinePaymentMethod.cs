/*
 * Online payment providers; None comes last, so zero is Stripe.
 */
namespace Nexus.Retail.Shared.Enums;

public enum OnlinePaymentMethod
{
    Stripe,
    Viva,
    None
}
