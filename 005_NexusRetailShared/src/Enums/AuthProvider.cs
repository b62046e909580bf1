/*
 * Sign-in providers; Unknown comes last, so the default value zero is Google.
 */
namespace Nexus.Retail.Shared.Enums;

public enum AuthProvider
{
    Google,
    Facebook,
    Apple,
    Unknown
}
