/*
 * Loads STL models and project archives into the plate-based workspace, either straight into live
 * state or through a staged candidate that is committed later. The prepare methods seed a separate
 * staging service from the current state, run the load there, build a display snapshot off the
 * calling thread, and return a candidate stamped with the current revision and active plate.
 * CommitLoad installs the candidate only if that revision and plate are still current. LoadAsync
 * hashes, imports or reuses cached meshes, arranges them, and publishes only if the workspace did
 * not change during its awaits. The remaining methods save and load project archives and manage
 * the plate list.
 */
using System.Security.Cryptography;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
/// <summary>
/// The load runs against the staging service only, so the live workspace is untouched until the
/// returned candidate is passed to CommitLoad.
/// </summary>
public Task<WorkspaceLoadCandidate> PrepareModelsAsync(IReadOnlyList<string> paths, bool replace,
    IProgress<WorkspaceLoadProgress>? progress = null, CancellationToken cancellationToken = default,
    bool keepRelativeLayout = false, IReadOnlyList<string>? objectNames = null) =>
    PrepareCandidateAsync((staging, token) => staging.LoadAsync(paths, replace, progress, token,
        keepRelativeLayout, objectNames), cancellationToken);

/// <summary>
/// The staging callback can only return a Task, so the project's properties are captured in a local
/// variable. The candidate is then rebuilt with them, replacing the empty dictionary that
/// PrepareCandidateAsync puts in its state.
/// </summary>
public async Task<WorkspaceLoadCandidate> PrepareProjectAsync(string path,
    CancellationToken cancellationToken = default)
{
    IReadOnlyDictionary<string, string>? properties = null;
    WorkspaceLoadCandidate candidate = await PrepareCandidateAsync(async (staging, token) =>
        properties = await staging.LoadProjectWithPropertiesAsync(path, token).ConfigureAwait(false),
        cancellationToken).ConfigureAwait(false);
    return new WorkspaceLoadCandidate(this, candidate.Revision, candidate.Plate,
        candidate.State with { Properties = properties }, candidate.Snapshot, candidate.Collisions,
        candidate.Violations);
}

private async Task<WorkspaceLoadCandidate> PrepareCandidateAsync(
    Func<ModelWorkspaceService, CancellationToken, Task> prepare, CancellationToken cancellationToken)
{
    // Revision and active plate are read before any await; CommitLoad compares against these
    // values to reject a candidate prepared from a workspace that has since changed.
    long revision = Revision;
    Guid plate = _activePlateId;
    // The staging service shares the build volume and the source mesh cache with this one, and
    // starts from the captured state, so appending loads are arranged against the existing items.
    ModelWorkspaceService staging = new(_loadPolicy);
    staging._buildVolume = _buildVolume;
    staging._sourceMeshCache = _sourceMeshCache;
    staging.RestoreState(CaptureState());
    await prepare(staging, cancellationToken).ConfigureAwait(false);
    // Reserve display geometry for the capped active-plate workload before the
    // background display pass runs.
    int displayTriangles = (int)Math.Min(300_000L, staging.ActivePlate.Items.Sum(
        item => item.Mesh.TriangleIndices.Length / 3L));
    staging._loadPolicy.EnsureAvailable(ModelLoadPolicy.EstimateDisplayStagingBytes(displayTriangles), 0);
    ModelWorkspaceSnapshot snapshot = await Task.Run(
        staging.CreateDisplaySnapshot, cancellationToken).ConfigureAwait(false);
    // The token passed to Task.Run only stops a task that has not started, so cancellation is
    // checked again after the snapshot is built.
    cancellationToken.ThrowIfCancellationRequested();
    // Resource failures are recorded on overlap entries rather than thrown. The first one found is
    // rethrown so that no candidate is produced from a failed display pass.
    var displayFailure = snapshot.ObjectOverlaps.FirstOrDefault(overlap =>
        overlap.ResourceFailure is not null)?.ResourceFailure;
    if (displayFailure is not null) throw displayFailure;
    // The candidate carries cloned plates, an empty property map and the staging analyzers so that
    // CommitLoad can install them as they are.
    return new WorkspaceLoadCandidate(this, revision, plate, new WorkspaceProjectState(
        staging._buildVolume, staging._plates.Select(item => item.Clone()).ToArray(),
        staging._activePlateId, new Dictionary<string, string>()),
        snapshot, staging._collisionAnalyzer, staging._buildVolumeViolationAnalyzer);
}

public void CommitLoad(WorkspaceLoadCandidate candidate,
    CancellationToken cancellationToken = default)
{
    ArgumentNullException.ThrowIfNull(candidate);
    cancellationToken.ThrowIfCancellationRequested();
    // A candidate is rejected if another service created it, if it was already committed, or if an
    // edit or a plate switch has happened since it was prepared.
    if (!ReferenceEquals(candidate.Owner, this) || candidate.Committed ||
        candidate.Revision != Revision || candidate.Plate != _activePlateId)
        throw new InvalidOperationException("模型载入候选已过期或已提交，请重新加载。");
    RecordUndoState();
    _plates.Clear();
    // The plates are cloned again, so later edits to the live workspace never reach the
    // candidate's state. Committed is set last, so a candidate that threw earlier stays
    // uncommitted.
    _plates.AddRange(candidate.State.Plates.Select(plate => plate.Clone()));
    _activePlateId = candidate.State.ActivePlateId;
    _buildVolume = candidate.State.BuildVolume;
    _collisionAnalyzer = candidate.Collisions;
    _buildVolumeViolationAnalyzer = candidate.Violations;
    candidate.Committed = true;
}

public Task LoadAsync(
    IReadOnlyList<string> paths,
    bool replace = true,
    CancellationToken cancellationToken = default) =>
    LoadAsync(paths, replace, null, cancellationToken);

public async Task LoadAsync(
    IReadOnlyList<string> paths,
    bool replace,
    IProgress<WorkspaceLoadProgress>? progress,
    CancellationToken cancellationToken = default,
    bool keepRelativeLayout = false,
    IReadOnlyList<string>? objectNames = null)
{
    ArgumentNullException.ThrowIfNull(paths);
    if (paths.Count == 0) throw new ArgumentException(
        "At least one STL path is required.", nameof(paths));
    // Names are matched to paths by index, so the two counts must agree.
    if (objectNames is not null && objectNames.Count != paths.Count)
        throw new ArgumentException("对象名数量必须与文件数量一致。", nameof(objectNames));
    const int maximumObjects = 256;
    // Existing items count toward the 256 limit only when appending. For example, 200 existing
    // items plus 60 new paths throws with replace false but passes with replace true.
    if (paths.Count + (replace ? 0 : _items.Count) > maximumObjects)
        throw new InvalidDataException($"工作区对象数量超过 {maximumObjects}。");
    long startRevision = Revision;
    Guid startPlate = _activePlateId;
    var loaded = new List<WorkspaceItem>();
    foreach (string path in paths)
    {
        // Each file must exist, have an .stl extension in any letter case, and be between 1 byte
        // and MaximumStlBytes long.
        string fullPath = Path.GetFullPath(path);
        var info = new FileInfo(fullPath);
        if (!info.Exists || !info.Extension.Equals(
            ".stl", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("STL model was not found.", fullPath);
        long fileBytes = info.Length;
        if (fileBytes <= 0 || fileBytes > MaximumStlBytes)
            throw new InvalidDataException("STL 文件大小不在允许范围内。");
        int fileIndex = loaded.Count + 1;
        progress?.Report(new WorkspaceLoadProgress("Reading", fileIndex, paths.Count, 0, info.Length));
        await using FileStream stream = new(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan);
        // The progress callback updates displayStaging, and the importer's memory check reads it.
        // The budget check therefore includes a display estimate for the triangles reported so
        // far. That estimate uses the total triangle count when known, or else the completed
        // count.
        long displayStaging = 0;
        var importProgress = new InlineProgress<StlMeshImportProgress>(value =>
        {
            int reservedTriangles = WorkspaceModelProcessor.IsEnabled
                ? Math.Min(1_200_000, value.TotalTriangles ?? value.CompletedTriangles)
                : value.TotalTriangles ?? value.CompletedTriangles;
            displayStaging = ModelLoadPolicy.EstimateDisplayStagingBytes(
                reservedTriangles);
            progress?.Report(new WorkspaceLoadProgress(
                "Parsing", fileIndex, paths.Count, value.CompletedBytes, value.TotalBytes));
        });
        // The digest of the whole file is the cache key. The stream is rewound because hashing
        // reads it to the end.
        byte[] firstHash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        string firstDigest = Convert.ToHexString(firstHash);
        stream.Position = 0;
        CadMeshData mesh;
        // A cache hit skips parsing, but it still checks the memory budget for the display staging
        // of that mesh, capped at 1,200,000 triangles when the processor is enabled.
        if (_sourceMeshCache.TryGet(firstDigest, out CadMeshData? cached) && cached is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _loadPolicy.EnsureAvailable(0, ModelLoadPolicy.EstimateDisplayStagingBytes(
                WorkspaceModelProcessor.IsEnabled
                    ? Math.Min(1_200_000, cached.TriangleIndices.Length / 3)
                    : cached.TriangleIndices.Length / 3));
            mesh = cached;
            progress?.Report(new WorkspaceLoadProgress(
                "Cached", fileIndex, paths.Count, stream.Length, stream.Length));
        }
        else
        {
            if (WorkspaceModelProcessor.IsEnabled)
            {
                // The processor path imports from the file path with a 300,000-triangle display
                // cap and registers the result under the digest. The other path parses the open
                // stream, limited by the policy's maximum triangle count.
                ProcessedWorkspaceModel processed = await WorkspaceModelProcessor.ImportAsync(
                    fullPath, firstDigest, 300_000, progress, cancellationToken).ConfigureAwait(false);
                mesh = processed.Source;
                WorkspaceDisplayPolicy.RegisterImported(firstDigest, processed, 300_000);
            }
            else mesh = await StlMeshImporter.ImportAsync(
                stream, _loadPolicy.MaximumTriangleCount, importProgress,
                bytes => _loadPolicy.EnsureAvailable(bytes, displayStaging), cancellationToken)
                .ConfigureAwait(false);
            // The file is hashed a second time after import. A different digest means the file
            // changed while it was being read, so the mesh is not cached under a key it may not
            // match.
            stream.Position = 0;
            byte[] verifyHash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            string verifyDigest = Convert.ToHexString(verifyHash);
            if (!string.Equals(firstDigest, verifyDigest, StringComparison.Ordinal))
                throw new IOException("STL 文件在载入过程中发生变化，请重新打开。");
            _sourceMeshCache.Add(firstDigest, mesh);
        }
        ModelBounds bounds;
        progress?.Report(new WorkspaceLoadProgress("Bounds", fileIndex, paths.Count, null, null));
        // Face topology is computed on the thread pool only for meshes of at most 25,000
        // triangles.
        if (mesh.TriangleIndices.Length / 3 <= 25_000)
            await Task.Run(() => GetFaceTopology(mesh, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        // These bounds are in mesh coordinates. Bounds that include the transform are recomputed
        // after arrangement.
        bounds = GetBounds(mesh.Vertices.Select(vertex => vertex.Position), cancellationToken);
        // A supplied name at the same index is used after normalization. If normalization returns
        // null, the file name without its extension is used instead.
        var item = new WorkspaceItem(Guid.NewGuid(),
            NormalizeLoadedObjectName(objectNames?[loaded.Count]) ?? Path.GetFileNameWithoutExtension(
                fullPath), Path.GetFileName(fullPath), mesh, bounds, ModelTransformState.Identity,
            new Dictionary<string, string>(StringComparer.Ordinal));
        loaded.Add(item);
    }
    // keepRelativeLayout places the loaded files as one group. Otherwise they are arranged around
    // the existing items, or around none when replacing.
    if (keepRelativeLayout) ArrangeLoadedGroup(loaded, cancellationToken);
    else ArrangeLoadedItems(loaded, replace ? [] : _items, cancellationToken);
    for (int i = 0; i < loaded.Count; i++)
        loaded[i] = WithExactTransformedBounds(loaded[i], cancellationToken);
    cancellationToken.ThrowIfCancellationRequested();
    // IO, hashing and mesh building may yield. Do not publish through state that can change
    // under another transaction: reload is valid only when the generation is unchanged.
    if (Revision != startRevision || _activePlateId != startPlate)
        throw new InvalidOperationException("加载期间工作区已发生改变，请重新加载模型。");
    // Undo is recorded only after every check has passed, so a failed load leaves no undo entry.
    // Replacing also clears the plate collections that refer to objects.
    RecordUndoState();
    if (replace)
    {
        _items.Clear(); ActivePlate.Groups.Clear();
        ActivePlate.Modifiers.Clear(); ActivePlate.SeamAnchors.Clear();
        ActivePlate.SurfaceMarks.Clear(); ActivePlate.FacePaints.Clear();
    }
    _items.AddRange(loaded);
    // loaded cannot be empty here because at least one path is required, so the last loaded item
    // becomes the selection.
    _selectedObjectId = loaded[^1].Id;
}

public Task SaveProjectAsync(string destinationPath,
    CancellationToken cancellationToken = default) =>
    SaveProjectAsync(destinationPath, new Dictionary<string, string>(StringComparer.Ordinal),
        cancellationToken);

public async Task SaveProjectAsync(string destinationPath,
    IReadOnlyDictionary<string, string> properties,
    CancellationToken cancellationToken = default)
{
    if (!HasObjects)
        throw new InvalidOperationException("模型工作区为空。");
    // Plates, active plate and volume are captured before waiting on the gate, so the file
    // reflects the state at the time of the call even if edits happen while a previous save runs.
    WorkspacePlate[] plates = _plates.Select(plate => plate.Clone()).ToArray();
    Guid activePlate = _activePlateId;
    BuildVolume volume = _buildVolume;

    // The gate lets only one save run at a time. It is released in finally, so a failed or
    // cancelled save does not block later saves.
    await _projectSaveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
        await WorkspaceProjectArchive.SaveAsync(destinationPath, volume, plates, activePlate,
            properties, cancellationToken, _projectModelCache).ConfigureAwait(false);
    }
    finally { _projectSaveGate.Release(); }
}

/// <summary>
/// Same as LoadProjectWithPropertiesAsync, but the returned properties are dropped.
/// </summary>
public async Task LoadProjectAsync(string sourcePath,
    CancellationToken cancellationToken = default) =>
    await LoadProjectWithPropertiesAsync(sourcePath, cancellationToken).ConfigureAwait(false);

public async Task<IReadOnlyDictionary<string, string>?> LoadProjectWithPropertiesAsync(string sourcePath,
    CancellationToken cancellationToken = default)
{
    // The whole archive is read before any state changes, so a failed or cancelled read leaves the
    // workspace and undo history unchanged.
    WorkspaceProjectState state = await WorkspaceProjectArchive.LoadAsync(
        sourcePath, cancellationToken).ConfigureAwait(false);
    cancellationToken.ThrowIfCancellationRequested();
    RecordUndoState();
    _plates.Clear();
    _plates.AddRange(state.Plates.Select(plate => plate.Clone()));
    _activePlateId = state.ActivePlateId;
    _buildVolume = state.BuildVolume;
    // Loaded items come with stored transforms, so their transformed bounds are recomputed to
    // match them.
    RefreshAllTransformedBounds();
    return state.Properties;
}

public Guid AddPlate(string? name = null)
{
    // At most 32 plates are allowed. The new plate becomes active, and its default name is based
    // on its 1-based position.
    if (_plates.Count >= 32) throw new InvalidOperationException("项目最多允许 32 个 Plate。");
    RecordUndoState();
    WorkspacePlate plate = CreateEmptyPlate(NormalizePlateName(name, _plates.Count + 1));
    _plates.Add(plate);
    _activePlateId = plate.Id;
    return plate.Id;
}

public Guid DuplicateActivePlate()
{
    if (_plates.Count >= 32) throw new InvalidOperationException("项目最多允许 32 个 Plate。");
    WorkspacePlate source = ActivePlate;
    RecordUndoState();
    // Each item gets a new id. Every parent reference, selection and group member is remapped
    // through this map so that the copy refers only to its own objects.
    var mapped = source.Items.ToDictionary(item => item.Id, _ => Guid.NewGuid());
    var items = source.Items.Select(item => item with { Id = mapped[item.Id] }).ToArray();
    Guid? selected = source.SelectedObjectId is { } id ? mapped[id] : null;
    // The multi-selection drops ids that are not items, while the single selection and the child
    // entries are looked up directly.
    Guid[] multi = source.SelectedObjectIds.Where(mapped.ContainsKey).Select(id => mapped[id]).ToArray();
    // The override dictionary is copied, so editing the copy's modifiers does not change the
    // source plate.
    WorkspaceModifier[] modifiers = source.Modifiers.Select(modifier => modifier with
    { Id = Guid.NewGuid(), ParentObjectId = mapped[modifier.ParentObjectId],
      SlicingOverrides = new Dictionary<string, string>(modifier.SlicingOverrides, StringComparer.Ordinal) }).ToArray();
    WorkspaceSeamAnchor[] anchors = source.SeamAnchors.Select(anchor => anchor with {
        Id = Guid.NewGuid(), ParentObjectId = mapped[anchor.ParentObjectId] }).ToArray();
    WorkspaceSurfaceMark[] marks = source.SurfaceMarks.Select(mark => mark with {
        Id = Guid.NewGuid(), ParentObjectId = mapped[mark.ParentObjectId] }).ToArray();
    WorkspaceFacePaint[] paints = source.FacePaints.Select(paint => paint with {
        Id = Guid.NewGuid(), ParentObjectId = mapped[paint.ParentObjectId] }).ToArray();
    WorkspaceObjectGroup[] groups = source.Groups.Select(group => new WorkspaceObjectGroup(
        Guid.NewGuid(), group.Name, group.MemberObjectIds.Select(id => mapped[id]).ToArray()))
        .ToArray();
    var plate = new WorkspacePlate(Guid.NewGuid(), NormalizePlateName(source.Name + " Copy",
        _plates.Count + 1), items, selected, modifiers, anchors, marks, paints, multi, groups);
    _plates.Add(plate);
    _activePlateId = plate.Id;
    return plate.Id;
}

public bool SelectPlate(Guid id)
{
    // An unknown id leaves the active plate unchanged. Switching plates records no undo entry.
    if (_plates.All(plate => plate.Id != id)) return false;
    _activePlateId = id;
    return true;
}

public bool DeleteActivePlate()
{
    // The last remaining plate cannot be deleted.
    if (_plates.Count <= 1) return false;
    int index = _plates.FindIndex(plate => plate.Id == _activePlateId);
    RecordUndoState();
    _plates.RemoveAt(index);
    // The plate now at the same index becomes active, or the previous one if the last plate was
    // removed. For example, deleting index 2 of 3 plates selects Min(2, 1) = 1.
    _activePlateId = _plates[Math.Min(index, _plates.Count - 1)].Id;
    return true;
}

public void RenameActivePlate(string name)
{
    ArgumentException.ThrowIfNullOrWhiteSpace(name);
    string normalized = NormalizePlateName(name, _plates.IndexOf(ActivePlate) + 1);
    // The name is normalized with the plate's 1-based position. An ordinal match with the current
    // name returns without recording undo.
    if (string.Equals(ActivePlate.Name, normalized, StringComparison.Ordinal)) return;
    RecordUndoState(); ActivePlate.Name = normalized;
}
}
