/*
 * Builds the output preview for one or more selected design items before they are exported,
 * downloaded or sent to slicing, and records what the later Confirm step uses.
 * PrepareMultiItemOutputAsync takes a snapshot of the session document and resolves the chosen
 * items. It runs eligibility preflight per item and then for the whole set, compiles each item's
 * mesh, places the meshes and validates them off the UI thread. It then runs print checks,
 * pairwise interference checks for downloads, and per-template device and size blocks. A
 * generation counter and a linked cancellation source let a newer call supersede an older one. The
 * _cadOutputPrepared fields are filled only when nothing blocks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Exporting;
using TorviNia.Core.Geometry;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // What the last unblocked output preview stored for Confirm.
    private IReadOnlyList<CadExchangeMesh>? _cadOutputPreparedVisualMeshes;
    /// <summary>
    /// Cleared at the start of every prepare and set only when the preview ends unblocked, together
    /// with the meshes and mode key it was computed with.
    /// </summary>
    private string? _cadOutputPreparedPlacementKey;
    private string? _cadOutputPreparedDeviceKey;
    /// <summary>
    /// Unlike the other prepared fields, this flag is assigned on every run that reaches the layout
    /// stage, blocked or not, and is not cleared at the start.
    /// </summary>
    private bool _cadOutputPreparedLayoutFindings;
    /// <summary>
    /// One field per template kind, each nulled at the start of a prepare and filled from its
    /// matching OutputDevice call only when the preview is not blocked.
    /// </summary>
    private TorviNia.Geometry.Templates.FlowerFrog.FlowerFrogDevice? _cadOutputPreparedFlowerFrogDevice;
    private TorviNia.Geometry.Templates.PictureFrame.PictureFrameDevice? _cadOutputPreparedPictureFrameDevice;
    private TorviNia.Geometry.Templates.HolidayPendant.HolidayPendantDevice? _cadOutputPreparedHolidayPendantDevice;
    private TorviNia.Geometry.Templates.PatternCoaster.PatternCoasterDevice? _cadOutputPreparedPatternCoasterDevice;
    private TorviNia.Geometry.Templates.PhotoPlaque.PhotoPlaqueDevice? _cadOutputPreparedPhotoPlaqueDevice;
    private TorviNia.Geometry.Templates.CookieCutter.CookieCutterDevice? _cadOutputPreparedCookieCutterDevice;
    private TorviNia.Geometry.Templates.HandStamp.HandStampDevice? _cadOutputPreparedHandStampDevice;
    private TorviNia.Geometry.Templates.Stencil.StencilDevice? _cadOutputPreparedStencilDevice;
    private TorviNia.Geometry.Templates.EmbossTool.EmbossToolDevice? _cadOutputPreparedEmbossToolDevice;
    private TorviNia.Geometry.Templates.NapkinRing.NapkinRingDevice? _cadOutputPreparedNapkinRingDevice;
    private TorviNia.Geometry.Templates.Bookmark.BookmarkDevice? _cadOutputPreparedBookmarkDevice;
    private TorviNia.Geometry.Templates.Planter.PlanterDevice? _cadOutputPreparedPlanterDevice;
    private TorviNia.Geometry.Templates.PlantClip.PlantClipDevice? _cadOutputPreparedPlantClipDevice;

    /// <summary>
    /// Cancellation from the caller closes the preview and is rethrown. Cancellation caused by a
    /// newer call is dropped silently. Any other failure inside the try becomes preview error state
    /// instead of an exception.
    /// </summary>
    private async Task PrepareMultiItemOutputAsync(CadOutputIntent intent, CancellationToken cancellationToken)
    {
        // True when no preview is open or the intent differs; re-running the same intent on an
        // open preview keeps the user's current language, receive, pose, name and colour choices.
        var canChangeChoice = !IsCadOutputPreviewOpen || CurrentCadOutputIntent != intent;
        OnPropertyChanged(nameof(HasAssembly));
        if (canChangeChoice) RefreshMultiItemOutputLanguage();
        if (canChangeChoice) RefreshSliceReceiveChoice(intent);
        // Recommended print pose defaults on for STL export, slicing and saving the original mesh,
        // and off for every other intent; a pending output selection keeps whatever value it
        // already set.
        if (canChangeChoice && _pendingOutputSelection is null)
        {
            // The previous flag value is restored rather than cleared, so a caller that already
            // had it raised still has it raised afterwards.
            var updating = _updatingCadOutputItems;
            _updatingCadOutputItems = true;
            try { UseRecommendedPrintPose = intent is CadOutputIntent.ExportStl or CadOutputIntent.SendToSlice or CadOutputIntent.SaveOriginalMesh; }
            finally { _updatingCadOutputItems = updating; }
        }
        // This throw comes before the try, so it reaches the caller directly and happens before
        // the preview is marked open or loading.
        if (!IsCadOutputPreviewOpen && !CanUseItemOutputSnapshot)
            throw new InvalidOperationException("请先结束当前预览再输出物品。");
        CurrentCadOutputIntent = intent;
        InitializeCadOutputName(intent, canChangeChoice);
        OnPropertyChanged(nameof(ShowSliceReceiveChoice));
        ConfigureCadOutputLabels(intent);
        OnPropertyChanged(nameof(CadOutputPlatformText));
        OnPropertyChanged(nameof(HasAssembly));
        // Earlier findings and state are cleared first, so a run that fails part way never shows
        // results from a previous run.
        ResetCadOutputPreviewState();
        CadOutputLayoutFindings = Array.Empty<CadOutputLayoutFinding>();
        OnPropertyChanged(nameof(CadOutputLayoutFindings));
        IsCadOutputPreviewOpen = true;
        IsCadOutputPreviewLoading = true;
        CadOutputPreviewState = CadOutputPreviewState.NotCompiled;
        // The old source is cancelled before it is replaced, so an earlier run still compiling
        // stops at its next token check; the new source is linked to the caller's token, so either
        // side can cancel this run.
        _cadOutputCancellation?.Cancel();
        _cadOutputCancellation?.Dispose();
        _cadOutputCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _cadOutputCancellation.Token;
        // Every later stage checks this generation, and the catch and finally blocks touch shared
        // state only while it is still the newest one.
        var generation = ++_cadOutputGeneration;
        // These trackers feed the catch block: the item being checked becomes the problem item,
        // geometryStarted picks CompileFailed over Ineligible, and documentChecksCompleted decides
        // whether checks are marked as not run.
        Guid? checkingItem = null;
        var geometryStarted = false;
        var documentChecksCompleted = false;
        CadOutputProblemItemId = null;
        try
        {

        // This throw is inside the try, so it becomes a preview error with state Ineligible,
        // because geometry has not started yet.
        if (_session.AuthoringContext.CoordinateFrame != CadCoordinateFrame.CenteredBuildPlateV1)
            throw new InvalidOperationException("物品输出不支持未确认或旧坐标框架；请保留原工程，使用当前坐标工程输出。");
        // All later steps read this snapshot and not _session.Document, and its project id and
        // revision are recorded with the selection and authoring context.
        var snapshot = _session.Document.CreateDetachedSnapshot();
        _cadOutputSourceProjectId = snapshot.ProjectId;
        _cadOutputSourceRevision = snapshot.Revision;
        _cadOutputSourceAuthoringContext = _session.AuthoringContext;
        _cadOutputSourceSelection = snapshot.SelectedObjectIds.ToHashSet();
        UpdateCadOutputItemChoices(snapshot, canChangeChoice);
        _cadOutputLabelSource = snapshot;
        _cadOutputTemplateBlocked = false;
        // Item ids follow the order of _cadOutputChoices, which sets the order of compilation,
        // meshes and file names later on.
        _cadOutputItemIds = _cadOutputChoices.Where(x => x.IsSelected).Select(x => x.Id).ToArray();
        AssemblyOutputSummary = string.Join("\n", _cadOutputChoices.Where(x => x.IsSelected).Select(x => x.Label));
        // With no item selected the preview stays open as Ineligible and returns early; the
        // finally block still clears the loading flag.
        if (_cadOutputItemIds.Length == 0)
        {
            SetCadOutputChecksNotRun();
            ApplyCadOutputNoSelectionTexts();
            HasCadOutputPreviewError = true;
            CanConfirmCadOutputPreview = false;
            CadOutputPreviewState = CadOutputPreviewState.Ineligible;
            return;
        }
        _cadOutputItemDocument = snapshot;
        _cadOutputItemScope = null;
        _cadOutputEffectiveSha256 = null;
        // Every prepared result is cleared before any work, so a failed or blocked run leaves
        // nothing from an earlier run for Confirm to pick up.
        _cadOutputPreparedMeshes = null; _cadOutputPreparedVisualMeshes = null; _cadOutputPreparedModeKey = null; _cadOutputPreparedPlacementKey = null; _cadOutputPreparedDeviceKey = null; _cadOutputPreparedPlanterDevice = null; _cadOutputPreparedPlantClipDevice = null;
        _cadOutputPreparedFlowerFrogDevice = null;
        _cadOutputPreparedPictureFrameDevice = null;
        _cadOutputPreparedHolidayPendantDevice = null;
        _cadOutputPreparedPatternCoasterDevice = null;
        _cadOutputPreparedPhotoPlaqueDevice = null;
        _cadOutputPreparedCookieCutterDevice = null;
        _cadOutputPreparedHandStampDevice = null;
        _cadOutputPreparedStencilDevice = null;
        _cadOutputPreparedEmbossToolDevice = null;
        _cadOutputPreparedNapkinRingDevice = null;
        _cadOutputPreparedBookmarkDevice = null;
        _cadOutputPreparedBearingHousingDevice = null;
        _cadOutputPreparedBushingDevice = null;
        _cadOutputPreparedSplitCollarDevice = null;
        _cadOutputPreparedSplitCollarSources = null; _cadOutputPreparedRecommendedItems = Array.Empty<Guid>();
        ResetCadOutputColorChoice(canChangeChoice);
        _updatingCadOutputItems = true;
        // The pose source is Edit for slicing, outside the assembly editor, or when the snapshot
        // has no assembly, and Assembly otherwise; Single throws unless exactly one listed source
        // matches.
        if (canChangeChoice) SelectedCadItemPoseSource = CadItemPoseSources.Single(x =>
            x.Source == (intent == CadOutputIntent.SendToSlice || !IsAssemblyEditor || snapshot.Assembly is null
                ? DesktopItemPoseSource.Edit : DesktopItemPoseSource.Assembly));
        _updatingCadOutputItems = false;
        OnPropertyChanged(nameof(IsMultiItemOutput));
        OnPropertyChanged(nameof(IsMultiItemStlExport));
        // If the user has not picked an STL mode, a single item gets the mode at index 1 and
        // several items get the mode at index 0.
        if (SelectedCadItemStlMode is null || !_cadItemStlModeChosen)
        {
            _updatingCadOutputItems = true;
            try { SelectedCadItemStlMode = CadItemStlModes[_cadOutputItemIds.Length == 1 ? 1 : 0]; }
            finally { _updatingCadOutputItems = false; }
        }
        // A fresh choice resets placement; otherwise the current placement key is kept when the
        // choices are rebuilt.
        RefreshPlacementChoices(canChangeChoice ? null : SelectedCadItemPlacement?.Key);
        var modeKey = SelectedCadItemStlMode?.Key;
        var placementKey = SelectedCadItemPlacement?.Key;
        // With separate-file output, three selected items give a file count of 3; any other mode
        // gives 1 however many items are chosen.
        var fileCount = IsSeparateFileOutput(intent, modeKey) ? _cadOutputItemIds.Length : 1;
        SetDesignOutputRequestSummary(string.Format(CadTexts["Design.Ui.OutputRequest"],
            string.Join("、", snapshot.Items.Where(item => _cadOutputItemIds.Contains(item.Id)).Select(item => OutputItemName(snapshot, item))),
            fileCount, SelectedCadItemPoseSource?.Label,
            CadItemPlacementChoices.FirstOrDefault(choice => choice.Key == placementKey)?.Label));
        // These gates throw inside the try, so a disallowed batch or template draft shows up as a
        // preview error rather than an exception.
        EnsureNapkinRingBatchAllowed(NkrT("Design.NapkinRing.Target.Output"));
        EnsureBookmarkBatchAllowed(BmkT("Design.Bookmark.Target.Output"));
        EnsureSelectedTemplateDraftAllowed(_cadOutputItemIds.ToHashSet());
        RefreshRecommendedPoseSummary(snapshot);
        var poseSource = SelectedCadItemPoseSource!.Source;
        // Each item is preflighted alone first, so a failure records that item. For items A, B and
        // C, a failing B leaves checkingItem at B, and B becomes the problem item.
        foreach (var id in _cadOutputItemIds)
        {
            checkingItem = id;
            DesktopItemOutputEligibility.Preflight(snapshot, [id], poseSource, ItemOutputUse);
        }
        checkingItem = null;
        // The whole set is checked only after every single item passes, with checkingItem cleared
        // so a set-level failure names no item.
        _cadOutputItemScope = DesktopItemOutputEligibility.Preflight(snapshot, _cadOutputItemIds, poseSource, ItemOutputUse);
        // The second value is true only for separate-file STL export with "center" placement,
        // matching perItemPlacement and center below.
        _cadOutputEffectiveOptions = (UseRecommendedPrintPose,
            IsSeparateFileOutput(intent, modeKey) && intent is CadOutputIntent.ExportStl &&
            placementKey == "center");
        // A third preflight with the effective placement supplies the source hash for the exact
        // output being previewed.
        _cadOutputEffectiveSha256 = DesktopItemOutputEligibility.Preflight(
            snapshot, _cadOutputItemIds, poseSource, ItemOutputUse,
            EffectiveOutputPlacement(snapshot, _cadOutputItemIds, _cadOutputEffectiveOptions))
            .RelevantSourceSha256;
        var meshes = new List<DesktopDesignItemMesh>();
        var recommendedItems = new List<Guid>();
        var visual = new List<CadExchangeMesh>();
        geometryStarted = true;
        // Cancellation is checked before each item and the generation after each, so a superseded
        // run stops between items instead of finishing all of them.
        foreach (var id in _cadOutputItemIds)
        {
            checkingItem = id;
            token.ThrowIfCancellationRequested();
            // Downloads never pass a recommended pose into compilation; when it is on,
            // SeparateRecommendedPoseLayout rearranges the compiled meshes after the loop.
            if (ItemOutputUse == DesktopItemOutputUse.Download)
            {
                var exchange = await _meshCompiler.CompileItemExchangeAsync(snapshot, id, poseSource, token);
                visual.AddRange(exchange);
                // The exchange parts stay apart for OBJ and GLB; the item's mesh for STL and 3MF
                // is its parts united into one solid, so overlapping parts leave no inner faces.
                meshes.Add(await _meshCompiler.CompileItemAsync(snapshot, id, token, poseSource));
            }
            else
            {
                // Items that get a recommended pose are recorded, and that list later feeds the
                // bushing and split collar size blocks and the frozen collar identities.
                var recommended = UseRecommendedPrintPose ? RecommendedPrintPose(snapshot, id) : null;
                if (recommended is not null) recommendedItems.Add(id);
                meshes.Add(await _meshCompiler.CompileItemAsync(snapshot, id, token, poseSource,
                    recommended));
            }
            EnsureCadOutputGenerationCurrent(generation, snapshot);
        }
        if (UseRecommendedPrintPose && ItemOutputUse == DesktopItemOutputUse.Download)
            meshes = SeparateRecommendedPoseLayout(snapshot, meshes);
        var separate = IsSeparateFileOutput(intent, modeKey);
        var perItemPlacement = separate && intent == CadOutputIntent.ExportStl;
        checkingItem = null;
        var center = placementKey == "center";
        // Placement is projected per item for separate STL export, and as one layout otherwise,
        // centred when the key is "center".
        var projected = DesktopMultiItemOutput.ProjectPlacement(meshes, perItemPlacement, center);
        if (ItemOutputUse == DesktopItemOutputUse.Download) RefreshCadOutputColorChoice(snapshot, projected, intent);
        // This runs on a worker thread and does nothing for downloads. Separate files and 3MF
        // validate each mesh on its own. Combined output runs the full independent-item STL export
        // and discards the result, so any exception fails the preview.
        await Task.Run(() =>
        {
            if (ItemOutputUse == DesktopItemOutputUse.Download) return;
            if (separate || intent == CadOutputIntent.Export3mf)
                foreach (var mesh in projected)
                    StlMeshValidator.Validate(mesh.Mesh);
            else StlMeshExporter.ExportIndependentItems(projected.Select(x => x.Mesh).ToArray());
        }, token);
        EnsureCadOutputGenerationCurrent(generation, snapshot);
        // Each placed mesh becomes an imported object with a fixed colour and zero offset; the
        // preview document has no selection or groups and carries the snapshot's project id and
        // revision.
        var cadObjects = projected.Select(x => ImportedMeshFactory.Create(
            x.Mesh, x.Name, "#36C6D3", null, CadVector3.Zero)).ToArray();
        var previewDocument = new CadDocument(cadObjects, new HashSet<Guid>(), Array.Empty<CadGroup>())
        {
            ProjectId = snapshot.ProjectId,
            Revision = snapshot.Revision
        };
        // On a generic platform the build volume is not checked and any OutOfBuildVolume issue is
        // dropped, so it can neither warn nor block.
        var generic = CadOutputPlatformIsGeneric;
        var issues = CreatePrintCheckService().Check(previewDocument, printer: null,
            checkBuildVolume: !generic).Issues
            .Where(x => !generic || x.Kind != PrintIssueKind.OutOfBuildVolume).ToArray();
        ApplyDocumentChecks(new PrintCheckResult(issues), generic);
        documentChecksCompleted = true;
        // Auto-drop of floating objects is switched off for item output whatever the checks found.
        _cadOutputFloatingObjectIds = Array.Empty<Guid>();
        CanAutoDropCadFloatingObjects = false;
        CadOutputAutoDropState = CadOutputAutoDropState.NotRequired;
        var findings = CadOutputPolicyEvaluator.Evaluate(intent, issues);
        var separateSlice = separate && intent == CadOutputIntent.SendToSlice;
        // When slicing sends everything together, overlap and out-of-volume findings are raised to
        // Blocking; separate slicing keeps the evaluator's severity.
        if (intent == CadOutputIntent.SendToSlice && !separateSlice)
            findings = findings.Select(finding => finding.Kind
                is PrintIssueKind.ObjectsOverlap or PrintIssueKind.OutOfBuildVolume
                ? finding with { Severity = CadOutputFindingSeverity.Blocking } : finding).ToArray();
        var layoutFindings = new List<CadOutputLayoutFinding>();
        // Only downloads of several items that share one layout are checked pairwise. With 4 items
        // that is 4·3/2 = 6 checks, each run on the thread pool, and each pair whose status is not
        // NoInterferenceDetected is recorded.
        if (_cadOutputItemIds.Length > 1 && !perItemPlacement && ItemOutputUse == DesktopItemOutputUse.Download)
            for (var i = 0; i < projected.Count; i++)
                for (var j = i + 1; j < projected.Count; j++)
                {
                    var result = await Task.Run(() => CadMeshBoolean.InspectAssemblyPair(
                        projected[i].Mesh, projected[j].Mesh, token: token), token);
                    if (result.Status != CadInterferenceStatus.NoInterferenceDetected)
                        layoutFindings.Add(new(projected[i].ItemId, projected[i].Name,
                            projected[j].ItemId, projected[j].Name, result.Status));
                }
        // The coordinate origin mode follows the platform: generic for a generic platform, centred
        // otherwise.
        var snapshotModel = await _meshCompiler.CreatePreviewSnapshotAsync(previewDocument,
            CadOutputBuildVolume, token, generic
                ? WorkspaceCoordinateOriginMode.Generic
                : WorkspaceCoordinateOriginMode.Centered);
        EnsureCadOutputGenerationCurrent(generation, snapshot);
        CadOutputLayoutFindings = layoutFindings.ToArray();
        OnPropertyChanged(nameof(CadOutputLayoutFindings));
        var layoutWarning = layoutFindings.Count > 0;
        // Layout findings block only combined slicing; for every other intent they only warn.
        var layoutBlocked = layoutWarning && intent == CadOutputIntent.SendToSlice && !separateSlice;
        _cadOutputPreparedLayoutFindings = layoutWarning;
        // The first item of the first finding is shown as the problem item; device blocks below do
        // not override it.
        if (layoutBlocked) CadOutputProblemItemId = layoutFindings[0].FirstItemId;
        // The fit results for each template feed the device blocks below; choice labels are
        // refreshed whenever any template reports a fit.
        var flowerFrogFits = PrepareFlowerFrogOutputFits(snapshot, projected, CadOutputBuildVolume);
        var pictureFrameFits = PreparePictureFrameOutputFits(snapshot, projected, CadOutputBuildVolume);
        var holidayPendantFits = PrepareHolidayPendantOutputFits(
            snapshot, projected, CadOutputBuildVolume);
        var patternCoasterFits = PreparePatternCoasterOutputFits(
            snapshot, projected, CadOutputBuildVolume);
        var photoPlaqueFits = PreparePhotoPlaqueOutputFits(
            snapshot, projected, CadOutputBuildVolume);
        var cookieCutterFits = PrepareCookieCutterOutputFits(
            snapshot, projected, CadOutputBuildVolume);
        var handStampFits = PrepareHandStampOutputFits(
            snapshot, projected, CadOutputBuildVolume);
        var stencilFits = PrepareStencilOutputFits(
            snapshot, projected, CadOutputBuildVolume);
        var embossToolFits = PrepareEmbossToolOutputFits(
            snapshot, projected, CadOutputBuildVolume);
        var napkinRingFits = PrepareNapkinRingOutputFits(
            snapshot, projected, CadOutputBuildVolume);
        var bookmarkFits = PrepareBookmarkOutputFits(snapshot, projected, CadOutputBuildVolume);
        var bearingHousingFits = PrepareBearingHousingOutputFits(snapshot, projected, CadOutputBuildVolume);
        if (bearingHousingFits.Count > 0) RefreshCadOutputChoiceLabels();
        var bushingFits = PrepareBushingOutputFits(snapshot, projected, CadOutputBuildVolume);
        if (bushingFits.Count > 0) RefreshCadOutputChoiceLabels();
        var collarFits = PrepareSplitCollarOutputFits(snapshot, projected, CadOutputBuildVolume);
        if (collarFits.Count > 0) RefreshCadOutputChoiceLabels();
        if (flowerFrogFits.Count > 0 || pictureFrameFits.Count > 0 ||
            holidayPendantFits.Count > 0 || patternCoasterFits.Count > 0 ||
            photoPlaqueFits.Count > 0 || cookieCutterFits.Count > 0 ||
            handStampFits.Count > 0 || stencilFits.Count > 0 || embossToolFits.Count > 0 ||
            napkinRingFits.Count > 0 || bookmarkFits.Count > 0)
            RefreshCadOutputChoiceLabels();
        // Device blocks are only collected for slicing; every other intent starts from an empty
        // list, although the size blocks below are added for any intent.
        var deviceBlocks = intent != CadOutputIntent.SendToSlice
            ? new List<TemplateOutputBlock>()
            : PlanterDeviceOutputBlocks(projected, CadOutputBuildVolume)
            .Concat(PlantClipDeviceOutputBlocks(projected, CadOutputBuildVolume))
            .Concat(FlowerFrogDeviceOutputBlocks(flowerFrogFits, CadOutputBuildVolume))
            .Concat(PictureFrameDeviceOutputBlocks(pictureFrameFits, CadOutputBuildVolume))
            .Concat(HolidayPendantDeviceOutputBlocks(holidayPendantFits, CadOutputBuildVolume))
            .Concat(PatternCoasterDeviceOutputBlocks(patternCoasterFits, CadOutputBuildVolume))
            .Concat(PhotoPlaqueDeviceOutputBlocks(photoPlaqueFits, CadOutputBuildVolume))
            .Concat(CookieCutterDeviceOutputBlocks(cookieCutterFits, CadOutputBuildVolume))
            .Concat(HandStampDeviceOutputBlocks(handStampFits, CadOutputBuildVolume))
            .Concat(StencilDeviceOutputBlocks(stencilFits, CadOutputBuildVolume))
            .Concat(EmbossToolDeviceOutputBlocks(embossToolFits, CadOutputBuildVolume))
            .Concat(NapkinRingDeviceOutputBlocks(napkinRingFits, CadOutputBuildVolume))
            .Concat(BookmarkDeviceOutputBlocks(bookmarkFits, CadOutputBuildVolume))
            .Concat(BearingHousingDeviceOutputBlocks(bearingHousingFits, CadOutputBuildVolume))
            .Concat(BushingDeviceOutputBlocks(bushingFits, CadOutputBuildVolume))
            .Concat(SplitCollarDeviceOutputBlocks(collarFits, CadOutputBuildVolume))
            .ToList();
        // Size blocks go ahead of the device blocks in the order bearing housing, bushing, split
        // collar. With 2 device blocks and 1 bearing block, the list becomes [B, D1, D2]; the
        // bushing insert at 3 − 2 = 1 gives [B, U, D1, D2], and the collar insert at 4 − 2 = 2
        // gives [B, U, C, D1, D2].
        var complexityInsertIndex = deviceBlocks.Count;
        deviceBlocks.InsertRange(0, BearingHousingSizeOutputBlocks(
            snapshot, projected));
        deviceBlocks.InsertRange(deviceBlocks.Count - complexityInsertIndex,
            BushingSizeOutputBlocks(snapshot, projected, recommendedItems));
        deviceBlocks.InsertRange(deviceBlocks.Count - complexityInsertIndex,
            SplitCollarSizeOutputBlocks(snapshot, projected, recommendedItems));
        var hasDeviceBlocks = deviceBlocks.Count > 0;
        // A device or size block names the problem item only when a layout block has not already
        // named one.
        if (hasDeviceBlocks && !layoutBlocked) CadOutputProblemItemId = deviceBlocks[0].ItemId;
        CadOutputPreviewSnapshot = snapshotModel;
        // Triangles are counted from the compiled meshes as index count divided by three, so 36
        // indices give 12.
        var triangleCount = meshes.Sum(x => x.Mesh.TriangleIndices.Length / 3);
        SetCadOutputMeshStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Pass"));
        CadOutputMeshTone = Controls.PpSemanticTone.Success;
        SetCadOutputMeshDetail(DesktopDisplayMessage.Resource("Cad.Output.Check.MeshSuccess", triangleCount));
        // Any layout block, device or size block, or Blocking finding blocks the preview; warnings
        // alone leave it open to confirm.
        var blocked = layoutBlocked || hasDeviceBlocks || findings.Any(x => x.Severity == CadOutputFindingSeverity.Blocking);
        HasCadOutputPreviewWarning = layoutWarning || findings.Any(x => x.Severity == CadOutputFindingSeverity.Warning);
        // The grouped layout messages end with a line chosen by intent: separate slicing, combined
        // slicing or export.
        var layoutMessage = DesktopDisplayMessage.Lines(GroupedLayoutFindingMessages(layoutFindings).Append(
            DesktopDisplayMessage.Resource(separateSlice ? "Cad.Output.Item.LayoutSliceSeparateWarning"
                : intent == CadOutputIntent.SendToSlice ? "Cad.Output.Item.LayoutSliceBlocked" : "Cad.Output.Item.LayoutExportWarning")));
        // Layout findings take priority over the general warning summary; with neither, the
        // summary is empty.
        SetCadOutputWarningSummary(layoutWarning ? layoutMessage :
            HasCadOutputPreviewWarning ? GetWarningSummary(intent, 1) : DesktopDisplayMessage.Raw(string.Empty));
        CanConfirmCadOutputPreview = !blocked;
        HasCadOutputPreviewError = blocked;
        // Device and size block summaries come first, then the layout message, then the blocking
        // findings; an unblocked preview gets an empty message.
        var blockedMessage = hasDeviceBlocks
            ? DesktopDisplayMessage.Lines(deviceBlocks.Select(b => DesktopDisplayMessage.Raw(b.Summary)))
            : layoutBlocked ? layoutMessage : blocked
            ? BlockingFindingMessage(findings.Where(x => x.Severity == CadOutputFindingSeverity.Blocking).ToArray())
            : DesktopDisplayMessage.Raw(string.Empty);
        SetCadOutputPreviewErrorText(blockedMessage);
        SetCadOutputBlockedSummary(blockedMessage);
        SetCadOutputPreviewConfirmText(HasCadOutputPreviewWarning && !blocked
            ? GetWarningConfirmText(intent) : GetNormalConfirmText(intent));
        SetCadOutputPreviewMessage(DesktopDisplayMessage.Resource("Cad.Output.Item.Ready", _cadOutputItemIds.Length, triangleCount));
        // The state is Blocking when anything blocks, and Compiled otherwise.
        CadOutputPreviewState = blocked ? CadOutputPreviewState.Blocking :
            HasCadOutputPreviewWarning ? CadOutputPreviewState.Compiled :
            generic ? CadOutputPreviewState.Compiled : CadOutputPreviewState.Compiled;
        // Results are stored only for an unblocked preview, so Confirm never gets meshes or device
        // settings from a preview that showed a block.
        if (!blocked)
        {
            _cadOutputPreparedMeshes = meshes.ToArray();
            _cadOutputPreparedVisualMeshes = visual.ToArray();
            _cadOutputPreparedModeKey = modeKey;
            _cadOutputPreparedPlacementKey = placementKey;
            _cadOutputPreparedDeviceKey = CadOutputDeviceKey;
            _cadOutputPreparedPlanterDevice = PlanterOutputDevice();
            _cadOutputPreparedPlantClipDevice = PlantClipOutputDevice();
            _cadOutputPreparedFlowerFrogDevice = FlowerFrogOutputDevice();
            _cadOutputPreparedPictureFrameDevice = PictureFrameOutputDevice();
            _cadOutputPreparedHolidayPendantDevice = HolidayPendantOutputDevice();
            _cadOutputPreparedPatternCoasterDevice = PatternCoasterOutputDevice();
            _cadOutputPreparedPhotoPlaqueDevice = PhotoPlaqueOutputDevice();
            _cadOutputPreparedCookieCutterDevice = CookieCutterOutputDevice();
            _cadOutputPreparedHandStampDevice = HandStampOutputDevice();
            _cadOutputPreparedStencilDevice = StencilOutputDevice();
            _cadOutputPreparedEmbossToolDevice = EmbossToolOutputDevice();
            _cadOutputPreparedNapkinRingDevice = NapkinRingOutputDevice();
            _cadOutputPreparedBookmarkDevice = BookmarkOutputDevice();
            _cadOutputPreparedBearingHousingDevice = BearingHousingOutputDevice();
            _cadOutputPreparedBushingDevice = BushingOutputDevice();
            _cadOutputPreparedSplitCollarDevice = SplitCollarOutputDevice();
            // The split collar identities are frozen from the same snapshot, item ids and
            // recommended-pose list used to compile these meshes.
            _cadOutputPreparedSplitCollarSources = SplitCollarFrozenConfirmIdentities(
                snapshot, _cadOutputItemIds, recommendedItems);
            _cadOutputPreparedRecommendedItems = recommendedItems.ToArray();
        }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The filter only matches cancellation of this run's linked token. Caller cancellation
            // closes the preview if this run is still current and rethrows. Cancellation caused by
            // a newer call falls through silently, leaving state to the newer run.
            if (cancellationToken.IsCancellationRequested)
            {
                if (generation == _cadOutputGeneration)
                    CloseCadOutputPreview();
                throw;
            }
        }
        catch (Exception ex)
        {
            // Errors from a superseded run are ignored, so they cannot overwrite the newer run's
            // preview.
            if (generation != _cadOutputGeneration)
                return;
            CanConfirmCadOutputPreview = false;
            HasCadOutputPreviewError = true;
            // A template block names its own item; any other failure names the item being checked
            // when it threw, or none if it failed on the whole set.
            CadOutputProblemItemId = (ex as TemplateOutputBlockedException)?.ItemId ?? checkingItem;
            if (ex is TemplateOutputBlockedException blocked)
            {
                var summary = blocked.Summary;
                SetCadOutputBlockedSummary(DesktopDisplayMessage.Raw(summary));
            }
            _cadOutputTemplateBlocked = ex is TemplateOutputBlockedException;
            // The failing item's name comes from the live session items, not the snapshot, and
            // template blocks skip the lookup.
            var item = ex is TemplateOutputBlockedException ? null
                : _session.Items.FirstOrDefault(x => x.Id == checkingItem);
            // A failure that carries topology data shows the boundary, non-manifold and winding
            // edge counts when the mesh is not watertight, and a generic invalid-mesh message
            // otherwise.
            var topology = DesktopItemMeshValidation.Topology(ex);
            var itemErrorText = topology is { IsWatertight: false }
                ? DesktopDisplayMessage.Resource("Cad.Error.MeshNotWatertight",
                    topology.BoundaryEdgeCount, topology.NonManifoldEdgeCount, topology.InconsistentWindingEdgeCount)
                : topology is not null ? DesktopDisplayMessage.Resource("Cad.Error.InvalidMesh")
                : DesktopErrorPresentation.CreateMessage(ex);
            // Checks that never ran are marked as such, so the panel does not show results from a
            // previous run.
            if (!documentChecksCompleted) SetCadOutputChecksNotRun();
            // The mesh status turns to failure only when geometry had started and the cause was
            // not a template block, which has its own summary.
            if (geometryStarted && ex is not TemplateOutputBlockedException)
            {
                SetCadOutputMeshStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Failed"));
                CadOutputMeshTone = Controls.PpSemanticTone.Danger;
                SetCadOutputMeshDetail(itemErrorText);
            }
            SetCadOutputPreviewErrorText(item is null ? itemErrorText
                : DesktopDisplayMessage.Resource("Cad.Output.Item.FailedName", item.Name, itemErrorText));
            // The headline picks the template-not-ready text, or the plural or single preflight
            // text depending on how many items were selected.
            SetCadOutputPreviewMessage(DesktopDisplayMessage.Resource(ex is TemplateOutputBlockedException
                ? "Cad.Output.Item.TemplateNotReady" : (_cadOutputItemIds?.Length ?? 0) > 1
                ? "Cad.Output.Item.PreflightFailed" : "Cad.Output.Item.PreflightFailedOne"));
            // A failure before compilation leaves the preview Ineligible; a failure during or
            // after it gives CompileFailed.
            CadOutputPreviewState = geometryStarted ? CadOutputPreviewState.CompileFailed : CadOutputPreviewState.Ineligible;
        }
        finally
        {
            // Only the current run clears the loading flag, so a superseded run finishing late
            // does not hide the newer run's spinner.
            if (generation == _cadOutputGeneration) IsCadOutputPreviewLoading = false;
        }
    }
}
