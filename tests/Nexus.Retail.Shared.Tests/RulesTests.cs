/*
 * Collects rule checks on shared models and helpers: the order print icon, role permissions per
 * till, small converters and tables, and device-key flags read from HttpContext.Items. It also
 * covers typed parsing of location settings, token lookup per venue, a flag per tenant, DataTable
 * mapping, mapping of FluentResults to HTTP status, and culture selection. Each test builds its
 * own input in place. The invalidation tracker is used only through static calls, and its flag
 * carries from one call to the next.
 */
using System.Data;
using FluentResults;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Nexus.Retail.Shared.Constants;
using Nexus.Retail.Shared.Enums;
using Nexus.Retail.Shared.Events;
using Nexus.Retail.Shared.Extensions;
using Nexus.Retail.Shared.Models;
using Nexus.Retail.Shared.Resources;
using Nexus.Retail.Shared.Results;
using Nexus.Retail.Shared.Utils;
using Xunit;

namespace Nexus.Retail.Shared.Tests;

public class RulesTests
{
    [Theory]
    [InlineData(true, null, true)]
    [InlineData(false, 61, true)]
    [InlineData(false, 10, false)]
    [InlineData(false, null, false)]
    public void Print_icon_shows_on_error_or_after_60_seconds(bool failed, int? secondsAgo, bool shown)
    {
        var order = new Order();
        order.MarkPrintStarted();
        if (failed) order.MarkPrintFailed();
        // PrintStartedAt is overwritten after MarkPrintStarted to set the age. 61 seconds passes
        // the 60-second threshold and 10 does not. A null start time shows the icon only when the
        // print failed.
        order.PrintStartedAt = secondsAgo is int s ? DateTime.UtcNow.AddSeconds(-s) : null;

        Assert.Equal(shown, order.ShouldShowPrintIcon());

        // After completion the icon is hidden, even in the failed case, and IsPrinted is set.
        order.MarkPrintCompleted();
        Assert.Equal((false, true), (order.ShouldShowPrintIcon(), order.IsPrinted));
    }

    [Theory]
    [InlineData(false, 3, "Manager", true)]
    [InlineData(false, 3, "manager", false)]
    [InlineData(false, 4, "Manager", false)]
    [InlineData(true, 4, "Manager", true)]
    public void HasPermission_needs_the_exact_role_on_that_till_unless_admin(bool admin, int pos, string role, bool allowed)
    {
        // Only till 3 has a role. "manager" in lower case is refused, so role names must match
        // exactly, and an admin passes on till 4 with no role at all.
        var user = new SystemUser { Username = "ana", IsAdmin = admin, RolePerPos = { [3] = "Manager" } };

        Assert.Equal(allowed, user.HasPermission(pos, role));
    }

    [Fact]
    public void Small_conversions_follow_their_tables()
    {
        Assert.Equal("ANA@EXEMPLU.RO", new User { Email = "ana@exemplu.ro" }.NormalizedEmail);
        // Provider names match in any case. Unknown names and null map to Unknown.
        Assert.Equal([AuthProvider.Google, AuthProvider.Apple, AuthProvider.Unknown, AuthProvider.Unknown],
            new[] { "Google", "APPLE", "github", null }.Select(p => p!.ToAuthProvider()));
        // Every ToDb entry must come back unchanged through FromDb, so the two tables are inverses
        // for the values listed.
        Assert.All(SellingModeTranslations.ToDb, kv => Assert.Equal(kv.Key, SellingModeTranslations.FromDb[kv.Value]));
        Assert.Equal("Se vinde din stoc", SellingModeTranslations.ToDb[SellingType.SoldFromStock]);
        var dates = new List<DateTime> { new(2024, 1, 2), new(2025, 3, 1), new(2024, 7, 9) };
        // The comparer sorts newest first, so the latest date ends up at index 0.
        dates.Sort(new DescendingDateTimeComparer());
        Assert.Equal(new DateTime(2025, 3, 1), dates[0]);
    }

    [Theory]
    [InlineData(null, null, true, false)]
    [InlineData(false, AppMode.Kiosk, false, true)]
    [InlineData(true, AppMode.Admin, true, false)]
    public void Device_key_validation_reads_the_request_items(bool? flag, AppMode? mode, bool enabled, bool supported)
    {
        var context = new DefaultHttpContext();
        if (flag.HasValue) context.Items["UseDeviceKeyValidation"] = flag.Value;
        if (mode.HasValue) context.Items["AppMode"] = mode.Value;

        // When the items are missing, validation reads as enabled and not supported. Kiosk mode
        // supports key validation, while Admin does not.
        Assert.Equal((enabled, supported), (context.IsDeviceKeyValidationEnabled(), context.AppModeSupportsKeyValidation()));
    }

    [Theory]
    [InlineData("flag", "TRUE", true)]
    [InlineData("flag", "1", null)]
    [InlineData("missing", "true", null)]
    public void GetSettingValue_parses_booleans(string key, string value, bool? expected)
    {
        // Two rows share the key "flag". "TRUE" giving true shows that the first row wins and that
        // case is ignored. "1" gives null rather than falling through to the second row, and a
        // missing key also gives null.
        List<LocationSetting> settings = [new() { SettingKey = "flag", Value = value }, new() { SettingKey = "flag", Value = "false" }];

        Assert.Equal(expected, GetLocationSetting.GetSettingValue<bool>(settings, key));
    }

    [Theory]
    [InlineData("kiosk", AppMode.Kiosk)]
    [InlineData("6", AppMode.Waiter)]
    [InlineData("casa", null)]
    public void GetSettingValue_parses_enums_ignoring_case(string value, AppMode? expected)
    {
        // Enum names parse in any case, and a numeric string maps to the member with that value,
        // so "6" gives Waiter. Unknown text gives null. Asking for int returns null even for "6".
        Assert.Equal(expected, GetLocationSetting.GetSettingValue<AppMode>([new() { SettingKey = "mode", Value = value }], "mode"));
        Assert.Null(GetLocationSetting.GetSettingValue<int>([new() { SettingKey = "mode", Value = "6" }], "mode"));
    }

    [Theory]
    [InlineData(false, "a1")]
    [InlineData(true, null)]
    public void GetWoltToken_reads_the_venue_key_and_treats_blank_as_missing(bool refresh, string? expected)
    {
        // Keys are built per venue. The access token is returned as stored, but a whitespace
        // refresh token counts as missing and gives null.
        var settings = new Dictionary<string, string>
        {
            [ClientSettingsNames.GetWoltAccessTokenKey("v1")] = "a1",
            [ClientSettingsNames.GetWoltRefreshTokenKey("v1")] = " ",
        };

        Assert.Equal(expected, ClientSettingsNames.GetWoltToken(settings, "v1", refresh));
    }

    [Fact]
    public void Wolt_invalidation_is_flagged_once_per_tenant()
    {
        // Tenant names are compared without case. CheckAndClear reports true once and clears the
        // flag, so the second call returns false.
        WoltTokenInvalidationTracker.Invalidate("Tenant-X");

        Assert.True(WoltTokenInvalidationTracker.IsInvalidated("tenant-x"));
        Assert.True(WoltTokenInvalidationTracker.CheckAndClear("TENANT-X"));
        Assert.False(WoltTokenInvalidationTracker.CheckAndClear("tenant-x"));
    }

    [Fact]
    public void Preparation_methods_are_read_from_their_columns()
    {
        var table = new DataTable();
        foreach (var column in new[] { "pl_prep", "id_prep", "modalitate_preparare", "checked", "id_nomen3", "pl_nomen3", "id_clasa", "pl_clasa" })
            table.Columns.Add(column);
        table.Rows.Add(2, 15, "La grătar", DBNull.Value, 300, 1, DBNull.Value, DBNull.Value);

        // The columns use the names the row data comes under. pl_prep maps to WorkplaceId, id_prep
        // to Id, modalitate_preparare to Name, id_nomen3 to NomenclatureId and id_clasa to
        // ClassId. A DBNull cell becomes null.
        var method = Assert.Single(PreparationMethod.ConvertDataTableToModel(table));

        Assert.Equal((2, 15m, "La grătar", (bool?)null, 300m, (decimal?)null), (method.WorkplaceId, method.Id, method.Name, method.IsChecked, method.NomenclatureId, method.ClassId));
    }

    /// <summary>
    /// Each error type has its own status. A success carrying UserCreatedSuccess gives 201, and a
    /// failure with only a message falls back to 400.
    /// </summary>
    public static TheoryData<IResultBase, int> Results => new()
    {
        { Result.Ok(), 200 },
        { Result.Ok().WithSuccess(new UserCreatedSuccess()), 201 },
        { Result.Fail(new NotFoundError()), 404 },
        { Result.Fail(new InvalidTokenError()), 401 },
        { Result.Fail(new AuthenticationNotAllowedError()), 403 },
        { Result.Fail(new UserAlreadyExistsError()), 409 },
        { Result.Fail(new RateLimitExceededError()), 429 },
        { Result.Fail(new UserCreationFailedError()), 500 },
        { Result.Fail(new BadRequestError()), 400 },
        { Result.Fail("other"), 400 },
    };

    [Theory]
    [MemberData(nameof(Results))]
    public void Results_map_to_http_status(IResultBase result, int status)
    {
        // The action result is cast to IStatusCodeActionResult to read its status code.
        Assert.Equal(status, ((IStatusCodeActionResult)result.ToActionResult()).StatusCode);
    }

    [Theory]
    [InlineData(".AspNetCore.Culture=c=en|uic=en", null, "en")]
    [InlineData(null, null, "ro")]
    [InlineData(".AspNetCore.Culture=c=en|uic=en", "hu", "hu")]
    public void Culture_comes_from_the_set_name_then_the_cookie_then_ro(string? cookie, string? set, string expected)
    {
        var context = new DefaultHttpContext();
        if (cookie != null) context.Request.Headers.Cookie = cookie;
        var service = new CultureInfoService(new HttpContextAccessor { HttpContext = context });
        // The cookie "c=en|uic=en" gives en. A culture passed to SetCultureInfo takes precedence
        // over the cookie, and with neither the result is ro.
        if (set != null) service.SetCultureInfo(set);

        Assert.Equal(expected, service.GetCultureInfo().Name);
    }
}
