/*
 * Resets application settings, switches pages and device sub-views, and loads the profile page's
 * cloud data for the main window. Navigation goes through NavigateAsync, which checks whether the
 * page is allowed. ApplyNavigationState then sets the page flags and makes exactly one page view
 * model active, and page activation runs after that. Profile loading goes from the refresh command
 * through its core method into the count and model loaders. After each await, these methods
 * compare the captured account with the current one, and check _profileModelGeneration and the
 * selected tab, so late results for another account or tab are dropped. The settings reset raises
 * two suppression flags while it copies stored values back into view-model properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Resets application settings to product defaults without changing account state.
    /// </summary>
    /// <param name="cancellationToken">Cancels the reset operation.</param>
    [RelayCommand]
    private async Task ResetApplicationSettingsAsync(CancellationToken cancellationToken)
    {
        // Only I/O, access, argument and invalid-operation exceptions are caught and reported as a
        // failed reset; any other exception propagates to the command.
        try
        {
            // Pending settings writes are flushed first, so they land before the reset values are
            // written rather than after them.
            await FlushApplicationSettingsPersistenceAsync();
            // The with expression copies the current settings and overrides only the listed
            // fields; every setting not named here keeps its stored value.
            await _applicationSettingsStore.UpdateAsync(
                current => current with
                {
                    LanguageCode = null,
                    Theme = DesktopThemePreference.Light,
                    UiScale = DesktopUiScalePreference.Scale100,
                    StartupPage = DesktopStartupPage.Home,
                    IsNavigationCollapsed = false,
                    SlicingPreparePanelWidthDip = 352d,
                    CuraRuntimeId = null,
                    OrcaRuntimeId = null,
                    AutoSaveSlicingProjects = true,
                    AutoOpenRecentSlicingProject = true,
                    AutomaticPrintPreparationChecksEnabled = true,
                    AutomaticMeshDiagnosisEnabled = true,
                    AutomaticLocalDeviceDiscoveryEnabled = true,
                    PrintQueueEnabled = true,
                    DebugGpuRenderingEnabled = true,
                    RenderingMode = DesktopRenderingModePreference.Automatic,
                    InvertViewportHorizontalRotation = false,
                    InvertViewportVerticalRotation = false,
                    InvertViewportWheelZoom = false
                },
                cancellationToken);
            // The UI is rebuilt from what the store reports after the update, not from the literal
            // values above.
            var resetSettings = _applicationSettingsStore.Load();
            LanguageSettings.RefreshFromSavedSettings();
            RestoreLayoutPreferences(resetSettings);
            // First throws InvalidOperationException when no option matches; the exception filter
            // catches it, and the reset is then reported as failed.
            SelectedThemeOption = ThemeOptions.First(
                option => option.Value == resetSettings.Theme);
            SelectedUiScaleOption = UiScaleOptions.First(
                option => option.Value == resetSettings.UiScale);
            // The startup options are rebuilt before selecting one, because which pages are
            // offered depends on account mode and gallery policy.
            RefreshStartupPageOptions();
            SelectedStartupPageOption = StartupPageOptions.First(
                option => option.Value == resetSettings.StartupPage);
            // While this flag is set, the assignments below only mirror values that are already
            // saved; finally clears the flag even if a setter throws.
            _suppressImmediateApplicationSettingsPersistence = true;
            try
            {
                AutoSaveSlicingProjects = resetSettings.AutoSaveSlicingProjects;
                AutoOpenRecentSlicingProject = resetSettings.AutoOpenRecentSlicingProject;
                AutomaticPrintPreparationChecksEnabled =
                    resetSettings.AutomaticPrintPreparationChecksEnabled;
                AutomaticMeshDiagnosisEnabled =
                    resetSettings.AutomaticMeshDiagnosisEnabled;
                AutomaticLocalDeviceDiscoveryEnabled =
                    resetSettings.AutomaticLocalDeviceDiscoveryEnabled;
                PrintQueueEnabled = resetSettings.PrintQueueEnabled;
                RenderingMode = resetSettings.RenderingMode;
                InvertViewportHorizontalRotation =
                    resetSettings.InvertViewportHorizontalRotation;
                InvertViewportVerticalRotation =
                    resetSettings.InvertViewportVerticalRotation;
                InvertViewportWheelZoom = resetSettings.InvertViewportWheelZoom;
            }
            finally
            {
                _suppressImmediateApplicationSettingsPersistence = false;
            }

            // With the flag set, the Orca runtime is re-resolved with a null id. If there is no
            // runtime catalog, the selection becomes null. The Cura runtime selection is not
            // touched here.
            _updatingRuntimeSelection = true;
            try
            {
                SelectedOrcaRuntime = _runtimeCatalog?.Resolve(SlicerEngineKind.Orca, null);
            }
            finally
            {
                _updatingRuntimeSelection = false;
            }

            RefreshSlicerInstallation();
            _themeService.Apply(resetSettings.Theme, resetSettings.UiScale);
            // The log detail is a fixed text rather than built from resetSettings.
            await TryWriteApplicationLogAsync(
                "Information",
                "ApplicationSettingsReset",
                "Theme=Light;StartupPage=Home",
                cancellationToken);
            SetApplicationSettingsStatus(
                DesktopDisplayMessage.Resource("Settings.Application.Status.ResetComplete"));
            RefreshDesktopDiagnostics();
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException)
        {
            SetApplicationSettingsStatus(
                DesktopDisplayMessage.Resource("Settings.Application.Status.ResetFailed"));
        }
    }

    /// <summary>
    /// Navigates to a known home or placeholder page.
    /// </summary>
    [RelayCommand]
    private async Task NavigateAsync(string page, CancellationToken cancellationToken)
    {
        // Navigation requests that arrive during disposal or close preparation are ignored.
        if (_isDisposing || IsClosePreparationRunning)
        {
            return;
        }

        // A disallowed key falls back to the design page; for example, "library" with the gallery
        // disabled opens design instead.
        if (!IsPageAllowed(page))
        {
            page = "design";
        }

        // The navigation state is applied first, so CurrentPageViewModel already refers to the new
        // page when it is activated.
        ApplyNavigationState(page);
        await CurrentPageViewModel.ActivateAsync(cancellationToken);
        if (page == "device")
        {
            // The Wi-Fi scan starts only after the device page has finished activating.
            StartAutomaticWifiScan();
        }

        if (page == "slice" && !IsWorkspaceLoading)
        {
            // V1003: 用户明确进入切片页时，才恢复上次应用记忆的切片项目。
            if (!await TryAutoOpenRecentSlicingProjectAsync(cancellationToken))
            {
                // The first-use demo is set up only when no recent slicing project was opened.
                await EnsureSlicingFirstUseDemoAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// Switches the selected printer detail page without triggering another device refresh.
    /// </summary>
    /// <param name="section">The selected section key.</param>
    /// <param name="cancellationToken">Cancels pending data refresh work.</param>
    [RelayCommand]
    private async Task SelectDeviceSectionAsync(string section, CancellationToken cancellationToken)
    {
        // Keys outside the five known sections are ignored and leave the current section
        // unchanged.
        if (section is not ("status" or "tasks" or "files" or "filament" or "management"))
        {
            return;
        }

        SelectedDeviceSection = section;
        if (section == "tasks")
        {
            // With the print queue disabled, the tasks section is forced back to the legacy views
            // before the job ledger is refreshed.
            if (!PrintQueueEnabled)
            {
                IsDeviceQueueTabSelected = false;
            }
            await RefreshJobLedgerAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Switches the device-section content between legacy task views and the aligned fleet queue.
    /// </summary>
    /// <param name="tab">The selected task content tab.</param>
    /// <param name="cancellationToken">Cancels pending queue refresh work.</param>
    [RelayCommand]
    private async Task SelectDeviceTaskTabAsync(string tab, CancellationToken cancellationToken)
    {
        // The queue tab is chosen only when the print queue is enabled and the key is exactly
        // "queue" (ordinal, so case-sensitive). Any other key selects the legacy views. The ledger
        // is refreshed on every call.
        IsDeviceQueueTabSelected = PrintQueueEnabled && string.Equals(tab, "queue", StringComparison.Ordinal);
        await RefreshJobLedgerAsync(cancellationToken);
    }

    /// <summary>
    /// Switches between local persisted devices and signed-in account devices.
    /// </summary>
    /// <param name="scope">Either <c>local</c> or <c>cloud</c>.</param>
    [RelayCommand]
    private void SelectDeviceCatalog(string scope)
    {
        // The cloud catalog can be selected only in account mode; any other scope, or local mode,
        // selects the local catalog.
        IsCloudDeviceCatalogSelected = IsAccountMode && string.Equals(scope, "cloud", StringComparison.Ordinal);
    }

    /// <summary>
    /// Disconnects the selected device without deleting either device cache.
    /// </summary>
    [RelayCommand]
    private void DisconnectSelectedPrinter()
    {
        // While a USB print is active, this command only shows the USB print details and changes
        // no connection state.
        if (IsUsbPrintActive)
        {
            ShowUsbPrintDetails();
            return;
        }

        // Disconnecting cancels any pending connection attempt and clears the locked target and
        // confirmation. The selected printer stays selected, and the target summary still names
        // it.
        _startupPrinterSelectionOverridden = true;
        _printerConnectionCancellation?.Cancel();
        LockedPrintTarget = null;
        IsPrinterConnectionConfirmed = false;
        var selectedPrinter = SelectedManagedPrinter;
        if (selectedPrinter is not null)
        {
            SetSendTargetSummaryText(
                "Send.Runtime.Target.Selected",
                selectedPrinter.DisplayName);
        }
        else
        {
            SetSendTargetSummaryText("Send.Runtime.Device.NotSelected");
        }
        SetProtocolStatus("Device.Protocol.SessionDisconnected");
    }

    /// <summary>
    /// Restores the device managed by the current print when the user previously switched devices.
    /// </summary>
    [RelayCommand]
    private void ReturnToCurrentDevice()
    {
        // Nothing changes when no printer is managed by the current print.
        if (CurrentManagedPrinter is { } currentPrinter)
        {
            SelectedManagedPrinter = currentPrinter;
        }
    }

    /// <summary>
    /// Opens the device-addition dialog on its LAN tab.
    /// </summary>
    [RelayCommand]
    private void OpenAddDeviceDialog()
    {
        SelectedAddDeviceTab = "lan";
        IsAddDeviceDialogOpen = true;
    }

    /// <summary>
    /// Closes the device-addition dialog.
    /// </summary>
    [RelayCommand]
    private void CloseAddDeviceDialog()
    {
        IsAddDeviceDialogOpen = false;
    }

    /// <summary>
    /// Selects a tab inside the device-addition dialog.
    /// </summary>
    /// <param name="tab">The <c>lan</c>, <c>usb</c>, or <c>provisioning</c> tab key.</param>
    [RelayCommand]
    private void SelectAddDeviceTab(string tab)
    {
        // Unknown tab keys are ignored, so the dialog keeps its current tab.
        if (tab is "lan" or "usb" or "provisioning")
        {
            SelectedAddDeviceTab = tab;
        }
    }

    /// <summary>
    /// Sets every page flag, toggles realtime monitoring and the live camera, and switches the
    /// active page view model for the given key. Any unknown key maps to the placeholder page.
    /// </summary>
    private void ApplyNavigationState(string page)
    {
        CurrentPage = page;
        IsSlicingPage = page == "slice";
        // The device flag also covers the queue and history pages, so those pages share the device
        // layout.
        IsDevicePage = page is "device" or "queue" or "history";
        // Realtime printer monitoring runs only while the device page itself is shown, not on
        // queue or history.
        _printerManager.SetRealtimeMonitoring(page == "device");
        if (page != "device" && IsDeviceLiveCameraOpen)
        {
            // Stopping the camera is started without being awaited, so navigation does not wait
            // for the camera to close.
            _ = StopDeviceLiveCameraAsync(
                DesktopDisplayMessage.Resource("Device.LiveCamera.Closed"));
        }
        IsQueuePage = page == "queue";
        IsHistoryPage = page == "history";
        IsHomePage = page == "home";
        IsLibraryPage = page == "library";
        IsDesignPage = page == "design";
        IsAcademyPage = page == "academy";
        IsProfilePage = page == "profile";
        IsSettingsPage = page == "settings";
        // The placeholder flag is set only when no other flag matched; for example, "test" lands
        // here.
        IsPlaceholderPage = !IsSlicingPage && !IsDevicePage && !IsQueuePage && !IsHistoryPage &&
            !IsHomePage && !IsLibraryPage && !IsDesignPage && !IsAcademyPage &&
            !IsProfilePage && !IsSettingsPage;
        // Every page is deactivated first and the chosen one activated last. Because the switch
        // returns only pages from EnumeratePages, exactly one page ends up active.
        foreach (var pageViewModel in EnumeratePages())
        {
            pageViewModel.IsActive = false;
        }

        CurrentPageViewModel = page switch
        {
            "home" => HomePage,
            "library" => LibraryPage,
            "design" => DesignPage,
            "slice" => SlicingPage,
            "device" => DevicePage,
            "queue" => QueuePage,
            "history" => HistoryPage,
            "academy" => AcademyPage,
            "profile" => ProfilePage,
            "settings" => SettingsPage,
            _ => PlaceholderPage
        };
        CurrentPageViewModel.IsActive = true;
        PlaceholderTitle = "Brinelor Desktop";
    }

    /// <summary>
    /// Yields all eleven page view models, including the placeholder, so they can be deactivated
    /// together.
    /// </summary>
    private IEnumerable<DesktopPageViewModel> EnumeratePages()
    {
        yield return HomePage;
        yield return LibraryPage;
        yield return DesignPage;
        yield return SlicingPage;
        yield return DevicePage;
        yield return QueuePage;
        yield return HistoryPage;
        yield return AcademyPage;
        yield return ProfilePage;
        yield return SettingsPage;
        yield return PlaceholderPage;
    }

    /// <summary>
    /// The refreshes run one after another; the local library refresh is synchronous and runs
    /// before the first await.
    /// </summary>
    internal async Task ActivateHomePageAsync(CancellationToken cancellationToken)
    {
        RefreshLocalLibrary();
        await RefreshJobLedgerAsync(cancellationToken);
        await RefreshRecentCadDesignsAsync(cancellationToken);
        await RefreshRecentSlicingProjectsAsync(cancellationToken);
    }

    internal async Task ActivateLibraryPageAsync(CancellationToken cancellationToken)
    {
        // Library activation is skipped during disposal or close preparation, like navigation
        // itself.
        if (_isDisposing || IsClosePreparationRunning)
        {
            return;
        }

        RefreshLocalLibrary();
        await RefreshGalleryAsync(cancellationToken);
    }

    internal async Task ActivateDesignPageAsync(CancellationToken cancellationToken)
    {
        await CadEditor.InitializeAsync(cancellationToken);
        await RefreshRecentCadDesignsAsync(cancellationToken);
    }

    /// <summary>
    /// This method runs synchronously. It throws at once if cancellation was already requested. It
    /// applies the device catalog's snapshot only when a catalog exists.
    /// </summary>
    internal Task ActivateDevicePageAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var catalog = _printerManager.DeviceCatalog;
        if (catalog is not null)
        {
            ApplyManagedPrinterCatalog(catalog.Snapshot);
        }

        return Task.CompletedTask;
    }

    internal Task ActivateJobsPageAsync(CancellationToken cancellationToken)
    {
        return RefreshJobLedgerAsync(cancellationToken);
    }

    internal async Task ActivateProfilePageAsync(CancellationToken cancellationToken)
    {
        RefreshDesktopAccountPresentation();
        await RefreshProfileAsync(cancellationToken);
    }

    /// <summary>
    /// Refreshes the signed-in user's cloud model summary and avatar.
    /// </summary>
    [RelayCommand]
    private Task RefreshProfileAsync(CancellationToken cancellationToken)
    {
        // Runs through RunProfileOperationAsync, which passes its own token to the core method.
        return RunProfileOperationAsync(RefreshProfileCoreAsync, cancellationToken);
    }

    private async Task RefreshProfileCoreAsync(CancellationToken cancellationToken)
    {
        // Signed-out users see a sign-in hint, and any profile data still shown is cleared.
        if (!IsDesktopAccountAuthenticated)
        {
            ClearProfileData();
            SetProfileStatus("Profile.Status.SignInHint");
            return;
        }

        // The account captured here is re-checked after every await. EnsureProfileAccountCurrent
        // stops the operation once the signed-in account has changed.
        ProfileAccountContext account = CaptureProfileAccount();
        IsProfileBusy = true;
        SetProfileStatus("Profile.Status.Syncing");
        bool restoredCachedProfile = false;
        bool restoredCachedModels = false;
        try
        {
            // Cached profile and models are restored before any network call, so the page shows
            // data early. The two flags decide the error status if the network fails later.
            restoredCachedProfile = await RestoreAccountCloudCacheAsync(cancellationToken);
            EnsureProfileAccountCurrent(account, cancellationToken);
            restoredCachedModels = await RestoreProfileModelsFromCacheAsync(cancellationToken);
            EnsureProfileAccountCurrent(account, cancellationToken);
            Brinelor.Desktop.Accounts.DesktopAccountOperationResult sessionResult =
                await _accountService.EnsureFreshSessionAsync(cancellationToken);
            if (!sessionResult.Succeeded)
            {
                // If the account changed while the session was being checked, the method returns
                // without touching the UI, leaving the newer account's state alone.
                if (account.Generation != _profileAccountGeneration ||
                    (IsDesktopAccountAuthenticated && !IsProfileAccountCurrent(account)))
                {
                    return;
                }

                SetDesktopAccountOperationResult(sessionResult);
                RefreshDesktopAccountPresentation();
                ClearProfileData();
                SetProfileStatus("Profile.Status.SessionExpired");
                return;
            }

            EnsureProfileAccountCurrent(account, cancellationToken);
            var profileTask = _galleryService.GetAccountProfileAsync(cancellationToken);
            var profile = await profileTask;
            EnsureProfileAccountCurrent(account, cancellationToken);
            ApplyAccountProfile(profile);
            // The fetched profile is cached under the captured region and user id only while that
            // account is still current.
            if (IsProfileAccountCurrent(account))
            {
                await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveAccountProfileAsync(
                    account.Region,
                    account.UserId,
                    profile,
                    cancellationToken));
            }

            EnsureProfileAccountCurrent(account, cancellationToken);
            try
            {
                // An avatar download failure is swallowed, but cancellation is rethrown so it
                // reaches the outer cancellation handler.
                var avatarBytes = await _galleryService.DownloadAccountAvatarAsync(profile, cancellationToken);
                EnsureProfileAccountCurrent(account, cancellationToken);
                // Avatar bytes are applied only when non-empty. An empty result with a non-null
                // AvatarUri keeps the current avatar; with no AvatarUri the avatar is cleared.
                if (avatarBytes is { Length: > 0 })
                {
                    SetDesktopAccountAvatar(avatarBytes);
                    if (profile.AvatarUri is not null)
                    {
                        await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveImageAsync(
                            profile.AvatarUri,
                            avatarBytes,
                            cancellationToken));
                    }
                }
                else if (profile.AvatarUri is null)
                {
                    SetDesktopAccountAvatar(null);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // A missing avatar should not hide an otherwise valid profile payload.
            }

            EnsureProfileAccountCurrent(account, cancellationToken);
            // The counts are loaded before the model list, and the account is checked again
            // between the two steps.
            await RefreshProfileModelCountsAsync(cancellationToken);
            EnsureProfileAccountCurrent(account, cancellationToken);
            await LoadProfileModelsAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // The cancelled status is shown only if the same account is still signed in.
            if (IsProfileAccountCurrent(account))
            {
                SetProfileStatus("Profile.Status.Cancelled");
            }
        }
        catch (Exception)
        {
            if (!IsProfileAccountCurrent(account))
            {
                return;
            }

            // For example, when the cached profile was restored but the network failed, the
            // cache-in-use status is shown. When nothing was restored, the profile is reported
            // unavailable. Models are cleared only if none came from the cache.
            SetProfileStatus(restoredCachedProfile || restoredCachedModels
                ? "CloudCache.Status.NetworkFailedUsingCache"
                : "Profile.Status.Unavailable");
            if (!restoredCachedModels)
            {
                ClearProfileModels();
            }
        }
        finally
        {
            // The busy flag is cleared and the empty-list state re-raised on every path, including
            // the early returns above.
            IsProfileBusy = false;
            OnPropertyChanged(nameof(IsProfileModelListEmpty));
        }
    }

    /// <summary>
    /// Switches the user's personal model list between uploaded and saved collection content.
    /// </summary>
    /// <param name="tab">The target tab key.</param>
    [RelayCommand]
    private Task SelectProfileModelTabAsync(string tab, CancellationToken cancellationToken)
    {
        return RunProfileOperationAsync(
            operationToken => SelectProfileModelTabCoreAsync(tab, operationToken),
            cancellationToken);
    }

    private async Task SelectProfileModelTabCoreAsync(string tab, CancellationToken cancellationToken)
    {
        // Parsing ignores case, so "collection" is accepted. Enum.TryParse also accepts numeric
        // strings such as "7", which IsDefined then rejects when no member has that value.
        if (!Enum.TryParse(tab, ignoreCase: true, out DesktopProfileModelTab selectedTab) ||
            !Enum.IsDefined(selectedTab))
        {
            SetProfileStatus("Profile.Status.InvalidTab");
            return;
        }

        // The new tab is stored and its three flags are re-raised even when the user is signed
        // out.
        SelectedProfileModelTab = selectedTab;
        OnPropertyChanged(nameof(IsProfilePersonalTab));
        OnPropertyChanged(nameof(IsProfileSharedTab));
        OnPropertyChanged(nameof(IsProfileCollectionTab));

        if (!IsDesktopAccountAuthenticated)
        {
            ClearProfileModels();
            SetProfileStatus("Profile.Status.SignInRequired");
            return;
        }

        ProfileAccountContext account = CaptureProfileAccount();
        IsProfileBusy = true;
        bool restoredCachedModels = false;
        try
        {
            // 用户显式切换分类时优先查看本地副本；网络完成后再用最新结果覆盖。
            restoredCachedModels = await RestoreProfileModelsFromCacheAsync(cancellationToken);
            EnsureProfileAccountCurrent(account, cancellationToken);
            await LoadProfileModelsAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            if (IsProfileAccountCurrent(account))
            {
                SetProfileStatus("Profile.Status.ModelLoadCancelled");
            }
        }
        catch (Exception)
        {
            if (!IsProfileAccountCurrent(account))
            {
                return;
            }

            // Cached models stay visible when the network load fails; the list is cleared only
            // when nothing came from the cache.
            if (restoredCachedModels)
            {
                SetProfileStatus("CloudCache.Status.NetworkFailedUsingCache");
                return;
            }

            ClearProfileModels();
            SetProfileStatus("Profile.Status.ModelsUnavailable");
        }
        finally
        {
            IsProfileBusy = false;
            OnPropertyChanged(nameof(IsProfileModelListEmpty));
        }
    }

    private async Task LoadProfileModelsAsync(CancellationToken cancellationToken)
    {
        // When the gallery is disabled, the list is left untouched.
        if (!DesktopDistributionPolicy.GalleryEnabled)
        {
            return;
        }
        // Account, tab and generation are captured before the request, so a stale response can be
        // recognised afterwards.
        ProfileAccountContext account = CaptureProfileAccount();
        DesktopProfileModelTab tab = SelectedProfileModelTab;
        int generation = _profileModelGeneration;
        using Brinelor.Desktop.Content.DesktopContentLanguageRequest contentRequest =
            _contentLanguageSession.Capture(LanguageCode, cancellationToken);
        string language = contentRequest.LanguageCode;
        // From here on the token from the language request is used instead of the caller's; the
        // request is disposed when the method ends.
        cancellationToken = contentRequest.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();
        // Saved collection rows come from a separate service call.
        Brinelor.Desktop.Content.DesktopGalleryPage page = tab == DesktopProfileModelTab.Collection
            ? await _galleryService.BrowseCollectionAsync(0, GalleryPageSize, cancellationToken, language)
            : await _galleryService.BrowseOwnerAsync(0, GalleryPageSize, cancellationToken, language);
        EnsureProfileAccountCurrent(account, cancellationToken);
        // A page that arrives after the generation or the selected tab changed is dropped without
        // being cached or shown.
        if (generation != _profileModelGeneration || tab != SelectedProfileModelTab)
        {
            return;
        }

        if (IsProfileAccountCurrent(account))
        {
            // The page is cached in the slot for its tab and language, but only while the captured
            // account is current.
            await SaveCacheSafelyAsync(() => tab == DesktopProfileModelTab.Collection
                ? _cloudCacheStore.SaveCollectionPageAsync(account.Region, account.UserId, 0, GalleryPageSize, page, cancellationToken, language)
                : _cloudCacheStore.SaveOwnerPageAsync(account.Region, account.UserId, 0, GalleryPageSize, page, cancellationToken, language));
        }
        EnsureProfileAccountCurrent(account, cancellationToken);
        // The checks are repeated because the cache save awaited in between.
        if (generation != _profileModelGeneration || tab != SelectedProfileModelTab)
        {
            return;
        }

        await ApplyProfileModelPageAsync(page, allowNetworkImages: true, cancellationToken);
    }

    /// <summary>
    /// Builds cards from a gallery page, loads their thumbnails, and only then replaces
    /// ProfileModels with them, so a failed or stale load leaves the current list in place.
    /// </summary>
    private async Task ApplyProfileModelPageAsync(
        Brinelor.Desktop.Content.DesktopGalleryPage page,
        bool allowNetworkImages,
        CancellationToken cancellationToken)
    {
        ProfileAccountContext account = CaptureProfileAccount();
        DesktopProfileModelTab tab = SelectedProfileModelTab;
        int generation = _profileModelGeneration;
        // The shared tab shows only the public models of the page.
        IEnumerable<Brinelor.Desktop.Content.DesktopGalleryItem> visibleItems = SelectedProfileModelTab == DesktopProfileModelTab.Shared
            ? page.Items.Where(item => item.IsPublic)
            : page.Items;
        // The cards are created before the thumbnails load, so they must be disposed on every
        // failure path.
        DesktopGalleryCardViewModel[] cards = visibleItems.Select(item => new DesktopGalleryCardViewModel(item)).ToArray();
        try
        {
            await LoadGalleryThumbnailsAsync(cards, allowNetworkImages, cancellationToken);
            EnsureProfileAccountCurrent(account, cancellationToken);
            if (generation != _profileModelGeneration || tab != SelectedProfileModelTab)
            {
                // A stale generation or tab is turned into an OperationCanceledException. Callers
                // then handle it as a cancellation, and the catch below disposes the unused cards.
                throw new OperationCanceledException(
                    "个人模型列表已换代。",
                    cancellationToken);
            }
        }
        catch
        {
            // Any failure disposes every new card before rethrowing, because none of them has been
            // added to ProfileModels yet.
            foreach (var card in cards)
            {
                card.Dispose();
            }
            throw;
        }

        ClearProfileModels();
        foreach (var card in cards)
        {
            ProfileModels.Add(card);
        }

        // For example, a shared tab showing 5 public items out of 20 counts 5. An owner page with
        // TotalCount 120 and 20 cards counts 120. A TotalCount of 0 with 20 cards counts 20.
        _profileModelTotalCount = SelectedProfileModelTab == DesktopProfileModelTab.Shared
            ? cards.Length
            : Math.Max(page.TotalCount, cards.Length);
        SetProfileModelCountStatus(SelectedProfileModelTab);
        RecordFirstProfileModelPage(page);
        OnPropertyChanged(nameof(HasProfileModels));
        OnPropertyChanged(nameof(IsProfileModelListEmpty));
    }

    private async Task RefreshProfileModelCountsAsync(CancellationToken cancellationToken)
    {
        if (!DesktopDistributionPolicy.GalleryEnabled)
        {
            return;
        }
        ProfileAccountContext account = CaptureProfileAccount();
        using Brinelor.Desktop.Content.DesktopContentLanguageRequest contentRequest =
            _contentLanguageSession.Capture(LanguageCode, cancellationToken);
        string language = contentRequest.LanguageCode;
        cancellationToken = contentRequest.CancellationToken;
        cancellationToken.ThrowIfCancellationRequested();
        // Both first pages are requested at the same time. WhenAll waits for both, and the later
        // awaits only read results that are already complete.
        var ownerTask = _galleryService.BrowseOwnerAsync(0, GalleryPageSize, cancellationToken, language);
        var collectionTask = _galleryService.BrowseCollectionAsync(0, GalleryPageSize, cancellationToken, language);
        await Task.WhenAll(ownerTask, collectionTask);
        Brinelor.Desktop.Content.DesktopGalleryPage owner = await ownerTask;
        Brinelor.Desktop.Content.DesktopGalleryPage collection = await collectionTask;
        EnsureProfileAccountCurrent(account, cancellationToken);
        if (IsProfileAccountCurrent(account))
        {
            // Both pages are cached only while the captured account is current, with an account
            // check between the two saves.
            await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveOwnerPageAsync(account.Region, account.UserId, 0, GalleryPageSize, owner, cancellationToken, language));
            EnsureProfileAccountCurrent(account, cancellationToken);
            await SaveCacheSafelyAsync(() => _cloudCacheStore.SaveCollectionPageAsync(account.Region, account.UserId, 0, GalleryPageSize, collection, cancellationToken, language));
        }
        EnsureProfileAccountCurrent(account, cancellationToken);
        ProfileOwnedModelCount = owner.TotalCount;
        // The shared count covers only the public items on the first owner page, not the owner's
        // full total.
        ProfileSharedModelCount = owner.Items.LongCount(item => item.IsPublic);
        ProfileCollectionModelCount = collection.TotalCount;
    }

    internal void ActivateSettingsPage()
    {
        RefreshDesktopAccountPresentation();
        RefreshDesktopDiagnostics();
    }

    private static string ToPageKey(DesktopStartupPage page)
    {
        // Settings and any value not listed here throw ArgumentOutOfRangeException.
        return page switch
        {
            DesktopStartupPage.Home => "home",
            DesktopStartupPage.Library => "library",
            DesktopStartupPage.Design => "design",
            DesktopStartupPage.Slice => "slice",
            DesktopStartupPage.Device => "device",
            DesktopStartupPage.Queue => "queue",
            DesktopStartupPage.History => "history",
            DesktopStartupPage.Academy => "academy",
            DesktopStartupPage.Profile => "profile",
            _ => throw new ArgumentOutOfRangeException(nameof(page))
        };
    }

    private bool IsPageAllowed(string page)
    {
        // For example, "library" needs both the gallery enabled and account mode, "profile" needs
        // account mode, and "test" needs the debug test feature. Any other key, such as
        // "settings", is always allowed.
        return (page != "library" || DesktopDistributionPolicy.GalleryEnabled)
            && (page != "test" || IsDebugTestFeatureEnabled)
            && (IsAccountMode || page is not ("library" or "profile"));
    }

    private void RefreshStartupPageOptions()
    {
        // The previous choice is remembered by value, because Clear drops the old option objects.
        var selected = SelectedStartupPageOption?.Value;
        StartupPageOptions.Clear();
        StartupPageOptions.Add(new DesktopStartupPageOption(
            DesktopStartupPage.Home,
            Texts["Navigation.Home"]));
        // Library is offered only in account mode with the gallery enabled, and Profile only in
        // account mode. Queue, History and Settings are never offered as startup pages.
        if (IsAccountMode && DesktopDistributionPolicy.GalleryEnabled)
        {
            StartupPageOptions.Add(new DesktopStartupPageOption(
                DesktopStartupPage.Library,
                Texts["Navigation.Library"]));
        }
        StartupPageOptions.Add(new DesktopStartupPageOption(
            DesktopStartupPage.Design,
            Texts["Navigation.Design"]));
        StartupPageOptions.Add(new DesktopStartupPageOption(
            DesktopStartupPage.Slice,
            Texts["Navigation.Slice"]));
        StartupPageOptions.Add(new DesktopStartupPageOption(
            DesktopStartupPage.Device,
            Texts["Navigation.Device"]));
        StartupPageOptions.Add(new DesktopStartupPageOption(
            DesktopStartupPage.Academy,
            Texts["Navigation.Academy"]));
        if (IsAccountMode)
        {
            StartupPageOptions.Add(new DesktopStartupPageOption(
                DesktopStartupPage.Profile,
                Texts["Navigation.Profile"]));
        }

        // If the previously chosen page is no longer offered, for example Profile after leaving
        // account mode, the selection becomes null.
        SelectedStartupPageOption = selected is null
            ? null
            : StartupPageOptions.FirstOrDefault(option => option.Value == selected);
    }
}
