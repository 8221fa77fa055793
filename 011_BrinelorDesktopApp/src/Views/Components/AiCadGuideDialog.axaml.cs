/*
 * Forwards the guide dialog's closed event to the workspace view model's close-guide command, so
 * closing runs through view-model logic.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadGuideDialog : UserControl
{
    public AiCadGuideDialog()
    {
        InitializeComponent();
    }

    private void Guide_OnClosed(object? sender, RoutedEventArgs e)
    {
        // Ignores the event when no workspace view model is bound yet, such as a null DataContext.
        if (DataContext is not AiCadWorkspaceViewModel viewModel)
        {
            return;
        }

        viewModel.CloseGuideCommand.Execute(null);
    }
}
