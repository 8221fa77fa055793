/*
 * Runs the workspace's slice command from a menu button click when a workspace is set and idle,
 * then sends any failure to a silent cancel, a memory recovery, or an error dialog.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brinelor.Desktop.App.ViewModels;
using Brinelor.Desktop.Devices;

namespace Brinelor.Desktop.App.Views.Pages;

// Handler moved unchanged out of SlicingPage.axaml.cs: no markup or code wires it. Left out of the build (011_remove.txt).
public sealed partial class SlicingPage : ContentPage
{

    private async void SliceProjectMenuButton_OnClick(object? sender, RoutedEventArgs eventArgs)
    {
        var viewModel = Workspace;
        // A busy workspace ignores the click, so a second slice does not start while one is
        // running.
        if (viewModel is null || viewModel.IsBusy)
        {
            return;
        }

        // The catch clauses are tried in order. When TryRecover's filter returns true, the
        // exception is handled there. Otherwise it falls through to the error dialog.
        try
        {
            await viewModel.SliceCommand.ExecuteAsync(null);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (Services.DesktopOutOfMemory.TryRecover(
            exception,
            () => viewModel.CompleteWorkspaceMemoryRecovery(),
            viewModel.PushErrorLine))
        {
        }
        catch (Exception exception)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.Slice"),
                Services.DesktopErrorPresentation.Format(exception, Services.ControlLanguageSubscription.ResolveTexts()));
        }
    }
}
