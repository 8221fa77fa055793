// Added: the SlicingPage constructor (loads SlicingPage.axaml; the handlers of its previews are
// attached there) and the two preview handlers that SlicingPage.Shutdown detaches but no file
// defines: a precise-tools request asks the workspace for its exact-query tools, a failed software
// frame is shown as a load error.
using Avalonia.Controls;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class SlicingPage : ContentPage
{
    public SlicingPage()
    {
        InitializeComponent();
    }

    private void WorkspacePreview_OnPreciseToolsRequested(object? sender, System.EventArgs eventArgs) =>
        Workspace?.RequestPreciseWorkspaceTools();

    private async void WorkspacePreview_OnFrameFailed(object? sender, PreviewFrameFailedEventArgs eventArgs) =>
        await ShowErrorAsync(UiText("Dialog.Error.Load"),
            DesktopErrorPresentation.Format(eventArgs.Error, ControlLanguageSubscription.ResolveTexts()));
}
