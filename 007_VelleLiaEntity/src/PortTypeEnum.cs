/*
 * Only Scanner is numbered explicitly; the rest follow implicitly, so PaymentTerminal is 4.
 */
namespace VelleLia.Entity
{
    public enum PortTypeEnum
    {
        Scanner = 0,
        PC,
        Scale,
        Display,
        PaymentTerminal
    }
}
