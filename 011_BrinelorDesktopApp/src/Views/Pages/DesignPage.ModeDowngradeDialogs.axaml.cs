/*
 * Runs the design page's modal choices: editor-mode switching, the mode-downgrade prompt, a check
 * before output when the selection holds loose output holes, and a confirmation before replacing
 * unsaved work. The loose-hole check uses an inline dialog tied to a TaskCompletionSource kept in
 * a field. The awaiting method, the button and close handlers, and cancellation all try to
 * complete it, and only the first completion counts. The unsaved-model check instead builds its
 * own modal window and awaits its result. The mode-downgrade handlers only forward to editor
 * commands.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Cad;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using System.Collections.Concurrent;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage : ContentPage
{
    private static readonly float[] AiCadViewHeadings = [30f, 120f, 210f, 300f];
    private static readonly string[] s_selectionToolPrefixes =
    [
        "Design.Simple.Tools.",
        "Design.Native.Tools.",
        "CadTool",
        "CadDuplicateObject",
        "CadDeleteObject",
        "CadGroupSelection",
        "CadUngroupSelection"
    ];

    /// <summary>
    /// Reports a decline to whoever awaits the large-project choice, then closes the dialog. If no
    /// choice is pending, only the close happens.
    /// </summary>
    private void CancelLargeProjectChoice()
    {
        _largeProjectChoice?.TrySetResult(false);
        LargeProjectDialog.Close();
    }

    private void EditorMode_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not PpSegmentedControl control ||
            Workspace?.CadEditor is not { } editor ||
            control.SelectedItem is not PpTabItem item)
        {
            return;
        }

        // The editor may keep a different mode than the one clicked. If so, the control is set
        // back to the editor's value. The reset is posted so it runs after this selection-change
        // handler finishes. SetCurrentValue leaves any binding on the property in place.
        editor.SelectedEditorMode = item;
        if (!ReferenceEquals(control.SelectedItem, editor.SelectedEditorMode))
        {
            Dispatcher.UIThread.Post(
                () => control.SetCurrentValue(
                    SelectingItemsControl.SelectedItemProperty,
                    editor.SelectedEditorMode));
        }
    }

    private void ModeDowngrade_OnReadOnly(object? sender, RoutedEventArgs e)
    {
        Workspace?.CadEditor.ContinueSimpleReadOnlyCommand.Execute(null);
    }

    private async void ModeDowngrade_OnConfirmed(object? sender, RoutedEventArgs e)
    {
        if (Workspace?.CadEditor is { } editor)
            await editor.ConvertToSimpleMeshesCommand.ExecuteAsync(null);
    }

    private void ModeDowngrade_OnClosed(object? sender, RoutedEventArgs e)
    {
        Workspace?.CadEditor.CancelModeDowngradeCommand.Execute(null);
    }

    /// <summary>
    /// Returns true at once when nothing needs asking. It returns false when the page is shut down
    /// or another prompt is pending. Otherwise it shows the dialog and returns the user's choice.
    /// </summary>
    private async Task<bool> ConfirmLooseHoleOutputAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only one prompt may be open at a time, so a second request is refused instead of
        // stacked.
        if (_isShutdown || _largeProjectChoice is not null || _looseHoleChoice is not null)
            return false;

        var editor = Workspace?.CadEditor;
        var selectedIds = editor?.SelectedObjectIds.ToArray() ?? [];
        var looseHoleNames = editor?.LooseOutputHoles
            .Where(hole => selectedIds.Contains(hole.Id))
            .Select(hole => hole.Name)
            .ToArray() ?? [];
        // Example: if the selection is {A, B} and the loose holes are A (named H1) and C, the list
        // is [H1] and the dialog opens. If no selected object is a loose hole, the check passes.
        if (looseHoleNames.Length == 0)
            return true;

        // Kept so the Return handler can restore this selection after the user has changed it.
        _looseHoleSelection = selectedIds;
        // Continuations run asynchronously, so a click handler that sets the result does not run
        // the caller's remaining work inline.
        var completion = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _looseHoleChoice = completion;
        LooseHoleNames.ItemsSource = looseHoleNames;
        LooseHoleOutputDialog.IsOpen = true;

        // The token callback may fire off the UI thread, so the work is posted. The identity check
        // drops a late cancellation once this prompt has ended or been replaced.
        await using var cancellationRegistration = cancellationToken.Register(() =>
            Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(_looseHoleChoice, completion))
                    return;

                completion.TrySetCanceled(cancellationToken);
                LooseHoleOutputDialog.Close();
            }));

        try { return await completion.Task; }
        finally
        {
            // Whatever the outcome, the slot is cleared only if it still holds this prompt. That
            // frees the next call without wiping a newer prompt.
            if (ReferenceEquals(_looseHoleChoice, completion))
            {
                _looseHoleChoice = null;
                LooseHoleOutputDialog.Close();
            }
        }
    }

    /// <summary>
    /// Reselects the objects that triggered the prompt and reports a decline.
    /// </summary>
    private void LooseHoleOutput_OnReturn(object? sender, RoutedEventArgs e)
    {
        Workspace?.CadEditor.SelectObjects(_looseHoleSelection);
        _looseHoleChoice?.TrySetResult(false);
        LooseHoleOutputDialog.Close();
    }

    private void LooseHoleOutput_OnIgnore(object? sender, RoutedEventArgs e)
    {
        _looseHoleChoice?.TrySetResult(true);
        LooseHoleOutputDialog.Close();
    }

    /// <summary>
    /// A close by any other means counts as a decline. If a button already set the result, this
    /// call has no effect.
    /// </summary>
    private void LooseHoleOutput_OnClosed(object? sender, RoutedEventArgs e) =>
        _looseHoleChoice?.TrySetResult(false);

    private void CancelLooseHoleOutputChoice()
    {
        _looseHoleChoice?.TrySetResult(false);
        LooseHoleOutputDialog.Close();
    }

    private void InitializeVisualProbe()
    {
    }

    private void StopVisualProbe()
    {
    }

    /// <summary>
    /// Skips the question when there are no unsaved changes. Otherwise the window's buttons close
    /// it with false to keep editing or true to replace.
    /// </summary>
    private async Task<bool> ConfirmReplaceUnsavedModelAsync(
        MainWindowViewModel viewModel,
        CancellationToken cancellationToken)
    {
        if (!viewModel.CadEditor.IsDirty)
            return true;

        var continueButton = DesktopPageDialogs.CreateButton(
            UiText("Design.KeepEditing"),
            "Pp.Theme.Button.Soft",
            "CadKeepEditingBeforeTemplateButton");
        var replaceButton = DesktopPageDialogs.CreateButton(
            UiText("Design.ApplyReplace"),
            "Pp.Theme.Button.Danger",
            "CadApplyTemplateOverChangesButton");
        var title = UiText("Design.ConfirmReplaceUnsaved");
        const double width = 500;
        const double height = 240;
        var panel = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 16,
            Children =
            {
                DesktopPageDialogs.CreateBodyText(UiText("Design.UnsavedReplaceHint")),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { continueButton, replaceButton }
                }
            }
        };
        var confirmationWindow = DesktopPageDialogs.CreateDialogWindow(title, width, height, panel);
        continueButton.Click += (_, _) => confirmationWindow.Close(false);
        replaceButton.Click += (_, _) => confirmationWindow.Close(true);
        // Focus starts on the non-destructive button.
        confirmationWindow.Opened += (_, _) => continueButton.Focus();
        return await confirmationWindow.ShowDialog<bool>(DesktopPageDialogs.GetOwner(this));
    }
}
