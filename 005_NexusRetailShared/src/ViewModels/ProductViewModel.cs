/*
 * Holds the priced, option-aware state of one product line for display and ordering, and can be
 * serialized with MemoryPack, which skips the loaded Product model. An instance is filled either
 * from the catalog by InitializeAsync or from a saved order line by InitializeOrderProductAsync.
 * Each path builds option-category view models through the product service, refreshes the combo
 * articles, sets the prices and ends by subscribing to each category's OptionsChanged event, so
 * later option changes rerun CalculateFullPrice. Prices flow from the matched combo article into
 * FullPrice, then through ApplyDiscount into DisplayPrice, and then, with the option totals, into
 * DisplayPriceWithOption and TotalPrice. A percentage discount, a fixed amount split between
 * product and options, and the DiscountRemoved flag share state, and their setters recalculate
 * prices, so the order of assignment changes the result.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MemoryPack;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Utils;
using Serilog;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Nexus.Retail.Shared.DTOs;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Extensions;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Shared.Enums;

namespace Nexus.Retail.Shared.ViewModels;

[MemoryPackable]
public partial class ProductViewModel : ObservableObject // Specialized ViewModel for product handling
{
    /// <summary>
    /// Backing value for CustomDiscount, a percentage; it is stored only after the setter has
    /// already repriced the line.
    /// </summary>
    private decimal _customDiscount;
    /// <summary>
    /// Null means no weight is known; only then is the total priced by Quantity even for a
    /// weighable article.
    /// </summary>
    private decimal? _weightValue;
    /// <summary>
    /// Whole-line money amount; ApplyFixedDiscount splits it into ValoricDiscount for the product
    /// and a remainder for the options.
    /// </summary>
    private decimal _fixedDiscount;
    /// <summary>
    /// Share of the fixed discount that falls on the product itself, capped at FullPrice × Quantity
    /// by ApplyFixedDiscount.
    /// </summary>
    private decimal _valoricDiscount;
    /// <summary>
    /// Filled from the order line's NomenclatureId in InitializeOrderProductAsync; catalog
    /// initialization leaves it at 0.
    /// </summary>
    public decimal MappedArticleId;
    // Properties
    protected IProductService ProductService { get; set; }

    /// <summary>
    /// Replaced with a new Guid on each initialization, so two lines for the same product get
    /// different ids.
    /// </summary>
    public Guid ViewModelId { get; set; }

    /// <summary>
    /// Rejects null, unlike the constructor that takes a service, so InitializeAsync can rely on
    /// the service once this has been called.
    /// </summary>
    public void SetProductService(IProductService productService)
    {
        ArgumentNullException.ThrowIfNull(productService);

        ProductService = productService;
    }

    public decimal Id { get; set; }

    /// <summary>
    /// Computed on each read from SelectedArticle, so it can change as the fundamental option
    /// selection changes.
    /// </summary>
    public bool IsScalable => SelectedArticle is { Weighable: true };

    /// <summary>
    /// Returns an empty string, not null, when the current article is not weighable; for a
    /// weighable article it passes UnitMeasure through as stored.
    /// </summary>
    public string? ScaleUnit
    {
        get
        {
            if (SelectedArticle is { Weighable: true })
            {
                return SelectedArticle.UnitMeasure;
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// Raises PropertyChanged only when the value really changes and recomputes nothing; callers
    /// run UpdateTotalPrice to reprice a weighed line.
    /// </summary>
    public decimal? WeightValue
    {
        get => _weightValue;
        set
        {
            if (_weightValue != value)
            {
                _weightValue = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Weights of 1 or more print in the scale unit with up to three decimals and no trailing
    /// zeros, e.g. 2.500 with unit KG gives "2.5kg"; smaller weights are multiplied by 1000 and
    /// printed whole with the unit from UnitConversionHelper, e.g. 0.75 gives "750" followed by the
    /// converted unit.
    /// </summary>
    public string DisplayedWeightValue
    {
        get
        {
            if (WeightValue.HasValue)
            {
                if (WeightValue.Value >= 1)
                {
                    return WeightValue.Value.ToString("0.###", CultureInfo.InvariantCulture) +
                       ScaleUnit.ToLower(CultureInfo.InvariantCulture);
                }
                else
                {
                    return (WeightValue.Value * 1000).ToString("F0", CultureInfo.InvariantCulture) +
                       UnitConversionHelper.ConvertUnit(ScaleUnit);
                }
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// A plain setter with no notification or repricing; IncrementQuantity and DecrementQuantity do
    /// both.
    /// </summary>
    public int Quantity { get; set; }

    public bool Hidden { get; set; }

    public int InitialQuantity { get; set; }

    /// <summary>
    /// Written by UpdateTotalPrice, UpdateDisplayPriceWithOption and ApplyFixedDiscountToTotal;
    /// whichever ran last decides the value.
    /// </summary>
    public decimal TotalPrice { get; set; }

    /// <summary>
    /// Left out of serialization, so a deserialized instance has a null Product and the members
    /// computed from it yield null or empty values until it is loaded again.
    /// </summary>
    [MemoryPackIgnore]
    public Models.Product? Product { get; set; }

    /// <summary>
    /// Unit price after a percentage discount; while a fixed discount applies it equals FullPrice,
    /// because the amount comes off TotalPrice instead.
    /// </summary>
    public decimal DisplayPrice { get; set; }

    /// <summary>
    /// Unit price after the catalog or order discount; it is set only during initialization and
    /// later discounts leave it alone.
    /// </summary>
    public decimal CatalogDisplayPrice { get; set; }

    /// <summary>
    /// DisplayPrice plus the TotalPrice of every option, bundle categories included.
    /// </summary>
    public decimal DisplayPriceWithOption { get; set; }

    /// <summary>
    /// Undiscounted unit price, taken from the selected article's sale price or else from
    /// GetProductPrice.
    /// </summary>
    public decimal FullPrice { get; set; }

    /// <summary>
    /// FullPrice plus FullPrice × Quantity of each selected option outside bundle categories.
    /// </summary>
    public decimal FullPriceWithOption { get; set; }

    /// <summary>
    /// Setting 0 also clears option discounts and ValoricDiscount, because ApplyFixedDiscount takes
    /// its else branch when the amount fits the product total.
    /// </summary>
    public decimal FixedDiscount
    {
        get => _fixedDiscount;
        set
        {
            _fixedDiscount = value;

            ApplyFixedDiscount(value);
        }
    }

    /// <summary>
    /// Besides storing the share, the setter reprices: with a positive value DisplayPrice stays at
    /// FullPrice, and UpdateTotalPrice then subtracts this value once from the line total. Example:
    /// FullPrice 10, Quantity 2 and FixedDiscount 5 give a share of 5 and a TotalPrice of 20 − 5 =
    /// 15.
    /// </summary>
    public decimal ValoricDiscount
    {
        get => _valoricDiscount;
        set
        {
            _valoricDiscount = value;

            ApplyDiscount(value, true);
            UpdateDisplayPriceWithOption();
            UpdateTotalPrice();
        }
    }

    /// <summary>
    /// A positive value is applied as a percentage of FullPrice; 0 or less restores the discount
    /// the product had when it was initialized. Example: FullPrice 20 at 15 gives a discount of
    /// 3.00 and a DisplayPrice of 17.00.
    /// </summary>
    public decimal CustomDiscount
    {
        get => _customDiscount;
        set
        {
            if (value > 0)
            {
                // Applying new discount
                ApplyDiscount(value, false);
            }
            else
            {
                // Clearing discount - reset to initial product discount
                ApplyDiscount(_initialProductDiscount, false);
            }

            UpdateDisplayPriceWithOption();
            UpdateTotalPrice();
            _customDiscount = value;
        }
    }

    /// <summary>
    /// Setting true drops the percentage discount, clears option discounts and zeroes
    /// ValoricDiscount; setting false only changes the flag and restores no prices.
    /// </summary>
    public bool DiscountRemoved
    {
        get => _discountRemoved;
        set
        {
            if (value)
            {
                ApplyDiscount(0, false);
                RemoveDiscountFromOptions();
                UpdateDisplayPriceWithOption();
                UpdateTotalPrice();
                // This runs while the flag still holds its old value; the total is not cut because
                // ValoricDiscount is now 0.
                ValoricDiscount = 0;
            }
            _discountRemoved = value;
        }
    }

    private bool _discountRemoved;

    /// <summary>
    /// Reaches every category, bundles included, but only options with a nomenclature id and a
    /// positive full price, and reprices each with no discount.
    /// </summary>
    private void RemoveDiscountFromOptions()
    {
        foreach (var category in OptionCategoryViewModels)
        {
            foreach (var option in category.OptionViewModels.Where(o => o.Option.NomenclatureId > 0 && o.FullPrice > 0))
            {
                option.Discount = 0;
                option.DiscountIsFixed = false;
                option.CalculateDisplayPrice(0);
            }
        }
    }

    public ProductType ProductType { get; set; }

    public bool IsVoucher { get; set; }

    public string? VoucherNumber { get; set; }

    /// <summary>
    /// Builds a relative path from the product id and its first image id, or null when no product
    /// or image is loaded; ImageUrl and SmallImageUrl follow the same pattern with another folder
    /// or suffix.
    /// </summary>
    public string? ThumbnailUrl => Product?.ImageIds.Any() == true
        ? $"/tenant/optimized_images/products/{Product.Id}_{Product.ImageIds.FirstOrDefault()}_thumbnail.webp"
        : null;

    public string? ImageUrl => Product?.ImageIds.Any() == true
        ? $"/tenant/optimized_images/products/{Product.Id}_{Product.ImageIds.FirstOrDefault()}.webp"
        : null;

    public string? SmallImageUrl => Product?.ImageIds.Any() == true
        ? $"/tenant/optimized_images/small/products/{Product.Id}_{Product.ImageIds.FirstOrDefault()}.webp"
        : null;


    public string? SpecialMentions { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Supplies the ManagementView that the combo article refresh is scoped to.
    /// </summary>
    public PointOfSaleView PointOfSale { get; set; }

    /// <summary>
    /// Computed on each read. With no combos it is null; with exactly one combo it is that combo's
    /// article whatever is selected; otherwise it looks for a combo whose option ids equal the
    /// selected fundamental options exactly. Example: a selection of {7, 3} matches a combo with
    /// groups {3, 7} but not one with {3}. The result is also null when the matched combo has no
    /// article.
    /// </summary>
    public ArticleView? SelectedArticle
    {
        get
        {
            if (Product?.ComboOptionItems == null || !Product.ComboOptionItems.Any())
            {
                return null;
            }
            if (Product.ComboOptionItems.Count() == 1)
            {
                return Product.ComboOptionItems.First().Article;
            }
            var selectedOptions = OptionCategoryViewModels
        .Where(oc => oc.Classification == CategoryClassification.Fundamental)
        .SelectMany(x => x.OptionViewModels)
        .Where(x => x.Quantity > 0)
        .Select(x => x.Option.Id).ToList() ?? new List<decimal>();

            var matchingCombo = Product.ComboOptionItems?.FirstOrDefault(c => c.OptionsGroups is not null &&
                              c.OptionsGroups.Select(og => og.OptionId).OrderBy(id => id)
                                  .SequenceEqual(selectedOptions.OrderBy(id => id)));
            return matchingCombo?.Article;
        }
    }


    /// <summary>
    /// True when the current article carries the guarantee, or when any option in any category is
    /// flagged, selected or not.
    /// </summary>
    public bool IsSGRProduct
    {
        get
        {
            if (SelectedArticle is { HasSGRGuarantee: true })
            {
                return true;
            }

            return OptionCategoryViewModels?
                .SelectMany(oc => oc.OptionViewModels)
                .Any(o => o.IsSGRProduct) == true;

        }
    }

    /// <summary>
    ///     Total SGR value for this product and its options (value * quantity * product/option quantity).
    ///     Null when no SGR applies.
    /// </summary>
    public decimal? SGRTaxValue
    {
        get
        {
            if (!IsSGRProduct)
            {
                return null;
            }

            // Example of the product part: an SGRValue of 0.50 with an SGRGuaranteeQuantity of 6
            // adds 3.00; a missing SGRValue counts as 0.
            decimal total = 0m;

            // Product itself
            if (SelectedArticle is { HasSGRGuarantee: true })
            {
                total += SelectedArticle.SGRValue.GetValueOrDefault() * SelectedArticle.SGRGuaranteeQuantity;
            }

            // Bundle items count only when IsSelected, while other options count through their
            // quantity, so an option at quantity 0 adds nothing.
            if (OptionCategoryViewModels != null)
            {
                // Bundle inner items
                decimal bundleTotal = OptionCategoryViewModels
                    .Where(oc => oc.Classification == CategoryClassification.BundleProduct)
                    .SelectMany(oc => oc.OptionViewModels)
                    .Where(o => o.IsSGRProduct && o.SGRTaxValue.HasValue && o.IsSelected)
                    .Sum(o => (o.SGRTaxValue ?? 0m) * o.Quantity);

                // Other selected options
                decimal optionsTotal = OptionCategoryViewModels
                    .Where(oc => oc.Classification != CategoryClassification.BundleProduct)
                    .SelectMany(oc => oc.OptionViewModels)
                    .Where(o => o.IsSGRProduct && o.SGRTaxValue.HasValue)
                    .Sum(o => (o.SGRTaxValue ?? 0m) * o.Quantity);

                total += bundleTotal + optionsTotal;
            }

            // A flagged product whose values sum to 0 still reports null.
            return total > 0 ? total : null;
        }
    }

    /// <summary>
    /// Image srcset metadata for server-rendered optimized images (populated in InitializeAsync).
    /// </summary>
    public Dictionary<int, string> ImageVariants { get; private set; }
    /// <summary>
    /// Keyed by ScreenSize and filled together with ImageVariants by InitializeImageSrcSets; these
    /// stay null until an initialization reaches that call.
    /// </summary>
    public Dictionary<ScreenSize, int> ImageSlotWidths { get; private set; }
    public Dictionary<int, string> ThumbnailVariants { get; private set; }
    public Dictionary<ScreenSize, int> ThumbnailSlotWidths { get; private set; }

    /// <summary>
    /// The RelayCommand attribute generates a bindable IncrementQuantityCommand. The fixed discount
    /// is split again afterwards because its product share is capped at FullPrice × Quantity.
    /// Example: FullPrice 10 with FixedDiscount 25 puts 20 on the product and 5 on options at
    /// quantity 2, but all 25 on the product at quantity 3, which clears the option discounts.
    /// </summary>
    [RelayCommand]
    public void IncrementQuantity()
    {
        Quantity++;
        UpdateFullPriceWithOption();
        UpdateDisplayPriceWithOption();
        UpdateTotalPrice(false);
        if (FixedDiscount > 0)
        {
            ApplyFixedDiscount(FixedDiscount);
        }
        OnPropertyChanged(nameof(Quantity));
    }

    /// <summary>
    /// Does nothing at quantity 0, so the count never goes negative.
    /// </summary>
    [RelayCommand]
    public void DecrementQuantity()
    {
        if (Quantity > 0)
        {
            Quantity--;
            UpdateDisplayPriceWithOption();
            UpdateTotalPrice(false);
            UpdateFullPriceWithOption();
            if (FixedDiscount > 0)
            {
                ApplyFixedDiscount(FixedDiscount);
            }
            // Once the line is empty, all three discount states are reset; clearing CustomDiscount
            // brings back the product's initial percentage.
            if (Quantity == 0)
            {
                CustomDiscount = 0;
                FixedDiscount = 0;
                DiscountRemoved = false;
            }
            OnPropertyChanged(nameof(Quantity));
        }
    }

    public void SetInitialQuantity(int quantity)
    {
        InitialQuantity = quantity;
        OnPropertyChanged(nameof(InitialQuantity));
    }

    /// <summary>
    /// With updateFullPrice the price is reread through GetProductPrice and DisplayPrice is reset
    /// to it, dropping any percentage discount. Bundle categories are left out of the option sum
    /// here, and a weighed line multiplies by the weight instead of Quantity. Examples:
    /// DisplayPrice 12.40 at weight 0.75 gives 9.30; options 1.50 plus DisplayPrice 8.00 at
    /// quantity 3 give 28.50. Rounding is to 2 places, midpoint away from zero.
    /// </summary>
    public void UpdateTotalPrice(bool updateFullPrice = false)
    {
        if (updateFullPrice)
        {
            FullPrice = GetProductPrice(Product);
            DisplayPrice = FullPrice;
        }

        var optionsOnlyPrice = OptionCategoryViewModels
            .Where(oc => oc.Classification != CategoryClassification.BundleProduct)
            .SelectMany(o => o.OptionViewModels)
            .Sum(c => c.TotalPrice);

        if (IsScalable && WeightValue.HasValue)
        {
            TotalPrice = Math.Round(
                (optionsOnlyPrice + DisplayPrice) * WeightValue.Value,
                2,
                MidpointRounding.AwayFromZero);
        }
        else
        {
            TotalPrice = Math.Round(
                (optionsOnlyPrice + DisplayPrice) * Quantity,
                2,
                MidpointRounding.AwayFromZero);
        }

        ApplyFixedDiscountToTotal();
        OnPropertyChanged(nameof(TotalPrice));
    }

    /// <summary>
    /// Subtracts the product share once from the whole line total, not per unit, and only while a
    /// fixed discount is active and not removed.
    /// </summary>
    private void ApplyFixedDiscountToTotal()
    {
        if (FixedDiscount > 0 && ValoricDiscount > 0 && !DiscountRemoved)
        {
            TotalPrice -= ValoricDiscount;
        }
    }

    /// <summary>
    /// Picks which discount to apply again: none when removed, otherwise the fixed share, which
    /// keeps DisplayPrice at FullPrice, else the custom percentage when positive, falling back to
    /// the product's own percentage.
    /// </summary>
    public void UpdateDisplayPrice()
    {
        if (!DiscountRemoved)
        {
            if (ValoricDiscount > 0)
            {
                ApplyDiscount(ValoricDiscount, true);
            }
            else
            {
                ApplyDiscount(CustomDiscount > 0 ? CustomDiscount : Product.Discount, false);
            }
        }
        else
        {
            ApplyDiscount(0, false);
        }
    }
    /// <summary>
    /// Leaves TotalPrice as the unrounded DisplayPriceWithOption × Quantity with no weight or fixed
    /// deduction; callers that need those run UpdateTotalPrice afterwards.
    /// </summary>
    public void UpdateDisplayPriceWithOption()
    {
        var optionItemsTotal = OptionCategoryViewModels.SelectMany(o => o.OptionViewModels).Sum(c => c.TotalPrice);
        DisplayPriceWithOption = optionItemsTotal + DisplayPrice;
        TotalPrice = DisplayPriceWithOption * Quantity;
        OnPropertyChanged(nameof(TotalPrice));
        OnPropertyChanged(nameof(DisplayPriceWithOption));
    }

    /// <summary>
    /// Counts only options with a positive quantity outside bundle categories, at their
    /// undiscounted price. Example: one option at 2.00 × 2 plus a FullPrice of 10 gives 14.00.
    /// </summary>
    public void UpdateFullPriceWithOption()
    {
        var optionItemsTotal = OptionCategoryViewModels
            .Where(oc => oc.Classification != CategoryClassification.BundleProduct)
            .SelectMany(o => o.OptionViewModels)
            .Where(c => c.Quantity > 0)
            .Sum(c => c.FullPrice * c.Quantity);

        FullPriceWithOption = (optionItemsTotal ?? 0) + FullPrice;
        OnPropertyChanged(nameof(FullPriceWithOption));
    }

    /// <summary>
    /// InitializeOptionCategoriesAsync replaces this list as a whole, while
    /// InitializeOrderProductAsync appends to whatever it already holds.
    /// </summary>
    public List<OptionCategoryViewModel> OptionCategoryViewModels { get; set; } = new();
    /// <summary>
    /// Holds the order line's option ids after an order load, or the selected option ids after
    /// SyncOptionSelectionsFrom.
    /// </summary>
    public List<decimal> OptionIds = new();
    /// <summary>
    /// Product discount captured at initialization; CustomDiscount falls back to it when cleared.
    /// </summary>
    private decimal _initialProductDiscount;
    /// <summary>
    /// Set only by InitializeAsync, which it turns into a one-time call;
    /// InitializeOrderProductAsync neither reads nor sets it.
    /// </summary>
    private bool _isInitialized;

    // Constructor
    public ProductViewModel(IProductService productService)
    {
        // Stores the service without a null check, unlike SetProductService; InitializeAsync
        // throws later if it is null.
        ProductService = productService;
    }

    /// <summary>
    /// Rebuilds the line from a saved order line, taking prices from the order rather than from the
    /// catalog.
    /// </summary>
    public async Task InitializeOrderProductAsync(
    decimal id,
    OrderProduct? orderProduct,
    IProductService productService,
    PointOfSaleView pos,
    string cultureCode = null)
    {
        // The service argument replaces any service set earlier and is used for every call below.
        ProductService = productService;

        // Names and option texts are localized with this code, which falls back to the current
        // culture's two-letter language name.
        var effectiveCultureCode = cultureCode ?? CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        decimal discountToUse = 0;

        if (orderProduct != null)
        {

            // discountToSend keeps the order's own form of discount for a transient product, while
            // discountToUse becomes a money amount per unit. Example: 10 percent of 25.00 gives
            // 2.50; a fixed order discount is used as stored.
            decimal discountToSend;
            if (!orderProduct.FixedDiscount)
            {
                discountToSend = orderProduct.PercentageDiscountValue;
                discountToUse = Math.Round(
                    orderProduct.PercentageDiscountValue * orderProduct.Price / 100M,
                    2,
                    MidpointRounding.AwayFromZero
                );
            }
            else
            {
                discountToSend = orderProduct.Discount;
                discountToUse = orderProduct.Discount;
            }

            // Codes starting with "S" are services; a null code counts as a product.
            var productType =
                orderProduct.CodeNomenclature?.StartsWith("S", StringComparison.OrdinalIgnoreCase) == true
                    ? ProductType.Service
                    : ProductType.Product;

            // A missing catalog product is replaced by one built from the order line, so the name
            // and discount still come through.
            Product = await ProductService.GetProductAsync(id).ConfigureAwait(false);
            if (Product == null)
            {
                // Backward compatibility: create transient product if DB restore messed up productstext
                Product = new Models.Product
                {
                    Id = orderProduct.ProductId,
                    WorkplaceId = orderProduct.ProductWorkplaceId,
                    Discount = discountToSend,
                    ProductTexts = orderProduct.OrderProductTexts?
                        .Select(pt => new ProductText
                        {
                            Id = pt.Id,
                            Name = pt.Name ?? string.Empty,
                            CountryCode = pt.CountryCode,
                            ProductId = orderProduct.ProductId,
                            ProductWorkplaceId = orderProduct.ProductWorkplaceId
                        })
                        .ToList() ?? new List<ProductText>(),
                    ProductType = productType,
                    IsAvailable = true
                };
            }

        }
        else
        {
            // With no order line, empty models are used, so Quantity and InitialQuantity come out
            // as 1 and all prices as 0.
            Product = new Models.Product();
            orderProduct = new OrderProduct();
        }

        // preserve the initial discount for reference
        _initialProductDiscount = Product.Discount;

        // The ManagementView of this point of sale scopes the combo refresh further down.
        PointOfSale = pos;
        ViewModelId = Guid.NewGuid();

        // — basic props —
        Id = Product.Id;
        // The order quantity is cut to an int for the count, at least 1, but kept whole as the
        // weight. For 0.75 kg, Quantity is 1 and WeightValue is 0.75.
        Quantity = Math.Max(1, (int)orderProduct!.Quantity);
        // Set even for articles that are not weighable; it only affects totals when IsScalable is
        // true.
        WeightValue = orderProduct.Quantity;
        InitialQuantity = Math.Max(1, (int)orderProduct!.Quantity);
        // Example: an order price of 25.00 with a 10 percent discount gives DisplayPrice 22.50
        // and, at quantity 2, TotalPrice 45.00.
        FullPrice = orderProduct.Price;
        DisplayPrice = FullPrice - discountToUse;
        CatalogDisplayPrice = FullPrice - discountToUse;
        TotalPrice = DisplayPrice * Quantity;

        // — product type from nomenclature —
        ProductType = orderProduct.CodeNomenclature?.StartsWith("S", StringComparison.OrdinalIgnoreCase) == true
            ? ProductType.Service
            : ProductType.Product;

        // — localized name —
        Name = orderProduct.Name ?? string.Empty;
        // Kept as a public field so callers can read the order's article id directly.
        MappedArticleId = orderProduct!.NomenclatureId;

        SpecialMentions = orderProduct.SpecialMentions;

        // — selected options —
        var selectedOptions = orderProduct!.OrderProductOptions ?? new List<OrderProductOption>();
        // Option ids come straight from the order line, whether or not those options still exist
        // in the catalog.
        OptionIds = selectedOptions.Select(o => o.OptionId).ToList();
        IsVoucher = orderProduct!.IsVoucher;
        VoucherNumber = orderProduct!.VoucherNumber;

        // — build option‑category view‑models —
        if (Product.OrderedOptionCategories != null)
        {
            // Each category is built with the order's selections, the per-unit discount and the
            // fixed flag, and is added without the IsActive check that InitializeAsync applies.
            foreach (var c in Product.OrderedOptionCategories)
            {
                var vm = new OptionCategoryViewModel(ProductService.GetOptionCategoryService());
                await vm.InitializeOrderProductOptionAsync(
                    c.Id,
                    ProductService.GetOptionCategoryService(),
                    selectedOptions,
                    discountToUse,
                    orderProduct!.FixedDiscount,
                    effectiveCultureCode).ConfigureAwait(false);
                OptionCategoryViewModels.Add(vm);
            }
        }

        // — build full description from localized option names —
        Description = string.Join(", ",
            orderProduct?.OrderProductOptions?
                .Select(o => o.OrderProductOptionTexts.GetLocalizedValue(
                    effectiveCultureCode,
                    t => t.CountryCode,
                    t => t.Name,
                    fallbackCountryCode: "RO"))
                .Where(name => !string.IsNullOrWhiteSpace(name))
            ?? Enumerable.Empty<string>());

        // This first pass uses the options as loaded from the order; it runs again after the combo
        // refresh.
        UpdateFullPriceWithOption();


        // — restore fixed‑price discount if any —
        if (orderProduct.Discount > 0 && orderProduct.FixedDiscount)
        {
            // The setter splits the stored amount. Example: FullPrice 10, Quantity 1 and a
            // discount of 14 put 10 on the product and spread 4 over the options.
            FixedDiscount = orderProduct.Discount;
        }

        // — refresh combo/article data from DB —
        Product = await RefreshProductComboOptionArticlesAsync(Product, ProductService, pos.ManagementView).ConfigureAwait(false);

        // Repeated after the refresh, since the articles can now change SelectedArticle and option
        // pricing.
        UpdateFullPriceWithOption();
        // Total is computed after DisplayPriceWithOption, so the weighed, rounded value is kept.
        UpdateDisplayPriceWithOption();
        // Called without a full-price refresh, so the order's price and discount are kept rather
        // than replaced by catalog prices.
        UpdateTotalPrice();

        InitializeImageSrcSets();
        // Category events are attached only now, so option changes made during the load do not
        // trigger CalculateFullPrice.
        SubscribeToCategoryEvents();

    }

    /// <summary>
    /// With exactly one combo, the article's bundle flag decides between Product and BundleProduct.
    /// Otherwise a combo whose article code or nomenclature code starts with an uppercase "S" makes
    /// it a Service; this test is case-sensitive, unlike the one in InitializeOrderProductAsync.
    /// With no combos the result is Product.
    /// </summary>
    public static ProductType GetProductType(Models.Product product)
    {
        if (product.ComboOptionItems != null && product.ComboOptionItems.Any() && product.ComboOptionItems.Count == 1)
        {
            if (!(product.ComboOptionItems?.FirstOrDefault()?.Article
                ?.IsBundleProduct ?? false))
            {
                return ProductType.Product;
            }

            return ProductType.BundleProduct;
        }


        if (product.ComboOptionItems?.Any(c =>
               c?.Article?.ArticleCode?.StartsWith("S") == true || c?.CodeNomenclature?.StartsWith("S") == true) == true)
        {
            return ProductType.Service;
        }
        return ProductType.Product;
    }

    /// <summary>
    /// The setter always raises PropertyChanged, even for an unchanged value; InitializeAsync
    /// writes the backing field directly, so loading raises no notification.
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            _isAvailable = value;
            OnPropertyChanged(nameof(IsAvailable));
        }
    }
    private bool _isAvailable = true;

    /// <summary>
    /// Used by the MemoryPack deserializer; the instance has no ProductService until
    /// SetProductService is called.
    /// </summary>
    [MemoryPackConstructor]
    public ProductViewModel()
    {

    }

    /// <summary>
    /// The steps run in a fixed order: build the active option categories with the current
    /// percentage, prune fundamental options to those used by combos, refresh combo articles, which
    /// drops options whose combo has no article, price the options, auto-select required ones, then
    /// set the product prices. A missing product returns without setting _isInitialized, so a later
    /// call tries again.
    /// </summary>
    public async Task InitializeAsync(decimal id, PointOfSaleView pos)
    {
        if (_isInitialized)
            return;

        if (ProductService == null)
        {
            throw new InvalidOperationException("ProductService is not set.");
        }

        var product = await ProductService.GetProductAsync(id).ConfigureAwait(false);
        if (product == null)
        {
            return;
        }

        // preserve the initial discount
        _initialProductDiscount = product.Discount;

        PointOfSale = pos;
        ViewModelId = Guid.NewGuid();

        // Assign fields to observe changes
        Product = product;
        Id = product.Id;
        Name = product.Title;
        _isAvailable = product.IsAvailable;
        ProductType = GetProductType(Product);

        await InitializeOptionCategoriesAsync(Product).ConfigureAwait(false);

        // Runs synchronously despite its name; only fundamental categories are pruned.
        FilterOptionsAsync(Product);

        if (Product != null)
        {
            // Falls back to the current Product if the refresh returns null.
            Product = await RefreshCurrentProductComboOptionArticlesAsync().ConfigureAwait(false) ?? Product;

            // Option prices are computed before any option is selected, so the base price is the
            // one GetProductPrice gives for an empty selection.
            CalculateOptionsPrice(Product);
            // Selecting defaults here changes the fundamental selection, so the GetProductPrice
            // calls below reflect the combo those defaults match.
            InitializeDefaultOptions();

            // Price
            FullPrice = GetProductPrice(Product);
            CatalogDisplayPrice = GetProductPrice(Product);
            DisplayPriceWithOption = GetProductPrice(Product);
            DisplayPrice = FullPrice;
            // Example: FullPrice 20 with a product discount of 10 gives DisplayPrice 18.00, and
            // CatalogDisplayPrice below also becomes 18.
            ApplyDiscount(Product.Discount, false);
            if (Product.Discount > 0 && FullPrice > 0)
            {
                var discountedValue = Product.Discount * FullPrice / 100m;
                CatalogDisplayPrice = FullPrice - discountedValue;
            }

            // A free product has its discount cleared on the loaded model itself.
            if (FullPrice == 0)
            {
                Product.Discount = 0;
            }

        }

        InitializeImageSrcSets();
        SubscribeToCategoryEvents();
        _isInitialized = true;
    }


    /// <summary>
    /// Throws when the service or point of sale is missing, updates combo articles in place and
    /// returns null only when no Product is loaded.
    /// </summary>
    public async Task<Models.Product?> RefreshCurrentProductComboOptionArticlesAsync()
    {
        if (ProductService == null)
        {
            throw new InvalidOperationException("ProductService is not set.");
        }

        if (PointOfSale == null)
        {
            throw new InvalidOperationException("PointOfSale is not set.");
        }

        if (Product != null)
        {
            Product = await RefreshProductComboOptionArticlesAsync(Product, ProductService, PointOfSale.ManagementView).ConfigureAwait(false);
        }

        return Product;
    }
    /// <summary>
    /// Only asks the affected options to recompute their own totals; this line's TotalPrice is not
    /// recalculated here.
    /// </summary>
    public void ReApplyFixedDiscountToOptions()
    {
        if (FixedDiscount > 0 && ValoricDiscount > 0 && !DiscountRemoved)
        {
            foreach (var category in OptionCategoryViewModels)
            {
                foreach (var option in category.OptionViewModels.Where(o =>
                             o.Option.NomenclatureId > 0 && o.FullPrice > 0))
                {
                    option.UpdateTotalPrice();
                }
            }
        }
    }
    /// <summary>
    /// FullPrice is reread from the current article or GetProductPrice on every call before any
    /// discount is applied. A percentage rounds the discount amount first and then the price.
    /// Example: 19.99 at 15 gives 2.9985, rounded to 3.00, and a price of 16.99. A fixed discount
    /// keeps DisplayPrice at FullPrice. A negative discount, or a positive one on a zero price,
    /// leaves DisplayPrice as it was.
    /// </summary>
    private void ApplyDiscount(decimal discount, bool isFixed)
    {
        if (Product == null)
        {
            return;
        }
        var salePricWithVat = SelectedArticle?.SalePriceWithVAT;
        FullPrice = salePricWithVat ?? GetProductPrice(Product);
        if (discount > 0 && FullPrice > 0)
        {
            if (isFixed)
            {
                DisplayPrice = FullPrice;


            }
            else
            {
                var discountedValue = Math.Round(discount * FullPrice / 100m, 2, MidpointRounding.AwayFromZero);
                DisplayPrice = Math.Round(FullPrice - discountedValue, 2, MidpointRounding.AwayFromZero);

            }
            return;
        }

        if (discount == 0)
        {
            DisplayPrice = FullPrice;
        }

    }

    /// <summary>
    /// True only when the combo list exists and holds at least one item.
    /// </summary>
    private static bool VerifyComboOptionItems(Models.Product product)
    {
        if (product.ComboOptionItems == null)
        {
            return false;
        }

        if (product.ComboOptionItems.Any())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Order of precedence for the percentage: removed gives 0, then a positive custom value, then
    /// the product's discount, and 0 with no product.
    /// </summary>
    private decimal GetDiscountValue()
    {
        if (DiscountRemoved)
        {
            return 0M;
        }

        if (CustomDiscount > 0)
        {
            return CustomDiscount;
        }

        return Product?.Discount ?? 0M;
    }

    /// <summary>
    /// The product absorbs up to FullPrice × Quantity and any excess goes to the options; otherwise
    /// option discounts are cleared. Example: FullPrice 8, Quantity 2 and an amount of 20 give the
    /// product 16 and the options 4. At quantity 0 the cap is 0, so any positive amount goes
    /// entirely to the options. Assigning ValoricDiscount in each branch triggers its setter's
    /// repricing.
    /// </summary>
    private void ApplyFixedDiscount(decimal discount)
    {

        var remainingDiscount = discount;

        var totalProductPrice = FullPrice * Quantity;

        if (remainingDiscount > totalProductPrice)
        {
            var remainingDiscountForOptions = remainingDiscount - totalProductPrice;
            ApplyFixedDiscountToOptions(remainingDiscountForOptions);
            ValoricDiscount = Math.Round(totalProductPrice, 2, MidpointRounding.AwayFromZero);
        }
        else
        {
            RemoveDiscountFromOptions();
            ValoricDiscount = Math.Round(remainingDiscount, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Fills options greedily in category order, each up to its FullPrice × Quantity. Example: 4.00
    /// over options worth 3.00 and 5.00 gives 3.00 to the first and 1.00 to the second. The loop
    /// stops once the amount is used up, so later options are not touched.
    /// </summary>
    private void ApplyFixedDiscountToOptions(decimal remainingDiscount)
    {


        if (remainingDiscount <= 0)
        {
            ClearOptionDiscounts();
            return;
        }

        // Only options outside bundle categories that have a nomenclature id, a positive price and
        // a positive quantity can take a share.
        var optionsWithoutDiscount = OptionCategoryViewModels
            .Where(oc => oc.Classification != CategoryClassification.BundleProduct)
            .SelectMany(c => c.OptionViewModels)
            .Where(o => o.Option.NomenclatureId > 0 && o.FullPrice != null && o.FullPrice > 0 && o.Quantity > 0)
            .ToList();

        if (!optionsWithoutDiscount.Any())
        {
            return;
        }

        var totalOptionsPrice = optionsWithoutDiscount.Sum(o => o.FullPrice.Value * o.Quantity);

        if (totalOptionsPrice == 0)
        {
            return;
        }
        var discountToApply = remainingDiscount;

        foreach (var option in optionsWithoutDiscount)
        {
            if (discountToApply <= 0)
            {
                break;
            }

            var optionTotalPrice = option.FullPrice.Value * option.Quantity;

            if (discountToApply > optionTotalPrice)
            {
                option.Discount = optionTotalPrice;
                discountToApply -= optionTotalPrice;
            }
            else if (discountToApply > 0)
            {
                // Last element
                option.Discount = discountToApply;
                discountToApply = 0;
            }
            else
            {
                option.Discount = 0;
            }


            // Marking the discount as fixed tells the option that Discount is a money amount, not
            // a percentage.
            option.DiscountIsFixed = true;
            option.CalculateDisplayPrice(option.Discount);
        }
    }
    /// <summary>
    /// Resets only options that currently carry a positive discount, in every category.
    /// </summary>
    private void ClearOptionDiscounts()
    {
        foreach (var category in OptionCategoryViewModels)
        {
            foreach (var option in category.OptionViewModels.Where(o =>
                         o.Option.NomenclatureId > 0 && o.Discount > 0))
            {
                option.Discount = 0;
                option.DiscountIsFixed = false;
                option.CalculateDisplayPrice(0);
            }
        }
    }
    /// <summary>
    /// Applies one discount to each eligible option outside bundle categories, or a share of it
    /// weighted by the option's part of FullPriceWithOption × Quantity. Example: with a fixed
    /// discount of 8, a line worth 20 and an option worth 5.00, the weight is 0.25 and the option
    /// gets 2.00. Nothing happens when the line total is 0 or less, including at quantity 0.
    /// </summary>
    public void ApplyDiscountToOptions(decimal discount, bool calculateDiscountWeight)
    {

        var totalOptionsPrice = this.FullPriceWithOption * Quantity;
        if (totalOptionsPrice <= 0) return;

        foreach (var category in OptionCategoryViewModels.Where(c => c.Classification != CategoryClassification.BundleProduct))
        {
            foreach (var option in category.OptionViewModels.Where(o => o.Option.NomenclatureId > 0 && o.FullPrice != null && o.Quantity > 0))
            {
                var optDiscount = discount;

                if (calculateDiscountWeight)
                {
                    var optionTotalPrice = option.FullPrice.Value * option.Quantity;

                    var optTotalWeightInProductOptionsPrice = optionTotalPrice / totalOptionsPrice;
                    // calculate discount for option based on its weight in product options price
                    var optDiscountWeight = discount * optTotalWeightInProductOptionsPrice;
                    if (FixedDiscount > 0)
                    {

                        optDiscount = Math.Round(optDiscountWeight, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // Without a fixed discount, the weighted share is turned into a percentage
                        // of the option's own total.
                        optDiscount = Math.Round((optDiscountWeight / (option.FullPrice.Value * option.Quantity) * 100), 2, MidpointRounding.AwayFromZero);
                    }

                }

                option.Discount = optDiscount;
                option.DiscountIsFixed = FixedDiscount > 0;
                option.CalculateDisplayPrice(optDiscount);

            }
        }
    }

    /// <summary>
    /// Every category is initialized with the current percentage discount, and only active ones are
    /// kept; the list is then replaced, and with no categories it becomes empty.
    /// </summary>
    private async Task InitializeOptionCategoriesAsync(Models.Product product)
    {

        if (product?.OrderedOptionCategories?.Any() == true)
        {


            var discountValue = GetDiscountValue();

            var tempOptionCategories = new List<OptionCategoryViewModel>();
            foreach (var c in product.OrderedOptionCategories)
            {
                var optionCategory = new OptionCategoryViewModel(ProductService.GetOptionCategoryService());
                if (optionCategory != null)
                {


                    await optionCategory.InitializeAsync(
                        c.Id,
                        discountValue,
                        false).ConfigureAwait(false);

                    if (optionCategory.OptionCategory?.IsActive ?? false)
                    {
                        tempOptionCategories.Add(optionCategory);
                    }

                }
            }
            OptionCategoryViewModels = tempOptionCategories;
            // Bundle product need to set quantity for the bundle include option in the Options collection


            if (product.ProductType == ProductType.BundleProduct)
            {
                // For a bundle, each bundle option gets its quantity and nomenclature data from
                // the bundle component of the first combo's article, using 0 as the article id
                // when there is no combo.
                var bundleCategories = OptionCategoryViewModels
                    .Where(oc => oc.Classification == CategoryClassification.BundleProduct)
                    .ToList();

                foreach (var option in bundleCategories.Select(o => o.OptionViewModels).SelectMany(o => o))
                {
                    var bundleComponent = await ProductService.GetBundleArticleComponent(
                         product?.ComboOptionItems?.FirstOrDefault()?.NomenclatureId ?? 0,
                         option.Option.NomenclatureId ?? 0);

                    var opFull = await ProductService.GetOptionCategoryService()
                        .GetOptionService()
                        .GetOptionAsync(option.Option.Id);

                    // The component quantity is cut to an int, so 2.5 becomes 2.
                    option.Quantity = (int)bundleComponent.Quantity;
                    option.SetInitialQuantity((int)bundleComponent.Quantity);
                    option.Option.CodeNomenclature = bundleComponent.CodeNomenclature;
                    option.Option.NomenclatureId = bundleComponent.ComponentArticleId;
                    option.Option.NomenclatureWorkplaceId =
                        bundleComponent.ComponentArticleWorkplaceId;
                    // The article is taken from a fresh load of the option; it is null when that
                    // load finds nothing.
                    option.Option.article = opFull?.article;
                }
            }
        }
        else
        {
            OptionCategoryViewModels = new List<OptionCategoryViewModel>();
        }

    }

    /// <summary>
    /// When any combo lists option groups, fundamental categories keep only options that some combo
    /// references. Example: combos that reference 3 and 7 cut a category of 3, 5 and 7 down to 3
    /// and 7. Each category gets a new filtered list, and other categories are left alone.
    /// </summary>
    public void FilterOptionsAsync(Models.Product product)
    {
        if (VerifyComboOptionItems(product))
        {
            if (product.ComboOptionItems.Any(c => c.OptionsGroups != null && c.OptionsGroups.Any()))
            {
                List<decimal> optionIds = new List<decimal>();


                optionIds = product.ComboOptionItems
                    .Where(o => o.OptionsGroups != null && o.OptionsGroups.Any())
                    .SelectMany(o => o.OptionsGroups ?? new List<OptionsGroup>())
                    .Where(og => og != null)
                    .Select(og => og.OptionId)
                    .ToList();



                var fundamentalCategories =
                    OptionCategoryViewModels.Where(o => o.Classification == CategoryClassification.Fundamental);

                foreach (var optionCategory in fundamentalCategories)
                {
                    optionCategory.OptionViewModels =
                        optionCategory.OptionViewModels.Where(o => optionIds.Contains(o.Id)).ToList();
                }


            }
        }
    }

    /// <summary>
    /// On failure the warning is logged and the product is returned unchanged, so its combos keep
    /// their previous articles; on success the combos are updated in place.
    /// </summary>
    private async Task<Models.Product?> RefreshProductComboOptionArticlesAsync(Models.Product product, IProductService productService, ManagementView management)
    {
        List<ArticleView> articles;
        try
        {
            articles = await productService.GetArticlesForProductId(product.Id, management).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Error getting articles for product {ProductId} (management {ManagementId}/{ManagementWorkplaceId}).", product.Id, management?.Id, management?.WorkplaceId);
            return product;
        }

        if (product.ComboOptionItems != null && product.ComboOptionItems.Any())
        {
            await ProcessComboOptionItems(product, articles);
        }

        return product;
    }

    /// <summary>
    /// Does all of its work synchronously and returns a completed task.
    /// </summary>
    private Task ProcessComboOptionItems(
    Models.Product product,
    IEnumerable<ArticleView> articles)
    {
        foreach (var combo in product.ComboOptionItems!)
        {
            UpdateComboWithArticle(combo, articles);
            ProcessComboOptionGroups(combo);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A combo with no matching article has its Article set to null, which can make
    /// ProcessComboOptionGroups drop its options.
    /// </summary>
    private static void UpdateComboWithArticle(ComboOptionsArticle combo,
        IEnumerable<ArticleView> articles)
    {
        combo.Article = articles.FirstOrDefault(a => a.ArticleId == combo.NomenclatureId);
    }

    /// <summary>
    /// When the combo has no article, each option it references is removed from the first category
    /// containing it, so it can no longer be chosen.
    /// </summary>
    private void ProcessComboOptionGroups(ComboOptionsArticle combo)
    {
        if (combo.OptionsGroups == null) return;

        var optionIds = combo.OptionsGroups
            .Where(og => og != null)
            .Select(og => og.OptionId);

        foreach (var optionId in optionIds)
        {
            var optionCategory = FindOptionCategoryForOption(optionId);
            if (optionCategory != null)
            {
                RemoveOptionIfNeeded(optionCategory, optionId, combo.Article == null);
            }
        }
    }

    private OptionCategoryViewModel? FindOptionCategoryForOption(decimal optionId)
    {
        return OptionCategoryViewModels.FirstOrDefault(oc =>
            oc.OptionViewModels.Any(ov => ov.Id == optionId));
    }

    /// <summary>
    /// The option is searched for either way, but removed only when shouldRemove is true.
    /// </summary>
    private static void RemoveOptionIfNeeded(OptionCategoryViewModel optionCategory,
        decimal optionId, bool shouldRemove)
    {
        var optionToRemove = optionCategory.OptionViewModels.FirstOrDefault(ov => ov.Id == optionId);
        if (optionToRemove != null && shouldRemove)
        {
            optionCategory.OptionViewModels.Remove(optionToRemove);
        }
    }

    /// <summary>
    /// Unlike SelectedArticle, which needs an exact match, this method accepts combos whose options
    /// are a subset of the selection and takes the cheapest.
    /// </summary>
    public decimal GetProductPrice(Models.Product productArg)
    {
        // 1) Grab all combos that have real articles
        var combosWithArticles = productArg.ComboOptionItems?
            .Where(c => c.Article is not null)
            .ToList();

        // 2) Grab the IDs of all “fundamental” options the user selected
        var fundamentalOptionIds = GetFundamentalOptionIds();

        // 3) If there are NO combos with articles, return the minimum of all combos (including those without articles) or 0
        if (combosWithArticles == null || combosWithArticles.Count == 0)
        {
            // GetMinimumPrice falls back to the smallest ItemPrice here, since none of these
            // combos has an article.
            return GetMinimumPrice(productArg.ComboOptionItems?.ToList());
        }

        // 4) If there’s exactly one “real” combo, return its article price
        if (combosWithArticles.Count == 1)
        {
            return GetSingleComboPrice(combosWithArticles[0]);
        }

        // 5) More than one combo + articles exist, so try to find one that matches your chosen options:
        var matchingCombos = FindAllMatchingCombos(combosWithArticles, fundamentalOptionIds);
        if (matchingCombos.Any())
        {
            return GetMinimumPrice(matchingCombos);
        }

        // 6) If none of those matched (e.g. the user didn’t pick anything), pick the cheapest among all combos
        return GetMinimumPrice(combosWithArticles);
    }

    /// <summary>
    /// Only options with a positive quantity in fundamental categories count as selected.
    /// </summary>
    private List<decimal> GetFundamentalOptionIds()
    {
        return OptionCategoryViewModels
            .Where(oc => oc.Classification == CategoryClassification.Fundamental)
            .SelectMany(ocv => ocv.OptionViewModels?.Where(ov => ov != null && ov.Quantity > 0) ??
                               Enumerable.Empty<OptionViewModel>())
            .Select(ov => ov.Id)
            .ToList();
    }

    /// <summary>
    /// Math.Round without a mode rounds a midpoint to even, so 2.345 becomes 2.34, while other
    /// prices in this class round midpoints away from zero.
    /// </summary>
    private static decimal GetSingleComboPrice(ComboOptionsArticle combo)
    {
        if (combo.Article != null)
        {
            return Math.Round(combo.Article.SalePriceWithVAT ?? 0, 2);
        }

        // Otherwise, fallback to combo.ItemPrice
        return Math.Round(combo.ItemPrice, 2);
    }

    /// <summary>
    /// A combo matches when it has at least one option id and all of them are selected; combos
    /// without option groups never match.
    /// </summary>
    private static List<ComboOptionsArticle> FindAllMatchingCombos(
        List<ComboOptionsArticle> combos,
        List<decimal> fundamentalOptionIds)
    {
        var results = new List<ComboOptionsArticle>();
        foreach (var combo in combos)
        {
            var ids = combo.OptionsGroups?
                .Select(og => og.OptionId)
                .ToList() ?? new List<decimal>();

            // If combos’ IDs are a non-empty subset of your selected fundamentals
            if (ids.Any() && ids.All(id => fundamentalOptionIds.Contains(id)))
            {
                results.Add(combo);
            }
        }
        return results;
    }

    /// <summary>
    /// When any combo has an article, only those are compared by sale price; otherwise every combo
    /// is compared by ItemPrice. Example: articles at 9.99 and 12.50 give 9.99. Midpoints round to
    /// even.
    /// </summary>
    private static decimal GetMinimumPrice(List<ComboOptionsArticle>? combos)
    {
        // If there are no combos at all, return 0
        if (combos == null || combos.Count == 0)
        {
            return 0M;
        }

        var validCombos = combos.Where(c => c.Article != null).ToList();
        if (validCombos.Any())
        {
            // Combos whose article has no sale price are skipped; with none priced the price is 0.
            return Math.Round(validCombos.Min(c => c.Article!.SalePriceWithVAT) ?? 0, 2);
        }
        else
        {
            return Math.Round(combos.Min(c => c.ItemPrice), 2);
        }
    }
    /// <summary>
    /// Gives each fundamental option a price equal to how much its cheapest combo costs above the
    /// base price, minus the product percentage. Example: with a base of 10 and combos {3} at 10
    /// and {7} at 13, option 3 gets 0 and option 7 gets 3, which becomes 2.70 with a 10 percent
    /// discount. Nothing changes when there are no combos or no fundamental options.
    /// </summary>
    public void CalculateOptionsPrice(Models.Product product, decimal? initialBasePrice = null)
    {
        if (product?.ComboOptionItems == null)
            return;

        var fundamentalOptions = GetFundamentalOptions();
        if (!fundamentalOptions.Any())
            return;

        var basePrice = initialBasePrice ?? GetProductPrice(product);
        var optionPriceDifferences = BuildOptionPriceDifferences(product.ComboOptionItems, basePrice);
        UpdateOptionDisplayPrices(fundamentalOptions, optionPriceDifferences, product.Discount);
    }

    private List<OptionViewModel> GetFundamentalOptions()
    {
        return OptionCategoryViewModels
            .Where(o => o.Classification == CategoryClassification.Fundamental)
            .SelectMany(c => c.OptionViewModels)
            .ToList();
    }

    /// <summary>
    /// Combos without a sale price or option groups are skipped; for each option id the smallest
    /// difference over all its combos is kept, and a combo cheaper than the base gives a negative
    /// difference.
    /// </summary>
    private static Dictionary<decimal, decimal> BuildOptionPriceDifferences(
        IEnumerable<ComboOptionsArticle> combos,
        decimal basePrice)
    {
        var priceDifferences = new Dictionary<decimal, decimal>();

        foreach (var combo in combos ?? Array.Empty<ComboOptionsArticle>())
        {
            if (combo.Article?.SalePriceWithVAT is not { } comboPrice)
                continue;

            if (combo.OptionsGroups == null)
                continue;

            var priceDifference = comboPrice - basePrice;

            foreach (var optionId in combo.OptionsGroups.Select(optionGroup => optionGroup.OptionId))
            {
                var currentDifference = priceDifferences.TryGetValue(optionId, out var existing)
                    ? existing
                    : priceDifference;

                priceDifferences[optionId] = Math.Min(currentDifference, priceDifference);
            }

            foreach (var optionGroup in combo.OptionsGroups)
            {
                if (optionGroup is null)
                {
                    continue;
                }

                UpdateOptionPriceDifference(priceDifferences, optionGroup.OptionId, priceDifference);
            }
        }

        return priceDifferences;
    }

    /// <summary>
    /// Adds the difference for a new option id, or lowers an existing one, keeping the minimum.
    /// </summary>
    private static void UpdateOptionPriceDifference(
        Dictionary<decimal, decimal> priceDifferences,
        decimal optionId,
        decimal priceDifference)
    {
        if (priceDifferences.ContainsKey(optionId))
        {
            if (priceDifference < priceDifferences[optionId])
            {
                priceDifferences[optionId] = priceDifference;
            }
        }
        else
        {
            priceDifferences[optionId] = priceDifference;
        }
    }

    /// <summary>
    /// Options without an entry keep their ArticlePrice; for the others, the raw difference is
    /// stored and then replaced with the discounted value on the first option with the same Id
    /// across all categories.
    /// </summary>
    private void UpdateOptionDisplayPrices(
        List<OptionViewModel> options,
        Dictionary<decimal, decimal> priceDifferences,
        decimal productDiscount)
    {
        foreach (var optionItem in options)
        {
            if (!priceDifferences.ContainsKey(optionItem.Id))
                continue;

            optionItem.ArticlePrice = priceDifferences[optionItem.Id];

            var optionVm = OptionCategoryViewModels
                .SelectMany(c => c.OptionViewModels)
                .FirstOrDefault(o => o.Id == optionItem.Id);

            if (optionVm != null)
            {
                ApplyDiscountToOption(optionVm, optionItem.ArticlePrice, productDiscount);
            }
        }
    }

    /// <summary>
    /// No rounding is applied. Example: 3.00 at 10 gives 2.70, and a negative difference stays
    /// negative at the same rate.
    /// </summary>
    private static void ApplyDiscountToOption(
        OptionViewModel option,
        decimal basePrice,
        decimal discountPercentage)
    {
        var discountAmount = discountPercentage * basePrice / 100;
        option.ArticlePrice = basePrice - discountAmount;
    }

    /// <summary>
    /// For each fundamental category that requires options, the first option is incremented once,
    /// even when more than one is required; a null MinOptions counts as no minimum.
    /// </summary>
    public void InitializeDefaultOptions()
    {

        var fundamentalCategories =
            OptionCategoryViewModels.Where(c => c.Classification == CategoryClassification.Fundamental);

        foreach (var category in fundamentalCategories)
        {
            // If it requires at least 1, auto-select the first
            if (category.MinOptions > 0 && category.OptionViewModels.Any())
            {
                var firstOption = category.OptionViewModels.First();
                firstOption.IncrementQuantity();
            }
        }

        UpdateTotalPrice();
    }

    /// <summary>
    /// Copies selections category by category, matching on category id, takes the source's weight
    /// when it has one and rebuilds OptionIds. No price method of this line is called here
    /// directly.
    /// </summary>
    public void SyncOptionSelectionsFrom(ProductViewModel source)
    {
        if (!CanSyncOptionSelections(source))
        {
            return;
        }

        var sourceCategories = source.OptionCategoryViewModels;

        foreach (var targetCategory in OptionCategoryViewModels)
        {
            var sourceCategory = FindSourceCategory(sourceCategories, targetCategory.Id);
            SyncCategorySelections(targetCategory, sourceCategory);
        }

        if (source.WeightValue.HasValue)
        {
            WeightValue = source.WeightValue;
        }

        OptionIds = BuildSelectedOptionIds();
    }

    /// <summary>
    /// Both instances must have a category list, or nothing is synced.
    /// </summary>
    private bool CanSyncOptionSelections(ProductViewModel source)
    {
        return source?.OptionCategoryViewModels != null && OptionCategoryViewModels != null;
    }

    /// <summary>
    /// Matches on Id and tolerates null entries in the source list.
    /// </summary>
    private static OptionCategoryViewModel? FindSourceCategory(
        IEnumerable<OptionCategoryViewModel?>? categories,
        decimal categoryId)
    {
        return categories?.FirstOrDefault(c => c?.Id == categoryId);
    }

    /// <summary>
    /// Sets each target option to the wanted quantity first, then tops up the category to its
    /// minimum.
    /// </summary>
    private static void SyncCategorySelections(
        OptionCategoryViewModel targetCategory,
        OptionCategoryViewModel? sourceCategory)
    {
        var shouldCopyValues = ShouldCopySelections(sourceCategory);
        var desiredOptionQuantities = shouldCopyValues
            ? CollectSelectedOptionQuantities(sourceCategory!, targetCategory)
            : null;

        foreach (var targetOption in targetCategory.OptionViewModels)
        {
            SyncOptionQuantity(targetOption, shouldCopyValues, desiredOptionQuantities);
        }

        EnsureMinimumSelections(targetCategory, sourceCategory);
    }

    /// <summary>
    /// Copies when the source has any selection or requires a minimum; with no source category the
    /// target keeps its own quantities.
    /// </summary>
    private static bool ShouldCopySelections(OptionCategoryViewModel? sourceCategory)
    {
        if (sourceCategory == null)
        {
            return false;
        }

        if (sourceCategory.OptionViewModels.Any(o => o.Quantity > 0))
        {
            return true;
        }

        return (sourceCategory.MinOptions ?? 0) > 0;
    }

    /// <summary>
    /// Maps the source's selected option ids to their quantities; duplicate ids would make
    /// ToDictionary throw. With nothing selected, the first target option is asked for quantity 1.
    /// </summary>
    private static Dictionary<decimal, int> CollectSelectedOptionQuantities(
        OptionCategoryViewModel sourceCategory,
        OptionCategoryViewModel targetCategory)
    {
        var result = sourceCategory.OptionViewModels
                          .Where(o => o.Quantity > 0)
                          .ToDictionary(o => o.Id, o => o.Quantity)
                     ?? new Dictionary<decimal, int>();

        if (result.Count == 0)
        {
            var firstTarget = targetCategory.OptionViewModels.FirstOrDefault();
            if (firstTarget != null)
            {
                result[firstTarget.Id] = 1;
            }
        }

        return result;
    }

    /// <summary>
    /// When copying, options missing from the map are brought to 0 and marked unselected.
    /// </summary>
    private static void SyncOptionQuantity(
        OptionViewModel targetOption,
        bool shouldCopyValues,
        IReadOnlyDictionary<decimal, int>? desiredOptionQuantities)
    {
        var desiredQuantity = shouldCopyValues
            ? GetDesiredQuantity(desiredOptionQuantities, targetOption.Id)
            : targetOption.Quantity;

        AlignOptionQuantity(targetOption, desiredQuantity);

        if (shouldCopyValues)
        {
            targetOption.IsSelected = desiredQuantity > 0;
        }
    }

    private static int GetDesiredQuantity(
        IReadOnlyDictionary<decimal, int> desiredOptionQuantities,
        decimal optionId)
    {
        return desiredOptionQuantities.TryGetValue(optionId, out var qty)
            ? qty
            : 0;
    }

    /// <summary>
    /// Steps through the option's own increment and decrement, so its per-step rules decide the
    /// final quantity, which may differ from the one asked for.
    /// </summary>
    private static void AlignOptionQuantity(OptionViewModel targetOption, int desiredQuantity)
    {
        // Prevent skipping any value in 0,2,4,6 ensuring correct minimum/step constraints.
        while (targetOption.Quantity < desiredQuantity)
        {
            targetOption.IncrementQuantity();
        }

        while (targetOption.Quantity > desiredQuantity)
        {
            targetOption.DecrementQuantity();
        }
    }

    /// <summary>
    /// Uses the source's minimum if it has one, else the target's, and adds the missing units to
    /// the first option. Example: a minimum of 2 with nothing selected increments the first option
    /// twice.
    /// </summary>
    private static void EnsureMinimumSelections(
        OptionCategoryViewModel targetCategory,
        OptionCategoryViewModel? sourceCategory)
    {
        var minRequired = (int?)sourceCategory?.MinOptions ?? (int?)targetCategory.MinOptions;
        if (minRequired is null or <= 0)
        {
            return;
        }

        var required = minRequired.Value;
        var totalSelected = targetCategory.OptionViewModels.Sum(o => o.Quantity);
        if (totalSelected >= required)
        {
            return;
        }

        var firstOption = targetCategory.OptionViewModels.FirstOrDefault();
        if (firstOption == null)
        {
            return;
        }

        var missing = required - totalSelected;
        for (var i = 0; i < missing; i++)
        {
            firstOption.IncrementQuantity();
        }

        firstOption.IsSelected = true;
    }

    /// <summary>
    /// Collects Option.Id values, not view-model ids, once each.
    /// </summary>
    private List<decimal> BuildSelectedOptionIds()
    {
        return OptionCategoryViewModels?
            .SelectMany(c => c.OptionViewModels)
            .Where(o => o.Quantity > 0)
            .Select(o => o.Option.Id)
            .Distinct()
            .ToList() ?? new List<decimal>();
    }

    /// <summary>
    /// Runs after Product is set, since the source URLs come from its image ids; with no image both
    /// calls receive a null URL.
    /// </summary>
    private void InitializeImageSrcSets()
    {
        Extensions.ImageSizeExtensions.BuildProductSrcSets(ImageUrl, out var imageVariants, out var imageSlotWidths);
        ImageVariants = imageVariants;
        ImageSlotWidths = imageSlotWidths;
        Extensions.ImageSizeExtensions.BuildProductThumbnailSrcSets(ThumbnailUrl, out var thumbnailVariants, out var thumbnailSlotWidths);
        ThumbnailVariants = thumbnailVariants;
        ThumbnailSlotWidths = thumbnailSlotWidths;
    }

    /// <summary>
    /// Detaching before attaching means repeated initialization never attaches the handler twice.
    /// </summary>
    private void SubscribeToCategoryEvents()
    {
        foreach (var category in OptionCategoryViewModels)
        {
            category.OptionsChanged -= Category_OptionsChanged;
            category.OptionsChanged += Category_OptionsChanged;
        }
    }

    /// <summary>
    /// Any option change in a category reprices the whole line.
    /// </summary>
    private void Category_OptionsChanged(object? sender, EventArgs e)
    {
        CalculateFullPrice();
    }
    /// <summary>
    /// FullPrice is set from the article first; UpdateDisplayPrice then reapplies whichever
    /// discount is active before the totals are rebuilt.
    /// </summary>
    public void CalculateFullPrice()
    {

        var salePricWithVat = SelectedArticle?.SalePriceWithVAT;
        FullPrice = salePricWithVat ?? GetProductPrice(Product);

        UpdateDisplayPrice();
        // Total is computed after DisplayPriceWithOption, so the weighed, rounded value is kept.
        UpdateDisplayPriceWithOption();
        UpdateTotalPrice();
        UpdateFullPriceWithOption();
    }

    /// <summary>
    /// Resets the product discount state when quantity becomes 0
    /// This ensures discounts are removed when a product is removed from cart
    /// </summary>
    public void ResetDiscountState()
    {
        // Order matters: clearing CustomDiscount restores the initial product percentage, clearing
        // FixedDiscount clears option discounts and ValoricDiscount, and setting the flag to false
        // only resets the flag.
        CustomDiscount = 0;
        FixedDiscount = 0;
        DiscountRemoved = false;
    }

    

    /// <summary>
    /// Gets the component article IDs of children of this product (when bundle). Empty for non-bundles.
    /// </summary>
    public async Task<HashSet<decimal>> GetBundledComponentArticleIdsAsync()
    {
        // Returns an empty set for non-bundles or when no article is selected; errors are logged
        // and the set is returned as built so far.
        var result = new HashSet<decimal>();
        if (Product?.ProductType != ProductType.BundleProduct || SelectedArticle?.ArticleId == null)
            return result;
        try
        {
            var bundleCategories = await ProductService.GetOptionCategoryService()
                .GetOptionCategoriesByProductAndClassificationAsync(Product.Id, CategoryClassification.BundleProduct);
            // Only active options flagged as bundled are used, a null flag counts as false, and
            // options without a nomenclature id are skipped; the set drops duplicate ids.
            var options = bundleCategories?.SelectMany(oc => oc.Options ?? Enumerable.Empty<Option>())
                .Where(o => o.IsActive && (o.IsBundledProduct ?? false)) ?? Enumerable.Empty<Option>();
            foreach (var articleId in options.Where(option => option.NomenclatureId.HasValue).Select(option => option.NomenclatureId!.Value).ToList())
            {
                result.Add(articleId);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error getting bundled component article IDs for product {ProductId}", Product?.Id);
        }

        return result;
    }


}
