// Written from its caller ProfilePage.OpenProfileModelExplorerAsync (the profile page's "open downloads"
// button) and the gallery download path (015 DesktopGalleryService saves into LibraryRoot/Models).
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>The folder downloaded gallery models are saved in.</summary>
    public string GalleryDownloadDirectory => Path.Combine(_contentService.LibraryRoot, "Models");

    /// <summary>Opens downloaded models for slicing, as a gallery download with the slicing target does.</summary>
    public async Task OpenDownloadedModelsAsync(IReadOnlyList<string> paths, CancellationToken cancellationToken = default)
    {
        await NavigateAsync("slice", cancellationToken);
        await LoadModelsAsync(paths, cancellationToken);
    }
}
