/*
 * Relays the confirmation dialog's confirmed and closed events to the main window view model's
 * delete-confirm and close commands, acting only when the DataContext is that view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class DeviceFileDeleteConfirmationContent : UserControl
{
    public DeviceFileDeleteConfirmationContent()
    {
        InitializeComponent();
    }

    private void Dialog_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        // CanExecute is checked first, so a disabled command is skipped silently; any other or
        // missing DataContext does nothing.
        if (DataContext is MainWindowViewModel viewModel && viewModel.ConfirmDeleteSelectedDeviceFilesCommand.CanExecute(null))
        {
            viewModel.ConfirmDeleteSelectedDeviceFilesCommand.Execute(null);
        }
    }

    private void Dialog_OnClosed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel && viewModel.CloseDeviceFileDeleteConfirmationCommand.CanExecute(null))
        {
            viewModel.CloseDeviceFileDeleteConfirmationCommand.Execute(null);
        }
    }
}
