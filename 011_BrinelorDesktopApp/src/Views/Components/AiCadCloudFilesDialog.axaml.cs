/*
 * Code-behind that forwards the dialog's confirm and close events to the bound view model's
 * commands, and does nothing when the DataContext is not that view model.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadCloudFilesDialog : UserControl
{
    public AiCadCloudFilesDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read again on each access, so a changed DataContext takes effect; null when unset or of
    /// another type.
    /// </summary>
    private AiCadCloudFilesViewModel? Files => DataContext as AiCadCloudFilesViewModel;

    private async void LoadMore_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Files is not null)
        {
            await Files.LoadMoreCommand.ExecuteAsync(null);
        }
    }

    private async void Delete_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Files is not null)
        {
            await Files.ConfirmDeleteCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Closing the delete prompt runs CancelDeleteCommand through ICommand without awaiting it.
    /// </summary>
    private void Delete_OnClosed(object? sender, RoutedEventArgs e)
    {
        if (Files is null)
        {
            return;
        }

        ((ICommand)Files.CancelDeleteCommand).Execute(null);
    }
}
