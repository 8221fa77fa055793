// Added: the SlicingPage constructor (loads SlicingPage.axaml; the handlers of its previews are
// attached there; the object rows' shift-press is taken before the row button handles it) and the
// two preview handlers that SlicingPage.Shutdown detaches but no file defines: a precise-tools
// request asks the workspace for its exact-query tools, a failed software frame is shown as a load
// error. Also the preview's G-code editor button: GCodeEditorDialog(workspace) over the last slice,
// with the workspace's IsGCodeEditorOpen set while it is open.
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    public SlicingPage()
    {
        InitializeComponent();
        WorkspaceObjectList.AddHandler(PointerPressedEvent, WorkspaceObjectRow_OnPointerPressed, RoutingStrategies.Tunnel);
    }

    private void WorkspacePreview_OnPreciseToolsRequested(object? sender, System.EventArgs eventArgs) =>
        Workspace?.RequestPreciseWorkspaceTools();

    private async void WorkspacePreview_OnFrameFailed(object? sender, PreviewFrameFailedEventArgs eventArgs) =>
        await ShowErrorAsync(UiText("Dialog.Error.Load"),
            DesktopErrorPresentation.Format(eventArgs.Error, ControlLanguageSubscription.ResolveTexts()));

    private async void EditGCodeButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (Workspace is not { CanEditGCode: true } viewModel)
            return;
        viewModel.IsGCodeEditorOpen = true;
        try
        {
            await new Dialogs.GCodeEditorDialog(viewModel).ShowDialog(DesktopPageDialogs.GetOwner(this));
        }
        finally
        {
            viewModel.IsGCodeEditorOpen = false;
        }
    }
}
