/*
 * Holds the setting keys for a location. Each key is built with nameof, so its value is its own
 * identifier: BagProductId is the string "BagProductId". Renaming a constant therefore also
 * changes the key it reads or writes. The language, tips, schedule and recommendation keys have
 * the same text as keys in PosSettingsNames.
 */
namespace Nexus.Retail.Shared.Constants;

public static class LocationSettingsNames
{
    public const string AvailableLanguageEn = nameof(AvailableLanguageEn);
    public const string AvailableLanguageHu = nameof(AvailableLanguageHu);
    public const string AvailableLanguageRo = nameof(AvailableLanguageRo);
    public const string BagProductId = nameof(BagProductId);

    public const string EnablePrintNonFiscalReceipt = nameof(EnablePrintNonFiscalReceipt);
    public const string EnableRegisterDiscounts = nameof(EnableRegisterDiscounts);
    public const string EnableTipsPage = nameof(EnableTipsPage);
    public const string EnableKitchenCommunication = nameof(EnableKitchenCommunication);
    /// <summary>
    /// Seven schedule keys, one for each weekday from Monday to Sunday.
    /// </summary>
    public const string ScheduleMonday = nameof(ScheduleMonday);
    public const string ScheduleTuesday = nameof(ScheduleTuesday);
    public const string ScheduleWednesday = nameof(ScheduleWednesday);
    public const string ScheduleThursday = nameof(ScheduleThursday);
    public const string ScheduleFriday = nameof(ScheduleFriday);
    public const string ScheduleSaturday = nameof(ScheduleSaturday);
    public const string ScheduleSunday = nameof(ScheduleSunday);
    public const string ShowRecommendationModalCartPage = nameof(ShowRecommendationModalCartPage);
    public const string ShowRecommendationModalProductPage = nameof(ShowRecommendationModalProductPage);

    //Glovo settings
    public const string GlovoPartnerName = nameof(GlovoPartnerName);
    /// <summary>
    /// Has the same string value as PosSettingsNames.GlovoStoreId, because both come from nameof of
    /// the same identifier.
    /// </summary>
    public const string GlovoStoreId = nameof(GlovoStoreId);
    public const string GlovoStoreEnvironment = nameof(GlovoStoreEnvironment);
    public const string GlovoBaseUrl = nameof(GlovoBaseUrl);
}
