/*
 * Handles the design page's template and dialog flows on top of the CAD editor in Workspace.
 * Before unsaved work is dropped, four editor gates run in order, then a modal dialog asks whether
 * to keep editing or discard. Clicking a template card either opens a style picker or starts a CAD
 * design from that template. A loose-hole output dialog is awaited through a TaskCompletionSource
 * kept in _looseHoleChoice, with _looseHoleSelection holding the listed hole ids. Completed
 * online-template outlines are forwarded to the workspace, and any errors are shown in dialogs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Cad;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.Views.Pages;

/// <summary>
/// Forwards template selections from the product shelf to the CAD workspace.
/// </summary>
public sealed partial class DesignPage : ContentPage
{
    /// <summary>
    /// Returns true only when the caller may go on and drop current work. Any gate that returns
    /// false ends the method with false before the dirty checks are reached.
    /// </summary>
    private async Task<bool> ConfirmDiscardUnsavedChangesAsync(MainWindowViewModel viewModel)
    {
        if (!await viewModel.CadEditor.PassNapkinRingBatchGateAsync(CadEditorViewModel.NkrT("Design.NapkinRing.Target.OpenProject"), false))
            return false;
        if (!await viewModel.CadEditor.PassBookmarkBatchGateAsync(CadEditorViewModel.BmkT("Design.Bookmark.Target.OpenProject"), false))
            return false;
        if (!await viewModel.CadEditor.PassNapkinRingReopenGateAsync())
            return false;
        if (!await viewModel.CadEditor.PassBookmarkReopenGateAsync())
            return false;

        // With no dirty document, no scribble draft and no pending template changes, there is
        // nothing to lose, so no dialog is shown.
        if (!viewModel.CadEditor.IsDirty && !viewModel.CadEditor.HasScribbleDraft && !viewModel.CadEditor.HasPendingTemplateChanges)
            return true;

        var continueButton = DesktopPageDialogs.CreateButton(UiText("Design.KeepEditing"), "Pp.Theme.Button.Soft", "CadKeepEditingButton");
        var discardButton = DesktopPageDialogs.CreateButton(UiText("Design.DiscardChanges"), "Pp.Theme.Button.Danger", "CadDiscardChangesButton");
        var confirmationWindow = DesktopPageDialogs.CreateDialogWindow(
            UiText("Design.ConfirmDiscardUnsaved"),
            500,
            240,
            new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 16,
                Children =
                {
                    DesktopPageDialogs.CreateBodyText(UiText("Design.UnsavedDiscardHint")),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { continueButton, discardButton },
                    },
                },
            });
        // The dialog result means "discard": Keep Editing closes with false and Discard closes
        // with true.
        continueButton.Click += (_, _) => confirmationWindow.Close(false);
        discardButton.Click += (_, _) => confirmationWindow.Close(true);
        // Initial focus goes to the non-destructive button.
        confirmationWindow.Opened += (_, _) => continueButton.Focus();
        // A window closed without pressing either button yields default(bool), which is false, so
        // it counts as keep editing.
        var discardUnsaved = await confirmationWindow.ShowDialog<bool>(DesktopPageDialogs.GetOwner(this));
        // The scribble draft is cleared both in the view model and on the canvas, and only when
        // the user chose to discard.
        if (discardUnsaved && viewModel.CadEditor.HasScribbleDraft)
        {
            viewModel.CadEditor.ConfirmDiscardScribbleCommand.Execute(null);
            CadScribbleCanvas.LoadDocument(null);
        }

        return discardUnsaved;
    }

    private async void OnCreate(object? sender, RoutedEventArgs e)
    {
        if (Workspace is null)
            return;

        // A button bound straight to a definition is used as is. A card counts only while
        // IsAvailableForCreation is true; anything else ends the handler.
        DesignTemplateDefinition? template = (sender as PpButton)?.DataContext switch
        {
            DesignTemplateDefinition local => local,
            DesignTemplateCardViewModel card when card.IsAvailableForCreation => card.Template,
            _ => null,
        };
        if (template is null)
            return;

        try
        {
            if (Workspace.CadEditor.IsSimpleEditor)
            {
                // Single throws if there is no ReplaceCurrent option or more than one; the catch
                // below reports that as a preview error.
                Workspace.CadEditor.SelectedTemplateInsertModeOption = Workspace.CadEditor.TemplateInsertModeOptions
                    .Single(x => x.Mode == CadTemplateInsertMode.ReplaceCurrent);
            }

            // When the style picker opens, the handler stops here, so SelectedDesignTemplate is
            // not set and no design is started yet.
            if (Workspace.TryOpenTemplateStylePicker(template))
                return;
            Workspace.SelectedDesignTemplate = template;
            await Workspace.StartTemplateCadDesignAsync(template);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Preview"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async Task<bool> SelectLooseHoleOutputTargetAsync(MainWindowViewModel viewModel, CancellationToken cancellationToken)
    {
        // Only one loose-hole choice can be pending at a time. A second call while one is open
        // returns false at once.
        if (_isShutdown || Workspace is null || _looseHoleChoice is not null)
            return false;

        IReadOnlyList<CadObject> holes = Workspace.CadEditor.LooseOutputHoles;
        _looseHoleSelection = [.. holes.Select(item => item.Id)];
        LooseHoleNames.ItemsSource = holes.Select(item => item.Name).ToArray();

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // whatever call completes the source.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _looseHoleChoice = completion;
        LooseHoleOutputDialog.IsOpen = true;
        // Cancelling makes the await throw instead of returning. The finally block still runs, and
        // disposing the registration detaches the callback.
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        try
        {
            return await completion.Task;
        }
        finally
        {
            // Cleanup happens only if this call's source is still the current one, so it never
            // resets state owned by a newer choice.
            if (ReferenceEquals(_looseHoleChoice, completion))
            {
                _looseHoleChoice = null;
                _looseHoleSelection = [];
                LooseHoleOutputDialog.Close();
            }
        }
    }

    private async void OnOnlineTemplatePathCompleted(object? sender, OnlineTemplatePathCompletedEventArgs eventArgs)
    {
        try
        {
            // With no workspace, nothing happens. An exception from applying the points is
            // reported as an invalid outline.
            Workspace?.SetOnlineTemplateSketchPath(eventArgs.Points);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.InvalidOutline"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }
}
