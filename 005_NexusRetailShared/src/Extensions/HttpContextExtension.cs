/*
 * Reads per-request flags from HttpContext.Items. Device key validation counts as enabled unless
 * an item explicitly stores false. The app mode supports key validation only when an AppMode is
 * stored and it is neither App nor Admin.
 */
using Microsoft.AspNetCore.Http;
using Nexus.Retail.Shared.Enums;

namespace Nexus.Retail.Shared.Extensions;

public static class HttpContextExtension
{
    private const string UseDeviceKeyValidationKey = "UseDeviceKeyValidation";

    public static bool IsDeviceKeyValidationEnabled(this HttpContext httpContext)
    {
        return !httpContext.Items.ContainsKey(UseDeviceKeyValidationKey) ||
               (bool)httpContext.Items[UseDeviceKeyValidationKey];
    }

    public static bool AppModeSupportsKeyValidation(this HttpContext httpContext)
    {
        var appMode = httpContext.Items["AppMode"] as AppMode?;

        return appMode.HasValue && appMode is not (AppMode.App or AppMode.Admin);
    }
}
