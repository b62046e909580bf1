/*
 * Recurrence rules numbered 0 to 9; NoRepeat is zero and the default.
 */
namespace Nexus.Retail.Shared.Enums;

public enum RecurrenceType
{
    NoRepeat,
    Customize,
    Daily,
    Weekly,
    Monthly,
    Annually,
    CustomDaily,
    CustomWeekly,
    CustomMonthly,
    CustomAnnually
}
