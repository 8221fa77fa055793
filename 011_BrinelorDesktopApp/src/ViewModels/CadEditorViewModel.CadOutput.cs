/*
 * Prepares and confirms the CAD editor's manufacturing output. PrepareCadOutputPreviewAsync first
 * runs the template gates. It then either hands off to multi-item output or snapshots the
 * document, resolves it, runs print checks and output policy, compiles and validates a mesh, and
 * builds a preview whose findings set the dialog's state, warnings and confirm text.
 * ConfirmCadOutputPreviewAsync later writes the prepared document in the chosen format, batches
 * assembly parts, or sends to slicing, rechecking the source along the way. A generation counter
 * and a linked cancellation source let a newer preparation or CloseCadOutputPreview silently
 * invalidate work still in flight.
 */
using System.Diagnostics;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.Input;
using BrinelorAiProtocol = TorviNia.AiServer.Contracts;
using TorviNia.Core.Exporting;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cleared on each single-document preparation. When it is non-null at confirm time and the
    /// intent is not SendToSlice, confirmation takes the per-part assembly batch path instead of
    /// the format switch.
    /// </summary>
    private DesktopAssemblyPrintSnapshot? _assemblyPrintSnapshot;
    private Guid? _assemblyOutputPartId;
    /// <summary>
    /// Project id and revision of the detached snapshot taken when preparation starts; they record
    /// which document state the preview describes.
    /// </summary>
    private Guid _cadOutputSourceProjectId;
    private long _cadOutputSourceRevision;
    /// <summary>
    /// Resolved detached document from the latest preparation; confirmation exports from it through
    /// RequirePreparedDocument. In the failure handler, a null value is what makes the checks show
    /// as not run.
    /// </summary>
    private CadDocument? _cadOutputPreparedDocument;
    /// <summary>
    /// Linked to the caller's token. Each preparation cancels and disposes the previous one.
    /// Confirmation also links its export lifetime to it, so closing the preview cancels a running
    /// export.
    /// </summary>
    private CancellationTokenSource? _cadOutputCancellation;
    /// <summary>
    /// Bumped by every preparation and by CloseCadOutputPreview. Async steps compare their captured
    /// value with this field before touching UI state, so only the newest operation can publish
    /// results.
    /// </summary>
    private int _cadOutputGeneration;
    private string? _confirmedLooseHoleSignature;
    /// <summary>
    /// Holds the selected item ids only while the multi-item gates run; the finally block resets it
    /// to null whether the gates pass, fail or throw.
    /// </summary>
    private HashSet<Guid>? _looseHoleOutputItemIds;

    public async Task PrepareCadOutputPreviewAsync(
        CadOutputIntent intent,
        CancellationToken cancellationToken = default)
    {
        // Both batch gates must pass before any state changes; a false result ends the call
        // silently, with the preview untouched.
        if (!await PassNapkinRingBatchGateAsync(NkrT("Design.NapkinRing.Target.Output")))
            return;
        if (!await PassBookmarkBatchGateAsync(BmkT("Design.Bookmark.Target.Output")))
            return;
        // Multi-item branch. The requested intent is set only while choices are rebuilt and the
        // gates run. The finally restores the previous intent, so a rejected gate leaves an open
        // preview's intent as it was. PrepareMultiItemOutputAsync then receives the intent
        // explicitly.
        if (UseItemOutput(_session.Document))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Choices are rebuilt from scratch only when the preview was closed or the intent
            // changed; repeating the same intent keeps the user's loose-hole selections.
            var reinitializeLooseHoleChoices = !IsCadOutputPreviewOpen || CurrentCadOutputIntent != intent;
            var previousIntent = CurrentCadOutputIntent;
            CurrentCadOutputIntent = intent;
            UpdateCadOutputItemChoices(_session.Document, reinitializeLooseHoleChoices);
            _looseHoleOutputItemIds = _cadOutputChoices
                .Where(x => x.IsSelected)
                .Select(x => x.Id)
                .ToHashSet();
            try
            {
                if (!await PassNapkinRingOutputGateAsync(_looseHoleOutputItemIds)) return;
                if (!await PassBookmarkOutputGateAsync(_looseHoleOutputItemIds)) return;
                if (!await ConfirmLooseHolesAsync(cancellationToken)) return;
            }
            finally
            {
                _looseHoleOutputItemIds = null;
                CurrentCadOutputIntent = previousIntent;
            }
            await PrepareMultiItemOutputAsync(intent, cancellationToken);
            return;
        }
        // Single-document path: clears all multi-item state and raises notifications for the two
        // derived properties so the view leaves multi-item mode.
        _cadOutputItemIds = null;
        _cadOutputItemDocument = null;
        _cadOutputItemScope = null;
        _cadOutputEffectiveSha256 = null;
        OnPropertyChanged(nameof(IsMultiItemOutput));
        OnPropertyChanged(nameof(IsMultiItemStlExport));
        EnsureFormalDocumentOutputAllowed();

        // HandOff §9.8.5 #1：台体 >= 1 非断开之前必须先补步骤，单件输出同样受限。
        if (HasAssemblyStepDraft)
            throw new InvalidOperationException("请先保存或取消展示步骤预览，再准备制造输出。");
        // 孔信封确认先于制造展开。
        if (_session.Document.Assembly == null && !await ConfirmLooseHolesAsync(cancellationToken))
            return;
        // The output name is reinitialized only when the preview opens fresh or the intent
        // changes, so a refresh keeps a name the user edited.
        var reinitializeCadOutputName = !IsCadOutputPreviewOpen || CurrentCadOutputIntent != intent;
        CurrentCadOutputIntent = intent;
        InitializeCadOutputName(intent, reinitializeCadOutputName);
        RefreshSliceReceiveChoice(intent);
        ConfigureCadOutputLabels(intent);
        ResetCadOutputPreviewState();
        SetDesignOutputRequestSummary(string.Empty);
        // Cleared so an assembly snapshot left by an earlier preparation cannot steer a later
        // confirmation onto the batch path.
        _assemblyPrintSnapshot = null;
        _assemblyOutputPartId = null;
        // For assemblies, shows the selected part's label, or the no-selection text when no part
        // is selected; otherwise empty.
        AssemblyOutputSummary = HasAssembly
            ? SelectedAssemblyPart?.Label ?? CadTexts["Cad.Output.Eligibility.NoSelection"]
            : string.Empty;
        OnPropertyChanged(nameof(HasAssembly));
        IsCadOutputPreviewOpen = true;
        IsCadOutputPreviewLoading = true;
        CadOutputPreviewState = CadOutputPreviewState.NotCompiled;
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Output.Status.Preparing"));

        // Any earlier preparation is cancelled before the new source is created. Its catch and
        // finally then see a different generation and leave the UI alone.
        _cadOutputCancellation?.Cancel();
        _cadOutputCancellation?.Dispose();
        _cadOutputCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var operationCancellation = _cadOutputCancellation.Token;
        // Example: a preparation that captured generation 4 finishes its compile after this call
        // makes it 5. Its EnsureCadOutputGenerationCurrent check fails, and its catch returns
        // early because 4 differs from 5.
        var generation = ++_cadOutputGeneration;

        // Detached snapshot. Its project id, revision and selection are recorded as the source
        // identity the preview is tied to, along with the current authoring context.
        var snapshot = _session.Document.CreateDetachedSnapshot();
        _cadOutputSourceProjectId = snapshot.ProjectId;
        _cadOutputSourceRevision = snapshot.Revision;
        _cadOutputSourceSelection = snapshot.SelectedObjectIds.ToHashSet();
        _cadOutputSourceAuthoringContext = _session.AuthoringContext;
        DesktopDisplayMessage? validationFailure = null;
        try
        {
            // A scope error ends as Ineligible without compiling anything. The finally still
            // clears the loading flag.
            var assemblyScopeError = AssemblyOutputScopeError();
            if (assemblyScopeError != null)
            {
                CadOutputPreviewState = CadOutputPreviewState.Ineligible;
                HasCadOutputPreviewError = true;
                SetCadOutputPreviewErrorText(DesktopDisplayMessage.Raw(assemblyScopeError));
                SetCadOutputPreviewMessage(DesktopDisplayMessage.Resource("Cad.Output.Eligibility.NotRun"));
                SetCadDisplayStatus(DesktopDisplayMessage.Raw(assemblyScopeError));
                SetCadOutputChecksNotRun();
                return;
            }

            // On a generic platform, the build-volume check is skipped and any out-of-build-volume
            // issue is filtered out. The preview also keeps original scene coordinates and always
            // counts as fitting.
            var isGeneric = CadOutputPlatformIsGeneric;
            // The resolved result is detached again, and the generation is checked right after the
            // await, before it is stored as the prepared document.
            var resolvedDocument = (await CreateResolvedOutputDocumentAsync(operationCancellation, generation)).CreateDetachedSnapshot();
            EnsureCadOutputGenerationCurrent(generation, snapshot);
            _cadOutputPreparedDocument = resolvedDocument;
            var issues = CreatePrintCheckService()
                .Check(resolvedDocument, checkBuildVolume: !isGeneric)
                .Issues
                .Where(issue => !isGeneric || issue.Kind != PrintIssueKind.OutOfBuildVolume)
                .ToArray();
            var printCheckResult = new PrintCheckResult(issues);
            // The policy evaluator turns issues into findings for this intent; their severity
            // decides between warning and blocking.
            var findings = CadOutputPolicyEvaluator.Evaluate(intent, issues);
            ApplyDocumentChecks(printCheckResult, isGeneric);

            // The `is ... or ...` pattern binds before `&&`: streaming applies only to STL export
            // or slicing, and only when the compiler can stream this document. Then only a display
            // mesh is compiled for the preview; otherwise the full export mesh is compiled with
            // int.MaxValue as its second argument.
            var streamedStl = intent is CadOutputIntent.ExportStl or CadOutputIntent.SendToSlice &&
                _meshCompiler.CanStreamManufacturingStl(resolvedDocument);
            var compiledMesh = streamedStl
                ? await _meshCompiler.CompileDisplayMeshForOutputAsync(resolvedDocument, operationCancellation).ConfigureAwait(true)
                : await _meshCompiler.CompileForExportAsync(resolvedDocument, int.MaxValue, operationCancellation).ConfigureAwait(true);
            EnsureCadOutputGenerationCurrent(generation, snapshot);
            try
            {
                // On invalid mesh data, a topology description is built and wrapped in a
                // source-specific resource key. The exception is rethrown so the general handler
                // shows that description instead of the raw exception.
                StlMeshValidator.Validate(compiledMesh);
            }
            catch (InvalidDataException)
            {
                validationFailure = await DescribeCadMeshValidationFailureAsync(compiledMesh, operationCancellation);
                validationFailure = DesktopDisplayMessage.Resource(
                    CadOutputPolicyEvaluator.MeshFailureSourceKey(resolvedDocument),
                    validationFailure);
                throw;
            }
            // The preview document wraps the compiled mesh as a single imported object with no
            // selection and no groups. It keeps the source project id and revision.
            var previewDocument = new CadDocument(
                [ImportedMeshFactory.Create(compiledMesh, CadTexts["Cad.Output.PreviewMeshName"], "#36C6D3", null, CadVector3.Zero)],
                new HashSet<Guid>(),
                Groups: [])
            {
                ProjectId = snapshot.ProjectId,
                Revision = snapshot.Revision
            };
            var preview = await _meshCompiler.CreatePreviewSnapshotAsync(
                previewDocument,
                CadOutputBuildVolume,
                operationCancellation,
                coordinateOriginMode: isGeneric ? WorkspaceCoordinateOriginMode.KeepOriginalScene : WorkspaceCoordinateOriginMode.PositiveCorner
            ).ConfigureAwait(true);
            EnsureCadOutputGenerationCurrent(generation, snapshot);
            CadOutputPreviewSnapshot = preview;
            // A generic platform always counts as fitting; otherwise the preview snapshot's
            // validation decides.
            var boundsFit = isGeneric || preview.Validation.Fits;
            if (!boundsFit)
            {
                SetCadOutputBoundsStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Warning"));
                CadOutputBoundsTone = PpSemanticTone.Warning;
                SetCadOutputBoundsDetail(DesktopDisplayMessage.Resource("Cad.Output.Check.BoundsWarning"));
            }

            // Each triangle uses three indices, so 36 indices give 12 triangles.
            var triangles = compiledMesh.TriangleIndices.Length / 3;
            SetCadOutputMeshStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Pass"));
            CadOutputMeshTone = PpSemanticTone.Success;
            SetCadOutputMeshDetail(DesktopDisplayMessage.Resource(streamedStl ? "Cad.Output.Check.MeshStreamed" : "Cad.Output.Check.MeshSuccess", triangles));
            // Warnings are counted by distinct kind. Example: two findings of one kind plus a
            // preview that does not fit give a count of 2.
            var warningKinds = findings
                .Where(item => item.Severity == CadOutputFindingSeverity.Warning)
                .Select(item => item.Kind)
                .ToHashSet();
            if (!boundsFit)
                warningKinds.Add(PrintIssueKind.OutOfBuildVolume);
            var warningCount = warningKinds.Count;
            // Any blocking finding disables confirmation and marks the preview as an error, though
            // the mesh check itself passed.
            var hasBlocking = findings.Any(item => item.Severity == CadOutputFindingSeverity.Blocking);
            HasCadOutputPreviewWarning = warningCount > 0;
            SetCadOutputWarningSummary(HasCadOutputPreviewWarning
                ? GetWarningSummary(intent, warningCount)
                : DesktopDisplayMessage.Raw(string.Empty));
            CanConfirmCadOutputPreview = !hasBlocking;
            HasCadOutputPreviewError = hasBlocking;
            SetCadOutputPreviewErrorText(DesktopDisplayMessage.Raw(string.Empty));
            // The warning-specific confirm text is used only when warnings exist and nothing
            // blocks.
            SetCadOutputPreviewConfirmText(HasCadOutputPreviewWarning && !hasBlocking
                ? GetWarningConfirmText(intent)
                : GetNormalConfirmText(intent));
            SetCadOutputPreviewMessage(DesktopDisplayMessage.Resource(isGeneric && !HasCadOutputPreviewWarning
                ? "Cad.Output.Preview.PlatformUnknown"
                : HasCadOutputPreviewWarning
                    ? "Cad.Output.Preview.ValidWithWarnings"
                    : "Cad.Output.Preview.Passed", triangles));
            CadOutputPreviewState = hasBlocking
                ? CadOutputPreviewState.Blocking
                : HasCadOutputPreviewWarning
                    ? CadOutputPreviewState.Compiled
                    : isGeneric
                        ? CadOutputPreviewState.Compiled
                        : CadOutputPreviewState.Compiled;
            // Blocking overrides the error text and message set just above.
            if (hasBlocking)
            {
                SetCadOutputPreviewErrorText(DesktopDisplayMessage.Resource("Design.OutputBlockedHint"));
                SetCadOutputPreviewMessage(DesktopDisplayMessage.Resource("Cad.Output.Preview.ResolveBlocking"));
            }

            // Status precedence: blocking, then warning, then unknown platform, then passed.
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(hasBlocking
                ? "Cad.Output.Status.Blocking"
                : HasCadOutputPreviewWarning
                    ? "Cad.Output.Status.Warning"
                    : isGeneric
                        ? "Cad.Output.Check.PlatformUnknown"
                        : "Cad.Output.Status.Passed"));
        }
        catch (OperationCanceledException) when (operationCancellation.IsCancellationRequested)
        {
            // The filter admits only cancellation of this operation's linked source. The preview
            // closes and the exception propagates only when this is still the newest preparation
            // and the caller's own token was cancelled. Cancellation caused by a newer preparation
            // or by closing is swallowed.
            if (generation == _cadOutputGeneration && cancellationToken.IsCancellationRequested)
            {
                CloseCadOutputPreview();
                throw;
            }
        }
        catch (Exception exception)
        {
            // Failures from a superseded preparation, or after the preview was marked stale, are
            // dropped so they cannot overwrite newer state.
            if (generation != _cadOutputGeneration || CadOutputPreviewState == CadOutputPreviewState.Stale)
                return;
            // The validation description takes priority over generic exception detail.
            var detail = validationFailure ?? GetCadFailureDetail(exception);
            // 准备前已经失败时，原有预检仍是之前编辑的结果；将 UI 显式置灰，避免把它误读为
            // 当前模型的预检。中途失败保留已得出的预检，因为当前修订已成功复核。
            if (_cadOutputPreparedDocument == null)
                SetCadOutputChecksNotRun();
            // Only validation failures are traced here, with the full exception.
            if (validationFailure is not null)
                Trace.TraceError("CAD output validation failed: {0}", exception);
            SetCadOutputMeshStatus(DesktopDisplayMessage.Resource("Cad.Output.Check.Failed"));
            CadOutputMeshTone = PpSemanticTone.Danger;
            SetCadOutputMeshDetail(detail);
            CanConfirmCadOutputPreview = false;
            HasCadOutputPreviewError = true;
            HasCadOutputPreviewWarning = false;
            SetCadOutputWarningSummary(DesktopDisplayMessage.Raw(string.Empty));
            SetCadOutputPreviewErrorText(DesktopDisplayMessage.Resource("Cad.Output.Preview.CompileFailedError", detail));
            SetCadOutputPreviewMessage(DesktopDisplayMessage.Resource("Design.OutputCompileFailed"));
            CadOutputPreviewState = CadOutputPreviewState.CompileFailed;
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Output.Status.Failed", detail));
        }
        finally
        {
            // Only the newest generation clears the loading flag, so an older operation finishing
            // late cannot hide a newer one's progress.
            if (generation == _cadOutputGeneration)
                IsCadOutputPreviewLoading = false;
        }
    }

    /// <summary>
    /// Topology analysis runs on the thread pool. A non-watertight result reports boundary,
    /// non-manifold and inconsistent-winding edge counts. A watertight result, or a failed analysis
    /// other than cancellation, falls back to the generic invalid-mesh message. Cancellation
    /// propagates.
    /// </summary>
    private static async Task<DesktopDisplayMessage> DescribeCadMeshValidationFailureAsync(
        CadMeshData mesh,
        CancellationToken cancellationToken)
    {
        try
        {
            var topology = await Task.Run(
                () => StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, cancellationToken: cancellationToken),
                cancellationToken);
            if (!topology.IsWatertight)
            {
                return DesktopDisplayMessage.Resource("Cad.Error.MeshNotWatertight",
                    topology.BoundaryEdgeCount, topology.NonManifoldEdgeCount, topology.InconsistentWindingEdgeCount);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Trace.TraceError("CAD mesh diagnostics failed: {0}", exception);
        }
        return DesktopDisplayMessage.Resource("Cad.Error.InvalidMesh");
    }

    public async Task ConfirmCadOutputPreviewAsync(
        string? exportPath = null,
        CancellationToken cancellationToken = default)
    {
        // Returns silently when confirmation is not currently allowed.
        if (!CanConfirmNamedCadOutputPreview)
            return;

        // 确认命令自身已经通过 CanConfirm=false 串行化；IsLoading 会暂时从可用状态转为不可用，
        // 因而不能作为可重入锁。该标记也使预览 Dispose 走确认路径，而不是路径为空的放弃清理。
        _cadOutputConfirming = true;
        try
        {
            await ConfirmCadOutputPreviewCoreAsync(exportPath, cancellationToken);
        }
        finally
        {
            _cadOutputConfirming = false;
        }
    }

    /// <summary>
    /// Multi-item output is handled entirely by ConfirmCadOutputAsync under the loading flag.
    /// Otherwise the source must still be current and both template batch acknowledgements still
    /// valid. An invalid acknowledgement marks the preview stale and disables confirm before
    /// throwing.
    /// </summary>
    private async Task ConfirmCadOutputPreviewCoreAsync(string? exportPath, CancellationToken cancellationToken)
    {
        if (_cadOutputItemIds != null)
        {
            IsCadOutputPreviewLoading = true;
            try { await ConfirmCadOutputAsync(exportPath, cancellationToken); }
            finally { IsCadOutputPreviewLoading = false; }
            return;
        }
        EnsureCadOutputSourceCurrent();
        if (!NapkinRingBatchAckValid())
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(_selectedDesignItemIds.FirstOrDefault(), NkrT("Design.NapkinRing.Output.BatchChanged"));
        }
        if (!BookmarkBatchAckValid())
        {
            MarkCadOutputStale();
            CanConfirmCadOutputPreview = false;
            throw new TemplateOutputBlockedException(_selectedDesignItemIds.FirstOrDefault(), BmkT("Design.Bookmark.Output.BatchChanged"));
        }
        IsCadOutputPreviewLoading = true;
        // From here the export runs on a token linked to the nameplate output epoch and to the
        // preparation's cancellation source. The caller's token reaches the export only through
        // CaptureNameplateOutputEpoch, and closing the preview also cancels the export.
        using var outputEpoch = CaptureNameplateOutputEpoch(cancellationToken);
        using var outputLifetime = CancellationTokenSource.CreateLinkedTokenSource(
            outputEpoch.Token,
            _cadOutputCancellation?.Token ?? CancellationToken.None);
        cancellationToken = outputLifetime.Token;
        try
        {
            // 装配路径：逐件批量输出。
            if (_assemblyPrintSnapshot is { } assemblySnapshot
                && CurrentCadOutputIntent != CadOutputIntent.SendToSlice)
            {
                // SendToSlice is excluded above, so an assembly snapshot with that intent falls
                // through to the normal switch.
                var assemblyFormat = CurrentCadOutputIntent switch
                {
                    CadOutputIntent.ExportStl => "stl",
                    CadOutputIntent.ExportObj => "obj",
                    CadOutputIntent.ExportGlb => "glb",
                    CadOutputIntent.Export3mf => "3mf",
                    _ => throw new InvalidOperationException("未知装配制造格式。"),
                };
                // EnsureCadOutputSourceCurrent is passed as a delegate so the writer itself can
                // recheck the source during the write.
                var wrote = await DesktopAssemblyExport.WriteAsync(
                    _meshCompiler,
                    assemblySnapshot,
                    RequireExportPath(exportPath),
                    assemblyFormat,
                    EnsureCadOutputSourceCurrent,
                    cancellationToken).ConfigureAwait(true);
                // The result is appended to the existing summary rather than replacing the
                // selected part's label.
                AssemblyOutputSummary += $"\n已输出：{wrote}。STL 按毫米使用，各件独立居中落台。";
                CloseCadOutputPreview();
                return;
            }
            switch (CurrentCadOutputIntent)
            {
                // An STL export failure is shown in the dialog and returns without closing it, so
                // the user can see the failure and retry.
                case CadOutputIntent.ExportStl:
                    DesktopCadManufacturingStlResult stlResult;
                    try
                    {
                        stlResult = await ExportManufacturingStlAsync(
                            RequirePreparedDocument(),
                            RequireExportPath(exportPath),
                            cancellationToken);
                    }
                    catch (DesktopCadStlExportException exception)
                    {
                        ShowManufacturingStlFailure(exception);
                        return;
                    }
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ExportedStl", stlResult.Triangles));
                    break;
                case CadOutputIntent.ExportObj:
                    var objResult = await _meshCompiler.ExportObjAsync(
                        RequirePreparedDocument(),
                        RequireExportPath(exportPath),
                        cancellationToken);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ExportedObj", objResult.AllFiles.Count));
                    break;
                case CadOutputIntent.ExportGlb:
                    var glbResult = await _meshCompiler.ExportGlbAsync(
                        RequirePreparedDocument(),
                        RequireExportPath(exportPath),
                        cancellationToken);
                    SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.ExportedGlb", glbResult.Data.Length));
                    break;
                case CadOutputIntent.SendToSlice:
                    try
                    {
                        await SendCadToSliceConfirmedAsync(cancellationToken);
                    }
                    catch (DesktopCadStlExportException exception)
                    {
                        ShowManufacturingStlFailure(exception);
                        return;
                    }
                    break;
                case CadOutputIntent.Export3mf:
                    if (_assemblyPrintSnapshot is not null)
                    {
                        await ExportAssemblyBatch3mfAsync(RequireExportPath(exportPath), cancellationToken);
                    }
                    else
                    {
                        // The source is rechecked after the compile await and before writing, so a
                        // document edited during compilation is not written.
                        var mesh = await _meshCompiler.CompileForExportAsync(RequirePreparedDocument(), int.MaxValue, cancellationToken);
                        EnsureCadOutputSourceCurrent();
                        await WorkspaceMeshExporter.Export3mfAsync(
                            mesh,
                            RequireExportPath(exportPath),
                            _session.ProjectName,
                            _previewBuildVolume,
                            cancellationToken);
                        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.Exported3mf", mesh.TriangleIndices.Length / 3));
                    }
                    break;
                default:
                    throw new InvalidOperationException("未知 CAD 输出目标。");
            }

            // Reached only after a successful output. Returns and exceptions above leave the
            // preview open.
            CloseCadOutputPreview();
        }
        finally
        {
            IsCadOutputPreviewLoading = false;
        }
    }

    /// <summary>
    /// Drops the floating objects found by the last check onto the platform, then reruns
    /// preparation with the current intent.
    /// </summary>
    [RelayCommand]
    private async Task AutoDropCadFloatingObjectsAsync(CancellationToken cancellationToken)
    {
        if (!CanAutoDropCadFloatingObjects
            || _cadOutputFloatingObjectIds.Length == 0)
        {
            return;
        }

        CadOutputAutoDropState = CadOutputAutoDropState.Running;
        try
        {
            // Assembly projects are refused here. The general catch turns the refusal into the
            // Failed state with an error text.
            if (_session.Document.Assembly is not null)
                throw new InvalidOperationException("请在打印布局中确认落台操作；装配工程不能用源对象落台覆盖打印姿态。");
            _session.DropObjectsIndividuallyToPlatform(_cadOutputFloatingObjectIds);
            // 仅用最近的输出意图续检（而不是静默回退到 ExportStl），这样落台后
            // 发送到切片/导出 3MF 的复验不会被打回 STL。
            await PrepareCadOutputPreviewAsync(CurrentCadOutputIntent, cancellationToken);
            // Reported as success whenever preparation returns without throwing, including when
            // one of its gates ends it early.
            CadOutputAutoDropState = CadOutputAutoDropState.Success;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns the button to Ready instead of Failed and propagates.
            CadOutputAutoDropState = CadOutputAutoDropState.Ready;
            throw;
        }
        catch (Exception exception)
        {
            CadOutputAutoDropState = CadOutputAutoDropState.Failed;
            SetCadOutputPreviewErrorText(DesktopDisplayMessage.Resource(
                "Cad.Output.AutoDropFailed", GetCadFailureDetail(exception)));
            HasCadOutputPreviewError = true;
        }
    }

    [RelayCommand]
    private Task RefreshCadOutputPreviewAsync(CancellationToken cancellationToken)
    {
        // 重新检查沿用上一次输出目标；绝不由「发送到切片」静默降级为输出 STL。
        return PrepareCadOutputPreviewAsync(CurrentCadOutputIntent, cancellationToken);
    }

    /// <summary>
    /// Bumping the generation and cancelling the source makes any in-flight preparation or export
    /// discard its results. All prepared, multi-item and snapshot state is then reset so a reopened
    /// preview starts clean.
    /// </summary>
    public void CloseCadOutputPreview()
    {
        _confirmedLooseHoleSignature = null;
        _cadOutputGeneration++;
        _cadOutputCancellation?.Cancel();
        _cadOutputCancellation?.Dispose();
        _cadOutputCancellation = null;
        IsCadOutputPreviewOpen = false;
        IsCadOutputPreviewLoading = false;
        CanConfirmCadOutputPreview = false;
        CadOutputPreviewSnapshot = null;
        _cadOutputPreparedDocument = null;
        _cadOutputItemIds = null;
        _cadOutputItemDocument = null;
        _cadOutputItemScope = null;
        _cadOutputEffectiveSha256 = null;
        OnPropertyChanged(nameof(IsMultiItemOutput));
        OnPropertyChanged(nameof(IsMultiItemStlExport));
        CadOutputPreviewState = CadOutputPreviewState.NotCompiled;
        SetCadOutputChecksNotRun();
        SetCadOutputBlockedSummary(DesktopDisplayMessage.Raw(string.Empty));
    }

    /// <summary>
    /// Builds the print check service from the width, depth and height of the current output build
    /// volume.
    /// </summary>
    private PrintCheckService CreatePrintCheckService()
    {
        return new PrintCheckService(new TorviNia.Core.Printing.BuildVolume(
            CadOutputBuildVolume.Width,
            CadOutputBuildVolume.Depth,
            CadOutputBuildVolume.Height));
    }

}
