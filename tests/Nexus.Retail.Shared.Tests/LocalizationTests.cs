/*
 * Checks how localized text is chosen. This covers the generic GetLocalizedValue, the name
 * properties on the models that follow the current culture, the kiosk short name, and the ordered
 * views that sort child lists by their link rows. The test that changes CultureInfo.CurrentCulture
 * restores it in finally, so other tests on the same thread keep their culture.
 */
using System.Globalization;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Utils;
using Xunit;

namespace Nexus.Retail.Shared.Tests;

public class LocalizationTests
{
    [Theory]
    [InlineData("ro-RO", "RO:Pizza|EN:Pie", "Pizza")]
    [InlineData(" en ", "RO:Pizza|EN:Pie", "Pie")]
    [InlineData("fr", "RO:Pizza|EN:Pie", "Pizza")]
    [InlineData("en", "RO:Pizza|EN: ", "Pizza")]
    [InlineData("fr", "EN: |DE:Kuchen", "Kuchen")]
    [InlineData("fr", "EN: ", null)]
    public void GetLocalizedValue_prefers_the_culture_then_RO_then_any_text(string culture, string texts, string? expected)
    {
        // Each "CODE:text" pair becomes a tuple, so the two selectors passed below can pick the
        // code and the text.
        var items = texts.Split('|').Select(t => t.Split(':')).Select(t => (Code: t[0], Text: t[1]));

        // " en" finding EN shows that the culture is trimmed and compared in any case, and "ro-RO"
        // finding RO shows that only the language part counts. An unmatched culture falls back to
        // RO. A blank text counts as missing, and without RO the first non-blank text is used.
        // When every text is blank the result is null.
        Assert.Equal(expected, items.GetLocalizedValue(culture, t => t.Code, t => t.Text));
    }

    [Fact]
    public void Model_names_follow_the_current_culture_with_RO_as_fallback()
    {
        var product = new Product { ProductTexts = [new() { CountryCode = "RO", Name = "Ciorbă" }, new() { CountryCode = "EN", Name = "Soup", Description = "Hot" }] };
        var category = new OptionCategory { OptionCategoryTexts = [new() { CountryCode = "RO", Name = "Garnituri" }] };
        // For a bundled option the name comes from BundleOptionTexts ("Menu"), not from
        // OptionTexts.
        var bundle = new Option { IsBundledProduct = true, OptionTexts = [new() { CountryCode = "EN", Name = "text" }], BundleOptionTexts = [new() { CountryCode = "EN", Name = "Menu" }] };
        var nutrition = new NutritionInformation { NutritionalMetrics = [new() { CountryCode = "RO", Name = "Grăsimi", Unit = "g" }] };
        var ordered = new OrderProduct { OrderProductTexts = [new() { CountryCode = "EN", Name = "Soup" }] };
        var previous = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal(("Soup", "Hot"), (product.Title, product.Description));
            // Under en-US, the category and the nutrition metric have only RO text and fall back
            // to it, while the bundle and the ordered product use their EN text.
            Assert.Equal(("Garnituri", "Menu", "Grăsimi", "Soup"), (category.Name, bundle.Name, nutrition.Title, ordered.Name));

            CultureInfo.CurrentCulture = new CultureInfo("ro-RO");
            // Under ro-RO the title switches to the RO name, but Description stays "Hot" because
            // the RO text has no description and the EN one is used.
            Assert.Equal(("Ciorbă", "Hot"), (product.Title, product.Description));
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Theory]
    [InlineData(false, "Pizza cu blat subțire și multă mozzarella")]
    [InlineData(true, "Pizza subțire")]
    public void ProductCategory_uses_the_kiosk_name_for_long_names_on_a_kiosk(bool isKiosk, string expected)
    {
        var category = new ProductCategory
        {
            ProductCategoryTexts = [new() { CountryCode = "RO", Name = "Pizza cu blat subțire și multă mozzarella", KioskName = "Pizza subțire" }],
        };

        // With isKiosk true, the shorter KioskName is returned in place of the long Name.
        Assert.Equal(expected, category.GetLocalizedName("ro", isKiosk));
    }

    [Fact]
    public void Ordered_lists_follow_their_link_rows_and_put_unlinked_items_last()
    {
        // Category 9 has index 0 and category 7 has index 1, so they come first in that order.
        // Category 8 has no link row and goes last.
        var product = new Product
        {
            Id = 1, ProductTexts = [],
            OptionCategories = [new() { Id = 7 }, new() { Id = 8 }, new() { Id = 9 }],
            ProductOptionCategories = [new() { ProductId = 1, OptionCategoryId = 9, OrderIndex = 0 }, new() { ProductId = 1, OptionCategoryId = 7, OrderIndex = 1 }],
        };
        // The link rows carry workplace 1, which matches the WorkplaceId that Shop sets. Option 2
        // and product 2, both at index 0, therefore lead, and the unlinked item 1 follows.
        var category = new OptionCategory
        {
            Options = [Shop.Option(1), Shop.Option(2)],
            OptionCategoryOptions = [new() { OptionId = 2, OptionWorkplaceId = 1, OrderIndex = 0 }],
        };
        var productCategory = new ProductCategory
        {
            ProductCategoryTexts = [],
            Products = [Shop.Product(1), Shop.Product(2)],
            ProductCategoryProducts = [new() { ProductId = 2, ProductWorkplaceId = 1, OrderIndex = 0 }],
        };

        Assert.Equal([9m, 7m, 8m], product.OrderedOptionCategories!.Select(c => c.Id));
        Assert.Equal([2m, 1m], category.OrderedOptions.Select(o => o.Id));
        Assert.Equal([2m, 1m], productCategory.OrderedProducts!.Select(p => p.Id));
    }
}
