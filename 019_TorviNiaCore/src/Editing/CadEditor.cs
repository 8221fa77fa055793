/*
 * Keeps one immutable CadDocument as the current model and turns every edit into a whole new
 * document that goes through validation before it replaces the old one. Discrete edits go through
 * Commit: it pushes the previous document onto a bounded undo stack, clears redo, and raises
 * notifications. Three kinds of transform gesture (one object, one group, a multi-object
 * selection) write previews straight into Document without history. Only one gesture can be
 * active, and starting one cancels the others. Ending a gesture either restores its start document
 * or validates the result and records the start document as a single undo step.
 * NotifyDocumentChanged stamps a rising revision and, when a hash provider is set and no gesture
 * is active, appends a design-history change whenever the design hash differs from the last
 * recorded one.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Services;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Editing;

/// <summary>
/// All edits run through this instance, so callers see a new Document reference after every change
/// and must not cache the old one as current.
/// </summary>
public sealed class CadEditor
{
    /// <summary>
    /// Replaced as a whole on each edit or preview; the setter is private, so only the methods
    /// below can change it.
    /// </summary>
    public CadDocument Document { get; private set; } = CadDocument.Empty;
    public CadWorkplane Workplane { get; private set; } = CadWorkplane.BuildPlate;
    /// <summary>
    /// The top of the undo stack is the document as it was before the latest recorded edit;
    /// PushHistory caps both stacks at MaximumHistoryEntries.
    /// </summary>
    private readonly Stack<HistoryEntry> _undoStack = new();
    private readonly Stack<HistoryEntry> _redoStack = new();
    /// <summary>
    /// Together with _continuousEditDocument, lets repeated CommitContinuousSnapshot calls with the
    /// same identity fold into one undo step while no other edit has replaced Document in between.
    /// </summary>
    private Guid? _continuousEditIdentity;
    private CadDocument? _continuousEditDocument;
    /// <summary>
    /// Source tag for the next design-history change; NotifyDocumentChanged resets it to the human
    /// source once it has recorded a hash, so an undo or redo tag lasts for one notification only.
    /// </summary>
    private string _changeSource = CadDesignChange.HumanSource;
    /// <summary>
    /// Set by Undo and Redo to the change id stored on the restored entry, so the recorded undo or
    /// redo change can point back at the change it reverses or reapplies.
    /// </summary>
    private string? _relatedHistoryChangeId;
    private const int MaximumHistoryEntries = 100;
    /// <summary>
    /// Rises by one on each content notification and is stamped onto Document as its Revision;
    /// LoadDocument never lets it go below a loaded document's revision.
    /// </summary>
    private long _revisionSequence;
    /// <summary>
    /// Baseline for design-hash comparison: the document last seen by the hashing step in
    /// NotifyDocumentChanged, with its hash, the context and the provider that produced it.
    /// </summary>
    private CadDocument? _recordedDocument;
    private string? _recordedDesignHash;
    /// <summary>
    /// The cached hash is reused only while both the context and the provider delegate match what
    /// was used to compute it.
    /// </summary>
    private object? _recordedHashContext;
    private Func<CadDocument, string>? _recordedHashProvider;
    /// <summary>
    /// Difference between the start and end transform of the last single-object edit; used by the
    /// repeat and duplicate-and-repeat commands, and cleared by snapshot commits and LoadDocument.
    /// </summary>
    private TransformDelta? _lastTransformDelta;
    /// <summary>
    /// Non-null only while a single-object gesture runs; it holds the document to restore on cancel
    /// and to push as the undo entry on success.
    /// </summary>
    private CadDocument? _transformGestureStartDocument;
    private Guid? _transformGestureObjectId;
    /// <summary>
    /// Unsnapped accumulated rotation, so that rotation snapping applied to each preview does not
    /// swallow small drag steps.
    /// </summary>
    private CadVector3? _transformGestureRawRotation;
    /// <summary>
    /// These three record whether the gesture resized the object, whether aspect ratio was locked
    /// and along which axis, so EndTransformGesture knows how to snap the final size.
    /// </summary>
    private bool _transformGestureChangedSize;
    private bool _transformGestureScaleAspectLocked;
    private TransformAxis? _transformGestureScaleAxis;
    /// <summary>
    /// Group gesture state: the start document plus totals accumulated since the gesture began;
    /// every preview is rebuilt from the start document with the totals, not from the previous
    /// preview.
    /// </summary>
    private CadDocument? _groupTransformGestureStartDocument;
    private Guid? _groupTransformGestureId;
    private CadVector3 _groupTransformGestureTranslation;
    private CadVector3 _groupTransformGestureRotation;
    private double _groupTransformGestureScaleDelta;
    /// <summary>
    /// The first axis used for scaling in a group gesture; scale calls on any other axis are
    /// ignored until the gesture ends.
    /// </summary>
    private TransformAxis? _groupTransformGestureScaleAxis;
    /// <summary>
    /// Selection gesture state mirrors the group gesture, with the object ids fixed when the
    /// gesture begins.
    /// </summary>
    private CadDocument? _selectionTransformGestureStartDocument;
    private Guid[] _selectionTransformGestureObjectIds = [];
    private CadVector3 _selectionTransformGestureTranslation;
    private CadVector3 _selectionTransformGestureRotation;
    private double _selectionTransformGestureScaleDelta;
    private TransformAxis? _selectionTransformGestureScaleAxis;
    /// <summary>
    /// Set only by the snapshot commit path: false when a continuous snapshot replaced Document
    /// without adding an undo entry.
    /// </summary>
    public bool LastSnapshotAddedUndo { get; private set; }

    /// <summary>
    /// When null, NotifyDocumentChanged records no design-history changes and only bumps the
    /// revision.
    /// </summary>
    public Func<CadDocument, string>? DesignHashProvider { get; set; }
    /// <summary>
    /// Read on each content notification; a context that differs from the recorded one forces the
    /// old hash to be recomputed rather than reused.
    /// </summary>
    public Func<object?>? DesignHashContextProvider { get; set; }
    public bool HasUndoHistory => _undoStack.Count != 0;
    public bool HasRedoHistory => _redoStack.Count != 0;
    /// <summary>
    /// Group that follows-up group commands and duplication treat as current; NormalizeActiveGroup
    /// clears it when that group no longer exists in Document.
    /// </summary>
    public Guid? ActiveGroupId { get; private set; }
    /// <summary>
    /// Grid step for positions (and sizes at the end of a single-object gesture), passed to
    /// SnapService together with the workplane for positions.
    /// </summary>
    public double SnapIncrement { get; set; } = 1;
    /// <summary>
    /// Rotation preview snapping is applied only when this is greater than zero; zero or a negative
    /// value shows raw rotation.
    /// </summary>
    public double RotationSnapDegrees { get; set; } = 5;

    /// <summary>
    /// Raised for every change, including selection and active-item changes that do not alter model
    /// content.
    /// </summary>
    public event EventHandler? DocumentChanged;
    /// <summary>
    /// Raised only for content changes, after the revision has been stamped and any design-history
    /// change appended.
    /// </summary>
    public event EventHandler? ModelContentChanged;

    /// <summary>
    /// ChangeId is the design change that moved away from this document; it starts null and
    /// NotifyDocumentChanged fills it in on the undo entry once a hash change is recorded.
    /// </summary>
    private sealed record HistoryEntry(CadDocument Document, string? ChangeId);

    /// <summary>
    /// Snapshot of an editor session that can later be put back into the same editor: document,
    /// both history stacks, workplane and active group.
    /// </summary>
    public sealed class SuspendedState
    {
        private readonly CadEditor _owner;
        private readonly CadDocument _document;
        private readonly HistoryEntry[] _undo;
        private readonly HistoryEntry[] _redo;
        private readonly CadWorkplane _workplane;
        private readonly Guid? _group;
        /// <summary>
        /// Stack&lt;T&gt;.ToArray returns items from top to bottom, so the arrays keep the newest
        /// entry first.
        /// </summary>
        private SuspendedState(CadEditor owner) { _owner = owner; _document = owner.Document; _undo = owner._undoStack.ToArray(); _redo = owner._redoStack.ToArray(); _workplane = owner.Workplane; _group = owner.ActiveGroupId; }
        internal static SuspendedState Capture(CadEditor owner) => new(owner);
        internal void Restore(CadEditor owner)
        {
            // A snapshot can only be restored into the editor that captured it; any other instance
            // gets InvalidOperationException.
            if (!ReferenceEquals(owner, _owner)) throw new InvalidOperationException("EDITOR_SESSION_MISMATCH");
            // LoadDocument validates the document and clears history, gestures, workplane and
            // active group, so those are restored only after it returns.
            owner.LoadDocument(_document);
            // Pushing the top-first arrays in reverse rebuilds the original order: a stack holding
            // A under B gives [B, A], reversed to [A, B], and pushing A then B leaves B on top
            // again.
            foreach (var entry in _undo.Reverse()) owner._undoStack.Push(entry);
            foreach (var entry in _redo.Reverse()) owner._redoStack.Push(entry);
            owner.Workplane = _workplane;
            owner.ActiveGroupId = _group;
            // Raised again because LoadDocument already notified before the workplane and active
            // group were put back.
            owner.DocumentChanged?.Invoke(owner, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Capture is refused while any gesture runs, because the preview sits in Document and the
    /// gesture's start document is not part of the snapshot.
    /// </summary>
    public SuspendedState Suspend() => _transformGestureStartDocument is not null || _groupTransformGestureStartDocument is not null || _selectionTransformGestureStartDocument is not null ? throw new InvalidOperationException("EDIT_GESTURE_ACTIVE") : SuspendedState.Capture(this);
    public void Resume(SuspendedState state) { ArgumentNullException.ThrowIfNull(state); state.Restore(this); }

    private sealed record TransformDelta(CadVector3 Position, CadVector3 Rotation, CadVector3 SizeFactor)
    {
        /// <summary>
        /// Position and rotation are differences, size is a per-axis ratio: a size going from (10,
        /// 20, 5) to (15, 20, 5) gives a factor of (1.5, 1, 1).
        /// </summary>
        public static TransformDelta Between(CadTransform before, CadTransform after) => new(
            after.Position - before.Position,
            after.RotationDegrees - before.RotationDegrees,
            new CadVector3(after.Size.X / before.Size.X, after.Size.Y / before.Size.Y, after.Size.Z / before.Size.Z));
    }

    /// <summary>
    /// Replaces the whole session state with a validated document and starts a fresh undo and redo
    /// history.
    /// </summary>
    public void LoadDocument(CadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        CadDocumentValidator.Validate(document);
        CadDesignCommitGuard.ValidateState(document);
        // Keeps revisions from going backward: with the counter at 40 and a loaded revision of 12
        // it stays 40, and the notification below stamps 41.
        _revisionSequence = Math.Max(_revisionSequence, document.Revision);
        // Stored through WithSelection with the document's own selected ids, the same step the
        // snapshot commits use.
        Document = document.WithSelection(document.SelectedObjectIds);
        _recordedDocument = Document;
        // The loaded document becomes the hash baseline; with no cached hash the notification
        // computes it fresh instead of recording a change.
        _recordedDesignHash = null;
        _undoStack.Clear();
        _redoStack.Clear();
        _relatedHistoryChangeId = null;
        _lastTransformDelta = null;
        _transformGestureStartDocument = null;
        _transformGestureObjectId = null;
        _transformGestureRawRotation = null;
        _transformGestureChangedSize = false;
        _transformGestureScaleAspectLocked = false;
        _transformGestureScaleAxis = null;
        ResetGroupTransformGesture();
        ResetSelectionTransformGesture();
        ActiveGroupId = null;
        Workplane = CadWorkplane.BuildPlate;
        NotifyDocumentChanged(contentChanged: true);
    }

    /// <summary>
    /// Commits a whole externally built document as one undo step tagged as a human change.
    /// </summary>
    public void CommitDocumentSnapshot(CadDocument document) => CommitDocumentSnapshot(document, CadDesignChange.HumanSource);

    public void CommitDocumentSnapshot(CadDocument document, string changeSource) =>
        CommitDocumentSnapshotCore(document, changeSource, null);

    /// <summary>
    /// The baseline overload rejects null explicitly, since a null baseline is how the other
    /// overloads ask for no baseline check.
    /// </summary>
    public void CommitDocumentSnapshot(CadDocument document, string changeSource, CadCommitBaseline baseline) =>
        CommitDocumentSnapshotCore(document, changeSource, baseline ?? throw new ArgumentNullException(nameof(baseline)));

    /// <summary>
    /// Repeated calls with the same editIdentity update one undo step, as long as nothing else
    /// changed Document in between.
    /// </summary>
    public void CommitContinuousSnapshot(CadDocument document, string changeSource, Guid editIdentity) =>
        CommitDocumentSnapshotCore(document, changeSource, null, editIdentity);

    /// <summary>
    /// Restoring a checkpoint is validated as an undo-sourced change and skips the procedural edit
    /// check.
    /// </summary>
    public void CommitCheckpointSnapshot(CadDocument document, CadCommitBaseline baseline) =>
        CommitDocumentSnapshotCore(document, CadDesignChange.HumanSource, baseline, restoringCheckpoint: true);

    private void CommitDocumentSnapshotCore(
        CadDocument document, string changeSource, CadCommitBaseline? baseline,
        Guid? editIdentity = null, bool restoringCheckpoint = false)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Only the four public sources are accepted; undo and redo tags are reserved for Undo,
        // Redo and checkpoint restores.
        if (changeSource is not (CadDesignChange.HumanSource or CadDesignChange.AiSource or CadDesignChange.TemplateSource or CadDesignChange.ImportSource)) throw new ArgumentException("不支持的变更来源。", nameof(changeSource));
        // Snapshots cannot land during a gesture, because the gesture's start document would then
        // be restored or pushed over them.
        if (_transformGestureStartDocument is not null || _groupTransformGestureStartDocument is not null || _selectionTransformGestureStartDocument is not null) throw new InvalidOperationException("活动变换手势结束前不能提交 AI 文档。");
        // The incoming document always takes the current project id, so a snapshot cannot switch
        // the project identity.
        if (document.ProjectId != Document.ProjectId) document = document with { ProjectId = Document.ProjectId };
        // The guard's returned document replaces the input and is what gets validated and stored.
        document = CadDesignCommitGuard.ValidateCore(Document, document, baseline, restoringCheckpoint ? CadDesignChange.UndoSource : changeSource,
            restoringCheckpoint);
        if (!restoringCheckpoint) EnsureProceduralEditAllowed(document);
        CadDocumentValidator.Validate(document);
        // No undo entry is added only when the identity matches the previous continuous commit,
        // Document is still the exact object that commit left, and an undo entry exists. Two
        // commits with identity G give one entry; an UpdateTransform in between changes Document,
        // so the next G commit pushes again.
        var added = !(editIdentity is not null && editIdentity == _continuousEditIdentity && ReferenceEquals(Document, _continuousEditDocument) && _undoStack.Count > 0);
        LastSnapshotAddedUndo = added;
        if (added) PushHistory(_undoStack, Document);
        // Redo is cleared even when a continuous commit added no undo entry, since the model has
        // still moved on.
        _redoStack.Clear();
        // Resets single-object gesture leftovers; the start document is already null because of
        // the gesture check above.
        _lastTransformDelta = null;
        _transformGestureObjectId = null;
        _transformGestureRawRotation = null;
        _transformGestureChangedSize = false;
        _transformGestureScaleAspectLocked = false;
        _transformGestureScaleAxis = null;
        Document = document.WithSelection(document.SelectedObjectIds);
        _changeSource = changeSource;
        // Drops the active group if the committed document no longer contains it.
        NormalizeActiveGroup();
        NotifyDocumentChanged(contentChanged: true);
        // Recorded after notification because NotifyDocumentChanged replaces Document (history and
        // revision); storing the earlier reference would make the next continuous commit never
        // match.
        _continuousEditIdentity = editIdentity;
        _continuousEditDocument = Document;
    }

    /// <summary>
    /// Replaces the design constraints in the design data and commits the result as one human undo
    /// step.
    /// </summary>
    public void SetDesignConstraints(IReadOnlyList<CadDesignConstraint> constraints, CadCommitBaseline baseline)
    {
        ArgumentNullException.ThrowIfNull(constraints);
        // Constraint changes wait for any gesture to end, for the same reason snapshots do.
        if (_transformGestureStartDocument is not null || _groupTransformGestureStartDocument is not null || _selectionTransformGestureStartDocument is not null)
            throw new InvalidOperationException("活动手势结束前不能更新长期约束。");
        // A document without design data gets a new empty archive to hold the constraints.
        var data = Document.DesignData ?? new CadDesignArchiveData();
        var next = Document with
        { DesignData = CadDesignRecordService.ReplaceConstraints(data, constraints) };
        // The baseline is checked here because Commit validates again without one; both passes
        // allow the constraint change.
        next = CadDesignCommitGuard.ValidateCore(Document, next, baseline,
            CadDesignChange.HumanSource, allowConstraintChange: true);
        CadDesignArchiveContract.Validate(next);
        Commit(next, CadDesignChange.HumanSource, allowConstraintChange: true);
    }

    /// <summary>
    /// Uses the catalog id, name, parameters and size that belong to the shape kind;
    /// GetFriendlyShapeName throws for kinds it does not map, including Combined.
    /// </summary>
    public CadObject AddShape(CadShapeKind shapeKind, CadObjectRole role = CadObjectRole.Solid)
    {
        return AddShape(
            shapeKind,
            CadShapeDefinitionIds.FromLegacyShapeKind(shapeKind),
            GetFriendlyShapeName(shapeKind),
            CadPrimitiveParameters.ForShape(shapeKind),
            CadObject.GetDefaultSize(shapeKind),
            role);
    }

    public CadObject AddShape(
        CadShapeKind shapeKind,
        string shapeDefinitionId,
        string baseName,
        CadPrimitiveParameters parameters,
        CadVector3 defaultSize,
        CadObjectRole role = CadObjectRole.Solid)
    {
        // Combined shapes come only from boolean results or imports, never from the shape palette.
        if (shapeKind == CadShapeKind.Combined)
        {
            throw new ArgumentException("组合结果不能从基础形状面板直接创建。", nameof(shapeKind));
        }
        if (string.IsNullOrWhiteSpace(shapeDefinitionId))
        {
            throw new ArgumentException("形状目录 ID 不能为空。", nameof(shapeDefinitionId));
        }
        if (string.IsNullOrWhiteSpace(baseName))
        {
            throw new ArgumentException("形状名称不能为空。", nameof(baseName));
        }
        ArgumentNullException.ThrowIfNull(parameters);
        // NaN, infinities, zero and negative sizes are all rejected before any object is built.
        if (!double.IsFinite(defaultSize.X) || !double.IsFinite(defaultSize.Y) || !double.IsFinite(defaultSize.Z)
            || defaultSize.X <= 0 || defaultSize.Y <= 0 || defaultSize.Z <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(defaultSize), "形状默认尺寸必须是有限正数。");
        }
        // Picks the first free numbered name, using ordinal (case-sensitive) matching: with "Box
        // 1" and "Box 3" present, the new shape is "Box 2".
        var serial = 1;
        var existingNames = Document.Objects.Select(static item => item.Name)
            .ToHashSet(StringComparer.Ordinal);
        while (existingNames.Contains($"{baseName} {serial}"))
        {
            serial++;
        }
        // Position Z is half the default height, for example 10 for a height of 20.
        var shape = CadObject.Create(shapeKind, $"{baseName} {serial}") with
        {
            Role = role,
            ShapeDefinitionId = shapeDefinitionId,
            PrimitiveParameters = parameters,
            Transform = new CadTransform(
                new CadVector3(0, 0, defaultSize.Z / 2),
                CadVector3.Zero,
                defaultSize)
        };
        // Parameters are checked against the finished object before it is committed.
        CadShapeParameterValidator.Validate(shape);
        // On a custom workplane the same local point is mapped to world space and the object takes
        // the workplane's rotation; on the build plate the values above stand.
        if (Workplane != CadWorkplane.BuildPlate)
        {
            var size = shape.Transform.Size;
            shape = shape with
            {
                Transform = shape.Transform with
                {
                    Position = CadWorkplaneService.LocalToWorld(Workplane, new CadVector3(0, 0, size.Z / 2)),
                    RotationDegrees = CadWorkplaneService.GetObjectRotationDegrees(Workplane),
                },
            };
        }

        Commit(Document.Add(shape));
        // Re-read from Document because Commit stores the document returned by validation, not the
        // one built here.
        return Document.GetRequiredObject(shape.Id);
    }

    /// <summary>
    /// Workplane is editor state, not document content, so changing it adds no history and raises
    /// no event.
    /// </summary>
    public void SetWorkplane(CadWorkplane workplane)
    {
        CadWorkplaneService.Validate(workplane);
        Workplane = workplane;
    }

    public void ResetWorkplane()
    {
        Workplane = CadWorkplane.BuildPlate;
    }

    /// <summary>
    /// All objects are checked before anything is committed, so one bad object rejects the whole
    /// batch.
    /// </summary>
    public void AddImportedObjects(IEnumerable<CadObject> objects)
    {
        ArgumentNullException.ThrowIfNull(objects);
        var imported = objects.ToArray();
        if (imported.Length == 0)
        {
            throw new ArgumentException("没有可加入的导入对象。", nameof(objects));
        }

        foreach (var item in imported)
        {
            // Every imported object must be a Combined shape that carries mesh data.
            if (item.ShapeKind != CadShapeKind.Combined || item.MeshData is null)
            {
                throw new ArgumentException("导入对象必须包含组合网格。", nameof(objects));
            }

            item.Transform.Validate();
            item.MeshData.Validate();
            item.Appearance.Validate();
        }
        Commit(Document.AddRange(imported));
    }

    /// <summary>
    /// Adds another document's objects and groups as one undo step, selecting the inserted objects.
    /// </summary>
    public void AddDocumentFragment(CadDocument fragment)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        if (fragment.Objects.Count == 0) throw new ArgumentException("文档片段至少需要一个对象。", nameof(fragment));
        // Ids are compared against both objects and groups; any clash rejects the fragment instead
        // of renaming.
        var currentObjectIds = Document.Objects.Select(static item => item.Id).ToHashSet();
        var currentGroupIds = Document.Groups.Select(static group => group.Id).ToHashSet();
        if (fragment.Objects.Any(item => currentObjectIds.Contains(item.Id)) ||
            fragment.Groups.Any(group => currentGroupIds.Contains(group.Id))) throw new InvalidDataException("文档片段包含与当前项目冲突的 ID。");
        CadDocumentValidator.Validate(fragment);
        var next = CreateFragmentInsertion(Document, fragment);
        // A fragment with import records is tagged as an import, otherwise one with templates as a
        // template, otherwise as human.
        var sourceKind = fragment.DesignData?.DesignSemantics.Imports.Length > 0 ? CadDesignChange.ImportSource :
            fragment.DesignData?.DesignSemantics.Templates.Length > 0 ? CadDesignChange.TemplateSource : CadDesignChange.HumanSource;
        Commit(next, sourceKind);
    }

    /// <summary>
    /// Builds the merged document without committing, so callers can inspect or validate it first.
    /// </summary>
    public static CadDocument CreateFragmentInsertion(CadDocument document, CadDocument fragment)
    {
        // Fragments carrying procedural, operations-source or CadQuery state are refused; they are
        // meant to be opened as whole projects.
        if (fragment.Procedural is not null) throw new InvalidOperationException("不能静默合并独立程序。");
        if (fragment.OperationsSource is not null) throw new InvalidOperationException("操作源工程请作为完整项目打开，不能只导入网格片段。");
        if (fragment.CadQuery is not null) throw new InvalidOperationException("CadQuery 源工程请作为完整项目打开，不能只导入网格片段。");
        // Objects and groups are appended after the existing ones, and the selection becomes
        // exactly the fragment's objects.
        var next = document with
        {
            Objects = [.. document.Objects, .. fragment.Objects],
            Groups = [.. document.Groups, .. fragment.Groups],
            SelectedObjectIds = fragment.Objects.Select(static x => x.Id).ToHashSet(),
            DesignData = MergeFragmentDesignData(document, fragment),
        };
        // When the target is procedural, the fragment is also added to the procedural base
        // document and the fingerprint is recomputed. Because the procedural record is replaced,
        // EnsureProceduralEditAllowed does not treat this as a direct edit of generated content.
        if (document.Procedural is { } p)
        {
            CadProceduralEvaluator.EnsureEditable(p, document);
            next = next with { Procedural = p with
            {
                BaseDocument = p.BaseDocument.AddRange(fragment.Objects) with { Groups = [.. p.BaseDocument.Groups, .. fragment.Groups] },
                ResultFingerprint = CadProceduralEvaluator.DocumentFingerprint(next),
            } };
        }
        // New objects are bound and item outputs synchronized before the final validation.
        next = CadDesignItemService.BindNewObjects(document, next, null);
        next = CadAssemblyService.SynchronizeItemOutputs(next);
        CadDocumentValidator.Validate(next);
        return next;
    }

    /// <summary>
    /// Returns the target's design data unchanged when the fragment has none.
    /// </summary>
    public static CadDesignArchiveData? MergeFragmentDesignData(CadDocument document, CadDocument fragment)
    {
        if (fragment.DesignData is null) return document.DesignData;
        var current = document.DesignData ?? new CadDesignArchiveData();
        // A missing AI context is created with its source inputs set to the ids of the current
        // source inputs.
        var context = current.AiContext ?? new CadDesignAiContext(1, 1, current.SourceInputs.Select(x => x.Id).ToArray(), [], "", [], []);
        // Known limitations are combined with ordinal duplicate removal.
        context = context with { KnownLimitations = [.. context.KnownLimitations.Concat(fragment.DesignData.AiContext?.KnownLimitations ?? []).Distinct(StringComparer.Ordinal)] };
        // Schema version is set to 2. Templates and imports are appended as they are. Entity
        // semantics and parameter interfaces are deduplicated by id, keeping the current
        // document's entry when both sides have one.
        return current with { SchemaVersion = 2, AiContext = context, DesignSemantics = current.DesignSemantics with
        {
            Templates = [.. current.DesignSemantics.Templates, .. fragment.DesignData.DesignSemantics.Templates],
            Imports = [.. current.DesignSemantics.Imports, .. fragment.DesignData.DesignSemantics.Imports],
            EntitySemantics = [.. current.DesignSemantics.EntitySemantics.Concat(fragment.DesignData.DesignSemantics.EntitySemantics).DistinctBy(static x => x.Id)],
            ParameterInterfaces = [.. current.DesignSemantics.ParameterInterfaces.Concat(fragment.DesignData.DesignSemantics.ParameterInterfaces).DistinctBy(static x => x.ParameterId)],
        } };
    }

    /// <summary>
    /// Selection changes are not content changes: no history, no revision bump, only
    /// DocumentChanged.
    /// </summary>
    public void Select(IEnumerable<Guid> objectIds)
    {
        // A selection gesture is tied to the ids it started with, so changing the selection
        // cancels it and restores its start document.
        if (_selectionTransformGestureStartDocument is not null) EndSelectionTransformGesture(cancel: true);
        Document = Document.WithSelection(objectIds);
        ActiveGroupId = null;
        NotifyDocumentChanged(contentChanged: false);
    }
    /// <summary>
    /// Passing null clears the active item; either way Items must exist, or
    /// InvalidOperationException is thrown.
    /// </summary>
    public void ActivateItem(Guid? itemId)
    {
        if (Document.Items is null || itemId is { } id && Document.Items.All(x => x.Id != id)) throw new InvalidOperationException("活动物品已不存在。");
        if (Document.ActiveItemId == itemId) return;
        // A procedural document's base document gets the same active item so the two stay in step;
        // no undo entry is made.
        Document = Document with { ActiveItemId = itemId, Procedural = Document.Procedural is { } p ? p with { BaseDocument = p.BaseDocument with { ActiveItemId = itemId } } : null };
        NotifyDocumentChanged(contentChanged: false);
    }

    public CadGroup GroupSelected(string? name = null)
    {
        // Members are taken in document order and only from objects that exist, so stale selected
        // ids are ignored.
        var memberIds = Document.Objects
            .Where(item => Document.SelectedObjectIds.Contains(item.Id))
            .Select(item => item.Id)
            .ToArray();
        if (memberIds.Length < 2) throw new InvalidOperationException("组合至少需要选择两个对象。");
        if (!CadGroupHierarchy.CanGroup(Document, memberIds.ToHashSet()))
            throw new InvalidOperationException("请完整选择至少两个对象或组合，不能拆走组内部分成员。");
        // Without a usable name the default is numbered from the current group count plus one.
        var groupName = string.IsNullOrWhiteSpace(name) ? $"组合 {Document.Groups.Count + 1}" : name.Trim();
        var group = new CadGroup(Guid.NewGuid(), groupName, memberIds);
        // Members are detached from their old groups before the new group is appended, all in one
        // commit.
        Commit(Document with
        {
            Groups = [.. CadGroupService.DetachMembers(Document.Groups, group.MemberObjectIds.ToHashSet()), group],
            SelectedObjectIds = memberIds.ToHashSet()
        });
        ActiveGroupId = group.Id;
        return group;
    }
    public IReadOnlyList<Guid> UngroupSelected()
    {
        // Ungroups the active group if there is one, otherwise every group that directly holds a
        // selected object. With none found it returns an empty list without committing.
        var removed = (ActiveGroupId is { } id ? [id] : Document.SelectedObjectIds.Select(objectId => CadGroupService.FindGroupForObject(Document, objectId)?.Id).Where(candidate => candidate is not null).Select(candidate => candidate!.Value).Distinct().ToArray()).ToArray(); if (removed.Length == 0) return removed; var removedSet = removed.ToHashSet();
        // Every group being removed is checked before the commit, so one uneditable group stops
        // the whole ungroup.
        foreach (var group in Document.Groups.Where(group => removedSet.Contains(group.Id))) CadGroupService.EnsureEditable(Document, group);
        // Remaining groups are passed through ReparentRetained so they stay consistent once the
        // removed groups are gone.
        Commit(Document with { Groups = CadGroupHierarchy.ReparentRetained(Document.Groups, Document.Groups.Where(group => !removedSet.Contains(group.Id)).ToArray()) });
        ActiveGroupId = null; return removed;
    }
    /// <summary>
    /// Selects all members of the group and makes it active without touching history.
    /// </summary>
    public void SelectGroup(Guid groupId) { var group = GetRequiredGroup(groupId); Document = Document.WithSelection(group.MemberObjectIds); ActiveGroupId = group.Id; NotifyDocumentChanged(contentChanged: false); }
    /// <summary>
    /// The name is trimmed and must be 1 to 200 characters; an unchanged name commits nothing.
    /// </summary>
    public void RenameGroup(Guid groupId, string name) { var current = GetRequiredGroup(groupId); var normalized = name?.Trim() ?? ""; if (string.IsNullOrWhiteSpace(normalized) || normalized.Length > 200) throw new ArgumentException("逻辑组名称不能为空且不能超过 200 个字符。", nameof(name)); if (current.Name == normalized) return; Commit(Document with { Groups = [.. Document.Groups.Select(item => item.Id == groupId ? item with { Name = normalized } : item)] }); ActiveGroupId = groupId; }
    /// <summary>
    /// Locking or unlocking is a normal undoable commit, and setting the current state again is a
    /// no-op.
    /// </summary>
    public void SetGroupLocked(Guid groupId, bool isLocked) { if (GetRequiredGroup(groupId).IsLocked == isLocked) return; Commit(Document with { Groups = [.. Document.Groups.Select(item => item.Id == groupId ? item with { IsLocked = isLocked } : item)] }); ActiveGroupId = groupId; }

    /// <summary>
    /// The three direct group commands each commit once and then make the group active.
    /// </summary>
    public void TranslateGroup(Guid groupId, CadVector3 delta)
    {
        var group = GetRequiredGroup(groupId);
        Commit(CadGroupService.Translate(Document, group, delta));
        ActiveGroupId = groupId;
    }

    public void RotateGroup(Guid groupId, CadVector3 deltaDegrees)
    {
        var group = GetRequiredGroup(groupId);
        Commit(CadGroupService.Rotate(Document, group, deltaDegrees));
        ActiveGroupId = groupId;
    }

    public void ScaleGroupUniform(Guid groupId, double factor)
    {
        var group = GetRequiredGroup(groupId);
        Commit(CadGroupService.ScaleUniform(Document, group, factor));
        ActiveGroupId = groupId;
    }

    /// <summary>
    /// Cancels any running gesture of any kind, then checks the group is editable, which throws
    /// rather than returning false.
    /// </summary>
    public bool BeginGroupTransformGesture(Guid groupId)
    {
        if (_transformGestureStartDocument is not null) EndTransformGesture(cancel: true);
        if (_groupTransformGestureStartDocument is not null) EndGroupTransformGesture(cancel: true);
        if (_selectionTransformGestureStartDocument is not null) EndSelectionTransformGesture(cancel: true);
        var group = GetRequiredGroup(groupId);
        CadGroupService.EnsureEditable(Document, group);
        _groupTransformGestureStartDocument = Document;
        _groupTransformGestureId = groupId;
        _groupTransformGestureTranslation = CadVector3.Zero;
        _groupTransformGestureRotation = CadVector3.Zero;
        _groupTransformGestureScaleDelta = 0;
        _groupTransformGestureScaleAxis = null;
        return true;
    }

    /// <summary>
    /// Turns a single-axis drag into a vector on that axis, e.g. Y and 3 give (0, 3, 0).
    /// </summary>
    public void TranslateGroupTransformGesture(TransformAxis axis, double delta) => TranslateGroupTransformGesture(AddAxis(CadVector3.Zero, axis, delta));

    /// <summary>
    /// Non-finite or near-zero steps are ignored. The total is applied to the start document each
    /// time, so steps of 2 and 3 on X give one translation of (5, 0, 0) from the start.
    /// </summary>
    public void TranslateGroupTransformGesture(CadVector3 delta)
    {
        if (!TryGetGroupGesture(out var start, out var group) || !IsFinite(delta) || IsNearlyZero(delta)) return;
        _groupTransformGestureTranslation += delta;
        Document = CadGroupService.Translate(start, group, _groupTransformGestureTranslation);
        NotifyDocumentChanged(contentChanged: true);
    }

    public void RotateGroupTransformGesture(TransformAxis axis, double deltaDegrees)
    {
        // Rotation totals build up per axis and are applied to the start document, like
        // translation.
        if (!TryGetGroupGesture(out var start, out var group) || !double.IsFinite(deltaDegrees) || Math.Abs(deltaDegrees) < 0.000001) return;
        _groupTransformGestureRotation = AddAxis(_groupTransformGestureRotation, axis, deltaDegrees);
        Document = CadGroupService.Rotate(start, group, _groupTransformGestureRotation);
        NotifyDocumentChanged(contentChanged: true);
    }

    public void ScaleGroupTransformGesture(TransformAxis axis, double deltaMillimeters)
    {
        if (!TryGetGroupGesture(out var start, out var group) || !double.IsFinite(deltaMillimeters) || Math.Abs(deltaMillimeters) < 0.000001) return;
        // The first scale axis stays fixed for the whole gesture; calls on other axes return
        // without effect.
        _groupTransformGestureScaleAxis ??= axis;
        if (_groupTransformGestureScaleAxis != axis) return;
        _groupTransformGestureScaleDelta += deltaMillimeters;
        // The factor relates the group's starting extent along the axis to that extent plus the
        // accumulated millimeters: width 40 with steps of +5 and +5 gives 50 / 40 = 1.25. A total
        // of -40 gives 0, which the floor raises to 0.001.
        var startSize = GetPosition(CalculateGroupSize(start, group), axis);
        var factor = Math.Max(0.001, (startSize + _groupTransformGestureScaleDelta) / startSize);
        Document = CadGroupService.ScaleUniform(start, group, factor);
        NotifyDocumentChanged(contentChanged: true);
    }

    /// <summary>
    /// State is reset first so the notifications below see no active gesture and take part in hash
    /// recording.
    /// </summary>
    public void EndGroupTransformGesture(bool cancel = false)
    {
        if (_groupTransformGestureStartDocument is not { } start) return;
        ResetGroupTransformGesture();
        if (cancel)
        {
            Document = start;
            NotifyDocumentChanged(contentChanged: true);
            return;
        }
        // Record equality with the start document means nothing needs to be recorded.
        if (Document == start) return;
        // On failure the preview is discarded and the start document restored before the exception
        // propagates.
        ValidateGestureCommit(start);
        // The start document becomes the single undo entry for the whole drag.
        PushHistory(_undoStack, start);
        _redoStack.Clear();
        NormalizeActiveGroup();
        NotifyDocumentChanged(contentChanged: true);
    }

    /// <summary>
    /// Unlike the group gesture, this returns false instead of throwing when the objects cannot be
    /// edited.
    /// </summary>
    public bool BeginSelectionTransformGesture(IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        // Running gestures are cancelled before the checks, so a false return still leaves any
        // earlier gesture cancelled.
        if (_transformGestureStartDocument is not null) EndTransformGesture(cancel: true);
        if (_groupTransformGestureStartDocument is not null) EndGroupTransformGesture(cancel: true);
        if (_selectionTransformGestureStartDocument is not null) EndSelectionTransformGesture(cancel: true);
        // Unknown ids are dropped and duplicates removed; fewer than two remaining objects means
        // no gesture.
        var ids = objectIds.Where(id => Document.Objects.Any(item => item.Id == id)).Distinct().ToArray();
        if (ids.Length < 2) return false;
        try { CadSelectionTransformService.EnsureEditable(Document, ids); } catch (InvalidOperationException) { return false; }
        _selectionTransformGestureStartDocument = Document;
        _selectionTransformGestureObjectIds = ids;
        _selectionTransformGestureTranslation = CadVector3.Zero;
        _selectionTransformGestureRotation = CadVector3.Zero;
        _selectionTransformGestureScaleDelta = 0;
        _selectionTransformGestureScaleAxis = null;
        return true;
    }

    public void TranslateSelectionTransformGesture(TransformAxis axis, double delta) => TranslateSelectionTransformGesture(AddAxis(CadVector3.Zero, axis, delta));

    /// <summary>
    /// Totals are applied to the start document with the fixed object ids, just as in the group
    /// gesture.
    /// </summary>
    public void TranslateSelectionTransformGesture(CadVector3 delta)
    {
        if (_selectionTransformGestureStartDocument is not { } start || !IsFinite(delta) || IsNearlyZero(delta)) return;
        _selectionTransformGestureTranslation += delta;
        Document = CadSelectionTransformService.Translate(start, _selectionTransformGestureObjectIds, _selectionTransformGestureTranslation);
        NotifyDocumentChanged(contentChanged: true);
    }

    public void RotateSelectionTransformGesture(TransformAxis axis, double deltaDegrees)
    {
        if (_selectionTransformGestureStartDocument is not { } start || !double.IsFinite(deltaDegrees) || Math.Abs(deltaDegrees) < 0.000001) return;
        _selectionTransformGestureRotation = AddAxis(_selectionTransformGestureRotation, axis, deltaDegrees);
        Document = CadSelectionTransformService.Rotate(start, _selectionTransformGestureObjectIds, _selectionTransformGestureRotation);
        NotifyDocumentChanged(contentChanged: true);
    }

    public void ScaleSelectionTransformGesture(TransformAxis axis, double deltaMillimeters)
    {
        if (_selectionTransformGestureStartDocument is not { } start || !double.IsFinite(deltaMillimeters) || Math.Abs(deltaMillimeters) < 0.000001) return;
        // The first scale axis is locked for the gesture, as with groups.
        _selectionTransformGestureScaleAxis ??= axis; if (_selectionTransformGestureScaleAxis != axis) return;
        _selectionTransformGestureScaleDelta += deltaMillimeters;
        var startSize = GetPosition(CadSelectionTransformService.CalculateSize(start, _selectionTransformGestureObjectIds), axis);
        // Same factor formula and 0.001 floor as the group gesture, measured on the selection's
        // extent in the start document.
        var factor = Math.Max(0.001, (startSize + _selectionTransformGestureScaleDelta) / startSize);
        Document = CadSelectionTransformService.ScaleUniform(start, _selectionTransformGestureObjectIds, factor);
        NotifyDocumentChanged(contentChanged: true);
    }

    /// <summary>
    /// Ends like the group gesture, and also clears the active group after a successful commit.
    /// </summary>
    public void EndSelectionTransformGesture(bool cancel = false)
    {
        if (_selectionTransformGestureStartDocument is not { } start) return;
        ResetSelectionTransformGesture();
        if (cancel)
        {
            Document = start;
            NotifyDocumentChanged(contentChanged: true);
            return;
        }
        if (Document == start) return;
        ValidateGestureCommit(start);
        PushHistory(_undoStack, start);
        _redoStack.Clear();
        ActiveGroupId = null;
        NotifyDocumentChanged(contentChanged: true);
    }

    /// <summary>
    /// Locked objects are skipped silently. With snapping on, only the position is snapped;
    /// rotation and size are kept as given.
    /// </summary>
    public void UpdateTransform(Guid objectId, CadTransform transform, bool useSnap = true)
    {
        var current = Document.GetRequiredObject(objectId);
        if (IsObjectEffectivelyLocked(current)) return;
        var safe = useSnap ? transform with { Position = SnapService.Snap(transform.Position, SnapIncrement, Workplane) } : transform;
        safe.Validate();
        // Remembers the change so it can be repeated on other objects or copies.
        _lastTransformDelta = TransformDelta.Between(current.Transform, safe);
        Commit(Document.Replace(current with { Transform = safe }));
    }
    /// <summary>
    /// Cancels any running gesture, then returns false for an effectively locked object without
    /// starting a new one.
    /// </summary>
    public bool BeginTransformGesture(Guid objectId)
    {
        if (_transformGestureStartDocument is not null) EndTransformGesture(cancel: true);
        if (_groupTransformGestureStartDocument is not null) EndGroupTransformGesture(cancel: true);
        if (_selectionTransformGestureStartDocument is not null) EndSelectionTransformGesture(cancel: true);
        var current = Document.GetRequiredObject(objectId);
        if (IsObjectEffectivelyLocked(current)) return false;
        _transformGestureStartDocument = Document;
        _transformGestureObjectId = objectId;
        // Starting from the object's own rotation lets rotation snapping work from a raw value.
        _transformGestureRawRotation = current.Transform.RotationDegrees;
        _transformGestureChangedSize = false;
        _transformGestureScaleAspectLocked = false;
        _transformGestureScaleAxis = null;
        return true;
    }

    public void TranslateTransformGesture(TransformAxis axis, double delta) => TranslateTransformGesture(AddAxis(CadVector3.Zero, axis, delta));

    /// <summary>
    /// Unlike group and selection gestures, each step moves the current preview, so steps add up
    /// directly; snapping happens only when the gesture ends.
    /// </summary>
    public void TranslateTransformGesture(CadVector3 delta)
    {
        if (_transformGestureStartDocument is null || _transformGestureObjectId is not { } id
            || !IsFinite(delta) || IsNearlyZero(delta)) return;
        var current = Document.GetRequiredObject(id);
        var transform = current.Transform with { Position = current.Position + delta };
        transform.Validate(); Document = Document.Replace(current with { Transform = transform });
        NotifyDocumentChanged(contentChanged: true);
    }

    public void RotateTransformGesture(TransformAxis axis, double deltaDegrees)
    {
        if (_transformGestureStartDocument is null || _transformGestureObjectId is not { } id
            || !double.IsFinite(deltaDegrees) || Math.Abs(deltaDegrees) < 0.000001) return;
        var current = Document.GetRequiredObject(id);
        // The raw total, not the snapped preview, gets each step. If snapping rounds to the
        // nearest 5°, a 2° step from 0 shows 0 but stores 2°, so the next 2° step reaches 4° and
        // shows 5°.
        var rotation = _transformGestureRawRotation ?? current.Transform.RotationDegrees;
        rotation = SetPosition(rotation, axis, GetPosition(rotation, axis) + deltaDegrees);
        _transformGestureRawRotation = rotation;
        var displayed = RotationSnapDegrees > 0 ? SnapService.Snap(rotation, RotationSnapDegrees) : rotation;
        var transform = current.Transform with { RotationDegrees = displayed };
        transform.Validate(); Document = Document.Replace(current with { Transform = transform });
        NotifyDocumentChanged(contentChanged: true);
    }

    public void ScaleTransformGesture(TransformAxis axis, double deltaMillimeters, bool lockAspectRatio = false)
    {
        if (_transformGestureStartDocument is null || _transformGestureObjectId is not { } id
            || !double.IsFinite(deltaMillimeters) || Math.Abs(deltaMillimeters) < 0.000001) return;
        var current = Document.GetRequiredObject(id);
        // Records how the size changed so EndTransformGesture can pick the matching size snap.
        _transformGestureChangedSize = true;
        _transformGestureScaleAspectLocked = lockAspectRatio;
        _transformGestureScaleAxis = axis;
        var currentSize = GetPosition(current.Transform.Size, axis);
        // The target extent never goes below 0.1. For a size of (20, 10, 5) and +10 on X, unlocked
        // gives (30, 10, 5) and locked gives factor 1.5, so (30, 15, 7.5).
        var requested = Math.Max(0.1, currentSize + deltaMillimeters);
        var size = lockAspectRatio ? ScaleSize(current.Transform.Size, requested / currentSize) : SetPosition(current.Transform.Size, axis, requested);
        var transform = current.Transform with { Size = size }; transform.Validate();
        Document = Document.Replace(current with { Transform = transform });
        NotifyDocumentChanged(contentChanged: true);
    }

    /// <summary>
    /// All gesture state is cleared before the cancel or commit path, so neither path can leave a
    /// half-ended gesture.
    /// </summary>
    public void EndTransformGesture(bool cancel = false)
    {
        if (_transformGestureStartDocument is not { } before || _transformGestureObjectId is not { } id) return;
        _transformGestureStartDocument = null;
        _transformGestureObjectId = null;
        _transformGestureRawRotation = null;
        var shouldSnapSize = _transformGestureChangedSize;
        _transformGestureChangedSize = false;
        var lockAspectRatio = _transformGestureScaleAspectLocked;
        var scaleAxis = _transformGestureScaleAxis;
        _transformGestureScaleAspectLocked = false;
        _transformGestureScaleAxis = null;
        if (cancel)
        {
            Document = before;
            NotifyDocumentChanged(contentChanged: true);
            return;
        }

        var current = Document.GetRequiredObject(id);
        var size = current.Transform.Size;
        // With aspect lock only the scaled axis is snapped and the rest follow by the same ratio.
        // If 23.4 on that axis snaps to 23, all axes are multiplied by 23 / 23.4.
        if (shouldSnapSize && lockAspectRatio && scaleAxis is { } axisForSnap)
        {
            var requested = GetPosition(current.Transform.Size, axisForSnap);
            var snapped = Math.Max(0.1, SnapService.Snap(requested, SnapIncrement));
            size = ScaleSize(current.Transform.Size, snapped / requested);
        }
        else if (shouldSnapSize) size = ClampSize(SnapService.Snap(current.Transform.Size, SnapIncrement));
        // Position is snapped on the workplane grid at the end of every gesture, even one that
        // only rotated.
        var transform = current.Transform with { Position = SnapService.Snap(current.Position, SnapIncrement, Workplane), Size = size };
        transform.Validate(); Document = Document.Replace(current with { Transform = transform });
        var committed = Document.GetRequiredObject(id);
        // When snapping brings the object back to its starting transform, the start document is
        // restored and no history is added.
        if (committed.Transform == before.GetRequiredObject(id).Transform) { Document = before; NotifyDocumentChanged(contentChanged: true); return; }
        ValidateGestureCommit(before);
        // The delta runs from the start transform to the final snapped one, ready for repeat
        // commands.
        _lastTransformDelta = TransformDelta.Between(before.GetRequiredObject(id).Transform, committed.Transform);
        PushHistory(_undoStack, before);
        _redoStack.Clear();
        NotifyDocumentChanged(contentChanged: true);
    }

    /// <summary>
    /// Only text objects are accepted. Text is trimmed and must be 1 to 32 characters, and the
    /// object name is rebuilt from the new text.
    /// </summary>
    public void UpdateText(Guid objectId, string text, CadTextFontFamily fontFamily)
    {
        var current = Document.GetRequiredObject(objectId);
        if (current.ShapeKind != CadShapeKind.Text) throw new InvalidOperationException("只有文字对象可以修改文字内容和字体。");
        if (IsObjectEffectivelyLocked(current)) return;
        var normalized = text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(normalized)) throw new ArgumentException("文字内容不能为空。", nameof(text));
        if (normalized.Length > 32) throw new ArgumentException("文字内容不能超过 32 个字符。", nameof(text));
        // Same text and font commit nothing.
        if (current.Text == normalized && current.TextFontFamily == fontFamily) return;
        Commit(Document.Replace(current with { Text = normalized, TextFontFamily = fontFamily, Name = $"文字 {normalized}" }));
    }

    /// <summary>
    /// Combined meshes throw; locked objects and equal parameters return without committing.
    /// </summary>
    public void UpdatePrimitiveParameters(Guid objectId, CadPrimitiveParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var current = Document.GetRequiredObject(objectId);
        if (current.ShapeKind == CadShapeKind.Combined) throw new InvalidOperationException("组合网格没有可编辑的基础形状参数。");
        if (IsObjectEffectivelyLocked(current) || current.PrimitiveParameters == parameters) return;
        var candidate = current with { PrimitiveParameters = parameters };
        CadShapeParameterValidator.Validate(candidate);
        Commit(Document.Replace(candidate));
    }

    /// <summary>
    /// Appearance is validated before the object is looked up, so an invalid appearance throws even
    /// for a locked object.
    /// </summary>
    public void UpdateAppearance(Guid objectId, CadAppearance appearance)
    {
        ArgumentNullException.ThrowIfNull(appearance);
        appearance.Validate();
        var current = Document.GetRequiredObject(objectId);
        if (IsObjectEffectivelyLocked(current) || current.Appearance == appearance) return;
        Commit(Document.Replace(current with { Appearance = appearance }));
    }

    /// <summary>
    /// Aligns editable selected objects to the combined extent of that selection along one axis.
    /// </summary>
    public void AlignSelected(TransformAxis axis, AlignmentPosition position)
    {
        var objects = GetEditableSelection();
        if (objects.Length == 0) return;
        var minimum = objects.Min(item => GetMinimum(item.Transform, axis));
        var maximum = objects.Max(item => GetMaximum(item.Transform, axis));
        // For Center the target is the midpoint of the whole extent, while each object is measured
        // by its Position. With objects spanning X 0 to 10 and 30 to 50, the target is 25, and the
        // one positioned at 40 moves by -15.
        var target = position switch
        {
            AlignmentPosition.Minimum => minimum,
            AlignmentPosition.Center => (minimum + maximum) / 2,
            AlignmentPosition.Maximum => maximum,
            _ => throw new ArgumentOutOfRangeException(nameof(position)),
        };
        UpdateMany(objects.Select(item => item.Id), item =>
        {
            var currentTarget = position switch
            {
                AlignmentPosition.Minimum => GetMinimum(item.Transform, axis),
                AlignmentPosition.Center => GetPosition(item.Position, axis),
                AlignmentPosition.Maximum => GetMaximum(item.Transform, axis),
                _ => 0,
            };
            var delta = target - currentTarget;
            return item with { Transform = item.Transform with { Position = SetPosition(item.Position, axis, GetPosition(item.Position, axis) + delta) } };
        });
    }

    /// <summary>
    /// The reference object can be locked and still serve as the target; locked targets are left in
    /// place.
    /// </summary>
    public void AlignToReference(Guid referenceObjectId, IEnumerable<Guid> targetObjectIds, TransformAxis axis, AlignmentPosition position)
    {
        var reference = Document.GetRequiredObject(referenceObjectId);
        var targetCoordinate = position switch
        {
            AlignmentPosition.Minimum => GetMinimum(reference.Transform, axis),
            AlignmentPosition.Center => GetPosition(reference.Position, axis),
            AlignmentPosition.Maximum => GetMaximum(reference.Transform, axis),
            _ => throw new ArgumentOutOfRangeException(nameof(position)),
        };
        UpdateMany(targetObjectIds, item =>
        {
            // UpdateMany has already skipped objects locked by an item or group; this check covers
            // the object's own flag inside the callback.
            if (item.IsLocked) return item;
            var currentCoordinate = position switch
            {
                AlignmentPosition.Minimum => GetMinimum(item.Transform, axis),
                AlignmentPosition.Center => GetPosition(item.Position, axis),
                AlignmentPosition.Maximum => GetMaximum(item.Transform, axis),
                _ => throw new ArgumentOutOfRangeException(nameof(position)),
            };
            return item with { Transform = item.Transform with { Position = SetPosition(item.Position, axis, GetPosition(item.Position, axis) + targetCoordinate - currentCoordinate) } };
        });
    }

    /// <summary>
    /// Flips the sign of one mirror component on each unlocked selected object, so mirroring twice
    /// on an axis gives back the original.
    /// </summary>
    public void MirrorSelected(TransformAxis axis)
    {
        UpdateMany(Document.SelectedObjectIds, item =>
        {
            if (item.IsLocked) return item;
            var mirror = item.Transform.MirrorScale;
            mirror = SetPosition(mirror, axis, -GetPosition(mirror, axis));
            return item with { Transform = item.Transform with { MirrorScale = mirror } };
        });
    }

    /// <summary>
    /// Public copy of the last recorded delta, or null when there is none.
    /// </summary>
    public CadTransformDelta? LastTransformDelta => _lastTransformDelta is { } delta
        ? new CadTransformDelta(delta.Position, delta.Rotation, delta.SizeFactor)
        : null;

    /// <summary>Duplicates the selection and applies one edited transform relationship from the source.</summary>
    public IReadOnlyList<CadObject> DuplicateWithTransformDelta(CadTransformDelta delta)
    {
        ArgumentNullException.ThrowIfNull(delta);
        delta.Validate();
        // Copies are placed by the caller's validated delta instead of the stored one.
        return DuplicateSelection(item => item with { Transform = delta.Apply(item.Transform) }, " 重复副本");
    }

    /// <summary>
    /// Applies the stored delta to the selection in place: position and rotation are added, size
    /// multiplied. True means a delta existed, not that anything changed.
    /// </summary>
    public bool RepeatLastTransform()
    {
        if (_lastTransformDelta is null) return false;
        var delta = _lastTransformDelta;
        UpdateMany(Document.SelectedObjectIds, item => item.IsLocked ? item : item with
        {
            Transform = item.Transform with
            {
                Position = item.Position + delta.Position,
                RotationDegrees = item.Transform.RotationDegrees + delta.Rotation,
                Size = new CadVector3(item.Transform.Size.X * delta.SizeFactor.X, item.Transform.Size.Y * delta.SizeFactor.Y, item.Transform.Size.Z * delta.SizeFactor.Z)
            }
        });
        return true;
    }

    /// <summary>Duplicates the selection and applies the previous move to the copies before selecting them.</summary>
    public IReadOnlyList<CadObject> DuplicateAndRepeatLastTransform()
    {
        // Returns an empty list when no edit has been recorded yet.
        var delta = _lastTransformDelta;
        if (delta is null) return [];
        return DuplicateSelection(item => item with
        {
            Transform = item.Transform with
            {
                Position = item.Position + delta.Position,
                RotationDegrees = item.Transform.RotationDegrees + delta.Rotation,
                Size = new CadVector3(item.Transform.Size.X * delta.SizeFactor.X,
                    item.Transform.Size.Y * delta.SizeFactor.Y,
                    item.Transform.Size.Z * delta.SizeFactor.Z)
            }
        }, " 重复副本");
    }

    /// <summary>
    /// Drops or raises each unlocked object onto the highest support beneath it, or onto height 0
    /// when there is none.
    /// </summary>
    public void SnapToSurfaceBelow(IEnumerable<Guid> objectIds)
    {
        var ids = objectIds.ToHashSet();
        UpdateMany(ids, item =>
        {
            if (item.IsLocked) return item;
            // A support must be another visible solid, not one of the objects being moved, whose
            // top is at most 0.001 above the object's bottom and which overlaps it in X and Y. For
            // a bottom at 12 with support tops at 5 and 8, the object moves by -4.
            var support = Document.Objects
                .Where(candidate => !ids.Contains(candidate.Id)
                    && candidate.IsVisible
                    && candidate.Role == CadObjectRole.Solid
                    && candidate.Transform.MaximumZ <= item.Transform.MinimumZ + 0.001
                    && OverlapsHorizontally(item.Transform, candidate.Transform))
                .Select(candidate => candidate.Transform.MaximumZ)
                .DefaultIfEmpty(0)
                .Max();
            var deltaZ = support - item.Transform.MinimumZ;
            return item with { Transform = item.Transform with { Position = item.Position with { Z = item.Position.Z + deltaZ } } };
        });
    }

    /// <summary>
    /// Copies are offset by 5 on X and Y and become the new selection.
    /// </summary>
    public IReadOnlyList<CadObject> DuplicateSelected() => DuplicateSelection(item => item with
    {
        Transform = item.Transform with { Position = item.Position + new CadVector3(5, 5, 0) }
    }, " 副本");

    /// <summary>
    /// The array services build the result from the current selection; the editor commits their
    /// document as one step and clears the active group.
    /// </summary>
    public CadArrayResult CreateLinearArray(TransformAxis axis, int count, double spacing)
    {
        var result = CadArrayService.CreateLinear(Document, Document.SelectedObjectIds, axis, count, spacing);
        Commit(result.Document); ActiveGroupId = null; return result;
    }

    public CadArrayResult CreateCircularArray(TransformAxis axis, int count, double angleDegrees, CadVector3 center)
    {
        var result = CadArrayService.CreateCircular(Document, Document.SelectedObjectIds, axis, count, angleDegrees, center);
        Commit(result.Document); ActiveGroupId = null; return result;
    }

    public CadArrayResult CreateGridArray(int countX, int countY, double spacingX, double spacingY)
    {
        var result = CadArrayService.CreateGrid(Document, Document.SelectedObjectIds, countX, countY, spacingX, spacingY);
        Commit(result.Document); ActiveGroupId = null; return result;
    }

    /// <summary>
    /// Duplicates a whole group by selecting its members and copying them, then returns the copied
    /// group, which is found through ActiveGroupId.
    /// </summary>
    public CadGroup DuplicateGroup(Guid groupId)
    {
        var group = GetRequiredGroup(groupId);
        CadGroupService.EnsureEditable(Document, group);
        SelectGroup(groupId);
        DuplicateSelected();
        // DuplicateSelection sets an active group only when exactly one group was copied;
        // otherwise this throws.
        var duplicate = ActiveGroupId is { } id ? id : throw new InvalidOperationException("完整组复制未生成新逻辑组。");
        return GetRequiredGroup(duplicate);
    }

    public void DeleteSelected()
    {
        // Objects locked directly, by their item or by their group are kept; if all selected
        // objects are locked nothing is committed.
        var deletableIds = Document.Objects
            .Where(item => Document.SelectedObjectIds.Contains(item.Id) && !IsObjectEffectivelyLocked(item))
            .Select(item => item.Id)
            .ToHashSet();
        if (deletableIds.Count > 0)
        {
            // BRep sources of deleted objects are removed, and the BRep is dropped when no sources
            // remain.
            var sources = Document.Brep?.Sources.Where(x => !deletableIds.Contains(x.ObjectId)).ToArray();
            var next = Document.Remove(deletableIds) with { Brep = Document.Brep is not null && sources is { Length: > 0 } ? Document.Brep with { Sources = sources } : null };
            Commit(next);
        }
    }

    /// <summary>
    /// Changes role through UpdateMany, so objects locked in any way keep their role.
    /// </summary>
    public void SetRole(IEnumerable<Guid> objectIds, CadObjectRole role) => UpdateMany(objectIds, item => item.IsLocked ? item : item with { Role = role });

    /// <summary>
    /// Commits directly without the lock check, which is what allows a locked object to be
    /// unlocked.
    /// </summary>
    public void SetLocked(Guid objectId, bool isLocked)
    {
        var current = Document.GetRequiredObject(objectId);
        if (current.IsLocked == isLocked) return;
        Commit(Document.Replace(current with { IsLocked = isLocked }));
    }

    public void SetVisible(Guid objectId, bool isVisible)
    {
        var current = Document.GetRequiredObject(objectId);
        if (current.IsVisible == isVisible) return;
        Commit(Document.Replace(current with { IsVisible = isVisible }));
    }

    /// <summary>
    /// Moves each unlocked object so its lowest point sits at Z = 0: a minimum of -3 means a shift
    /// of +3.
    /// </summary>
    public void MoveToBuildPlate(IEnumerable<Guid> objectIds)
    {
        UpdateMany(objectIds, item =>
        {
            if (item.IsLocked) return item;
            var deltaZ = -item.Transform.MinimumZ;
            return item with { Transform = item.Transform with { Position = item.Position with
            {
                Z = item.Position.Z + deltaZ,
            } } };
        });
    }

    /// <summary>
    /// Same precondition as CenterOnBuildPlate without the already-centered test, so UI state can
    /// be decided before acting.
    /// </summary>
    public bool CanCenterOnBuildPlate(IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        var ids = objectIds.ToHashSet();
        var selected = Document.Objects.Where(item => ids.Contains(item.Id)).ToArray();
        return selected.Length != 0 && selected.All(item => !IsObjectEffectivelyLocked(item));
    }
    public bool CenterOnBuildPlate(IEnumerable<Guid> objectIds)
    {
        ArgumentNullException.ThrowIfNull(objectIds);
        var ids = objectIds.ToHashSet();
        var objects = Document.Objects.Where(item => ids.Contains(item.Id)).ToArray();
        // One locked object cancels the whole move rather than centering only part of the set.
        if (objects.Length == 0 || objects.Any(IsObjectEffectivelyLocked)) return false;
        // The center is that of the combined XY extent: spanning X -10 to 30 gives 10, and so a
        // shift of -10.
        var centerX = (objects.Min(item => item.Transform.MinimumX) + objects.Max(item => item.Transform.MaximumX)) / 2;
        var centerY = (objects.Min(item => item.Transform.MinimumY) + objects.Max(item => item.Transform.MaximumY)) / 2;
        // Already centered within 1e-6 on both axes returns false without committing.
        if (Math.Abs(centerX) < 0.000001 && Math.Abs(centerY) < 0.000001) return false;
        var offset = new CadVector3(-centerX, -centerY, 0);
        var updated = Document.ReplaceObjects(Document.Objects.Select(item => ids.Contains(item.Id)
            ? item with { Transform = item.Transform with { Position = item.Position + offset } } : item));
        Commit(updated);
        return true;
    }

    /// <summary>
    /// A running gesture is cancelled first and that counts as the undo, in the order selection,
    /// group, single object.
    /// </summary>
    public bool Undo()
    {
        if (_selectionTransformGestureStartDocument is not null) { EndSelectionTransformGesture(cancel: true); return true; }
        if (_groupTransformGestureStartDocument is not null) { EndGroupTransformGesture(cancel: true); return true; }
        if (_transformGestureStartDocument is not null) { EndTransformGesture(cancel: true); return true; }
        if (_undoStack.Count == 0) return false;
        // Peeked and validated before anything moves, so a failed check leaves both stacks and
        // Document unchanged.
        var restored = _undoStack.Peek();
        CadDesignCommitGuard.ValidateCore(Document, restored.Document, null,
            CadDesignChange.UndoSource, allowConstraintChange: true);
        // The current document goes to redo carrying the restored entry's change id, so a later
        // redo links to the same change.
        PushHistory(_redoStack, Document, restored.ChangeId);
        Document = _undoStack.Pop().Document;
        _relatedHistoryChangeId = restored.ChangeId;
        // The next notification records this as an undo change pointing back at the restored
        // change id.
        _changeSource = CadDesignChange.UndoSource;
        NormalizeActiveGroup();
        NotifyDocumentChanged(contentChanged: true);
        return true;
    }

    /// <summary>
    /// Mirrors Undo, taking from the redo stack and tagging the change as a redo.
    /// </summary>
    public bool Redo()
    {
        if (_selectionTransformGestureStartDocument is not null) { EndSelectionTransformGesture(cancel: true); return true; }
        if (_groupTransformGestureStartDocument is not null) { EndGroupTransformGesture(cancel: true); return true; }
        if (_transformGestureStartDocument is not null) { EndTransformGesture(cancel: true); return true; }
        if (_redoStack.Count == 0) return false;
        var restored = _redoStack.Peek();
        CadDesignCommitGuard.ValidateCore(Document, restored.Document, null,
            CadDesignChange.RedoSource, allowConstraintChange: true);
        PushHistory(_undoStack, Document, restored.ChangeId);
        Document = _redoStack.Pop().Document;
        _relatedHistoryChangeId = restored.ChangeId;
        _changeSource = CadDesignChange.RedoSource;
        NormalizeActiveGroup();
        NotifyDocumentChanged(contentChanged: true);
        return true;
    }

    /// <summary>
    /// Replaces two or more source objects with one Combined object in a single undo step and
    /// returns the committed result.
    /// </summary>
    public CadObject ReplaceWithCombinedResult(
        IReadOnlyCollection<Guid> sourceObjectIds,
        string name,
        CadTransform transform,
        CadMeshData? meshData = null)
    {
        if (sourceObjectIds.Count < 2)
        {
            throw new ArgumentException("布尔组合至少需要两个对象。", nameof(sourceObjectIds));
        }

        transform.Validate();
        meshData?.Validate();
        // Every id must resolve to an existing object, or GetRequiredObject throws.
        var sources = sourceObjectIds.Select(Document.GetRequiredObject).ToArray();
        if (Document.Items is not null)
        {
            // When the document has items, every source must belong to one and the same item.
            if (sources.Any(x => x.ItemId is null) || sources.Select(x => x.ItemId).Distinct().Count() != 1)
                throw new InvalidOperationException("布尔运算的输入必须完整属于同一个物品。");
        }
        if (sources.Any(IsObjectEffectivelyLocked))
        {
            throw new InvalidOperationException("锁定对象或锁定组不能参加布尔运算。");
        }
        // The result gets a new id and no primitive parameters, so it can be edited only as a
        // mesh.
        var combined = new CadObject
        {
            Id = Guid.NewGuid(),
            Name = name,
            ShapeKind = CadShapeKind.Combined,
            ShapeDefinitionId = "generated.mesh",
            Role = CadObjectRole.Solid,
            Transform = transform,
            MeshData = meshData,
            PrimitiveParameters = null,
        };
        // The sources are removed and the result added in one document, so undo brings the sources
        // back together.
        var next = Document.Remove(sourceObjectIds.ToHashSet());
        Commit(next.Add(combined));
        return Document.GetRequiredObject(combined.Id);
    }

    /// <summary>
    /// Shared bulk-edit step: applies the update only to objects that are not effectively locked
    /// and commits once.
    /// </summary>
    private void UpdateMany(IEnumerable<Guid> objectIds, Func<CadObject, CadObject> update)
    {
        var ids = objectIds.ToHashSet();
        var updated = Document.Objects.Select(item => ids.Contains(item.Id) && !IsObjectEffectivelyLocked(item) ? update(item) : item).ToArray();
        // Element-wise equality over the records detects updates that changed nothing, and no
        // history entry is made for them.
        if (updated.SequenceEqual(Document.Objects))
        {
            return;
        }
        Commit(Document.ReplaceObjects(updated));
    }

    /// <summary>
    /// Copies the unlocked selected objects in document order, gives each a new id, a suffixed name
    /// and an unlocked state, and selects the copies.
    /// </summary>
    private CadObject[] DuplicateSelection(Func<CadObject, CadObject> transform, string nameSuffix)
    {
        var selectedIds = Document.SelectedObjectIds.ToHashSet();
        var selected = Document.Objects
            .Where(item => selectedIds.Contains(item.Id) && !IsObjectEffectivelyLocked(item))
            .ToArray();
        if (selected.Length == 0)
        {
            return [];
        }
        var sourceToCopy = selected.ToDictionary(item => item.Id, item =>
        {
            var candidate = transform(item);
            // Each copy's transform is validated before anything is committed, so one bad
            // transform cancels the whole duplication.
            candidate.Transform.Validate();
            return candidate with { Id = Guid.NewGuid(), Name = CreateCopyName(item.Name, nameSuffix, 200), IsLocked = false };
        });
        var copies = selected.Select(item => sourceToCopy[item.Id]).ToArray();
        // Only groups whose members were all copied are duplicated, each with a new id.
        var sourceGroupIds = Document.Groups
            .Where(group => group.MemberObjectIds.All(selectedIds.Contains) && group.MemberObjectIds.All(sourceToCopy.ContainsKey))
            .ToDictionary(group => group.Id, _ => Guid.NewGuid());
        var copiedGroups = Document.Groups
            .Where(group => group.MemberObjectIds.All(selectedIds.Contains) && group.MemberObjectIds.All(sourceToCopy.ContainsKey))
            .Select(group =>
            {
                // A copied group keeps a parent only if that parent group was copied too;
                // otherwise it becomes top-level.
                Guid? duplicateParentId = group.ParentGroupId is { } sourceParent && sourceGroupIds.TryGetValue(sourceParent, out var duplicateParent)
                    ? duplicateParent : null;
                var duplicateGroup = group with
                {
                    Id = sourceGroupIds[group.Id],
                    ParentGroupId = duplicateParentId,
                    Name = CreateCopyName(group.Name, nameSuffix, 200),
                    MemberObjectIds = group.MemberObjectIds.Select(id => sourceToCopy[id].Id).ToArray(),
                    IsLocked = false,
                };
                return duplicateGroup;
            })
            .ToArray();

        // BRep sources of copied objects are duplicated with CadBrepIdentity.Copy pointing at the
        // copy's id, next to the originals.
        var copiedDocument = Document with
        {
            Objects = [.. Document.Objects, .. copies],
            SelectedObjectIds = copies.Select(item => item.Id).ToHashSet(),
            Groups = [.. Document.Groups, .. copiedGroups],
            Brep = Document.Brep is not null ? Document.Brep with
            {
                Sources = [.. Document.Brep.Sources, .. Document.Brep.Sources.Where(x => sourceToCopy.ContainsKey(x.ObjectId)).Select(x =>
                CadBrepIdentity.Copy(x, Document.ProjectId, x.ItemId, sourceToCopy[x.ObjectId].Id))]
            } : null
        };
        Commit(copiedDocument);
        ActiveGroupId = copiedGroups.Length == 1 ? copiedGroups[0].Id : null;
        return copies;
    }

    /// <summary>
    /// Truncates the source name so name plus suffix fit the limit: a 198-character name with a
    /// 3-character suffix and limit 200 keeps 197 characters.
    /// </summary>
    private static string CreateCopyName(string sourceName, string suffix, int maximumLength)
    {
        if (suffix.Length > maximumLength) throw new ArgumentException("名称后缀超过允许长度。", nameof(suffix));
        var prefixLength = Math.Min(sourceName.Length, maximumLength - suffix.Length);
        return sourceName[..prefixLength] + suffix;
    }

    /// <summary>
    /// Central path for discrete edits. Every check runs before any state changes, so a failing
    /// check leaves the editor untouched.
    /// </summary>
    private void Commit(CadDocument next, string changeSource = CadDesignChange.HumanSource,
        bool allowConstraintChange = false)
    {
        if (next.ProjectId != Document.ProjectId) next = next with { ProjectId = Document.ProjectId };
        next = CadDesignCommitGuard.ValidateCore(Document, next, null, changeSource, allowConstraintChange);
        // Blocks changes to generated content unless the procedural state itself is replaced.
        EnsureProceduralEditAllowed(next);
        CadDocumentValidator.Validate(next);
        _changeSource = changeSource;
        // Any running gesture is dropped without restoring, so its preview in Document becomes the
        // undo entry pushed below.
        _transformGestureStartDocument = null;
        _transformGestureObjectId = null;
        _transformGestureRawRotation = null;
        _transformGestureChangedSize = false;
        _transformGestureScaleAspectLocked = false;
        _transformGestureScaleAxis = null;
        ResetGroupTransformGesture();
        ResetSelectionTransformGesture();
        // The previous document, with no change id yet, becomes the undo entry;
        // NotifyDocumentChanged may then tag it.
        PushHistory(_undoStack, Document);
        _redoStack.Clear();
        Document = next;
        NormalizeActiveGroup();
        NotifyDocumentChanged(contentChanged: true);
    }

    /// <summary>
    /// Throws when next still shares the exact procedural record of the current document but its
    /// fingerprint differs, meaning generated objects were edited directly. Replacing or removing
    /// the procedural record passes.
    /// </summary>
    private void EnsureProceduralEditAllowed(CadDocument next)
    {
        if (Document.Procedural is { } state
            && ReferenceEquals(state, next.Procedural)
            && CadProceduralEvaluator.DocumentFingerprint(Document) != CadProceduralEvaluator.DocumentFingerprint(next))
            throw new InvalidOperationException("生成对象需通过参数重建，直接编辑前请明确转换为普通模型。");
    }

    /// <summary>
    /// Checks a finished gesture against its start document. On any exception the preview is
    /// discarded and the start document restored and announced before rethrowing.
    /// </summary>
    private void ValidateGestureCommit(CadDocument before)
    {
        try
        {
            CadDesignCommitGuard.ValidateCore(before, Document, null, CadDesignChange.HumanSource,
                allowConstraintChange: false);
            CadDocumentValidator.Validate(Document);
        }
        catch
        {
            Document = before;
            NotifyDocumentChanged(contentChanged: true);
            throw;
        }
    }

    /// <summary>
    /// Hashing, change recording and revision bumps happen only for content changes; selection-only
    /// changes go straight to DocumentChanged.
    /// </summary>
    private void NotifyDocumentChanged(bool contentChanged)
    {
        if (contentChanged)
        {
            var provider = DesignHashProvider;
            // Skipped during gestures, so previews create no history entries and the recorded
            // baseline stays at the pre-gesture document until the gesture ends.
            if (provider is not null && _transformGestureStartDocument is null
                && _groupTransformGestureStartDocument is null && _selectionTransformGestureStartDocument is null)
            {
                var context = DesignHashContextProvider?.Invoke();
                // The cached hash of the recorded document is valid only for the same provider
                // delegate and an equal context.
                var canReuse = ReferenceEquals(provider, _recordedHashProvider)
                    && Equals(context, _recordedHashContext);
                // A change is recorded only when the baseline belongs to the same project and is
                // not the exact current object.
                if (_recordedDocument is { } record && record.ProjectId == Document.ProjectId
                    && !ReferenceEquals(record, Document))
                {
                    /// <summary>
                    /// History from the baseline and the current document is merged, so entries are
                    /// not lost when a snapshot or undo brings in design data with a shorter
                    /// history.
                    /// </summary>
                    var history = CadDesignHistory.Merge(record.DesignData?.History ?? [], Document.DesignData?.History ?? []);
                    /// <summary>
                    /// Missing design data is taken from the baseline, except after undo or redo,
                    /// where it falls back to a new empty archive.
                    /// </summary>
                    var historyData = Document.DesignData ?? ((_changeSource is CadDesignChange.UndoSource
                        or CadDesignChange.RedoSource) ? null : record.DesignData) ?? new CadDesignArchiveData();
                    historyData = historyData with { History = history };
                    var next = Document with { DesignData = historyData };
                    /// <summary>
                    /// Document takes the merged data only when there is history to keep.
                    /// </summary>
                    if (history.Length > 0) Document = next;
                    var oldHash = canReuse && _recordedDesignHash is not null
                        ? _recordedDesignHash
                        : provider(record);
                    /// <summary>
                    /// The current hash is computed after the merge and cached as the next baseline
                    /// hash.
                    /// </summary>
                    var newHash = provider(next);
                    _recordedDesignHash = newHash;
                    if (oldHash != newHash)
                    {
                        // The id is a GUID in 32-digit hex form, also written onto the undo entry
                        // below.
                        var changeId = Guid.NewGuid().ToString("N");
                        // The change stores its source, old and new hashes and, for undo or redo,
                        // the related change id.
                        Document = Document with { DesignData = historyData with { History = [.. history, new CadDesignChange(
                        changeId, _changeSource, oldHash, newHash,
                        _changeSource, _changeSource is CadDesignChange.UndoSource or CadDesignChange.RedoSource
                        ? _relatedHistoryChangeId : null)] } };
                        Document = Document with { DesignData = CadDesignSemanticsProducer.Retain(Document.DesignData) };
                        // For ordinary edits the newest undo entry, the document before this
                        // change, is tagged with the change id if it has none. Stack has no
                        // replace, so the entry is popped and pushed back tagged.
                        if (_changeSource is not (CadDesignChange.UndoSource or CadDesignChange.RedoSource) &&
                            _undoStack.TryPeek(out var previous) && previous.ChangeId is null)
                        { _undoStack.Pop(); _undoStack.Push(previous with { ChangeId = changeId }); }
                    }
                }
                else if (_recordedDesignHash is null || !ReferenceEquals(_recordedDocument, Document) || !canReuse)
                    _recordedDesignHash = provider(Document);
                _recordedDocument = Document;
                _recordedHashContext = context;
                _recordedHashProvider = provider;
                // Source and related id return to their defaults so the next change is treated as
                // human unless tagged again.
                _changeSource = CadDesignChange.HumanSource;
                _relatedHistoryChangeId = null;
            }
            // Checked arithmetic throws on overflow instead of wrapping to a negative revision.
            _revisionSequence = checked(_revisionSequence + 1);
            // Stamped after the baseline is recorded, so the next content notification always sees
            // Document as a different object from the baseline.
            Document = Document with { Revision = _revisionSequence };
            ModelContentChanged?.Invoke(this, EventArgs.Empty);
        }
        DocumentChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// When the stack grows past the limit, the oldest entry is dropped.
    /// </summary>
    private static void PushHistory(Stack<HistoryEntry> history, CadDocument document, string? changeId = null)
    {
        history.Push(new HistoryEntry(document, changeId));
        if (history.Count <= MaximumHistoryEntries)
        {
            return;
        }

        // Enumeration runs from the top, so Take keeps the newest 100; pushing them back from the
        // end restores the order. With 101 entries the bottom one is lost.
        var retained = history.Take(MaximumHistoryEntries).ToArray();
        history.Clear();
        for (var index = retained.Length - 1; index >= 0; index--)
        {
            history.Push(retained[index]);
        }
    }

    /// <summary>
    /// Holds every axis at 0.1 or more after per-axis snapping.
    /// </summary>
    private static CadVector3 ClampSize(CadVector3 size) =>
        new(Math.Max(0.1, size.X), Math.Max(0.1, size.Y), Math.Max(0.1, size.Z));

    /// <summary>
    /// Scales all axes uniformly, but the factor is never so small that any axis drops below 0.1.
    /// For (10, 1, 4) and factor 0.05, the floor is max(0.01, 0.1, 0.025) = 0.1, giving (1, 0.1,
    /// 0.4).
    /// </summary>
    private static CadVector3 ScaleSize(CadVector3 size, double factor)
    {
        var ratio = Math.Max(0.1 / size.X, Math.Max(0.1 / size.Y, 0.1 / size.Z));
        var safeFactor = Math.Max(factor, ratio);
        return new CadVector3(size.X * safeFactor, size.Y * safeFactor, size.Z * safeFactor);
    }

    private CadObject[] GetEditableSelection() => Document.Objects
        .Where(item => Document.SelectedObjectIds.Contains(item.Id) && !IsObjectEffectivelyLocked(item)).ToArray();

    /// <summary>
    /// Throws KeyNotFoundException for an unknown group id.
    /// </summary>
    private CadGroup GetRequiredGroup(Guid groupId) => Document.Groups.FirstOrDefault(group => group.Id == groupId)
        ?? throw new KeyNotFoundException($"找不到逻辑组：{groupId}");

    /// <summary>
    /// An object counts as locked if its own flag is set, its owning item is locked, or the group
    /// FindGroupForObject returns for it is locked.
    /// </summary>
    private bool IsObjectEffectivelyLocked(CadObject item) => item.IsLocked ||
        (Document.Items?.Any(owner => owner.Id == item.ItemId && owner.IsLocked) == true
        || CadGroupService.FindGroupForObject(Document, item.Id)?.IsLocked == true);

    private void NormalizeActiveGroup()
    {
        // 删除或撤销后的当前组可能不再存在。
        if (ActiveGroupId is { } activeGroupId
            && Document.Groups.All(group => group.Id != activeGroupId))
        {
            ActiveGroupId = null;
        }
    }

    /// <summary>
    /// Looks the group up in the start document; returns false if there is no gesture or that
    /// document lacks the group.
    /// </summary>
    private bool TryGetGroupGesture(out CadDocument start, out CadGroup group)
    {
        if (_groupTransformGestureStartDocument is { } gestureStart
            && _groupTransformGestureId is { } groupId)
        {
            start = gestureStart;
            group = start.Groups.FirstOrDefault(item => item.Id == groupId)!;
            return group is not null;
        }
        start = null!; group = null!; return false;
    }

    private void ResetGroupTransformGesture()
    {
        _groupTransformGestureStartDocument = null; _groupTransformGestureId = null;
        _groupTransformGestureTranslation = CadVector3.Zero; _groupTransformGestureRotation = CadVector3.Zero;
        _groupTransformGestureScaleDelta = 0; _groupTransformGestureScaleAxis = null;
    }

    private void ResetSelectionTransformGesture()
    {
        _selectionTransformGestureStartDocument = null; _selectionTransformGestureObjectIds = []; _selectionTransformGestureTranslation = CadVector3.Zero; _selectionTransformGestureRotation = CadVector3.Zero; _selectionTransformGestureScaleDelta = 0; _selectionTransformGestureScaleAxis = null;
    }

    /// <summary>
    /// Overall extent of the members' bounds per axis: members spanning X 0 to 10 and 25 to 40 give
    /// a width of 40.
    /// </summary>
    private static CadVector3 CalculateGroupSize(CadDocument document, CadGroup group)
    {
        var members = CadGroupService.GetMembers(document, group);
        return new CadVector3(
            members.Max(item => item.Transform.MaximumX) - members.Min(item => item.Transform.MinimumX),
            members.Max(item => item.Transform.MaximumY) - members.Min(item => item.Transform.MinimumY),
            members.Max(item => item.Transform.MaximumZ) - members.Min(item => item.Transform.MinimumZ));
    }

    private static CadVector3 AddAxis(CadVector3 value, TransformAxis axis, double delta) =>
        SetPosition(value, axis, GetPosition(value, axis) + delta);

    private static bool IsFinite(CadVector3 value) =>
        double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z);

    /// <summary>
    /// Each component must be within 1e-6 of zero, the same threshold the single-axis steps use.
    /// </summary>
    private static bool IsNearlyZero(CadVector3 value) =>
        Math.Abs(value.X) < 0.000001 && Math.Abs(value.Y) < 0.000001 && Math.Abs(value.Z) < 0.000001;

    /// <summary>
    /// Edges count as overlapping, so boxes that just touch in X or Y still qualify as support.
    /// </summary>
    private static bool OverlapsHorizontally(CadTransform first, CadTransform second) =>
        first.MaximumX >= second.MinimumX && first.MinimumX <= second.MaximumX
        && first.MaximumY >= second.MinimumY && first.MinimumY <= second.MaximumY;

    /// <summary>
    /// Axis helpers throw ArgumentOutOfRangeException for any value outside X, Y and Z.
    /// </summary>
    private static double GetMinimum(CadTransform transform, TransformAxis axis) => axis switch
    {
        TransformAxis.X => transform.MinimumX,
        TransformAxis.Y => transform.MinimumY,
        TransformAxis.Z => transform.MinimumZ,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    private static double GetMaximum(CadTransform transform, TransformAxis axis) => axis switch
    {
        TransformAxis.X => transform.MaximumX,
        TransformAxis.Y => transform.MaximumY,
        TransformAxis.Z => transform.MaximumZ,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    private static double GetPosition(CadVector3 value, TransformAxis axis) => axis switch
    {
        TransformAxis.X => value.X,
        TransformAxis.Y => value.Y,
        TransformAxis.Z => value.Z,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    private static CadVector3 SetPosition(CadVector3 value, TransformAxis axis, double newValue) => axis switch
    {
        TransformAxis.X => value with { X = newValue },
        TransformAxis.Y => value with { Y = newValue },
        TransformAxis.Z => value with { Z = newValue },
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    /// <summary>
    /// Base names for new shapes; any unmapped kind, Combined included, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string GetFriendlyShapeName(CadShapeKind shapeKind) => shapeKind switch
    {
        CadShapeKind.Box => "立方体",
        CadShapeKind.Cylinder => "圆柱体",
        CadShapeKind.Sphere => "球体",
        CadShapeKind.Cone => "圆锥体",
        CadShapeKind.Frustum => "圆台",
        CadShapeKind.TriangularPrism => "三棱柱",
        CadShapeKind.RoundedBox => "圆角方块",
        CadShapeKind.Torus => "圆环",
        CadShapeKind.Tube => "管状体",
        CadShapeKind.Text => "文字",
        CadShapeKind.Wedge => "楔形",
        CadShapeKind.Hemisphere => "半球",
        CadShapeKind.Capsule => "胶囊体",
        CadShapeKind.RoundedCylinder => "圆角圆柱",
        CadShapeKind.StarPrism => "星形柱",
        _ => throw new ArgumentOutOfRangeException(nameof(shapeKind)),
    };
}
