using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.ViewModels;

namespace Nexus.Retail.Server.Services;

/// <summary>
/// Service interface for centralized stock management.
/// Handles stock verification, event coordination, and availability changes.
/// </summary>
public interface IStockService
{
    /// <summary>
    /// Gets the set of article keys currently marked as out of stock.
    /// </summary>
    HashSet<string> OutOfStockArticles { get; }

    /// <summary>
    /// Gets the list of product IDs currently marked as out of stock.
    /// </summary>
    List<decimal> OutOfStockProductIds { get; }

    /// <summary>
    /// Gets the dictionary of option IDs currently marked as out of stock.
    /// Key is product ID, value is list of out-of-stock option IDs for that product.
    /// </summary>
    Dictionary<decimal, List<decimal>> OutOfStockOptions { get; }

    /// <summary>
    /// Gets the dictionary of products with limited quantity.
    /// Key is product ID, value is available quantity.
    /// </summary>
    Dictionary<decimal, int> LimitedStockProducts { get; }

    /// <summary>
    /// Gets the dictionary of options with limited quantity.
    /// Key is product ID, value is dictionary of option ID to available quantity.
    /// </summary>
    Dictionary<decimal, Dictionary<decimal, int>> LimitedStockOptions { get; }

    /// <summary>
    /// Gets the set of product IDs that dashboard administrators marked as unavailable.
    /// </summary>
    HashSet<decimal> DashboardUnavailableProducts { get; }

    /// <summary>
    /// Gets the set of option IDs that dashboard administrators marked as unavailable.
    /// </summary>
    HashSet<decimal> DashboardUnavailableOptions { get; }

    /// <summary>
    /// Event triggered when the out-of-stock status changes (articles or products).
    /// </summary>
    event EventHandler StockStatusChanged;

    /// <summary>
    /// Event triggered when a specific product's availability changes.
    /// </summary>
    event EventHandler<decimal> ProductStatusChanged;

    /// <summary>
    /// Event triggered when quantity limitations change for products or options.
    /// </summary>
    event EventHandler<QuantityLimitationEventArgs> QuantityLimitationChanged;

    /// <summary>
    /// Event triggered when dashboard availability of products or options changes.
    /// </summary>
    event EventHandler DashboardAvailabilityChanged;

    /// <summary>
    /// Verifies cart items for out-of-stock status and updates stock state.
    /// </summary>
    /// <param name="cartProducts">List of products in the cart</param>
    /// <param name="orderId">Optional order ID for reservation tracking.</param>
    Task VerifyCartItemsStock(List<ProductViewModel> cartProducts, string orderId = null);

    /// <summary>
    /// Gets a list of all out-of-stock items for order verification.
    /// </summary>
    Task GetOutOfStockItems();

    /// <summary>
    /// Updates cart product quantities based on current quantity limitations.
    /// </summary>
    /// <param name="cartProducts">List of products to update quantities for</param>
    void UpdateCartProductQuantities(List<ProductViewModel> cartProducts);

    /// <summary>
    /// Marks a product as out of stock.
    /// </summary>
    void MarkProductAsOutOfStock(decimal productId);

    /// <summary>
    /// Marks articles as out of stock for a specific product.
    /// </summary>
    void MarkArticlesAsOutOfStock(HashSet<string> articleKeys, decimal productId);

    /// <summary>
    /// Checks if an article is currently out of stock.
    /// </summary>
    Task<bool> IsArticleOutOfStock(ArticleView article, string orderId = null, bool? checkFromCache = null);

    /// <summary>
    /// Checks if a product (with or without options) is currently unavailable.
    /// </summary>
    Task<bool> IsProductUnavailable(ProductViewModel product, string orderId = null, bool? checkFromCache = null);

    /// <summary>
    /// Checks if an option is currently unavailable.
    /// </summary>
    Task<bool> IsOptionUnavailable(ProductViewModel product, OptionViewModel option, string orderId = null, bool? checkFromCache = null);

    /// <summary>
    /// Verifies if previously out-of-stock articles are still out of stock.
    /// </summary>
    Task<List<string>> VerifyArticlesStillOutOfStock(decimal managementId, short managementWorkplaceId);

    /// <summary>
    /// Performs a full stock check for all out-of-stock items.
    /// </summary>
    Task PerformGlobalStockCheck();

    /// <summary>
    /// Reserves quantity for a pending order.
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <param name="products">Products and quantities to reserve</param>
    Task ReserveQuantitiesForOrder(string orderId, List<ProductViewModel> products);

    /// <summary>
    /// Releases previously reserved quantities for an order.
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    Task ReleaseReservedQuantities(string orderId);

    /// <summary>
    /// Triggers a bulk availability change event.
    /// </summary>
    void TriggerAvailabilityChange();

    /// <summary>
    /// Sets the client to use for stock checking.
    /// </summary>
    void SetBackgroundClient(Shared.Models.Client client);

    /// <summary>
    /// Verifies cart items against dashboard availability.
    /// </summary>
    Task VerifyCartItemsDashboardAvailability(List<ProductViewModel> cartProducts);

    /// <summary>
    /// Verifies which dashboard-unavailable items became available again.
    /// </summary>
    Task<List<decimal>> VerifyDashboardAvailabilityRecovery();

    /// <summary>
    /// Signals a dashboard availability change for a product.
    /// </summary>
    void TriggerDashboardAvailabilityChange(decimal productId, bool isUnavailable);

    /// <summary>
    /// Signals a dashboard availability change for an option.
    /// </summary>
    void TriggerDashboardAvailabilityChangeForOption(decimal optionId, bool isUnavailable);
}
