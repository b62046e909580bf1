/*
 * Open or close event for a location; OpenLocation is zero.
 */
namespace Nexus.Retail.Shared.Enums;

public enum LocationEventType
{
    OpenLocation,
    CloseLocation
}
