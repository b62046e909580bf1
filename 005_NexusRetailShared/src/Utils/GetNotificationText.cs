/*
 * Builds the title and description a kiosk notification shows. The notification type picks a
 * localized message, and some types pass the notification's Details into it as a format argument.
 * For invalid associations, Details holds comma-separated product ids, which are first resolved to
 * product titles through the product service in the given culture. The device name, when present,
 * is put in front of the message, and AdditionalInfo becomes the description.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Interfaces;
using Nexus.Retail.Shared.Resources;

namespace Nexus.Retail.Shared.Utils;

public static class GetNotificationText
{
    /// <summary>
    /// Prepares the translated notification message for the device with the optional device name prepended.
    /// </summary>
    /// <returns>Notification</returns>
    public static async Task<NotificationBody> DisplayKioskNotificationMessage(INotifications notification, IStringLocalizer<NexusRetail> localizer, IProductService productService, string cultureInfoName)
    {
        // Only the listed types have a message; any other value throws
        // ArgumentOutOfRangeException, so a new NotificationType member needs its own case here.
        // The product lookup is awaited before the localizer is indexed, and a null result becomes
        // an empty argument.
        LocalizedString action = notification.Type switch
        {
            NotificationType.AssistanceRequested => localizer["KioskAssistanceRequested"],
            NotificationType.InsufficientStock => localizer["InsufficientStock"],
            NotificationType.GenerateTransferNoteError => localizer["GenerateTransferNoteError"],
            NotificationType.PrinterError => localizer["PrinterError"],
            NotificationType.MissingUrlInIniFile => localizer["MissingUrlInIniFile", notification.Details ?? string.Empty],
            NotificationType.CardPaymentError => localizer["CardPaymentError"],
            NotificationType.KioskDisconnected => localizer["KioskDisconnected"],
            NotificationType.InvalidAssociations => localizer["InvalidAssociations", await GetProductNames(notification.Details, productService, cultureInfoName) ?? string.Empty],
            NotificationType.PrintZReportFailed => localizer["PrintZReportFailed", notification.Details ?? string.Empty],
            NotificationType.GenerateZReportError => localizer["GenerateZReportError", notification.Details ?? string.Empty],
            NotificationType.OpenPrinterError => localizer["OpenPrinterError"],
            _ => throw new ArgumentOutOfRangeException(nameof(notification), notification.Type, null)
        };

        // Example: DeviceName "Kiosk 2" and action "Printer error" give "Kiosk 2 - Printer error".
        // A null or blank name leaves the action alone.
        string title = !string.IsNullOrWhiteSpace(notification.DeviceName) ? $"{notification.DeviceName} - {action}" : action;

        return new NotificationBody
        {
            Title = title,
            Description = notification.AdditionalInfo ?? string.Empty
        };
    }

    /// <summary>
    /// Returns null for blank input, or when no id resolves to a title, so the caller passes an
    /// empty string. Example: "12,15" queries 12 and then 15 one at a time, skips any id with no
    /// title, and may return "Title12, Title15". Each piece goes to decimal.Parse as it is.
    /// </summary>
    private static async Task<string?> GetProductNames(string productIds, IProductService productService, string cultureInfoName)
    {
        if (string.IsNullOrWhiteSpace(productIds))
            return null;

        string[] ids = productIds.Split(',');
        List<string> productNames = new List<string>();

        foreach (string id in ids)
        {
            // Pass cultureInfoName to GetProductTitleAsync
            string? title = await productService.GetProductTitleAsync(decimal.Parse(id), cultureInfoName);
            if (title is not null)
                productNames.Add(title);
        }

        return productNames.Count > 0 ? string.Join(", ", productNames) : null;
    }
}
