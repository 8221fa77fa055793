/*
 * Keeps a private, editable copy of a CAD document for one native editing task and checks every
 * change against a scope, a resource budget and a set of protected objects. The constructor copies
 * the source twice. One copy stays untouched as the baseline and the other becomes the working
 * candidate; it then works out which object ids may be edited, controlled as group inputs, or
 * referenced by name. All state changes go through one lock: Propose moves Editable to
 * ReadyForReview, and ApplyByHost merges disjoint host edits into the candidate before handing a
 * copy to the host's commit callback. Checkpoints capture the whole draft so that Restore or
 * ResumeActive can rebuild it, checking identities, references, receipts and budget again. An
 * asynchronous execution publishes a cancellation source and a completion task, which CancelAsync
 * signals and then waits on.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Services;

namespace TorviNia.Core.Procedural;

public sealed partial class CadNativeDraft
{
    /// <summary>
    /// Lowest request-size limit allowed. The constructor rejects any smaller maximumRequestBytes,
    /// so callers can configure no less than 1,048,576 bytes.
    /// </summary>
    public const int DefaultMaximumRequestBytes = 1024 * 1024;
    /// <summary>
    /// Guards every mutable field below. Nested calls such as Propose into GetSnapshot, or
    /// ApplyByHost into CanMergeIndependentEdits, take it again and rely on Monitor re-entrancy.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Request limit in bytes, fixed at construction and never below DefaultMaximumRequestBytes.
    /// </summary>
    private readonly int _maximumRequestBytes;
    private readonly CadNativeBudget _budget;
    private readonly TimeProvider _time;
    /// <summary>
    /// Timestamp taken at construction; in Continuous timing, Elapsed measures from here.
    /// </summary>
    private readonly long _started;
    private readonly CadNativeTimingMode _timingMode;
    /// <summary>
    /// Start of the execution in progress, or null between executions. In other timing modes only
    /// this interval counts toward Elapsed. The finally block of RestoreStageGeometryAsync adds it
    /// to _elapsedBeforeRestore in Active mode and then clears it.
    /// </summary>
    private long? _activeStarted;
    /// <summary>
    /// Host callback that shows an intermediate stage. RestoreStageGeometryAsync throws if none was
    /// supplied.
    /// </summary>
    private readonly Func<CadNativeStage, CancellationToken, Task>? _presentStage;
    /// <summary>
    /// Copy of the source as it stood at construction. Merge conflict checks, stage identity checks
    /// and checkpoints compare against this, never against the working candidate.
    /// </summary>
    private readonly CadDocument _baseDocument;
    private readonly CadNativeScope _scope;
    /// <summary>
    /// Time carried over from a restored checkpoint, plus finished Active-mode executions. Elapsed
    /// adds any running interval on top.
    /// </summary>
    private TimeSpan _elapsedBeforeRestore;
    /// <summary>
    /// Ids of every object in the source. An id outside this set was created by the draft, and
    /// CanEdit always allows it.
    /// </summary>
    private readonly HashSet<Guid> _originalIds;
    /// <summary>
    /// Source objects this draft may change: unlocked, visible, not in a locked group, inside the
    /// scope and, in Active timing, produced by a procedural or B-rep program.
    /// </summary>
    private readonly HashSet<Guid> _editableIds;
    /// <summary>
    /// Selected, unlocked objects outside locked groups. Group-control operations may target these
    /// even when they are not editable. The set is empty unless allowGroupBooleanControl was set.
    /// </summary>
    private readonly HashSet<Guid> _groupControlIds;
    /// <summary>
    /// Group inputs recorded by DetachGroupInput checks. ValidateProtectedObjects applies these
    /// detachments to the earlier groups before comparing protected groups.
    /// </summary>
    private readonly HashSet<Guid> _detachedGroupInputIds = [];
    private readonly CadOperationBooleanExecutor? _booleanExecutor;
    private readonly CadOperationProfileExecutor? _profileExecutor;
    private readonly CadOperationAdvancedExecutor? _advancedExecutor;
    private readonly CadNativeGeometryExecutors? _geometryExecutors;
    /// <summary>
    /// Working candidate. Accepted changes replace it with a new document instead of mutating it in
    /// place.
    /// </summary>
    private CadDocument _document;
    /// <summary>
    /// Maps names to object ids. It starts with object:&lt;id&gt; for each editable object, and
    /// host adoption rebuilds it from procedural output bindings.
    /// </summary>
    private Dictionary<string, Guid> _references;
    /// <summary>
    /// Keyed by call id with ordinal comparison: the request fingerprint and the receipt returned
    /// for that call. Restored entries must carry 64-character fingerprints.
    /// </summary>
    private readonly Dictionary<string, (string Fingerprint, CadNativeCallReceipt Receipt)> _receipts = new(StringComparer.Ordinal);
    private CadNativeDraftState _state = CadNativeDraftState.Editable;
    /// <summary>
    /// Draft revision. Zero means no change has been accepted yet; Propose rejects that value and
    /// AdoptMaterializedResult requires it.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Counted against the budget's MaximumOperations and MaximumCalls whenever the BudgetExceeded
    /// transition is evaluated.
    /// </summary>
    private int _attemptedOperations;
    private int _attemptedCalls;
    private CadWorkplane _workplane = CadWorkplane.BuildPlate;
    /// <summary>
    /// Set only while an execution runs. CancelAsync signals the source and awaits the completion.
    /// CreateCheckpoint and RestoreStageGeometryAsync refuse to start while a completion exists.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;
    private TaskCompletionSource? _activeCompletion;

    /// <summary>
    /// New identities for each instance. The constructor that restores a checkpoint replaces TaskId
    /// and DraftId with the saved values, but Generation stays new, so stages from a resumed draft
    /// carry a different generation.
    /// </summary>
    public Guid TaskId { get; } = Guid.NewGuid();
    public Guid Generation { get; } = Guid.NewGuid();
    public Guid DraftId { get; } = Guid.NewGuid();

    /// <summary>
    /// Checks every argument before copying anything, then derives the editable, group-control and
    /// reference sets from the source. It throws on a null source, a request limit below the
    /// default, an undefined scope or timing mode, or an invalid document, workplane or budget.
    /// </summary>
    public CadNativeDraft(
        CadDocument source,
        CadNativeScope scope,
        CadNativeBudget? budget = null,
        CadOperationBooleanExecutor? booleanExecutor = null,
        CadOperationProfileExecutor? profileExecutor = null,
        TimeProvider? timeProvider = null,
        CadWorkplane? initialWorkplane = null,
        CadOperationAdvancedExecutor? advancedExecutor = null,
        CadNativeGeometryExecutors? geometryExecutors = null,
        bool allowGroupBooleanControl = false,
        int maximumRequestBytes = DefaultMaximumRequestBytes,
        CadNativeTimingMode timingMode = CadNativeTimingMode.Continuous,
        Func<CadNativeStage, CancellationToken, Task>? presentStage = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumRequestBytes, DefaultMaximumRequestBytes);
        _maximumRequestBytes = maximumRequestBytes;
        if (!Enum.IsDefined(scope))
        {
            throw new ArgumentOutOfRangeException(nameof(scope));
        }
        // The source must be valid, and any procedural state must be editable, before a draft can
        // start from it.
        CadDocumentValidator.Validate(source);
        if (source.Procedural is { } sourceState)
        {
            CadProceduralEvaluator.EnsureEditable(sourceState, source);
        }
        _budget = budget ?? new CadNativeBudget();
        _budget.Validate();
        _time = timeProvider ?? TimeProvider.System;
        if (!Enum.IsDefined(timingMode))
        {
            throw new ArgumentOutOfRangeException(nameof(timingMode));
        }
        _timingMode = timingMode;
        _presentStage = presentStage;
        _started = _time.GetTimestamp();
        _workplane = initialWorkplane ?? CadWorkplane.BuildPlate;
        CadWorkplaneService.Validate(_workplane);
        // Runs the budget check on the source before copying. An oversized document throws
        // NativeGuardException with status RESOURCE_LIMIT instead of producing a draft.
        ValidateResources(source);
        // Two independent copies: _document is the candidate and _baseDocument the baseline. If
        // they shared one copy, candidate edits would leak into merge and checkpoint comparisons.
        _document = CopyDocument(source);
        _baseDocument = CopyDocument(source);
        _scope = scope;
        ProjectId = source.ProjectId;
        BaseDocumentRevision = source.Revision;
        _originalIds = source.Objects.Select(item => item.Id).ToHashSet();
        // Every member of a group that is locked itself, or that contains a locked object, becomes
        // off-limits. For example, in a group of A and B where only B is locked, A is protected
        // too.
        var lockedGroups = source.Groups.Where(group => group.IsLocked ||
                source.Objects.Any(item => item.IsLocked && group.MemberObjectIds.Contains(item.Id)))
            .SelectMany(group => group.MemberObjectIds).ToHashSet();
        // In Active timing only objects owned by the procedural program can become editable. Other
        // modes start from an empty set here.
        var proceduralObjects = timingMode == CadNativeTimingMode.Active && source.Procedural is { } procedural
            ? CadProceduralItemOwnership.AffectedObjects(procedural).Values.SelectMany(ids => ids).ToHashSet()
            : new HashSet<Guid>();
        // A B-rep source whose program can be read also marks its object as procedural. A source
        // that fails with one of the three listed exceptions is skipped silently, which leaves its
        // object uneditable in Active timing.
        foreach (var brepSource in source.Brep?.Sources ?? [])
        {
            try
            {
                brepSource.ReadProgram();
                proceduralObjects.Add(brepSource.ObjectId);
            }
            catch (Exception exception) when (exception is NotSupportedException or
                InvalidDataException or JsonException)
            {
            }
        }
        // Selection scope keeps only selected objects. Document scope keeps every object that
        // passes the lock, visibility and Active-mode tests.
        _editableIds = source.Objects.Where(item =>
                !item.IsLocked && item.IsVisible && !lockedGroups.Contains(item.Id) &&
                (timingMode != CadNativeTimingMode.Active || proceduralObjects.Contains(item.Id)) &&
                (scope == CadNativeScope.Document ||
                    scope == CadNativeScope.Selection && source.SelectedObjectIds.Contains(item.Id)))
            .Select(item => item.Id).ToHashSet();
        // Unlike _editableIds, this set ignores visibility and procedural ownership but always
        // requires selection, whatever the scope.
        _groupControlIds = allowGroupBooleanControl
            ? source.Objects.Where(item => !item.IsLocked && !lockedGroups.Contains(item.Id) &&
                    source.SelectedObjectIds.Contains(item.Id))
                .Select(item => item.Id).ToHashSet()
            : new HashSet<Guid>();
        // Each editable object receives the reference object:<id>, with the id written as 32 hex
        // digits.
        _references = source.Objects.Where(item => _editableIds.Contains(item.Id))
            .ToDictionary(item => ReferenceFor(item.Id), item => item.Id, StringComparer.Ordinal);
        _booleanExecutor = booleanExecutor;
        _profileExecutor = profileExecutor;
        // An advanced executor inside geometryExecutors takes precedence over the separate
        // advancedExecutor argument.
        _advancedExecutor = geometryExecutors?.Advanced ?? advancedExecutor;
        _geometryExecutors = geometryExecutors;
    }

    // Semantic nodes execute against a transient copy, so a formal Document
    // only reaches them through the host's review and confirmation path.
    public bool AllowsIndependentFormalEdits => _budget.UnmeteredLocalTask;

    /// <summary>
    /// Returns true only for an unmetered local task, and only when every id exists in the
    /// baseline, lies outside the draft's editable set and is not tied to an item the draft owns.
    /// Duplicate ids are collapsed first; an empty list returns false.
    /// </summary>
    public bool CanEditIndependentObjects(IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        var ids = objectIds.Distinct().ToArray();
        lock (_sync)
        {
            if (!_budget.UnmeteredLocalTask || ids.Length == 0)
            {
                return false;
            }
            // Items owned by the program's outputs or by editable B-rep sources belong to the
            // draft, so any object tied to one of them is refused.
            var ownedItems = OwnedItems();
            return ids.All(id =>
                !_editableIds.Contains(id) &&
                _baseDocument.Objects.FirstOrDefault(x => x.Id == id) is { } baselineObject &&
                (!baselineObject.ItemId.HasValue || !ownedItems.Contains(baselineObject.ItemId.Value)));
        }
    }

    /// <summary>
    /// Same project and an unchanged revision merge trivially. Otherwise only an unmetered local
    /// task may try a real merge. Any InvalidOperationException from that trial, including
    /// NativeGuardException, which derives from it, counts as a conflict.
    /// </summary>
    public bool CanMergeIndependentEdits(CadDocument current)
    {
        lock (_sync)
        {
            if (current.ProjectId != ProjectId)
            {
                return false;
            }
            if (current.Revision == BaseDocumentRevision)
            {
                return true;
            }
            if (!_budget.UnmeteredLocalTask)
            {
                return false;
            }
            // Runtime-only resource has no CAD identity for a pure comparison;
            // the mutating commit path still performs the exact indexed merge.
            try
            {
                // The merged result is thrown away. MergeIndependentEdits assigns no fields, so
                // this trial leaves the draft unchanged.
                _ = MergeIndependentEdits(current);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    // Copies a disjoint independent edit into the immutable snapshot accepted
    // by this draft. Any semantic or model-derived change remains a conflict.
    private CadDocument MergeIndependentEdits(CadDocument current)
    {
        // An unchanged revision means the host has nothing new, so the candidate itself is the
        // merge result.
        if (current.Revision == BaseDocumentRevision)
        {
            return _document;
        }
        if (!_budget.UnmeteredLocalTask || current.ProjectId != ProjectId)
        {
            throw new InvalidOperationException("LOCAL_NATIVE_BASELINE_CONFLICT");
        }
        // Groups, assembly and procedural program are compared by their JSON form; any difference
        // in one of these is a conflict.
        if (!Same(_baseDocument.Groups, current.Groups) ||
            !Same(_baseDocument.Assembly, current.Assembly) ||
            !Same(_baseDocument.Procedural?.Program, current.Procedural?.Program))
        {
            throw new InvalidOperationException("LOCAL_NATIVE_DEPENDENCY_CONFLICT");
        }
        var protectedItems = OwnedItems();
        // Ids the host changed since the baseline, including group members and B-rep sources.
        // Touching any editable object, or any object whose item is protected, is a conflict.
        var changed = ChangedIds(_baseDocument, current).ToHashSet();
        if (changed.Overlaps(_editableIds) ||
            changed.Any(id => _baseDocument.Objects.FirstOrDefault(o => o.Id == id)?.ItemId is { } item &&
                protectedItems.Contains(item)))
        {
            throw new InvalidOperationException("LOCAL_NATIVE_DEPENDENCY_CONFLICT");
        }
        // Protected items must survive untouched. A host edit to one, or its removal, fails the
        // merge.
        var baselineItems = (_baseDocument.Items ?? Array.Empty<CadDesignItem>())
            .ToDictionary(i => i.Id);
        if ((current.Items ?? Array.Empty<CadDesignItem>()).Any(i =>
                protectedItems.Contains(i.Id) &&
                baselineItems.TryGetValue(i.Id, out var old) && !Same(old, i)) ||
            baselineItems.Keys.Any(id => protectedItems.Contains(id) &&
                (current.Items?.All(i => i.Id != id) ?? true)))
        {
            throw new InvalidOperationException("LOCAL_NATIVE_DEPENDENCY_CONFLICT");
        }

        // Host-changed objects replace the candidate's versions; all others keep the draft's
        // edits. For example, candidate {A', B} and host change {B''} give {A', B''}. A host
        // deletion of B leaves B out, because neither side contributes it.
        var objects = _document.Objects.Where(o => !changed.Contains(o.Id)).Concat(
            current.Objects.Where(o => changed.Contains(o.Id))).ToArray();
        // Items created by the draft, which are absent from the baseline, come first, followed by
        // all the host's items. DistinctBy keeps the first entry per id, so a draft-created item
        // beats a host item with the same id.
        var items = (_document.Items ?? Array.Empty<CadDesignItem>()).Where(i =>
            !baselineItems.ContainsKey(i.Id)).Concat(current.Items ?? Array.Empty<CadDesignItem>())
            .DistinctBy(i => i.Id).ToArray();
        // Active item and selection follow the host, but selected ids missing from the merged
        // objects are dropped.
        var merged = _document with
        {
            Objects = objects,
            Items = items,
            ActiveItemId = current.ActiveItemId,
            SelectedObjectIds = current.SelectedObjectIds.Where(id =>
                objects.Any(o => o.Id == id)).ToHashSet(),
            DesignData = current.DesignData
        };
        // B-rep sources merge by the same rule as objects. An empty result clears Brep instead of
        // storing an empty container.
        var brepSources = (_document.Brep?.Sources ?? [])
            .Where(source => !changed.Contains(source.ObjectId))
            .Concat((current.Brep?.Sources ?? [])
                .Where(source => changed.Contains(source.ObjectId)))
            .ToArray();
        merged = merged with {
            Brep = brepSources.Length == 0 ? null : new(1, brepSources)};
        // The procedural state's own base document receives the host's object changes and the
        // merged items. It is then re-fingerprinted against the merged document and validated
        // again, so the program record matches the merged result.
        var state = merged.Procedural;
        if (state is not null)
        {
            // Validates the state against the candidate before it is patched.
            CadProjectV5Contract.ValidateState(state, _document);
            var procedural = state.BaseDocument with {
                Objects = state.BaseDocument.Objects.Where(o => !changed.Contains(o.Id))
                    .Concat(current.Objects.Where(o => changed.Contains(o.Id))).ToArray(),
                Items = items};
            var adopted = state with {
                BaseDocument = procedural,
                ResultFingerprint = CadProceduralEvaluator.DocumentFingerprint(merged),
                LocalAdoption = null};
            merged = merged with
            {
                Procedural = CadProceduralCacheInputs.ForRuntime(adopted, true)
            };
            CadProjectV5Contract.ValidateState(merged.Procedural!, merged);
        }
        CadDocumentValidator.Validate(merged);
        return merged;
    }

    /// <summary>
    /// Structural equality by comparing serialisations with default JSON options; two nulls compare
    /// equal.
    /// </summary>
    private static bool Same<T>(T left, T right) =>
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    /// <summary>
    /// Items that belong to the draft: each item named in the program's output ownership, plus the
    /// item of each B-rep source whose object is editable.
    /// </summary>
    private HashSet<Guid> OwnedItems() => (_document.Procedural?.Program.OutputOwnership ?? [])
        .Select(x => x.ItemId).Concat((_document.Brep?.Sources ?? [])
            .Where(x => CanEdit(x.ObjectId)).Select(x => x.ItemId)).ToHashSet();
    public Guid ProjectId { get; }
    public long BaseDocumentRevision { get; }
    public CadNativeScope Scope => _scope;
    /// <summary>
    /// Both properties read under the lock, so a caller never sees a half-finished transition.
    /// </summary>
    public long DraftRevision { get { lock (_sync) return _revision; } }
    public CadNativeDraftState State { get { lock (_sync) return _state; } }

    /// <summary>
    /// Returns a detached program produced by a JSON round trip with the procedural options, so
    /// callers cannot reach the draft's own program. Returns null when there is no procedural
    /// state.
    /// </summary>
    public CadProceduralProgram? GetProgramSnapshot()
    {
        lock (_sync) return _document.Procedural is { } state
            ? JsonSerializer.Deserialize<CadProceduralProgram>(
                JsonSerializer.Serialize(state.Program, CadProceduralJson.Options),
                CadProceduralJson.Options)
            : null;
    }

    /// <summary>
    /// Adds host design items before work starts. Metered tasks accept at most 8 items, and only
    /// while revision and attempted calls are still 0. Every task also needs the Editable state,
    /// distinct non-empty ids and ids not already present; otherwise the call throws.
    /// </summary>
    public void RegisterHostItems(IReadOnlyList<CadDesignItem> items)
    {
        lock (_sync)
        {
            if (!_budget.UnmeteredLocalTask &&
                (_revision != 0 || _attemptedCalls != 0 || items.Count > 8) ||
                _state != CadNativeDraftState.Editable ||
                items.Select(x => x.Id).Distinct().Count() != items.Count ||
                items.Any(x => x.Id == Guid.Empty ||
                    ((_document.Items?.Any(old => old.Id == x.Id)) ?? false)))
            {
                throw new InvalidOperationException("LOCAL_NATIVE_ITEMS_NOT_AUTHORIZED");
            }
            // Checked after authorisation, so a wrong state still throws even for an empty list.
            if (items.Count == 0)
            {
                return;
            }
            // The first new item becomes active only when no item was active before.
            var document = _document with
            {
                Items = [.. _document.Items ?? [], .. items],
                ActiveItemId = _document.ActiveItemId ?? items[0].Id
            };
            // Keeps the program's base document in step with the candidate's item list.
            if (document.Procedural is { } state)
            {
                document = document with
                {
                    Procedural = state with {
                        BaseDocument = state.BaseDocument with {
                            Items = [.. state.BaseDocument.Items ?? [], .. items]}}
                };
            }
            CadDocumentValidator.Validate(document);
            _document = CopyDocument(document);
        }
    }

    /// <summary>
    /// The N format writes 32 hex digits with no hyphens or braces. CheckOperation rejects any
    /// ResultRef that starts with object:, so results cannot take these names.
    /// </summary>
    public static string ReferenceFor(Guid objectId) => $"object:{objectId:N}";

    // Adopt native transforms that already ran against a private host
    // candidate. Only this one-shot flow may use an empty draft and arrays can
    // bypass the normal per-call limits; both remain locally bounded.
    internal CadNativeCallReceipt AdoptMaterializedResult(
        CadDocument result, int operationCount)
    {
        lock (_sync)
        {
            // Only a fresh Document-scope draft in Editable state may adopt a result. Any other
            // case throws instead of returning a receipt.
            if (_scope != CadNativeScope.Document || _revision != 0 ||
                _state != CadNativeDraftState.Editable)
            {
                throw new InvalidOperationException(
                    "HOST_MATERIALIZATION_REQUIRES_NEW_DOCUMENT_DRAFT");
            }
            try
            {
                // A guard failure in this block returns a receipt with revision 0 and no changed
                // ids instead of throwing. Fields are assigned only after every check passes, so
                // the draft stays as it was. Other validation exceptions propagate to the caller.
                if (result.ProjectId != ProjectId ||
                    operationCount < 0 ||
                    operationCount > _budget.MaximumOperations)
                {
                    throw new NativeGuardException("RESOURCE_LIMIT");
                }
                CadDocumentValidator.Validate(result);
                ValidateResources(result);
                ValidateProtectedObjects(_document, result);
                if (result.Procedural is { } procedural)
                {
                    CadProceduralEvaluator.EnsureEditable(procedural, result);
                }
                var changed = ChangedIds(_document, result);
                _document = CopyDocument(result);
                // The whole bake counts as one call carrying all its operations, so later budget
                // checks see it.
                _revision = 1;
                _attemptedCalls = 1;
                _attemptedOperations = operationCount;
                // References are rebuilt from the output bindings, then object:<id> is set for
                // every object, overwriting any binding with the same key.
                _references = _document.Procedural?.OutputBindings.ToDictionary(
                    pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
                    ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
                foreach (var item in _document.Objects)
                {
                    _references[ReferenceFor(item.Id)] = item.Id;
                }
                return new(
                    "host-bake", "OK", _revision, changed,
                    _attemptedOperations, _attemptedCalls);
            }
            catch (NativeGuardException exception)
            {
                return new(
                    "host-bake", exception.Status, 0, [],
                    0, 0);
            }
        }
    }

    /// <summary>
    /// Copies the candidate and its references. EditableObjectIds lists current objects that pass
    /// CanEdit, which includes every object the draft created.
    /// </summary>
    public CadNativeDraftSnapshot GetSnapshot()
    {
        lock (_sync) return new CadNativeDraftSnapshot(
            TaskId, DraftId, ProjectId, BaseDocumentRevision, _revision, _state,
            CopyDocument(_document),
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, Guid>(
                new Dictionary<string, Guid>(_references, StringComparer.Ordinal)),
            _attemptedOperations, _attemptedCalls)
        { Workplane = _workplane, EditableObjectIds = _document.Objects.Where(item => CanEdit(item.Id)).Select(item => item.Id).ToHashSet() };
    }

    /// <summary>
    /// Freezes the candidate for review. It needs at least one accepted change and a matching
    /// revision. Calling it again while ReadyForReview is allowed and simply returns a fresh
    /// snapshot.
    /// </summary>
    public CadNativeDraftSnapshot Propose(long expectedDraftRevision)
    {
        lock (_sync)
        {
            if (_revision == 0 || _revision != expectedDraftRevision ||
                _state is not (CadNativeDraftState.Editable or CadNativeDraftState.ReadyForReview))
            {
                throw new InvalidOperationException("草稿状态或版本不允许冻结提案。");
            }
            _state = CadNativeDraftState.ReadyForReview;
            return GetSnapshot();
        }
    }

    /// <summary>
    /// Returns a reviewed candidate to editing, but only while the revision still equals the one
    /// the caller reviewed.
    /// </summary>
    public void ContinueEditing(long expectedDraftRevision)
    {
        lock (_sync)
        {
            if (_state != CadNativeDraftState.ReadyForReview || _revision != expectedDraftRevision)
            {
                throw new InvalidOperationException("只有当前候选可以继续修改。");
            }
            _state = CadNativeDraftState.Editable;
        }
    }

    /// <summary>
    /// Commits through the host callback. A stale host context or a failed merge check moves the
    /// draft to Conflict and throws. On success the draft is marked Applied before commit runs; if
    /// commit throws, the state reverts to ReadyForReview and the exception is rethrown.
    /// </summary>
    public void ApplyByHost(
        CadDocument currentDocument,
        long expectedDraftRevision,
        Action<CadDocument> commit,
        bool hostContextIsCurrent = true)
    {
        ArgumentNullException.ThrowIfNull(currentDocument);
        ArgumentNullException.ThrowIfNull(commit);
        lock (_sync)
        {
            if (_state != CadNativeDraftState.ReadyForReview || _revision != expectedDraftRevision)
            {
                throw new InvalidOperationException("提案只允许在就绪状态应用一次。");
            }
            // A false hostContextIsCurrent forces a conflict even when the documents would merge.
            if (!hostContextIsCurrent || !CanMergeIndependentEdits(currentDocument))
            {
                _state = CadNativeDraftState.Conflict;
                throw new InvalidOperationException("正式文档已变化；旧候选保留，请从新基线建立任务。");
            }
            // The lock is held through the callback, so other threads cannot observe Applied until
            // commit has returned.
            _state = CadNativeDraftState.Applied;
            try
            {
                // The callback receives its own copy of the merged document.
                commit(CopyDocument(MergeIndependentEdits(currentDocument)));
            }
            catch
            {
                // Keep the candidate reviewable if the host could not persist the commit.
                // Callers must never receive an Applied snapshot without a matching formal save.
                _state = CadNativeDraftState.ReadyForReview;
                throw;
            }
        }
    }

    /// <summary>
    /// Terminal states return at once. With no execution running, the draft becomes Cancelled
    /// immediately. Otherwise it becomes Cancelling, the token is signalled outside the lock, and
    /// the method waits for the execution, whose finally block settles the final state.
    /// </summary>
    public async Task CancelAsync()
    {
        Task? cancellation;
        Task? execution;
        lock (_sync)
        {
            if (_state is CadNativeDraftState.Cancelled or
                CadNativeDraftState.Applied or CadNativeDraftState.Discarded)
            {
                return;
            }
            _state = _activeCompletion is null
                ? CadNativeDraftState.Cancelled
                : CadNativeDraftState.Cancelling;
            cancellation = _activeCancellation?.CancelAsync();
            execution = _activeCompletion?.Task;
        }
        // The execution is awaited even when signalling cancellation throws, so this method never
        // returns while the execution is still running.
        try
        {
            if (cancellation is not null)
            {
                await cancellation.ConfigureAwait(false);
            }
        }
        finally
        {
            if (execution is not null)
            {
                await execution.ConfigureAwait(false);
            }
        }
    }

    // Coordinates one collapse restoration through the same cancellation,
    // completion and terminal-state barriers as an ordinary mutation.
    // Presentation first remains inside this private clone. Any later failure
    // rolls back the whole candidate before reporting failure.
    public async Task RestoreStageGeometryAsync(
        CadNativeDraftCheckpoint stage, long expectedDraftRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stage);
        cancellationToken.ThrowIfCancellationRequested();
        CadNativeDraft candidate;
        CancellationTokenSource executionCancellation;
        TaskCompletionSource completion;
        lock (_sync)
        {
            // Allows only one execution at a time, at the revision the caller expects, from an
            // editable or reviewable state.
            if (_activeCompletion is not null || _revision != expectedDraftRevision ||
                _state is not (CadNativeDraftState.Editable or CadNativeDraftState.ReadyForReview))
            {
                throw new InvalidOperationException("LOCAL_NATIVE_STAGE_RECOVERY_STATE");
            }
            // A checkpoint of the current draft supplies everything the stage does not replace,
            // such as the baseline, budget, counters and receipts.
            var current = CreateCheckpoint();
            // The stage must belong to this task and draft, with the same scope and timing. It may
            // not be ahead in revision, calls or operations, and it must share the baseline
            // fingerprint, native ownership, selection, and base program and B-rep states.
            if (stage.TaskId != TaskId || stage.DraftId != DraftId ||
                stage.Scope != _scope || stage.TimingMode != _timingMode ||
                stage.DraftRevision > _revision || stage.AttemptedCalls > _attemptedCalls ||
                stage.AttemptedOperations > _attemptedOperations ||
                CadProceduralEvaluator.DocumentFingerprint(stage.BaseDocument) !=
                    CadProceduralEvaluator.DocumentFingerprint(current.BaseDocument) ||
                // The base model is the authority. Do not copy native ownership
                // or UI selection from a stored draft over today's formal state.
                CadNativeOwnership.Fingerprint(stage.BaseDocument) !=
                    CadNativeOwnership.Fingerprint(current.BaseDocument) ||
                !stage.BaseDocument.SelectedObjectIds.SetEquals(current.BaseDocument.SelectedObjectIds) ||
                JsonSerializer.Serialize(stage.BaseProgramState) !=
                    JsonSerializer.Serialize(current.BaseProgramState) ||
                JsonSerializer.Serialize(stage.BaseBrepState) !=
                    JsonSerializer.Serialize(current.BaseBrepState))
            {
                throw new InvalidDataException("LOCAL_NATIVE_STAGE_RECOVERY_IDENTITY");
            }
            // Builds a throwaway draft through Restore, so the stage passes every checkpoint
            // check. The version is 3 when either B-rep state exists and otherwise the timing
            // mode's numeric value, matching CreateCheckpoint.
            candidate = Restore(current with {
                Document = stage.Document,
                ProgramState = stage.ProgramState,
                BrepState = stage.BrepState,
                References = stage.References,
                Workplane = stage.Workplane,
                Version = stage.BrepState is not null || current.BaseBrepState is not null
                    ? 3 : (int)_timingMode,
                State = CadNativeDraftState.Editable
            });
            // The stage may not alter any object this draft protects, compared against the current
            // candidate.
            ValidateProtectedObjects(_document, candidate._document);
            // Nothing has been published yet, so a throw here leaves the draft unchanged.
            if (_presentStage is null)
            {
                throw new InvalidOperationException("LOCAL_NATIVE_STAGE_RECOVERY_PRESENTATION_REQUIRED");
            }
            // Publishes the execution: a linked cancellation source, a start time and a completion
            // whose continuations run asynchronously. Waiters in CancelAsync therefore do not
            // resume inline when TrySetResult runs under this lock.
            executionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _activeCancellation = executionCancellation;
            _activeStarted = _time.GetTimestamp();
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _activeCompletion = completion;
            _state = CadNativeDraftState.Executing;
        }
        using (executionCancellation)
        {
        try
        {
            // The host sees a copy, so presentation cannot change the candidate that is adopted
            // afterwards.
            var snapshot = CopyDocument(candidate._document);
            var recoveryStage = new CadNativeStage(ProjectId, TaskId, DraftId,
                $"recovery-{Guid.NewGuid():N}", expectedDraftRevision, 1,
                "host-stage-recovery", CadProceduralEvaluator.DocumentFingerprint(snapshot),
                snapshot)
            {
                Generation = Generation, NodeName = "恢复上一有效阶段"
            };
            // Awaited outside the lock; CancelAsync may run in the meantime.
            await _presentStage(recoveryStage, executionCancellation.Token).ConfigureAwait(false);
            lock (_sync)
            {
                // Checked again under the lock after presentation. A cancellation from the
                // caller's token or from CancelAsync discards the candidate instead of adopting
                // it.
                executionCancellation.Token.ThrowIfCancellationRequested();
                if (_state == CadNativeDraftState.Cancelling)
                {
                    throw new OperationCanceledException(executionCancellation.Token);
                }
                // Adopts the candidate's document, references and workplane together and advances
                // the revision by one.
                _document = candidate._document;
                _references = candidate._references;
                _workplane = candidate._workplane;
                _revision++;
                // A metered draft that has reached its duration, call or operation limit moves to
                // BudgetExceeded. For example, with MaximumCalls at 64 and 64 attempted calls, no
                // further edits are allowed.
                _state = !_budget.UnmeteredLocalTask && (Elapsed >= _budget.MaximumDuration ||
                        _attemptedCalls >= _budget.MaximumCalls ||
                        _attemptedOperations >= _budget.MaximumOperations)
                    ? CadNativeDraftState.BudgetExceeded : CadNativeDraftState.Editable;
            }
        }
        finally
        {
            // Always runs. It adds Active-mode time to the total, maps any requested cancellation
            // to Cancelled, and resets a leftover Executing to Editable, so a failed presentation
            // leaves the earlier candidate in place. It then clears the published execution and
            // completes it so CancelAsync returns.
            lock (_sync)
            {
                if (_timingMode == CadNativeTimingMode.Active && _activeStarted is { } start)
                {
                    _elapsedBeforeRestore += _time.GetElapsedTime(start);
                }
                _activeStarted = null;
                if (_state == CadNativeDraftState.Cancelling || executionCancellation.IsCancellationRequested)
                {
                    _state = CadNativeDraftState.Cancelled;
                }
                else if (_state == CadNativeDraftState.Executing)
                {
                    _state = CadNativeDraftState.Editable;
                }
                _activeCancellation = null;
                _activeCompletion = null;
                completion.TrySetResult();
            }
        }
        }

    }

    /// <summary>
    /// Allowed from any state except a running or cancelling execution, or Applied. Repeated calls
    /// leave the state at Discarded.
    /// </summary>
    public void Discard()
    {
        lock (_sync)
        {
            if (_state is CadNativeDraftState.Executing or CadNativeDraftState.Cancelling or
                CadNativeDraftState.Applied)
            {
                throw new InvalidOperationException("请先等待任务退出，已应用的任务不能再次放弃。");
            }
            _state = CadNativeDraftState.Discarded;
        }
    }

    /// <summary>
    /// Carries a short status string. Because it derives from InvalidOperationException, catch
    /// blocks for that type also catch these guard failures.
    /// </summary>
    private sealed class NativeGuardException : InvalidOperationException
    {
        public NativeGuardException(string status) : base(status) => Status = status;
        internal string Status { get; }
    }

    /// <summary>
    /// Rejects any write that would push the current length past the limit, before any bytes are
    /// written. The message gives the limit in whole KiB by integer division.
    /// </summary>
    private sealed class BoundedRequestStream : MemoryStream
    {
        private readonly int _limit;

        public BoundedRequestStream(int limit)
        {
            _limit = limit;
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (Length + buffer.Length > _limit)
            {
                throw new InvalidDataException($"工具输入超过 {_limit / 1024} KiB。");
            }
            // The span is copied to an array and written through base.Write, which does not
            // re-enter the array override's check.
            var bytes = buffer.ToArray();
            base.Write(bytes, 0, bytes.Length);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Length + count > _limit)
            {
                throw new InvalidDataException($"工具输入超过 {_limit / 1024} KiB。");
            }
            base.Write(buffer, offset, count);
        }
    }

    /// <summary>
    /// Builds a receipt from the current counters while holding the lock.
    /// </summary>
    private CadNativeCallReceipt Failure(string callId, string status) { lock (_sync) return Receipt(callId, status); }
    /// <summary>
    /// The receipt records revision and counters as they stand now; changed ids default to an empty
    /// list.
    /// </summary>
    private CadNativeCallReceipt Receipt(string callId, string status, Guid[]? changed = null) =>
        new(callId, status, _revision, Array.AsReadOnly(changed ?? []), _attemptedOperations, _attemptedCalls);
    /// <summary>
    /// An object the source never had was created by the draft and is editable. A source object
    /// must be in _editableIds.
    /// </summary>
    private bool CanEdit(Guid id) => !_originalIds.Contains(id) || _editableIds.Contains(id);
    // Runs immediately before the immutable program mutates its private
    // candidate, preventing a failed stage from changing its predecessor.
    private void CheckOperation(CadDocument document, CadOperation operation, IReadOnlyList<Guid> targets)
    {
        // Property edits may touch an object whose group also holds protected members. Other
        // operations need every member of each containing group to be editable.
        var editsMemberProperties = operation.Kind is CadOperationKind.SetTransform
            or CadOperationKind.SetRole or CadOperationKind.SetPrimitiveParameters
            or CadOperationKind.SetAppearance or CadOperationKind.SetText or CadOperationKind.Rename
            or CadOperationKind.ApplyTransformDelta or CadOperationKind.SetTransforms;
        // Group-control operations may target hidden objects, and members of _groupControlIds even
        // when those are not editable.
        var canControlGroup = operation.Kind is CadOperationKind.SetGroupBooleanEnabled
            or CadOperationKind.DetachGroupInput;
        // A target fails with SCOPE_VIOLATION if it is out of scope, locked, hidden outside group
        // control, or inside a group that is locked or holds a locked member.
        foreach (var id in targets)
        {
            var item = document.GetRequiredObject(id);
            var containingGroups = document.Groups.Where(candidate => candidate.MemberObjectIds.Contains(id));
            if ((!CanEdit(id) && !(canControlGroup && _groupControlIds.Contains(id))) ||
                item.IsLocked || (!item.IsVisible && !canControlGroup) ||
                containingGroups.Any(group => group.IsLocked ||
                    group.MemberObjectIds.Any(memberId =>
                        (!editsMemberProperties && !canControlGroup &&
                            !CanEdit(memberId)) || document.GetRequiredObject(memberId).IsLocked)))
            {
                throw new NativeGuardException("SCOPE_VIOLATION");
            }
        }
        // Results may not take the object: prefix that ReferenceFor uses.
        var seededBreak = operation.ResultRef?.StartsWith("object:",
            StringComparison.Ordinal) == true;
        if (seededBreak)
        {
            throw new NativeGuardException("INVALID_ARGUMENTS");
        }
        // A detachment must name one of its own targets, and every target must be
        // group-controllable. The id is recorded so that later protection checks expect the
        // detached group.
        if (operation.Kind == CadOperationKind.DetachGroupInput && operation.GroupInputId is { } detachedGroupInput)
        {
            if (!targets.Contains(detachedGroupInput) || !targets.All(
                    _groupControlIds.Contains))
            {
                throw new NativeGuardException("SCOPE_VIOLATION");
            }
            _detachedGroupInputIds.Add(detachedGroupInput);
        }
        // Boolean and profile operations accept either a dedicated executor or the bundle.
        // Advanced geometry needs _advancedExecutor, which already prefers the bundle's executor.
        if (operation.Kind == CadOperationKind.Boolean &&
            _booleanExecutor is null &&
            _geometryExecutors?.Boolean is null
            || operation.Kind == CadOperationKind.ExtrudeProfile &&
            _profileExecutor is null &&
            _geometryExecutors?.Profile is null
            || operation.Kind == CadOperationKind.AdvancedGeometry && _advancedExecutor is null)
        {
            throw new NativeGuardException("UNSUPPORTED_OPERATION");
        }
        // Result-count checks apply to true multi-target work and command
        // outputs. Programs may declare targetRef as defaults; a zero resource
        // command must remain usable even when that reference is stale.
        var expandedTargets = targets
            .SelectMany(id => document.Groups.FirstOrDefault(
                    group => group.MemberObjectIds.Contains(id))
                ?.MemberObjectIds ?? [id])
            .Distinct().ToArray();
        // Each target expands to all members of the first group that contains it. For example, a
        // grid over one member of a three-object group counts three sources.
        var sourceCount = expandedTargets.Length;
        // Objects the operation adds: 1 for single creations, one per source for
        // DuplicateSelection, sources × (Count - 1) for linear and circular arrays, and sources ×
        // (Count × CountY - 1) for grids. For example, 3 sources in a 2 by 3 grid add 3 × 5 = 15.
        // The arithmetic is done in long.
        var produced = operation.Kind is CadOperationKind.AddShape
            or CadOperationKind.Duplicate or CadOperationKind.ExtrudeProfile ? 1L
            : operation.Kind is CadOperationKind.DuplicateSelection ? sourceCount
            : operation.Kind is CadOperationKind.AdvancedGeometry &&
                targets.Count == 0 ? 1L
            : operation.Kind is CadOperationKind.CreateLinearArray
                or CadOperationKind.CreateCircularArray ? sourceCount *
                    (long)(operation.Count - 1) : operation.Kind ==
                    CadOperationKind.CreateGridArray
                ? sourceCount * ((long)operation.Count * operation.CountY - 1) : 0L;
        // Unmetered tasks estimate memory as 4096 bytes per existing or produced object plus
        // stored mesh bytes. Metered tasks compare produced objects with the room left under
        // MaximumObjects.
        if (_budget.UnmeteredLocalTask)
        {
            CheckLocalMemory(checked((produced + document.Objects.Count) * 4096L +
                document.Objects.Sum(StoredMeshBytes)));
        }
        else if (produced > _budget.MaximumObjects - document.Objects.Count)
        {
            throw new NativeGuardException("RESOURCE_LIMIT");
        }
        // Checks the document as it stands against the budget before estimating outputs.
        ValidateResources(document);
        // Number of mesh copies per source: one for duplicates, Count - 1 for line and circle
        // arrays, and Count × CountY - 1 for grids. Other kinds copy nothing here.
        var outputs = operation.Kind is CadOperationKind.Duplicate
                or CadOperationKind.DuplicateSelection ? 1L
            : operation.Kind is CadOperationKind.CreateLinearArray or
                CadOperationKind.CreateCircularArray ? operation.Count - 1
            : operation.Kind is CadOperationKind.CreateGridArray
                ? (long)operation.Count * operation.CountY - 1 : 0L;
        if (outputs > 0)
        {
            // Duplicate copies only its direct targets; the other kinds copy the expanded group
            // members.
            var sources = (operation.Kind == CadOperationKind.Duplicate
                ? targets : expandedTargets).Select(document.GetRequiredObject);
            // Triangles are the index count divided by three; for example, 36 indices make 12
            // triangles.
            var triangles = sources.Sum(item => (item.MeshData?.TriangleIndices.LongLength ?? 0) / 3);
            var meshBytes = sources.Sum(StoredMeshBytes);
            // Metered limits compare the added triangles and bytes with the room left under each
            // maximum.
            if (_budget.UnmeteredLocalTask)
            {
                CheckLocalMemory(checked(meshBytes * outputs +
                    document.Objects.Sum(StoredMeshBytes) +
                    (produced + document.Objects.Count) * 4096L));
            }
            else if (triangles * outputs > _budget.MaximumStoredTriangles - document.Objects.Sum(item => (item.MeshData?.TriangleIndices.LongLength ?? 0) / 3) ||
                     meshBytes * outputs > _budget.MaximumStoredMeshBytes - document.Objects.Sum(StoredMeshBytes))
            {
                throw new NativeGuardException("RESOURCE_LIMIT");
            }
        }
    }
    /// <summary>
    /// Checks a whole document: unmetered tasks against local memory, metered ones against the
    /// object, triangle and mesh-byte maxima. Checked arithmetic turns overflow into
    /// OverflowException instead of wrapping.
    /// </summary>
    private void ValidateResources(CadDocument document)
    {
        if (_budget.UnmeteredLocalTask)
        {
            CheckLocalMemory(checked(document.Objects.Sum(StoredMeshBytes) +
                document.Objects.Count * 4096L));
        }
        else if (document.Objects.Count > _budget.MaximumObjects ||
            document.Objects.Sum(item => (item.MeshData?.TriangleIndices.LongLength ?? 0) / 3) > _budget.MaximumStoredTriangles ||
            document.Objects.Sum(StoredMeshBytes) > _budget.MaximumStoredMeshBytes)
        {
            throw new NativeGuardException("RESOURCE_LIMIT");
        }
    }

    /// <summary>
    /// Capacity is the configured value or, if none is set, a quarter of the GC's available memory
    /// not yet in use, floored at zero. For example, 8 GiB available with 2 GiB in use allows 1.5
    /// GiB. Negative byte counts are refused.
    /// </summary>
    private void CheckLocalMemory(long bytes)
    {
        var capacity = _budget.LocalMemoryCapacityBytes ??
            Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false)) / 4;
        if (bytes < 0 || bytes > capacity)
        {
            throw new NativeGuardException("LOCAL_NATIVE_MEMORY_UNAVAILABLE");
        }
    }

    /// <summary>
    /// Estimated as 64 bytes per vertex plus 4 per triangle index. For example, 100 vertices and
    /// 300 indices give 6400 + 1200 = 7600 bytes.
    /// </summary>
    private static long StoredMeshBytes(CadObject item) => item.MeshData is { } mesh
        ? mesh.Vertices.LongLength * 64 + mesh.TriangleIndices.LongLength * sizeof(int)
        : 0;

    // A ref-bounded CAD edit may only change its declared target.
    // In Active v2, body programs may not remove, replace, duplicate or rebind
    // native item/source metadata. Every other v5 graph identity is immutable.
    private void ValidateProtectedObjects(CadDocument before, CadDocument after)
    {
        // In Active timing, every earlier item needs an equal counterpart afterwards under the
        // item type's equality operator, and the assembly must hash the same.
        if (_timingMode == CadNativeTimingMode.Active && (
            (before.Items ?? []).Any(item => (after.Items ?? []).All(next => next != item)) ||
            CadProceduralGraph.HashJson(before.Assembly) != CadProceduralGraph.HashJson(after.Assembly)))
            throw new NativeGuardException("SCOPE_VIOLATION");
        // Each protected earlier object must still exist and serialise identically.
        var newById = after.Objects.ToDictionary(item => item.Id);
        foreach (var protectedObject in before.Objects.Where(item => !CanEdit(item.Id)))
        {
            if (!newById.TryGetValue(protectedObject.Id, out var next) ||
                !SameObject(protectedObject, next))
            {
                throw new NativeGuardException("SCOPE_VIOLATION");
            }
        }
        // Protected objects' B-rep sources must be identical. A source that is added or removed
        // also fails, because the missing side compares as null.
        var oldSources = (before.Brep?.Sources ?? []).ToDictionary(x => x.ObjectId);
        var newSources = (after.Brep?.Sources ?? []).ToDictionary(x => x.ObjectId);
        foreach (var id in oldSources.Keys.Union(newSources.Keys)
            .Where(id => !CanEdit(id)))
        {
            if (!Same(oldSources.GetValueOrDefault(id), newSources.GetValueOrDefault(id)))
            {
                throw new NativeGuardException("SCOPE_VIOLATION");
            }
        }
        // Earlier groups, with the recorded detachments applied, give the only allowed shape for
        // any group that holds a protected member.
        var expectedGroups = _detachedGroupInputIds.Count == 0
            ? before.Groups
            : CadGroupService.DetachMembers(before.Groups, _detachedGroupInputIds);
        // Checked both ways: every expected protected group must appear, and no group afterwards
        // may hold a protected member unless it matches an expected one.
        foreach (var group in expectedGroups.Where(group =>
            group.MemberObjectIds.Any(id => !CanEdit(id))))
        {
            if (!after.Groups.Any(candidate => SameProtectedGroup(group, candidate)))
            {
                throw new NativeGuardException("SCOPE_VIOLATION");
            }
        }
        if (after.Groups.Any(group => group.MemberObjectIds.Any(id => !CanEdit(id)) &&
            !expectedGroups.Any(candidate => SameProtectedGroup(group, candidate))))
        {
            throw new NativeGuardException("SCOPE_VIOLATION");
        }
    }

    /// <summary>
    /// A protected group may differ only in its boolean-disabled flag, and only when every member
    /// is group-controllable.
    /// </summary>
    private bool SameProtectedGroup(CadGroup left, CadGroup right)
    {
        if (!SameGroup(left, right))
        {
            return left.MemberObjectIds.All(_groupControlIds.Contains) &&
                SameGroup(left with { IsBooleanDisabled = right.IsBooleanDisabled }, right);
        }
        return true;
    }

    /// <summary>
    /// Returns the sorted union of three sets. The first is objects added, removed or changed by
    /// serialised comparison. The second is all members of groups found on one side only under the
    /// group type's equality. The third is objects whose B-rep sources differ.
    /// </summary>
    private static Guid[] ChangedIds(CadDocument before, CadDocument after)
    {
        var old = before.Objects.ToDictionary(item => item.Id);
        var next = after.Objects.ToDictionary(item => item.Id);
        var ids = old.Keys.Union(next.Keys).Where(id =>
        {
            if (!old.TryGetValue(id, out var a) || !next.TryGetValue(id, out var b))
            {
                return true;
            }
            return !SameObject(a, b);
        }).ToHashSet();
        foreach (var group in before.Groups.Except(after.Groups)
            .Concat(after.Groups.Except(before.Groups)))
        {
            ids.UnionWith(group.MemberObjectIds);
        }
        var oldSources = (before.Brep?.Sources ?? []).ToDictionary(x => x.ObjectId);
        var newSources = (after.Brep?.Sources ?? []).ToDictionary(x => x.ObjectId);
        ids.UnionWith(oldSources.Keys.Union(newSources.Keys).Where(id =>
            !Same(oldSources.GetValueOrDefault(id), newSources.GetValueOrDefault(id))));
        return ids.Order().ToArray();
    }

    /// <summary>
    /// The equality operator is tried first, and the JSON comparison runs only when it reports a
    /// difference.
    /// </summary>
    private static bool SameObject(CadObject left, CadObject right) =>
        left == right ||
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    /// <summary>
    /// Compares field by field. Member order matters, so a reordered member list counts as a
    /// different group.
    /// </summary>
    private static bool SameGroup(CadGroup left, CadGroup right) =>
        left.Id == right.Id &&
        left.Name == right.Name &&
        left.IsLocked == right.IsLocked &&
        left.ParentGroupId == right.ParentGroupId &&
        left.IsBooleanDisabled == right.IsBooleanDisabled &&
        left.MemberObjectIds.SequenceEqual(right.MemberObjectIds);

    /// <summary>
    /// Builds on the detached snapshot with fresh arrays for B-rep sources, binding confirmations,
    /// edge failures, meshes and scribble points, plus a JSON round trip of the procedural state.
    /// These arrays are therefore not shared with the source.
    /// </summary>
    private static CadDocument CopyDocument(CadDocument source) => source.CreateDetachedSnapshot() with {
        Brep = source.Brep is null ? null : source.Brep with {
            Sources = source.Brep.Sources.Select(s => s with {
                BindingConfirmations = s.BindingConfirmations is null ? null :
                    s.BindingConfirmations.ToArray(),
                Error = s.Error?.EdgeFailure is { } failure ? s.Error with {
                    EdgeFailure = failure with { Edges = failure.Edges.ToArray(), Causes = failure.Causes.ToArray() } } : s.Error
            }).ToArray()
        },
        Procedural = source.Procedural is null ? null : JsonSerializer.Deserialize<CadProceduralState>(
            JsonSerializer.Serialize(source.Procedural, CadProceduralJson.Options), CadProceduralJson.Options),
        Objects = source.Objects.Select(item => item with
        {
            MeshData = item.MeshData is null ? null : item.MeshData with
            {
                Vertices = item.MeshData.Vertices.ToArray(),
                TriangleIndices = item.MeshData.TriangleIndices.ToArray()
            },
            GeneratedSource = item.GeneratedSource is null ? null : item.GeneratedSource with
            {
                Scribble = item.GeneratedSource.Scribble is null ? null : item.GeneratedSource.Scribble with
                {
                    Elements = item.GeneratedSource.Scribble.Elements.Select(element =>
                        element with { Points = element.Points.ToArray() }).ToArray()
                }
            }
        }).ToArray()
    };

    /// <summary>
    /// Continuous timing counts wall time since construction plus carried-over time. Other modes
    /// count only the running execution plus accumulated time.
    /// </summary>
    private TimeSpan Elapsed =>
        _elapsedBeforeRestore + (_timingMode != CadNativeTimingMode.Continuous
            ? _activeStarted is { } start ? _time.GetElapsedTime(start) : TimeSpan.Zero
            : _time.GetElapsedTime(_started));

    /// <summary>
    /// Only Active checkpoints of version 2 or 3 in Editable, ReadyForReview or Cancelled state can
    /// resume, and the draft restarts as Editable. All others stay view only.
    /// </summary>
    public static CadNativeDraft ResumeActive(
        CadNativeDraftCheckpoint checkpoint,
        CadNativeGeometryExecutors? geometryExecutors = null,
        Func<CadNativeStage, CancellationToken, Task>? presentStage = null) =>
        checkpoint.Version is not (>= 2 and <= 3) ||
            checkpoint.TimingMode != CadNativeTimingMode.Active ||
            checkpoint.State is not (CadNativeDraftState.Editable or CadNativeDraftState.ReadyForReview or
                CadNativeDraftState.Cancelled)
            ? throw new InvalidOperationException("LOCAL_NATIVE_CHECKPOINT_VIEW_ONLY")
            : Restore(checkpoint with { State = CadNativeDraftState.Editable }, geometryExecutors: geometryExecutors, presentStage: presentStage);

    /// <summary>
    /// Refuses while an execution runs or the draft is finished. Procedural and B-rep states are
    /// stored beside the documents, not inside them. The version is 3 when any B-rep state exists
    /// and otherwise the timing mode's value, as Restore expects.
    /// </summary>
    public CadNativeDraftCheckpoint CreateCheckpoint()
    {
        lock (_sync)
        {
            if (_activeCompletion is not null ||
                _state is CadNativeDraftState.Executing or CadNativeDraftState.Cancelling or
                    CadNativeDraftState.Applied or CadNativeDraftState.Discarded)
            {
                throw new InvalidOperationException("请在有效草稿停止点保存恢复记录。");
            }
            var document = CopyDocument(_document);
            var baseDocument = CopyDocument(_baseDocument);
            return new(TaskId, DraftId, _scope, _budget,
                baseDocument with { Procedural = null, Brep = null },
                document with { Procedural = null, Brep = null }, _state, _revision,
                    new Dictionary<string, Guid>(_references, StringComparer.Ordinal),
                    _workplane, _attemptedOperations, _attemptedCalls, Elapsed,
                    _time.GetUtcNow(),
                    _receipts.Select(pair => new CadNativeSavedReceipt(
                        pair.Key, pair.Value.Fingerprint, pair.Value.Receipt)).ToArray())
            { ProgramState = document.Procedural,
              BaseProgramState = baseDocument.Procedural,
              BrepState = document.Brep,
              BaseBrepState = baseDocument.Brep,
              Version = document.Brep is not null || baseDocument.Brep is not null
                  ? 3 : (int)_timingMode,
              TimingMode = _timingMode
            };
        }
    }

    /// <summary>
    /// Checks the envelope before building. It requires version 1 to 3, version 3 exactly when
    /// B-rep state exists and otherwise the timing mode's value, non-empty ids, no B-rep inside the
    /// documents, a resumable state and non-negative counters. Metered budgets also allow at most
    /// 64 calls and receipts, 1024 operations and 1000 references.
    /// </summary>
    public static CadNativeDraft Restore(
        CadNativeDraftCheckpoint checkpoint,
        CadOperationBooleanExecutor? booleanExecutor = null,
        CadOperationProfileExecutor? profileExecutor = null,
        CadOperationAdvancedExecutor? advancedExecutor = null,
        TimeProvider? timeProvider = null,
        CadNativeGeometryExecutors? geometryExecutors = null,
        Func<CadNativeStage, CancellationToken, Task>? presentStage = null)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        var persistedBrep = checkpoint.BrepState is not null || checkpoint.BaseBrepState is not null;
        if (checkpoint.Version is < 1 or > 3 ||
            !Enum.IsDefined(checkpoint.TimingMode) ||
            (checkpoint.Version == 3
                ? !persistedBrep : persistedBrep || checkpoint.Version != (int)checkpoint.TimingMode) ||
            checkpoint.TaskId == Guid.Empty ||
            checkpoint.DraftId == Guid.Empty || checkpoint.BaseDocument is null ||
            checkpoint.Document is null || checkpoint.BaseDocument.Brep is not null ||
            checkpoint.Document.Brep is not null || !Enum.IsDefined(checkpoint.State) ||
            checkpoint.State is CadNativeDraftState.Executing or CadNativeDraftState.Cancelling or
            CadNativeDraftState.Applied or CadNativeDraftState.Discarded ||
            checkpoint.DraftRevision < 0 ||
            checkpoint.AttemptedCalls < 0 ||
            checkpoint.AttemptedOperations < 0 ||
            (!checkpoint.Budget.UnmeteredLocalTask && (checkpoint.AttemptedCalls > 64 ||
            checkpoint.AttemptedOperations > 1024 || checkpoint.References?.Count > 1000 ||
            checkpoint.Receipts?.Count > 64)) ||
            checkpoint.Elapsed < TimeSpan.Zero ||
            checkpoint.References is null ||
            checkpoint.Receipts is null ||
            checkpoint.Document.ProjectId != checkpoint.BaseDocument.ProjectId)
        {
            throw new InvalidDataException("草稿恢复记录的身份、状态或预算无效。");
        }
        return new CadNativeDraft(checkpoint, booleanExecutor, profileExecutor,
            advancedExecutor, timeProvider, geometryExecutors, presentStage);
    }

    /// <summary>
    /// Metered checkpoints larger than 50 MiB throw; unmetered ones have no size cap here.
    /// </summary>
    public static byte[] EncodeCheckpoint(CadNativeDraftCheckpoint checkpoint)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(checkpoint, CadProceduralJson.Options);
        if (!checkpoint.Budget.UnmeteredLocalTask && bytes.Length > 50 * 1024 * 1024)
        {
            throw new InvalidDataException("恢复记录超过 50 MiB 上限。");
        }
        return bytes;
    }

    /// <summary>
    /// Refuses input larger than a quarter of free GC memory before parsing. The 50 MiB cap for
    /// metered budgets applies once the decoded budget is known.
    /// </summary>
    public static CadNativeDraftCheckpoint DecodeCheckpoint(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length > Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes -
            GC.GetTotalMemory(false)) / 4)
        {
            throw new InvalidDataException("恢复记录所需内存当前不可用。");
        }
        var checkpoint = JsonSerializer.Deserialize<CadNativeDraftCheckpoint>(
            bytes, CadProceduralJson.Options)
            ?? throw new InvalidDataException("恢复记录为空。");
        if (!checkpoint.Budget.UnmeteredLocalTask && bytes.Length > 50 * 1024 * 1024)
        {
            throw new InvalidDataException("恢复记录超过 50 MiB 上限。");
        }
        return checkpoint;
    }

    /// <summary>
    /// Runs the public constructor on the saved baseline with its program and B-rep states
    /// reattached, which recomputes the editable ids. It then validates and installs the saved
    /// candidate.
    /// </summary>
    private CadNativeDraft(CadNativeDraftCheckpoint saved,
        CadOperationBooleanExecutor? booleanExecutor,
        CadOperationProfileExecutor? profileExecutor,
        CadOperationAdvancedExecutor? advancedExecutor,
        TimeProvider? timeProvider,
        CadNativeGeometryExecutors? geometryExecutors,
        Func<CadNativeStage, CancellationToken, Task>? presentStage)
        : this(saved.BaseDocument with { Procedural = saved.BaseProgramState, Brep = saved.BaseBrepState },
            saved.Scope, saved.Budget, booleanExecutor, profileExecutor, timeProvider,
            saved.Workplane, advancedExecutor, geometryExecutors, timingMode: saved.TimingMode,
            presentStage: presentStage)
    {
        TaskId = saved.TaskId;
        DraftId = saved.DraftId;
        var document = CopyDocument(saved.Document with
        {
            Procedural = saved.ProgramState,
            Brep = saved.BrepState
        });
        CadDocumentValidator.Validate(document);
        ValidateResources(document);
        // The saved candidate must leave protected objects exactly as the baseline has them.
        ValidateProtectedObjects(_baseDocument, document);
        if (document.Procedural is { } restoredState)
        {
            CadProceduralEvaluator.EnsureEditable(restoredState, document);
        }
        var ids = document.Objects.Select(item => item.Id).ToHashSet();
        // A reference needs a non-blank key of at most 64 characters and must point to an existing
        // object. A protected object may keep only its own object:<id> name.
        if (saved.References.Any(pair =>
            string.IsNullOrWhiteSpace(pair.Key) ||
            pair.Key.Length > 64 ||
            !ids.Contains(pair.Value) ||
            (!CanEdit(pair.Value) && pair.Key != ReferenceFor(pair.Value))))
        {
            throw new InvalidDataException("草稿恢复包含失效或越权引用。");
        }
        // Each receipt needs a valid call id, a 64-character fingerprint and counters no later
        // than the checkpoint's. TryAdd rejects duplicate call ids.
        foreach (var saved_receipt in saved.Receipts)
        {
            if (string.IsNullOrWhiteSpace(saved_receipt.CallId) ||
                saved_receipt.CallId.Length > 64 ||
                saved_receipt.Fingerprint.Length != 64 ||
                saved_receipt.Receipt.CallId != saved_receipt.CallId ||
                saved_receipt.Receipt.DraftRevision > saved.DraftRevision ||
                saved_receipt.Receipt.AttemptedCalls > saved.AttemptedCalls ||
                saved_receipt.Receipt.AttemptedOperations > saved.AttemptedOperations ||
                !_receipts.TryAdd(saved_receipt.CallId,
                    (saved_receipt.Fingerprint, saved_receipt.Receipt)))
            {
                throw new InvalidDataException("草稿恢复幂等记录无效。");
            }
        }
        _document = document;
        // Keeps only references to editable objects, so the object:<id> names of protected objects
        // drop out.
        _references = saved.References
            .Where(pair => CanEdit(pair.Value))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        _revision = saved.DraftRevision;
        _attemptedCalls = saved.AttemptedCalls;
        _attemptedOperations = saved.AttemptedOperations;
        _state = saved.State;
        // Continuous timing also charges time spent offline since the save. A clock behind the
        // save time counts as zero.
        var offlineElapsed = _time.GetUtcNow() - saved.SavedAt;
        if (offlineElapsed < TimeSpan.Zero)
        {
            offlineElapsed = TimeSpan.Zero;
        }
        _elapsedBeforeRestore = saved.Elapsed + (_timingMode == CadNativeTimingMode.Continuous
            ? offlineElapsed : TimeSpan.Zero);
        // A metered draft restored as Editable but already at a limit becomes BudgetExceeded at
        // once.
        if (!_budget.UnmeteredLocalTask && _state == CadNativeDraftState.Editable && (Elapsed >= _budget.MaximumDuration || _attemptedCalls >= _budget.MaximumCalls || _attemptedOperations >= _budget.MaximumOperations))
            _state = CadNativeDraftState.BudgetExceeded;
    }
}
