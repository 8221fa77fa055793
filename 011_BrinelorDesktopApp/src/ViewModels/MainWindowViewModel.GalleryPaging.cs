/*
 * Loads pages of gallery models and themes into the view model's collections, fetching each new
 * card's thumbnail from the cloud cache and, when allowed, the network, with at most four image
 * loads running at once. New cards are built and given thumbnails before they are added. If that
 * fails or is cancelled they are disposed; only on success are the old cards cleared (for a
 * replace) and the paging fields updated. Those fields (_galleryPageIndex, _galleryTotalCount,
 * _galleryLastPageHadItems) feed the status text and CanLoadMoreGallery. Further members reset
 * gallery and profile state after account changes, and the slice command blocks overlapping runs
 * with an interlocked flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using PriraFen.Modeling;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// Owns the desktop application shell, loaded CAD configuration, and slicing command state.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    private async Task LoadGalleryThemeThumbnailsAsync(IReadOnlyList<DesktopGalleryThemeCardViewModel> cards, bool allowNetworkImages, CancellationToken cancellationToken)
    {
        // The semaphore caps thumbnail work at four cards at a time; the using disposes it only
        // after Task.WhenAll has awaited every card, so no card still waits on or releases it.
        using var concurrencyGate = new SemaphoreSlim(4, 4);
        await Task.WhenAll(cards.Select(async card =>
        {
            // The wait sits outside the try, so a wait cancelled before a slot was taken never
            // reaches the finally and never releases a slot it does not hold.
            await concurrencyGate.WaitAsync(cancellationToken);
            // Cancellation is rethrown so WhenAll ends with it, while any other error for one card
            // is swallowed, leaving that card with its cached image or none as the other cards
            // carry on.
            try
            {
                // Without a ThumbnailUri the cache is skipped. A cached image is shown at once
                // even when stale, so the card has a picture while a fresher one downloads.
                DesktopCloudCacheValue<byte[]> cached = card.Theme.ThumbnailUri is null ? null : await _cloudCacheStore.LoadImageAsync(card.Theme.ThumbnailUri, cancellationToken);
                if (cached is not null) card.SetThumbnail(cached.Value);
                // A stale or missing cache entry falls through to a download only when network
                // images are allowed, e.g. allowed with a stale entry downloads, not allowed with
                // no entry leaves the card blank.
                if (!allowNetworkImages || cached?.IsFresh == true) return;
                byte[] payload = await _galleryService.DownloadThemeThumbnailAsync(card.Theme, cancellationToken);
                // A download still runs when ThumbnailUri is null, but its result is neither shown
                // nor cached then, since there is no cache key; an empty payload keeps whatever
                // the cache supplied.
                if (payload is not { Length: > 0 } || card.Theme.ThumbnailUri is null) return;
                card.SetThumbnail(payload);
                await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveImageAsync(card.Theme.ThumbnailUri, payload, cancellationToken));
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            finally { concurrencyGate.Release(); }
        }));
    }
    private async Task LoadGalleryThumbnailsAsync(IReadOnlyList<DesktopGalleryCardViewModel> cards, bool allowNetworkImages, CancellationToken cancellationToken)
    {
        // Same rules as the theme thumbnails: four at once, a cached image first, the network
        // only when allowed and the cached copy is stale or missing.
        using var concurrencyGate = new SemaphoreSlim(4, 4);
        await Task.WhenAll(cards.Select(async card =>
        {
            await concurrencyGate.WaitAsync(cancellationToken);
            try
            {
                DesktopCloudCacheValue<byte[]> cached = card.Item.ThumbnailUri is null ? null : await _cloudCacheStore.LoadImageAsync(card.Item.ThumbnailUri, cancellationToken);
                if (cached is not null) card.SetThumbnail(cached.Value);
                if (!allowNetworkImages || cached?.IsFresh == true) return;
                byte[] payload = await _galleryService.DownloadThumbnailAsync(card.Item, cancellationToken);
                if (payload is not { Length: > 0 } || card.Item.ThumbnailUri is null) return;
                card.SetThumbnail(payload);
                await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveImageAsync(card.Item.ThumbnailUri, payload, cancellationToken));
            }
            catch (OperationCanceledException) { throw; }
            catch { }
            finally { concurrencyGate.Release(); }
        }));
    }

    private async Task ApplyGalleryPageAsync(DesktopGalleryPage page, int pageIndex, bool replace, bool allowNetworkImages, CancellationToken cancellationToken)
    {
        // When replacing, the set starts empty. When appending, it is seeded with the ids already
        // shown, and HashSet.Add returning false drops both those and repeats within the page,
        // e.g. existing {a,b} with page [b,c,c] gives new cards [c].
        HashSet<string> existingIds = replace ? new HashSet<string>(StringComparer.Ordinal) : GalleryItems.Select(card => card.Item.Id).ToHashSet(StringComparer.Ordinal);
        var newCards = page.Items.Where(item => existingIds.Add(item.Id)).Select(item => new DesktopGalleryCardViewModel(item)).ToArray();
        try
        {
            await LoadGalleryThumbnailsAsync(newCards, allowNetworkImages, cancellationToken);
            // Catches cancellation that arrives after the last thumbnail finished, so a cancelled
            // page is never added.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            // These cards are not yet in any collection, so disposing them here is the only
            // cleanup they get.
            foreach (DesktopGalleryCardViewModel card in newCards)
                card.Dispose();
            throw;
        }
        // Clearing only after the new page loaded keeps the old cards on screen when a refresh
        // fails; both the model and theme collections are emptied.
        if (replace) { ClearGalleryCards(); ClearGalleryThemes(); }
        foreach (DesktopGalleryCardViewModel card in newCards) GalleryItems.Add(card);
        // If the selected model reappears on the new page, the selection moves to the new card
        // instance with the same Id.
        if (SelectedGalleryModel is not null) { DesktopGalleryCardViewModel updated = newCards.FirstOrDefault(card => card.Item.Id == SelectedGalleryModel.Item.Id); if (updated is not null) SelectedGalleryModel = updated; }
        // The total is never below the number of cards shown, e.g. TotalCount 0 with 25 cards
        // gives 25; raising CanLoadMoreGallery makes bindings re-read it after the paging fields
        // change.
        _galleryPageIndex = pageIndex; _galleryTotalCount = Math.Max(page.TotalCount, GalleryItems.Count); _galleryLastPageHadItems = page.Items.Count > 0; UpdateGalleryStatus(); OnPropertyChanged(nameof(CanLoadMoreGallery));
    }
    private async Task LoadGalleryThemePageAsync(int pageIndex, bool replace, CancellationToken cancellationToken)
    {
        using DesktopContentLanguageRequest contentRequest = _contentLanguageSession.Capture(LanguageCode, cancellationToken);
        // The captured request's language and token replace the caller's for the rest of the
        // method.
        var language = contentRequest.LanguageCode; cancellationToken = contentRequest.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();
        DesktopGalleryThemePage page = await _galleryService.BrowseFeaturedThemesAsync(pageIndex, GalleryPageSize, cancellationToken, language);
        GetGalleryCacheIdentity(out var region, out var userId);
        // The fetched page is cached under region, user, page index, page size and language before
        // being applied.
        await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveThemePageAsync(region, userId, pageIndex, GalleryPageSize, page, cancellationToken, language));
        await ApplyGalleryThemePageAsync(page, pageIndex, replace, allowNetworkImages: true, cancellationToken);
    }
    private async Task ApplyGalleryThemePageAsync(DesktopGalleryThemePage page, int pageIndex, bool replace, bool allowNetworkImages, CancellationToken cancellationToken)
    {
        HashSet<string> existingIds = replace ? new HashSet<string>(StringComparer.Ordinal) : GalleryThemes.Select(card => card.Theme.Id).ToHashSet(StringComparer.Ordinal);
        // Each theme card gets the authentication state at creation and keeps it until the cards
        // are rebuilt.
        var newCards = page.Items.Where(theme => existingIds.Add(theme.Id)).Select(theme => new DesktopGalleryThemeCardViewModel(theme, IsDesktopAccountAuthenticated)).ToArray();
        try
        {
            await LoadGalleryThemeThumbnailsAsync(newCards, allowNetworkImages, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            foreach (DesktopGalleryThemeCardViewModel card in newCards) card.Dispose();
            throw;
        }
        if (replace) { ClearGalleryCards(); ClearGalleryThemes(); }
        foreach (DesktopGalleryThemeCardViewModel card in newCards) GalleryThemes.Add(card);
        _galleryPageIndex = pageIndex; _galleryTotalCount = Math.Max(page.TotalCount, GalleryThemes.Count); _galleryLastPageHadItems = page.Items.Count > 0; UpdateGalleryStatus(); OnPropertyChanged(nameof(CanLoadMoreGallery));
    }
    private void UpdateGalleryStatus()
    {
        // Trimmed search text wins, then the selected category's name, then the recommended label.
        string scopeName = !string.IsNullOrWhiteSpace(LibrarySearch) ? Texts.Format("Gallery.Scope.Search", LibrarySearch.Trim()) : SelectedGalleryCategory?.Name ?? Texts["Gallery.Scope.Recommended"];
        if (IsGalleryThemeMode)
        {
            SetGalleryStatus(
                IsDesktopAccountAuthenticated ? "Gallery.Status.ThemeSummary.Authenticated" : "Gallery.Status.ThemeSummary.Anonymous",
                scopeName, GalleryThemes.Count, _galleryTotalCount);
            return;
        }
        // True only when there is at least one card and none can download its primary STL; an
        // empty list uses the plain summary, and a signed-in user gets the unauthorized wording.
        bool anonymousModels = GalleryItems.Count > 0 && GalleryItems.All(item => !item.CanDownloadPrimaryStl);
        SetGalleryStatus(
            anonymousModels
                ? IsDesktopAccountAuthenticated ? "Gallery.Status.ModelSummary.Unauthorized" : "Gallery.Status.ModelSummary.Anonymous"
                : "Gallery.Status.ModelSummary",
            scopeName, GalleryItems.Count, _galleryTotalCount);
    }
    private void RefreshDesktopAccountPresentation()
    {
        // Raises change notifications for each account-derived property so bindings refresh after
        // sign-in or sign-out.
        SynchronizeManagedPrinterRemovalContext(SelectedManagedPrinter);
        OnPropertyChanged(nameof(DesktopAccountStatus)); OnPropertyChanged(nameof(IsDesktopAccountAuthenticated)); OnPropertyChanged(nameof(IsDesktopAccountSignedOut)); OnPropertyChanged(nameof(CanChangeDesktopAccountRegion)); OnPropertyChanged(nameof(IsDesktopAccountLoginAvailable)); OnPropertyChanged(nameof(CanSignInDesktopAccount)); OnPropertyChanged(nameof(DesktopAccountRegionSummary)); OnPropertyChanged(nameof(DesktopAccountDisplayName)); OnPropertyChanged(nameof(DesktopAccountInitial)); OnPropertyChanged(nameof(DesktopAccountExpiryText));
        RefreshOnlineTemplateVisibility(); NotifyTina2cProvisioningState();
        CadEditor.NotifyAiCadAccountChanged();
    }
    private void InvalidateGalleryAccountState()
    {
        // Drops categories, selection and all cards, and sets the page index to -1 with zero
        // totals, so the next gallery load starts from scratch.
        CloseGalleryModelDetail(); _galleryCategoriesLoaded = false; GalleryCategories.Clear(); SelectedGalleryCategory = null; ClearGalleryCards(); ClearGalleryThemes(); _galleryPageIndex = -1; _galleryTotalCount = 0; _galleryLastPageHadItems = false; OnPropertyChanged(nameof(CanLoadMoreGallery));
    }
    private void SelectGalleryCategoryState(DesktopGalleryCategoryViewModel selected)
    {
        // A null argument leaves the current selection; reference equality marks exactly the
        // chosen category as selected.
        if (selected is null) return;
        foreach (DesktopGalleryCategoryViewModel category in GalleryCategories)
            category.IsSelected = ReferenceEquals(category, selected);
        SelectedGalleryCategory = selected;
    }
    private void ClearGalleryCards()
    {
        // The selected card is skipped because SelectedGalleryModel still references it.
        foreach (DesktopGalleryCardViewModel card in GalleryItems)
            if (!ReferenceEquals(card, SelectedGalleryModel)) card.Dispose();
        GalleryItems.Clear();
    }
    private void ClearGalleryThemes()
    {
        // Unlike model cards, every theme card is disposed, since no theme selection is kept.
        foreach (DesktopGalleryThemeCardViewModel card in GalleryThemes) card.Dispose();
        GalleryThemes.Clear();
    }
    private void ClearProfileData()
    {
        _profileAccountGeneration++;
        ReleaseProfileModelDetail();
        _hasLoadedAccountProfile = false;
        SetDesktopAccountAvatar(null);
        SetProfileDisplayName(DesktopDisplayMessage.Resource("Profile.DisplayName.Default"));
        SetProfileDescription(DesktopDisplayMessage.Resource("Profile.Description.SignIn"));
        ProfileDisplayIdText = string.Empty;
        ProfileFollowingCount = 0; ProfileFollowerCount = 0; ProfilePersonalScore = 0; ProfileReceivedLikeCount = 0; ProfileOwnedModelCount = 0; ProfileSharedModelCount = 0; ProfileCollectionModelCount = 0;
        ClearProfileModels();
    }
    private void SetDesktopAccountAvatar(byte[] payload)
    {
        Bitmap avatar = null;
        // Empty or null data gives no avatar; image data that the Bitmap constructor rejects with
        // ArgumentException also ends with no avatar.
        if (payload is { Length: > 0 })
            try
            {
                using var stream = new MemoryStream(payload, writable: false);
                avatar = new Bitmap(stream);
            }
            catch (ArgumentException)
            {
                avatar?.Dispose();
                avatar = null;
            }
        // The new bitmap is assigned before the old one is disposed, so the bound property never
        // refers to a disposed bitmap.
        Bitmap previous = DesktopAccountAvatar;
        DesktopAccountAvatar = avatar;
        previous?.Dispose();
    }
    private void ClearProfileModels()
    {
        // The selected profile model is kept alive as SelectedProfileModel still refers to it.
        foreach (DesktopGalleryCardViewModel model in ProfileModels)
            if (!ReferenceEquals(model, SelectedProfileModel)) model.Dispose();
        ProfileModels.Clear();
        _profileModelTotalCount = 0;
        ResetProfileModelPaging();
        OnPropertyChanged(nameof(HasProfileModels));
        OnPropertyChanged(nameof(IsProfileModelListEmpty));
    }
    [RelayCommand]
    private async Task SliceAsync(CancellationToken cancellationToken)
    {
        // Numeric drafts must commit first, and a prepared update activation blocks slicing
        // altogether.
        if (!CommitNumericDrafts()) return;
        if (IsUpdateActivationPrepared) return;
        // Sets the flag to 1 only if it was 0, so a second run started while one is active sees 1
        // and reports a duplicate instead.
        if (Interlocked.CompareExchange(ref _sliceOperationActive, 1, 0) != 0)
        {
            SetLocalizedStatus("Slice.Status.Duplicate", false);
            SetLocalizedResultSummary("Slice.Result.Duplicate");
            ShowSliceStatusNotification(true);
            return;
        }
        // CanStartSlice is re-read once the flag is set, so the UI can disable the command.
        OnPropertyChanged(nameof(CanStartSlice));
        CancellationToken sliceCancellation = BeginSlicingOperation(cancellationToken, false);
        try
        {
            await SliceCoreAsync(sliceCancellation);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and rethrown, not reported as a failure.
            await LogSlicingOperationAsync("SlicingCancelled", "before engine or preparation cancelled");
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception is saved with its full text before being rethrown.
            await SaveEarlySlicingFailureAsync("OuterSlicingBoundary: " + exception);
            throw;
        }
        finally
        {
            // Resetting in finally means a failed or cancelled slice still allows the next one.
            EndSlicingOperation();
            Interlocked.Exchange(ref _sliceOperationActive, 0);
            OnPropertyChanged(nameof(CanStartSlice));
        }
    }
}
