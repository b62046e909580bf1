/*
 * Discount kinds numbered 0 to 2, with Percentage first.
 */
namespace Nexus.Retail.Shared.Enums;

public enum DiscountType
{
    Percentage,
    FixedAmount,
    Voucher
}
