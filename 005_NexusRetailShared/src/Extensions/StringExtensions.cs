/*
 * Maps a provider name to AuthProvider after lowercasing it, so GOOGLE matches Google; null or
 * unknown names give Unknown.
 */
using Nexus.Retail.Shared.Enums;

namespace Nexus.Retail.Shared.Extensions
{
    public static class StringExtensions
    {
        public static AuthProvider ToAuthProvider(this string provider) => provider?.ToLower() switch
        {
            "google" => AuthProvider.Google,
            "facebook" => AuthProvider.Facebook,
            "apple" => AuthProvider.Apple,
            _ => AuthProvider.Unknown
        };
    }
}
