/*
 * Manages the session's editing state: snap settings, which document the view shows, the lifecycle
 * of native modeling drafts, saving a compatibility copy, and template previews. A command draft,
 * a native draft, a template proposal and a gesture start document are treated as mutually
 * exclusive, and the entry points refuse to start while another of them is active. Native drafts
 * run from begin or attach, through refreshes of their preview, to apply or discard. Template
 * previews capture a versioned request before each await and check it again afterwards, so a
 * preview whose source changed meanwhile throws instead of installing. Almost every state change
 * raises SessionChanged so the views can redraw.
 */
using Brinelor.Desktop.Cad.DesignTemplates;
using TorviNia.AiClient;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.AiClient.Native;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
    public CadDocument Document => _editor.Document;
    /// <summary>
    /// The legacy interpretation is required only for the unspecified legacy frame; every other
    /// coordinate frame returns false.
    /// </summary>
    public CadProjectAuthoringContext AuthoringContext => _authoringContext;    public bool RequiresLegacyCoordinateInterpretation =>
        _authoringContext.CoordinateFrame == CadCoordinateFrame.UnspecifiedLegacyV1;
    /// <summary>
    /// A null DesignData is replaced by an empty archive object, so the snapshot always carries
    /// design data even for projects that never had any.
    /// </summary>
    public CadProjectSnapshot CreateProjectSnapshot() => new(
        Document with { DesignData = Document.DesignData ?? new CadDesignArchiveData() },
        _authoringContext, 0) { SourceVersion = 6, BusinessMetadata = _projectBusinessMetadata };
    /// <summary>
    /// Reads from ActiveEditor, which can be the template preview editor, so the setters below
    /// write both editors to keep their values in step.
    /// </summary>
    public double SnapIncrement => ActiveEditor.SnapIncrement;
    public void SetSnapIncrement(double increment)
    {
        // Accepts the half-open range (0, 100]. NaN and infinities fail the IsFinite test, so 0.5
        // and 100 pass while 0 and -1 throw.
        if (!double.IsFinite(increment) || increment is <= 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(increment));
        _editor.SnapIncrement = increment;
        if (_templatePreviewEditor is not null) _templatePreviewEditor.SnapIncrement = increment;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    public double RotationSnapDegrees => ActiveEditor.RotationSnapDegrees;
    public void SetRotationSnapDegrees(double degrees)
    {
        // Unlike the snap increment, 0 is allowed here, so the range is [0, 90].
        if (!double.IsFinite(degrees) || degrees is < 0 or > 90)
            throw new ArgumentOutOfRangeException(nameof(degrees));
        _editor.RotationSnapDegrees = degrees;
        if (_templatePreviewEditor is not null) _templatePreviewEditor.RotationSnapDegrees = degrees;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// The first non-null source wins: the command preview, then the AI candidate, then the native
    /// interaction preview, then the gesture editor's document (only during a command gesture), and
    /// finally the editable document.
    /// </summary>
    public CadDocument PreviewDocument
        => _commandPreviewDocument
            ?? _aiCandidatePreview
            ?? NativeInteractionPreview
            ?? ((_isCommandGesture ? _gestureEditor?.Document : null) ?? EditableDocument);
    /// <summary>
    /// Comparing with true turns a missing draft into false instead of null.
    /// </summary>
    public bool CanEditIndependentNativeSelection =>
        _nativeDraft?.CanEditIndependentObjects(Document.SelectedObjectIds) == true;

    /// <summary>
    /// Returns null when the candidate is hidden. When the current selection can be edited
    /// independently it returns the formal Document. Otherwise it returns the native preview, and
    /// when the draft allows independent formal edits the selection is narrowed to ids present in
    /// the preview. For example, selection {A, B} against a preview containing only A becomes {A}.
    /// </summary>
    private CadDocument? NativeInteractionPreview => _showNativeCandidate ? !CanEditIndependentNativeSelection
        ? _nativePreviewDocument is { } p && _nativeDraft?.AllowsIndependentFormalEdits == true
            ? p with { SelectedObjectIds = Document.SelectedObjectIds.Where(id => p.Objects.Any(x => x.Id == id)).ToHashSet() }
            : _nativePreviewDocument
        : Document : null;
    public CadDocument EditableDocument => ActiveEditor.Document;
    public bool HasEditableTemplatePreview => _templatePreviewEditor is not null;
    public CadNativeDraft? NativeDraft => _nativeDraft;
    public bool IsShowingNativeCandidate => _nativeDraft is not null && _showNativeCandidate;
    public void ShowNativeCandidate(bool showCandidate)
    {
        if (_nativeDraft is null || _showNativeCandidate == showCandidate) return;
        _showNativeCandidate = showCandidate;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refuses to start while any other draft, proposal or gesture exists. It captures the current
    /// document, workplane and authoring context at this moment, and they are used later when the
    /// draft is applied.
    /// </summary>
    public CadNativeDraft BeginNativeDraft(CadNativeScope scope, CadNativeBudget? budget = null, CadOperationAdvancedExecutor? advancedExecutor = null, CadNativeTimingMode timingMode = CadNativeTimingMode.Continuous, Func<CadNativeStage, CancellationToken, Task>? presentStage = null, IDesktopCadBrepEvaluator? brepEvaluator = null)
    {
        EnsureWritable();
        if (_commandDraft is not null || _nativeDraft is not null || _templateProposal is not null || _gestureStartDocument is not null)
            throw new InvalidOperationException("请先完成或放弃当前预览与编辑操作。");
        // An unmetered local-task budget selects the local-task executors; a null budget takes the
        // regular ones.
        var executors = budget?.UnmeteredLocalTask == true
            ? DesktopCadGeometryWorker.CreateLocalTaskExecutors()
            : DesktopCadGeometryWorker.CreateExecutors();
        // A supplied B-rep evaluator replaces only the Brep entries. Staged execution is wired in
        // only when the evaluator supports it.
        if (brepEvaluator is not null)
        {
            var brep = new DesktopCadBrepDraftExecutor(brepEvaluator);
            executors = executors with
            {
                Brep = brep.ExecuteAsync,
                BrepStages = brep.SupportsStages ? brep.ExecuteStagesAsync : null
            };
        }
        // The request size limit is 1024 * 1024 bytes (1 MiB) without a B-rep evaluator and 128
        // MiB with one.
        _nativeDraft = new(Document, scope, budget, geometryExecutors: advancedExecutor is null ? executors : executors with { Advanced = advancedExecutor }, initialWorkplane: Workplane,
            maximumRequestBytes: brepEvaluator is null ? 1024 * 1024 : 128 * 1024 * 1024,
            timingMode: timingMode, presentStage: presentStage);
        // Kept so ApplyNativeDraft can tell the draft whether the authoring context has changed
        // since the draft began.
        _nativeDraftAuthoringContext = _authoringContext;
        _showNativeCandidate = true;
        _nativePreviewDocument = _nativeDraft.GetSnapshot().Document;
        SessionChanged?.Invoke(this, EventArgs.Empty); return _nativeDraft;
    }
    public CadNativeDraftSnapshot? RefreshNativePreview(CadNativeDraft expectedDraft)
    {
        // A draft that has been replaced or discarded returns null instead of overwriting the
        // current preview.
        if (!ReferenceEquals(_nativeDraft, expectedDraft)) return null;
        var snapshot = expectedDraft.GetSnapshot(); _nativePreviewDocument = snapshot.Document; SessionChanged?.Invoke(this, EventArgs.Empty);
        return snapshot;
    }
    public void ShowNativeCandidateView(CadNativeDraft expectedDraft, CadDocument document)
    {
        // A stage from a superseded draft or from another project throws. An accepted stage is
        // stored as a detached snapshot.
        if (!ReferenceEquals(_nativeDraft, expectedDraft) || document.ProjectId != Document.ProjectId)
            throw new InvalidOperationException("LOCAL_NATIVE_STAGE_STALE");
        _nativePreviewDocument = document.CreateDetachedSnapshot();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// A recovered draft keeps its original authoring context rather than the current one, so a
    /// context change between the two is reported when the draft is applied.
    /// </summary>
    public void AttachRecoveredNativeDraft(CadNativeDraft draft, CadProjectAuthoringContext originalContext)
    {
        EnsureWritable();
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(originalContext);
        if (_commandDraft is not null || _nativeDraft is not null || _templateProposal is not null || _gestureStartDocument is not null)
            throw new InvalidOperationException("请先完成或放弃当前预览与编辑操作。");
        var snapshot = draft.GetSnapshot();
        if (snapshot.Document.ProjectId != Document.ProjectId)
            throw new InvalidOperationException("请先打开此恢复任务所属的工程。");
        _nativeDraft = draft; _nativeDraftAuthoringContext = originalContext;
        _showNativeCandidate = true; _nativePreviewDocument = snapshot.Document;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    public void ApplyNativeDraft(long expectedDraftRevision)
    {
        var draft = _nativeDraft ?? throw new InvalidOperationException("当前没有原生建模草稿。");
        if (_templateProposal is not null || _gestureStartDocument is not null)
            throw new InvalidOperationException("请先完成其它编辑或预览。");
        // The draft commits through the callback, tagged "ai". The last argument tells it whether
        // the context it began under is still current. The fields are cleared only after
        // ApplyByHost returns, so if it throws the draft stays attached.
        draft.ApplyByHost(Document, expectedDraftRevision, document =>
            Commit(document, null, "ai"), _nativeDraftAuthoringContext == _authoringContext);
        _nativeDraft = null;
        _nativePreviewDocument = null;
        _nativeDraftAuthoringContext = null;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Every check must match the current snapshot: revision, configuration, geometry and program
    /// fingerprints, and the task, draft, project and base-revision facts. A report made for an
    /// earlier revision therefore cannot approve a later draft, and a missing fact counts as a
    /// failure.
    /// </summary>
    public void ApplyInspectedNativeDraft(long expectedDraftRevision, CadNativeAgentInspection inspection, string configurationFingerprint)
    {
        var snapshot = (_nativeDraft ?? throw new InvalidOperationException("当前没有建模草稿。")).GetSnapshot();
        var facts = inspection.Facts;
        if (!inspection.CanPropose ||
            inspection.DraftRevision != expectedDraftRevision ||
            snapshot.DraftRevision != expectedDraftRevision ||
            inspection.ConfigurationFingerprint != configurationFingerprint ||
            inspection.GeometryFingerprint != CadProceduralEvaluator.DocumentFingerprint(snapshot.Document) ||
            inspection.ProgramFingerprint != CadProceduralEvaluator.ProgramFingerprint(snapshot.Document) ||
            !facts.TryGetProperty("TaskId", out var task) || task.GetGuid() != snapshot.TaskId ||
            !facts.TryGetProperty("DraftId", out var draftId) || draftId.GetGuid() != snapshot.DraftId ||
            !facts.TryGetProperty("ProjectId", out var project) || project.GetGuid() != snapshot.Document.ProjectId ||
            !facts.TryGetProperty("BaseDocumentRevision", out var baseRevision) || baseRevision.GetInt64() != snapshot.BaseDocumentRevision)
            throw new InvalidOperationException("检查报告未通过或已过期，请重新检查当前方案。");
        ApplyNativeDraft(expectedDraftRevision);
    }
    public void DiscardNativeDraft()
    {
        // Safe to call without a draft; the fields are cleared and SessionChanged is raised in
        // either case.
        _nativeDraft?.Discard(); _nativeDraft = null; _nativePreviewDocument = null; _nativeDraftAuthoringContext = null; SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Starts an EditProgram command and previews baking the whole program, since no through-node
    /// is given. It throws when the project has no procedural program.
    /// </summary>
    public async Task<CadNativeCallReceipt> PreviewProceduralBakeAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var program = Document.Procedural?.Program ?? throw new InvalidOperationException("当前工程没有生成关系。");
        return await BeginCommand("EditProgram").PreviewBakeAsync(program, throughNodeId: null, materialize: DesktopCadGeometryWorker.MaterializeDocumentAsync, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
    public async Task SaveCompatibilityCopyAsync(string path, CancellationToken cancellationToken = default)
    {
        EnsureWritable(); ArgumentException.ThrowIfNullOrWhiteSpace(path); cancellationToken.ThrowIfCancellationRequested();
        // Saving is refused while any preview or edit is pending, so the copy reflects only the
        // committed document.
        if (_nativeDraft is not null || _templateProposal is not null || _commandDraft is not null || _gestureStartDocument is not null)
            throw new InvalidOperationException("请先完成或放弃当前预览。");
        var fullPath = Path.GetFullPath(path);
        // The path is checked twice: once as given and once after the ".selritia" extension is
        // appended, so neither "project" nor "project.selritia" can resolve to the open project
        // file. Comparison ignores case only on Windows, matching that file system.
        if (ProjectPath is not null && string.Equals(Path.GetFullPath(ProjectPath), fullPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidOperationException("兼容副本必须使用不同文件名，不能覆盖生成工程。");
        // The extension check ignores case, so ".SELRITIA" is kept as is and not appended.
        if (!fullPath.EndsWith(".selritia", StringComparison.OrdinalIgnoreCase)) fullPath += ".selritia";
        if (ProjectPath is not null && string.Equals(Path.GetFullPath(ProjectPath), fullPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidOperationException("兼容副本必须使用不同文件名，不能覆盖生成工程。");
        // The snapshot is taken at the moment of the call, then converted and written in two steps
        // under the project budget.
        var prepared = await DesktopMobileProjectConverter.PrepareAsync(CreateProjectSnapshot(), cancellationToken, _projectBudget).ConfigureAwait(false);
        await DesktopMobileProjectConverter.SaveAsync(prepared, fullPath, cancellationToken, _projectBudget).ConfigureAwait(false);
    }
    public TemplateGenerationProposal? TemplateProposal => _templateProposal;
    public CadTemplateInsertMode TemplateInsertMode => _templateInsertMode;
    public TemplateGenerationCapabilities GetTemplateCapabilities(ParametricTemplateDefinition definition) => _templateGenerators.GetCapabilities(definition);
    public async ValueTask<TemplateGenerationProposal> PreviewTemplateAsync(ParametricTemplateDefinition definition, IReadOnlyDictionary<string, TemplateParameterValue> parameters, CancellationToken cancellationToken = default, CadTemplateInsertMode insertMode = CadTemplateInsertMode.NewItem)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(parameters);
        cancellationToken.ThrowIfCancellationRequested();
        // The request is captured before generation starts, so any change to the document, the
        // preview or the context during the await is detected afterwards.
        var request = BeginTemplatePreviewRequest();
        var proposal = await GenerateTemplateProposalAsync(definition, parameters, request, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return await PrepareTemplatePreviewAsync(proposal, insertMode, request, cancellationToken);
    }
    private async Task<TemplateGenerationProposal> GenerateTemplateProposalAsync(ParametricTemplateDefinition definition, IReadOnlyDictionary<string, TemplateParameterValue> parameters, TemplatePreviewRequest request, CancellationToken cancellationToken)
    {
        // The generator receives the workspace width and depth and the embedded typeface
        // fingerprint.
        var context = new TemplateGenerationContext(_workspaceWidth, _workspaceDepth, true, 1, EmbeddedCadTypefaceProvider.AssetFingerprint);
        var proposal = await _templateGenerators.GenerateAsync(definition, context, parameters, cancellationToken);
        // Validated straight after the await, before any transform work is done on a possibly
        // stale result.
        ValidateTemplatePreviewRequest(request, cancellationToken);
        // Generated geometry is Z-up. For projects in the Y-up frame it is transformed into a
        // workspace whose height is at least 1: a height of 0.4 or null becomes 1, while 3 stays
        // 3.
        if (request.Context.CoordinateFrame == CadCoordinateFrame.RealityMapperYUp)
        {
            var targetWorkspace = new CadReferenceWorkspaceSnapshot(
                CadReferenceWorkspaceMode.Custom,
                "模板生成工作区",
                _workspaceWidth,
                _workspaceDepth,
                Math.Max(request.Context.ReferenceWorkspace.Height ?? 1, 1));
            proposal = proposal with
            {
                Document = CadCoordinateFrameTransformer.Transform(
                    proposal.Document,
                    CadCoordinateFrame.WindowsZUp,
                    CadCoordinateFrame.RealityMapperYUp,
                    targetWorkspace)
            };
        }
        return proposal;
    }
    /// <summary>
    /// External proposals skip generation but go through the same validation, id rehydration and
    /// target preparation.
    /// </summary>
    public async Task<TemplateGenerationProposal> PreviewExternalTemplateProposalAsync(
        TemplateGenerationProposal proposal, CadTemplateInsertMode insertMode = CadTemplateInsertMode.NewItem,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(proposal); cancellationToken.ThrowIfCancellationRequested();
        return await PrepareTemplatePreviewAsync(proposal, insertMode, BeginTemplatePreviewRequest(), cancellationToken);
    }
    private TemplatePreviewRequest BeginTemplatePreviewRequest()
    {
        // Any command candidate is cancelled first. The counter is incremented, which also
        // invalidates every earlier request that is still in flight.
        EnsureNoCommandCandidate(cancelCommand: true);
        return new TemplatePreviewRequest(++_templatePreviewRequestVersion, Document, _templatePreviewEditor?.Document, _authoringContext);
    }
    private void ValidateTemplatePreviewRequest(TemplatePreviewRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested(); EnsureNoCommandCandidate(cancelCommand: true);
        // Reference equality is used, so replacing the document, the preview document or the
        // context with anything new (even an equal value) makes the request stale.
        if (request.Version != _templatePreviewRequestVersion || !ReferenceEquals(request.Source, Document)
            || !ReferenceEquals(request.Preview, _templatePreviewEditor?.Document) || !ReferenceEquals(request.Context, _authoringContext))
            throw new InvalidOperationException("模板生成期间工程或预览已改变，请重新生成。");
    }
    /// <summary>
    /// The mode, the object count and the document contents are checked before anything is
    /// installed. The proposal returned carries the rehydrated document, so the ids used later when
    /// applying are those of the preview.
    /// </summary>
    private async Task<TemplateGenerationProposal> PrepareTemplatePreviewAsync(TemplateGenerationProposal proposal, CadTemplateInsertMode insertMode, TemplatePreviewRequest request, CancellationToken cancellationToken)
    {
        ValidateTemplatePreviewRequest(request, cancellationToken);
        if (!Enum.IsDefined(insertMode)) throw new ArgumentOutOfRangeException(nameof(insertMode));
        if (proposal.Document.Objects.Count == 0) throw new InvalidDataException("外部模板提案没有可预览对象。 ");
        CadDocumentValidator.Validate(proposal.Document);
        var previewDocument = CustomShapeStore.RehydrateWithNewIds(proposal.Document);
        proposal = proposal with { Document = previewDocument };
        var target = await PrepareOrdinaryTemplateTargetAsync(previewDocument, insertMode, request.Source,
            cancellationToken, proposal.Definition.GeneratesPartSet);
        // Checked again because the target preparation awaited; state is assigned only after this
        // passes.
        ValidateTemplatePreviewRequest(request, cancellationToken);
        SetTemplatePreviewEditor(target);
        // The source document is kept so ApplyTemplateProposal can refuse if the formal document
        // changes after the preview.
        _templateProposal = proposal; _ordinaryTemplateSource = request.Source; _templateInsertMode = insertMode;
        _templateReeditRecordId = null; SessionChanged?.Invoke(this, EventArgs.Empty); return proposal;
    }
    /// <summary>
    /// A document without a procedural section is returned unchanged. Otherwise it is re-evaluated
    /// from its base document and program, and the selection, DesignData and Assembly of the input
    /// are carried onto the result.
    /// </summary>
    private static async Task<CadDocument> ReevaluateFragmentInsertionAsync(CadDocument document, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var procedural = document.Procedural; if (procedural is null) return document;
        var selection = document.SelectedObjectIds;
        await using var workerScope = new DesktopCadGeometryWorker.EvaluationScope();
        var executors = workerScope.Executors;
        // These wrappers bind the cancellation token into executor signatures that lack one; a
        // missing executor stays null.
        CadOperationBooleanExecutor? boolean = executors.Boolean is null ? null : (editor, operation, ids) =>
            executors.Boolean(editor, operation, ids, cancellationToken);
        var profile = executors.Profile;
        CadOperationProfileExecutor? profileExecutor = profile is null ? null : (definition, name, role, transform) =>
            profile(definition, name, role, transform, cancellationToken);
        var evaluation = await CadProceduralEvaluator.EvaluateAsync(
            procedural.BaseDocument, procedural.Program, procedural,
            boolean,
            profileExecutor,
            procedural.EnvironmentFingerprint,
            executors.Advanced,
            cancellationToken: cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return evaluation.Document.WithSelection(selection) with
        {
            DesignData = document.DesignData, Assembly = document.Assembly
        };
    }

    /// <summary>
    /// Nameplate proposals are refused here. The preview document is committed as "human" for
    /// ReplaceCurrent and as "template" otherwise. The selection then goes to the whole group if
    /// the proposal's objects form one; failing that, for part sets, to the objects sharing the
    /// first proposal object's item; and otherwise to every proposal object.
    /// </summary>
    public TemplateGenerationProposal? ApplyTemplateProposal(string projectName)
    {
        if (_templateProposal?.Definition.Id == NameplateTemplateDefinition.Definition.Id)
            throw new InvalidOperationException("姓名牌必须由当前模板编辑会话核验输入后应用。");
        EnsureWritable();
        EnsureOrdinaryGeometryAllowed(); ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        var proposal = _templateProposal ?? throw new InvalidOperationException("当前没有可应用的模板预览。 ");
        var previewDocument = _templatePreviewEditor?.Document ?? throw new InvalidOperationException("当前模板预览文档已经失效。 ");
        var preview = previewDocument;
        var insertMode = _templateInsertMode;
        // The preview was built against _ordinaryTemplateSource, so a formal document that has
        // changed since then would be overwritten.
        if (!ReferenceEquals(_ordinaryTemplateSource, Document))
            throw new InvalidOperationException("模板预览后正式工程已变化，请重新生成。");
        Commit(preview, null, insertMode == CadTemplateInsertMode.ReplaceCurrent ? "human" : "template"); _templateReeditRecordId = null;
        // Uses the proposal's ids, which are the ids from the rehydrated preview. If they form
        // exactly one whole group, that group is selected instead of its members.
        var maintainedGroup = CadGroupHierarchy.FindWholeGroup(Document, proposal.Document.Objects.Select(item => item.Id).ToArray());
        if (maintainedGroup is not null) SelectGroup(maintainedGroup.Id);
        else if (proposal.Definition.GeneratesPartSet && Document.Items is not null &&
            Document.Objects.FirstOrDefault(item => item.Id == proposal.Document.Objects[0].Id)?.ItemId is { } firstPartItem)
            Select(Document.Objects.Where(item => item.ItemId == firstPartItem &&
                proposal.Document.Objects.Any(x => x.Id == item.Id)).Select(item => item.Id).ToArray());
        else Select(proposal.Document.Objects.Select(item => item.Id).ToArray());
        return proposal with { Document = preview };
    }
    public bool DiscardTemplateProposal()
    {
        // Incremented even when there is no proposal, so a preview still generating fails
        // validation and never installs.
        _templatePreviewRequestVersion++;
        _templateReeditRecordId = null;
        if (_templateProposal is null) return false;
        _templateProposal = null; ClearTemplatePreviewEditor(); SessionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
    /// <summary>
    /// Null unless exactly one object is selected in the editable document, which may be the
    /// template preview.
    /// </summary>
    public CadObject? SelectedObject => EditableDocument.SelectedObjectIds.Count == 1
        ? EditableDocument.Objects.FirstOrDefault(item => EditableDocument.SelectedObjectIds.Contains(item.Id)) : null;
    public Guid? ActiveGroupId => ActiveEditor.ActiveGroupId;
    public CadWorkplane Workplane => ActiveEditor.Workplane;
    public string? ProjectPath { get; private set; }
    public long ProjectLoadGeneration { get; private set; }
    public bool IsDirty { get; private set; }
    public bool IsReadOnly { get; private set; }
    public string? FormatReadOnlyReason { get; private set; }
}
