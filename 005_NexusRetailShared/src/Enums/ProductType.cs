/*
 * Product kinds numbered 0 to 3; Product is the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum ProductType
{
    Product,
    Service,
    BundleProduct,
    Voucher
}
