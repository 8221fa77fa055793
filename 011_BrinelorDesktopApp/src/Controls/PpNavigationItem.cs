namespace Brinelor.Desktop.App.Controls;

/// <summary>
/// One entry of a PpSideNavigation: Key names the page (raised back in ItemInvoked), IconKey is the
/// icon source drawn by SvgIcon (path data or SVG markup). IsSelected marks the entry selected
/// while the navigation has no SelectedKey.
/// </summary>
public sealed record PpNavigationItem(
    string Key,
    string Label,
    string IconKey,
    string? AutomationId = null,
    bool IsSelected = false,
    bool IsEnabled = true);
