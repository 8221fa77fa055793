/*
 * Handles project-level setup for a CAD design session: the read-only state, reference workspace
 * sizing, conversion between coordinate frames, loading new, starter and template documents,
 * project business extensions, and manual or automatic project naming. Most mutating public
 * members call EnsureWritable first. They end by marking the session dirty where needed and
 * raising SessionChanged so listeners refresh. The load helpers reset the whole save baseline: the
 * path, the saved fingerprint, the undo and redo depths and the authoring-context stacks.
 * NewEmptyProject can arm automatic naming, and ResolveAutomaticProjectName later turns the first
 * real geometry into a dated project name.
 */
using System.Text.Json;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession {
    public void SetReadOnly(bool value) {
        // A non-null FormatReadOnlyReason forces the value to true, so this method can never lift
        // a format-imposed read-only state.
        value |= FormatReadOnlyReason is not null;
        // A request that changes nothing returns before the draft check, so it never throws.
        if (IsReadOnly == value) return;
        // Switching modes is refused while any command draft, native draft, template proposal or
        // gesture start document is still open.
        if (_commandDraft is not null || _nativeDraft is not null ||
            _templateProposal is not null || _gestureStartDocument is not null)
            throw new InvalidOperationException("请先完成当前候选。");
        IsReadOnly = value;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureWritable() {
        if (IsReadOnly) throw new InvalidOperationException("当前工程以只读方式打开，不能编辑或保存。");
    }

    /// <summary>
    /// Read-only mode hides undo even when the active editor still has history.
    /// </summary>
    public bool CanUndo => !IsReadOnly && ActiveEditor.HasUndoHistory;

    public bool CanRedo => !IsReadOnly && ActiveEditor.HasRedoHistory;

    public void ConfigureWorkspace(double width, double depth) {
        if (!double.IsFinite(width) || width <= 0d)
            throw new ArgumentOutOfRangeException(nameof(width), "工作区宽度必须是有限的正数。");
        if (!double.IsFinite(depth) || depth <= 0d)
            throw new ArgumentOutOfRangeException(nameof(depth), "工作区深度必须是有限的正数。");
        // The current height is kept, defaulting to 100 when unset and never below 1. For example,
        // width 120.24 and depth 80 give dimensions formatted as 120.2 × 80 × 100.
        var height = Math.Max(_authoringContext.ReferenceWorkspace.Height ?? 100d, 1d);
        // markDirty is false, so resizing the workspace this way does not mark the project as
        // modified.
        ConfigureReferenceWorkspace(new(
            CadReferenceWorkspaceMode.Custom,
            $"自定义 {width:0.#} × {depth:0.#} × {height:0.#} mm",
            width, depth, height), markDirty: false);
    }

    public void ConfigureReferenceWorkspace(CadReferenceWorkspaceSnapshot referenceWorkspace, bool markDirty = true) {
        EnsureWritable();
        ValidateReferenceWorkspace(referenceWorkspace);
        // An equal snapshot returns early, with no dirty flag and no event.
        if (_authoringContext.ReferenceWorkspace == referenceWorkspace) return;
        _authoringContext = _authoringContext with { ReferenceWorkspace = referenceWorkspace };
        // Width and depth are cached only for bounded workspaces. An unbounded snapshot keeps the
        // previous cached size, and bounded snapshots are assumed to carry both values.
        if (referenceWorkspace.IsBounded) {
            _workspaceWidth = referenceWorkspace.Width!.Value;
            _workspaceDepth = referenceWorkspace.Depth!.Value;
        }
        if (markDirty) IsDirty = true;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetLegacyCoordinateInterpretation(CadCoordinateFrame coordinateFrame) {
        // Only the two frames an older project could have meant are accepted.
        if (coordinateFrame is not CadCoordinateFrame.CenteredBuildPlateV1 and
            not CadCoordinateFrame.LegacyPositiveXYV1)
            throw new ArgumentOutOfRangeException(nameof(coordinateFrame));
        // Allowed only while the project still needs its frame confirmed. The choice is stored in
        // the authoring context and marks the project dirty.
        if (!RequiresLegacyCoordinateInterpretation)
            throw new InvalidOperationException("当前项目已经具有明确坐标框架。");
        _authoringContext = _authoringContext with { CoordinateFrame = coordinateFrame };
        IsDirty = true;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool MigrateLegacyPositiveToCentered() {
        // Only a project already confirmed as legacy positive XY can be migrated. Any other frame
        // throws, so the method returns true whenever it returns at all.
        if (_authoringContext.CoordinateFrame is not CadCoordinateFrame.LegacyPositiveXYV1)
            throw new InvalidOperationException("只有已确认的旧正坐标项目可以执行中心坐标迁移。");
        // The old context is captured first so the transform and the undo entry both use the
        // pre-migration frame and reference workspace.
        var previousAuthoring = _authoringContext;
        var transformed = CadCoordinateFrameTransformer.Transform(
            Document, CadCoordinateFrame.LegacyPositiveXYV1,
            CadCoordinateFrame.CenteredBuildPlateV1,
            previousAuthoring.ReferenceWorkspace);
        _authoringContext = previousAuthoring with {
            CoordinateFrame = CadCoordinateFrame.CenteredBuildPlateV1
        };
        // Clearing the path detaches the migrated result from the file it was loaded from.
        ProjectPath = null;
        // The name suffix is added once per loaded project; the load helpers reset this flag.
        if (!_migrationCopyNamed) {
            ProjectName += _documentNames().MigrationSuffix;
            _migrationCopyNamed = true;
        }
        // Committing with a frame undo entry lets undo restore the previous coordinate frame
        // together with the untransformed document.
        Commit(transformed, new CadCoordinateFrameUndoEntry(
            previousAuthoring.CoordinateFrame,
            CadCoordinateFrame.CenteredBuildPlateV1));
        return true;
    }

    public CadDocument CreateOutputDocument(CadCoordinateFrame targetFrame) {
        // When the frames match, the live Document instance is returned. Otherwise a transformed
        // copy is built and session state is left unchanged.
        if (_authoringContext.CoordinateFrame == targetFrame) return Document;
        return CadCoordinateFrameTransformer.Transform(
            Document, _authoringContext.CoordinateFrame, targetFrame,
            _authoringContext.ReferenceWorkspace);
    }

    /// <summary>Resets the editor document to the starter nametag.</summary>
    public void NewNameTag() {
        // Any format read-only reason and the read-only flag are cleared before loading, and the
        // frame is forced to centered while the reference workspace is kept.
        FormatReadOnlyReason = null;
        IsReadOnly = false;
        _authoringContext = _authoringContext with { CoordinateFrame = CadCoordinateFrame.CenteredBuildPlateV1 };
        LoadStarterDocument();
    }

    /// <summary>
    /// Starts a project with mandatory reference space but no object or half-space.
    /// Unlike the historical starter nametag, this creates no CAD operation and no
    /// undo entry; the first human creation becomes the undoable base state.
    /// </summary>
    public void NewEmptyProject(string projectName, bool useAutomaticName = false) {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        // This check covers the gesture editor and command-gesture flag rather than the template
        // proposal checked by SetReadOnly.
        if (_commandDraft is not null || _nativeDraft is not null ||
            _gestureEditor is not null || _isCommandGesture)
            throw new InvalidOperationException("请先完成当前编辑或应用、放弃建模草稿。");
        FormatReadOnlyReason = null;
        IsReadOnly = false;
        // A fresh authoring context carries over only the current reference workspace.
        _authoringContext = CadProjectAuthoringContext.CreateNewProject() with {
            ReferenceWorkspace = _authoringContext.ReferenceWorkspace
        };
        // LoadNewProjectDocument clears the automatic-name flag, so the flag must be set after
        // this call.
        LoadNewProjectDocument(CadDocument.Empty, projectName);
        _automaticProjectNamePending = useAutomaticName;
        _automaticEmptyItemNames.Clear();
        _automaticPartSetNames.Clear();
        _automaticShapeNames.Clear();
        // The names of items created for the empty document are recorded so automatic naming can
        // tell an untouched default item name from one the user typed.
        if (useAutomaticName)
            foreach (var item in Items) _automaticEmptyItemNames[item.Id] = item.Name;
    }

    public JsonElement? GetProjectExtension(string key)
        => _projectBusinessMetadata?.Extensions?.TryGetValue(key, out var value) == true ? value : null;

    public long ProjectExtensionBytes(string? exceptKey = null)
        => _projectBusinessMetadata?.Extensions?
            .Where(pair => !string.Equals(pair.Key, exceptKey, StringComparison.Ordinal))
            .Sum(pair => DesktopProjectArchive.ExtensionCountedBytes(pair.Key, pair.Value)) ?? 0;

    /// <summary>Stores business data without mixing it into CAD document identity, history, or recovery.</summary>
    public void SetProjectExtension(string key, JsonElement? value) {
        EnsureWritable();
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // The dictionary is copied into a new ordinal one, so the previous metadata's dictionary
        // is never modified.
        var extensions = new Dictionary<string, JsonElement>(
            _projectBusinessMetadata?.Extensions ?? new Dictionary<string, JsonElement>(), StringComparer.Ordinal);
        // Clone gives a JsonElement that stays usable after the caller's JsonDocument is disposed.
        if (value is { } annotation) extensions[key] = annotation.Clone();
        else if (!extensions.Remove(key)) return;
        // Metadata is created from the current project name when none exists, and an emptied
        // dictionary is stored as null.
        _projectBusinessMetadata = (_projectBusinessMetadata ??
            new CadProjectBusinessMetadata(ProjectName, null)) with {
            Extensions = extensions.Count == 0 ? null : extensions
        };
        _metadataDirty = true; _metadataRevision++;
        IsDirty = true;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void RenameProject(string name) {
        EnsureWritable();
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Whitespace-only names throw before trimming, so the stored name is never empty.
        ProjectName = name.Trim();
        _projectNameVersion++;
        // A manual rename cancels pending automatic naming, so later geometry cannot overwrite it.
        _automaticProjectNamePending = false;
        _projectBusinessMetadata = (_projectBusinessMetadata ??
            new CadProjectBusinessMetadata(ProjectName, null)) with { Name = ProjectName };
        IsDirty = true;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ResolveAutomaticProjectName() {
        // Runs only while automatic naming is pending.
        if (!_automaticProjectNamePending) return;
        // The first qualifying object is either a mesh with triangles, or a non-scribble shape
        // with positive size on all three axes. A text shape also needs non-blank text.
        var firstGeometry = Document.Objects.FirstOrDefault(item => item.MeshData is { } mesh
            ? mesh.TriangleIndices.Length != 0
            : item.ShapeKind != CadShapeKind.Scribble && item.Transform.Size.X > 0
                && item.Transform.Size.Y > 0 && item.Transform.Size.Z > 0
                && (item.ShapeKind != CadShapeKind.Text || !string.IsNullOrWhiteSpace(item.Text)));
        // With no qualifying geometry, the name stays pending for a later attempt.
        if (firstGeometry is null) return;
        var sourceItem = Document.Items?.FirstOrDefault(value => value.Id == firstGeometry.ItemId);
        var title = sourceItem?.Name ?? firstGeometry.Name;
        // The item name is used unless the item is missing or still carries its recorded automatic
        // name; then the geometry's own name wins.
        var useGeometryTitle = sourceItem is null || sourceItem is not null &&
            _automaticEmptyItemNames.GetValueOrDefault(sourceItem.Id) == title;
        if (useGeometryTitle) title = firstGeometry.Name;
        // Membership in a part set overrides the title with the suite name. A suite name still
        // equal to its generated name falls back to the template stem.
        if (firstGeometry.ItemId is { } itemId &&
            FindPartSetByItem(itemId) is { } partSet) {
            title = partSet.Instance.SuiteName;
            if (_automaticPartSetNames
                    .GetValueOrDefault(partSet.Instance.InstanceId) is { } partSetTemplateName &&
                    partSetTemplateName.GeneratedName == title)
                title = partSetTemplateName.Stem;
            useGeometryTitle = false;
        }
        // A procedural template node whose derived object id matches the geometry overrides again.
        // It is checked last, so it takes precedence over a part set.
        if (Document.Procedural is { } proceduralState &&
            proceduralState.Program.Nodes.FirstOrDefault(node => node.Template is not null &&
                CadProceduralGraph.ObjectId(proceduralState.Program.Id, node.Id, "template_" + node.Id) == firstGeometry.Id) is { } proceduralNode) {
            title = proceduralNode.Name;
            if (_automaticPartSetNames
                    .GetValueOrDefault(proceduralNode.Template!.InstanceId) is { } proceduralTemplateName &&
                    proceduralTemplateName.GeneratedName == title)
                title = proceduralTemplateName.Stem;
            useGeometryTitle = false;
        }
        // Only when the title still comes from the geometry does an unchanged generated shape name
        // become its type name.
        if (useGeometryTitle && _automaticShapeNames
                .TryGetValue(firstGeometry.Id, out var shapeName) &&
                shapeName.GeneratedName == title) title = shapeName.TypeName;
        // The result is the title, a hyphen and the local date as yyyyMMdd.
        ProjectName = $"{title}-{_nameClock.GetLocalNow():yyyyMMdd}";
        _projectNameVersion++;
        _automaticProjectNamePending = false;
        // The tracking maps are cleared because naming resolves only once.
        _automaticEmptyItemNames.Clear();
        _automaticPartSetNames.Clear(); _automaticShapeNames.Clear();
        _projectBusinessMetadata = (_projectBusinessMetadata ??
            new CadProjectBusinessMetadata(ProjectName, null)) with { Name = ProjectName };
    }

    private void LoadStarterDocument() {
        var names = _documentNames();
        var (centerX, centerY) = GetPlatformCenter();
        // The plate is 4 high and centered at z 2, so it rests on z 0. The text is centered at z
        // 5, so its 2-high body sits on the plate top at 4.
        var plate = CadObject.Create(CadShapeKind.Box, names.Plate) with {
            Transform = new CadTransform(new CadVector3(centerX, centerY, 2), CadVector3.Zero, new CadVector3(70, 28, 4)),
            Appearance = new CadAppearance("#56C6D8", 1d, null)
        };
        var label = CadObject.Create(CadShapeKind.Text, names.Text) with {
            Text = "LEO", Transform = new CadTransform(new CadVector3(centerX + 4, centerY, 5), CadVector3.Zero, new CadVector3(36, 12, 2)),
            Appearance = new CadAppearance("#F5B544", 1d, null)
        };
        // The hole cylinder spans z -1 to 7, passing fully through the plate near its left end.
        var hole = CadObject.Create(CadShapeKind.Cylinder, names.Hole) with {
            Role = CadObjectRole.Hole, Transform = new CadTransform(new CadVector3(centerX - 27, centerY, 3), CadVector3.Zero, new CadVector3(6, 6, 8)),
            Appearance = new CadAppearance("#E95F66", .78, null)
        };
        // Only the plate starts selected, and all three objects share one group named after the
        // project.
        var document = new CadDocument([plate, label, hole], new HashSet<Guid> { plate.Id }) {
            Groups = new[] { new CadGroup(Guid.NewGuid(), names.Project, new[] { plate.Id, label.Id, hole.Id }) }
        };
        LoadNewProjectDocument(document, names.Project);
    }

    private void LoadNewProjectDocument(CadDocument document, string projectName) {
        _automaticProjectNamePending = false;
        // An empty document gets a fresh empty item, and anything else goes through legacy
        // migration.
        var editorDocument = document.Objects.Count == 0
            ? CadDesignItemService.CreateEmpty(document)
            : CadDesignItemService.MigrateLegacy(document);
        // When the source had no items and migration produced exactly one, that item is renamed to
        // the item prefix plus 1.
        if (document.Items is null && editorDocument.Items is { Count: 1 } legacyItems)
            editorDocument = editorDocument with {
                Items = [legacyItems[0] with { Name = _documentNames().ItemPrefix + "1" }]
            };
        // The editor document is kept as the empty-template target only when it has no objects.
        _newProjectEmptyTemplateTarget = editorDocument.Objects.Count == 0 ? editorDocument : null;
        ClearItemLocalGeometryCache();
        _editor.LoadDocument(editorDocument);
        // Each load gets a new generation number.
        ProjectLoadGeneration++;
        ClearTemplatePreviewEditor();
        ProjectName = projectName;
        _savedProjectName = ProjectName;
        _projectBusinessMetadata = null; _metadataDirty = false;
        _migrationCopyNamed = false;
        ProjectPath = null;
        RequiresDesktopMigration = false;
        IsDirty = false;
        // The fingerprint of the freshly loaded document becomes the saved baseline, and the
        // history counters and authoring stacks restart from zero.
        _savedDesignFingerprint = DesignFingerprint(Document, null);
        _undoDepth = 0;
        _redoDepth = 0;
        _undoAuthoringContexts.Clear();
        _redoAuthoringContexts.Clear();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadTemplateDocument(string templateName, IReadOnlyList<CadObject> objects) {
        // Works like LoadNewProjectDocument but requires at least one object and selects the first
        // one. It does no empty-item handling and does not clear the local geometry cache.
        _automaticProjectNamePending = false;
        if (objects.Count == 0)
            throw new InvalidOperationException("模板没有生成可编辑对象。");
        _editor.LoadDocument(CadDesignItemService.MigrateLegacy(new CadDocument(objects, new HashSet<Guid> { objects[0].Id })));
        ProjectLoadGeneration++;
        ClearTemplatePreviewEditor();
        ProjectName = templateName;
        _savedProjectName = ProjectName;
        _projectBusinessMetadata = null; _metadataDirty = false;
        _migrationCopyNamed = false;
        ProjectPath = null;
        RequiresDesktopMigration = false;
        IsDirty = false;
        _savedDesignFingerprint = DesignFingerprint(Document, null);
        _undoDepth = 0;
        _redoDepth = 0;
        _undoAuthoringContexts.Clear();
        _redoAuthoringContexts.Clear();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private static List<CadObject> CreateNameTagObjects(double centerX, double centerY, double width, double depth, double height) {
        var plate = CreateObject(CadShapeKind.Box, "挂牌底板", centerX, centerY, width, depth, height);
        // The text is half the plate's width, 42% of its depth, at least 1 high, shifted 6% right,
        // and centered so it sits on the plate. With an 80×30×4 plate, it is 40×12.6×1.8 at z 4.9.
        var text = CreateObject(CadShapeKind.Text, "挂牌文字", centerX + width * .06, centerY, width * .50, depth * .42, Math.Max(1, height * .45)) with {
            Text = "姓名",
            Transform = new CadTransform(new CadVector3(centerX + width * .06, centerY, height + Math.Max(1, height * .45) / 2), CadVector3.Zero, new CadVector3(width * .50, depth * .42, Math.Max(1, height * .45)))
        };
        // For that plate, the hole diameter is max(4, 7.2) = 7.2 at x offset -30.4, and at height
        // 8 it spans z 0 to 8, through the plate.
        var hole = CreateObject(CadShapeKind.Cylinder, "挂孔", centerX - width * .38, centerY, Math.Max(4, depth * .24), Math.Max(4, depth * .24), height * 2) with { Role = CadObjectRole.Hole };
        return [plate, text, hole];
    }

    private static List<CadObject> CreateRecessedBoxObjects(double centerX, double centerY, double width, double depth, double height, string name) {
        var box = CreateObject(CadShapeKind.Box, name, centerX, centerY, width, depth, height);
        // The cavity is inset 2 per side with a minimum size of 1, and its transform is replaced
        // with a center at 0.65×height. For height 20, it spans z 3 to 23, leaving a floor and an
        // open top.
        var cavity = CreateObject(CadShapeKind.Box, name + "内腔", centerX, centerY, Math.Max(1, width - 4), Math.Max(1, depth - 4), Math.Max(1, height)) with {
            Role = CadObjectRole.Hole,
            Transform = new CadTransform(new CadVector3(centerX, centerY, height * .65), CadVector3.Zero, new CadVector3(Math.Max(1, width - 4), Math.Max(1, depth - 4), Math.Max(1, height)))
        };
        return [box, cavity];
    }

    private static List<CadObject> CreateJarObjects(double centerX, double centerY, double width, double depth, double height) {
        var body = CreateObject(CadShapeKind.Cylinder, "罐体", centerX, centerY, width, depth, height);
        // The replacement transform uses the full height centered at height/2+2. For height 40,
        // the cavity spans z 2 to 42, leaving a 2-unit floor.
        var cavity = CreateObject(CadShapeKind.Cylinder, "罐体内腔", centerX, centerY, Math.Max(1, width - 4), Math.Max(1, depth - 4), Math.Max(1, height - 2)) with {
            Role = CadObjectRole.Hole,
            Transform = new CadTransform(new CadVector3(centerX, centerY, height / 2 + 2), CadVector3.Zero, new CadVector3(Math.Max(1, width - 4), Math.Max(1, depth - 4), Math.Max(1, height)))
        };
        return [body, cavity];
    }

    private static List<CadObject> CreateGearObjects(double centerX, double centerY, double width, double teeth, double height) {
        // The tooth count is rounded and clamped, so 5.4 becomes 6 and 200 becomes 120. The width
        // serves as both footprint axes.
        var safeTeeth = Math.Clamp((int)Math.Round(teeth), 6, 120);
        var body = CreateObject(CadShapeKind.StarPrism, "齿轮", centerX, centerY, width, width, height) with {
            PrimitiveParameters = CadPrimitiveParameters.ForShape(CadShapeKind.StarPrism) with { StarPoints = safeTeeth, InnerRadiusRatio = .82 }
        };
        // The bore is at least 3 wide and 2×height tall, so it spans z 0 to 2×height through the
        // gear.
        var bore = CreateObject(CadShapeKind.Cylinder, "中心孔", centerX, centerY, Math.Max(3, width * .18), Math.Max(3, width * .18), height * 2) with { Role = CadObjectRole.Hole };
        return [body, bore];
    }

    private static List<CadObject> CreateCableHolderObjects(double centerX, double centerY, double width, double depth, double height) {
        var objects = new List<CadObject> { CreateObject(CadShapeKind.Box, "理线器底座", centerX, centerY, width, depth, height) };
        // Indices -1, 0 and 1 place three slots at x offsets -0.26, 0 and +0.26 of the width,
        // named 1 to 3. Width 100 gives -26, 0 and 26.
        for (var index = -1; index <= 1; index++)
            objects.Add(CreateObject(CadShapeKind.Cylinder, $"线槽 {index + 2}", centerX + index * width * .26, centerY, Math.Max(3, depth * .28), Math.Max(3, depth * .28), height * 2) with { Role = CadObjectRole.Hole });
        return objects;
    }

    /// <summary>
    /// The center z is half the height, so every created object rests on z 0, with no rotation.
    /// </summary>
    private static CadObject CreateObject(CadShapeKind shapeKind, string name, double centerX, double centerY, double sizeX, double sizeY, double sizeZ)
        => CadObject.Create(shapeKind, name) with {
            Transform = new CadTransform(new CadVector3(centerX, centerY, sizeZ / 2), CadVector3.Zero, new CadVector3(sizeX, sizeY, sizeZ))
        };

    /// <summary>
    /// A null id selects nothing, which clears the selection.
    /// </summary>
    public void Select(Guid? objectId) => Select(objectId is { } value ? [value] : []);

    public void Select(IEnumerable<Guid> objectIds) {
        ArgumentNullException.ThrowIfNull(objectIds);
        ActiveEditor.Select(objectIds);
    }

    /// <summary>Select all entities that belong to one project group.</summary>
    public void SelectGroup(Guid groupId) => ActiveEditor.SelectGroup(groupId);
}
