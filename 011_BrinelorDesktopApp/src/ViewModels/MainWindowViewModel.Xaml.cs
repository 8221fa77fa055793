using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Opens the USB stop confirmation of UsbPrintJobCard; ConfirmUsbStop then sends the stop.
    /// </summary>
    [RelayCommand]
    private void RequestUsbStop()
    {
        if (!CanRequestUsbStop) return;
        IsUsbStopConfirmationOpen = true;
    }

    [RelayCommand]
    private void CancelUsbStop()
    {
        IsUsbStopConfirmationOpen = false;
    }
}
