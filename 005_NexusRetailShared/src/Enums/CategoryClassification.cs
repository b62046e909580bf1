/*
 * Option category classification; Fundamental is zero and therefore the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum CategoryClassification
{
    Fundamental,
    Optional,
    BundleProduct
}
