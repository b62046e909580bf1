/*
 * Checks two catalogue helpers on products built with Shop. CloneProductCategory must copy a
 * category into new objects, together with its products, option categories, options, combo
 * articles and nutrition data. AlignProductOptionCategories must rewrite a product's
 * option-category links so they follow a given category list. The clone test changes the copy and
 * then reads the originals back, so any shared reference would show up as a changed original.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Utils;
using Xunit;

namespace Nexus.Retail.Shared.Tests;

public class CatalogueTests
{
    [Fact]
    public void CloneProductCategory_copies_the_whole_tree_into_new_objects()
    {
        var product = Shop.Product(1, Shop.Combo(101, 11));
        // Adds depth below the product: combo item, article, nutritional value, information and
        // metric, alongside the option category with its option.
        product.ComboOptionItems[0].Article = Shop.Article(101, 9.5m);
        product.ComboOptionItems[0].Article.NutritionalValues = [new() { Quantity = 2.5m, NutritionalInformation = new() { Name = "energie", NutritionalMetrics = [new() { CountryCode = "RO", Name = "Energie" }] } }];
        var option = Shop.Option(11, 3m);
        Shop.AddCategory(product, 5, CategoryClassification.Optional, 0, option);
        product.ProductOptionCategories = [new() { ProductId = 1, OptionCategoryId = 5, OrderIndex = 3 }];
        // ProductCategoryProducts is set to null so the test can see how the clone handles a
        // missing child list.
        var category = new ProductCategory
        {
            Id = 7, ImageIds = ["9"], Products = [product], ProductCategoryProducts = null,
            ProductCategoryTexts = [new() { CountryCode = "RO", Name = "Pizza" }],
        };

        var copy = ProductConfigurationUtils.CloneProductCategory(category);
        var copied = copy.Products![0];
        // Each write goes to the copy. The asserts then read the originals to prove that no object
        // is shared at product, option text or nutrition depth.
        copied.ProductTexts[0].Name = "schimbat";
        copied.OptionCategories![0].Options[0].OptionTexts![0].Name = "schimbat";
        copied.ComboOptionItems[0].Article.NutritionalValues![0].NutritionalInformation!.Name = "schimbat";

        Assert.NotSame(product, copied);
        Assert.Equal("produs 1", product.ProductTexts[0].Name);
        Assert.Equal("optiune 11", option.OptionTexts![0].Name);
        Assert.Equal("energie", product.ComboOptionItems[0].Article.NutritionalValues![0].NutritionalInformation!.Name);
        // Plain values that must carry over: quantity, link order index and option price.
        Assert.Equal(2.5m, copied.ComboOptionItems[0].Article.NutritionalValues![0].Quantity);
        Assert.Equal(3, copied.ProductOptionCategories.Single().OrderIndex);
        Assert.Equal(3m, copied.OptionCategories[0].Options[0].Price);
        // A null child list becomes empty in the category copy, while the article copy keeps null.
        Assert.Empty(copy.ProductCategoryProducts!);
        Assert.Null(copied.ComboOptionItems[0].Article.ArticleTexts);
        // A null category gives null back instead of throwing.
        Assert.Null(ProductConfigurationUtils.CloneProductCategory(null!));
    }

    [Theory]
    // Ids of the categories handed in (0 for an entry with Id 0, -1 for a null entry) and the links
    // that result as "category@index", in list order.
    [InlineData(new[] { -1, 4, 0, 9 }, "4@0 9@1")]
    [InlineData(new[] { 9, 4 }, "4@1 9@0")]
    [InlineData(new[] { 5, 7, 5 }, "5@2 7@1")]
    [InlineData(new int[0], "")]
    public void AlignProductOptionCategories_reindexes_adds_and_prunes(int[] ids, string expected)
    {
        // In the first case, the null entry and the Id 0 entry are skipped, so 4 and 9 take
        // indexes 0 and 1. In the third case, the repeated 5 appears once with the index of its
        // last position, 2.
        var product = Shop.Product(1);
        product.WorkplaceId = 2;
        // Two starting links: one on category 4 with a foreign ProductId of 99, and one on
        // category 3. Category 3 is in no case's list, so its link must always be pruned. In the
        // second case the category-4 link stays first in the list with a new index, and 9 is added
        // after it.
        product.ProductOptionCategories =
        [
            new() { ProductId = 99, OptionCategoryId = 4, OrderIndex = 8 },
            new() { ProductId = 1, OptionCategoryId = 3, OrderIndex = 0 },
        ];
        var categories = ids.Select(id => id < 0 ? null! : new OptionCategory { Id = id, WorkplaceId = 6 });

        ProductConfigurationUtils.AlignProductOptionCategories(product, categories);

        Assert.Equal(expected, string.Join(" ", product.ProductOptionCategories.Select(l => $"{l.OptionCategoryId}@{l.OrderIndex}")));
        // Every remaining link, including the one that had ProductId 99, must end with product 1,
        // product workplace 2 and the categories' workplace 6.
        Assert.All(product.ProductOptionCategories, l => Assert.Equal((1m, (short)2, (short)6), (l.ProductId, l.ProductWorkplaceId, l.OptionCategoryWorkplaceId)));
    }

    [Fact]
    public void AlignProductOptionCategories_without_categories_keeps_the_links()
    {
        var product = Shop.Product(1);
        product.ProductOptionCategories = [new() { OptionCategoryId = 3, OrderIndex = 4 }];

        // A null category list leaves the existing links and their indexes untouched.
        ProductConfigurationUtils.AlignProductOptionCategories(product, null!);

        Assert.Equal(4, product.ProductOptionCategories.Single().OrderIndex);
    }
}
