/*
 * Drives the design start area of the main window: it keeps online-template visibility, filters
 * and catalog status in step, exposes recent-design and catalog summary values, and routes each
 * way of starting a design into the CAD editor. A template start first tries the built-in local
 * template kinds by id in a fixed order, then a pending template re-edit, and then a local or
 * online preview. A re-edit copies stored parameter values back into the parameter panel and
 * watches SelectedDesignTemplate through a PropertyChanged handler that EndTemplateReedit removes.
 * Resuming an online modeling task shares one cancellation source field with
 * StopModelingTaskWaiting, so a stop request reaches whichever run currently holds it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.DesignTemplates;
using Brinelor.Desktop.Content.Modeling;
using TorviNia.Core.Templates;
using PriraFen.Modeling.Contracts;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Brings filter, source, wizard and catalog state into line with IsOnlineTemplatesVisible. The
    /// value is read once, so every step below sees the same value. A change is detected against
    /// _lastOnlineTemplateVisibility, so repeated calls with an unchanged value only run the
    /// unconditional steps.
    /// </summary>
    internal void RefreshOnlineTemplateVisibility()
    {
        var isVisible = IsOnlineTemplatesVisible;
        // The online filter option is found by the id "v3-online". If no option has that id, the
        // hiding step is skipped.
        var onlineOption = DesignTemplateCategoryFilterOptions.FirstOrDefault(option => option.Id == "v3-online");
        if (onlineOption is not null)
            onlineOption.IsVisible = false;
        // Falls back to the first filter option when the online filter is selected. Indexing at 0
        // requires the options list to be non-empty.
        if (SelectedDesignTemplateCategoryFilter?.Id == "v3-online")
            SelectedDesignTemplateCategoryFilter = DesignTemplateCategoryFilterOptions[0];
        if (_lastOnlineTemplateVisibility != isVisible)
        {
            _lastOnlineTemplateVisibility = isVisible;
            // The refresh-attempt flag is cleared with an atomic write on every visibility change,
            // in either direction.
            Interlocked.Exchange(ref _designCatalogRefreshAttempted, 0);
            if (isVisible)
            {
                // When the templates become visible, the catalog is marked not ready and the
                // loading status and notice are shown.
                IsOnlineTemplateCatalogReady = false;
                SetDesignCatalogStatus("Design.Catalog.Loading");
                HasDesignCatalogNotice = true;
            }
        }
        // Runs on every call while hidden, not only on a change. Each time, the source option goes
        // back to the first entry, the wizard closes, the notice hides and any pending preview
        // image load is cancelled.
        if (!isVisible)
        {
            SelectedDesignTemplateSourceOption = s_designTemplateSourceOptions[0];
            IsOnlineTemplateWizardOpen = false;
            HasDesignCatalogNotice = false;
            _designTemplatePreviewImageCancellation?.Cancel();
        }
        // Raised on every call, so bindings re-read visibility even when it did not change. The
        // filter is then reapplied with the updated selections.
        OnPropertyChanged(nameof(IsOnlineTemplatesVisible));
        ApplyDesignTemplateFilter();
    }

    /// <summary>
    /// Recomputed on each read. It returns the four most recently opened projects, newest first.
    /// Fewer than four projects yields all of them, and an empty list yields an empty array.
    /// </summary>
    public IReadOnlyList<RecentCadDesignProject> RecentDesignCards =>
        RecentCadDesigns
            .OrderByDescending(project => project.LastOpenedUtc)
            .Take(4)
            .ToArray();

    public bool IsDesignHubVisible => !IsDesignEditorOpen;
    public bool HasRecentDesigns => RecentCadDesigns.Count > 0;
    public bool HasNoRecentDesigns => !HasRecentDesigns;
    /// <summary>
    /// Formats the hub summary from the total number of catalog entries and the number of open
    /// ones. For example, 12 entries with 5 open pass 12 and 5 to the text.
    /// </summary>
    public string DesignHubSummary => Texts.Format(
        "Design.Series.HubSummary",
        DesignSeriesCatalog.Entries.Count,
        DesignSeriesCatalog.Entries.Count(entry => entry.IsOpen));
    /// <summary>
    /// Computed on each read from the filtered card list, like the two flags below. Zero cards
    /// makes HasNoFilteredDesignTemplates true.
    /// </summary>
    public string DesignTemplateCatalogSummary => Texts.Format("Template.CatalogSummary", FilteredDesignTemplateCards.Count);
    public bool HasFilteredDesignTemplates => FilteredDesignTemplateCards.Count > 0;
    public bool HasNoFilteredDesignTemplates => !HasFilteredDesignTemplates;

    /// <summary>
    /// Loads recent designs from the store, replaces the list, updates the store status and then
    /// refreshes online dependencies, in that order. Cancellation at either await stops the steps
    /// after it.
    /// </summary>
    public async Task RefreshRecentCadDesignsAsync(CancellationToken cancellationToken = default)
    {
        ReplaceRecentDesigns(await _recentCadDesignStore.LoadAsync(cancellationToken));
        SetRecentDesignStoreStatus();
        await TryRefreshOnlineDesignDependenciesAsync(cancellationToken);
    }

    public async Task StartNewCadDesignAsync(bool discardUnsavedChanges, CancellationToken cancellationToken = default)
    {
        // Runs before the editor flag changes, so if it throws, nothing here has been modified.
        EnsureCadReplacementAllowed(discardUnsavedChanges);
        // The previous flag is saved so that a failed creation can restore it. The editor is shown
        // before creation starts.
        var wasDesignEditorOpen = IsDesignEditorOpen;
        IsDesignEditorOpen = true;
        try
        {
            await CadEditor.CreateNewDesignAsync(cancellationToken, discardUnsavedChanges);
        }
        catch
        {
            // Restores the flag and rethrows, so the status and log entry below follow only a
            // successful creation.
            IsDesignEditorOpen = wasDesignEditorOpen;
            throw;
        }
        SetRecentDesignStatus("Cad.Status.EmptyProjectCreated");
        await TryWriteApplicationLogAsync(
            "Information",
            "CadDesignCreated",
            "New local CAD design",
            cancellationToken);
    }

    /// <summary>
    /// The template id is passed to each BuiltInLocalTemplateProvider lookup in turn. The first
    /// lookup that yields a value opens the editor, starts that kind with the value and returns, so
    /// this order decides which kind starts. These branches set IsDesignEditorOpen without saving
    /// the previous value.
    /// </summary>
    public async Task StartTemplateCadDesignAsync(DesignTemplateDefinition template, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        // If the editor rejects ordinary geometry, the method returns without opening the editor
        // or setting any status.
        if (CadEditor.RejectOrdinaryGeometry())
            return;
        if (BuiltInLocalTemplateProvider.NameplateStart(template.Id) is { } nameplateKind)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartNameplateAsync(null, cancellationToken, nameplateKind);
            return;
        }
        // The door-sign lookup is matched with a tuple pattern, which takes the nameplate kind and
        // the settings JSON in one step.
        if (BuiltInLocalTemplateProvider.DoorSignStart(template.Id) is var (doorNameplateKind, doorSettingsJson))
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartDoorSignAsync(doorNameplateKind, doorSettingsJson, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.StorageLabelStart(template.Id) is { } storageLabelLength)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartStorageLabelAsync(storageLabelLength, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.StorageBoxStart(template.Id) is { } storageBoxDimension)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartStorageBoxAsync(storageBoxDimension, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.DeskTrayStart(template.Id) is { } deskTrayDimension)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartDeskTrayAsync(deskTrayDimension, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.PenHolderStart(template.Id) is { } penHolderDimension)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartPenHolderAsync(penHolderDimension, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.LiddedBoxStart(template.Id) is { } liddedBoxDimension)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartLiddedBoxAsync(liddedBoxDimension, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.DeviceStandStart(template.Id) is { } deviceStandSize)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartDeviceStandAsync(deviceStandSize, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.CableOrganizerStart(template.Id) is { } cableOrganizerDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartCableOrganizerAsync(cableOrganizerDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.CableWinderStart(template.Id) is { } cableWinderDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartCableWinderAsync(cableWinderDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.HeadphoneStandStart(template.Id) is { } headphoneStandDepth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartHeadphoneStandAsync(headphoneStandDepth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.SoapDishStart(template.Id) is { } soapDishWidth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartSoapDishAsync(soapDishWidth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.SpongeRackStart(template.Id) is { } spongeRackLength)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartSpongeRackAsync(spongeRackLength, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.ToothbrushRackStart(template.Id) is { } toothbrushRackLength)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartToothbrushRackAsync(toothbrushRackLength, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.BagClipStart(template.Id) is { } bagClipDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartBagClipAsync(bagClipDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.LightHookStart(template.Id) is { } lightHookDepth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartLightHookAsync(lightHookDepth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.KnobPullStart(template.Id) is { } knobPullLength)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartKnobPullAsync(knobPullLength, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.TubeCapStart(template.Id) is { } tubeCapDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartTubeCapAsync(tubeCapDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.ShimWedgeStart(template.Id) is { } shimWedgeLength)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartShimWedgeAsync(shimWedgeLength, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.PlantLabelStart(template.Id) is { } plantLabelLength)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartPlantLabelAsync(plantLabelLength, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.PlanterStart(template.Id) is { } planterDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartPlanterAsync(planterDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.PlantClipStart(template.Id) is { } plantClipWidth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartPlantClipAsync(plantClipWidth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.FlowerFrogStart(template.Id) is { } flowerFrogDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartFlowerFrogAsync(flowerFrogDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.PictureFrameStart(template.Id) is { } pictureFrameSize)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartPictureFrameAsync(pictureFrameSize, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.HolidayPendantStart(template.Id) is { } holidayPendantDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartHolidayPendantAsync(holidayPendantDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.PatternCoasterStart(template.Id) is { } patternCoasterDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartPatternCoasterAsync(patternCoasterDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.PhotoPlaqueStart(template.Id) is { } photoPlaqueWidth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartPhotoPlaqueAsync(photoPlaqueWidth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.CookieCutterStart(template.Id) is { } cookieCutterDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartCookieCutterAsync(cookieCutterDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.HandStampStart(template.Id) is { } handStampWidth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartHandStampAsync(handStampWidth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.StencilStart(template.Id) is { } stencilWidth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartStencilAsync(stencilWidth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.EmbossToolStart(template.Id) is { } embossToolDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartEmbossToolAsync(embossToolDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.NapkinRingStart(template.Id) is { } napkinRingDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartNapkinRingAsync(napkinRingDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.BookmarkStart(template.Id) is { } bookmarkWidth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartBookmarkAsync(bookmarkWidth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.BearingHousingStart(template.Id) is { } bearingHousingDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartBearingHousingAsync(bearingHousingDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.BushingStart(template.Id) is { } bushingDiameter)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartBushingAsync(bushingDiameter, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.SplitCollarStart(template.Id) is { } splitCollarWidth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartSplitCollarAsync(splitCollarWidth, cancellationToken);
            return;
        }
        if (BuiltInLocalTemplateProvider.DeskPlateStart(template.Id) is { } deskPlateWidth)
        {
            IsDesignEditorOpen = true;
            await CadEditor.StartDeskPlateAsync(deskPlateWidth, cancellationToken);
            return;
        }
        // Reached only when no built-in kind matched. If this template is the one being re-edited
        // and the editor still holds a re-edit, the current parameter values preview into it. If
        // the editor's re-edit is gone, the re-edit state is ended and the normal preview below
        // runs.
        if (_templateReeditTemplate is not null && template.Id == _templateReeditTemplate.Id)
        {
            if (CadEditor.ActiveTemplateReedit is null)
            {
                EndTemplateReedit();
            }
            else
            {
                IsDesignEditorOpen = true;
                await CadEditor.PreviewTemplateReeditAsync(template, GetDesignTemplateParameterValues(), cancellationToken);
                SetDesignStatus("Design.Action.TemplateReeditPreview", template);
                return;
            }
        }

        var wasDesignEditorOpen = IsDesignEditorOpen;
        IsDesignEditorOpen = true;
        try
        {
            // A contract with OnlineExecution whose PreferLocalExecution is false takes the online
            // preview. A null OnlineExecution or a true flag previews locally with the current
            // parameter values.
            if (template.Contract.OnlineExecution is { PreferLocalExecution: false })
                await PreviewOnlineTemplateAsync(template, cancellationToken);
            else
                await CadEditor.PreviewTemplateDesignAsync(template, GetDesignTemplateParameterValues(), cancellationToken);
        }
        catch
        {
            IsDesignEditorOpen = wasDesignEditorOpen;
            throw;
        }
        // The insert mode is read after the preview completes. ReplaceCurrent selects the
        // PreviewAdd text keys, and any other mode selects the PreviewReplace keys.
        var creatingNewDesign = CadEditor.SelectedTemplateInsertModeOption.Mode is
            CadTemplateInsertMode.ReplaceCurrent;
        SetDesignStatus(creatingNewDesign ? "Design.Action.PreviewAdd" : "Design.Action.PreviewReplace", template);
        SetRecentDesignStatus(creatingNewDesign ? "Design.Recent.PreviewAdd" : "Design.Recent.PreviewReplace", template);
    }


    /// <summary>
    /// Opens the parameter panel filled with the values of the item the editor is re-editing, and
    /// links the re-edit to the matching catalog template.
    /// </summary>
    [RelayCommand]
    private void EditItemTemplateParameters()
    {
        // Ending the re-edit first removes any earlier handler, so the subscription added below is
        // never attached twice.
        EndTemplateReedit();
        var reedit = CadEditor.BeginTemplateReedit();
        if (reedit is null)
            return;
        // The match is made by the contract catalog key, not the template id, and the first match
        // wins.
        var template = DesignTemplates.FirstOrDefault(item => item.Contract.CatalogKey == reedit.Definition.CatalogKey);
        if (template is null)
        {
            // With no catalog match, the editor's re-edit is cleared so it does not stay active
            // without a template.
            CadEditor.ClearTemplateReedit();
            SetDesignStatus("Design.Action.TemplateReeditMissing");
            return;
        }
        _templateReeditTemplate = template;
        // The handler is attached before SelectedDesignTemplate is set. Because the new selection
        // has the re-edit template's id, the handler leaves the re-edit in place.
        PropertyChanged += OnTemplateReeditPropertyChanged;
        SelectedDesignTemplate = template;
        // Copies stored values onto the parameters of the newly selected template. Parameters with
        // no stored value keep their current value, and value kinds not listed here are ignored.
        // Number, integer and range values all write NumericValue, while text and color values
        // both write TextValue.
        foreach (var parameter in DesignTemplateParameters)
        {
            if (!reedit.Parameters.TryGetValue(parameter.Id, out var value))
                continue;
            switch (value)
            {
                case TemplateNumberValue number:
                    parameter.NumericValue = number.Value;
                    break;
                case TemplateIntegerValue integer:
                    parameter.NumericValue = integer.Value;
                    break;
                case TemplateRangeValue range:
                    parameter.NumericValue = range.Value;
                    break;
                case TemplateTextValue text:
                    parameter.TextValue = text.Value;
                    break;
                case TemplateColorValue color:
                    parameter.TextValue = color.Value;
                    break;
                case TemplateEnumValue selection:
                    parameter.SelectedOption = selection.Value;
                    break;
                case TemplateBooleanValue flag:
                    parameter.BooleanValue = flag.Value;
                    break;
            }
        }

        // Parameter visibility is recomputed only after every value has been restored, so it sees
        // the final values.
        UpdateDesignTemplateParameterVisibility();
        // The flag is true only while the panel opens. It is cleared in finally even if a handler
        // of the visibility change throws, so it cannot stay set.
        _openingTemplateReeditDialog = true;
        try { IsDesignTemplateParametersVisible = true; } finally { _openingTemplateReeditDialog = false; }
        SetDesignStatus("Design.Action.TemplateReeditOpened", template);
    }

    /// <summary>
    /// Ends the re-edit when the selection moves to null or to a template with a different id.
    /// Changes to any other property are ignored.
    /// </summary>
    private void OnTemplateReeditPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName != nameof(SelectedDesignTemplate))
            return;
        if (_templateReeditTemplate is null || SelectedDesignTemplate?.Id != _templateReeditTemplate.Id)
            EndTemplateReedit();
    }

    /// <summary>
    /// Can be called with no re-edit active. Removing a handler that is not attached has no effect,
    /// and the field and the editor's re-edit are cleared as usual.
    /// </summary>
    private void EndTemplateReedit()
    {
        PropertyChanged -= OnTemplateReeditPropertyChanged;
        _templateReeditTemplate = null;
        CadEditor.ClearTemplateReedit();
    }

    /// <summary>
    /// Does nothing if no resume run holds a cancellation source. Otherwise it cancels that source
    /// and reports the stop. The field is not cleared here; the run's finally block does that.
    /// </summary>
    public void StopModelingTaskWaiting()
    {
        if (_modelingTaskCancellation is null)
            return;
        _modelingTaskCancellation.Cancel();
        SetModelingTaskStatus("Modeling.Status.WaitingStopped");
    }

    public async Task ResumeMostRecentModelingTaskAsync(CancellationToken cancellationToken = default)
    {
        // All three components are required. Without them, InvalidOperationException is thrown
        // before any state changes.
        if (_designTemplateExecutionCoordinator is null || _modelingTaskJournalStore is null || _onlineGeneratedMeshImporter is null)
        {
            throw new InvalidOperationException("在线建模恢复组件尚未注册。");
        }
        var (snapshot, token, _, fingerprint) = GetOnlineModelingIdentity();
        // The region comes from the snapshot and falls back to the selected account region when
        // the snapshot has none.
        var region = DesktopModelingRegion.FromAccountRegion(snapshot.Region ?? SelectedAccountRegion);
        // Picks the entry with the latest SubmittedAt for this region and account fingerprint,
        // comparing the fingerprint case-insensitively. Its last status must be queued, preparing
        // or executing. If no entry matches, the method throws.
        var entry = (await _modelingTaskJournalStore.LoadAsync(cancellationToken))
            .Where(item => item.Region == region && item.AccountFingerprint.Equals(fingerprint, StringComparison.OrdinalIgnoreCase)
                && item.LastStatus is ModelingStatus.Queued or ModelingStatus.Preparing or ModelingStatus.Executing)
            .OrderByDescending(item => item.SubmittedAt)
            .FirstOrDefault() ?? throw new InvalidOperationException("当前账号没有可恢复的在线建模任务。");
        // The template must still be in DesignTemplates by id and must carry an online execution
        // contract. Otherwise InvalidDataException is thrown.
        var template = DesignTemplates.FirstOrDefault(item => item.Id == entry.TemplateId)
            ?? throw new InvalidDataException("恢复记录引用的模板已不在当前白名单目录中。");
        var execution = template.Contract.OnlineExecution
            ?? throw new InvalidDataException("恢复记录引用的模板缺少在线执行合同。");
        // The importer receives a copy of the contract with availability set to Available. The
        // catalog template's own contract is left unchanged.
        var readyDefinition = template.Contract with { OnlineExecution = execution with { Availability = OnlineTemplateAvailability.Available } };
        // The linked source is cancelled when the caller's token is cancelled or when
        // StopModelingTaskWaiting cancels it. The using declaration disposes it when the method
        // exits.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A previous source still held here is cancelled before replacement, and its own run
        // disposes it. Cancel on a disposed source throws, so the field must never point at one
        // that a finished run already disposed.
        _modelingTaskCancellation?.Cancel();
        _modelingTaskCancellation = linked;
        // Stays true for the whole run and is reset in finally whether the run succeeds, fails or
        // is cancelled.
        IsModelingTaskActive = true;
        SetModelingTaskStatus("Modeling.Status.Resuming", template.Name);
        try
        {
            var contract = await _designTemplateExecutionCoordinator.ResumeAsync(entry, region, fingerprint, token, linked.Token);
            // A missing result throws InvalidDataException inside the try block, so the finally
            // block still resets the task state.
            var proposal = await _onlineGeneratedMeshImporter.ImportAsync(readyDefinition, contract.Result ?? throw new InvalidDataException("恢复的在线任务没有可导入结果。"), new TemplateGenerationContext(110, 120, true, 1, "unversioned"), linked.Token);
            SelectedDesignTemplate = template;
            IsDesignEditorOpen = true;
            // Forcing ReplaceCurrent mode before the preview means the restored result replaces
            // the current design.
            CadEditor.SelectTemplateInsertMode(CadTemplateInsertMode.ReplaceCurrent);
            await CadEditor.PreviewExternalTemplateDesignAsync(template, proposal, linked.Token);
            SetModelingTaskStatus("Modeling.Status.RestoredPreview");
            SetDesignStatus("Design.Action.PreviewRestored", template);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested)
        {
            // Reached only when the linked source was cancelled, by the caller or by a stop
            // request. Other exceptions pass straight to finally and set no status here.
            SetModelingTaskStatus("Modeling.Status.WaitingStoppedAgain");
            throw;
        }
        finally
        {
            IsModelingTaskActive = false;
            // The field is cleared only if it still points at this run's source, so a newer run
            // that replaced it keeps its own.
            if (ReferenceEquals(_modelingTaskCancellation, linked))
                _modelingTaskCancellation = null;
            // CancellationToken.None is passed so the recovery state is still refreshed after a
            // cancelled or failed run.
            await RefreshModelingTaskRecoveryStateAsync(CancellationToken.None);
        }
    }

    [RelayCommand]
    private void DismissModelingTaskNotice()
    {
        // Sets the dismissed flag; no code in this method clears it.
        IsModelingTaskNoticeDismissed = true;
    }
}
