/*
 * Builds an in-memory catalogue and hands it to the library's view models as their product,
 * option-category and option services, then prints what the library makes of it. Run works in
 * order on a clone of the pizza, then on localized names, then on two cart lines, then on a deep
 * copy of that cart, and last on two failed results turned into action results. Catalogue answers
 * six members: four lookups and the two getters that return itself. Every other service member
 * throws NotSupportedException. Program.cs blocks on the returned task.
 */
using System.Globalization;
using FluentResults;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Extensions;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Results;
using Nexus.Retail.Shared.Utils;
using Nexus.Retail.Shared.ViewModels;

// 005: a small catalogue (a pizza with Romanian and English texts, a topping category with two
// options, cheese sold by weight), copied and aligned, then a cart of two products with a
// percentage and a fixed discount, a deep copy of that cart and two results mapped to HTTP.
static class RetailExample
{
    public static async Task Run(string[] args)
    {
        // This is set before anything is printed because the interpolated decimals in Print and in
        // the other Console lines format with CurrentCulture, so prices and weights print with the
        // Romanian decimal comma.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("ro-RO");
        // One Catalogue serves the clone step and both view models. Its Product, OptionCategory
        // and Option objects are created once in the constructor, and every lookup returns them by
        // reference.
        var catalogue = new Catalogue();

        // Copy and alignment: the copy's category links follow the list handed in.
        var copy = ProductConfigurationUtils.CloneProduct(catalogue.Pizza);
        // Index 0 is the RO text of Pizza's two ProductTexts. The copy's text is renamed and the
        // original's ro title is printed next to it, so a text object shared by both would show up
        // as the original renamed too.
        copy.ProductTexts[0].Name = "Pizza (copie)";
        // The list mixes a null entry, Toppings (Id 5) and a new category with Id 0, while Pizza's
        // own links name categories 5 and 9. The printed links show the category, product and
        // OrderIndex the copy ends up with for that mix.
        ProductConfigurationUtils.AlignProductOptionCategories(copy, [null!, catalogue.Toppings, new OptionCategory { Id = 0 }]);
        Console.WriteLine($"clone: '{copy.GetLocalizedTitle("ro")}', original still '{catalogue.Pizza.GetLocalizedTitle("ro")}'");
        Console.WriteLine("aligned links: " + string.Join(", ", copy.ProductOptionCategories.Select(l => $"category {l.OptionCategoryId} of product {l.ProductId} at {l.OrderIndex}")));

        // Pizza and Toppings carry only RO and EN texts, so no code equals en-GB, and fr has no
        // text at all. The options sit in the list as 11 then 12, but Toppings gives 11 OrderIndex
        // 1 and 12 OrderIndex 0, so the printed order shows which of the two OrderedOptions
        // follows.
        foreach (var culture in new[] { "ro", "en-GB", "fr" })
            Console.WriteLine($"{culture}: {catalogue.Pizza.GetLocalizedTitle(culture)} / {catalogue.Toppings.GetLocalizedName(culture)}: "
                + string.Join(", ", catalogue.Toppings.OrderedOptions.Select(o => o.GetLocalizedName(culture))));

        // The cart: the pizza with one topping at 10 %, the cheese weighed at 0.345 kg less 1.00.
        var pos = new PointOfSaleView { ManagementView = new ManagementView { Id = 1 } };
        var pizza = new ProductViewModel(catalogue);
        await pizza.InitializeAsync(catalogue.Pizza.Id, pos);
        pizza.IncrementQuantity();
        // Pizza's only real category is Toppings. Its link to category 9 has nothing behind it,
        // because GetOptionCategoryAsync answers null for any id but 5. Index 0 here therefore
        // expects the Toppings view model to come first.
        pizza.OptionCategoryViewModels[0].OptionViewModels[0].IncrementQuantity();
        pizza.CustomDiscount = 10;
        pizza.IncrementQuantity();

        var cheese = new ProductViewModel(catalogue);
        await cheese.InitializeAsync(catalogue.Cheese.Id, pos);
        // The weight is set before the quantity is raised, and FixedDiscount is set after. At the
        // 12.50 per KG of article 102, which Cheese names through its ComboOptionItems, 0.345 kg
        // is worth 4.3125 before any rounding or the 1.00 off.
        cheese.WeightValue = 0.345m;
        cheese.IncrementQuantity();
        cheese.FixedDiscount = 1.00m;

        var cart = new List<ProductViewModel> { pizza, cheese };
        Print("cart", cart);

        // The copy is taken after both lines are fully set up. Raising only the copy's first
        // quantity and then printing the original's quantity shows whether the copy shares a line
        // object with cart.
        var cartCopy = cart.ProductViewModelListDeepCopy();
        cartCopy[0].IncrementQuantity();
        Print("deep copy, one more pizza", cartCopy);
        Console.WriteLine($"original first line still has quantity {cart[0].Quantity}");

        // Results of a service call mapped to HTTP answers.
        foreach (var result in new[] { Result.Fail(new NotFoundError()), Result.Fail(new ConflictError()) })
        {
            // The direct cast throws InvalidCastException if ToActionResult returns an object
            // without IStatusCodeActionResult. StatusCode there is a nullable int, so a missing
            // code prints as an empty string.
            var action = (IStatusCodeActionResult)result.ToActionResult();
            Console.WriteLine($"{result.Errors[0].GetType().Name} -> {action.StatusCode} ({action.GetType().Name})");
        }
    }

    /// <summary>
    /// Each entry prints its unit price before and after discount and only the options whose
    /// quantity is above zero. A weight is added only when IsScalable. The cart total is the plain
    /// sum of the lines' TotalPrice, with nothing taken off at cart level.
    /// </summary>
    static void Print(string title, List<ProductViewModel> cart)
    {
        Console.WriteLine(title + ":");
        foreach (var line in cart)
        {
            var options = line.OptionCategoryViewModels.SelectMany(c => c.OptionViewModels).Where(o => o.Quantity > 0)
                .Select(o => $" + {o.Name} x{o.Quantity} {o.TotalPrice}");
            var weight = line.IsScalable ? $" {line.DisplayedWeightValue}" : "";
            Console.WriteLine($"  {line.Name} x{line.Quantity}{weight}: unit {line.FullPrice}, after discount {line.DisplayPrice}{string.Concat(options)}, total {line.TotalPrice}");
        }
        Console.WriteLine($"  cart total {cart.Sum(l => l.TotalPrice)}");
    }

    /// <summary>
    /// The services the view models are handed: a catalogue in memory. Only what the view models
    /// call is answered.
    /// </summary>
    sealed class Catalogue : IProductService, IOptionCategoryService, IOptionService
    {
        /// <summary>
        /// These are built once in the constructor and returned as the same objects by
        /// GetProductAsync and GetOptionCategoryAsync, so what the view models receive is what Run
        /// copies and reads.
        /// </summary>
        public readonly Product Pizza, Cheese;
        public readonly OptionCategory Toppings;
        /// <summary>
        /// This is the same list object as Toppings.Options, so the category and GetOptionAsync
        /// always see the same options.
        /// </summary>
        readonly List<Option> _options;
        /// <summary>
        /// The whole list goes to every product through GetArticlesForProductId.
        /// </summary>
        readonly List<ArticleView> _articles;

        public Catalogue()
        {
            // Option 11 (Mozzarella extra, 4.50) comes before 12 (Ciuperci, 3.00) in this list,
            // although the OrderIndex values in Toppings put 12 first.
            _options =
            [
                NewOption(11, 4.50m, ("RO", "Mozzarella extra"), ("EN", "Extra mozzarella")),
                NewOption(12, 3.00m, ("RO", "Ciuperci"), ("EN", "Mushrooms")),
            ];
            // Id 5 and WorkplaceId 1 reappear as CategoryId and CategoryWorkplaceId in each
            // OptionCategoryOptions entry and as OptionCategoryId in Pizza's first link. All of
            // these must change together.
            Toppings = new OptionCategory
            {
                Id = 5, WorkplaceId = 1, IsActive = true, MinOptions = 0, MaxOptions = 2,
                Classification = CategoryClassification.Optional, Type = CategoryType.QuantitySelection,
                OptionCategoryTexts = [new() { CountryCode = "RO", Name = "Toppinguri" }, new() { CountryCode = "EN", Name = "Toppings" }],
                Options = _options,
                OptionCategoryOptions = [new() { OptionId = 11, OptionWorkplaceId = 1, CategoryId = 5, CategoryWorkplaceId = 1, OrderIndex = 1 },
                                         new() { OptionId = 12, OptionWorkplaceId = 1, CategoryId = 5, CategoryWorkplaceId = 1, OrderIndex = 0 }],
            };
            // Article 101 is sold per piece (BUC) and 102 per KG and Weighable. Pizza and Cheese
            // point at them through the NomenclatureId of their ComboOptionItems.
            _articles =
            [
                new() { ArticleId = 101, Name = "Pizza Margherita", UnitMeasure = "BUC", SalePriceWithVAT = 30.00m },
                new() { ArticleId = 102, Name = "Cascaval", UnitMeasure = "KG", SalePriceWithVAT = 12.50m, Weighable = true },
            ];
            // Pizza links two categories: 5 with no OrderIndex given and 9 at OrderIndex 1. Only 5
            // is in OptionCategories and known to GetOptionCategoryAsync, so the link to 9 has no
            // category behind it.
            Pizza = new Product
            {
                Id = 1, WorkplaceId = 1,
                ProductTexts = [new() { CountryCode = "RO", Name = "Pizza Margherita", Description = "Sos de roșii, mozzarella" },
                                new() { CountryCode = "EN", Name = "Margherita pizza", Description = "Tomato sauce, mozzarella" }],
                OptionCategories = [Toppings],
                ProductOptionCategories = [new() { ProductId = 1, ProductWorkplaceId = 1, OptionCategoryId = 5, OptionCategoryWorkplaceId = 1 },
                                           new() { ProductId = 1, ProductWorkplaceId = 1, OptionCategoryId = 9, OptionCategoryWorkplaceId = 1, OrderIndex = 1 }],
                ComboOptionItems = [new() { ProductId = 1, NomenclatureId = 101 }],
            };
            // Cheese has a RO text only and no option categories or links, so its cart line has no
            // options to print.
            Cheese = new Product
            {
                Id = 2, WorkplaceId = 1,
                ProductTexts = [new() { CountryCode = "RO", Name = "Cașcaval la gramaj" }],
                ComboOptionItems = [new() { ProductId = 2, NomenclatureId = 102 }],
            };
        }

        /// <summary>
        /// NomenclatureId is ten times the Id: 110 for option 11 and 120 for option 12. No entry in
        /// _articles carries either number. Each code and name pair becomes one OptionText.
        /// </summary>
        static Option NewOption(decimal id, decimal price, params (string Code, string Name)[] texts) => new()
        {
            Id = id, WorkplaceId = 1, NomenclatureId = id * 10, Price = price,
            OptionTexts = texts.Select(t => new OptionText { CountryCode = t.Code, Name = t.Name }).ToList(),
        };

        /// <summary>
        /// A null or unknown id matches nothing, and the null from FirstOrDefault is passed on past
        /// the null-forgiving operator instead of raising an error.
        /// </summary>
        public ValueTask<Product> GetProductAsync(decimal? id) => new(new[] { Pizza, Cheese }.FirstOrDefault(p => p.Id == id)!);
        /// <summary>
        /// Both arguments are ignored. Every call returns the same unfiltered list instance, so
        /// each caller gets both articles and shares any change made to the list.
        /// </summary>
        public ValueTask<List<ArticleView>> GetArticlesForProductId(decimal productId, ManagementView management) => new(_articles);
        /// <summary>
        /// Only Toppings' Id, 5, finds a category. Any other id, such as Pizza's link to 9, gets
        /// null.
        /// </summary>
        public ValueTask<OptionCategory> GetOptionCategoryAsync(decimal id) => new(id == Toppings.Id ? Toppings : null!);
        public ValueTask<Option> GetOptionAsync(decimal id) => new(_options.FirstOrDefault(o => o.Id == id)!);
        /// <summary>
        /// Both sub-services are this object, so categories and options come from the same data as
        /// the products.
        /// </summary>
        public IOptionCategoryService GetOptionCategoryService() => this;
        public IOptionService GetOptionService() => this;

        /// <summary>
        /// This is a property, so each throwing member builds a fresh NotSupportedException on
        /// every call.
        /// </summary>
        static NotSupportedException Unused => new("not used by this example");
        public IImageService GetImageService() => throw Unused;
        public ValueTask<string> GetProductTitleAsync(decimal? id, string languageCode) => throw Unused;
        public ValueTask<List<Product>> GetAllProductsAsync() => throw Unused;
        public ValueTask<Product> CreateProductAsync(Product product, List<ComboOptionsArticle> comboOptionArticles = null!) => throw Unused;
        public ValueTask<Product> UpdateProductAsync(Product product) => throw Unused;
        public ValueTask<bool> UpdateProductOrderAsync(Dictionary<decimal, int> productOrder) => throw Unused;
        public ValueTask<bool> DeleteProductAsync(decimal productId) => throw Unused;
        public Task ClearCachedProductsAsync(List<decimal> productIds, ManagementView management = null!) => throw Unused;
        public ValueTask<List<NotMappedArticleView>> GetAllNotMappedArticlesAsync(bool isBundleProduct = false) => throw Unused;
        public ValueTask<List<NotMappedArticleView>> GetAllBundleNotMappedArticlesAsync(List<NotMappedArticleView> notMappedArticles) => throw Unused;
        public ValueTask<Dictionary<decimal, List<BundleArticleComponentHelper>>> GetBundleProductComponentsAsync(decimal articleId) => throw Unused;
        public ValueTask<List<ArticleView>> GetAllMappedArticlesAsync() => throw Unused;
        public ValueTask<BundleArticleComponent> GetBundleArticleComponent(decimal baseArticleId, decimal componentArticleId) => throw Unused;
        public ValueTask<bool> UpdateProductOptionCategoryOrderAsync(Dictionary<decimal, int> optionCategoryOrder, decimal productId) => throw Unused;
        public ValueTask<bool> CheckListPricesAsync(short productWorkplaceId, decimal productId, decimal managementId, short managementWorkplaceId) => throw Unused;
        public ValueTask<bool> IsOptionCategoryUsedInProductsAsync(decimal optionCategoryId) => throw Unused;
        public ValueTask<bool> ToggleProductAvailabilityAsync(decimal productId, bool isAvailable) => throw Unused;
        public ValueTask<bool> DeactivateAllProductsAsync() => throw Unused;
        public ValueTask<OptionCategory> CreateOptionCategoryAsync(OptionCategory optionCategory) => throw Unused;
        public ValueTask<OptionCategory> UpdateOptionCategoryAsync(OptionCategory optionCategory) => throw Unused;
        public ValueTask<List<OptionCategory>> GetAllOptionCategoriesAsync(bool isBundle = false) => throw Unused;
        public ValueTask<List<OptionCategory>> GetOptionCategoriesByProductAndClassificationAsync(decimal productId, CategoryClassification classification) => throw Unused;
        public Task<bool> ClearOptionCategoryCacheByProductClassificationAsync(decimal productId, CategoryClassification classification) => throw Unused;
        public ValueTask<bool> DeleteOptionCategoryAsync(decimal optionCategoryId) => throw Unused;
        public ValueTask<int> GetMaxOrderIndexAsync() => throw Unused;
        public ValueTask<bool> RemoveOptionFromOptionCategoryAsync(decimal optionCategoryId, decimal optionId) => throw Unused;
        public Task ClearCachedOptionCategoriesAsync(List<OptionCategory> optionCategories) => throw Unused;
        public ValueTask<bool> UpdateOptionCategoryOrderAsync(Dictionary<decimal, int> optionCategoryOrder) => throw Unused;
        public ValueTask<bool> UpdateOptionCategoryOptionOrderAsync(Dictionary<decimal, int> optionOrder, decimal categoryId) => throw Unused;
        public ValueTask<bool> DeactivateAllOptionCategoriesAsync() => throw Unused;
        public ValueTask<Option> CreateOptionAsync(Option option, ManagementView management) => throw Unused;
        public ValueTask<Option> UpdateOptionAsync(Option option) => throw Unused;
        public ValueTask<List<Option>> GetAllOptionsAsync(bool isBundle = false) => throw Unused;
        public ValueTask<bool> DeleteOptionAsync(decimal optionId) => throw Unused;
        public ValueTask<List<OptionCategory>> GetOptionCategoriesForOptionAsync(decimal optionId) => throw Unused;
        public ValueTask<List<OptionsGroup>> GetOptionsGroupsForOptionAsync(decimal optionId) => throw Unused;
        public Task ClearCachedOptionsAsync(List<decimal> optionIds) => throw Unused;
        public ValueTask<bool> UpdateOptionOrderAsync(Dictionary<decimal, int> optionOrder) => throw Unused;
        public ValueTask<List<NotMappedArticleView>> GetAllNotMappedArticlesAsync() => throw Unused;
        public ValueTask<bool> ToggleOptionAvailabilityAsync(decimal optionId, bool isAvailable) => throw Unused;
        public ValueTask<ArticleView> GetArticleByIdAsync(decimal id, short pct_lcr) => throw Unused;
        public ValueTask<ArticleView> GetArticleByIdAsync(decimal id, short pct_lcr, string cod_pr) => throw Unused;
        public ValueTask<bool> DeactivateAllNonBundleOptionsAsync() => throw Unused;
    }
}
