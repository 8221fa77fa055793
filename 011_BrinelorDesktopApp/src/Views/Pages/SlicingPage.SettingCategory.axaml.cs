using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using System.Linq;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// Shared handler for the category buttons in the page markup; each button's Tag carries the
    /// category name passed to SelectCategoryCommand.
    /// </summary>
    private void SettingCategory_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ported onto the built page's model: the workspace's setting category of that name is selected
        // (SelectSettingCategory); the markup's buttons are plain Buttons, PpButton derives from Button.
        if (sender is Button { Tag: string category }
            && Workspace?.SettingCategories.FirstOrDefault(option => option.Name == category) is { } selected)
            Workspace.SelectSettingCategory(selected);

        // Marked handled even when the Tag is not a string, so the click never bubbles to
        // ancestors.
        e.Handled = true;
    }
}
