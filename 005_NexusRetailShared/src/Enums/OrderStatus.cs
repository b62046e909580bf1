/*
 * Order states with explicit numbers 0 to 9; PendingAcceptance is zero and the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum OrderStatus
{
    PendingAcceptance = 0,
    Processed = 1,
    InProgress = 2,
    Ready = 3,
    InDelivery = 4,
    Delivered = 5,
    PickedUp = 6,
    Canceled = 7,
    Done = 8,
    Archived = 9
}
