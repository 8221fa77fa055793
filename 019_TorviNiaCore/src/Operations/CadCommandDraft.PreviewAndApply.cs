/*
 * Stages one CAD command against a fixed snapshot of the source document, runs a cancelable native
 * preview of it, and commits the previewed candidate through a host callback. Each public Preview
 * method validates its inputs, builds a procedural program or a materialized document, and hands a
 * callback to PreviewCandidateAsync. PreviewCandidateAsync creates a fresh CadNativeDraft, moves
 * the shared state from Computing to Ready or Editing, and bumps the preview revision on success.
 * Apply accepts only that Ready candidate at the revision the caller last saw. Cancel and
 * CancelAsync abort a running preview and wait for its finally block. All state fields are read
 * and written under _sync, and Changed is raised outside the lock.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorviNia.Core.Operations;

/// <summary>Cancelable UI facade over the native draft state machine.</summary>
public sealed class CadCommandDraft
{
    /// <summary>Chooser, preview, and native command must use the same local command limit.</summary>
    public const int LocalCommandMaximumRequestBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Guards _candidate, _preview, _active, _completion, _state, _revision and _status. Changed
    /// handlers are always invoked after the lock is released.
    /// </summary>
    private readonly object _sync = new();
    private readonly CadDocument _source;
    private readonly Guid[] _targets;
    private readonly CadWorkplane _workplane;
    private readonly CadNativeGeometryExecutors? _geometry;
    private readonly Guid _programId;
    private readonly bool _directFeatureEditing;
    private readonly string _itemNamePrefix;
    /// <summary>
    /// Built from "manual_" and the first 16 of the 32 hex digits of a new GUID. It is fixed for
    /// the lifetime of this facade, so every preview composes under the same feature id.
    /// </summary>
    private readonly string _featureId = "manual_" + Guid.NewGuid().ToString("N")[..16];
    /// <summary>
    /// Set only after a successful preview. It is the native draft that ContinueEditing and Apply
    /// operate on.
    /// </summary>
    private CadNativeDraft? _candidate;
    /// <summary>
    /// Holds the last successfully previewed document, falling back to _source. GetSnapshot uses it
    /// when no candidate exists.
    /// </summary>
    private CadDocument _preview;
    private CancellationTokenSource? _active;
    private TaskCompletionSource? _completion;
    private CadCommandDraftState _state = CadCommandDraftState.InputRequired;
    /// <summary>
    /// Incremented once per successful preview. Apply requires the caller to echo this value.
    /// </summary>
    private long _revision;
    private string _status = "INPUT_REQUIRED";

    /// <summary>Creates a draft over an immutable snapshot of the authored intent.</summary>
    public CadCommandDraft(string commandId, CadDocument source, IReadOnlyList<Guid> targets, CadWorkplane? workplane = null, CadNativeGeometryExecutors? geometryExecutors = null, bool directFeatureEditing = false, string itemNamePrefix = "Item ")
    {
        // Resolving the descriptor first lets an unknown command id fail before any availability
        // check runs.
        Descriptor = CadCommandRegistry.Get(commandId);
        _directFeatureEditing = directFeatureEditing;
        _itemNamePrefix = string.IsNullOrWhiteSpace(itemNamePrefix) ? "Item " : itemNamePrefix;
        // Availability depends on the command, the document and the targets. A refusal surfaces
        // its status text as an InvalidDataException.
        var availability = CadCommandRegistry.Check(commandId, source, targets);
        if (!availability.CanExecute)
            throw new InvalidDataException(availability.Status);
        // Copying into a private array means later changes to the caller's list cannot change
        // which objects the command targets.
        _targets = [.. targets];
        _geometry = geometryExecutors;
        _workplane = workplane ?? CadWorkplane.BuildPlate;
        // The source is passed through a selection-scoped native draft with the targets selected.
        // The snapshot document from that draft, not the caller's instance, becomes the base for
        // every preview.
        _source = new CadNativeDraft(source.WithSelection(_targets), CadNativeScope.Selection,
            advancedExecutor: _geometry?.Advanced, geometryExecutors: _geometry)
            .GetSnapshot().Document;
        _preview = _source;
        // Reuses the existing procedural program id when there is one. Otherwise a new id is
        // generated once, so every composed program, and the id checks in PreviewProgramAsync and
        // PreviewBakeAsync, agree.
        _programId = _source.Procedural?.Program.Id ?? Guid.NewGuid();
    }

    /// <summary>Registered command descriptor.</summary>
    public CadCommandDescriptor Descriptor { get; }

    /// <summary>Editable workspace project identity.</summary>
    public Guid ProjectId => _source.ProjectId;

    /// <summary>Revision of the facade's immutable source snapshot.</summary>
    public long BaseDocumentRevision => _source.Revision;

    /// <summary>Raised after observable state changes.</summary>
    public event EventHandler? Changed;

    /// <summary>Current preview snapshot.</summary>
    public CadCommandDraftSnapshot GetSnapshot()
    {
        // Without a candidate, _preview is wrapped in a throwaway selection-scoped draft only to
        // read its snapshot document. Targets are copied so callers cannot mutate the stored
        // array.
        lock (_sync) return new(
            Descriptor.Id,
            _revision,
            _state,
            (_candidate ?? new CadNativeDraft(_preview, CadNativeScope.Selection)).GetSnapshot().Document,
            [.. _targets],
            _status);
    }

    /// <summary>Computes a cancelable preview from parameters using no implicit source pipeline.</summary>
    public Task<CadNativeCallReceipt> PreviewAsync(
        CadOperation parameters,
        CancellationToken cancellationToken = default)
        => PreviewWithCapturedInputsAsync(parameters, [], cancellationToken);

    /// <summary>Computes a preview embedding byte-exact captured profile inputs in the native command.</summary>
    public Task<CadNativeCallReceipt> PreviewWithCapturedInputsAsync(
        CadOperation parameters,
        IReadOnlyList<CadProceduralInputAsset> capturedInputs,
        CancellationToken cancellationToken = default)
    {
        // Checks run in a fixed order: null arguments, then cancellation, then a quick state
        // check. Only after that comes the comparatively costly serialization.
        ArgumentNullException.ThrowIfNull(parameters);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // A fast early refusal. PreviewCandidateAsync repeats the same check under the lock,
            // because the state can change after this block releases it.
            if (_state is CadCommandDraftState.Computing or CadCommandDraftState.Ready
                or CadCommandDraftState.Applied or CadCommandDraftState.Conflict)
                throw new InvalidOperationException("CAD_COMMAND_READ_ONLY_OR_BUSY");
        }
        ArgumentNullException.ThrowIfNull(capturedInputs);
        // Accepts at most 128 inputs, so 129 fails here before anything is serialized.
        if (capturedInputs.Count > 128) throw new InvalidDataException("CAD_CAPTURED_INPUT_LIMIT");
        // The JSON round trip produces a deep copy of the assets, so later edits to the caller's
        // objects cannot alter the program being composed.
        var frozenInputs = JsonSerializer.Deserialize<CadProceduralInputAsset[]>(
            JsonSerializer.SerializeToUtf8Bytes(capturedInputs))!;
        // The operation must map to the same registered command the facade was created for. For
        // example, a Move facade cannot preview a Delete.
        if (CadCommandRegistry.For(parameters).Id != Descriptor.Id)
            throw new InvalidDataException("CAD_COMMAND_KIND_CHANGED");
        // Deletion is refused as soon as even one target is used by a procedural node.
        if (parameters.Kind == CadOperationKind.Delete &&
            CadProceduralSourceImpact.AffectedNodes(_source, _targets).Count > 0)
            // Direct deletion cannot disappear under Base or Program.
            // Deflation is the only non-destructive removal — unless the user
            // gave the present result its own identity.
            throw new InvalidDataException("CAD_REFERENCED_SOURCE_REQUIRES_RETENTION_OR_BAKE");
        // Normalize explicit wire refs to the facade's canonical stable selection.
        CadOperation bound = parameters with
        {
            TargetRefs = [.. _targets.Select(CadNativeDraft.ReferenceFor)]
        };
        // Everything inside this callback runs after the state has moved to Computing and uses the
        // linked token that has the 30-second limit.
        return PreviewCandidateAsync(async (draft, token) =>
        {
            // The domain check runs only when the operation carries advanced geometry and the host
            // supplied a support-domain checker. Each target is checked in turn on the thread
            // pool.
            if (parameters.AdvancedGeometry is { } definition &&
                _geometry?.SupportDomain is { } check)
                foreach (var target in _targets)
                {
                    // The first target that reports a failure ends the loop. No program is
                    // composed and no native execution happens for that preview.
                    var failure = await Task.Run(() =>
                        check(definition, _source.GetRequiredObject(target), token),
                        token).ConfigureAwait(false);
                    if (failure is not null)
                        // This preflight consumes no draft epoch and is one typed host receipt.
                        return new CadNativeCallReceipt(
                            "manual", "EXECUTION_FAILED", 0, [], 0, 0)
                        {
                            ErrorCode = failure.Code,
                            ErrorDetail = failure.Detail,
                            IsPreflightFailure = true
                        };
                }
            // The two boolean arguments are _directFeatureEditing and its negation, so exactly one
            // of them is true.
            var program = CadProceduralCommandComposer.Append(
                _source, bound, _programId, _featureId, frozenInputs,
                _directFeatureEditing, !_directFeatureEditing);
            // Each request carries a fresh GUID in "N" form as its third argument, so repeated
            // previews never reuse that value.
            return await draft.ExecuteAsync(
                new CadNativeBatchRequest(draft.TaskId, draft.DraftId,
                    Guid.NewGuid().ToString("N"), 0, []) { Program = program },
                token).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>Computes a composed preview in which the current present becomes a Base/fixed boundary.</summary>
    public Task<CadNativeCallReceipt> PreviewRetainInputsAsync(
        CancellationToken cancellationToken = default)
    {
        // This is the mirror of the delete rule: retention is allowed only for a RetainInputs
        // facade whose targets feed at least one procedural node.
        if (Descriptor.Id != "RetainInputs" ||
            CadProceduralSourceImpact.AffectedNodes(_source, _targets).Count == 0)
            throw new InvalidDataException("CAD_REFERENCED_SOURCE_REQUIRED");
        return PreviewCandidateAsync((draft, token) =>
        {
            // Folds over the targets, setting each one hidden and archived on the accumulating
            // document. Cancellation is checked between targets.
            var document = _source;
            foreach (var target in _targets)
            {
                token.ThrowIfCancellationRequested();
                // Explicit identity: retention is a deliberate escape from try-me-out. A retained
                // input is archived out of sight: hidden, as archived inputs stay.
                document = CadProceduralPresentation.SetObject(
                    document, target, visible: false, archived: true);
            }
            // The materialized document is adopted directly, without a native batch run, and 1 is
            // reported as the operation count.
            return Task.FromResult(draft.AdoptMaterializedResult(document, 1));
        }, cancellationToken);
    }

    /// <summary>Computes a bounded non-invasive object attribute/geometry edit as ordered nodes.</summary>
    public Task<CadNativeCallReceipt> PreviewObjectEditAsync(
        IReadOnlyList<CadOperation> operations, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operations);
        cancellationToken.ThrowIfCancellationRequested();
        // Accepts between 1 and 6 operations, each of one of the six listed kinds. For example, a
        // list holding a Delete, or a list of 7 Moves, throws here.
        if (Descriptor.Id != "EditObject" || operations.Count is < 1 or > 6 ||
            operations.Any(operation => operation.Kind is not (CadOperationKind.Move
                or CadOperationKind.Rotate or CadOperationKind.Rename or CadOperationKind.SetAppearance
                or CadOperationKind.SetRole or CadOperationKind.SetTransform)))
            throw new InvalidDataException("CAD_COMMAND_INVALID_OBJECT_EDIT");
        // Operations are renamed "field_0", "field_1", and so on by position. Single() throws
        // unless the facade has exactly one target, and ToArray forces that check here, before the
        // preview starts.
        var bound = operations
            .Select((operation, index) => operation with
            {
                Id = "field_" + index.ToString(),
                TargetRefs = [_targets.Select(CadNativeDraft.ReferenceFor).Single()]
            })
            .ToArray();
        // The program factory runs inside the candidate callback, so an InvalidDataException
        // thrown by the composer becomes an INVALID_ARGUMENTS receipt instead of escaping.
        return PreviewCoreAsync(
            () => CadProceduralCommandComposer.AppendObjectEdit(
                _source, bound, _programId, _featureId),
            cancellationToken);
    }

    /// <summary>Computes a full native program editor snapshot; posting a changed program replaces intent.</summary>
    public Task<CadNativeCallReceipt> PreviewProgramAsync(
        CadProceduralProgram program, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(program);
        cancellationToken.ThrowIfCancellationRequested();
        // The posted program must keep the facade's program id. A program with another id fails
        // even when its nodes are identical.
        if (Descriptor.Id != "EditProgram" || program.Id != _programId)
            throw new InvalidDataException("CAD_COMMAND_PROGRAM_CHANGED");
        // The caller's program is executed as given, without composing anything onto it.
        return PreviewCoreAsync(() => program, cancellationToken);
    }
    /// <summary>Computes the raw source or target-limited baked representation before rebase.</summary>
    public Task<CadNativeCallReceipt> PreviewBakeAsync(
        CadProceduralProgram program, string? throughNodeId,
        CadProceduralBaseMaterializer materialize,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(materialize);
        // Uses the same identity rule as PreviewProgramAsync. Evaluation below dereferences
        // _source.Procedural with the null-forgiving operator, so the source is expected to be
        // procedural.
        if (Descriptor.Id != "EditProgram" || program.Id != _programId)
            throw new InvalidDataException("CAD_COMMAND_PROGRAM_CHANGED");
        return PreviewCandidateAsync(async (draft, token) =>
        {
            // The host executors take a token as their last parameter. These adapters bind the
            // preview token so the evaluator can call them with the shorter signature.
            var executeBoolean = _geometry?.Boolean;
            CadOperationBooleanExecutor? boolean = executeBoolean is null ? null :
                (editor, kind, ids) => executeBoolean(editor, kind, ids, token);
            var executeProfile = _geometry?.Profile;
            CadOperationProfileExecutor? profile = executeProfile is null ? null :
                (definition, title, role, transform) =>
                    executeProfile(definition, title, role, transform, token);
            // The program is evaluated from the procedural base document, not from the current
            // present document.
            var evaluated = await CadProceduralEvaluator.EvaluateAsync(
                _source.Procedural!.BaseDocument, program, _source.Procedural,
                boolean, profile,
                advancedExecutor: _geometry?.Advanced,
                cancellationToken: token).ConfigureAwait(false);
            // With no node id, the whole evaluated document is baked and then materialized. With a
            // node id, BakeThroughAsync bakes only up to that node and receives the materializer
            // itself.
            var baked = throughNodeId is null
                ? await materialize(CadProceduralEvaluator.Bake(evaluated.Document), token).ConfigureAwait(false)
                : (await CadProceduralEvaluator.BakeThroughAsync(
                    evaluated.Document, throughNodeId, boolean, profile,
                    _geometry?.Advanced, materialize, token)
                    .ConfigureAwait(false)).Document;
            // Only a full bake is validated against the evaluated document. After validation,
            // every object's BakedSource is stamped with this program id and a null through-node.
            if (throughNodeId is null)
            {
                CadProceduralEvaluator.ValidateMaterializedBase(evaluated.Document, baked);
                baked = baked with
                {
                    Objects = baked.Objects.Select(item => item with
                    {
                        BakedSource = item.BakedSource with
                        {
                            ProgramId = program.Id,
                            ThroughNodeId = null
                        }
                    }).ToArray()
                };
            }
            // Cancellation is checked again after the costly bake and before counting.
            token.ThrowIfCancellationRequested();
            // Count the operations compiled from the enabled nodes of the program.
            var values = CadProceduralGraph.ResolveParameters(program);
            // Example: three enabled nodes that compile to 2, 1 and 4 operations give 7. A
            // disabled node adds nothing, however many operations it would compile to.
            var expanded = CadProceduralGraph.Order(program)
                .Where(node => node.Enabled).Sum(node =>
                CadProceduralGraph.Compile(node, program, values).Operations.Count);
            return draft.AdoptMaterializedResult(baked, expanded);
        }, cancellationToken);
    }

    /// <summary>Computes a target-scoped import preview composed after current authored operations.</summary>
    public Task<CadNativeCallReceipt> PreviewImportAsync(
        CadDocument fragment, CancellationToken cancellationToken = default)
        => PreviewImportAsync(fragment, [], cancellationToken);

    /// <summary>Computes an import preview embedding byte-exact, external profile sources.</summary>
    public Task<CadNativeCallReceipt> PreviewImportAsync(
        CadDocument fragment,
        IReadOnlyList<CadProceduralInputAsset> inputAssets,
        CancellationToken cancellationToken = default)
        => PreviewImportAsync(fragment, inputAssets, createNewItem: false, cancellationToken);

    /// <summary>Imports a fragment, optionally in a tracked unassigned object's new item.</summary>
    public Task<CadNativeCallReceipt> PreviewImportAsync(
        CadDocument fragment,
        IReadOnlyList<CadProceduralInputAsset> inputAssets,
        bool createNewItem,
        CancellationToken cancellationToken = default)
        => PreviewImportCoreAsync(fragment, inputAssets, createNewItem, null, cancellationToken);

    /// <summary>Imports many already-parsed fragments as ordered local CadItems in one undoable result.</summary>
    public Task<CadNativeCallReceipt> PreviewImportBatchAsync(
        IReadOnlyList<CadDocument> fragments,
        IReadOnlyList<string> fileNames,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fragments);
        ArgumentNullException.ThrowIfNull(fileNames);
        // Accepts 1 to 64 fragments with exactly one file name each. Two fragments with three
        // names throws.
        if (fragments.Count is < 1 or > 64 || fragments.Count != fileNames.Count)
            throw new InvalidDataException("CAD_IMPORT_BATCH_COUNT");
        // Seeded with the existing item names using ordinal comparison, so "Part" and "part" count
        // as different names.
        var names = _source.Items?.Select(item => item.Name).ToHashSet(StringComparer.Ordinal)
            ?? new HashSet<string>(StringComparer.Ordinal);
        var batchItems = new List<CadDesignItem>(fragments.Count);
        var objects = new List<CadObject>();
        var groups = new List<CadGroup>();
        // Accumulates merged design data across fragments, starting from the empty document.
        var design = CadDocument.Empty;
        for (var index = 0; index < fragments.Count; index++)
        {
            var fragment = fragments[index]
                ?? throw new InvalidDataException("CAD_IMPORT_BATCH_FRAGMENT");
            CadDocumentValidator.Validate(fragment);
            // Batch fragments must be plain geometry. Procedural programs or item lists inside a
            // fragment are refused, as are fragments with no objects.
            if (fragment.Procedural is not null || fragment.Items is not null)
                throw new InvalidDataException("CAD_IMPORT_NESTED_PROGRAM_OR_ITEMS");
            if (fragment.Objects.Count == 0)
                throw new InvalidDataException("CAD_IMPORT_BATCH_EMPTY_FILE");
            // Example: "C:/in/Bracket.stl" becomes "Bracket". A blank name falls back to the
            // trimmed prefix, such as "Item", and names over 80 characters are cut to 80.
            var baseName = Path.GetFileNameWithoutExtension(fileNames[index]).Trim();
            if (string.IsNullOrWhiteSpace(baseName)) baseName = _itemNamePrefix.Trim();
            if (baseName.Length > 80) baseName = baseName[..80];
            var name = baseName;
            // The set also collects names added earlier in this batch. If "Bracket" is taken, the
            // loop tries "Bracket 2", then "Bracket 3", and so on.
            for (var suffix = 2; !names.Add(name);)
                name = $"{baseName} {suffix++}";
            var itemId = Guid.NewGuid();
            batchItems.Add(new CadDesignItem(
                itemId, name, CadPartPurpose.Printed, CadRigidPose.Identity));
            // Every object in the fragment is reassigned to the new item, replacing any item id it
            // carried.
            objects.AddRange(fragment.Objects.Select(item => item with { ItemId = itemId }));
            groups.AddRange(fragment.Groups);
            design = design with
            {
                DesignData = CadEditor.MergeFragmentDesignData(design, fragment)
            };
        }
        // The assembled document makes the last batch item active. It is then passed on as one
        // fragment with createNewItem set to true.
        design = design with
        {
            Items = [.. batchItems],
            ActiveItemId = batchItems[^1].Id,
            Objects = objects,
            Groups = groups
        };
        return PreviewImportCoreAsync(
            design, [], true, batchItems, cancellationToken);
    }

    private Task<CadNativeCallReceipt> PreviewImportCoreAsync(
        CadDocument fragment, IReadOnlyList<CadProceduralInputAsset> inputAssets,
        bool createNewItem, List<CadDesignItem>? batchItems,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fragment);
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(inputAssets);
        // Every import overload, including the batch, requires an ImportInputs facade.
        if (Descriptor.Id != "ImportInputs")
            throw new InvalidDataException("CAD_COMMAND_KIND_CHANGED");
        if (fragment.Procedural is not null) throw new InvalidDataException("CAD_IMPORT_NESTED_PROGRAM");
        CadDocumentValidator.Validate(fragment);
        // Accepts 1 to 512 objects, checked after document validation. A batch of 64 files can
        // therefore still fail here if their combined object count exceeds 512.
        if (fragment.Objects.Count is < 1 or > 512) throw new InvalidDataException("CAD_IMPORT_INPUT_COUNT");
        // Any import into a parameterized result must explain how that
        // result is obtained next time. Both stacked History and the full
        // Base evaluation below replay the same complete ordered program.
        var sourceBase = _source.Procedural?.BaseDocument ?? _source;
        // An imported object or group id that matches one in the present document or the base
        // document is refused, so evaluation never meets two objects with the same id.
        if (fragment.Objects.Any(item => _source.Objects.Concat(sourceBase.Objects)
            .Any(existing => existing.Id == item.Id)) ||
            fragment.Groups.Any(group => _source.Groups.Concat(sourceBase.Groups)
                .Any(existing => existing.Id == group.Id)))
            throw new InvalidDataException("CAD_IMPORT_ID_COLLISION");
        // New geometry belongs to its own staging lineage. It is never preselected or merged with
        // an unrelated current selection; the ordinary optional owner assignment may do so later.
        var frozen = new CadNativeDraft(fragment, CadNativeScope.Document,
            advancedExecutor: _geometry?.Advanced,
            geometryExecutors: _geometry).GetSnapshot().Document;
        var sourceItems = _source.Items;
        var newItems = new List<CadDesignItem>();
        Guid? targetItemId = null;
        // Item assignment applies only to documents that have an item list. There are three cases:
        // batch, new item, or the current item.
        if (sourceItems is not null)
        {
            if (batchItems is not null)
            {
                // A batch is valid only with createNewItem set, at most 1000 items after adding
                // it, no reused item ids, and every imported object owned by one of the batch
                // items.
                if (!createNewItem || sourceItems.Count + batchItems.Count > 1000 ||
                    batchItems.Any(item => sourceItems.Any(existing => existing.Id == item.Id)) ||
                    frozen.Objects.Any(item => item.ItemId is null ||
                        batchItems.All(owner => owner.Id != item.ItemId)))
                    throw new InvalidDataException("CAD_IMPORT_BATCH_OWNER");
                newItems = batchItems;
            }
            else if (createNewItem)
            {
                // An import refuses to create a new item once the document already holds 1000
                // items.
                if (sourceItems.Count >= 1000) throw new InvalidOperationException("物品数量已达上限。");
                // Picks the smallest unused number. Example: with "Item 1" and "Item 2" taken, the
                // new item is named "Item 3".
                var number = 1;
                var used = sourceItems.Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
                while (used.Contains(_itemNamePrefix + number)) number++;
                var item = new CadDesignItem(
                    Guid.NewGuid(), _itemNamePrefix + number, CadPartPurpose.Printed, CadRigidPose.Identity);
                newItems = [item];
                // Anonymous geometry, even when it was created elsewhere, is an
                // import provenance prerequisite. Assign it at staging time so
                // the first result with a new identity has an accountable owner.
                targetItemId = item.Id;
            }
            else
            {
                // Uses the active item, or the only item when exactly one exists. Single() throws
                // if the active id is not in the list, and a locked target item is refused.
                targetItemId = _source.ActiveItemId ?? (sourceItems.Count == 1 ? sourceItems[0].Id : null);
                if (targetItemId is null) throw new InvalidOperationException("导入前请选择明确的当前物品。");
                if (sourceItems.Single(x => x.Id == targetItemId).IsLocked)
                    throw new InvalidOperationException("锁定物品不能接收导入内容。");
            }
            // Outside a batch, every imported object moves to the chosen item. Batch objects keep
            // the owners assigned when the batch was built.
            if (batchItems is null) frozen = frozen.ReplaceObjects(frozen.Objects.Select(x => x with { ItemId = targetItemId }));
        }
        else if (createNewItem) throw new InvalidOperationException("旧工程须先建立物品身份才能导入为新物品。");
        // Imports into a non-procedural source start an empty program under the facade's program
        // id.
        var program = _source.Procedural?.Program ?? new CadProceduralProgram(
            _programId, [], new Dictionary<string, double>(), []);
        // Deep-copies the caller's assets, as the captured-inputs preview does.
        var assets = JsonSerializer.Deserialize<CadProceduralInputAsset[]>(
            JsonSerializer.Serialize(inputAssets))!;
        // An asset that names a source object must name one of the imported objects.
        if (assets.Any(asset => asset.SourceObjectId is { } id && frozen.Objects.All(item => item.Id != id)))
            throw new InvalidDataException("CAD_IMPORT_ASSET_SOURCE_MISSING");
        // File preservation is on the chain that is evaluated: imported inputs
        // are inherited by Base and retained across Edit History rebasing
        // just like parameter declarations.
        program = program with
        {
            Inputs = [.. program.Inputs, .. assets]
        };
        // Connect each imported file to the result that actually owns it. This
        // occurs after item assignment, so loading a batch always reaches one
        // durable state. Dormant direct-edit provenance is created only here,
        // never as an empty ordinary document flag.
        foreach (var item in _directFeatureEditing
            ? frozen.Objects
            : Array.Empty<CadObject>())
        {
            // Each feature id is derived from the object's GUID, so every imported object gets its
            // own feature id.
            var featureId = "import_" + item.Id.ToString("N");
            // Composing against a document holding only this object keeps the generated node
            // scoped to it.
            var carrier = CadDocument.Empty.Add(item);
            var generated = CadProceduralCommandComposer.Append(
                carrier, new CadOperation
                {
                    Id = "import-placement", Kind = CadOperationKind.SetTransform,
                    TargetRefs = [CadNativeDraft.ReferenceFor(item.Id)],
                    Transform = item.Transform
                }, _programId,
                featureId, null, false, false);
            // The composer must return exactly one node, or Single() throws. ToDictionary throws
            // if a generated value key already exists in the program.
            program = program with
            {
                Nodes = [.. program.Nodes,
                    generated.Nodes.Single() with
                    {
                        Name = "ImportInputs",
                        SourceObjectIds = [item.Id]
                    }],
                Parameters = [.. program.Parameters, .. generated.Parameters],
                Values = program.Values.Concat(generated.Values)
                    .ToDictionary(pair => pair.Key, pair => pair.Value)
            };
        }
        // Inputs are validated before the state changes, so an invalid program fails without
        // starting a preview.
        CadProceduralInputs.Validate(program);
        return PreviewCandidateAsync(async (draft, token) =>
        {
            if (_source.Procedural is { } existingProgram)
                // Inherited declarations are not source provenance; declaring
                // our captured file below must not be mistaken for collision.
                CadProceduralEvaluator.EnsureEditable(existingProgram, _source);
            // Without new items, the base document is used unchanged. With new items, they are
            // appended after the existing ones and the last one becomes active.
            var loaded = newItems.Count == 0 ? sourceBase : sourceBase with
            {
                Items = [.. sourceItems!, .. newItems],
                // Do not leave the item library focused on an unrelated pre-existing row:
                // the object carrier materialized below is still the same nested undo result.
                ActiveItemId = newItems[^1].Id
            };
            // Imported objects and groups are added to the base document, not the present, and the
            // full program is then replayed over that base.
            var loadedWithGroups = loaded.AddRange(frozen.Objects) with
            {
                Groups = [.. sourceBase.Groups, .. frozen.Groups]
            };
            var executeBoolean = _geometry?.Boolean;
            CadOperationBooleanExecutor? boolean = executeBoolean is null ? null :
                (editor, kind, ids) => executeBoolean(editor, kind, ids, token);
            var executeProfile = _geometry?.Profile;
            CadOperationProfileExecutor? profile = executeProfile is null ? null :
                (definition, name, role, transform) => executeProfile(definition, name, role, transform, token);
            var evaluated = await CadProceduralEvaluator.EvaluateAsync(
                loadedWithGroups, program, _source.Procedural, boolean, profile, advancedExecutor: _geometry?.Advanced,
            cancellationToken: token).ConfigureAwait(false);
            // Cancellation is checked again after evaluation and before the result is adopted.
            token.ThrowIfCancellationRequested();
            // Select only the just-loaded objects.
            return draft.AdoptMaterializedResult(
                evaluated.Document.WithSelection(frozen.Objects.Select(item => item.Id))
                    with
                {
                    // Design data is merged from the present source and the imported fragment,
                    // replacing whatever evaluation produced.
                    DesignData = CadEditor.MergeFragmentDesignData(_source, frozen)
                },
                // The file fragment's responsibility is its own imported geometry;
                // the code-provisioned import carrier is deliberately excluded.
                checked(evaluated.ExpandedOperationCount + frozen.Objects.Count));
        }, cancellationToken);
    }

    /// <summary>
    /// Builds a native batch request around a program that is produced only inside the callback,
    /// after the state has moved to Computing.
    /// </summary>
    private Task<CadNativeCallReceipt> PreviewCoreAsync(
        Func<CadProceduralProgram> createProgram,
        CancellationToken cancellationToken)
        => PreviewCandidateAsync(
            (draft, token) => draft.ExecuteAsync(
                new CadNativeBatchRequest(draft.TaskId, draft.DraftId,
                    Guid.NewGuid().ToString("N"), 0, []) { Program = createProgram() },
                token),
            cancellationToken);

    /// <summary>
    /// This is the single path by which every preview changes the facade's state. The lock, the
    /// draft creation, the result handling and the cleanup all happen here.
    /// </summary>
    private async Task<CadNativeCallReceipt> PreviewCandidateAsync(
        Func<CadNativeDraft, CancellationToken, Task<CadNativeCallReceipt>> execute,
        CancellationToken cancellationToken)
    {
        CancellationTokenSource active;
        lock (_sync)
        {
            if (_state is CadCommandDraftState.Computing or CadCommandDraftState.Ready
                or CadCommandDraftState.Applied or CadCommandDraftState.Conflict)
                throw new InvalidOperationException("CAD_COMMAND_READ_ONLY_OR_BUSY");
            // The linked source fires on the caller's token, on Cancel, or after 30 seconds,
            // whichever comes first. Storing it in _active is what lets Cancel reach it.
            active = _active = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            active.CancelAfter(TimeSpan.FromSeconds(30));
            // Continuations run asynchronously because TrySetResult is called while _sync is held.
            // A CancelAsync waiter therefore never resumes inside the lock.
            _completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _state = CadCommandDraftState.Computing;
            _status = "COMPUTING";
        }
        // Raised outside the lock so that handlers may call GetSnapshot without deadlocking.
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            CadNativeCallReceipt receipt;
            // The three document-wide commands use Document scope. The others use Create scope
            // when there are no targets and Selection scope otherwise.
            var draft = new CadNativeDraft(_source,
                Descriptor.Id is "EditProgram" or "RetainInputs" or "ImportInputs"
                    ? CadNativeScope.Document
                    : _targets.Length == 0 ? CadNativeScope.Create : CadNativeScope.Selection,
                initialWorkplane: _workplane,
                geometryExecutors: _geometry,
                maximumRequestBytes: LocalCommandMaximumRequestBytes);
            // Only InvalidDataException is converted into a failed receipt. Any other exception,
            // including cancellation, goes to the outer catch and is rethrown.
            try { receipt = await execute(draft, active.Token).ConfigureAwait(false); }
            catch (InvalidDataException exception)
            {
                System.Diagnostics.Trace.TraceError("CAD command candidate failed: {0}", exception);
                // This is a preflight/input refusal: no draft was entered, so must not brand
                // the command epoch stale. Preserve the authored quiesce typed preflight signal.
                var preflight = CadOperationFailure.FromException(exception);
                // The status is TOPOLOGY_REBIND_REQUIRED when the message calls for rebinding, and
                // INVALID_ARGUMENTS otherwise. The error code and detail come from the exception.
                receipt = new CadNativeCallReceipt(
                    "manual", CadTopologySelectionBinding.RequiresRebinding(exception.Message)
                        ? "TOPOLOGY_REBIND_REQUIRED" : "INVALID_ARGUMENTS", 0, [], 0, 0)
                {
                    ErrorCode = preflight.Code,
                    ErrorDetail = preflight.Detail
                };
            }
            lock (_sync)
            {
                // If Cancel or the timeout fired during execution, even a successful receipt is
                // discarded here and the outer catch takes over.
                active.Token.ThrowIfCancellationRequested();
                // The candidate must be proposed and stored before the state becomes Ready,
                // because ContinueEditing and Apply dereference _candidate once they see Ready.
                if (receipt.Succeeded)
                {
                    draft.Propose(receipt.DraftRevision);
                    _candidate = draft;
                    _preview = draft.GetSnapshot().Document;
                    _revision++;
                    _state = CadCommandDraftState.Ready;
                }
                else _state = CadCommandDraftState.Editing;
                _status = receipt.Status;
            }
            return receipt;
        }
        catch
        {
            lock (_sync)
            {
                // Keeps Cancelled when Cancel caused the failure. Otherwise the draft returns to
                // Editing so another preview can run.
                if (_state != CadCommandDraftState.Cancelled) _state = CadCommandDraftState.Editing;
                _status = active.IsCancellationRequested ? "CANCELLED" : "FAILED";
            }
            throw;
        }
        finally
        {
            // Disposing the source under the lock stops Cancel from calling Cancel() on a disposed
            // source. Completing the task lets CancelAsync return.
            lock (_sync)
            {
                _active = null;
                active.Dispose();
                _completion?.TrySetResult();
                _completion = null;
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Takes new inputs after a preview: a ready preview goes back to editing through its native
    /// candidate, so the next preview replaces it and Apply waits for that one. A draft in any
    /// other state is left as it is.
    /// </summary>
    public void ContinueEditing()
    {
        lock (_sync)
        {
            // Calls in any other state do nothing and raise no Changed event.
            if (_state != CadCommandDraftState.Ready) return;
            // Only the native candidate and the state change. _preview and _revision stay as they
            // were until the next successful preview.
            _candidate!.ContinueEditing(_candidate.DraftRevision);
            _state = CadCommandDraftState.Editing;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Commits the exact preview candidate within one workspace context.</summary>
    public void Apply(CadDocument formalDocument, long expectedPreviewRevision, Action<CadDocument> commit,
        bool hostContextIsCurrent = true)
    {
        lock (_sync)
        {
            // Example: a caller holding revision 3 fails if the user continued editing and
            // previewed again, because that preview moved the revision to 4.
            if (_state != CadCommandDraftState.Ready || _candidate is null || expectedPreviewRevision != _revision)
                throw new InvalidOperationException("CAD_COMMAND_PREVIEW_STALE");
            try
            {
                // Runs while _sync is held, so no preview, continue or cancel can interleave with
                // the commit.
                _candidate.ApplyByHost(formalDocument, _candidate.GetSnapshot().DraftRevision, commit,
                    hostContextIsCurrent);
                _state = CadCommandDraftState.Applied;
            }
            catch
            {
                // A native conflict makes the facade Conflict, which previews refuse. Any other
                // failure leaves it Ready for a retry. Changed is not raised on failure.
                if (_candidate.GetSnapshot().State == CadNativeDraftState.Conflict)
                    _state = CadCommandDraftState.Conflict;
                throw;
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Cancels a computing draft or abandons an unapplied preview.</summary>
    public void Cancel()
    {
        lock (_sync)
        {
            // Any state other than Applied becomes Cancelled, including a Ready preview that has
            // not yet been applied.
            if (_state == CadCommandDraftState.Applied)
                throw new InvalidOperationException("CAD_COMMAND_ALREADY_APPLIED");
            // The state is set before the token is cancelled, so the computing path's catch sees
            // Cancelled and keeps it.
            _state = CadCommandDraftState.Cancelled;
            _status = "CANCELLED";
            _active?.Cancel();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Cancels a computing preview and waits for its native completion handshake.</summary>
    public async Task CancelAsync()
    {
        Task completion;
        // The task is captured before Cancel because the preview's finally block clears
        // _completion. With nothing computing, the await completes at once.
        lock (_sync) completion = _completion?.Task ?? Task.CompletedTask;
        // If the draft was already applied, Cancel throws here and nothing is awaited.
        Cancel();
        await completion.ConfigureAwait(false);
    }
}
