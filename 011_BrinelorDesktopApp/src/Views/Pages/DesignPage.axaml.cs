/*
 * Code-behind handlers for the design page connect its controls to the workspace view model and
 * its CAD editor. Before a preview, apply, rebuild or array command runs, the numeric editors in
 * the relevant panel are committed, and the command is skipped if that commit fails. Property
 * changes from the subscribed CAD editor hide the feedback message when the editing context
 * changes, and feature input drafts are re-evaluated only after a 300 ms pause. The GPU and
 * software previews share a camera orientation that also drives the view cube and projection
 * layer, and a requested camera fit stays pending until a preview is large enough and has a
 * snapshot. Template, style picker and online template wizard actions report failures through
 * localized error dialogs, and cancellation is ignored.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Content;
using TorviNia.Core.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DesignPage
{
    /// <summary>
    /// Builds a signature from the page width, the command tab strip width and the selected tab
    /// label. When the signature is new or has changed, the compact flag is reset to compactWindow.
    /// When the layout is unchanged, the only possible change is a switch to compact on overflow.
    /// Nothing here switches back from compact until the signature changes again.
    /// </summary>
    private void SynchronizeProfessionalToolbar(bool compactWindow)
    {
        var editor = Workspace?.CadEditor;
        // With no workspace or a non-professional editor, the stored signature is left untouched,
        // so the next professional call still counts as a layout change.
        if (editor is not { IsProfessionalEditor: true })
        {
            return;
        }

        // Tuple equality compares all three items by value, and a null label is a valid item, so
        // switching tabs also resets the layout.
        var layoutSignature = (Bounds.Width, NativeCommandTabs.Bounds.Width, editor.SelectedCommandTab?.Label);
        if (_professionalToolbarLayout is null || _professionalToolbarLayout.Value != layoutSignature)
        {
            _professionalToolbarLayout = layoutSignature;
            // Reset compact controls only when resize or page switching invalidates the
            // previous layout. The ScrollViewer overflow check below remains the fallback.
            editor.IsNativeCommandsCompact = compactWindow;
            return;
        }

        // The 1.0 tolerance ignores sub-pixel rounding: with a viewport of 800, an extent of 800.9
        // stays expanded and 801.5 goes compact. A zero viewport means the scroller has not been
        // measured yet, so it is skipped.
        if (!editor.IsNativeCommandsCompact &&
            NativeToolbarScroller.Viewport.Width > 0 &&
            NativeToolbarScroller.Extent.Width > NativeToolbarScroller.Viewport.Width + 1.0)
        {
            editor.IsNativeCommandsCompact = true;
        }
    }

    /// <summary>
    /// The handler posts itself to the UI thread when raised elsewhere. It then ignores senders
    /// other than the currently subscribed editor, so notifications from a previously subscribed
    /// editor cannot change this page.
    /// </summary>
    private void CadEditor_OnPresentationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => CadEditor_OnPresentationChanged(sender, eventArgs));
            return;
        }
        if (_subscribedCadEditor is null || !ReferenceEquals(sender, _subscribedCadEditor))
        {
            return;
        }

        // Status text becomes page feedback except while a template preview is active.
        if (eventArgs.PropertyName == nameof(CadEditorViewModel.StatusText))
        {
            if (!_subscribedCadEditor.IsTemplatePreviewActive)
            {
                ShowDesignFeedback(_subscribedCadEditor.StatusText);
            }
            return;
        }

        if (eventArgs.PropertyName == nameof(CadEditorViewModel.IsNativeCommandCardOpen))
        {
            var isOpen = _subscribedCadEditor.IsNativeCommandCardOpen;
            // Only real open/closed transitions count. Opening the command card hides the feedback
            // and stops its timer, and closing it does nothing.
            if (isOpen == _lastNativeCommandCardOpen)
            {
                return;
            }

            _lastNativeCommandCardOpen = isOpen;
            if (isOpen)
            {
                DesignStatusMessage.IsVisible = false;
                _designFeedbackTimer.Stop();
            }
            return;
        }

        if (eventArgs.PropertyName is
            nameof(CadEditorViewModel.IsTemplateSettingsOpen) or
            nameof(CadEditorViewModel.IsTemplatePreviewActive) or
            nameof(CadEditorViewModel.IsEditingAssemblySource) or
            nameof(CadEditorViewModel.SelectedEditorMode))
        {
            // The cast to object? gives the switch arms a common type, so the boolean flags and
            // the editor mode are boxed and compared alike.
            var currentContext = eventArgs.PropertyName switch
            {
                nameof(CadEditorViewModel.IsTemplateSettingsOpen) => (object?)_subscribedCadEditor.IsTemplateSettingsOpen,
                nameof(CadEditorViewModel.IsTemplatePreviewActive) => _subscribedCadEditor.IsTemplatePreviewActive,
                nameof(CadEditorViewModel.IsEditingAssemblySource) => _subscribedCadEditor.IsEditingAssemblySource,
                _ => _subscribedCadEditor.SelectedEditorMode
            };
            // The last value seen for each property name is kept, so a repeated notification with
            // an unchanged value keeps the feedback visible. A first notification or a changed
            // value hides it.
            if (_feedbackContext.TryGetValue(eventArgs.PropertyName!, out var previousContext) &&
                Equals(previousContext, currentContext))
            {
                return;
            }

            _feedbackContext[eventArgs.PropertyName!] = currentContext;
            DesignStatusMessage.IsVisible = false;
            _designFeedbackTimer.Stop();
        }
    }

    /// <summary>
    /// Closing the array panel ends the viewport interaction rather than invoking a panel-specific
    /// close command.
    /// </summary>
    private void CadArrayPanel_OnCloseRequested(object? sender, EventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null)
        {
            viewModel.CadEditor.CloseViewportInteractionCommand.Execute(null);
        }
    }

    private void CadBooleanPanel_OnCloseRequested(object? sender, EventArgs eventArgs)
    {
        Workspace?.CadEditor.CloseBooleanPanelCommand.Execute(null);
    }

    /// <summary>
    /// async void is used because this is an event handler, and it awaits the discard so the
    /// command completes before the handler returns.
    /// </summary>
    private async void CadFeaturePanel_OnCloseRequested(object? sender, EventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null)
        {
            await viewModel.CadEditor.DiscardManualCommandCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Each preview handler first commits the feature panel's numeric editors. An invalid entry or
    /// a missing panel content stops the command from running.
    /// </summary>
    private async void PreviewFeatures_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null && TryCommitFeatureInputs())
        {
            await viewModel.CadEditor.PreviewFeaturesCommand.ExecuteAsync(null);
        }
    }

    private async void PreviewFeatureDeletion_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null && TryCommitFeatureInputs())
        {
            await viewModel.CadEditor.PreviewFeatureDeletionCommand.ExecuteAsync(null);
        }
    }

    private async void PreviewFeatureBake_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null && TryCommitFeatureInputs())
        {
            await viewModel.CadEditor.PreviewFeatureBakeCommand.ExecuteAsync(null);
        }
    }

    private async void PreviewProgramBake_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null && TryCommitFeatureInputs())
        {
            await viewModel.CadEditor.PreviewProgramBakeCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Returns false when the feature panel has no control content, which also blocks every preview
    /// command that depends on it.
    /// </summary>
    private bool TryCommitFeatureInputs()
    {
        if (CadFeaturePanel.PanelContent is not Control content)
        {
            return false;
        }
        return NumericEditorScope.TryCommit(content);
    }

    /// <summary>
    /// While the feature editor is open, drafts go to the debounced feature path. Otherwise the
    /// manual command input is invalidated only when the sending editor actually holds uncommitted
    /// text.
    /// </summary>
    private void AdvancedNumeric_OnDraftChanged(object? sender, EventArgs e)
    {
        var viewModel = Workspace;
        if (viewModel is null) return;
        if (viewModel.CadEditor.IsFeatureEditorOpen)
        {
            FeatureNumericInput_OnUncommittedTextChanged(sender, e);
            return;
        }
        if (sender is PpNumericEditor { HasUncommittedText: true })
        {
            viewModel.CadEditor.InvalidateManualCommandInput();
        }
    }

    /// <summary>
    /// Debounces re-evaluation of feature text. Each change invalidates the draft at once and
    /// cancels the previous wait. For example, changes at 0, 100 and 250 ms leave only the last
    /// wait alive, which commits at about 550 ms.
    /// </summary>
    private async void FeatureNumericInput_OnUncommittedTextChanged(object? sender, EventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null)
        {
            return;
        }

        // The readable draft is available immediately for dependent commands and UI state.
        viewModel.CadEditor.InvalidateFeatureInputText();
        // Cancelling comes before the adjusting check, so starting a drag also drops any pending
        // commit from earlier typing.
        _featureTextCancellation?.Cancel();
        // Mid-drag updates already refresh the draft; only committed text is re-evaluated.
        if (sender is PpNumericEditor { Session.IsAdjusting: true })
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        _featureTextCancellation = cancellation;
        try
        {
            // After the delay, the page must not be shut down, the feature editor must still be
            // open and the numeric commit must succeed before the text is committed to the editor.
            await Task.Delay(300, cancellation.Token);

            if (!_isShutdown && viewModel.CadEditor.IsFeatureEditorOpen && TryCommitFeatureInputs())
            {
                viewModel.CadEditor.CommitFeatureInputText();
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // The field is cleared only if it still holds this source, so a newer change's source
            // survives when an older wait finishes.
            if (ReferenceEquals(_featureTextCancellation, cancellation))
            {
                _featureTextCancellation = null;
            }
        }
    }

    /// <summary>
    /// The whole inspector panel is the commit scope, so one invalid field blocks the apply.
    /// </summary>
    private bool TryCommitInspectorInputs()
    {
        return NumericEditorScope.TryCommit(CadObjectInspectorPanel);
    }

    /// <summary>
    /// The synthesized arguments carry no RoutedEvent, so the submit handler's numeric-editor
    /// filter does not discard them. They must still pass its text field or select box check.
    /// </summary>
    private void InspectorNumeric_OnCommitted(object? sender, EventArgs e)
    {
        Workspace?.CadEditor.RestoreNumericTransformPreview();
        ProfessionalInspector_OnSubmitted(sender, new RoutedEventArgs { Source = sender });
    }

    private void InspectorNumeric_OnCanceled(object? sender, EventArgs e) => Workspace?.CadEditor.RestoreNumericTransformPreview();

    /// <summary>
    /// Any draft without uncommitted text or a readable value restores the transform preview. A tag
    /// must split on ':' into exactly two parts whose second part names a TransformAxis. Any other
    /// tag leaves the current preview as it is.
    /// </summary>
    private void InspectorNumeric_OnDraftChanged(object? sender, EventArgs e)
    {
        var editor = Workspace?.CadEditor;
        if (editor is null || sender is not PpNumericEditor numeric)
        {
            return;
        }
        if (!numeric.HasUncommittedText || !numeric.Session.TryRead(out var snapshot) || snapshot.Value is null)
        {
            editor.RestoreNumericTransformPreview();
            return;
        }
        var parts = (numeric.Tag as string)?.Split(':');
        if (parts is { Length: 2 } && Enum.TryParse<TransformAxis>(parts[1], out var axis))
        {
            // Typed values are absolute (the editor's only preview semantics); with an active
            // group the group is previewed, as in the simple inspector.
            editor.PreviewNumericTransform(parts[0], axis, (double)snapshot.Value.Value,
                editor.HasActiveGroup);
        }
    }

    /// <summary>
    /// Submits the professional inspector once per submission. The flag rejects re-entry, routed
    /// events raised inside a numeric editor are left to that editor's commit event, and the source
    /// must be, or sit inside, a text field or select box.
    /// </summary>
    private async void ProfessionalInspector_OnSubmitted(object? sender, RoutedEventArgs eventArgs)
    {
        if (_committingProfessionalInspector)
        {
            return;
        }
        var editor = Workspace?.CadEditor;
        if (editor is not { IsProfessionalEditor: true })
        {
            return;
        }

        // Routed submissions from inside a numeric editor are handled by its own commit event.
        if (eventArgs.RoutedEvent is not null &&
            eventArgs.Source is Control source &&
            source.GetLogicalAncestors().Prepend(source).OfType<PpNumericEditor>().Any())
        {
            return;
        }

        if (eventArgs.Source is not Control inputControl ||
            !inputControl.GetLogicalAncestors().Prepend(inputControl).Any(control => control is PpTextField or PpSelectBox))
        {
            return;
        }

        // The flag is set before the first await, so a second submission arriving during the await
        // returns immediately.
        _committingProfessionalInspector = true;
        var numeric = eventArgs.Source as PpNumericEditor;
        // When the source itself is a numeric editor, it is told a host commit is running and is
        // later told whether it succeeded.
        numeric?.BeginHostCommit();
        var succeeded = false;
        try
        {
            // Let the source editor finish its own commit callback before the inspector draft is read.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // The inspector is applied only when it is editable, dirty and all of its numeric
            // editors commit.
            if (editor.CanEditInspector && editor.IsInspectorDirty && TryCommitInspectorInputs())
            {
                await editor.ApplyCadInspectorCommand.ExecuteAsync(null);
            }
            // Success means the inspector is no longer dirty. An inspector that was already clean
            // counts as success, and a failed commit leaves it dirty and reports failure.
            succeeded = !editor.IsInspectorDirty;
        }
        finally
        {
            // The finally block runs even when the apply throws, so the numeric editor's host
            // commit always ends and the guard flag is always cleared.
            numeric?.EndHostCommit(succeeded);
            _committingProfessionalInspector = false;
        }
    }

    /// <summary>
    /// Unlike submission, this applies after a successful commit without checking whether the
    /// inspector is editable or dirty.
    /// </summary>
    private async void PreviewInspector_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is not null && TryCommitInspectorInputs())
        {
            await viewModel.CadEditor.ApplyCadInspectorCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// The review panel must commit first. The inspector must also commit only when the current
    /// command is an inspector command.
    /// </summary>
    private async void RebuildManualOperation_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (!NumericEditorScope.TryCommit(CadCommandReviewPanel)) return;
        var viewModel = Workspace;
        if (viewModel is not null)
        {
            if (!viewModel.CadEditor.IsInspectorCommand || TryCommitInspectorInputs())
            {
                await viewModel.CadEditor.RebuildManualOperationCommand.ExecuteAsync(null);
            }
        }
    }

    private void ArrayNumericInput_OnUncommittedTextChanged(object? sender, EventArgs eventArgs)
    {
        Workspace?.CadEditor.InvalidateManualCommandInput();
    }

    /// <summary>
    /// The array is created only when the array panel has control content and all its numeric
    /// editors commit.
    /// </summary>
    private async void PreviewArray_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null || CadArrayPanel.PanelContent is not Control content)
        {
            return;
        }

        if (!NumericEditorScope.TryCommit(content))
        {
            return;
        }

        await viewModel.CadEditor.CreateCurrentArrayCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// When no fit is pending, the camera orientation moves from the preview that was active to the
    /// one now active: the GPU view takes the software view's orientation when it becomes ready,
    /// and the reverse otherwise. With a fit pending, copying is skipped because the fit sets both
    /// cameras.
    /// </summary>
    private void CadGpuPreview_OnGpuAvailabilityChanged(object? sender, EventArgs eventArgs)
    {
        if (!_cadCameraFitPending && CadGpuPreview.IsGpuReady)
        {
            CadGpuPreview.ApplyCameraOrientation(
                CadSoftwarePreview.CameraHeading,
                CadSoftwarePreview.CameraAttitude);
        }
        else if (!_cadCameraFitPending)
        {
            CadSoftwarePreview.ApplyCameraOrientation(
                CadGpuPreview.CameraHeading,
                CadGpuPreview.CameraAttitude);
        }
        SynchronizeCadPreviewFallback();
        SynchronizeCadViewCube();
        if (_cadCameraFitPending)
        {
            ScheduleCadCameraFit();
        }
    }

    /// <summary>
    /// The GPU preview stays in the tree at zero opacity instead of being hidden, while the
    /// software preview is hidden. Exactly one of them receives hit testing, and the software
    /// preview is repainted whenever it is the active one.
    /// </summary>
    private void SynchronizeCadPreviewFallback()
    {
        var gpuReady = CadGpuPreview.IsGpuReady;
        CadGpuPreview.Opacity = gpuReady ? 1.0 : 0.0;
        CadGpuPreview.IsHitTestVisible = gpuReady;
        CadSoftwarePreview.IsVisible = !gpuReady;
        CadSoftwarePreview.IsHitTestVisible = !gpuReady;
        if (!gpuReady)
        {
            CadSoftwarePreview.InvalidateVisual();
        }
    }

    private void CadCameraFitButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        RequestCadCameraFit();
    }

    /// <summary>
    /// The pending flag survives until a fit actually happens, while scheduling posts at most one
    /// callback at a time.
    /// </summary>
    private void RequestCadCameraFit()
    {
        _cadCameraFitPending = true;
        ScheduleCadCameraFit();
    }

    /// <summary>
    /// _cadCameraFitScheduled coalesces requests: further calls before the posted callback runs add
    /// nothing.
    /// </summary>
    private void ScheduleCadCameraFit()
    {
        if (_isShutdown || _cadCameraFitScheduled)
        {
            return;
        }
        _cadCameraFitScheduled = true;
        Dispatcher.UIThread.Post(TryFitCadCameraWhenReady, DispatcherPriority.Render);
    }

    private void TryFitCadCameraWhenReady()
    {
        // The scheduled flag is cleared first, so later requests can post again even when this
        // attempt bails out.
        _cadCameraFitScheduled = false;
        if (_isShutdown || !_cadCameraFitPending || Workspace?.IsDesignEditorOpen != true)
        {
            return;
        }

        // A preview under 64 in either dimension, or a missing snapshot, leaves the fit pending
        // without re-posting. For example, a 40 × 300 preview waits for a later schedule, such as
        // a GPU availability change.
        Control preview = CadGpuPreview.IsGpuReady ? CadGpuPreview : CadSoftwarePreview;
        if (preview.Bounds.Width < 64 ||
            preview.Bounds.Height < 64 ||
            Workspace.CadEditor.PreviewSnapshot is null)
        {
            return;
        }

        FitCadCameraAndSynchronizeCube();
        _cadCameraFitPending = false;
    }

    private void FitCadCameraAndSynchronizeCube()
    {
        // Both previews are fitted, so switching between GPU and software rendering afterwards
        // still shows the fitted view.
        CadGpuPreview.FitCamera();
        CadSoftwarePreview.FitCamera();
        SynchronizeCadViewCube();
    }

    private void CadViewCube_OnViewRequested(object? sender, PreviewViewCubeRequestedEventArgs eventArgs)
    {
        // Both previews get the direction, keeping the inactive one aligned for a later switch.
        CadGpuPreview.ShowViewCubeDirection(eventArgs.ViewDirection);
        CadSoftwarePreview.ShowViewCubeDirection(eventArgs.ViewDirection);
        SynchronizeCadViewCube();
    }

    private void CadPreview_OnCameraOrientationChanged(object? sender, EventArgs eventArgs)
    {
        var gpuActive = CadGpuPreview.IsGpuReady;
        // Only orientation changes from the active preview update the cube, and events from the
        // hidden one are ignored.
        if ((gpuActive && !ReferenceEquals(sender, CadGpuPreview)) ||
            (!gpuActive && !ReferenceEquals(sender, CadSoftwarePreview)))
        {
            return;
        }
        SynchronizeCadViewCube();
    }

    /// <summary>
    /// The view cube and the projection layer both take the heading and attitude from whichever
    /// preview is active.
    /// </summary>
    private void SynchronizeCadViewCube()
    {
        var heading =
            CadGpuPreview.IsGpuReady
                ? CadGpuPreview.CameraHeading
                : CadSoftwarePreview.CameraHeading;
        var attitude =
            CadGpuPreview.IsGpuReady
                ? CadGpuPreview.CameraAttitude
                : CadSoftwarePreview.CameraAttitude;
        CadViewCube.UpdateCameraOrientation(
            heading,
            attitude);
        CadViewportProjectionLayer.CameraHeading = heading;
        CadViewportProjectionLayer.CameraAttitude = attitude;
    }

    /// <summary>
    /// Failure to open the style picker shows a preview error and closes the picker, so it is not
    /// left half open.
    /// </summary>
    private async void DesignTemplate_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (sender is Button { DataContext: DesignTemplateDefinition definition } && viewModel is not null)
        {
            try
            {
                await TryOpenTemplateStylePickerAsync(viewModel, definition);
            }
            catch (Exception exception)
            {
                await ShowErrorAsync(UiText("Dialog.Error.Preview"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
                viewModel.CloseTemplateStylePicker();
            }
        }
    }

    private void DeskPlateDialog_OnConfirmed(object? sender, RoutedEventArgs eventArgs)
    {
        Workspace?.CadEditor.DeskPlateDialog.Confirm();
    }

    private void DeskPlateDialog_OnClosed(object? sender, RoutedEventArgs eventArgs)
    {
        // Cancel is called only while the dialog reports itself open.
        var dialog = Workspace?.CadEditor.DeskPlateDialog;
        if (dialog is { IsOpen: true })
        {
            dialog.Cancel();
        }
    }

    /// <summary>
    /// The drag phase and the crop deltas are passed through unchanged.
    /// </summary>
    private void PhotoPlaqueViewportImage_OnFrameDragged(object? sender, PpPhotoPlaqueFrameDragEventArgs eventArgs)
    {
        Workspace?.CadEditor.MovePhotoPlaqueCrop(eventArgs.Phase, eventArgs.Du, eventArgs.Dv);
    }

    private void OnlineTemplateWizard_OnClosed(object? sender, RoutedEventArgs eventArgs)
    {
        Workspace?.CloseOnlineTemplateWizard();
    }

    /// <summary>
    /// The wizard shows a loading state for the whole completion. Cancellation is silent, other
    /// failures are mapped to an online-service message, and the loading state is cleared in every
    /// case.
    /// </summary>
    private async void OnlineTemplateWizard_OnCompleted(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null || sender is not PpWizardShell wizard)
        {
            return;
        }

        wizard.IsLoading = true;
        try
        {
            await viewModel.CompleteOnlineTemplateWizardAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Create"), GetOnlineTemplateErrorMessage(exception));
        }
        finally
        {
            wizard.IsLoading = false;
        }
    }

    /// <summary>
    /// Arms are tested from the top down, and derived types match their base arm. For example,
    /// ArgumentNullException is formatted as an ArgumentException, while an unlisted type gets the
    /// generic unavailable message.
    /// </summary>
    private static string GetOnlineTemplateErrorMessage(Exception exception) =>
        exception switch
        {
            HttpRequestException => UiText("Dialog.Message.OnlineServiceUnavailable"),
            TimeoutException => UiText("Dialog.Message.OnlineTimeout"),
            TaskCanceledException => UiText("Dialog.Message.OnlineStopped"),
            InvalidDataException or InvalidOperationException or ArgumentException =>
                DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()),
            _ => UiText("Dialog.Message.OnlineUnavailable")
        };

    /// <summary>
    /// Retry follows the same rules: cancellation is silent and other errors are mapped to a
    /// localized message.
    /// </summary>
    private async void RetryOnlineTemplateResources_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null)
        {
            return;
        }

        try
        {
            await viewModel.RetryOnlineTemplateResourcesAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Retry"), GetOnlineTemplateErrorMessage(exception));
        }
    }

    private void OnlineTemplateResource_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        if (viewModel is null)
        {
            return;
        }

        // Only a PpButton whose DataContext is a resource option selects that resource.
        if (sender is PpButton { DataContext: OnlineTemplateResourceOptionViewModel resource })
        {
            viewModel.SelectOnlineTemplateResource(resource);
        }
    }

    private void ResetOnlineTemplateSketch_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        Workspace?.ResetOnlineTemplateSketchPath();
    }

    private void ClearOnlineTemplateSketch_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        Workspace?.ClearOnlineTemplateSketchPath();
    }

    private void OnlineTemplateDrawingTool_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The chip's string Tag is passed on as the drawing tool's configuration key.
        if (Workspace is { } viewModel && sender is PpChip { Tag: string configurationKey })
        {
            viewModel.SelectOnlineTemplateDrawingTool(configurationKey);
        }
    }

    private async void QuickDesignTemplate_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is null || sender is not Button { DataContext: DesignTemplateDefinition definition })
        {
            return;
        }
        try
        {
            // When no style picker opens, the template is selected and its parameters are shown,
            // without starting a design as the full selector does; 生成模板 starts it from there.
            if (!await TryOpenTemplateStylePickerAsync(Workspace, definition))
                Workspace.SelectDesignTemplate(definition);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Preview"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    /// <summary>
    /// Template selection from the full selector either opens the style picker or selects the
    /// template and starts the CAD design at once.
    /// </summary>
    private async void AllDesignTemplateSelector_OnSelectionChanged(object? sender, SelectionChangedEventArgs eventArgs)
    {
        if (sender is not PpSelectBox selector ||
            selector.SelectedItem is not DesignTemplateDefinition definition ||
            Workspace is not { } viewModel)
        {
            return;
        }
        // Resetting the selection lets the same template be picked again. The resulting
        // null-selection event fails the pattern check and returns.
        selector.SelectedItem = null;
        try
        {
            if (!viewModel.TryOpenTemplateStylePicker(definition))
            {
                viewModel.SelectedDesignTemplate = definition;
                await viewModel.StartTemplateCadDesignAsync(definition);
            }
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Preview"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private async void TemplateStyleOption_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is { } viewModel &&
            sender is PpButton { DataContext: DesignTemplateDefinition style })
        {
            await StartTemplateStyleAsync(viewModel, style);
        }
    }

    /// <summary>
    /// Confirming the picker starts the first style option and does nothing when the list is null
    /// or empty.
    /// </summary>
    private async void TemplateStylePicker_OnConfirmed(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is { } viewModel &&
            viewModel.TemplateStyleOptions is { Count: > 0 } styles)
        {
            await StartTemplateStyleAsync(viewModel, styles[0]);
        }
    }

    private void TemplateStylePicker_OnClosed(object? sender, RoutedEventArgs eventArgs)
    {
        Workspace?.CloseTemplateStylePicker();
    }

    /// <summary>
    /// Wraps style start-up so any failure becomes a preview error dialog instead of escaping from
    /// an async void handler.
    /// </summary>
    private async Task StartTemplateStyleAsync(
        MainWindowViewModel viewModel,
        DesignTemplateDefinition style)
    {
        try
        {
            await viewModel.StartTemplateStyleAsync(style);
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(UiText("Dialog.Error.Preview"), DesktopErrorPresentation.Format(exception, ControlLanguageSubscription.ResolveTexts()));
        }
    }

    private void DesignTemplateCategoryChip_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { } viewModel ||
            sender is not PpChip { DataContext: DesignTemplateFilterOption filter })
        {
            return;
        }
        // Assigning the chip's filter option updates the category filter held by the view model.
        viewModel.SelectedDesignTemplateCategoryFilter = filter;
    }

    private void DesignTemplateDialog_OnClosed(object? sender, RoutedEventArgs eventArgs)
    {
        // Closing the template dialog only hides the parameters and leaves the selected template
        // in place.
        if (Workspace is { } viewModel)
        {
            viewModel.IsDesignTemplateParametersVisible = false;
        }
    }
}
