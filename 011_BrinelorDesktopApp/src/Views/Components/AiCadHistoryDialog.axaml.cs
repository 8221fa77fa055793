/*
 * Runs the history view model's load-more command when the dialog raises its confirmed event,
 * awaiting completion inside the handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadHistoryDialog : UserControl
{
    public AiCadHistoryDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// This uses async void because routed event handlers must return void, so nothing awaits this
    /// handler.
    /// </summary>
    private async void LoadMore_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        // With any other DataContext, confirmation does nothing.
        if (DataContext is AiCadHistoryViewModel viewModel)
        {
            await viewModel.LoadMoreCommand.ExecuteAsync(null);
        }
    }
}
