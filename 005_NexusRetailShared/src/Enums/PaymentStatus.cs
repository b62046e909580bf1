/*
 * Payment states; Pending, not NotInitiated, is zero and therefore the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum PaymentStatus
{
    Pending,
    Successful,
    Failed,
    NotInitiated
}
