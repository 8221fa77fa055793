/*
 * Saves the workspace's timelapse video to a file the user picks. The handler checks that the view
 * model allows a download and asks for an .mp4 save location through the storage provider. It then
 * passes the chosen local path to the view model's download command. File, data, operation and
 * format failures from the command are shown in an error dialog.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Linq;
using Avalonia.VisualTree;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.ViewModels;
using System.IO;

namespace Brinelor.Desktop.App.Views.Pages;

// Handler moved unchanged out of DevicePage.axaml.cs: no markup or code wires it (DevicePage.TimelapseVideoItem.cs BuildTimelapseVideoItem, its
// one wiring, now wires the built OnDownloadTimelapseVideoClick). Left out of the build (011_remove.txt).
public sealed partial class DevicePage : ContentPage
{

    private async void DownloadTimelapseVideoButton_OnClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Workspace is read once into a local, so the code after each await keeps using the same
        // view model it checked.
        var viewModel = Workspace;
        if (viewModel is null || !viewModel.CanDownloadTimelapseVideo)
        {
            return;
        }

        // The suggested file name comes from the view model's save path, and the single choice
        // limits the dialog to .mp4 files.
        var target = await StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = UiText("FilePicker.DownloadVideo"),
                SuggestedFileName = viewModel.TimelapseVideoSavePath,
                FileTypeChoices =
                [
                    new FilePickerFileType(UiText("FilePicker.Type.MP4"))
                    {
                        Patterns = ["*.mp4"],
                        MimeTypes = ["video/mp4"]
                    }
                ]
            });
        // A cancelled picker gives a null target, and a storage item with no local file-system
        // path gives null too; either way the handler stops before downloading.
        var path = target?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Only the four listed exception types are caught and shown in a dialog; any other
        // exception escapes this async void handler.
        try
        {
            await viewModel.DownloadTimelapseVideoCommand.ExecuteAsync(path);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is InvalidDataException ||
            exception is InvalidOperationException ||
            exception is NotSupportedException)
        {
            await ShowErrorAsync(
                UiText("Dialog.Error.DownloadVideo"),
                DesktopErrorPresentation.Format(
                    exception,
                    ControlLanguageSubscription.ResolveTexts()));
        }
    }
}
