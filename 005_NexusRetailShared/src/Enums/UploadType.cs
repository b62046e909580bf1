/*
 * Upload targets numbered 0 to 6 in order; SplashScreenKioskTablet is zero.
 */
namespace Nexus.Retail.Shared.Enums;

public enum UploadType
{
    SplashScreenKioskTablet,
    SplashScreenKiosk,
    HeaderImageKiosk,
    ApplicationLogo,
    Favicon,
    ShortcutIcon,
    OrdersAppHeroImage
}
