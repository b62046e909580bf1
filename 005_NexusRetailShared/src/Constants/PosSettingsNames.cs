/*
 * Holds the setting keys for a point of sale. Each key is built with nameof, so its value equals
 * its identifier: EnableWoltDelivery is "EnableWoltDelivery". Renaming a constant silently changes
 * the key. GlovoStoreId and the language, tips, schedule and recommendation keys repeat text from
 * LocationSettingsNames.
 */
namespace Nexus.Retail.Shared.Constants;

public static class PosSettingsNames
{
    /// <summary>
    /// Same text as LocationSettingsNames.GlovoStoreId, so a lookup by string cannot tell which
    /// class supplied the key.
    /// </summary>
    public const string GlovoStoreId = nameof(GlovoStoreId);   
    public const string WoltVenueId = nameof(WoltVenueId);
    public const string EnableGlovoDelivery = nameof(EnableGlovoDelivery);
    public const string EnableWoltDelivery = nameof(EnableWoltDelivery);
    public const string AvailableLanguageEn = nameof(AvailableLanguageEn);
    public const string AvailableLanguageHu = nameof(AvailableLanguageHu);
    public const string AvailableLanguageRo = nameof(AvailableLanguageRo);
    /// <summary>
    /// Five payment-method keys, spread through this list: Card, Cash, Modern, Online and Other.
    /// </summary>
    public const string CardPaymentMethod = nameof(CardPaymentMethod);
    public const string CashPaymentMethod = nameof(CashPaymentMethod);
    public const string ModernPaymentMethod = nameof(ModernPaymentMethod);
    public const string EnableAssistanceButton = nameof(EnableAssistanceButton);
    public const string EnableTipsPage = nameof(EnableTipsPage);
    public const string OnlinePaymentMethod = nameof(OnlinePaymentMethod);
    public const string OtherPaymentMethod = nameof(OtherPaymentMethod);
    public const string ScheduleMonday = nameof(ScheduleMonday);
    public const string ScheduleTuesday = nameof(ScheduleTuesday);
    public const string ScheduleWednesday = nameof(ScheduleWednesday);
    public const string ScheduleThursday = nameof(ScheduleThursday);
    public const string ScheduleFriday = nameof(ScheduleFriday);
    public const string ScheduleSaturday = nameof(ScheduleSaturday);
    public const string ScheduleSunday = nameof(ScheduleSunday);
    public const string ShowRecommendationModalCartPage = nameof(ShowRecommendationModalCartPage);
    public const string ShowRecommendationModalProductPage = nameof(ShowRecommendationModalProductPage);
    /// <summary>
    /// Has no counterpart in LocationSettingsNames.
    /// </summary>
    public const string EnableAppModeTable = nameof(EnableAppModeTable);
}
