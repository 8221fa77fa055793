/*
 * Sidebar control that turns a click on the current-device card into the main window view model's
 * return-to-current-device command.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class DeviceConnectionSidebar : UserControl
{
    public DeviceConnectionSidebar()
    {
        InitializeComponent();
    }

    private void CurrentDeviceCard_Click(
        object? sender,
        RoutedEventArgs e)
    {
        // Clicks are ignored when the data context is another type or the command cannot run.
        if (DataContext is not ViewModels.MainWindowViewModel model ||
            !model.ReturnToCurrentDeviceCommand.CanExecute(null))
        {
            return;
        }

        model.ReturnToCurrentDeviceCommand.Execute(null);
    }
}
