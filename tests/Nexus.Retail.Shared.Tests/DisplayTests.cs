/*
 * Checks display helpers. ConvertUnit turns a unit into its smaller unit, and a cart line builds
 * the weight text for a weighable article. Srcset dictionaries are built from an optimized image
 * URL, and pixel dimensions are read from ImageSize values.
 */
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Extensions;
using Nexus.Retail.Shared.Utils;
using Nexus.Retail.Shared.ViewModels;
using Nexus.Shared.Enums;
using Xunit;

namespace Nexus.Retail.Shared.Tests;

public class DisplayTests
{
    [Theory]
    [InlineData("kg", "g")]
    [InlineData(" K g ", "g")]
    [InlineData("L", "ml")]
    [InlineData("Buc ", "Buc")]
    [InlineData("   ", "")]
    [InlineData(null, "")]
    public void ConvertUnit_gives_the_smaller_unit(string? unit, string expected)
    {
        // " K g " giving "g" shows that spaces inside the unit are removed as well as at the ends.
        // An unknown unit comes back trimmed, and blank or null input gives an empty string.
        Assert.Equal(expected, UnitConversionHelper.ConvertUnit(unit!));
    }

    [Theory]
    [InlineData(0.345, "KG", "345g")]
    [InlineData(1.5, "KG", "1.5kg")]
    [InlineData(0.25, "L", "250ml")]
    public void DisplayedWeightValue_shows_weights_below_one_in_the_smaller_unit(double weight, string unit, string expected)
    {
        var product = Shop.Product(1, Shop.Combo(101));
        product.ComboOptionItems[0].Article = Shop.Article(101, 10m, weighable: true, unit);
        // In the first case, 0.345 KG is shown as 345g: a weight below one is multiplied by 1000
        // and written with the smaller unit. 1.5 is shown as 1.5kg, in the original unit written
        // in lower case.
        var line = new ProductViewModel { Product = product, WeightValue = (decimal)weight };

        Assert.True(line.IsScalable);
        Assert.Equal(expected, line.DisplayedWeightValue);
    }

    [Fact]
    public void Srcsets_give_one_url_per_width_and_a_width_per_screen()
    {
        const string url = "/tenant/optimized_images/products/1_2.webp";

        url.BuildOptionSrcSets(out var options, out var optionSlots);
        ImageSizeExtensions.BuildProductThumbnailSrcSets(url, out var thumbnails, out var thumbnailSlots);
        ImageSizeExtensions.BuildProductSrcSets(" ", out var none, out var noSlots);

        // The size folder goes right after optimized_images: "large" for the option widths and
        // "medium" for the 204 thumbnail.
        Assert.Equal("/tenant/optimized_images/large/products/1_2.webp", options![640]);
        Assert.Equal([128, 320, 640, 900], options.Keys.Order());
        // DesktopMax reuses Desktop's 640 width, so five screens map onto four widths.
        Assert.Equal([(ScreenSize.Mobile, 128), (ScreenSize.Tablet, 320), (ScreenSize.Desktop, 640), (ScreenSize.DesktopMax, 640), (ScreenSize.Print, 900)],
            optionSlots!.OrderBy(s => s.Key).Select(s => (s.Key, s.Value)));
        // The small size has no thumbnail, so three widths remain.
        Assert.Equal([204, 320, 430], thumbnails!.Keys.Order());
        Assert.Equal(430, thumbnailSlots![ScreenSize.DesktopMax]);
        Assert.Equal("/tenant/optimized_images/medium/products/1_2.webp", thumbnails[204]);
        // A blank URL gives null dictionaries, not empty ones.
        Assert.Null(none);
        Assert.Null(noSlots);
    }

    [Fact]
    public void Image_dimensions_come_from_the_size_attribute()
    {
        Assert.Equal((1080, 640), ImageSize.Large.GetDimensions());
        Assert.Equal(((int?)204, (int?)204), ImageSize.Medium.GetThumbnailDimensions());
        Assert.Equal((900, 900), ImageSize.ExtraLarge.GetOptionDimensions());
        // 9 is not a defined ImageSize value, and it yields (0, 0).
        Assert.Equal((0, 0), ((ImageSize)9).GetDimensions());
    }
}
