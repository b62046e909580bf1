/*
 * Read-only shape of a notification: id, NotificationType kind, details, extra info, device name
 * and issue time.
 */
using Nexus.Retail.Shared.Enums;

namespace Nexus.Retail.Shared.Interfaces;

public interface INotifications
{
    string Id { get; }
    NotificationType Type { get; }
    string Details { get; }
    string AdditionalInfo { get; }
    string DeviceName { get; }
    DateTime IssuedAt { get; }
}
