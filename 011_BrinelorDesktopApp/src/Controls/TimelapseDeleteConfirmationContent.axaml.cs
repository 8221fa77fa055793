/*
 * Forwards a confirmation dialog's confirmed and closed events to the delete and cancel timelapse
 * commands of a MainWindowViewModel data context. Either event does nothing when the context is
 * another type or the command refuses.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class TimelapseDeleteConfirmationContent : UserControl
{
    public TimelapseDeleteConfirmationContent()
    {
        InitializeComponent();
    }

    private void Dialog_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        // CanExecute is checked first, so a disabled command never runs from this event.
        if (DataContext is MainWindowViewModel viewModel && viewModel.ConfirmDeleteTimelapseVideoCommand.CanExecute(null))
        {
            viewModel.ConfirmDeleteTimelapseVideoCommand.Execute(null);
        }
    }

    private void Dialog_OnClosed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel && viewModel.CancelDeleteTimelapseVideoCommand.CanExecute(null))
        {
            viewModel.CancelDeleteTimelapseVideoCommand.Execute(null);
        }
    }
}
