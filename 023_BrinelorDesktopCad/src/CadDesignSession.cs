/*
 * Handles the AI side of a design session, checks that edits keep an operations source intact, and
 * edits assembly placement. An AI candidate either replaces the whole session as a new unsaved
 * project or is committed into the current document. _aiLink tracks the AI project's dirty reason
 * and save times. _aiApply holds one undoable apply, which stays valid only while Document is the
 * exact instance it produced. The operations-source helpers decide when an edit needs the source
 * detached and block commits that alter bound objects. Assembly edits check a baseline document
 * reference and must not rewrite the part source model.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Cad.DesignTemplates;

using TorviNia.HostContracts;

namespace Brinelor.Desktop.Cad;

/// <summary>用户可见的一个完整设计；即使它包含多个物体，撤销和保存也按它整体进行。</summary>
public sealed partial class CadDesignSession
{
    public const string BearingHousingMemberBlockCode = "B-BRH-MEMBER";
    public const string BearingHousingIdentityBlockCode = "B-BRH-IDENTITY";
    public const double BookmarkBatchGap = 5d;
    public const int MaximumItemSetMembers = 32;
    public const string BushingMemberBlockCode = "B-BSH-MEMBER";
    public const string BushingIdentityBlockCode = "B-BSH-IDENTITY";
    public const string FrozenRestrictionTransferBlockCode = "B-FROZEN-RESTRICTION-TRANSFER";
    public const int NapkinRingBatchColumns = 5;
    public const double NapkinRingBatchGap = 5d;
    public const string SplitCollarMemberBlockCode = "B-SCL-MEMBER";
    public const string SplitCollarIdentityBlockCode = "B-SCL-IDENTITY";

    /// <summary>
    /// AI project link for the current document; several methods below update it only when its
    /// DocumentId matches the current project.
    /// </summary>
    private CadAiProjectLink? _aiLink;
    /// <summary>
    /// Last AI apply, kept so UndoAiApply can reverse it while Document has not changed since.
    /// </summary>
    private AiApplyRecord? _aiApply;
    private CadDocument? _aiCandidatePreview;
    private long _brepHistoryGeneration;
    private CadCommandDraft? _commandDraft;
    private CadDocument? _commandPreviewDocument;
    private CadProjectAuthoringContext? _commandAuthoringContext;
    private (Guid ProjectId, CadTransformDelta Delta)? _lastConfirmedTransform;
    private CadEditor? _templatePreviewEditor;
    private CadEditor? _gestureEditor;
    private CadDocument? _gestureStartDocument;
    private bool _isSelectionTransformGesture;
    private bool _isGroupTransformGesture;
    private int _undoDepth;
    private int _redoDepth;
    private int _previewUndoDepth;
    private int _previewRedoDepth;
    private CadNativeDraft? _nativeDraft;
    private CadDocument? _nativePreviewDocument;
    private CadProjectAuthoringContext? _nativeDraftAuthoringContext;
    private TemplateGenerationProposal? _templateProposal;
    private long _templatePreviewRequestVersion;
    private readonly DesktopTemplateGeneratorRegistry _templateGenerators;
    private readonly Func<CadDocumentNames> _documentNames;
    private readonly TimeProvider _nameClock;
    private bool _automaticProjectNamePending;
    private string? _savedProjectName;
    private long _projectNameVersion;
    private bool _migrationCopyNamed;
    private CadProjectBusinessMetadata? _projectBusinessMetadata;
    private bool _metadataDirty;
    private long _metadataRevision;
    private readonly CadProjectResourceBudget _projectBudget;
    private bool _isCommandGesture;
    private CadProjectAuthoringContext? _commandGestureContext;
    private (Guid ItemId, CadObject[] Objects, CadRigidPose Frame, CadGroup[] Groups, CadMeshData Mesh)? _itemLocalGeometry;
    private long _cableRouteHighWater;
    private long _winderClipHighWater;
    private string? _savedDesignFingerprint;
    private string? _templateReeditRecordId;
    private CadDocument? _ordinaryTemplateSource;
    private CadDocument? _newProjectEmptyTemplateTarget;

    public CadProjectSnapshot? LastSavedSnapshot { get; private set; }

    public CadDocument? AiCandidatePreview => _aiCandidatePreview;
    /// <summary>
    /// The event is skipped when the same candidate instance is shown again.
    /// </summary>
    public void ShowAiCandidatePreview(CadDocument? candidate) { if (ReferenceEquals(_aiCandidatePreview,candidate)) return; _aiCandidatePreview = candidate; SessionChanged?.Invoke(this, EventArgs.Empty); }
    public bool HasOperationsSource => Document.OperationsSource is not null;
    /// <summary>
    /// True when the document has an operations source, or native CadQuery with no local execution
    /// provider, and nothing is read-only. Any pending command draft, native draft, template
    /// proposal, gesture or editable template preview also makes it false.
    /// </summary>
    public bool CanRebuildOperationsParameters => (Document.OperationsSource is not null || Document.CadQuery is { IsNative:true, LocalExecutionProvider:null }) && !IsReadOnly && FormatReadOnlyReason is null && Document.Procedural?.ReadOnlyReason is null && _commandDraft is null && _nativeDraft is null && _templateProposal is null && _gestureStartDocument is null && !HasEditableTemplatePreview;

    /// <summary>
    /// The display name defaults to the file name without its extension, so a candidate file named
    /// bracket.ext opens as bracket.
    /// </summary>
    public async Task OpenAiCandidateAsync(string candidatePath, bool asNewProject, CadAiProjectLink link, string? displayName = null, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(candidatePath);
        EnsureDslEditable();
        var previous = Document;
        var snapshot = await DesktopProjectFileService.LoadAsync(candidatePath, _projectBudget, cancellationToken);
        // The load may finish even after cancellation was requested, so cancellation is checked
        // again before any state changes.
        cancellationToken.ThrowIfCancellationRequested();
        // The await lets the user open or edit another document meanwhile; a different Document
        // instance means the candidate no longer belongs to this context.
        if (!ReferenceEquals(previous, Document)) throw new InvalidOperationException("CONTEXT_STALE");
        OpenAiCandidate(snapshot, asNewProject, link, displayName ?? Path.GetFileNameWithoutExtension(candidatePath));
    }

    public void OpenAiCandidate(CadProjectSnapshot candidate, bool asNewProject, CadAiProjectLink link, string displayName)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(link);
        EnsureDslEditable();

        // When not opening as a new project, the candidate is committed into the open document,
        // which requires the same ProjectId.
        if (!asNewProject)
        {
            RecordAiApplied(candidate, link);
            return;
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // A version 0 snapshot that contains hole objects uses the older hole semantics and is
        // rejected; any other snapshot is loaded with version 1 from here on.
        if (candidate.AuthoringContext.HoleEvaluationVersion == 0 &&
            candidate.Document.Objects.Any(item => item.Role == CadObjectRole.Hole))
            throw new CadHoleSemanticsCompatibilityException();
        var loaded = candidate with { Document = CadDesignItemService.MigrateLegacy(candidate.Document) };
        ClearItemLocalGeometryCache();
        _automaticProjectNamePending = false;
        // The generation counter is raised after loading, so code holding an older generation can
        // tell the project was replaced.
        _editor.LoadDocument(loaded.Document);
        ProjectLoadGeneration++;
        _projectBusinessMetadata = loaded.BusinessMetadata;
        _metadataDirty = false;
        // A read-only reason from the file wins over the procedural one; either reason makes the
        // session read-only.
        FormatReadOnlyReason = loaded.ReadOnlyReason ?? loaded.Document.Procedural?.ReadOnlyReason;
        IsReadOnly = FormatReadOnlyReason is not null;
        _lastConfirmedTransform = null;
        _authoringContext = loaded.AuthoringContext with { HoleEvaluationVersion = 1 };
        _migrationCopyNamed = false;
        SynchronizeAuthoringWorkspace();
        ClearTemplatePreviewEditor();
        // With no path and no saved name the project counts as new and unsaved, so the next save
        // needs a location.
        ProjectPath = null;
        ProjectName = displayName;
        _savedProjectName = null;
        _projectNameVersion++;
        RequiresDesktopMigration = true;
        IsDirty = true;
        _savedDesignFingerprint = null;
        // Undo and redo history are cleared together with their authoring contexts, so undo cannot
        // step back into the previous project.
        _undoDepth = 0;
        _redoDepth = 0;
        _undoAuthoringContexts.Clear();
        _redoAuthoringContexts.Clear();
        _aiApply = null;
        // The link is re-pointed to the loaded document's id and marked as a new, unsaved project.
        _aiLink = link with { Dirty = CadAiDirtyReason.NewProject, DocumentId = Document.ProjectId, SaveFailedAt = null };
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The coordinate-frame undo entry carries both authoring contexts, so one undo restores the
    /// document, the frame and the context together.
    /// </summary>
    public void RecordAiApplied(CadProjectSnapshot candidate, CadAiProjectLink link)
    {
        ArgumentNullException.ThrowIfNull(candidate); ArgumentNullException.ThrowIfNull(link); EnsureDslEditable();
        // A candidate from another project is refused rather than merged.
        if (candidate.Document.ProjectId != Document.ProjectId) throw new InvalidDataException("CONTEXT_STALE");
        var previous = _aiLink;
        Commit(candidate.Document,
            new CadCoordinateFrameUndoEntry(_authoringContext.CoordinateFrame, candidate.AuthoringContext.CoordinateFrame)
            { PreviousContext = _authoringContext, NextContext = candidate.AuthoringContext }, "ai");
        // The record keeps the committed Document and the link as it was before the apply.
        _aiApply = new(Document, previous);
        _aiLink = link with { Dirty = CadAiDirtyReason.Applied, DocumentId = Document.ProjectId, SaveFailedAt = null };
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any later commit replaces Document, so the apply can then no longer be undone through this
    /// path.
    /// </summary>
    public bool CanUndoAiApply => _aiApply is not null && ReferenceEquals(_aiApply.Document, Document);
    public bool UndoAiApply()
    {
        var record = _aiApply;
        // The state is cleared only when Undo reports success.
        if (record is null || !ReferenceEquals(record.Document, Document) || !Undo()) return false;
        // After the undo the link is marked as changed by parameters.
        _aiApply = null; _aiLink = _aiLink is null ? null : _aiLink with { Dirty = CadAiDirtyReason.Parameters };
        SessionChanged?.Invoke(this, EventArgs.Empty); return true;
    }

    public CadAiProjectLink? GetAiProjectLink(Guid documentId)
    {
        var link = _aiLink;
        if (link is null || link.DocumentId != documentId || Document.ProjectId != documentId) return null;
        // A clean document with a recorded save time reports no dirty reason, whatever reason is
        // stored.
        return IsDirty || !link.SavedAt.HasValue ? link : link with { Dirty = CadAiDirtyReason.None };
    }

    public void RebindAiProject(string localProjectId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localProjectId);
        // Does nothing when no link exists.
        if (_aiLink is not null) _aiLink = _aiLink with { LocalProjectId = localProjectId };
    }
    public bool BindAiProjectToOpenFile(CadAiProjectLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Binding needs a saved file, no unsaved edits and a link for the open project; the link
        // is then treated as saved at this moment.
        if (ProjectPath is null || IsDirty || link.DocumentId != Document.ProjectId) return false;
        _aiLink = link with {DocumentId=Document.ProjectId,Dirty=CadAiDirtyReason.None,SavedAt=_nameClock.GetUtcNow(),SaveFailedAt=null};
        SessionChanged?.Invoke(this,EventArgs.Empty);return true;
    }
    public bool NotifyAiProjectSaved(CadProjectSnapshot snapshot, string displayName, string locationToken, bool saveAs)
    {
        ArgumentNullException.ThrowIfNull(snapshot); ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        // The link is matched against the saved snapshot's project id, not the current document.
        var link = _aiLink; if (link is null || link.DocumentId != snapshot.Document.ProjectId) return false;
        _aiLink = link with { Dirty = CadAiDirtyReason.None, SavedAt = _nameClock.GetUtcNow(), SaveFailedAt = null };
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
    /// <summary>
    /// A failed save only stamps the failure time; the dirty reason is kept.
    /// </summary>
    public void NotifyAiProjectSaveFailed() { var link = _aiLink; if (link is null || link.DocumentId != Document.ProjectId) return; _aiLink = link with { SaveFailedAt = _nameClock.GetUtcNow() }; SessionChanged?.Invoke(this, EventArgs.Empty); }

    public void RecordAiParametersApplied(CadDocument baseline, CadDocument candidate)
    {
        ArgumentNullException.ThrowIfNull(baseline); ArgumentNullException.ThrowIfNull(candidate);
        if (!CanRebuildOperationsParameters) throw new InvalidOperationException("EDIT_SCOPE_UNAVAILABLE");
        // The baseline must be the same project at the same revision, so parameters computed from
        // an older state are rejected.
        if (Document.ProjectId != baseline.ProjectId || Document.Revision != baseline.Revision)
            throw new InvalidOperationException("CONTEXT_STALE");
        // A baseline without an operations source needs a native CadQuery candidate, and a
        // baseline with one needs a candidate that still has one.
        if (baseline.OperationsSource is null ? candidate.CadQuery is not { IsNative:true } : candidate.OperationsSource is null)
            throw new InvalidDataException("OPERATIONS_SOURCE_INVALID");
        // Committed without an AI undo record, so UndoAiApply no longer applies.
        Commit(candidate, null, "ai"); _aiApply = null;
        var link = _aiLink;
        if (link?.DocumentId == Document.ProjectId) _aiLink = link with { Dirty = CadAiDirtyReason.Parameters, SaveFailedAt = null };
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null kind is always checked. Targets default to the selection. For example, Move never
    /// needs a detach, but an unlisted kind on a selection that contains any bound object does.
    /// </summary>
    public bool RequiresOperationsSourceDetach(CadOperationKind? kind, IEnumerable<Guid>? targets = null)
    {
        var source = Document.OperationsSource;
        if (source is null || kind is { } operation && PreservesOperationsGeometry(operation)) return false;
        var ids = (targets ?? Document.SelectedObjectIds).ToHashSet();
        return source.Bindings.Any(binding => ids.Contains(binding.ObjectId));
    }

    public void EnsureOperationsSourceEditable(CadOperationKind? kind, IEnumerable<Guid>? targets = null)
    {
        if (RequiresOperationsSourceDetach(kind, targets)) throw new CadOperationsSourceDetachRequiredException();
    }

    /// <summary>
    /// Returns false when there is nothing to detach.
    /// </summary>
    public bool DetachOperationsSource()
    {
        EnsureDslEditable(); if (Document.OperationsSource is null) return false;
        Commit(Document with { OperationsSource = null }); _aiApply = null;
        var link = _aiLink; if (link?.DocumentId == Document.ProjectId) _aiLink = link with { Dirty = CadAiDirtyReason.Parameters };
        SessionChanged?.Invoke(this, EventArgs.Empty); return true;
    }

    /// <summary>
    /// Kinds that only change placement, mirroring, grouping, naming, appearance, visibility,
    /// locking or selection, and so leave bound geometry alone.
    /// </summary>
    private static bool PreservesOperationsGeometry(CadOperationKind kind) => kind switch
    {
        CadOperationKind.Move or CadOperationKind.Rotate or CadOperationKind.SetMirrorScale or CadOperationKind.Group or CadOperationKind.Ungroup or
        CadOperationKind.Rename or CadOperationKind.SetAppearance or CadOperationKind.SetPresentation or CadOperationKind.SetVisibility or CadOperationKind.Hide or
        CadOperationKind.ShowAll or CadOperationKind.Isolate or CadOperationKind.Lock or CadOperationKind.Unlock or CadOperationKind.Align or
        CadOperationKind.Distribute or CadOperationKind.Select or
        CadOperationKind.SetSelectionTransform or CadOperationKind.SetItemSetTransform or CadOperationKind.SetItemSetView=>true, _=>false };
    /// <summary>
    /// The check runs only when the new document keeps the same source instance. Each bound object
    /// present before must still exist with the same role and mirror scale. Its mesh must be the
    /// same instance or hash to the binding's MeshHash. Bindings for objects absent before are
    /// skipped.
    /// </summary>
    private static void GuardOperationsSourceCommit(CadDocument before, CadDocument after)
    {
        var source = before.OperationsSource; if (source is null || !ReferenceEquals(source, after.OperationsSource)) return;
        foreach (var binding in source.Bindings)
        {
            var a = before.Objects.FirstOrDefault(item => item.Id == binding.ObjectId);
            if (a is null) continue;
            var b = after.Objects.FirstOrDefault(item => item.Id == binding.ObjectId);
            if (b is null || a.Role != b.Role || a.Transform.MirrorScale != b.Transform.MirrorScale ||
                !ReferenceEquals(a.MeshData, b.MeshData) && (b.MeshData is null || CadQuerySource.GeometryHash(b.MeshData) != binding.MeshHash))
                throw new CadOperationsSourceDetachRequiredException();
        }
    }
    /// <summary>
    /// Only an InvalidDataException whose message starts with OPERATIONS_, on a document that had a
    /// source, becomes a detach-required error; any other error gives null.
    /// </summary>
    private static Exception? TranslateOperationsSourceFailure(CadDocument before, Exception error) =>
        before.OperationsSource is not null && error is InvalidDataException { Message: var message } && message.StartsWith("OPERATIONS_", StringComparison.Ordinal)
            ? new CadOperationsSourceDetachRequiredException(error) : null;

    public CadAssemblyResetPlan PreviewAssemblyResetFromEdit(Guid itemId)
    {
        var baseline = Document; var assembly = baseline.Assembly ?? throw new InvalidOperationException("工程没有装配。");
        if (Items.Single(x => x.Id == itemId).IsLocked) throw new InvalidOperationException("锁定物品不能重置装配摆放。");
        var occurrence = assembly.Occurrences.SingleOrDefault(x => x.Id == itemId) ?? throw new InvalidOperationException("物品尚未初始化装配摆放。");
        var affected = new List<Guid> { itemId };
        // The list grows while it is walked, so it collects every descendant through ParentId to
        // ChildId connections. For example, A with child B and B with child C gives [A, B, C].
        for (var index = 0; index < affected.Count; index++) affected.AddRange(assembly.Connections.Where(x => x.ParentId == affected[index]).Select(x => x.ChildId));
        // Resetting moves every descendant, so a single locked one blocks the whole reset.
        if (Items.Any(x => affected.Contains(x.Id) && x.IsLocked)) throw new InvalidOperationException("受影响的子物品已锁定，不能重置装配摆放。");
        // The plan records whether the item hangs from a parent and whether it is grounded,
        // because the reset must undo both.
        return new(baseline, itemId, affected, assembly.Connections.Any(x => x.ChildId == itemId), occurrence.IsGrounded);
    }

    public void ResetAssemblyPoseFromEdit(CadAssemblyResetPlan plan, bool confirmImpacts)
    {
        ArgumentNullException.ThrowIfNull(plan); EnsureNoCommandCandidate(requireNoPreview: true);
        // The plan is tied to the exact document instance it was previewed on.
        if (!ReferenceEquals(Document, plan.Baseline)) throw new InvalidOperationException("重置预览已过期，请重新检查关系和受影响物品。");
        // The plan is computed again and compared, so a plan whose relations or affected items
        // differ from the current assembly is refused.
        var again = PreviewAssemblyResetFromEdit(plan.ItemId);
        if (!again.AffectedItemIds.SequenceEqual(plan.AffectedItemIds) || again.HasParentConnection != plan.HasParentConnection || again.IsGrounded != plan.IsGrounded) throw new InvalidOperationException("装配关系已改变，请重新预览。");
        if (plan.RequiresConfirmation && !confirmImpacts) throw new InvalidOperationException("请先确认要解除的关系和会移动的子物品。");
        var editPose = Items.Single(x => x.Id == plan.ItemId).EditPose;
        // The item is disconnected, then ungrounded, then moved to its edit pose, all in one
        // committed update.
        UpdateAssemblyPlacement(document => { var result = document; if (plan.HasParentConnection) result = CadAssemblyPlacement.Disconnect(result, plan.ItemId); if (plan.IsGrounded) result = CadAssemblyPlacement.Ground(result, plan.ItemId, false); return CadAssemblyPlacement.Move(result, plan.ItemId, editPose); });
    }

    public void UpdateAssemblyPlacement(Func<CadDocument,CadDocument> update)
    {
        EnsureDslEditable(); var before=Document; var after=update(before);
        // Placement transactions may change only assembly data; Objects, Groups, Procedural and
        // DesignData must stay the same references. The result is validated before it is
        // committed.
        if(!ReferenceEquals(before.Objects,after.Objects)||!ReferenceEquals(before.Groups,after.Groups)||!ReferenceEquals(before.Procedural,after.Procedural)||!ReferenceEquals(before.DesignData,after.DesignData)) throw new InvalidOperationException("装配事务不能改写零件源模型。"); CadAssemblyService.Validate(after); Commit(after);
    }
    public void RegisterAssemblyPart(string name,CadPartPurpose purpose){EnsureDslEditable();Commit(CadAssemblyService.Register(Document,Document.SelectedObjectIds,name,purpose));}
    public void EditAssemblyPart(Guid occurrenceId,string name,CadPartPurpose purpose){EnsureDslEditable();Commit(CadAssemblyService.Edit(Document,occurrenceId,name,purpose));}
    /// <summary>
    /// Visibility is applied to every output of the part's definition, either directly on the
    /// object or through the procedural presentation when the document is procedural.
    /// </summary>
    public void SetAssemblyPartVisible(Guid occurrenceId,bool visible){EnsureDslEditable();EnsureNoCommandCandidate(requireNoPreview:true);var baseline=Document;var assembly=baseline.Assembly??throw new InvalidOperationException("工程没有装配。");var part=assembly.Occurrences.Single(p=>p.Id==occurrenceId);var definition=assembly.Definitions.Single(d=>d.Id==part.DefinitionId);var updated=baseline;foreach(var id in definition.OutputIds)updated=updated.Procedural is null?updated.Replace(updated.GetRequiredObject(id)with{IsVisible=visible}):CadProceduralPresentation.SetObject(updated,id,visible);Commit(updated);}
    /// <summary>
    /// After unregistering, the matching item is flagged as excluded from the assembly.
    /// </summary>
    public void UnregisterAssemblyPart(Guid occurrenceId,bool removeReferences=false){EnsureDslEditable();var removed=CadAssemblyService.Unregister(Document,occurrenceId,removeReferences);var editRecord=removed with{Items=removed.Items?.Select(x=>x.Id==occurrenceId?x with{AssemblyExcluded=true}:x).ToArray()};Commit(editRecord);}
}
