/*
 * Static hook that passes a user id and the changed invoice information synchronously to every
 * subscriber; with none subscribed, raising does nothing.
 */
using Nexus.Retail.Shared.Models;

namespace Nexus.Retail.Shared.Events
{
    public static class InvoiceEvents
    {
        public static event Action<string, InvoiceInformation>? OnInvoiceChanged;

        public static void RaiseInvoiceChanged(string userId, InvoiceInformation invoiceInformation)
        {
            OnInvoiceChanged?.Invoke(userId, invoiceInformation);
        }
    }
}
