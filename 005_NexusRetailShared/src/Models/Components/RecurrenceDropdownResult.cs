/*
 * Holds a recurrence choice made up of type, interval, week number, weekdays, day of month and
 * month, and can be deconstructed into those six values.
 */
using System.Collections.Generic;
using Nexus.Retail.Shared.Enums;

namespace Nexus.Retail.Shared.Models.Components
{
    public class RecurrenceDropdownResult
    {
        public RecurrenceType RecurrenceType { get; set; }
        public int Interval { get; set; }
        public int WeekNumber { get; set; }
        public List<DayOfWeek> DaysOfWeek { get; set; } = new();
        public int DateOfMonth { get; set; }
        public int Month { get; set; }

        /// <summary>
        /// The weekday list is handed out by reference, so changing it through the deconstructed
        /// variable changes this object too.
        /// </summary>
        public void Deconstruct(out RecurrenceType recurrenceType, out int interval, out int weekNumber, out List<DayOfWeek> daysOfWeek, out int dateOfMonth, out int month)
        {
            recurrenceType = RecurrenceType;
            interval = Interval;
            weekNumber = WeekNumber;
            daysOfWeek = DaysOfWeek;
            dateOfMonth = DateOfMonth;
            month = Month;
        }
    }
}
