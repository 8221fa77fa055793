/*
 * Code-behind that passes each confirmation event from the control to a matching command on the
 * design view model in its DataContext, doing nothing when no such view model is bound.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public partial class AiCadDesignSheets : UserControl
{
    public AiCadDesignSheets()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read fresh on each call, so it follows DataContext changes; it is null when DataContext is
    /// missing or another type.
    /// </summary>
    private AiCadDesignViewModel? Design => DataContext as AiCadDesignViewModel;

    /// <summary>
    /// Event handlers return void, so the command is awaited inside an async void method, with no
    /// parameter.
    /// </summary>
    private async void Revise_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Design is { } design)
        {
            await design.SubmitReviseCommand.ExecuteAsync(null);
        }
    }

    private async void Edit_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Design is { } design)
        {
            await design.SubmitEditCommand.ExecuteAsync(null);
        }
    }

    private async void Reject_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Design is { } design)
        {
            await design.ConfirmRejectCommand.ExecuteAsync(null);
        }
    }

    private async void End_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Design is { } design)
        {
            await design.ConfirmEndCommand.ExecuteAsync(null);
        }
    }

    private async void Rerun_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Design is { } design)
        {
            await design.ConfirmRerunCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// This handler runs its command through synchronous Execute rather than awaiting it.
    /// </summary>
    private void Close_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Design is { } design)
        {
            design.CloseSheetsCommand.Execute(null);
        }
    }
}
