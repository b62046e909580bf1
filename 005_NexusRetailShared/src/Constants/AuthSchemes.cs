/*
 * Holds the name string of the custom cookie authentication scheme.
 */
namespace Nexus.Retail.Shared.Constants;

public static class AuthSchemes
{
    public const string CustomCookieScheme = "CustomCookieScheme";
}
