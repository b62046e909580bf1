/*
 * Builds small catalogue objects with fixed defaults: workplace 1 and RO texts named after the id.
 * Services returns NSubstitute mocks that answer lookups by scanning the product and article lists
 * passed in. Line ties these together. It builds a ProductViewModel over the mocks, initializes it
 * for one product at the shared point of sale, then raises the quantity.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.ViewModels;
using NSubstitute;

namespace Nexus.Retail.Shared.Tests;

/// <summary>
/// Catalogue pieces and the services a caller of the view models hands in, answered from lists.
/// </summary>
static class Shop
{
    /// <summary>
    /// The unit defaults to BUC. Weighable articles pass a unit such as KG.
    /// </summary>
    public static ArticleView Article(decimal id, decimal price, bool weighable = false, string unit = "BUC") =>
        new() { ArticleId = id, Name = $"article {id}", SalePriceWithVAT = price, Weighable = weighable, UnitMeasure = unit };

    /// <summary>
    /// Each option id becomes one OptionsGroup on the combo for that article.
    /// </summary>
    public static ComboOptionsArticle Combo(decimal articleId, params decimal[] optionIds) => new()
    {
        NomenclatureId = articleId,
        OptionsGroups = optionIds.Select(id => new OptionsGroup { OptionId = id }).ToList(),
    };

    public static Product Product(decimal id, params ComboOptionsArticle[] combos) => new()
    {
        Id = id,
        WorkplaceId = 1,
        ProductTexts = [new() { CountryCode = "RO", Name = $"produs {id}" }],
        ComboOptionItems = combos.ToList(),
    };

    /// <summary>
    /// NomenclatureId is ten times the id, so option 11 gets 110 and never equals its own option
    /// id.
    /// </summary>
    public static Option Option(decimal id, decimal price = 0) => new()
    {
        Id = id,
        WorkplaceId = 1,
        NomenclatureId = id * 10,
        Price = price,
        OptionTexts = [new() { CountryCode = "RO", Name = $"optiune {id}" }],
    };

    /// <summary>Adds an active category of the given options to the product.</summary>
    public static OptionCategory AddCategory(Product product, decimal id, CategoryClassification classification, long minOptions, params Option[] options)
    {
        // MaxOptions is fixed at 9 and IsActive at true, while the classification and the minimum
        // come from the caller.
        var category = new OptionCategory
        {
            Id = id, WorkplaceId = 1, IsActive = true, Classification = classification, MinOptions = minOptions, MaxOptions = 9,
            OptionCategoryTexts = [new() { CountryCode = "RO", Name = $"categorie {id}" }],
            Options = options.ToList(),
        };
        // The list is created on first use, so several calls can add categories to the same
        // product.
        product.OptionCategories ??= [];
        product.OptionCategories.Add(category);
        return category;
    }

    public static IProductService Services(IEnumerable<Product> products, IEnumerable<ArticleView> articles)
    {
        var optionService = Substitute.For<IOptionService>();
        // Looks at every option of every category of every product and returns the first with the
        // requested id. When nothing matches, it returns null wrapped in a ValueTask.
        optionService.GetOptionAsync(Arg.Any<decimal>()).Returns(ci => new ValueTask<Option>(products
            .SelectMany(p => p.OptionCategories ?? []).SelectMany(c => c.Options).FirstOrDefault(o => o.Id == ci.Arg<decimal>())!));
        var categoryService = Substitute.For<IOptionCategoryService>();
        categoryService.GetOptionService().Returns(optionService);
        // The category lookup likewise returns the first category with that id across all
        // products.
        categoryService.GetOptionCategoryAsync(Arg.Any<decimal>()).Returns(ci => new ValueTask<OptionCategory>(products
            .SelectMany(p => p.OptionCategories ?? []).FirstOrDefault(c => c.Id == ci.Arg<decimal>())!));
        var productService = Substitute.For<IProductService>();
        productService.GetOptionCategoryService().Returns(categoryService);
        // The id is a nullable decimal, so a null request matches no product and gives null.
        productService.GetProductAsync(Arg.Any<decimal?>()).Returns(ci => new ValueTask<Product>(products.FirstOrDefault(p => p.Id == ci.Arg<decimal?>())!));
        // Every product gets the same article list, whatever id and management view are asked for.
        productService.GetArticlesForProductId(Arg.Any<decimal>(), Arg.Any<ManagementView>()).Returns(new ValueTask<List<ArticleView>>(articles.ToList()));
        return productService;
    }

    /// <summary>
    /// A single point of sale shared by all tests, passed to every InitializeAsync call that Line
    /// makes.
    /// </summary>
    public static readonly PointOfSaleView Pos = new() { ManagementView = new ManagementView { Id = 1 } };

    /// <summary>A cart line for the product, initialized as a shop would, with the given count.</summary>
    public static async Task<ProductViewModel> Line(IProductService services, decimal productId, int quantity = 1)
    {
        var line = new ProductViewModel(services);
        await line.InitializeAsync(productId, Pos);
        // Increments run after InitializeAsync, one for each requested unit.
        for (var i = 0; i < quantity; i++) line.IncrementQuantity();
        return line;
    }

    /// <summary>
    /// Shortcut for a line whose services know one product and one article.
    /// </summary>
    public static async Task<ProductViewModel> Line(Product product, ArticleView article, int quantity = 1) =>
        await Line(Services([product], [article]), product.Id, quantity);
}
