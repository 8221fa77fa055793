/*
 * Forwards the confirm events raised by this dialog's controls to commands on the library view
 * model held in its DataContext. Each handler reads the view model once, does nothing when it is
 * missing, and otherwise runs one command, awaiting the asynchronous ones.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadLibraryDialog : UserControl
{
    public AiCadLibraryDialog() =>
        InitializeComponent();

    /// <summary>
    /// Yields null when DataContext is unset or holds another type, which turns every handler into
    /// a no-op.
    /// </summary>
    private AiCadLibraryViewModel? Library => DataContext as AiCadLibraryViewModel;

    private async void Manage_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        // Reading into a local means the null check and the command use the same object.
        var library = Library;
        if (library is not null) await library.OpenStorageCommand.ExecuteAsync(null);
    }

    private void CloseSheets_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        var library = Library;
        if (library is null) return;
        // The only command here run synchronously, with no await.
        library.CloseSheetsCommand.Execute(null);
    }

    private async void Rename_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        var library = Library;
        if (library is not null) await library.ConfirmRenameCommand.ExecuteAsync(null);
    }

    private async void Remove_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        var library = Library;
        if (library is not null) await library.ConfirmRemoveCommand.ExecuteAsync(null);
    }

    private async void DeleteCloud_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        var library = Library;
        if (library is not null) await library.ConfirmDeleteCloudCommand.ExecuteAsync(null);
    }

    private async void Hidden_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        var library = Library;
        if (library is not null) await library.ToggleHiddenCommand.ExecuteAsync(null);
    }

}
