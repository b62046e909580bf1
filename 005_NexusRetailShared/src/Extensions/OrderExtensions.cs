/*
 * Tracks an order's print state through its flags as started, completed or failed. It also decides
 * whether the print icon should show, which happens after an error or when a print has run longer
 * than 60 seconds.
 */
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Extensions
{
    public static class OrderExtensions
    {

        private const int PRINT_TIMEOUT_SECONDS = 60;

        public static bool ShouldShowPrintIcon(this Order order)
        {
            if (order.HasPrintError)
                return true;

            if (order.IsPrintInProgress && order.PrintStartedAt.HasValue)
            {
                // The comparison is strictly greater: a print started 61 seconds ago shows the
                // icon, exactly 60 does not. An in-progress order without a start time never shows
                // it.
                return (DateTime.UtcNow - order.PrintStartedAt.Value).TotalSeconds > PRINT_TIMEOUT_SECONDS;
            }

            return false;
        }

        public static void MarkPrintStarted(this Order order)
        {
            order.IsPrintInProgress = true;
            order.PrintStartedAt = DateTime.UtcNow;
            order.HasPrintError = false;
        }

        public static void MarkPrintCompleted(this Order order)
        {
            order.IsPrintInProgress = false;
            order.HasPrintError = false;
            order.IsPrinted = true;
        }

        public static void MarkPrintFailed(this Order order)
        {
            order.IsPrintInProgress = false;
            order.HasPrintError = true;
            order.PrintStartedAt = null; // Reset start time to allow retry to work
        }
    }
}
