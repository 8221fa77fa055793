/*
 * Saves one timelapse video from the device page to a local MP4 file. The clicked control's data
 * context supplies the video, a save picker chooses the target path, and the workspace view model
 * performs the download. The handler returns silently when there is no workspace, when video
 * operations are not allowed, or when no local path is chosen.
 */
using System;
using System.IO;
using Path = System.IO.Path;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Brinelor.Desktop.App.ViewModels;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class DevicePage : ContentPage
{
    private async void OnDownloadTimelapseVideoClick(object? sender, RoutedEventArgs e)
    {
        MainWindowViewModel? workspace = Workspace;
        if (workspace is null
            || !workspace.CanOperateTimelapseVideos
            || (sender as Control)?.DataContext is not TimelapseVideoItemViewModel video)
        {
            return;
        }

        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = UiText("FilePicker.SaveTimelapse"),
            SuggestedFileName = Path.GetFileNameWithoutExtension(video.SuggestedFileName),
            DefaultExtension = "mp4",
            FileTypeChoices =
            [
                new FilePickerFileType(UiText("FilePicker.Type.Mp4"))
                {
                    Patterns = ["*.mp4"],
                    MimeTypes = ["video/mp4"]
                }
            ]
        });

        // file is null when the picker is cancelled, and TryGetLocalPath gives null for an item
        // with no local path; in either case the click ends here without a message.
        string? path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await workspace.DownloadTimelapseVideoAsync(video, path);
    }
}
