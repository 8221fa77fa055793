/*
 * Dialog control code-behind that turns a confirm event into an unlock request on its bound view
 * model.
 */
using Avalonia.Interactivity;
using Avalonia.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class BearingHousingLockDialogView : UserControl
{
    public BearingHousingLockDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing when DataContext is null or another type, since the cast then yields null.
    /// </summary>
    private void BlockDialog_OnConfirmed(object? sender, RoutedEventArgs args)
    {
        (DataContext as BearingHousingLockDialogViewModel)?.RequestUnlock();
    }
}
