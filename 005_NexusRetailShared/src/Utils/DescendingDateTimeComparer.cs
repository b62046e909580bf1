using System;
using System.Collections.Generic;

namespace Nexus.Retail.Shared.Utils
{
    /// <summary>
    /// Sorts newest first; a sorted collection built with this comparer yields the latest date at
    /// index zero.
    /// </summary>
    public class DescendingDateTimeComparer : IComparer<DateTime>
    {
        public int Compare(DateTime x, DateTime y)
        {
            // Invert the logic for descending order:
            return y.CompareTo(x);
        }
    }

}
