/*
 * Declares a MagicOnion gRPC contract for listing, fetching, saving, updating and deleting push
 * subscription records keyed by user id; each call is unary, returning one result.
 */
using MagicOnion;
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface IPushNotificationService : IService<IPushNotificationService>
{
    UnaryResult<List<PushSubscriptionData>> GetAllSubscriptionsAsync();
    UnaryResult<PushSubscriptionData> GetUserSubscription(string userId);
    UnaryResult<bool> SaveSubscriptionAsync(PushSubscriptionData subscriptionData);
    UnaryResult<bool> DeleteSubscriptionAsync(string userId);
    UnaryResult<bool> UpdateSubscriptionAsync(PushSubscriptionData subscriptionData);
}
