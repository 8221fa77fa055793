namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The model list shown on the profile page.</summary>
public enum DesktopProfileModelTab
{
    Personal,
    Shared,
    Collection
}
