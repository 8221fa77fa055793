/*
 * Keeps a workspace of build plates holding mesh objects and their dependent features (modifiers,
 * seam anchors, surface marks, face paints and groups). Item and selection state is reached
 * through the active plate that _activePlateId picks. Copy filters a clone of the active plate
 * down to the selection and duplicates meshes on a background task. Paste appends that clone to a
 * staging workspace from PrepareCandidateAsync and commits it with CommitLoad, shifting each paste
 * further in X and Y. Colour parts are derived from face paints, and each remap checks for a no-op
 * before recording an undo state and rewriting paints.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml.Linq;
using TorviNia.Core;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Filtered clone of the active plate from the last copy; it is set to null at the start of
    /// every copy, so a rejected, empty or cancelled copy leaves nothing to paste.
    /// </summary>
    private WorkspacePlate? _clipboard;
    /// <summary>
    /// Number of pastes committed since the last copy; paste n is shifted by 5 × n, so the first
    /// lands at +5 and the second at +10.
    /// </summary>
    private int _pasteSequence;
    private const long MaximumStlBytes = 512L * 1024 * 1024; // 512 MiB
    private const int MaximumPreviewTriangles = 12_000;
    private const int DirectExportTriangleThreshold = 250_000;
    private const int MaximumHistoryStates = 100;
    /// <summary>
    /// Checked in AppendClipboard against the item count summed over all plates, not just the
    /// active one.
    /// </summary>
    private const int MaximumObjects = 256;
    private const int MaximumPlates = 32;
    /// <summary>
    /// Together with the next three limits, this is checked per plate when pasting; the face-paint
    /// limit is also checked by RemapMainPart, which returns CapacityReached instead of throwing.
    /// </summary>
    private const int MaximumModifiersPerPlate = 256;
    private const int MaximumSeamAnchorsPerPlate = 256;
    private const int MaximumSurfaceMarksPerPlate = 128;
    private const int MaximumFacePaintsPerPlate = 100_000;
    /// <summary>
    /// The constructor seeds this with one plate, and ActivePlate looks up its entry by
    /// _activePlateId.
    /// </summary>
    private readonly List<WorkspacePlate> _plates;
    private WorkspaceObjectCollisionAnalyzer _collisionAnalyzer;
    /// <summary>
    /// Non-null while an interactive edit is open; copying and colour remapping refuse to run until
    /// it is committed or cancelled.
    /// </summary>
    private WorkspaceHistoryState? _interactiveStartState;
    private Guid _activePlateId;
    private readonly ModelLoadPolicy _loadPolicy;
    private const double OverhangAngleToleranceDegrees = 0.5;
    private const double OverhangWeldScale = 10_000.0;
    private const double SelfSupportingStripWidth = 0.40;
    private const double BridgeMaximumWidth = 6.0;
    private const double BridgeHorizontalNormalZ = -0.999;
    private const double BridgeMinimumAnchoredRatio = 0.99;
    private const double BridgeWallDrop = 0.001;
    private ModelWorkspaceService? _validationWorkspace;
    private WorkspaceValidationIdentity? _checkpointIdentity;
    private ModelWorkspaceSnapshot? _checkpointSnapshot;
    private QuickPrintGeometryAnalysis? _checkpointGeometry;

    /// <summary>
    /// Loads the project archive asynchronously, then runs the conversion on the thread pool
    /// without updating mesh bounds; the same token cancels both stages.
    /// </summary>
    public static async Task<CadDocument> ReadCadThreeMfAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        var state = await WorkspaceProjectArchive.LoadAsync(path, cancellationToken).ConfigureAwait(false);
        return await Task.Run(
            () => ToCadDocument(state, updateMeshBounds: false, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    public bool HasCopiedObjects
    {
        get
        {
            // A null clipboard fails the property pattern, so this is false both before any copy
            // and after a copy that selected nothing.
            return _clipboard?.Items is { Count: > 0 };
        }
    }

    public async Task CopySelectionAsync(CancellationToken cancellationToken = default)
    {
        _clipboard = null;
        _pasteSequence = 0;
        cancellationToken.ThrowIfCancellationRequested();
        // The clipboard was already cleared above, so rejecting here during an interactive edit
        // also discards any previous copy.
        if (_interactiveStartState is not null) throw new InvalidOperationException("请先完成当前编辑。");
        var selected = _selectedObjectIds.ToHashSet();
        var source = ActivePlate.Clone();
        // Works on a clone so the live plate is untouched; if no selected item remains, the method
        // returns with the clipboard still null.
        source.Items.RemoveAll(item => !selected.Contains(item.Id));
        if (source.Items.Count == 0) return;
        // Dependent features survive only when their parent object is selected, so every
        // ParentObjectId in the clipboard maps to a copied item.
        source.Modifiers.RemoveAll(item => !selected.Contains(item.ParentObjectId));
        source.SeamAnchors.RemoveAll(item => !selected.Contains(item.ParentObjectId));
        source.SurfaceMarks.RemoveAll(item => !selected.Contains(item.ParentObjectId));
        source.FacePaints.RemoveAll(item => !selected.Contains(item.ParentObjectId));
        // A group is kept only if all of its members are selected, which is what lets paste
        // translate every member id; a group with no members passes All and is kept.
        source.Groups.RemoveAll(item => !item.MemberObjectIds.All(selected.Contains));
        _clipboard = await Task.Run(() =>
        {
            // Size estimate per item: 256 + 64 per vertex + 4 per index. For example, 1,000
            // vertices and 6,000 indices give 256 + 64,000 + 24,000 = 88,256. The sum is checked,
            // so overflow throws instead of wrapping.
            var copiedBytes = source.Items.Sum(item =>
                checked(256L + 64L * item.Mesh.Vertices.Length + 4L * item.Mesh.TriangleIndices.Length));
            // The estimate goes to the load policy before any mesh is duplicated.
            _loadPolicy.EnsureAvailable(copiedBytes);
            for (var index = 0; index < source.Items.Count; index++)
            {
                var item = source.Items[index];
                // The clone's items are replaced with CreateWritableCopy meshes and freshly built
                // override dictionaries, not the plate's own instances.
                source.Items[index] = item with
                {
                    Mesh = item.Mesh.CreateWritableCopy(cancellationToken: cancellationToken),
                    SlicingOverrides = CopySortedOverrides(item.SlicingOverrides)
                };
            }
            for (var index = 0; index < source.Modifiers.Count; index++)
                source.Modifiers[index] = source.Modifiers[index] with
                {
                    SlicingOverrides = CopySortedOverrides(source.Modifiers[index].SlicingOverrides)
                };
            // ToArray gives each clipboard group its own member array, separate from the one on
            // the live plate.
            for (var index = 0; index < source.Groups.Count; index++)
                source.Groups[index] = source.Groups[index] with
                {
                    MemberObjectIds = source.Groups[index].MemberObjectIds.ToArray()
                };

            // If cancellation arrives here the task throws, nothing is assigned, and _clipboard
            // stays null from the start of the method.
            cancellationToken.ThrowIfCancellationRequested();
            return source;
        }, cancellationToken);
    }

    /// <summary>
    /// The work runs on a staging workspace, and the sequence is stored only after CommitLoad
    /// succeeds, so a failed or cancelled paste reuses the same offset next time.
    /// </summary>
    public async Task PasteSelectionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_clipboard?.Items is not { Count: > 0 }) return;
        // Captures the clipboard reference so the staged delegate works on the plate that existed
        // when paste began.
        var source = _clipboard;
        // Checked increment: a counter at int.MaxValue throws rather than wrapping to a negative
        // offset.
        var sequence = checked(_pasteSequence + 1);
        var offset = 5.0 * sequence;
        var candidate = await PrepareCandidateAsync(delegate (ModelWorkspaceService staging, CancellationToken token)
        {
            return Task.Run(delegate
            {
                staging.AppendClipboard(source, offset, token);
            }, token);
        }, cancellationToken);
        CommitLoad(candidate, cancellationToken);
        _pasteSequence = sequence;
    }

    /// <summary>
    /// All capacity checks run before anything is added, so a paste that would exceed a limit
    /// throws and leaves the staging workspace untouched.
    /// </summary>
    private void AppendClipboard(WorkspacePlate source, double offset, CancellationToken cancellationToken)
    {
        // Counts objects on every plate plus the clipboard items; for example, 250 existing
        // objects and 7 copied gives 257, which exceeds 256 and throws.
        if (_plates.Sum(plate => plate.Items.Count) + source.Items.Count > MaximumObjects)
            throw new InvalidOperationException($"粘贴后对象数超过 {MaximumObjects} 个上限。");
        EnsureArrayFeatureCapacity(ActivePlate.Modifiers.Count, source.Modifiers.Count, 1, MaximumModifiersPerPlate, "修改器");
        EnsureArrayFeatureCapacity(ActivePlate.SeamAnchors.Count, source.SeamAnchors.Count, 1, MaximumSeamAnchorsPerPlate, "接缝锚点");
        EnsureArrayFeatureCapacity(ActivePlate.SurfaceMarks.Count, source.SurfaceMarks.Count, 1, MaximumSurfaceMarksPerPlate, "表面标记");
        EnsureArrayFeatureCapacity(ActivePlate.FacePaints.Count, source.FacePaints.Count, 1, MaximumFacePaintsPerPlate, "逐面标签");
        // Gives each copied item a new Guid; this map also reparents features and rewrites group
        // members below.
        var ids = source.Items.ToDictionary(item => item.Id, _ => Guid.NewGuid());
        foreach (var item in source.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var overrides = CopySortedOverrides(item.SlicingOverrides);
            // If several seam anchors share a parent, each loop pass overwrites the two keys, so
            // the last anchor wins. Round-trip format with the invariant culture keeps the shifted
            // coordinates exact and locale-independent.
            foreach (var sourceSeam in source.SeamAnchors.Where(seam => seam.ParentObjectId == item.Id))
            {
                overrides["z_seam_x"] = (sourceSeam.X + offset).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                overrides["z_seam_y"] = (sourceSeam.Y + offset).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            // The item moves by offset in X and Y only, with its cached transformed bounds reset
            // to default before it goes through WithExactTransformedBounds. For example, with
            // offset 10, (20, 30) becomes (30, 40).
            _items.Add(WithExactTransformedBounds(item with
            {
                Id = ids[item.Id],
                Transform = item.Transform with { PositionX = item.Transform.PositionX + offset, PositionY = item.Transform.PositionY + offset },
                SlicingOverrides = overrides,
                TransformedBoundsCache = default
            }));
        }

        // Modifier bounds are shifted by the same X/Y offset and not in Z, so they stay aligned
        // with their moved parent.
        ActivePlate.Modifiers.AddRange(source.Modifiers.Select(item => item with
        {
            Id = Guid.NewGuid(),
            ParentObjectId = ids[item.ParentObjectId],
            Bounds = TranslateBounds(item.Bounds, offset, offset, 0),
            SlicingOverrides = CopySortedOverrides(item.SlicingOverrides)
        }));
        // Anchors move by the same offset that was written into the parent's z_seam overrides
        // above, so the two stay consistent.
        ActivePlate.SeamAnchors.AddRange(source.SeamAnchors.Select(item => item with
        {
            Id = Guid.NewGuid(),
            ParentObjectId = ids[item.ParentObjectId],
            X = item.X + offset,
            Y = item.Y + offset
        }));
        ActivePlate.SurfaceMarks.AddRange(source.SurfaceMarks.Select(item => item with
        {
            Id = Guid.NewGuid(),
            ParentObjectId = ids[item.ParentObjectId],
            Position = TranslatePoint(item.Position, offset, offset, 0)
        }));
        // Face paints are only reparented: they refer to triangle indices of the copied mesh,
        // which the move does not change.
        ActivePlate.FacePaints.AddRange(source.FacePaints.Select(item => item with
        {
            Id = Guid.NewGuid(),
            ParentObjectId = ids[item.ParentObjectId]
        }));
        // Every member id is in the map because copy keeps only groups whose members were all
        // selected.
        ActivePlate.Groups.AddRange(source.Groups.Select(item => item with
        {
            Id = Guid.NewGuid(),
            MemberObjectIds = item.MemberObjectIds.Select(id => ids[id]).ToArray()
        }));
        // The setter clears the selection and selects only the last pasted item. The union
        // afterwards then makes the selection exactly the pasted objects, so the two lines must
        // stay in this order.
        _selectedObjectId = ids[source.Items[^1].Id];
        _selectedObjectIds.UnionWith(ids.Values);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>Lists the object's color parts: its main body plus its
    /// named parts, each with its currently resolved extruder, and the manual
    /// extruder slots painted on it.</summary>
    public IReadOnlyList<WorkspaceColorPart> GetColorParts(Guid objectId)
    {
        // Returns an empty list when the object is not on the active plate.
        var item = _items.FirstOrDefault(candidate => candidate.Id == objectId);
        if (item is null) return Array.Empty<WorkspaceColorPart>();

        var mainCount = item.Mesh.TriangleIndices.Length / 3;
        var objectExtruder = ObjectExtruderOrDefault(item);
        int? mainAssignment = null;
        // Maps each triangle to its last material paint in list order; later paints on the same
        // triangle overwrite earlier ones.
        var confined = new Dictionary<int, WorkspaceFacePaint>();
        foreach (var paint in MaterialPaintsOf(objectId)) confined[paint.TriangleIndex] = paint;
        var namedPaints = new Dictionary<string, int>(StringComparer.Ordinal);
        var manualSlots = new SortedSet<int>();
        // The last "main" paint sets the main extruder, and each named key keeps its last
        // extruder. Paints with no part and a positive extruder become manual slots.
        foreach (var paint in MaterialPaintsOf(objectId))
        {
            if (paint.Part == "main") mainAssignment = paint.ExtruderIndex;
            else if (paint.Part is { } key) namedPaints[key] = paint.ExtruderIndex;
            else if (paint.ExtruderIndex > 0) manualSlots.Add(paint.ExtruderIndex);
        }

        // Starts main at the triangles with no material paint; for example, 100 triangles with 10
        // distinct painted ones gives 90.
        var mainUnpainted = mainCount - confined.Count;
        var namedChanged = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var manualChanged = manualSlots.ToDictionary(slot => slot, _ => 0);
        // Tallies each painted triangle by its winning paint. A "main" paint, or a part-less paint
        // on extruder 0, counts back to main; otherwise it counts for its named key or its manual
        // slot.
        foreach (var paint in confined.Values)
        {
            if (paint.Part == "main"
                || paint.Part is null && paint.ExtruderIndex == 0) mainUnpainted++;
            else if (paint.Part is { } key) namedChanged[key] = namedChanged.GetValueOrDefault(key) + 1;
            else manualChanged[paint.ExtruderIndex] += 1;
        }

        // Main always comes first, using its own paint's extruder if one exists and the object's
        // resolved extruder otherwise.
        var parts = new List<WorkspaceColorPart>
        {
            new(WorkspaceColorPartKind.Main, "main",
                mainAssignment ?? objectExtruder, mainUnpainted)
        };
        // Named parts in ordinal key order; parts with no painted triangle are omitted.
        foreach (var (key, count) in namedChanged.Where(entry => entry.Value > 0))
            parts.Add(new WorkspaceColorPart(
                WorkspaceColorPartKind.Named, key, namedPaints[key], count));
        // Manual slots, ascending. Zero-count slots are
        // omitted: a slot whose every painted triangle left this part has
        // nothing written for it.
        foreach (var (slot, count) in manualChanged.Where(entry => entry.Value > 0)
                     .OrderBy(entry => entry.Key))
            parts.Add(new WorkspaceColorPart(WorkspaceColorPartKind.Manual, null, slot, count));
        return parts;
    }

    /// <summary>Remaps one part's paints to the project extruder with the same
    /// index, which therefore never creates a slot. A part whose paints already
    /// equal the target is a <see cref="WorkspaceColorPartRemapResult.Unchanged"/>
    /// success that mints no history state.</summary>
    public WorkspaceColorPartRemapResult RemapColorPart(
        Guid objectId, WorkspaceColorPart part, int targetExtruderIndex)
    {
        ArgumentNullException.ThrowIfNull(part);
        // Only extruder indices 0 through 15 are accepted.
        if (targetExtruderIndex is < 0 or > 15)
            throw new ArgumentOutOfRangeException(nameof(targetExtruderIndex));
        if (_interactiveStartState is not null)
            throw new InvalidOperationException("必须先提交或取消当前交互式编辑。");

        var item = _items.FirstOrDefault(candidate => candidate.Id == objectId)
                   ?? throw new ArgumentException("对象不在当前平台。", nameof(objectId));
        // Dispatches on the part kind. A named part without a key is rejected before any work is
        // done.
        return part.Kind switch
        {
            WorkspaceColorPartKind.Main
                => RemapMainPart(item, targetExtruderIndex),
            WorkspaceColorPartKind.Named
                => RemapNamedPart(objectId, part.Part
                                            ?? throw new ArgumentException("命名部件缺少部件键。", nameof(part)),
                    targetExtruderIndex),
            WorkspaceColorPartKind.Manual
                => RemapManualSlot(objectId, part.ExtruderIndex, targetExtruderIndex),
            _ => throw new ArgumentOutOfRangeException(nameof(part))
        };
    }

    private WorkspaceColorPartRemapResult RemapNamedPart(Guid objectId, string partKey, int target)
    {
        // Rejected because "main" paints belong to the main part, not to a named part.
        if (partKey == "main")
            throw new ArgumentException("主体不是命名部件。", nameof(partKey));
        // Returns Unchanged, with no undo state, unless at least one of the part's material paints
        // differs from the target.
        if (!ActivePlate.FacePaints.Any(paint
                => paint.ParentObjectId == objectId
                   && paint.Part == partKey
                   && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder
                   && paint.ExtruderIndex != target))
            return WorkspaceColorPartRemapResult.Unchanged;

        // The undo snapshot is taken before the first write, so one undo restores the whole remap.
        RecordUndoState();
        for (var index = 0; index < ActivePlate.FacePaints.Count; index++)
        {
            var paint = ActivePlate.FacePaints[index];
            if (paint.ParentObjectId == objectId && paint.Part == partKey
                                                 && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
                ActivePlate.FacePaints[index] = paint with { ExtruderIndex = target };
        }

        return WorkspaceColorPartRemapResult.Remapped;
    }

    private WorkspaceColorPartRemapResult RemapManualSlot(Guid objectId, int source, int target)
    {
        // Manual slots are 1 to 15; slot 0 is the main body.
        if (source is < 1 or > 15)
            throw new ArgumentOutOfRangeException(nameof(source));
        if (source == target || !ActivePlate.FacePaints.Any(paint
                => paint.ParentObjectId == objectId && paint.Part == null
                                                    && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder
                                                    && paint.ExtruderIndex == source))
            return WorkspaceColorPartRemapResult.Unchanged;

        RecordUndoState();
        // Remapping to 0 deletes the slot's paints, so those triangles become unpainted and count
        // toward main again in GetColorParts.
        if (target == 0)
        {
            ActivePlate.FacePaints.RemoveAll(paint
                => paint.ParentObjectId == objectId && paint.Part == null
                                                    && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder
                                                    && paint.ExtruderIndex == source);
            return WorkspaceColorPartRemapResult.Remapped;
        }

        for (var index = 0; index < ActivePlate.FacePaints.Count; index++)
        {
            var paint = ActivePlate.FacePaints[index];
            if (paint.ParentObjectId == objectId && paint.Part == null
                                                 && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder
                                                 && paint.ExtruderIndex == source)
                ActivePlate.FacePaints[index] = paint with { ExtruderIndex = target };
        }

        return WorkspaceColorPartRemapResult.Remapped;
    }

    /// <summary>
    /// Has two outcomes. Targeting the object's own extruder clears every non-main material paint
    /// and sets the remaining "main" paints to it. Any other target repaints every material paint
    /// and adds whole-face paints for triangles that lack one.
    /// </summary>
    private WorkspaceColorPartRemapResult RemapMainPart(WorkspaceItem item, int target)
    {
        var confined = MaterialPaintsOf(item.Id)
            .Where(paint => paint.Part != "main")
            .ToArray();
        // Unchanged only when no named or manual paints exist and every material paint already
        // uses the target.
        if (target == ObjectExtruderOrDefault(item))
        {
            if (confined.Length == 0 && MaterialPaintsOf(item.Id).All(paint => paint.ExtruderIndex == target))
                return WorkspaceColorPartRemapResult.Unchanged;
            RecordUndoState();
            // Removes named and manual material paints alike, so the whole object falls back to
            // the target.
            ActivePlate.FacePaints.RemoveAll(paint
                => paint.ParentObjectId == item.Id && paint.Part != "main"
                                                   && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder);
            for (var index = 0; index < ActivePlate.FacePaints.Count; index++)
            {
                var paint = ActivePlate.FacePaints[index];
                if (paint.ParentObjectId == item.Id && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
                    ActivePlate.FacePaints[index] = paint with { ExtruderIndex = target };
            }
            return WorkspaceColorPartRemapResult.Remapped;
        }

        // An untouched triangle must gain a whole-face paint, while an existing
        // subdividing or banded paint already pins its top-level face and its
        // extruder is simply remapped.
        var covered = MaterialPaintsOf(item.Id)
            .Where(paint => paint.SubdivisionPath.Length == 0 && paint.HeightBand is null)
            .Select(paint => paint.TriangleIndex)
            .ToHashSet();
        // For example, with 4 triangles and a whole-face paint only on triangle 2, the new faces
        // are 0, 1 and 3.
        var triangles = item.Mesh.TriangleIndices.Length / 3;
        var newFaces = Enumerable.Range(0, triangles).Where(triangle => !covered.Contains(triangle)).ToArray();
        if (newFaces.Length == 0 && MaterialPaintsOf(item.Id).All(paint => paint.ExtruderIndex == target))
            return WorkspaceColorPartRemapResult.Unchanged;
        // Checked before RecordUndoState, so reaching the cap leaves no history state and changes
        // nothing.
        if (ActivePlate.FacePaints.Count + newFaces.Length > MaximumFacePaintsPerPlate)
            return WorkspaceColorPartRemapResult.CapacityReached;

        RecordUndoState();
        // Every material paint of the object, including named and manual ones, is set to the
        // target before the new faces are added.
        for (var index = 0; index < ActivePlate.FacePaints.Count; index++)
        {
            var paint = ActivePlate.FacePaints[index];
            if (paint.ParentObjectId == item.Id
                && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder)
                ActivePlate.FacePaints[index] = paint with { ExtruderIndex = target };
        }

        ActivePlate.FacePaints.InsertRange(0, newFaces.Select(triangle => new WorkspaceFacePaint(
            Guid.NewGuid(), item.Id, WorkspaceFacePaintKind.MaterialExtruder, triangle, target)));
        return WorkspaceColorPartRemapResult.Remapped;
    }

    /// <summary>
    /// Lazy query over the active plate's live list; each enumeration re-reads the current paints.
    /// </summary>
    private IEnumerable<WorkspaceFacePaint> MaterialPaintsOf(Guid objectId)
    {
        return ActivePlate.FacePaints.Where(paint
            => paint.ParentObjectId == objectId && paint.Kind == WorkspaceFacePaintKind.MaterialExtruder);
    }

    /// <summary>
    /// Only InvalidOperationException falls back to 0; any other exception from the resolver
    /// propagates.
    /// </summary>
    private static int ObjectExtruderOrDefault(WorkspaceItem item)
    {
        try
        {
            return ResolveObjectExtruderIndex(item);
        }
        catch (InvalidOperationException)
        {
            // An unresolvable object extruder is a validation diagnostic, not a
            // picker failure; list its parts against the default instead.
            return 0;
        }
    }

    /// <summary>
    /// Keyed by mesh instance. A ConditionalWeakTable does not keep its keys alive, so a cached
    /// topology can be collected together with its mesh.
    /// </summary>
    private readonly ConditionalWeakTable<CadMeshData, FaceTopology> _faceTopologies = new();
    private readonly ConditionalWeakTable<CadMeshData, WorkspaceMeshTopology> _meshTopologies = new();
    private readonly object _meshTopologySync = new();
    private WorkspaceBuildVolumeViolationAnalyzer _buildVolumeViolationAnalyzer = new();
    private readonly List<WorkspaceHistoryState> _undoHistory = [];
    private readonly List<WorkspaceHistoryState> _redoHistory = [];
    private BuildVolume _buildVolume = BuildVolume.Default;
    private WorkspaceSourceMeshCache _sourceMeshCache = new();
    /// <summary>
    /// These single-count semaphores each let only one caller at a time into face-topology
    /// preparation, project saving and validation.
    /// </summary>
    private readonly SemaphoreSlim _faceTopologyPreparation = new(1, 1);
    private readonly SemaphoreSlim _projectSaveGate = new(1, 1);
    private readonly WorkspaceProjectModelCache _projectModelCache = new();
    private readonly SemaphoreSlim _validationGate = new(1, 1);

    /// <summary>
    /// Uses a default load policy when none is given and shares it with the collision analyzer.
    /// Starts with a single empty plate named "Plate 1" as the active one.
    /// </summary>
    public ModelWorkspaceService(ModelLoadPolicy? loadPolicy = null)
    {
        _loadPolicy = loadPolicy ?? new();
        _collisionAnalyzer = new(_loadPolicy);
        var first = CreateEmptyPlate("Plate 1");
        _plates = [first];
        _activePlateId = first.Id;
    }

    /// <summary>The currently displayed Plate. Every historical object/selection
    /// operation uses this compatibility surface until explicit Plate actions
    /// change <see cref="_activePlateId"/>.</summary>
    private WorkspacePlate ActivePlate => _plates.First(plate => plate.Id == _activePlateId);

    /// <summary>
    /// Unlike ActivePlate, an unknown id here throws ArgumentOutOfRangeException rather than
    /// InvalidOperationException from First.
    /// </summary>
    private WorkspacePlate GetPlate(Guid plateId)
        => _plates.FirstOrDefault(plate => plate.Id == plateId)
           ?? throw new ArgumentOutOfRangeException(nameof(plateId), "指定 Plate 不存在。");

    /// <summary>
    /// The active plate's live list, so changing _activePlateId changes what every item operation
    /// here reads and writes.
    /// </summary>
    private List<WorkspaceItem> _items
    {
        get => ActivePlate.Items;
    }
    private Guid? _selectedObjectId
    {
        get => ActivePlate.SelectedObjectId;
        // Replaces the whole multi-selection with the one id, or empties it when set to null;
        // callers adding more ids must do so after setting this.
        set
        {
            ActivePlate.SelectedObjectId = value;
            ActivePlate.SelectedObjectIds.Clear();
            if (value is { } id) ActivePlate.SelectedObjectIds.Add(id);
        }
    }
    private HashSet<Guid> _selectedObjectIds => ActivePlate.SelectedObjectIds;
    /// <summary>
    /// Looks across every plate, while HasActivePlateObjects checks only the active one.
    /// </summary>
    public bool HasObjects => _plates.Any(plate => plate.Items.Count > 0);

    public bool HasActivePlateObjects => _items.Count > 0;

    public bool CanUndo => _undoHistory.Count > 0;

    public bool CanRedo => _redoHistory.Count > 0;

    public long Revision { get; private set; }
}
