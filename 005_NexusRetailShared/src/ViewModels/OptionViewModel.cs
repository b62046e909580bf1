/*
 * Holds one selectable option's quantity, availability and prices for the UI, and can be
 * serialized with MemoryPack. An instance is loaded either by option id through IOptionService or
 * from a stored order line. Loading derives a per-unit DisplayPrice from FullPrice and the
 * discount, then TotalPrice from DisplayPrice and Quantity. Quantity commands recompute the total
 * and raise change notifications for the auto-properties, which do not raise them on their own.
 * The Option model is not serialized, so anything read from it is unavailable after
 * deserialization until the view model is initialized again.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MemoryPack;
using Microsoft.Extensions.Localization;
using Nexus.Retail.Shared.Extensions;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Server.Services;
using Nexus.Shared.Enums;

namespace Nexus.Retail.Shared.ViewModels;

[MemoryPackable]
public partial class OptionViewModel : ObservableObject
{
    /// <summary>
    /// Both initializers set this flag, but only InitializeAsync checks it, so
    /// InitializeFromOrderProductOption always reloads.
    /// </summary>
    private bool _isInitialized;

    protected IOptionService OptionService { get; set; }
    protected IStockService StockService { get; set; }
    public decimal Id { get; set; }
    public int Quantity { get; set; }
    public bool IsSelected { get; set; }
    public int InitialQuantity { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal ArticlePrice { get; set; }

    /// <summary>
    /// Excluded from serialization, so after deserialization Option is null, ImageUrl is null and
    /// the bundled-product check in UpdateTotalPrice no longer applies.
    /// </summary>
    [MemoryPackIgnore]
    public Option? Option { get; set; }
    /// <summary>
    /// Per-unit price after a percentage discount, or the unchanged FullPrice when the discount is
    /// fixed.
    /// </summary>
    public decimal? DisplayPrice { get; set; }
    public decimal? FullPrice { get; set; }
    /// <summary>
    /// Read as a percentage or as a fixed amount off the whole line, depending on DiscountIsFixed.
    /// </summary>
    public decimal Discount { get; set; }
    public bool DiscountIsFixed { get; set; }
    public string? Name { get; set; }

    // Forward URL-based properties from Option model
    public string? ImageUrl => Option?.ImageIds?.Any() == true ? $"/tenant/optimized_images/options/{Option.Id}.webp" : null;

    public Dictionary<int, string>? ImageVariants { get; private set; }
    public Dictionary<ScreenSize, int>? ImageSlotWidths { get; private set; }

    /// <summary>
    /// InitialQuantity is a plain auto-property, so the change notification has to be raised here.
    /// </summary>
    public void SetInitialQuantity(int quantity)
    {
        InitialQuantity = quantity;
        OnPropertyChanged(nameof(InitialQuantity));
    }

    /// <summary>
    /// The toolkit generates IncrementQuantityCommand from this method. There is no upper bound,
    /// and the total is recomputed before Quantity is announced.
    /// </summary>
    [RelayCommand]
    public void IncrementQuantity()
    {
        Quantity++;
        UpdateTotalPrice();
        OnPropertyChanged(nameof(Quantity));
    }

    private bool _isAvailable = true; // Backing field for IsAvailable
    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            _isAvailable = value; // Set the backing field
            OnPropertyChanged(nameof(IsAvailable)); // Notify the UI of the change
        }
    }

    /// <summary>
    /// Quantity stops at zero. At zero the call changes nothing and raises no notification.
    /// </summary>
    [RelayCommand]
    public void DecrementQuantity()
    {
        if (Quantity > 0)
        {
            Quantity--;
            UpdateTotalPrice();
            OnPropertyChanged(nameof(Quantity));
        }
    }

    public OptionViewModel(IOptionService optionService)
    {
        this.OptionService = optionService;
    }

    /// <summary>
    /// For bundled products TotalPrice is left as it was. Otherwise, with DisplayPrice 4.99 and
    /// Quantity 3, the total is 14.97, and a null DisplayPrice counts as 0.
    /// </summary>
    public void UpdateTotalPrice()
    {
        if (Option?.IsBundledProduct == true)
            return;

        TotalPrice = Math.Round((DisplayPrice ?? 0) * Quantity, 2, MidpointRounding.AwayFromZero);
        ApplyDiscountToTotal();
        OnPropertyChanged(nameof(TotalPrice));
    }

    /// <summary>
    /// A fixed discount comes off the line total once, not once per unit, because a percentage
    /// discount is already part of DisplayPrice. With FullPrice 5, a fixed Discount of 1 and
    /// Quantity 3, the total is 15 − 1 = 14. A null FullPrice makes the comparison false.
    /// </summary>
    private void ApplyDiscountToTotal()
    {
        if (Discount > 0 && FullPrice > 0 && DiscountIsFixed)
        {
            TotalPrice -= Discount;
        }
    }

    /// <summary>
    /// Copies the pricing and quantity state and keeps the same Option. Name, DiscountIsFixed, the
    /// image data and the initialized flag are not copied.
    /// </summary>
    public OptionViewModel(OptionViewModel optionViewModel)
    {
        this.OptionService = optionViewModel.OptionService;

        this.Id = optionViewModel.Id;
        this.TotalPrice = optionViewModel.TotalPrice;
        this.Option = optionViewModel.Option;
        this.DisplayPrice = optionViewModel.DisplayPrice;
        this.FullPrice = optionViewModel.FullPrice;
        this.IsAvailable = optionViewModel.IsAvailable;
        this.Discount = optionViewModel.Discount;
        this.Quantity = optionViewModel.Quantity;
        this.InitialQuantity = optionViewModel.InitialQuantity;
        IsSelected = optionViewModel.IsSelected;
    }

    /// <summary>
    /// Used by MemoryPack. The services stay unset, so InitializeAsync cannot load anything on an
    /// instance made this way.
    /// </summary>
    [MemoryPackConstructor]
    public OptionViewModel()
    {

    }

    public async Task InitializeAsync(decimal id, decimal discount = 0, bool isFixed = false)
    {
        await InitializeAsync(id, discount, isFixed, null).ConfigureAwait(false);
    }

    public async Task InitializeAsync(decimal id, decimal discount, bool isFixed, string? cultureCode)
    {
        if (_isInitialized)
        {
            return;
        }

        // Use provided culture code or fall back to current culture
        var effectiveCultureCode = cultureCode ?? CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        var option = await OptionService.GetOptionAsync(id).ConfigureAwait(false);
        // An unknown id returns before the flag is set, so a later call tries again.
        if (option == null) return;
        Id = id;
        Option = option;
        FullPrice = option.Price;
        DiscountIsFixed = isFixed;
        // Runs before Discount is assigned, so for a percentage discount UpdateTotalPrice sees the
        // old Discount; for a fixed one CalculateDisplayPrice has already set it. The
        // "Discount = discount" assignment below then replaces the rounded fixed value with the
        // raw argument.
        CalculateDisplayPrice(discount);
        Discount = discount;
        // Set Name from OptionTexts based on cultureCode, with fallback to Option.Name if localized name not available
        Name = option.GetLocalizedName(effectiveCultureCode) ?? option.Name;

        // Writing the backing field skips the IsAvailable change notification.
        _isAvailable = option.IsAvailable;

        // Initialize image srcsets
        InitializeImageSrcSets();

        _isInitialized = true;   // Mark as initialized
    }

    /// <summary>
    /// Unlike InitializeAsync, this takes FullPrice and Quantity from the order line rather than
    /// from the current option. When the option no longer exists, it builds a placeholder Option
    /// from the order data.
    /// </summary>
    public async Task InitializeFromOrderProductOption(OrderProductOption orderProductOption, decimal discount = 0m, bool isFixed = false, string? cultureCode = null)
    {
        // Use provided culture code or fall back to current culture
        var effectiveCultureCode = cultureCode ?? CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

        var option = await OptionService.GetOptionAsync(orderProductOption.OptionId).ConfigureAwait(false);

        // Handle deleted options
        if (option == null)
        {
            option = new Option
            {
                Id = orderProductOption.OptionId,
                WorkplaceId = orderProductOption.OptionWorkplaceId,
                NomenclatureId = orderProductOption.NomenclatureId,
                NomenclatureWorkplaceId = orderProductOption.NomenclatureWorkplaceId,
                CodeNomenclature = orderProductOption.CodeNomenclature,
                IsActive = true,
                IsAvailable = true,
                IsBundledProduct = orderProductOption.IsBundleOption
            };

            // Populate option texts from order data or create placeholder
            if (option.IsBundledProduct == true)
            {
                // The order's texts go into the collection that matches the bundle flag, so
                // GetLocalizedName can find them. Missing names become empty strings, and a null
                // text list becomes an empty one.
                option.BundleOptionTexts = orderProductOption.OrderProductOptionTexts?
                    .Select(ot => new BundleOptionText
                    {
                        CountryCode = ot.CountryCode,
                        Name = ot.Name ?? ""
                    }).ToList() ?? new List<BundleOptionText>();
            }
            else
            {
                option.OptionTexts = orderProductOption.OrderProductOptionTexts?
                    .Select(ot => new OptionText
                    {
                        CountryCode = ot.CountryCode,
                        Name = ot.Name ?? ""
                    }).ToList() ?? new List<OptionText>();
            }

            Option = option;
            Id = orderProductOption.OptionId;
            FullPrice = orderProductOption.Price;
            Quantity = (int)orderProductOption.Quantity;
            // If the placeholder has no text for the culture, the name falls back to the order
            // line's own localized name.
            Name = Option.GetLocalizedName(effectiveCultureCode) ?? orderProductOption.GetLocalizedName(effectiveCultureCode);
            _isAvailable = true; // Assume available since it was in the original order
        }
        else
        {
            Id = option.Id;
            Option = option;
            FullPrice = orderProductOption.Price;
            Quantity = (int)orderProductOption.Quantity;
            // Set Name from OptionTexts based on cultureCode, with fallback to Option.Name if localized name not available
            Name = option.GetLocalizedName(effectiveCultureCode) ?? option.Name;
            _isAvailable = option.IsAvailable;
        }


        // Discount is assigned before CalculateDisplayPrice here, so the total already uses the
        // new discount. CalculateDisplayPrice then replaces a fixed amount with its rounded value.
        DiscountIsFixed = isFixed;
        Discount = discount;

        CalculateDisplayPrice(discount);

        // Initialize image srcsets
        InitializeImageSrcSets();

        _isInitialized = true;   // Mark as initialized
    }

    public bool IsSGRProduct => this.Option.article != null && this.Option.article.HasSGRGuarantee;
    /// <summary>
    /// The deposit value per unit is SGRValue times SGRGuaranteeQuantity, so 0.50 × 2 gives 1.00.
    /// It is null when the option has no article.
    /// </summary>
    public decimal? SGRTaxValue => this.Option.article != null ? this.Option.article.SGRValue * (decimal)this.Option.article.SGRGuaranteeQuantity : null;

    /// <summary>
    /// For a percentage discount with FullPrice 12.50 and discount 15, the reduction is 1.875,
    /// which rounds to 1.88, so DisplayPrice is 10.62. A fixed discount only rounds Discount and
    /// keeps DisplayPrice at FullPrice. A null or zero FullPrice ignores the discount. Every path
    /// ends by recomputing the total.
    /// </summary>
    public void CalculateDisplayPrice(decimal discount)
    {
        if (FullPrice != null && FullPrice > 0)
        {
            if (DiscountIsFixed == true)
            {
                Discount = Math.Round(discount, 2, MidpointRounding.AwayFromZero);
                DisplayPrice = FullPrice;
            }
            else
            {
                var discountAmount = Math.Round((decimal)FullPrice * discount / 100, 2, MidpointRounding.AwayFromZero);
                DisplayPrice = FullPrice - discountAmount;
            }
        }
        else
        {
            DisplayPrice = FullPrice;
        }
        UpdateTotalPrice();
    }

    /// <summary>
    /// Initializes image srcsets and slot widths from ImageUrl for option images
    /// </summary>
    private void InitializeImageSrcSets()
    {
        // Initialize srcsets and slot widths for the calculated ImageUrl
        ImageUrl.BuildOptionSrcSets(out var variants, out var slots);
        // Both dictionaries come from the extension call above, which works from ImageUrl.
        // ImageUrl is null when the option has no image ids.
        this.ImageVariants = variants;
        this.ImageSlotWidths = slots;
    }
}
