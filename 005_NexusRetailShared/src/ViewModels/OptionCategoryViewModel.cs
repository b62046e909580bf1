/*
 * Builds a view model for one option category. The category comes from IOptionCategoryService; if
 * none is found, InitializeOrderProductOptionAsync builds a default category from the order's
 * selected options instead. Each option becomes an OptionViewModel created with the category
 * service's option service. Inactive options are dropped, and each option's PropertyChanged is
 * forwarded as this object's OptionsChanged event. InitializeAsync needs OptionCategoryService
 * already set, either by the service constructor or by the copy constructor. The parameterless
 * MemoryPack constructor leaves it unset.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MemoryPack;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Utils;
using System.Globalization;

namespace Nexus.Retail.Shared.ViewModels;

[MemoryPackable(GenerateType.Object)]
public partial class OptionCategoryViewModel : ObservableObject
{
    /// <summary>
    /// Fetches the category and supplies the option service for each OptionViewModel.
    /// InitializeOrderProductOptionAsync replaces it before fetching.
    /// </summary>
    protected IOptionCategoryService OptionCategoryService { get; set; }

    /// <summary>
    /// MemoryPack does not write this property, so a deserialized instance has no source category.
    /// </summary>
    [MemoryPackIgnore]
    public OptionCategory? OptionCategory { get; set; }

    public decimal Id { get; set; }

    public string Name { get; set; }

    public List<OptionViewModel> OptionViewModels { get; set; }

    public long? MinOptions { get; set; }

    public long? MaxOptions { get; set; }

    public CategoryClassification Classification { get; set; }

    public CategoryType Type { get; set; }

    public bool IsRecipe { get; set; }

    public IngredientType IngredientType { get; set; }

    public bool IsRequired { get; set; }

    /// <summary>
    /// Raised with this category as sender whenever a subscribed option raises PropertyChanged, so
    /// listeners need only one subscription.
    /// </summary>
    public event EventHandler? OptionsChanged;

    private void Option_PropertyChanged(object? sender, EventArgs e)
    {
        OptionsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SubscribeToOptionEvents()
    {
        foreach (var optionViewModel in OptionViewModels)
        {
            // Removing the handler before adding it keeps at most one handler per option when this
            // method runs again on the same instances. Otherwise one change would raise
            // OptionsChanged twice.
            optionViewModel.PropertyChanged -= Option_PropertyChanged;
            optionViewModel.PropertyChanged += Option_PropertyChanged;
        }
    }

    public OptionCategoryViewModel(IOptionCategoryService optionCategoryService)
    {
        OptionCategoryService = optionCategoryService;
    }
    /// <summary>
    /// Used when no category is found. It builds an in-memory active category that allows 0 to
    /// long.MaxValue options. It is classified as BundleProduct if any selected option is a bundle
    /// option, and as Fundamental otherwise, including when there are no options.
    /// </summary>
    private async Task InitializeViewModelFromOrderProductOptionAsync(
        decimal id,
        IEnumerable<OrderProductOption>? selectedOptions,
        decimal discount = 0,
        bool isFixed = false,
        string? cultureCode = null)
    {
        // Default category configuration
        var optionCategory = new OptionCategory
        {
            IsActive = true,
            MinOptions = 0,
            MaxOptions = long.MaxValue,
            Classification = selectedOptions?.Any(o => o.IsBundleOption) == true ? CategoryClassification.BundleProduct : CategoryClassification.Fundamental,
            Type = CategoryType.QuantitySelection,
            OptionCategoryTexts = new List<OptionCategoryText>
            {
                new() { Id = id, Name = "Default Category", CountryCode = "RO" }
            }
        };
        // Set view model properties
        Id = id;
        // The only text carries "Default Category", the same value as the fallback after ??.
        Name = optionCategory.OptionCategoryTexts.GetLocalizedValue(cultureCode, t => t.CountryCode, t => t.Name, "RO") ?? "Default Category";
        MinOptions = optionCategory.MinOptions;
        MaxOptions = optionCategory.MaxOptions;
        Classification = optionCategory.Classification;
        Type = optionCategory.Type;
        OptionCategory = optionCategory;

        // Create and initialize option view models
        var options = selectedOptions ?? Enumerable.Empty<OrderProductOption>();
        var optionViewModels = new List<OptionViewModel>();
        // Options are initialized one after another, so view models keep the order of the selected
        // options.
        foreach (var option in options)
        {
            var optionViewModel = new OptionViewModel(OptionCategoryService.GetOptionService());
            await optionViewModel.InitializeFromOrderProductOption(option, discount, isFixed, cultureCode).ConfigureAwait(true);
            optionViewModels.Add(optionViewModel);
        }

        // Drops view models whose Option is inactive. It also drops those whose Option is null,
        // because null?.IsActive == true is false.
        OptionViewModels = optionViewModels
            .Where(o => o.Option?.IsActive == true)
            .ToList();

        SubscribeToOptionEvents();

        // Update quantities based on selected options
        foreach (var selectedOption in options)
        {
            // Matches by Id against OptionId. If two selected options share an id, both update the
            // same first match, so the later quantity wins.
            var optionViewModel = OptionViewModels.FirstOrDefault(o => o.Id == selectedOption.OptionId);
            if (optionViewModel is not null)
            {
                // The int cast drops any fractional part: 2.7 becomes 2.
                optionViewModel.Quantity = (int)selectedOption.Quantity;
                optionViewModel.UpdateTotalPrice();

                // A bundled product is marked selected only when its quantity is positive. A null
                // IsBundledProduct counts as not bundled.
                if ((optionViewModel.Option.IsBundledProduct ?? false) && selectedOption.Quantity > 0)
                {
                    optionViewModel.IsSelected = true;
                }
            }
        }
    }


    /// <summary>
    /// Replaces the stored service, then fetches the category. If the category is not found, it
    /// falls back to the default category.
    /// </summary>
    public async Task InitializeOrderProductOptionAsync(
        decimal id,
        IOptionCategoryService optionCategoryService,
        List<OrderProductOption>? selectedOptions = null,
        decimal discount = 0,
        bool fixedDiscount = false,
        string? cultureCode = null)
    {
        OptionCategoryService = optionCategoryService;

        var optionCategory = await OptionCategoryService.GetOptionCategoryAsync(id).ConfigureAwait(false);
        if (optionCategory is null)
        {
            // The fallback is built with id 0, not the requested id.
            await InitializeViewModelFromOrderProductOptionAsync(0, selectedOptions, discount, fixedDiscount, cultureCode);
            return;
        }

        OptionCategory = optionCategory;
        await InitializeViewModel(optionCategory, id, discount, fixedDiscount, selectedOptions, cultureCode);
    }
    /// <summary>
    /// Options are copied through OptionViewModel's copy constructor into a new list, while the
    /// OptionCategory reference is shared. No option events are subscribed here.
    /// </summary>
    public OptionCategoryViewModel(OptionCategoryViewModel optionCategoryViewModel)
    {
        OptionCategoryService = optionCategoryViewModel.OptionCategoryService;
        Id = optionCategoryViewModel.Id;
        Name = optionCategoryViewModel.Name;
        MinOptions = optionCategoryViewModel.MinOptions;
        MaxOptions = optionCategoryViewModel.MaxOptions;
        Classification = optionCategoryViewModel.Classification;
        Type = optionCategoryViewModel.Type;
        OptionViewModels = optionCategoryViewModel.OptionViewModels.Select(o => new OptionViewModel(o)).ToList();
        IsRecipe = optionCategoryViewModel.IsRecipe;
        IngredientType = optionCategoryViewModel.IngredientType;
        OptionCategory = optionCategoryViewModel.OptionCategory;
    }

    [MemoryPackConstructor]
    public OptionCategoryViewModel()
    {
    }

    /// <summary>
    /// If the category is not found, this returns after setting OptionCategory to null and leaves
    /// the other properties unchanged. Unlike InitializeOrderProductOptionAsync, it builds no
    /// default category.
    /// </summary>
    public async Task InitializeAsync(
        decimal id,
        decimal discount = 0,
        bool isFixed = false,
        IEnumerable<OrderProductOption>? selectedOptions = null,
        string? cultureCode = null)
    {
        OptionCategory = await OptionCategoryService.GetOptionCategoryAsync(id).ConfigureAwait(false);
        if (OptionCategory is null)
        {
            return;
        }

        await InitializeViewModel(OptionCategory, id, discount, isFixed, selectedOptions, cultureCode);
    }

    private async Task InitializeViewModel(OptionCategory optionCategory, decimal id, decimal discount, bool isFixed, IEnumerable<OrderProductOption>? selectedOptions = null, string? cultureCode = null)
    {
        Id = id;
        // Use the provided cultureCode or default to current culture
        var effectiveCultureCode = cultureCode ?? CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
        // Falls back from the localized name to the category's Name, then to an empty string.
        Name = optionCategory.GetLocalizedName(effectiveCultureCode) ?? optionCategory.Name ?? string.Empty;
        MinOptions = optionCategory.MinOptions;
        MaxOptions = optionCategory.MaxOptions;
        Classification = optionCategory.Classification;
        Type = optionCategory.Type;

        if (optionCategory.OrderedOptions is not null)
        {
            // Select starts one initialization per ordered option, and they run concurrently.
            // Task.WhenAll returns the results in OrderedOptions order, whatever order they finish
            // in.
            var optionTasks = optionCategory.OrderedOptions.Select(async option =>
            {
                var optionViewModel = new OptionViewModel(OptionCategoryService.GetOptionService());
                // Selected options whose OptionId is not among the ordered options are ignored.
                var optionFromOrderProductOption = selectedOptions?.FirstOrDefault(o => o.OptionId == option.Id);

                if (optionFromOrderProductOption is not null)
                {
                    await optionViewModel.InitializeFromOrderProductOption(optionFromOrderProductOption, discount, isFixed, effectiveCultureCode).ConfigureAwait(true);
                    optionViewModel.Quantity = (int)optionFromOrderProductOption.Quantity;
                    optionViewModel.UpdateTotalPrice();
                    if ((optionViewModel.Option.IsBundledProduct ?? false) && optionFromOrderProductOption.Quantity > 0)
                    {
                        optionViewModel.IsSelected = true;
                    }
                }
                else
                {
                    // Options the order did not select are loaded fresh by id, so they keep
                    // default quantities.
                    await optionViewModel.InitializeAsync(option.Id, discount, isFixed, effectiveCultureCode).ConfigureAwait(true);
                }

                return optionViewModel;
            });

            var tempOptions = await Task.WhenAll(optionTasks).ConfigureAwait(false);
            OptionViewModels = tempOptions.Where(o => o.Option.IsActive).ToList();
        }
        else
        {
            // An empty list lets the subscription loop and consumers work without a null check.
            OptionViewModels = new List<OptionViewModel>();
        }

        SubscribeToOptionEvents();
    }
}
