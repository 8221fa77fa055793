using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

/// <summary>
/// Confirmation dialogs for unlocking a split-collar lock: a block dialog
/// and an unlock dialog, each hosted in its own <c>PpDialogHost</c>.
/// </summary>
public partial class SplitCollarLockDialogView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the AXAML, which builds both dialog hosts and attaches
    /// BlockDialog_OnConfirmed to the Confirmed event; without it the view stays empty and
    /// confirming never reaches RequestUnlock.
    /// </summary>
    public SplitCollarLockDialogView() => InitializeComponent();

    /// <summary>
    /// Block dialog's Confirm button — delegates to the ViewModel's
    /// <see cref="BearingHousingLockDialogViewModel.RequestUnlock"/>.
    /// </summary>
    private void BlockDialog_OnConfirmed(object sender, RoutedEventArgs args)
        => (DataContext as BearingHousingLockDialogViewModel)?.RequestUnlock();
}
