/*
 * Checks notification text built from the real RO resource strings, then the two deep copies of
 * view models and products. The notification test switches CurrentUICulture to ro for the resource
 * lookup and restores it in finally. The copy tests compare both identity and values, so a shared
 * object or a lost decimal digit would fail them.
 */
using System.Globalization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Extensions;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Resources;
using Nexus.Retail.Shared.Utils;
using Nexus.Retail.Shared.ViewModels;
using NSubstitute;
using Xunit;

namespace Nexus.Retail.Shared.Tests;

public class TextTests
{
    /// <summary>
    /// A device name becomes a " - " prefix before the title, and a blank device name gives none.
    /// Details follow the title after a colon, and for InvalidAssociations they are a
    /// comma-separated list of product ids.
    /// </summary>
    [Theory]
    [InlineData(NotificationType.PrinterError, "Kiosk 3", null, "Kiosk 3 - Eroare la imprimantă")]
    [InlineData(NotificationType.PrintZReportFailed, " ", "hârtie", "Tipărirea raportului Z a eșuat: hârtie")]
    [InlineData(NotificationType.InvalidAssociations, "", "12,15,16", "Asocieri invalide pentru produsele: Pizza, Cola")]
    public async Task Notifications_are_told_in_romanian(NotificationType type, string device, string? details, string title)
    {
        // A real localizer based on ResourceManager, so the expected titles come from the
        // NexusRetail resources rather than from a mock.
        var localizer = new StringLocalizer<NexusRetail>(new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
        var notification = Substitute.For<INotifications>();
        notification.Type.Returns(type);
        notification.DeviceName.Returns(device);
        notification.Details.Returns(details);
        notification.AdditionalInfo.Returns("detalii");
        var products = Substitute.For<IProductService>();
        products.GetProductTitleAsync(12, "ro").Returns("Pizza");
        products.GetProductTitleAsync(15, "ro").Returns("Cola");
        // Product 16 has no title, and the expected text lists only the two named products, so ids
        // without a title are left out.
        products.GetProductTitleAsync(16, "ro").Returns((string)null!);
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("ro");
            var body = await GetNotificationText.DisplayKioskNotificationMessage(notification, localizer, products, "ro");

            Assert.Equal((title, "detalii"), (body.Title, body.Description));
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void The_json_deep_copy_keeps_decimals_exactly_and_copies_the_options()
    {
        // 12345678901234.5678 has 18 significant digits with scale 4, and 1.50 has scale 2. The
        // invariant ToString checks below would show any lost digit or trailing zero.
        var line = new ProductViewModel { FullPrice = 12345678901234.5678m, CatalogDisplayPrice = 1.50m, Quantity = 2 };
        line.OptionCategoryViewModels.Add(new OptionCategoryViewModel { OptionViewModels = [new OptionViewModel { Option = Shop.Option(11, 0.10m), Quantity = 1 }] });

        var copy = new List<ProductViewModel> { line }.ProductViewModelListDeepCopy()[0];

        Assert.NotSame(line, copy);
        Assert.Equal("12345678901234.5678", copy.FullPrice.ToString(CultureInfo.InvariantCulture));
        Assert.Equal("1.50", copy.CatalogDisplayPrice.ToString(CultureInfo.InvariantCulture));
        var option = copy.OptionCategoryViewModels[0].OptionViewModels[0];
        // The Option inside the copied option view model must be a new object as well.
        Assert.NotSame(line.OptionCategoryViewModels[0].OptionViewModels[0].Option, option.Option);
        Assert.Equal((0.10m, 1), (option.Option!.Price, option.Quantity));
    }

    [Fact]
    public void The_memorypack_deep_copy_carries_packed_members_only()
    {
        var product = Shop.Product(1, Shop.Combo(101));
        product.Price = 7.25m;
        // ImageBytes is filled so the copy can show it is not carried, while text, price and combo
        // id are.
        product.ImageBytes = [1, 2];

        var copy = product.MemoryPackDeepCopy();

        Assert.NotSame(product, copy);
        Assert.Equal(("produs 1", 7.25m, 101m), (copy.GetLocalizedTitle("ro"), copy.Price, copy.ComboOptionItems[0].NomenclatureId));
        Assert.Null(copy.ImageBytes);
        // Copying a null product gives null.
        Assert.Null(((Product)null!).MemoryPackDeepCopy());
    }
}
