/*
 * Hosts a G-code editor view model in a window and wires the view model's close, selection and
 * caret events to the code editor control, disposing the view model once the window has closed. On
 * opening, the window shrinks to fit the screen's working area and then loads the content. A user
 * close is cancelled and routed through the view model's cancel command. Only a close that the
 * view model itself requests gets through. Button handlers commit pending numeric input before
 * navigating.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Dialogs;

/// <summary>Edits the G-code file currently loaded for preview.</summary>
[SuppressMessage(
    "Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "The dialog is the multiplatform viewport/review/UI composition point for the editor.")]
public sealed partial class GCodeEditorDialog : Window
{
    /// <summary>
    /// Set only by the view model's CloseRequested handler, so that OnClosing lets that one close
    /// proceed instead of cancelling it again.
    /// </summary>
    private bool _allowClose;

    private GCodeEditorViewModel? ViewModel => DataContext as GCodeEditorViewModel;

    /// <summary>Initializes an unbound editor for XAML hosts.</summary>
    public GCodeEditorDialog() => InitializeComponent();

    private void GoToLine_OnClick(object? sender, RoutedEventArgs e)
    {
        // The command runs only when TryCommit for this window returns true.
        if (NumericEditorScope.TryCommit(this)) ViewModel?.GoToLineCommand.Execute(null);
    }

    private void GoToLayer_OnClick(object? sender, RoutedEventArgs e)
    {
        if (!NumericEditorScope.TryCommit(this)) return;
        // The target layer comes from the clicked button's CommandParameter, so a click from any
        // other sender does nothing.
        if (sender is PpButton button) ViewModel?.GoToLayerCommand.Execute(button.CommandParameter);
    }

    /// <summary>Initializes the dialog with its workspace-scoped view model.</summary>
    ///
    /// <param name="workspace">The main window view model.</param>
    public GCodeEditorDialog(MainWindowViewModel workspace)
        : this()
    {
        var viewModel = new GCodeEditorViewModel(workspace);
        DataContext = viewModel;
        viewModel.CloseRequested += () =>
        {
            _allowClose = true;
            Close();
        };
        viewModel.SelectionRequested += CodeEditor.SelectRange;
        // Forwards the caret offset on every position change.
        CodeEditor.PositionChanged += (_, _) => viewModel.UpdatePosition(CodeEditor.CaretOffset);
        Closed += (_, _) => viewModel.Dispose();
    }

    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is not null)
        {
            var margin = (double)this.FindResource("Pp.Dialog.WorkAreaMargin")!;
            // WorkingArea is in physical pixels, so dividing by Scaling gives window units. For
            // example, 2560 at scaling 2 with a margin of 40 caps the width at 1240.
            Width = Math.Min(Width, screen.WorkingArea.Width / screen.Scaling - margin);
            Height = Math.Min(Height, screen.WorkingArea.Height / screen.Scaling - margin);
        }

        // Loading starts after sizing, and only when a view model is bound.
        if (ViewModel is not null) await ViewModel.LoadAsync();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_allowClose && ViewModel is { } viewModel)
        {
            // Cancelling here leaves the decision to CancelCommand, which can close the window
            // later through CloseRequested.
            e.Cancel = true;
            viewModel.CancelCommand.Execute(null);
        }

        base.OnClosing(e);
    }

    private async void ReplaceNext_OnClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
            await viewModel.ReplaceSelectionAsync(CodeEditor.SelectionStart, CodeEditor.SelectionLength);
    }

    private async void SaveAs_OnClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { CanEdit: true } viewModel)
        {
            return;
        }

        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = viewModel.Title,
                SuggestedFileName = Path.GetFileNameWithoutExtension(viewModel.FileName) + "-edited.gcode",
                DefaultExtension = "gcode",
                FileTypeChoices = [new FilePickerFileType("G-code") { Patterns = ["*.gcode", "*.gco"] }]
            });
            // A dismissed picker or a file without a local path leaves the file unsaved.
            if (file?.TryGetLocalPath() is { } path) await viewModel.SaveAsAsync(path);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only I/O, invalid-operation and access errors are shown as the notice. Any other
            // exception propagates.
            viewModel.Notice = exception.Message;
        }
    }
}
