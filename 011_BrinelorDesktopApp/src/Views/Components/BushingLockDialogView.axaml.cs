/*
 * Avalonia code-behind that loads its markup and passes the dialog's confirmed event to the bound
 * view model as an unlock request.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class BushingLockDialogView : UserControl
{
    public BushingLockDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing if DataContext is null or of another type, because the as-cast then yields
    /// null.
    /// </summary>
    private void BlockDialog_OnConfirmed(object? sender, RoutedEventArgs args)
    {
        (DataContext as BearingHousingLockDialogViewModel)?.RequestUnlock();
    }
}
