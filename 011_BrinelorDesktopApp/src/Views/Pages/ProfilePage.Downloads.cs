// Written from its caller ProfileModelDownload_OnClick ("Profile.OpenDownloads" button), in the
// DesignPage.Editor.cs RecoverProject_OnClick picker form.
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace Brinelor.Desktop.App.Views.Pages;

public sealed partial class ProfilePage
{
    /// <summary>
    /// Browses the downloaded models: a file picker opened in the gallery download folder (the
    /// picker's default location when the folder does not exist yet); the chosen models open for
    /// slicing.
    /// </summary>
    private async Task OpenProfileModelExplorerAsync(IStorageProvider storage)
    {
        if (Workspace is not { } workspace)
            return;
        var folder = await storage.TryGetFolderFromPathAsync(workspace.GalleryDownloadDirectory);
        var selected = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = UiText("Profile.OpenDownloads"),
            AllowMultiple = true,
            SuggestedStartLocation = folder,
            FileTypeFilter = [new FilePickerFileType(UiText("FilePicker.Type.StlModel")) { Patterns = ["*.stl"] }]
        });
        var paths = selected.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray();
        if (paths.Length > 0)
            await workspace.OpenDownloadedModelsAsync(paths);
    }
}
