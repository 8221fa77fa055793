/*
 * Sends the Apply and Closed events of the dialogs in this control to a CadEditorViewModel taken
 * from DataContext. Every handler first checks that DataContext is that view model and does
 * nothing otherwise, so the dialogs are inert until such a view model is attached. The apply
 * handlers for the assembly shape notice, record editing and parameter operation await
 * asynchronous commands. The other handlers run synchronous commands, and the coordinate migration
 * dialog calls view model methods directly instead of commands.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Components;

public sealed partial class DesignSourceDialogs : UserControl
{
    public DesignSourceDialogs()
    {
        // Loads the paired XAML, which creates the dialog elements whose Apply and Closed events
        // are wired to the handlers below.
        this.InitializeComponent();
    }

    private void AssemblyRemoval_OnApply(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel viewModel)
        {
            return;
        }

        viewModel.ConfirmAssemblyRemovalCommand.Execute(null);
    }

    private void AssemblyRemoval_OnClosed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel viewModel)
        {
            return;
        }

        viewModel.CloseAssemblyRemovalCommand.Execute(null);
    }

    /// <summary>
    /// Must be async void to match the event handler signature. Awaiting keeps the continuation on
    /// the UI context until the command finishes.
    /// </summary>
    private async void AssemblyShape_OnApply(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CadEditorViewModel viewModel)
        {
            await viewModel.ConfirmAssemblyShapeNoticeCommand.ExecuteAsync(null);
        }
    }

    private void AssemblyShape_OnClosed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel viewModel)
        {
            return;
        }

        viewModel.CloseAssemblyShapeNoticeCommand.Execute(null);
    }

    /// <summary>
    /// Same async pattern as the shape notice: nothing runs when DataContext is not the editor view
    /// model.
    /// </summary>
    private async void Record_OnApply(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CadEditorViewModel viewModel)
        {
            await viewModel.ApplyRecordEditCommand.ExecuteAsync(null);
        }
    }

    private void Record_OnClosed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel viewModel)
        {
            return;
        }

        viewModel.CloseRecordEditorCommand.Execute(null);
    }

    private void Dsl_OnApply(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel viewModel)
        {
            return;
        }

        viewModel.ApplyDesignDslCommand.Execute(null);
    }

    private void Dsl_OnClosed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel viewModel)
        {
            return;
        }

        viewModel.CloseDesignDslCommand.Execute(null);
    }

    private async void Parameter_OnApply(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CadEditorViewModel viewModel)
        {
            await viewModel.ApplyParameterOperationCommand.ExecuteAsync(null);
        }
    }

    private void Parameter_OnClosed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CadEditorViewModel viewModel)
        {
            return;
        }

        viewModel.CloseParameterOperationCommand.Execute(null);
    }

    /// <summary>
    /// The null-conditional call gives the same guard as the pattern checks above: a missing or
    /// different DataContext is silently ignored.
    /// </summary>
    private void CoordinateMigration_OnApply(object? sender, RoutedEventArgs e)
    {
        (DataContext as CadEditorViewModel)?.ConfirmCoordinateMigration();
    }

    private void CoordinateMigration_OnClosed(object? sender, RoutedEventArgs e)
    {
        (DataContext as CadEditorViewModel)?.CloseCoordinateMigrationDialog();
    }
}
