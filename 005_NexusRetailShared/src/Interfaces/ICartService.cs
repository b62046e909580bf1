/*
 * Contract for per-user cart state: products, tip, payment method and split amounts, pending
 * payment references, order number and id, and dining option. Each is reached through paired Set
 * and Get members keyed by userId. A whole CartState can also be loaded or saved under a cartId.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.ViewModels;

namespace Nexus.Retail.Shared.Interfaces;

public interface ICartService
{
    /// <summary>
    /// The event argument is a tuple of user id and product Guid, so listeners can tell whose cart
    /// and which product changed.
    /// </summary>
    event EventHandler<(string userId, Guid productId)>? ProductChanged;
    Task<CartState?> GetCartFromRedisAsync(string cartId);
    /// <summary>
    /// This second overload takes a clientShortName as well as the cartId; both overloads may
    /// return a null cart.
    /// </summary>
    Task<CartState?> GetCartFromRedisAsync(string cartId, string clientShortName);
    Task SaveCartToRedisAsync(string cartId, CartState cartState);
    ValueTask<Dictionary<string, decimal>?> GetCartKeysAsync(string userId);
    Task AddProduct(ProductViewModel product, string userId);
    Task RemoveProduct(ProductViewModel product, string userId);
    Task ClearCart(string userId);
    ValueTask<List<ProductViewModel>?> GetProductsAsync(string userId);
    ValueTask<ProductViewModel?> GetProductViewModelAsync(Guid viewModelId, string userId);
    Task SetTipAmountAsync(string userId, decimal tipAmount);
    ValueTask<decimal> GetTipAmountAsync(string userId);
    Task SetPaymentMethodAsync(string userId, PaymentMethods paymentMethod);
    ValueTask<PaymentMethods> GetPaymentMethodAsync(string userId);
    /// <summary>
    /// Card, cash and modern-payment amounts are kept separately. This matches the cashValue,
    /// cardValue and modernPaymentValue arguments of IPosService.RegisterPaymentAsync.
    /// </summary>
    Task SetCardValueAsync(string userId, decimal cardValue);
    ValueTask<decimal> GetCardValueAsync(string userId);
    ValueTask<decimal> GetModernPaymentValueAsync(string userId);
    Task SetCashValueAsync(string userId, decimal cashValue);
    Task SetModernPaymentValueAsync(string userId, decimal value);
    ValueTask<decimal> GetCashValueAsync(string userId);
    /// <summary>
    /// The pending receipt view, checkout session id, payment link id and device id are each
    /// nullable on read, so callers must handle a missing value.
    /// </summary>
    Task SetPendingPaymentReceiptViewAsync(string userId, FiscalReceiptView receiptView);
    ValueTask<FiscalReceiptView?> GetPendingPaymentReceiptViewAsync(string userId);
    Task SetPendingCheckoutSessionIdAsync(string userId, string sessionId);
    ValueTask<string?> GetPendingCheckoutSessionIdAsync(string userId);
    Task SetPaymentStatusAsync(string userId, PaymentStatus status);
    ValueTask<PaymentStatus> GetPaymentStatusAsync(string userId);
    Task SetPendingPaymentLinkIdAsync(string userId, string paymentLinkId);
    ValueTask<string?> GetPendingPaymentLinkIdAsync(string userId);
    Task SetPendingPaymentDeviceIdAsync(string userId, string deviceId);
    ValueTask<string?> GetPendingPaymentDeviceIdAsync(string userId);
    Task SetOrderNumberAsync(string userId, string orderNumber);
    /// <summary>
    /// Returns a non-nullable string, unlike GetOrderIdAsync, whose decimal? can be cleared by
    /// passing null to SetOrderIdAsync.
    /// </summary>
    ValueTask<string> GetOrderNumberAsync(string userId);
    Task SetOrderIdAsync(string userId, decimal? orderId);
    ValueTask<decimal?> GetOrderIdAsync(string userId);
    Task<ProductViewModel?> RehydrateProductViewModelAsync(ProductViewModel productViewModel);
    Task SetDiningOptionAsync(string userId, DiningOptions diningOption);
    ValueTask<DiningOptions> GetDiningOptionAsync(string userId);
}
