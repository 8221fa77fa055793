using System.Diagnostics;
using System.Net.Http;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using CommunityToolkit.Mvvm.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Reloads the online library from its first page: the categories once per account/language
    /// (the last chosen category is kept), then the first page of models or themes. A network or
    /// data failure is reported in the gallery status and keeps what was shown.
    /// </summary>
    [RelayCommand]
    private async Task RefreshGalleryAsync(CancellationToken cancellationToken)
    {
        if (IsGalleryBusy)
        {
            return;
        }

        IsGalleryBusy = true;
        try
        {
            if (!_galleryCategoriesLoaded)
            {
                var categories = await _galleryService.GetCategoriesAsync(cancellationToken, LanguageCode);
                GalleryCategories.Clear();
                foreach (var category in categories)
                {
                    GalleryCategories.Add(new DesktopGalleryCategoryViewModel(
                        category,
                        category.Kind == DesktopGalleryCategoryKind.Recommendation));
                }

                RestoreLocalizedGallerySelection();
                _galleryCategoriesLoaded = true;
            }

            if (IsGalleryThemeMode)
            {
                await LoadGalleryThemePageAsync(0, true, cancellationToken);
            }
            else
            {
                await LoadGalleryPageAsync(0, true, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or TimeoutException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            Trace.TraceWarning("Gallery refresh failed: {0}", exception);
            SetGalleryStatus("Library.LoadFailed");
        }
        finally
        {
            IsGalleryBusy = false;
        }
    }

    /// <summary>
    /// Entering an empty slicing page reopens the newest recent slicing project when its file is
    /// still there; false when nothing was opened (the caller then shows the first-use demo).
    /// </summary>
    private async Task<bool> TryAutoOpenRecentSlicingProjectAsync(CancellationToken cancellationToken)
    {
        if (_workspaceService.HasObjects
            || HomeLatestSlicingProject is not { } project
            || !File.Exists(project.Path))
        {
            return false;
        }

        try
        {
            await LoadWorkspaceProjectAsync(project.Path, cancellationToken);
            return _workspaceService.HasObjects;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException)
        {
            Trace.TraceWarning("Recent slicing project was not reopened: {0}", exception);
            return false;
        }
    }

    /// <summary>Shows the detail of a card of the current gallery list (ProfileModel detail form).</summary>
    public void OpenGalleryModelDetail(DesktopGalleryCardViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        if (!GalleryItems.Contains(card))
        {
            return;
        }

        SelectedGalleryModel = card;
        IsGalleryModelDetailMode = true;
    }

    /// <summary>Back to the gallery list; a detail card no longer listed is disposed by the selection change.</summary>
    [RelayCommand]
    private void CloseGalleryModelDetail()
    {
        IsGalleryModelDetailMode = false;
        SelectedGalleryModel = null;
    }

    /// <summary>Shows another category of the online library from its first page.</summary>
    public async Task SelectGalleryCategoryAsync(DesktopGalleryCategoryViewModel category, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(category);
        if (IsGalleryBusy || ReferenceEquals(category, SelectedGalleryCategory))
        {
            return;
        }

        SelectGalleryCategoryState(category);
        await RefreshGalleryAsync(cancellationToken);
    }

    /// <summary>Downloads a gallery model's STL and opens it for slicing.</summary>
    public Task DownloadGalleryModelAsync(DesktopGalleryItem item, CancellationToken cancellationToken = default) =>
        DownloadGalleryModelToAsync(item, GalleryDownloadTarget.Slicing, cancellationToken);

    /// <summary>Downloads a gallery model's STL into the local library only.</summary>
    public Task DownloadGalleryModelOnlyAsync(DesktopGalleryItem item, CancellationToken cancellationToken = default) =>
        DownloadGalleryModelToAsync(item, GalleryDownloadTarget.LocalLibrary, cancellationToken);

    /// <summary>Downloads a gallery model's STL and imports it into the CAD design.</summary>
    public Task DownloadGalleryModelForEditingAsync(DesktopGalleryItem item, CancellationToken cancellationToken = default) =>
        DownloadGalleryModelToAsync(item, GalleryDownloadTarget.Design, cancellationToken);

    /// <summary>
    /// Runs the download dialog for the model's primary STL; the saved file always joins the local
    /// library, then the slicing workspace loads it or the design imports it, by target.
    /// </summary>
    private Task DownloadGalleryModelToAsync(DesktopGalleryItem item, GalleryDownloadTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        return GalleryDownload.RunAsync(
            item,
            target != GalleryDownloadTarget.LocalLibrary,
            (progress, token) => _galleryService.DownloadPrimaryStlAsync(item, token, progress),
            async (result, token) =>
            {
                RefreshLocalLibrary();
                switch (target)
                {
                    case GalleryDownloadTarget.Slicing:
                        await NavigateAsync("slice", token);
                        await LoadModelsAsync([result.Path], token);
                        break;
                    case GalleryDownloadTarget.Design:
                        await NavigateAsync("design", token);
                        await CadEditor.ImportStlAsync(
                            Path.GetFileName(result.Path),
                            await File.ReadAllBytesAsync(result.Path, token),
                            token);
                        break;
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Opens a featured theme: its title and its models replace the list (thumbnails loaded the
    /// way a gallery page loads them), shown in theme-detail mode.
    /// </summary>
    public async Task OpenGalleryThemeAsync(DesktopGalleryTheme theme, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(theme);
        if (IsGalleryBusy)
        {
            return;
        }

        IsGalleryBusy = true;
        try
        {
            var detail = await _galleryService.GetThemeDetailAsync(theme.Id, cancellationToken, LanguageCode);
            SetGalleryThemeTitle(DesktopDisplayMessage.Raw(detail.Theme.Title));
            await ApplyGalleryPageAsync(
                new DesktopGalleryPage(detail.Models.Count, detail.Models),
                0,
                true,
                true,
                cancellationToken);
            IsGalleryThemeDetailMode = true;
        }
        finally
        {
            IsGalleryBusy = false;
        }
    }
}
