/*
 * Static, process-wide notifications that a product's or an option's availability has changed,
 * carrying the decimal id and the new flag. Raising one invokes every subscribed handler
 * synchronously on the caller's thread, with a null sender. With no subscribers the call does
 * nothing.
 */
using System;

namespace Nexus.Retail.Shared.Events
{
    public static class DashboardAvailabilityEvents
    {
        /// <summary>
        /// Static events keep each handler's target alive until it unsubscribes with -=, so
        /// subscribers that live shorter than the process must detach themselves.
        /// </summary>
        public static event EventHandler<ProductAvailabilityChangedEventArgs>? ProductAvailabilityChanged;
        public static event EventHandler<OptionAvailabilityChangedEventArgs>? OptionAvailabilityChanged;
        
        public static void RaiseProductAvailabilityChanged(decimal productId, bool isAvailable)
        {
            ProductAvailabilityChanged?.Invoke(null, new ProductAvailabilityChangedEventArgs 
            { 
                ProductId = productId, 
                IsAvailable = isAvailable 
            });
        }
        
        public static void RaiseOptionAvailabilityChanged(decimal optionId, bool isAvailable)
        {
            OptionAvailabilityChanged?.Invoke(null, new OptionAvailabilityChangedEventArgs 
            { 
                OptionId = optionId, 
                IsAvailable = isAvailable 
            });
        }
    }
    
    public class ProductAvailabilityChangedEventArgs : EventArgs
    {
        public decimal ProductId { get; set; }
        public bool IsAvailable { get; set; }
    }
    
    public class OptionAvailabilityChangedEventArgs : EventArgs
    {
        public decimal OptionId { get; set; }
        public bool IsAvailable { get; set; }
    }
}
