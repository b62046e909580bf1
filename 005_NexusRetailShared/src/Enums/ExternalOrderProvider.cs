/*
 * External order source; Unknown is zero, so an unset value reads Unknown.
 */
namespace Nexus.Retail.Shared.Enums;

public enum ExternalOrderProvider
{
    Unknown,
    Glovo,
    Wolt
}
