using Avalonia.Interactivity;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    /// <summary>
    /// The template gallery's Back button returns to the parameters of the selected template; without a
    /// selected template there are none to show.
    /// </summary>
    private void OnOpenParametersClicked(object? sender, RoutedEventArgs e)
    {
        if (Workspace is { SelectedDesignTemplate: not null } viewModel)
        {
            viewModel.IsDesignTemplateParametersVisible = true;
        }
    }
}
