/*
 * Defines the string keys used to look up per-client settings, grouped by integration or app. It
 * also builds venue-scoped Wolt keys by appending a colon and a venue id to a base key.
 * GetWoltToken combines those builders with a dictionary lookup: callers pass the whole settings
 * map, a venue id and a flag that chooses the refresh or access token.
 */
namespace Nexus.Retail.Shared.Constants;

public static class ClientSettingsNames
{
    // Glovo settings
    public const string GlovoPartnerName = "GlovoPartnerName";
    public const string GlovoApiKey = "GlovoApiKey";
    public const string GlovoEnvironment = "GlovoEnvironment";
    // Apple settings
    public const string AppleClientId = "AppleClientId";
    public const string AppleClientSecret = "AppleClientSecret";
    public const string AppleKeyId = "AppleKeyId";
    public const string AppleTeamId = "AppleTeamId";
    // Facebook settings
    public const string FacebookClientId = "FacebookClientId";
    public const string FacebookClientSecret = "FacebookClientSecret";
    // Google settings
    public const string GoogleClientId = "GoogleClientId";
    public const string GoogleClientSecret = "GoogleClientSecret";
    // HomePageApp settings
    public const string HeaderText = "HeaderText";
    public const string SGRTaxValue = "SGRTaxValue";
    public const string ShowRecommendationModalCartPage = "ShowRecommendationModalCartPage";
    public const string ShowRecommendationModalProductPage = "ShowRecommendationModalProductPage";
    public const string SocialMediaFacebook = "SocialMediaFacebook";
    public const string SocialMediaInstagram = "SocialMediaInstagram";
    public const string SocialMediaMail = "SocialMediaMail";
    public const string SocialMediaWhatsApp = "SocialMediaWhatsApp";
    public const string SocialMediaX = "SocialMediaX";
    public const string SocialMediaYouTube = "SocialMediaYouTube";
    public const string StoreName = "StoreName";
    // Stripe settings
    public const string StripeClientId = "StripeClientId";
    public const string ThemeColorPrimary = "ThemeColorPrimary";
    public const string ThemeColorPrimaryOrdersApp = "ThemeColorPrimaryOrdersApp";
    public const string WelcomeTextEn = "WelcomeTextEn";
    public const string WelcomeTextHu = "WelcomeTextHu";
    public const string WelcomeTextRo = "WelcomeTextRo";
    public const string OrdersAppLanguage = "OrdersAppLanguage";
    public const string KioskBrowseMode = "KioskBrowseMode";
    public const string KioskInactivityTimeoutKey = "KioskInactivityTimeout";

    // Wolt settings
    public const string WoltOnboardingUrl = "WoltOnboardingUrl";
    public const string WoltRedirectUrl = "WoltRedirectUrl";
    public const string WoltWebhookHmacSecret = "WoltWebhookHmacSecret";
    public const string WoltOAuthClientId = "WoltOAuthClientId";
    public const string WoltOAuthClientSecret = "WoltOAuthClientSecret";
    public const string WoltOAuthTokenUrl = "WoltOAuthTokenUrl";
    /// <summary>
    /// These three names act as bases; per-venue entries are stored under them plus a colon and
    /// venue id via the builders below.
    /// </summary>
    public const string WoltAccessToken = "WoltAccessToken";
    public const string WoltRefreshToken = "WoltRefreshToken";
    public const string WoltReconnectRequired = "WoltReconnectRequired";

    /// <summary>
    /// Composes base name, colon, venue id; for venue "42" the access key is "WoltAccessToken:42"
    /// and the refresh key "WoltRefreshToken:42".
    /// </summary>
    public static string GetWoltAccessTokenKey(string venueId) => $"{WoltAccessToken}:{venueId}";
    public static string GetWoltRefreshTokenKey(string venueId) => $"{WoltRefreshToken}:{venueId}";
    public static string GetWoltReconnectRequiredKey(string venueId) => $"{WoltReconnectRequired}:{venueId}";

    /// <summary>
    /// Picks the refresh or access key for the venue and returns the stored token only when the key
    /// exists and its value has non-whitespace text; a missing key or an empty or whitespace value
    /// yields null, so callers need only a null check. A null settings dictionary throws.
    /// </summary>
    public static string GetWoltToken(Dictionary<string, string> settings, string venueId, bool isRefreshToken) =>
        settings.TryGetValue(isRefreshToken ? GetWoltRefreshTokenKey(venueId) : GetWoltAccessTokenKey(venueId),
            out var token) && !string.IsNullOrWhiteSpace(token) 
                ? token 
                : null;
}
