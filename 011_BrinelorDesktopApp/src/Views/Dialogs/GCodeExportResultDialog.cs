/*
 * Avalonia window that takes a GCodeExportResultDialogViewModel as its DataContext, gives the
 * close button keyboard focus once the window opens, and closes on that button or on Escape.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Dialogs;

public sealed partial class GCodeExportResultDialog : Window
{
    public GCodeExportResultDialog()
    {
        InitializeComponent();
        Opened += OnDialogOpened;
        KeyDown += OnDialogKeyDown;
    }

    /// <summary>
    /// Chaining to the parameterless constructor wires the handlers before DataContext is set, and
    /// a null view model throws.
    /// </summary>
    public GCodeExportResultDialog(GCodeExportResultDialogViewModel viewModel)
        : this()
    {
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        Close();
    }

    private void OnDialogKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != Key.Escape)
        {
            return;
        }

        // Marking Escape handled stops it from bubbling further before the window closes.
        eventArgs.Handled = true;
        Close();
    }

    private void OnDialogOpened(object? sender, EventArgs eventArgs)
    {
        // Runs once the window opens.
        CloseButton.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }
}
