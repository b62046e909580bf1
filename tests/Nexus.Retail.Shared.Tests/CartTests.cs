/*
 * Exercises the cart's price model: product lines, their option categories and options, and the
 * category view that builds lines, all made through the Shop helpers over NSubstitute services.
 * Each test sets a discount, a weight, an option choice or an order record on a line and asserts
 * the prices the view models derive. The expected figures pin down the rounding and the order in
 * which percentage and fixed discounts are applied. Prices follow changes to quantity, discount or
 * selected option with no separate recompute call.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.ViewModels;
using NSubstitute;
using Xunit;

namespace Nexus.Retail.Shared.Tests;

public class CartTests
{
    /// <summary>
    /// The catalogue 15 % of 19.99 is 2.9985, giving 16.99 and 33.98 for two units. A custom 10 %
    /// replaces it: 19.99 less 2.00 is 17.99, and 35.98 for two. A fixed 3.00 leaves the unit price
    /// alone and comes off the total once: 39.98 − 3 = 36.98. A removed discount gives the full
    /// price.
    /// </summary>
    [Theory]
    [InlineData("catalogue 15 %", 16.99, 33.98)]
    [InlineData("custom 10 %", 17.99, 35.98)]
    [InlineData("custom cleared", 16.99, 33.98)]
    [InlineData("fixed 3.00", 19.99, 36.98)]
    [InlineData("removed", 19.99, 39.98)]
    public async Task Discount_kinds_price_two_units_of_19_99(string kind, double unitPrice, double total)
    {
        var product = Shop.Product(1, Shop.Combo(101));
        product.Discount = 15;
        var line = await Shop.Line(product, Shop.Article(101, 19.99m), quantity: 2);

        // The catalogue case needs no step, so it keeps the product's own 15 %.
        switch (kind)
        {
            case "custom 10 %": line.CustomDiscount = 10; break;
            // Clearing the custom discount to 0 brings the catalogue 15 % back, as the expected
            // 16.99 shows, rather than leaving the line at full price.
            case "custom cleared": line.CustomDiscount = 10; line.CustomDiscount = 0; break;
            case "fixed 3.00": line.FixedDiscount = 3; break;
            case "removed": line.DiscountRemoved = true; break;
        }

        Assert.Equal((decimal)unitPrice, line.DisplayPrice);
        Assert.Equal((decimal)total, line.TotalPrice);
    }

    /// <summary>
    /// The product part is 2 × 5 = 10, so a fixed 13 can take only 10 off it. The remaining 3 goes
    /// to the selected option as a fixed discount, leaving its 2 × 2 = 4 at 1.
    /// </summary>
    [Fact]
    public async Task A_fixed_discount_above_the_product_lines_spills_onto_the_options()
    {
        var product = Shop.Product(1, Shop.Combo(101));
        var extra = Shop.Option(11, 2m);
        Shop.AddCategory(product, 5, CategoryClassification.Optional, 0, extra);
        var line = await Shop.Line(product, Shop.Article(101, 5m), quantity: 2);
        var option = line.OptionCategoryViewModels[0].OptionViewModels[0];
        option.IncrementQuantity();
        option.IncrementQuantity();

        line.FixedDiscount = 13;

        Assert.Equal(10m, line.ValoricDiscount);
        Assert.Equal((3m, true, 1m), (option.Discount, option.DiscountIsFixed, option.TotalPrice));

        // Bringing the quantity from 2 down to 0 clears both kinds of discount, not just the
        // total.
        line.DecrementQuantity();
        line.DecrementQuantity();
        Assert.Equal((0m, 0m, 0m), (line.FixedDiscount, line.CustomDiscount, line.TotalPrice));
    }

    /// <summary>
    /// Quantity starts at 0 and the weight is set first: 12.50 × 0.345 = 4.3125 gives 4.31. A
    /// second unit does not double it, because a weighed line is priced by weight. The fixed 1 then
    /// comes straight off that total.
    /// </summary>
    [Fact]
    public async Task A_weighed_line_is_priced_by_its_weight_also_after_the_count_changes()
    {
        var line = await Shop.Line(Shop.Product(1, Shop.Combo(101)), Shop.Article(101, 12.50m, weighable: true, "KG"), quantity: 0);
        line.WeightValue = 0.345m;

        line.IncrementQuantity();
        Assert.Equal(4.31m, line.TotalPrice);
        line.IncrementQuantity();
        Assert.Equal(4.31m, line.TotalPrice);

        line.FixedDiscount = 1;
        Assert.Equal(3.31m, line.TotalPrice);
    }

    [Fact]
    public async Task Selected_options_add_their_price_and_a_percentage_is_taken_off_them()
    {
        var product = Shop.Product(1, Shop.Combo(101));
        product.Discount = 15;
        Shop.AddCategory(product, 5, CategoryClassification.Optional, 0, Shop.Option(11, 12.99m), Shop.Option(12, 1m));
        var line = await Shop.Line(product, Shop.Article(101, 20m));
        var option = line.OptionCategoryViewModels[0].OptionViewModels[0];

        option.IncrementQuantity();

        // 12.99 at 15 % is 1.9485, rounded to 1.95 before it comes off.
        Assert.Equal((11.04m, 11.04m), (option.DisplayPrice, option.TotalPrice));
        // The product part also takes the 15 %: 20 becomes 17. FullPriceWithOption adds the prices
        // before any discount.
        Assert.Equal(17m + 11.04m, line.TotalPrice);
        Assert.Equal(20m + 12.99m, line.FullPriceWithOption);
    }

    /// <summary>
    /// In the first row a fixed 1.50 comes off 3 × 5.00 once, giving 13.50 and not 3 × 3.50. In the
    /// second, 3 × 2.345 = 7.035 is rounded to 7.04. In the third, a zero price stays 0 whatever
    /// the percentage.
    /// </summary>
    [Theory]
    [InlineData(5.00, 1.50, true, 3, 13.50)]
    [InlineData(2.345, 0, false, 3, 7.04)]
    [InlineData(0, 10, false, 2, 0)]
    public async Task Option_lines_round_to_cents_and_take_a_fixed_discount_once(double price, double discount, bool isFixed, int quantity, double total)
    {
        // The option view model reads its option through IOptionService, so the substitute answers
        // id 11 with the row's price.
        var optionService = Substitute.For<IOptionService>();
        optionService.GetOptionAsync(11).Returns(Shop.Option(11, (decimal)price));
        var option = new OptionViewModel(optionService);
        await option.InitializeAsync(11, (decimal)discount, isFixed);

        for (var i = 0; i < quantity; i++) option.IncrementQuantity();

        Assert.Equal((decimal)total, option.TotalPrice);
        Assert.Equal("optiune 11", option.Name);
    }

    /// <summary>
    /// Each combo pairs an article with a fundamental option: article 101 with option 11, and 102
    /// with option 12.
    /// </summary>
    [Fact]
    public async Task Combos_price_the_product_by_the_chosen_fundamental_option()
    {
        var product = Shop.Product(1, Shop.Combo(101, 11), Shop.Combo(102, 12));
        Shop.AddCategory(product, 5, CategoryClassification.Fundamental, 1, Shop.Option(11), Shop.Option(12), Shop.Option(13));
        var line = await Shop.Line(Shop.Services([product], [Shop.Article(101, 10m), Shop.Article(102, 12m)]), 1);
        var options = line.OptionCategoryViewModels[0].OptionViewModels;

        // Option 13 is in no combo and is dropped; the first option is chosen by default.
        Assert.Equal([11m, 12m], options.Select(o => o.Id));
        Assert.Equal((101m, 10m), (line.SelectedArticle!.ArticleId!.Value, line.FullPrice));
        // An option's ArticlePrice is its difference to the default article: 12 − 10 = 2.
        Assert.Equal(2m, options[1].ArticlePrice);

        // Deselecting option 11 before selecting 12 switches the line to article 102, and the full
        // and total prices follow it to 12.
        options[0].DecrementQuantity();
        options[1].IncrementQuantity();

        Assert.Equal((102m, 12m, 12m), (line.SelectedArticle!.ArticleId!.Value, line.FullPrice, line.TotalPrice));
    }

    /// <summary>
    /// Article 102's sale price is null, and the line's full and total prices stay at article 101's
    /// 10.
    /// </summary>
    [Fact]
    public async Task An_unpriced_combo_article_does_not_make_the_price_negative()
    {
        var unpriced = Shop.Article(102, 0m);
        unpriced.SalePriceWithVAT = null;
        var line = await Shop.Line(Shop.Services([Shop.Product(1, Shop.Combo(101, 11), Shop.Combo(102, 12))], [Shop.Article(101, 10m), unpriced]), 1);

        Assert.Equal((10m, 10m), (line.FullPrice, line.TotalPrice));
    }

    /// <summary>
    /// Only one of the bundle category's two options is marked IsBundledProduct, and the expected
    /// result holds a single article id.
    /// </summary>
    [Fact]
    public async Task A_bundle_names_its_components_by_article()
    {
        var article = Shop.Article(101, 20m);
        var product = Shop.Product(1, Shop.Combo(101));
        product.ComboOptionItems[0].Article = article;
        product.ProductType = ProductType.BundleProduct;
        var services = Shop.Services([product], [article]);
        var water = Shop.Option(11);
        water.IsBundledProduct = true;
        services.GetOptionCategoryService().GetOptionCategoriesByProductAndClassificationAsync(1, CategoryClassification.BundleProduct)
            .Returns(new ValueTask<List<OptionCategory>>([new() { Options = [water, Shop.Option(12)] }]));
        var line = new ProductViewModel(services) { Product = product };

        Assert.Equal([110m], await line.GetBundledComponentArticleIdsAsync());
    }

    /// <summary>
    /// The deposit is units × value: 2 × 0.50 = 1.00. With 0 units there is no deposit (null), and
    /// the line is not an SGR product.
    /// </summary>
    [Theory]
    [InlineData(2, 0.50, 1.00)]
    [InlineData(0, 0.50, null)]
    public async Task SGR_deposit_is_value_times_guarantee_units(short units, double value, double? deposit)
    {
        var article = Shop.Article(101, 6m);
        (article.SGRGuaranteeQuantity, article.SGRValue) = (units, (decimal)value);
        var line = await Shop.Line(Shop.Product(1, Shop.Combo(101)), article);

        Assert.Equal((decimal?)deposit, line.SGRTaxValue);
        Assert.Equal(deposit.HasValue, line.IsSGRProduct);
    }

    /// <summary>
    /// The services know no product, so the line is rebuilt from the order record alone. Its names
    /// come from the RO texts for culture "ro". 24.90 less 10 % (2.49) is 22.41, and twice that is
    /// 44.82.
    /// </summary>
    [Fact]
    public async Task An_order_line_is_restored_with_its_percentage_and_option_names()
    {
        var services = Shop.Services([], []);
        var orderProduct = new OrderProduct
        {
            ProductId = 3, Quantity = 2, Price = 24.90m, PercentageDiscountValue = 10, CodeNomenclature = "P01",
            OrderProductTexts = [new() { CountryCode = "RO", Name = "Ciorbă" }],
            OrderProductOptions = [new() { OptionId = 4, OrderProductOptionTexts = [new() { CountryCode = "RO", Name = "Smântână" }] }],
        };
        var line = new ProductViewModel(services);

        await line.InitializeOrderProductAsync(3, orderProduct, services, Shop.Pos, "ro");

        Assert.Equal(("Ciorbă", "Smântână"), (line.Name, line.Description));
        Assert.Equal((22.41m, 44.82m, ProductType.Product), (line.DisplayPrice, line.TotalPrice, line.ProductType));
    }

    /// <summary>
    /// A weighed 0.75 is restored as one unit priced 12.50 × 0.75 = 9.375, so 9.38, and 8.38 after
    /// a fixed 1. A non-weighed quantity of 2 stays 2 units, and 25 less the fixed 3 gives 22.
    /// </summary>
    [Theory]
    [InlineData(0.75, true, 0, 1, 9.38)]
    [InlineData(0.75, true, 1, 1, 8.38)]
    [InlineData(2, false, 3, 2, 22.00)]
    public async Task An_order_line_is_restored_priced_by_its_weight_less_its_fixed_discount(double ordered, bool weighed, double discount, int quantity, double total)
    {
        var article = Shop.Article(101, 12.50m, weighed, weighed ? "KG" : "BUC");
        var product = Shop.Product(1, Shop.Combo(101));
        product.ComboOptionItems[0].Article = article;
        var services = Shop.Services([product], [article]);
        var orderProduct = new OrderProduct { ProductId = 1, Quantity = (decimal)ordered, Price = 12.50m, Discount = (decimal)discount, FixedDiscount = discount > 0 };
        var line = new ProductViewModel(services);

        await line.InitializeOrderProductAsync(1, orderProduct, services, Shop.Pos, "ro");

        Assert.Equal((quantity, (decimal)total), (line.Quantity, line.TotalPrice));
    }

    /// <summary>
    /// With no product in the services, the type comes from CodeNomenclature: null gives Product
    /// and "s12" gives Service. The rebuilt Product carries the same type.
    /// </summary>
    [Theory]
    [InlineData(null, ProductType.Product)]
    [InlineData("s12", ProductType.Service)]
    public async Task An_order_line_of_a_deleted_product_takes_its_type_from_the_code(string? code, ProductType type)
    {
        var services = Shop.Services([], []);
        var line = new ProductViewModel(services);

        await line.InitializeOrderProductAsync(3, new OrderProduct { ProductId = 3, Quantity = 1, Price = 5m, CodeNomenclature = code! }, services, Shop.Pos, "ro");

        Assert.Equal((type, type, 5m), (line.ProductType, line.Product!.ProductType, line.TotalPrice));
    }

    /// <summary>
    /// Both the category and the option lookups answer null, so the line is built from the ordered
    /// option alone. The fallback category has id 0 and the bundle classification, matching the
    /// option's IsBundleOption. The option takes its name from its RO text and keeps quantity 2 as
    /// selected.
    /// </summary>
    [Fact]
    public async Task An_order_option_without_its_category_gets_a_default_one()
    {
        var categoryService = Substitute.For<IOptionCategoryService>();
        var optionService = Substitute.For<IOptionService>();
        optionService.GetOptionAsync(4).Returns((Option)null!);
        categoryService.GetOptionService().Returns(optionService);
        categoryService.GetOptionCategoryAsync(9).Returns((OptionCategory)null!);
        var category = new OptionCategoryViewModel();
        List<OrderProductOption> ordered = [new() { OptionId = 4, Price = 3m, Quantity = 2, IsBundleOption = true, OrderProductOptionTexts = [new() { CountryCode = "RO", Name = "Apă" }] }];

        await category.InitializeOrderProductOptionAsync(9, categoryService, ordered, cultureCode: "ro");

        Assert.Equal((0m, "Default Category", CategoryClassification.BundleProduct), (category.Id, category.Name, category.Classification));
        var option = Assert.Single(category.OptionViewModels);
        Assert.Equal(("Apă", 2, true), (option.Name, option.Quantity, option.IsSelected));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_category_builds_its_lines_and_reuses_those_in_the_cart(bool inCart)
    {
        var sold = Shop.Product(1, Shop.Combo(101));
        var services = Shop.Services([sold, Shop.Product(2, Shop.Combo(999))], [Shop.Article(101, 8m)]);
        var categories = Substitute.For<IProductCategoryService>();
        categories.GetProductService().Returns(services);
        categories.GetProductCategoryAsync(7).Returns(new ProductCategory { Id = 7, ProductCategoryTexts = [], Products = [sold, Shop.Product(2, Shop.Combo(999))] });
        var cart = Substitute.For<ICartService>();
        // The cart line holds 3 units of article 101 at 8, so a reused line totals 24 and a
        // freshly built one totals 0.
        var cartLine = await Shop.Line(services, 1, quantity: 3);
        // A cart with nothing in it may answer null.
        cart.GetCartKeysAsync("u1").Returns(inCart ? new Dictionary<string, decimal> { [cartLine.ViewModelId.ToString()] = 1 } : null);
        cart.GetProductViewModelAsync(cartLine.ViewModelId, "u1").Returns(cartLine);
        var viewModel = new ProductCategoryViewModel(categories, cart, Substitute.For<IImageService>(), new BaseUser { Id = "u1" });

        await viewModel.InitializeAsync(7, Shop.Pos);

        // The product whose article is not sold here is left out.
        var line = Assert.Single(viewModel.ProductViewModels!);
        // ReferenceEquals shows that the category hands back the cart's own instance, not a new
        // line with the same id.
        Assert.Equal((1m, inCart), (line.Id, ReferenceEquals(line, cartLine)));
        Assert.Equal(inCart ? 24m : 0m, line.TotalPrice);
    }
}
