/*
 * Saves the session's design to disk, loads projects and installs them once the host approves, and
 * sends every document change through Commit or the active-editor helpers. Two editors can be
 * active: the project editor _editor and a disposable template-preview editor. ActiveEditor picks
 * the preview whenever it exists, and each editor keeps its own undo/redo depth counters. The
 * authoring-context stacks are pushed and popped in step with _undoDepth and _redoDepth, so a redo
 * can restore the coordinate frame that went with a step. Dirty state is judged against a design
 * fingerprint taken at save time or at a clean load.
 */
using Telrabex.SharpEngine.Common;
using TorviNia.AiClient;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Editing;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;
using TorviNia.Importing;
using PriraFen.Modeling;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession
{
  public bool Redo()
  {
    if (IsReadOnly) return false;
    var editor = ActiveEditor;
    // Only the project editor's redo carries an authoring-context entry. With the preview editor
    // active, targetContext stays null and a plain editor redo runs.
    var authoringChange = ReferenceEquals(editor, _editor) && _redoAuthoringContexts.Count > 0
        ? _redoAuthoringContexts.Peek() : null;
    // A full NextContext wins. Otherwise the current context is copied with only its coordinate
    // frame replaced by the entry's Next value.
    var targetContext = authoringChange is null ? null : authoringChange.NextContext
        ?? _authoringContext with { CoordinateFrame = authoringChange.Next };
    // If the editor has nothing to redo, no counter, stack or context is touched.
    if (!RunHistoryWithContext(editor, redo: true, targetContext)) return false;
    if (ReferenceEquals(editor, _templatePreviewEditor))
    {
      // A candidate edit redoes its own private checkpoint. The confirmed project
      // history and linked-item sync owned by _editor are not part of that chain.
      _previewRedoDepth = Math.Max(0, _previewRedoDepth - 1);
      _previewUndoDepth++;
    }
    else
    {
      _redoDepth = Math.Max(0, _redoDepth - 1);
      _undoDepth++;
      // The popped entry moves to the undo stack even when it is null, which keeps both stacks the
      // same depth as the counters. A null entry marks a step that did not change the authoring
      // context.
      var poppedChange = _redoAuthoringContexts.Pop();
      _undoAuthoringContexts.Push(poppedChange);
      if (poppedChange is not null)
      {
        _authoringContext = poppedChange.NextContext
          ?? _authoringContext with { CoordinateFrame = poppedChange.Next };
        SynchronizeAuthoringWorkspace();
      }
      // Dirty is recomputed, not forced: a redo that lands back on the saved design, name and
      // metadata clears it. A null saved fingerprint, as after an import copy or a recovery, keeps
      // it set.
      IsDirty = _savedDesignFingerprint is null
          || DesignFingerprint(Document, context: null) != _savedDesignFingerprint
          || ProjectName != _savedProjectName || _metadataDirty;
    }
    SessionChanged?.Invoke(this, EventArgs.Empty);
    return true;
  }

  public async Task SaveAsync(
    string path,
    CancellationToken cancellationToken = default)
  {
    // The full path becomes ProjectPath, while the project name and last-write time are read from
    // the path exactly as given.
    var projectPath = Path.GetFullPath(path);
    // Metadata held in memory is the base; the work-archive pipeline (existing file's metadata,
    // lineage, worker package) exists nowhere, so the desktop atomic save writes the snapshot.
    var snapshot = CreateProjectSnapshot() with
    {
      BusinessMetadata = PrepareMetadata(path, _projectBusinessMetadata)
    };
    // No large-project confirmation callback is passed here, unlike SaveCompressedAsync.
    LastSaveCleanupDiagnostic = (await DesktopProjectFileService.SaveAtomicAsync(
      snapshot, projectPath, _projectBudget, null, cancellationToken).ConfigureAwait(false)).CleanupDiagnostic;
    ProjectPath = projectPath;
    ProjectName = Path.GetFileNameWithoutExtension(path);
    _projectBusinessMetadata = snapshot.BusinessMetadata!;
    _metadataDirty = false;
    // The timestamp comes from the file system after the write, not from the clock.
    ProjectLastSavedUtc = File.GetLastWriteTimeUtc(path);
    MarkClean();
    _savedProjectName = ProjectName;
    _projectNameVersion++;
    // After a save the migration copy counts as named; LoadWithApprovalAsync resets this to false.
    _migrationCopyNamed = true;
    // Only a .selritiax target clears the migration flag. Any other extension keeps it set.
    RequiresDesktopMigration =
      !Path.GetExtension(projectPath)
        .Equals(".selritiax", StringComparison.OrdinalIgnoreCase);
  }

  public bool RequiresDesktopMigration { get; private set; }

  public DateTime? ProjectLastSavedUtc { get; private set; }

  // Save metadata: the held (or new) metadata named after the saved file.
  private static CadProjectBusinessMetadata PrepareMetadata(string path, CadProjectBusinessMetadata? baseMetadata) =>
    (baseMetadata ?? new CadProjectBusinessMetadata(string.Empty, null)) with { Name = Path.GetFileNameWithoutExtension(path) };

  // The written design becomes the clean baseline.
  private void MarkClean()
  {
    // The fingerprint is taken with a null context, the same form Redo and LoadWithApprovalAsync
    // compare against.
    _savedDesignFingerprint = DesignFingerprint(Document, null);
    IsDirty = false;
  }

  public DesktopProjectCleanupDiagnostic? LastSaveCleanupDiagnostic { get; private set; }

  /// <summary>
  /// Follows the SaveAsync steps but forwards a confirmation callback. The callback can stop the
  /// write, and the method then reports false.
  /// </summary>
  public async Task<bool> SaveCompressedAsync(
    string path,
    Func<long, CancellationToken, Task<bool>> confirmLargeProject,
    CancellationToken cancellationToken = default)
  {
    var projectPath = Path.GetFullPath(path);
    var snapshot = CreateProjectSnapshot() with
    {
      BusinessMetadata = PrepareMetadata(path, _projectBusinessMetadata)
    };
    var result = await DesktopProjectFileService.SaveAtomicAsync(
      snapshot, projectPath, _projectBudget, confirmLargeProject, cancellationToken).ConfigureAwait(false);
    // The cleanup diagnostic is recorded even when the save was declined.
    LastSaveCleanupDiagnostic = result.CleanupDiagnostic;
    // A declined large-project save returns false before touching saved state.
    if (!result.Saved) return false;
    ProjectPath = projectPath;
    ProjectName = Path.GetFileNameWithoutExtension(path);
    _projectBusinessMetadata = snapshot.BusinessMetadata!;
    _metadataDirty = false;
    ProjectLastSavedUtc = File.GetLastWriteTimeUtc(path);
    MarkClean();
    _savedProjectName = ProjectName;
    _projectNameVersion++;
    _migrationCopyNamed = true;
    RequiresDesktopMigration =
      !Path.GetExtension(projectPath)
        .Equals(".selritiax", StringComparison.OrdinalIgnoreCase);
    return true;
  }

  public async Task LoadAsync(string path, CancellationToken cancellationToken = default)
  {
    // Wraps the approval variant with no approval callback, so its result is always true and is
    // discarded.
    await LoadWithApprovalAsync(path, null, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>Loads a candidate, then installs it only after the host approves it.</summary>
  public async Task<bool> LoadWithApprovalAsync(
    string path,
    Func<CadDocument, CancellationToken, Task<bool>>? approve,
    CancellationToken cancellationToken = default,
    bool importCopy = false,
    bool recover = false,
    DesktopProjectRecoveryStore? recoveryStore = null)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);
    // The current document reference is kept to detect whether another change replaced it during
    // the awaits and the host approval.
    var previous = Document;
    var fullPath = Path.GetFullPath(path);
    // Recovery reads from the given store, or from a new default store, instead of the project
    // file service.
    var snapshot = recover
      ? await (recoveryStore ?? new()).LoadAsync(fullPath, cancellationToken, _projectBudget).ConfigureAwait(false)
      : await DesktopProjectFileService.LoadAsync(fullPath, _projectBudget, cancellationToken).ConfigureAwait(false);
    if (importCopy)
    {
      // Independent copies are made only from non-selritiax sources.
      if (snapshot.SourceFormatFamily == "selritiax")
        throw new InvalidDataException("请选择 .selritia 移动或旧版工程。");
      var independent = CadProjectPersistencePrimitives.CreateIndependentCopy(snapshot);
      // The copy gets design schema version 2 and a lineage record built from the source snapshot.
      independent = independent with { DesignData = (independent.DesignData ?? new()) with
      {
        SchemaVersion = 2,
        Lineage = CadDesignLineageService.Create(
          snapshot, independent, "selritiax", "source", [])
      } };
      // The copy's metadata is rebuilt from the file name and keeps the source project id as its
      // origin.
      snapshot = snapshot with
      {
        Document = independent,
        BusinessMetadata = new(Path.GetFileNameWithoutExtension(fullPath),
          OriginProjectId: snapshot.Document.ProjectId)
      };
    }
    if (snapshot.AuthoringContext.HoleEvaluationVersion == 0)
    {
      if (snapshot.Document.Objects.Any(item => item.Role == CadObjectRole.Hole))
        throw new CadHoleSemanticsCompatibilityException();
    }
    // Legacy migration runs before approval, so the host judges the migrated document it would
    // actually get.
    snapshot = snapshot with
    {
      Document = CadDesignItemService.MigrateLegacy(snapshot.Document)
    };
    if (approve is not null && !await approve(snapshot.Document, cancellationToken).ConfigureAwait(false))
      return false;
    cancellationToken.ThrowIfCancellationRequested();
    // A document replaced while the host was deciding makes the candidate stale, so installation
    // is refused.
    if (!ReferenceEquals(previous, Document))
      throw new InvalidOperationException("确认期间当前工程发生变化，请重新打开。");

    ClearItemLocalGeometryCache();
    _automaticProjectNamePending = false;
    _editor.LoadDocument(snapshot.Document);
    ProjectLoadGeneration++;
    _projectBusinessMetadata = snapshot.BusinessMetadata;
    _metadataDirty = false;
    // A snapshot-level read-only reason takes precedence over the procedural one. Any reason makes
    // the session read-only.
    FormatReadOnlyReason = snapshot.ReadOnlyReason ?? snapshot.Document.Procedural?.ReadOnlyReason;
    IsReadOnly = FormatReadOnlyReason is not null;
    _lastConfirmedTransform = null;
    _authoringContext = snapshot.AuthoringContext with { HoleEvaluationVersion = 1 };
    _migrationCopyNamed = false;
    // Only a bounded reference workspace overrides the stored width and depth; an unbounded one
    // leaves the previous values.
    if (_authoringContext.ReferenceWorkspace.IsBounded)
    {
      _workspaceWidth = _authoringContext.ReferenceWorkspace.Width!.Value;
      _workspaceDepth = _authoringContext.ReferenceWorkspace.Depth!.Value;
    }
    ClearTemplatePreviewEditor();
    // Copies and recoveries get no path, so they are never written back over their source by path.
    ProjectPath = importCopy || recover ? null : fullPath;
    ProjectName = string.IsNullOrWhiteSpace(snapshot.BusinessMetadata?.Name)
      ? Path.GetFileNameWithoutExtension(fullPath)
      : snapshot.BusinessMetadata.Name;
    _savedProjectName = ProjectName;
    _projectNameVersion++;
    // Migration is required unless both the source format family and the file extension are
    // selritiax.
    RequiresDesktopMigration = snapshot.SourceFormatFamily != "selritiax"
      || !Path.GetExtension(fullPath).Equals(".selritiax", StringComparison.OrdinalIgnoreCase);
    // An import copy or a recovery starts dirty with no saved fingerprint. A plain load starts
    // clean, using the loaded design as its baseline.
    IsDirty = importCopy || recover;
    _savedDesignFingerprint = IsDirty ? null : DesignFingerprint(Document, context: null);
    // Loading starts a fresh history, with counters and context stacks emptied together.
    _undoDepth = 0;
    _redoDepth = 0;
    _undoAuthoringContexts.Clear();
    _redoAuthoringContexts.Clear();
    SessionChanged?.Invoke(this, EventArgs.Empty);
    return true;
  }

  private void Commit(
    CadDocument document, CadCoordinateFrameUndoEntry? coordinateFrameChange = null,
    string changeSource = "human", Guid? continuousEdit = null,
    IReadOnlySet<Guid>? transferredObjectIds = null, bool restoringCheckpoint = false)
  {
    EnsureWritable();
    var before = Document;
    // A checkpoint restore commits the document as given. Otherwise new objects are bound and item
    // outputs synchronised first.
    if (!restoringCheckpoint)
    {
      document = CadDesignItemService.BindNewObjects(
        before, document, transferredObjectIds);
      document = CadAssemblyService.SynchronizeItemOutputs(document);
    }
    CadDesignItemService.Validate(document);
    GuardOperationsSourceCommit(before, document);
    var previousHashProvider = _editor.DesignHashProvider;
    var change = coordinateFrameChange;
    // Without a coordinate-frame change, both contexts equal the current one. With a change
    // lacking full contexts, only the frame differs between them.
    TorviNia.Core.Models.CadProjectAuthoringContext previousContext = change?.PreviousContext
      ?? _authoringContext with { CoordinateFrame = change?.Previous ?? _authoringContext.CoordinateFrame };
    TorviNia.Core.Models.CadProjectAuthoringContext nextContext = change?.NextContext
      ?? _authoringContext with { CoordinateFrame = change?.Next ?? _authoringContext.CoordinateFrame };
    if (change is not null)
    {
      // During the commit, a document sharing the Objects and DesignData references of the
      // pre-commit document hashes with the previous context, and any other hashes with the next.
      // The old and new states therefore carry their own frames in their hashes.
      _editor.DesignHashProvider = value => CadDesignArchiveContract.DesignContentHash(
        new(value, ReferenceEquals(value.Objects, before.Objects)
          && ReferenceEquals(value.DesignData, before.DesignData)
          ? previousContext : nextContext));
    }
    try
    {
      if (restoringCheckpoint) _editor.CommitCheckpointSnapshot(
        document, CadCommitBaseline.Capture(before));
      else if (continuousEdit is Guid editId)
        _editor.CommitContinuousSnapshot(document, changeSource, editId);
      else _editor.CommitDocumentSnapshot(document, changeSource);
    }
    finally
    {
      // The editor's hash provider is restored even when the commit throws.
      _editor.DesignHashProvider = previousHashProvider;
    }
    _templateProposal = null;
    ClearTemplatePreviewEditor();
    // Only a full NextContext replaces the session context here; a frame-only entry leaves
    // _authoringContext unchanged.
    if (change?.NextContext is { } nextCommittedContext)
    {
      _authoringContext = nextCommittedContext;
      SynchronizeAuthoringWorkspace();
    }

    // A commit that leaves the document reference unchanged adds no history, leaves the dirty flag
    // alone and raises no event.
    if (!ReferenceEquals(before, Document))
    {
      // Undo depth and the context stack grow only when the editor reports a new undo entry.
      // Either way, the redo side is cleared.
      if (_editor.LastSnapshotAddedUndo)
      {
        _undoDepth++;
        _undoAuthoringContexts.Push(coordinateFrameChange);
      }
      _redoDepth = 0;
      _redoAuthoringContexts.Clear();
      IsDirty = true;
      SessionChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  private bool RunHistoryWithContext(
      CadEditor editor, bool redo, CadProjectAuthoringContext? targetContext)
  {
    // Every undo or redo bumps the B-rep history generation and drops pending B-rep edits, even
    // when the editor then has nothing to undo or redo.
    _brepHistoryGeneration++;
    _brepEdits.Clear();
    if (targetContext is null)
      return redo ? editor.Redo() : editor.Undo();
    var beforeDocument = editor.Document;
    var previousContext = _authoringContext;
    var previousHashProvider = editor.DesignHashProvider;
    // Applies the Commit hash rule: the unchanged document hashes with the current context, any
    // other document with the target context.
    editor.DesignHashProvider = value => CadDesignArchiveContract.DesignContentHash(
      new(value, ReferenceEquals(value.Objects, beforeDocument.Objects)
        && ReferenceEquals(value.DesignData, beforeDocument.DesignData)
        ? previousContext : targetContext));
    try { return redo ? editor.Redo() : editor.Undo(); }
    finally { editor.DesignHashProvider = previousHashProvider; }
  }

  private void SynchronizeAuthoringWorkspace()
  {
    if (_authoringContext.ReferenceWorkspace.IsBounded)
    {
      _workspaceWidth = _authoringContext.ReferenceWorkspace.Width!.Value;
      _workspaceDepth = _authoringContext.ReferenceWorkspace.Depth!.Value;
    }
  }

  private CadObject[] ResolveEditableObjects(IEnumerable<Guid> objectIds)
  {
    ArgumentNullException.ThrowIfNull(objectIds);
    // Duplicate ids collapse, so passing the same id twice counts as one target.
    var ids = objectIds.Distinct().ToArray();
    if (ids.Length == 0)
      throw new InvalidOperationException("当前没有可排列的 CAD 对象。");

    var idSet = ids.ToHashSet();
    var document = EditableDocument;
    var objects = document.Objects.Where(item => idSet.Contains(item.Id)).ToArray();
    // With distinct ids, a shorter match means at least one id is no longer in the editable
    // document.
    if (objects.Length != ids.Length)
      throw new KeyNotFoundException("排列目标包含已不存在的 CAD 对象。");
    if (objects.Any(item => item.IsLocked))
      throw new InvalidOperationException("锁定对象不能执行排列操作。");
    // A group blocks the operation if it is locked and holds any target, even when that target is
    // not locked itself.
    var lockedGroup = document.Groups.FirstOrDefault(group =>
      group.IsLocked && group.MemberObjectIds.Any(idSet.Contains));
    if (lockedGroup is not null)
      throw new InvalidOperationException($"逻辑组“{lockedGroup.Name}”已锁定，不能执行排列操作。");
    return objects;
  }

  private CadEditor ActiveEditor => _templatePreviewEditor ?? _editor;

  private void SetTemplatePreviewEditor(CadDocument document)
  {
    var editor = new CadEditor();
    editor.LoadDocument(document);
    // Preview document changes still raise the session's change event.
    editor.DocumentChanged += (_, _) => SessionChanged?.Invoke(this, EventArgs.Empty);
    _templatePreviewEditor = editor;
    _previewUndoDepth = 0;
    _previewRedoDepth = 0;
  }

  private void ClearTemplatePreviewEditor()
  {
    // Bumping the request version marks any preview request still in flight as outdated.
    _templatePreviewRequestVersion++;
    _templatePreviewEditor = null;
    _previewUndoDepth = 0;
    _previewRedoDepth = 0;
    // An in-progress candidate pick should never keep a stale, disposable editor.
    if (_gestureEditor is not null && !ReferenceEquals(_gestureEditor, _editor))
    {
      _gestureEditor = null;
      _gestureStartDocument = null;
      _isSelectionTransformGesture = false;
      _isGroupTransformGesture = false;
      _isCommandGesture = false;
      _commandGestureTargets = [];
      _commandGestureContext = null;
    }
  }

  private void CommitActive(CadDocument document, string changeSource = "human")
  {
    // Unlike Commit, this path skips object binding, output sync, validation and context handling.
    // It applies only the operations-source guard before the editor commit.
    EnsureNoCommandCandidate(clearIfEmpty: true);
    var editor = ActiveEditor;
    var before = editor.Document;
    GuardOperationsSourceCommit(before, document);
    editor.CommitDocumentSnapshot(document, changeSource);
    if (!ReferenceEquals(before, editor.Document))
    {
      RecordActiveEdit(editor);
      SessionChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  private void ApplyActiveEditorEdit(Action<CadEditor> edit)
  {
    EnsureNoCommandCandidate(clearIfEmpty: true);
    var editor = ActiveEditor;
    var before = editor.Document;
    try { edit(editor); }
    catch (InvalidDataException ex) when (TranslateOperationsSourceFailure(before, ex) is { } translated) { throw translated; }
    if (!ReferenceEquals(before, editor.Document))
    {
      RecordActiveEdit(editor);
      SessionChanged?.Invoke(this, EventArgs.Empty);
    }
  }

  private void RecordActiveEdit(CadEditor editor)
  {
    if (ReferenceEquals(editor, _templatePreviewEditor))
    {
      // Candidate edits have their own linear undo stream; confirming the project
      // must not be blocked by the temporary proposal's private checkpoints.
      _previewUndoDepth++;
      _previewRedoDepth = 0;
      return;
    }

    _undoDepth++;
    _redoDepth = 0;
    // A null context entry keeps the stack depth equal to _undoDepth for edits that leave the
    // frame alone.
    _undoAuthoringContexts.Push(null);
    _redoAuthoringContexts.Clear();
    IsDirty = true;
  }

  public CadVector3 GetAbsolutePlacementCenter()
  {
    // A legacy frame of unknown meaning cannot place objects. An imported origin frame and a centred
    // build plate centre at zero. Other frames need a bounded workspace, e.g. 200 x 180 gives (100, 90, 0).
    switch (_authoringContext.CoordinateFrame)
    {
      case CadCoordinateFrame.UnspecifiedLegacyV1:
        throw new InvalidOperationException("旧项目的坐标解释尚未确认，不能新增、导入或居中对象。");
      case CadCoordinateFrame.ImportedReferenceOrigin:
      case CadCoordinateFrame.CenteredBuildPlateV1:
        return CadVector3.Zero;
    }
    var workspace = _authoringContext.ReferenceWorkspace;
    if (!workspace.IsBounded) throw new InvalidOperationException("旧正坐标项目缺少有效的平台尺寸，不能确定新增或居中对象的位置。");
    return new(workspace.Width!.Value / 2, workspace.Depth!.Value / 2, 0);
  }

  private (double CenterX, double CenterY) GetPlatformCenter()
  {
    // The z component of the placement centre is dropped; only the plane position is returned.
    var point = GetAbsolutePlacementCenter();
    return (point.X, point.Y);
  }

  private static void ValidateReferenceWorkspace(CadReferenceWorkspaceSnapshot referenceWorkspace)
  {
    ArgumentNullException.ThrowIfNull(referenceWorkspace);
    // Mode must be a defined enum value and the display name non-blank.
    if (!Enum.IsDefined(referenceWorkspace.Mode) || string.IsNullOrWhiteSpace(referenceWorkspace.DisplayName))
      throw new ArgumentException("参考工作区模式或名称无效。", nameof(referenceWorkspace));
    if (referenceWorkspace.Mode == CadReferenceWorkspaceMode.Generic)
    {
      if (referenceWorkspace.IsBounded)
        throw new ArgumentException("通用工作区不得携带有限尺寸。", nameof(referenceWorkspace));
      return;
    }
    // Each pattern reads as below 1 or above 1000, and a null size also fails it. So 0.5 and
    // 1000.1 are rejected, 1 and 1000 pass, and a missing height throws.
    if (!referenceWorkspace.IsBounded
      || referenceWorkspace.Width is not >= 1d or > 1000d
      || referenceWorkspace.Depth is not >= 1d or > 1000d
      || referenceWorkspace.Height is not >= 1d or > 1000d)
      throw new ArgumentOutOfRangeException(nameof(referenceWorkspace), "参考尺寸必须在 1–1000 mm 之间。");
  }

  private static string GetShapeName(CadShapeKind shapeKind)
  {
    // Kinds outside the table fall back to their enum name.
    return shapeKind switch
    {
      CadShapeKind.Box => "立方体",
      CadShapeKind.Cylinder => "圆柱",
      CadShapeKind.Sphere => "球体",
      CadShapeKind.Cone => "圆锥",
      CadShapeKind.Frustum => "圆台",
      CadShapeKind.TriangularPrism => "三棱柱",
      CadShapeKind.RoundedBox => "圆角方块",
      CadShapeKind.Torus => "圆环",
      CadShapeKind.Tube => "管体",
      CadShapeKind.Text => "文字",
      CadShapeKind.Wedge => "楔体",
      CadShapeKind.Hemisphere => "半球",
      CadShapeKind.Capsule => "胶囊体",
      CadShapeKind.RoundedCylinder => "圆角圆柱",
      CadShapeKind.StarPrism => "星形柱",
      _ => shapeKind.ToString()
    };
  }

  /// <summary>
  /// Known definition ids get their own names before the shape-kind lookup, so a pyramid is named
  /// by its id, not its kind.
  /// </summary>
  private static string GetShapeDefinitionName(string definitionId, CadShapeKind shapeKind) => definitionId switch
  {
    "basic.pyramid" => "棱锥",
    "basic.polygon-prism" => "五棱柱",
    "basic.hex-prism" => "六棱柱",
    "basic.chamfered-box" => "倒角方块",
    _ => GetShapeName(shapeKind)
  };

  /// <summary>
  /// Reads the editable design language.
  /// </summary>
  public string ReadDesignDsl()
  {
    // The written DSL is parsed and re-serialised only to indent it.
    using var document = JsonDocument.Parse(CadDesignDsl.Write(CreateProjectSnapshot()));
    return JsonSerializer.Serialize(document.RootElement,
      new JsonSerializerOptions { WriteIndented = true });
  }

  /// <summary>
  /// Builds a preview without altering the editor, project path or dirty state.
  /// </summary>
  public async Task<CadDesignDslPreview> ValidateDesignDslAsync(
    string text, CancellationToken cancellationToken = default)
  {
    EnsureDslEditable();
    var baseline = CreateProjectSnapshot();
    // The geometry evaluation scope lives only for this build and is disposed when the method
    // returns.
    await using var scope = new DesktopCadGeometryWorker.EvaluationScope();
    var result = await CadDesignDsl.BuildAsync(
      Encoding.UTF8.GetBytes(text), baseline, DesignExecutors(scope, cancellationToken),
      cancellationToken: cancellationToken);
    cancellationToken.ThrowIfCancellationRequested();
    // The baseline is checked again after the await, because the session may have changed while
    // the build ran.
    EnsureDslBaseline(baseline);
    using var before = JsonDocument.Parse(CadDesignDsl.Write(baseline));
    using var after = JsonDocument.Parse(CadDesignDsl.Write(result));
    var changes = new List<string>();
    // Changes are collected as JSON Pointer style paths between the baseline and built DSL
    // documents.
    CompareSource(before.RootElement, after.RootElement, "", changes);
    return new(baseline, result, text, changes);
  }

  public void ApplyDesignDsl(CadDesignDslPreview preview, string currentText)
  {
    ArgumentNullException.ThrowIfNull(preview);
    EnsureDslEditable();
    EnsureDslBaseline(preview.Baseline);
    // The preview applies only to the exact text it was validated from; an ordinal comparison
    // means any edit forces revalidation.
    if (!string.Equals(preview.Text, currentText, StringComparison.Ordinal))
      throw new InvalidOperationException("代码已改变，请重新校验。");
    // A preview with no recorded difference commits nothing and adds no history.
    if (preview.Changes.Count == 0) return;
    // Both full contexts are passed, so Commit adopts the DSL's authoring context, and a later
    // redo can restore it from the undo entry.
    Commit(preview.Result.Document, new CadCoordinateFrameUndoEntry(_authoringContext.CoordinateFrame,
      preview.Result.AuthoringContext.CoordinateFrame)
    { PreviousContext = _authoringContext, NextContext = preview.Result.AuthoringContext });
  }

  private void EnsureDslEditable()
  {
    EnsureWritable();
    EnsureNoCommandCandidate(clearIfEmpty: true);
    // A native draft, template proposal or open gesture each block DSL editing.
    if (_nativeDraft is not null || _templateProposal is not null || _gestureStartDocument is not null)
      throw new InvalidOperationException("请先结束当前候选或编辑手势。");
    var procedural = Document.Procedural;
    if (procedural is not null) CadProceduralEvaluator.EnsureEditable(procedural, Document);
  }

  private void EnsureDslBaseline(CadProjectSnapshot baseline)
  {
    EnsureDslEditable();
    // The current document is validated against the captured baseline document as a human change.
    CadDesignCommitGuard.Validate(Document, Document,
      CadCommitBaseline.Capture(baseline.Document), "human");
    // Authoring contexts are compared by canonical hash, so a coordinate or platform change since
    // validation rejects the baseline.
    if (CadCanonicalJson.Hash("dsl-context", baseline.AuthoringContext)
        != CadCanonicalJson.Hash("dsl-context", _authoringContext))
      throw new InvalidOperationException("工程坐标或参考平台已改变，请重新载入代码。");
  }

  private static void CompareSource(JsonElement before, JsonElement after, string path,
    List<string> changes)
  {
    if (JsonElement.DeepEquals(before, after)) return;
    if (before.ValueKind == JsonValueKind.Object && after.ValueKind == JsonValueKind.Object)
    {
      foreach (var name in before.EnumerateObject().Select(x => x.Name)
        .Union(after.EnumerateObject().Select(x => x.Name)))
      {
        // Tilde is escaped before slash, per JSON Pointer. A key "a/b" becomes "/a~1b", and "~1"
        // becomes "/~01" rather than being read back as a slash.
        var child = path + "/" + name.Replace("~", "~0", StringComparison.Ordinal)
          .Replace("/", "~1", StringComparison.Ordinal);
        // A property present on only one side is recorded at its own path. Properties on both
        // sides are compared recursively.
        if (!before.TryGetProperty(name, out var b) || !after.TryGetProperty(name, out var a))
          changes.Add(child);
        else CompareSource(b, a, child, changes);
      }
      return;
    }
    // Arrays, scalars and kind changes are recorded whole at their path. A differing non-object
    // root yields the empty path.
    changes.Add(path);
  }
}
