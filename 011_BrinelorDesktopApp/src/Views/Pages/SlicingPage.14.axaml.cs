using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    /// <summary>
    /// Shared handler for the category buttons in the page markup; each button's Tag carries the
    /// category name passed to SelectCategoryCommand.
    /// </summary>
    private void SettingCategory_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is PpButton { Tag: string category })
            ViewModel.SelectCategoryCommand.Execute(category);

        // Marked handled even when the Tag is not a string, so the click never bubbles to
        // ancestors.
        e.Handled = true;
    }
}
