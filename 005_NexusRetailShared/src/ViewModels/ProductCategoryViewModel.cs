/*
 * Builds the display model for one product category. InitializeAsync loads the category, checks
 * for an image file and fetches the user's cart keys, then turns each product into a
 * ProductViewModel. Products without option categories that already sit in the cart under a GUID
 * key reuse the stored view model from GetExistingProductViewModels, with prices refreshed; all
 * other products get a fresh view model. Product loads run concurrently under a semaphore cap, and
 * each result goes to the optional callback before a final filter keeps only displayable products.
 * The service-taking constructor must be used before InitializeAsync, because the services and
 * user are read without null checks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MemoryPack;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Models;
using Serilog;

namespace Nexus.Retail.Shared.ViewModels
{
    public class ProductCategoryViewModel : ObservableObject
    {
        /// <summary>
        /// Caps how many product loads in InitializeAsync run at once; with 20 products, at most 8
        /// are between WaitAsync and Release at any moment.
        /// </summary>
        private const int MaxConcurrentProductViewModelInitializations = 8;
        protected BaseUser? User;
        /// <summary>
        /// Optional callback from the constructor, invoked once for each successfully built product
        /// view model, reused or new, before the final filter runs.
        /// </summary>
        private Action<ProductViewModel>? _onProductInitialized;

        public decimal Id { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsSelected { get; set; }
        public bool ShowBadge { get; set; }
        public string BadgeText { get; set; }
        public string BadgeIcon { get; set; }
        public int BadgeIconSize { get; set; } = 12;
        public int BadgeTopPosition { get; set; } = 15;
        public int BadgeLeftPosition { get; set; } = 12;
        public string? ImageSrc
        {
            // Gives a path built from the loaded category's Id only when InitializeAsync found an
            // image file; otherwise the result is null.
            get
            {
                if (_productCategory is not null && HasImage)
                {
                    return $"/tenant/product_category_images/{_productCategory.Id}.webp";
                }
                return HasImage ? null : null;
            }
        }

        public int? OrderIndex { get; set; }

        [MemoryPackIgnore]
        public ProductCategory? ProductCategory { get; set; }
        public Action? OnClick { get; set; }

        /// <summary>
        /// Uses the first image id, so a category with Id 3 and first image id 7 yields
        /// productCategories/3_7_thumbnail.webp; it is null when no category is loaded or there are
        /// no image ids.
        /// </summary>
        public string? ThumbnailUrl => ProductCategory?.ImageIds.Any() == true ? $"/tenant/optimized_images/productCategories/{ProductCategory.Id}_{ProductCategory.ImageIds.FirstOrDefault()}_thumbnail.webp" : null;
        public string? ImageUrl => ProductCategory?.ImageIds.Any() == true ? $"/tenant/optimized_images/productCategories/{ProductCategory.Id}_{ProductCategory.ImageIds.FirstOrDefault()}.webp" : null;
        public List<ProductViewModel>? ProductViewModels { get; set; }
        protected IProductCategoryService? ProductCategoryService { get; set; }
        protected ICartService? CartService { get; set; }
        protected IImageService? ImageService { get; set; }

        /// <summary>
        /// Set from ImageService.CategoryFileExists during InitializeAsync and false until then.
        /// </summary>
        private bool HasImage { get; set; }

        [MemoryPackIgnore]
        public ProductCategory? _productCategory { get; set; }

        public ProductCategoryViewModel()
        {
        }

        public ProductCategoryViewModel(IProductCategoryService productCategoryService,
            ICartService cartService, IImageService imageService,
            BaseUser user,
            Action<ProductViewModel>? onProductInitialized = null)
        {
            ProductCategoryService = productCategoryService;
            CartService = cartService;
            ImageService = imageService;
            User = user;
            _onProductInitialized = onProductInitialized;
        }

        public async Task InitializeAsync(decimal id, PointOfSaleView pos)
        {
            var productCategory = await ProductCategoryService.GetProductCategoryAsync(id).ConfigureAwait(false);

            // An unknown id returns early without touching any state, so ProductViewModels stays
            // as it was, which is null on a fresh instance.
            if (productCategory is null)
            {
                return;
            }

            _productCategory = productCategory;
            ProductCategory = productCategory;

            Id = id;
            HasImage = ImageService.CategoryFileExists(id);
            var productViewModels = new List<ProductViewModel>();

            // Maps cart-entry key strings to product ids; a null result becomes an empty
            // dictionary so the lookups below need no null checks.
            var cartKeys = await CartService.GetCartKeysAsync(User!.Id).ConfigureAwait(false) ?? new();

            if (productCategory.Products is not null && productCategory.Products.Any())
            {
                // Only products without option categories are looked up in the cart, so products
                // with options always get a new view model.
                var productIds = productCategory.Products
                    .Where(p => p.OptionCategories == null || !p.OptionCategories.Any())
                    .Select(p => p.Id)
                    .ToList();

                var existingViewModels = await GetExistingProductViewModels(cartKeys, productIds).ConfigureAwait(false);
                // Disposal happens only after Task.WhenAll below has awaited every load, so no
                // task is still using the semaphore.
                using var initLimiter = new SemaphoreSlim(MaxConcurrentProductViewModelInitializations);
                var productViewModelLoads = productCategory.Products.Select(async product =>
                {
                    try
                    {
                        await initLimiter.WaitAsync().ConfigureAwait(false);
                        // Takes the first cart entry for this product. With no match the key is
                        // null, TryParse fails and a random Guid is used, which cannot match a
                        // reused entry, so a fresh view model is built.
                        var key = cartKeys.FirstOrDefault(k => k.Value == product.Id).Key;
                        Guid guid = Guid.TryParse(key, out var parsedGuid) ? parsedGuid : Guid.NewGuid();

                        ProductViewModel productViewModel;

                        // A reused view model keeps its cart state and only has its displayed and
                        // total prices recalculated.
                        if (existingViewModels.TryGetValue(guid, out var existingVm))
                        {
                            productViewModel = existingVm;
                            productViewModel.UpdateDisplayPriceWithOption();
                            productViewModel.UpdateTotalPrice();
                        }
                        else
                        {
                            productViewModel = new ProductViewModel(ProductCategoryService.GetProductService()!);
                            await productViewModel.InitializeAsync(product.Id, pos).ConfigureAwait(true);
                        }

                        _onProductInitialized?.Invoke(productViewModel);
                        return productViewModel;
                    }
                    catch (Exception ex)
                    {
                        // One failing product is logged and returned as null rather than failing
                        // the whole category; the "is not null" filter after Task.WhenAll then
                        // drops it.
                        Log.Error(ex, "Error initializing product view model for product {ProductId} in category {ProductCategoryId}.", product?.Id, id);
                        return null;
                    }
                    finally
                    {
                        initLimiter.Release();
                    }
                });

                // Results keep the order of productCategory.Products, with null for each failed
                // load.
                var productViewModelResults = await Task.WhenAll(productViewModelLoads).ConfigureAwait(false);
                productViewModels = productViewModelResults.Where(p => p is not null).Cast<ProductViewModel>().ToList();
            }

            // Keeps products that have at least one combo option item with an Article. Bundle
            // products also need at least one option category, each category active with at least
            // one option, and every option active. A bundle with one inactive option is dropped.
            ProductViewModels = productViewModels?
                .Where(p =>
                    p is not null
                    && p.Product is not null
                    && p.Product.ComboOptionItems is not null
                    && p.Product.ComboOptionItems.Any(ci => ci.Article is not null)
                    && (p.Product.ProductType != ProductType.BundleProduct
                        || (p.OptionCategoryViewModels != null
                            && p.OptionCategoryViewModels.Any()
                            && p.OptionCategoryViewModels.All(category =>
                                category is not null
                                && category.OptionCategory?.IsActive == true
                                && category.OptionViewModels != null
                                && category.OptionViewModels.Any()
                                && category.OptionViewModels.All(option => option is not null && option.Option?.IsActive == true)
                            ))))
                .ToList() ?? [];
        }

        /// <summary>
        /// Returns cart GUID to stored view model for cart entries whose product id is in
        /// productIds. Keys that do not parse as GUIDs become Guid.Empty and are skipped.
        /// </summary>
        private async Task<Dictionary<Guid, ProductViewModel>> GetExistingProductViewModels(
            Dictionary<string, decimal> cartKeys,
            List<decimal> productIds)
        {
            var vmTasks = cartKeys
            .Where(kv => productIds.Contains(kv.Value))
            .Select(kv => new
            {
                GuidKey = Guid.TryParse(kv.Key, out var guidKey) ? guidKey : Guid.Empty,
                kv.Value
            })
            .Where(pair => pair.GuidKey != Guid.Empty)
            .Select(async pair =>
            {
                // These cart lookups run concurrently with no limit, unlike the product loads in
                // InitializeAsync.
                var productViewModel = await CartService!.GetProductViewModelAsync(pair.GuidKey, User!.Id).ConfigureAwait(false);
                return new { pair.GuidKey, ProductViewModel = productViewModel };
            });
            var results = await Task.WhenAll(vmTasks).ConfigureAwait(false);
            // Entries for which the cart returned no view model are left out, so the caller builds
            // those products fresh.
            return results
                .Where(r => r.ProductViewModel != null)
                .ToDictionary(r => r.GuidKey, r => r.ProductViewModel!);
        }
    }
}
