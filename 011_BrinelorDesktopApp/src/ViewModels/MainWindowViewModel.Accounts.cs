/*
 * Mirrors the signed-in user's cloud data into a local cache and rebuilds the UI from that cache.
 * The restore methods read cached entries keyed by region, user and content language, then apply
 * them to the profile, gallery categories, gallery pages and profile model pages. The warmup path
 * fetches fresh data from the gallery service in the background and writes it through
 * SaveCacheSafelyAsync, which absorbs storage errors. Identity is re-read from the session
 * snapshot on each call, and results are applied only if the account, and for profile models the
 * tab and generation, still match after the awaits. Localized texts are kept as
 * DesktopDisplayMessage fields so RefreshCloudCacheTextPresentation can reformat them when Texts
 * changes.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using PriraFen.Core.Printers.Legacy.Belraren;
using System.Drawing;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Returns false when the user is not signed in, nothing is cached, or the account changed
    /// during the load. It returns true once a cached profile was found, even if the UI thread
    /// later skips applying it because the account changed meanwhile.
    /// </summary>
    private async Task<bool> RestoreAccountCloudCacheAsync(CancellationToken cancellationToken)
    {
        if (!TryGetAuthenticatedCacheIdentity(out var region, out var userId))
        {
            return false;
        }

        // Captured before any await so IsProfileAccountCurrent can tell whether a sign-out or
        // account switch happened while the cache was being read.
        var account = CaptureProfileAccount();
        var cachedProfile = await _cloudCacheStore.LoadAccountProfileAsync(region, userId, cancellationToken);
        if (cachedProfile is null || !IsProfileAccountCurrent(account))
        {
            return false;
        }

        // Avatar bytes are read off the UI thread. A missing or empty image leaves the current
        // avatar as it is, because the UI step only sets non-empty bytes.
        byte[]? avatarPayload = null;
        if (cachedProfile.Value.AvatarUri is not null)
        {
            var cachedAvatar = await _cloudCacheStore.LoadImageAsync(cachedProfile.Value.AvatarUri, cancellationToken);
            avatarPayload = cachedAvatar?.Value;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Checked again on the UI thread, since the account can change between the last await
            // and the time the dispatched action runs.
            if (!IsProfileAccountCurrent(account))
            {
                return;
            }

            ApplyAccountProfile(cachedProfile.Value);
            if (avatarPayload is { Length: > 0 })
            {
                SetDesktopAccountAvatar(avatarPayload);
            }
        });

        return true;
    }

    /// <summary>
    /// Does nothing for signed-out users. The returned task is discarded, so
    /// WarmAccountCloudCacheObservedAsync has to catch and log its own failures.
    /// </summary>
    private void StartAccountCloudWarmup()
    {
        if (!TryGetAuthenticatedCacheIdentity(out var region, out var userId))
        {
            return;
        }

        _ = WarmAccountCloudCacheObservedAsync(region, userId);
    }

    private async Task WarmAccountCloudCacheObservedAsync(
        DesktopAccountRegion region,
        string userId)
    {
        try
        {
            // The profile is refreshed first. Model pages and library pages are then fetched in
            // parallel. CancellationToken.None keeps the caller from cancelling the warmup,
            // although the model and library methods switch to the token from the language
            // capture.
            await RefreshAccountProfileCacheAsync(region, userId, CancellationToken.None);
            await Task.WhenAll(
                RefreshAccountModelCacheAsync(region, userId, CancellationToken.None),
                RefreshOnlineLibraryCacheAsync(region, userId, CancellationToken.None));
        }
        catch (Exception exception)
            when (exception is HttpRequestException or IOException
                or InvalidDataException or UnauthorizedAccessException
                or InvalidOperationException or TaskCanceledException)
        {
            // Expected network, storage, state and cancellation failures are logged as warnings
            // with only the exception type name, and the cached data stays as it was.
            await TryWriteApplicationLogAsync(
                "Warning",
                "AccountCloudWarmupDeferred",
                exception.GetType().Name,
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            // Any other exception is reported to crash telemetry, tagged with the region and the
            // background-refresh phase, and then logged in full as an error.
            DesktopCrashTelemetryReporter.ReportBestEffort(
                _crashTelemetryService,
                "AccountCloudWarmup",
                exception,
                new Dictionary<string, string>
            {
            ["region"] = region == DesktopAccountRegion.China ? "china" : "global",
            ["phase"] = "background-refresh"
        });
            await TryWriteApplicationLogAsync(
                "Error",
                "AccountCloudWarmupFailed",
                exception.ToString(),
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Profile fetch errors propagate to the caller. Profile save errors are absorbed by
    /// SaveCacheSafelyAsync, and avatar download errors are absorbed by the inner catch. The
    /// profile is therefore cached even when the avatar fails.
    /// </summary>
    private async Task RefreshAccountProfileCacheAsync(
        DesktopAccountRegion region,
        string userId,
        CancellationToken cancellationToken)
    {
        var profile = await _galleryService.GetAccountProfileAsync(cancellationToken);
        await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveAccountProfileAsync(
            region,
            userId,
            profile,
            cancellationToken));

        byte[]? avatarPayload = null;
        if (profile.AvatarUri is not null)
        {
            try
            {
                avatarPayload = await _galleryService.DownloadAccountAvatarAsync(
                    profile,
                    cancellationToken);
                if (avatarPayload is { Length: > 0 })
                {
                    await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveImageAsync(
                        profile.AvatarUri,
                        avatarPayload,
                        cancellationToken));
                }
            }
            catch (Exception exception)
                when (exception is HttpRequestException or IOException
                    or InvalidDataException or TaskCanceledException)
            {
                // The profile remains cacheable when avatar bytes are
                // temporarily unavailable.
            }
        }

        // The cache is written under the region and user passed in, but the UI is updated only if
        // that account is still the signed-in one, checked both here and again on the UI thread.
        if (!IsCurrentAccount(region, userId))
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!IsCurrentAccount(region, userId))
            {
                return;
            }

            ApplyAccountProfile(profile);
            // A profile without an avatar clears the shown avatar. A profile with an avatar whose
            // bytes could not be fetched keeps the avatar already shown.
            if (profile.AvatarUri is null)
            {
                SetDesktopAccountAvatar(null);
            }
            else if (avatarPayload is { Length: > 0 })
            {
                SetDesktopAccountAvatar(avatarPayload);
            }
        });
    }
    /// <summary>
    /// Fetches and caches page 0, sized GalleryPageSize, of the user's own models and then of their
    /// collection, one after the other. Both are stored under the captured language.
    /// </summary>
    private async Task RefreshAccountModelCacheAsync(
        DesktopAccountRegion region,
        string userId,
        CancellationToken cancellationToken)
    {
        // The capture supplies the language and a token that replaces the caller's token for every
        // call below. The capture is disposed when the method exits.
        using var contentRequest = _contentLanguageSession.Capture(
            LanguageCode,
            cancellationToken);
        var language = contentRequest.LanguageCode;
        cancellationToken = contentRequest.CancellationToken;
        // Stops before any network call if the capture's token is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        var owner = await _galleryService.BrowseOwnerAsync(
            0,
            GalleryPageSize,
            cancellationToken,
            language);
        await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveOwnerPageAsync(
            region,
            userId,
            0,
            GalleryPageSize,
            owner,
            cancellationToken,
            language));

        var collection = await _galleryService.BrowseCollectionAsync(
            0,
            GalleryPageSize,
            cancellationToken,
            language);
        await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveCollectionPageAsync(
            region,
            userId,
            0,
            GalleryPageSize,
            collection,
            cancellationToken,
            language));
    }

    /// <summary>
    /// Caches the category list, the first recommendation page and the first featured-theme page in
    /// sequence. A failure in one step skips the steps after it.
    /// </summary>
    private async Task RefreshOnlineLibraryCacheAsync(
        DesktopAccountRegion region,
        string userId,
        CancellationToken cancellationToken)
    {
        using var contentRequest = _contentLanguageSession.Capture(
            LanguageCode,
            cancellationToken);
        var language = contentRequest.LanguageCode;
        cancellationToken = contentRequest.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();

        var categories = await _galleryService.GetCategoriesAsync(cancellationToken, language);
        await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveCategoriesAsync(
            region,
            userId,
            categories,
            cancellationToken,
            language));

        // The query key matches what CreateGalleryCacheQuery builds when no category is selected
        // and the search is blank: Recommendation, no category, no search, page 0. A later restore
        // of that view therefore finds this entry.
        var recommendationQuery = new DesktopGalleryCacheQuery(
            region,
            userId,
            DesktopGalleryCategoryKind.Recommendation,
            CategoryId: null,
            SearchText: null,
            PageIndex: 0,
            PageSize: GalleryPageSize,
            LanguageCode: language);
        var recommendation = await _galleryService.BrowseAsync(0, GalleryPageSize, null, null, cancellationToken, language);
        await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveGalleryPageAsync(
            recommendationQuery,
            recommendation,
            cancellationToken));

        var themes = await _galleryService.BrowseFeaturedThemesAsync(
            0,
            GalleryPageSize,
            cancellationToken,
            language);
        await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveThemePageAsync(
            region,
            userId,
            0,
            GalleryPageSize,
            themes,
            cancellationToken,
            language));
    }

    /// <summary>
    /// Uses GetGalleryCacheIdentity, so signed-out users read entries stored with a null user. It
    /// returns false without touching the current categories when nothing is cached.
    /// </summary>
    private async Task<bool> RestoreGalleryCategoriesFromCacheAsync(CancellationToken cancellationToken)
    {
        using var contentRequest = _contentLanguageSession.Capture(
            LanguageCode,
            cancellationToken);
        var language = contentRequest.LanguageCode;
        cancellationToken = contentRequest.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();

        GetGalleryCacheIdentity(out var region, out var userId);
        var cached = await _cloudCacheStore.LoadCategoriesAsync(
            region,
            userId,
            cancellationToken,
            language);
        // True when the entry is null or its list is empty, because the null-conditional yields
        // null and null does not match "> 0".
        if (cached?.Value.Count is not > 0)
        {
            return false;
        }

        // Checked right before Clear so that a cancelled restore does not wipe the categories
        // already shown.
        cancellationToken.ThrowIfCancellationRequested();
        GalleryCategories.Clear();
        foreach (var category in cached.Value)
        {
            // The second argument is true only for the Recommendation category.
            GalleryCategories.Add(new DesktopGalleryCategoryViewModel(
                category,
                category.Kind == DesktopGalleryCategoryKind.Recommendation));
        }

        // The selection is restored after the list is rebuilt, because Clear removed the
        // previously bound category objects.
        RestoreLocalizedGallerySelection();
        _galleryCategoriesLoaded = true;
        return true;
    }

    /// <summary>
    /// Restores page 0 of the selected category. It returns false for a null or disabled category
    /// and for a cache miss.
    /// </summary>
    private async Task<bool> RestoreSelectedGalleryPageFromCacheAsync(
        CancellationToken cancellationToken)
    {
        using var contentRequest = _contentLanguageSession.Capture(
            LanguageCode,
            cancellationToken);
        var language = contentRequest.LanguageCode;
        cancellationToken = contentRequest.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();

        var category = SelectedGalleryCategory;
        if (category is not { IsEnabled: true })
        {
            return false;
        }

        GetGalleryCacheIdentity(out var region, out var userId);
        // Featured categories come from the theme-page cache. The status shows whether that entry
        // is fresh or was served offline.
        if (category.Category.Kind == DesktopGalleryCategoryKind.Featured)
        {
            var cachedThemes = await _cloudCacheStore.LoadThemePageAsync(
                region,
                userId,
                0,
                GalleryPageSize,
                cancellationToken,
                language);
            if (cachedThemes is null)
            {
                return false;
            }

            await ApplyGalleryThemePageAsync(cachedThemes.Value, 0, true, false, cancellationToken);
            SetGalleryStatus(cachedThemes.IsFresh ? "CloudCache.Status.Fresh" : "CloudCache.Status.Offline");
            return true;
        }

        DesktopGalleryPage? cachedPage;
        // Collection pages are read from the per-user collection cache only when the user is
        // authenticated. Otherwise the code falls through to the generic query, and the out
        // arguments here overwrite the region and user read above.
        if (category.Category.Kind == DesktopGalleryCategoryKind.Collection &&
            TryGetAuthenticatedCacheIdentity(out region, out userId))
        {
            cachedPage = (await _cloudCacheStore.LoadCollectionPageAsync(
                region,
                userId,
                0,
                GalleryPageSize,
                cancellationToken,
                language))?.Value;
        }
        else
        {
            // Covers recommendation, server categories and searches through the key built by
            // CreateGalleryCacheQuery.
            var query = CreateGalleryCacheQuery(0, language);
            cachedPage = (await _cloudCacheStore.LoadGalleryPageAsync(query, cancellationToken))?.Value;
        }

        if (cachedPage is null)
        {
            return false;
        }

        await ApplyGalleryPageAsync(cachedPage, 0, true, false, cancellationToken);
        SetGalleryStatus("CloudCache.Status.Fresh");
        return true;
    }

    /// <summary>
    /// The account, tab and generation are captured before any await. The check after the load
    /// discards the result if any of them changed, since a newer load owns the view.
    /// </summary>
    private async Task<bool> RestoreProfileModelsFromCacheAsync(CancellationToken cancellationToken)
    {
        var account = CaptureProfileAccount();
        var tab = SelectedProfileModelTab;
        var generation = _profileModelGeneration;
        using var contentRequest = _contentLanguageSession.Capture(
            LanguageCode,
            cancellationToken);
        var language = contentRequest.LanguageCode;
        cancellationToken = contentRequest.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();

        if (!TryGetAuthenticatedCacheIdentity(out var region, out var userId))
        {
            return false;
        }

        // The Collection tab reads the collection page. Every other tab reads the owner page.
        var cached = tab == DesktopProfileModelTab.Collection
            ? await _cloudCacheStore.LoadCollectionPageAsync(
                region,
                userId,
                0,
                GalleryPageSize,
                cancellationToken,
                language)
            : await _cloudCacheStore.LoadOwnerPageAsync(
                region,
                userId,
                0,
                GalleryPageSize,
                cancellationToken,
                language);
        if (cached is null || !IsProfileAccountCurrent(account) ||
            generation != _profileModelGeneration || tab != SelectedProfileModelTab)
        {
            return false;
        }

        await ApplyProfileModelPageAsync(cached.Value, false, cancellationToken);
        // The captured account is checked again after the apply step, which itself awaits.
        EnsureProfileAccountCurrent(account, cancellationToken);
        SetProfileStatus(cached.IsFresh ? "CloudCache.Status.Fresh" : "CloudCache.Status.Offline");
        return true;
    }

    /// <summary>
    /// Marks the profile as loaded and keeps it. A blank description falls back to the
    /// empty-description resource. A DisplayId of 42 shows as "ID 42", and a missing one shows as
    /// an empty string.
    /// </summary>
    private void ApplyAccountProfile(DesktopAccountProfile profile)
    {
        _hasLoadedAccountProfile = true;
        _appliedAccountProfile = profile;
        SetProfileDisplayName(DesktopDisplayMessage.Raw(profile.DisplayName));
        SetProfileDescription(
            string.IsNullOrWhiteSpace(profile.Description)
                ? DesktopDisplayMessage.Resource("Profile.Description.Empty")
                : DesktopDisplayMessage.Raw(profile.Description));
        ProfileDisplayIdText = profile.DisplayId is { } displayId
            ? $"ID {displayId}"
            : string.Empty;
        ProfileFollowingCount = profile.FollowingCount;
        ProfileFollowerCount = profile.FollowerCount;
        ProfilePersonalScore = profile.PersonalScore;
        ProfileReceivedLikeCount = profile.ReceivedLikeCount;
        // Raised explicitly so bindings re-read the initial after the profile changes.
        OnPropertyChanged(nameof(DesktopAccountInitial));
    }

    /// <summary>
    /// Example: for a Server category the category Id is kept, while for other kinds it is null. A
    /// search of "  bolt " becomes "bolt", and a whitespace-only search becomes null. With no
    /// selection the kind defaults to Recommendation.
    /// </summary>
    private DesktopGalleryCacheQuery CreateGalleryCacheQuery(
        int pageIndex,
        string language)
    {
        GetGalleryCacheIdentity(out var region, out var userId);
        var category = SelectedGalleryCategory;
        return new DesktopGalleryCacheQuery(
            region,
            userId,
            category?.Category.Kind ?? DesktopGalleryCategoryKind.Recommendation,
            category?.Category.Kind == DesktopGalleryCategoryKind.Server
                ? category.Id
                : null,
            string.IsNullOrWhiteSpace(LibrarySearch) ? null : LibrarySearch.Trim(),
            pageIndex,
            GalleryPageSize,
            language);
    }

    /// <summary>
    /// The region falls back to SelectedAccountRegion and the user to an empty string, so both out
    /// values are always set. The method returns true only when the user is authenticated with a
    /// non-blank user id.
    /// </summary>
    private bool TryGetAuthenticatedCacheIdentity(
        out DesktopAccountRegion region,
        out string userId)
    {
        var snapshot = _accountSession.Snapshot;
        region = snapshot.Region ?? SelectedAccountRegion;
        userId = snapshot.UserId ?? string.Empty;
        return snapshot.IsAuthenticated && !string.IsNullOrWhiteSpace(userId);
    }

    /// <summary>
    /// Unlike TryGetAuthenticatedCacheIdentity, this yields a null user for anonymous sessions, so
    /// gallery caches also work while signed out.
    /// </summary>
    private void GetGalleryCacheIdentity(
        out DesktopAccountRegion region,
        out string? userId)
    {
        var snapshot = _accountSession.Snapshot;
        region = snapshot.Region ?? SelectedAccountRegion;
        userId = snapshot.IsAuthenticated && !string.IsNullOrWhiteSpace(snapshot.UserId)
            ? snapshot.UserId
            : null;
    }

    /// <summary>
    /// Requires an authenticated session whose region and user id match exactly. User ids are
    /// compared ordinally.
    /// </summary>
    private bool IsCurrentAccount(
        DesktopAccountRegion region,
        string userId)
    {
        var snapshot = _accountSession.Snapshot;
        return snapshot.IsAuthenticated &&
            snapshot.Region == region &&
            string.Equals(snapshot.UserId, userId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the listed storage and argument exceptions are absorbed. Cancellation and all other
    /// exceptions still reach the caller.
    /// </summary>
    private static async Task SaveCacheSafelyAsync(Func<Task> saveOperation)
    {
        try
        {
            await saveOperation();
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidDataException or
            ArgumentException or NotSupportedException)
        {
            // Cache persistence must not turn a successful cloud refresh into a
            // failure or discard already loaded UI data.
        }
    }

    /// <summary>
    /// The message is kept so that RefreshCloudCacheTextPresentation can reformat it in a new
    /// language.
    /// </summary>
    private void SetGalleryStatus(string key, params object?[] arguments)
    {
        _galleryStatusMessage = DesktopDisplayMessage.Resource(key, arguments);
        GalleryStatus = _galleryStatusMessage.Format(Texts);
    }

    private void SetLibrarySummary(string key, params object?[] arguments)
    {
        _librarySummaryMessage = DesktopDisplayMessage.Resource(key, arguments);
        LibrarySummary = _librarySummaryMessage.Format(Texts);
    }

    private void SetProfileStatus(string key, params object?[] arguments)
    {
        _profileStatusMessage = DesktopDisplayMessage.Resource(key, arguments);
        ProfileStatus = _profileStatusMessage.Format(Texts);
    }

    private void SetProfileDescription(DesktopDisplayMessage message)
    {
        _profileDescriptionMessage = message;
        ProfileDescription = message.Format(Texts);
    }

    private void SetProfileDisplayName(DesktopDisplayMessage message)
    {
        _profileDisplayNameMessage = message;
        ProfileDisplayName = message.Format(Texts);
    }

    private void SetGalleryThemeTitle(DesktopDisplayMessage message)
    {
        _galleryThemeTitleMessage = message;
        GalleryThemeTitle = message.Format(Texts);
    }

    /// <summary>
    /// Reformats all six stored messages with the current Texts without changing the keys or
    /// arguments they hold.
    /// </summary>
    private void RefreshCloudCacheTextPresentation()
    {
        LibrarySummary = _librarySummaryMessage.Format(Texts);
        GalleryStatus = _galleryStatusMessage.Format(Texts);
        ProfileStatus = _profileStatusMessage.Format(Texts);
        ProfileDescription = _profileDescriptionMessage.Format(Texts);
        ProfileDisplayName = _profileDisplayNameMessage.Format(Texts);
        GalleryThemeTitle = _galleryThemeTitleMessage.Format(Texts);
    }
}
