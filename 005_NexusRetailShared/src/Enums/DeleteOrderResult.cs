/*
 * Result of IOrderService.DeleteOrderWithResultAsync; Success is zero and therefore the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum DeleteOrderResult
{
    Success,
    NotFound,
    ReceiptVoided,
    Failed
}
