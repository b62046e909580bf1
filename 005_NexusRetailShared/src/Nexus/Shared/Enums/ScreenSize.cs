namespace Nexus.Shared.Enums;

/// <summary>
/// Display slots an image width is picked for, from the smallest screen up.
/// </summary>
public enum ScreenSize
{
    Mobile,
    Tablet,
    Desktop,
    DesktopMax,
    Print
}
