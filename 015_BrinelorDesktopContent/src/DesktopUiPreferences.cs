/*
 * Holds UI preference enums for rendering mode, startup page, theme and interface scale.
 */
namespace Brinelor.Desktop.Content;

public enum DesktopRenderingModePreference
{
    Automatic,
    SoftwareCompatibility
}

public enum DesktopStartupPage
{
    Home,
    Design,
    Slice,
    Device,
    Queue,
    History,
    Academy,
    Profile,
    Library
}

public enum DesktopThemePreference
{
    Light,
    Dark,
    System
}

/// <summary>
/// Each member's integer value is the scale percentage, so casting Scale150 to int yields 150.
/// </summary>
public enum DesktopUiScalePreference
{
    Scale100 = 100,
    Scale125 = 125,
    Scale150 = 150,
    Scale200 = 200
}
