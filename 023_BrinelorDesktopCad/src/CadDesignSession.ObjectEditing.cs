/*
 * Applies human edits to the active CAD document. Most commands go through ApplyActiveEditorEdit,
 * which lets the active editor make the change; in procedural documents, visibility, lock and
 * group-lock changes instead go through CadProceduralPresentation, and the returned document is
 * committed directly. Catalog shapes get a unique numbered name and are placed at the platform
 * center, then either committed or wrapped in an AddShape operation. Transform gestures share four
 * fields: one of three Begin calls sets them, the Translate, Rotate and Scale calls read them, and
 * EndTransformGesture clears them, recording an edit only when an uncancelled gesture changed the
 * document. Undo rewinds editor history and keeps the depth counters, authoring contexts and dirty
 * flag in step.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Brinelor.Desktop.Shared;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Editing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

/// <summary>桌面 CAD 当前项目的人类编辑、撤销与保存状态。</summary>
public sealed partial class CadDesignSession
{
    public CadObject AddShape(CadShapeKind shapeKind, CadObjectRole role = CadObjectRole.Solid)
    {
        // Any pending command candidate is dropped first, with the selection restored, so the new
        // shape is added to the plain document.
        EnsureNoCommandCandidate(restoreSelection: true);
        // Combined objects only arise from merging existing objects, so they cannot be created
        // from nothing here.
        if (shapeKind == CadShapeKind.Combined)
        {
            throw new ArgumentException("组合结果不能作为基础形状添加。", nameof(shapeKind));
        }

        var size = CadObject.GetDefaultSize(shapeKind);
        var typeName = GetShapeName(shapeKind);
        // The lowest free suffix wins. If "X 1" and "X 2" exist, the loop stops at 3 and the shape
        // is named "X 3". The comparison is ordinal, so names that differ only in case count as
        // distinct.
        var number = 1;
        var existingNames = Document.Objects.Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
        while (existingNames.Contains($"{typeName} {number}"))
        {
            number++;
        }

        var center = GetPlatformCenter();
        // The Z position is half the default height. A default size Z of 20 gives position Z 10,
        // with X and Y taken from the platform center.
        var shape = CadObject.Create(shapeKind, $"{typeName} {number}") with
        {
            Role = role,
            Transform = new CadTransform(
                new CadVector3(center.CenterX, center.CenterY, size.Z / 2),
                CadVector3.Zero,
                size)
        };
        // While the automatic project name is still pending, the generated name and its type name
        // are remembered under the new object's id.
        if (_automaticProjectNamePending)
        {
            _automaticShapeNames[shape.Id] = (shape.Name, typeName);
        }

        // This overload commits to Document, while the catalog overload commits to
        // EditableDocument.
        Commit(Document.Add(shape));
        // The object is looked up again after the commit, so callers get the stored instance
        // rather than the local one.
        return Document.GetRequiredObject(shape.Id);
    }

    public CadObject AddShape(string definitionId, CadObjectRole role = CadObjectRole.Solid) =>
        AddShape(definitionId, null, role);

    public CadObject AddShape(string definitionId, string? displayName, CadObjectRole role = CadObjectRole.Solid)
    {
        var shape = CreateCatalogShape(definitionId, displayName, role);
        // The catalog shape is added to EditableDocument and committed through the active-document
        // path.
        CommitActive(EditableDocument.Add(shape));
        return EditableDocument.GetRequiredObject(shape.Id);
    }

    /// <summary>
    /// Builds an operation that describes a catalog shape without adding it. The shape is created
    /// only so its name, transform and parameters can be copied into the operation.
    /// </summary>
    public CadOperation CreateShapeOperation(string definitionId, string? displayName = null, CadObjectRole role = CadObjectRole.Solid)
    {
        var shape = CreateCatalogShape(definitionId, displayName, role);
        // When naming is pending, CreateCatalogShape has just stored an entry under this shape's
        // id, so the lookup succeeds. The operation carries no object id, so the type name is
        // re-keyed by name and definition id for use by the command draft.
        if (_automaticProjectNamePending && _commandDraft != null && _automaticShapeNames.TryGetValue(shape.Id, out var automaticName))
        {
            _commandAutomaticShapeNames[(shape.Name, shape.ShapeDefinitionId)] = automaticName.TypeName;
        }
        // Every call gets a new ResultRef: a GUID in "N" format, which is 32 hex digits without
        // hyphens.
        return new CadOperation
        {
            Id = "addShape",
            Kind = CadOperationKind.AddShape,
            ResultRef = "shape_" + Guid.NewGuid().ToString("N"),
            Name = shape.Name,
            ShapeKind = shape.ShapeKind,
            ShapeDefinitionId = shape.ShapeDefinitionId,
            Role = shape.Role,
            Transform = shape.Transform,
            PrimitiveParameters = shape.PrimitiveParameters,
            Text = shape.Text,
            TextFontFamily = shape.TextFontFamily
        };
    }

    /// <summary>
    /// Resolves the catalog definition, picks a unique numbered name, centers the shape on the
    /// platform and validates its parameters. It shared by the direct-add and operation paths.
    /// </summary>
    CadObject CreateCatalogShape(string definitionId, string? displayName, CadObjectRole role)
    {
        var definition = CadShapeCatalog.Get(definitionId);
        // A null or whitespace display name falls back to the definition's own name. Otherwise the
        // display name is trimmed first, so " Gear " numbers as "Gear 1".
        var typeName = string.IsNullOrWhiteSpace(displayName) ? GetShapeDefinitionName(definitionId, definition.ShapeKind) : displayName.Trim();
        var number = 1;
        // Uniqueness is checked against EditableDocument, the same document the catalog path
        // commits to.
        var existingNames = EditableDocument.Objects.Select(item => item.Name).ToHashSet(StringComparer.Ordinal);
        while (existingNames.Contains($"{typeName} {number}")) number++;
        var size = definition.DefaultSize;
        var center = GetPlatformCenter();
        var shape = CadObject.Create(definition.ShapeKind, $"{typeName} {number}") with
        {
            Role = role,
            ShapeDefinitionId = definition.DefinitionId,
            PrimitiveParameters = definition.DefaultParameters,
            Transform = new CadTransform(new CadVector3(center.CenterX, center.CenterY, size.Z / 2), CadVector3.Zero, size)
        };
        // Validation runs before the name is recorded, so invalid default parameters throw without
        // leaving a naming entry.
        CadShapeParameterValidator.Validate(shape);
        if (_automaticProjectNamePending) _automaticShapeNames[shape.Id] = (shape.Name, typeName);
        return shape;
    }

    public CadGroup GroupSelected(string? name = null)
    {
        // The result is captured by the closure. If the edit never assigns it, the null check
        // below turns that into an exception.
        CadGroup? result = null;
        ApplyActiveEditorEdit(editor =>
        {
            result = editor.GroupSelected(name);
        });
        return result ?? throw new InvalidOperationException("没有创建逻辑组。");
    }

    public IReadOnlyList<Guid> UngroupSelected()
    {
        // The empty array is returned when the edit produces no ids.
        IReadOnlyList<Guid> result = Array.Empty<Guid>();
        ApplyActiveEditorEdit(editor =>
        {
            result = editor.UngroupSelected();
        });
        return result;
    }

    public void RenameGroup(Guid groupId, string name)
    {
        ApplyActiveEditorEdit(editor =>
        {
            editor.RenameGroup(groupId, name);
        });
    }

    public void SetGroupLocked(Guid groupId, bool isLocked)
    {
        // Procedural documents keep group locks in their presentation data, so the editor is
        // bypassed and the new document is committed directly.
        if (EditableDocument.Procedural != null)
        {
            CommitActive(CadProceduralPresentation.SetGroup(EditableDocument, groupId, isLocked));
            return;
        }
        ApplyActiveEditorEdit(editor =>
        {
            editor.SetGroupLocked(groupId, isLocked);
        });
    }

    public CadGroup DuplicateGroup(Guid groupId)
    {
        CadGroup? result = null;
        ApplyActiveEditorEdit(editor =>
        {
            result = editor.DuplicateGroup(groupId);
        });
        return result ?? throw new InvalidOperationException("没有复制逻辑组。");
    }

    public void AlignSelected(TransformAxis axis, AlignmentPosition position)
    {
        ApplyActiveEditorEdit(editor =>
        {
            editor.AlignSelected(axis, position);
        });
    }

    /// <summary>
    /// The reference object is removed from the targets, so it stays fixed while the other selected
    /// objects move to it.
    /// </summary>
    public void AlignToReference(Guid referenceObjectId, TransformAxis axis, AlignmentPosition position)
    {
        ApplyActiveEditorEdit(editor =>
        {
            editor.AlignToReference(
                referenceObjectId,
                EditableDocument.SelectedObjectIds.Where(id => id != referenceObjectId),
                axis,
                position);
        });
    }

    public void MirrorSelected(TransformAxis axis)
    {
        // The edit is checked as a SetTransforms operation before the editor mirrors anything.
        EnsureOperationsSourceEditable(CadOperationKind.SetTransforms);
        ApplyActiveEditorEdit(editor =>
        {
            editor.MirrorSelected(axis);
        });
    }

    public bool RepeatLastTransform()
    {
        // This stays false unless the editor reports a change.
        var changed = false;
        ApplyActiveEditorEdit(editor =>
        {
            changed = editor.RepeatLastTransform();
        });
        return changed;
    }

    public IReadOnlyList<CadObject> DuplicateAndRepeatLastTransform()
    {
        IReadOnlyList<CadObject> result = Array.Empty<CadObject>();
        ApplyActiveEditorEdit(editor =>
        {
            result = editor.DuplicateAndRepeatLastTransform();
        });
        return result;
    }

    public void SnapToSurfaceBelow()
    {
        ApplyActiveEditorEdit(editor =>
        {
            editor.SnapToSurfaceBelow(EditableDocument.SelectedObjectIds);
        });
    }

    public void SetRole(CadObjectRole role)
    {
        // Role changes are checked as a relief-role operation before any selected object is
        // touched.
        EnsureOperationsSourceEditable(CadOperationKind.SetReliefRole);
        ApplyActiveEditorEdit(editor =>
        {
            editor.SetRole(EditableDocument.SelectedObjectIds, role);
        });
    }

    public CadArrayResult CreateLinearArray(TransformAxis axis, int count, double spacing)
    {
        // The three array methods share one pattern: they capture the editor's result and throw if
        // none was produced.
        CadArrayResult? result = null;
        ApplyActiveEditorEdit(editor =>
        {
            result = editor.CreateLinearArray(axis, count, spacing);
        });
        return result ?? throw new InvalidOperationException("没有创建线性阵列。");
    }

    public CadArrayResult CreateCircularArray(TransformAxis axis, int count, double angleDegrees, CadVector3 center)
    {
        CadArrayResult? result = null;
        ApplyActiveEditorEdit(editor =>
        {
            result = editor.CreateCircularArray(axis, count, angleDegrees, center);
        });
        return result ?? throw new InvalidOperationException("没有创建圆周阵列。");
    }

    public CadArrayResult CreateGridArray(int countX, int countY, double spacingX, double spacingY)
    {
        CadArrayResult? result = null;
        ApplyActiveEditorEdit(editor =>
        {
            result = editor.CreateGridArray(countX, countY, spacingX, spacingY);
        });
        return result ?? throw new InvalidOperationException("没有创建网格阵列。");
    }

    public void UpdatePrimitiveParameters(Guid objectId, CadPrimitiveParameters parameters)
    {
        // The editability check is limited to this single object id.
        EnsureOperationsSourceEditable(CadOperationKind.SetPrimitiveParameters, [objectId]);
        ApplyActiveEditorEdit(editor =>
        {
            editor.UpdatePrimitiveParameters(objectId, parameters);
        });
    }

    public void AddImportedObjects(IEnumerable<CadObject> objects)
    {
        ApplyActiveEditorEdit(editor =>
        {
            editor.AddImportedObjects(objects);
        });
    }

    /// <summary>
    /// Workplane changes go straight to ActiveEditor after the write check and do not use the
    /// ApplyActiveEditorEdit path.
    /// </summary>
    public void SetWorkplane(CadWorkplane workplane)
    {
        EnsureWritable();
        ActiveEditor.SetWorkplane(workplane);
    }

    public void ResetWorkplane()
    {
        EnsureWritable();
        ActiveEditor.ResetWorkplane();
    }

    public CadMeasurement Measure(CadObject item)
    {
        // Single-object measurement uses the active editor's current workplane.
        return CadMeasurementService.Measure(item, ActiveEditor.Workplane);
    }

    /// <summary>
    /// Pair measurement is static and uses no session state.
    /// </summary>
    public static CadPairMeasurement Measure(CadObject reference, CadObject target)
    {
        return CadMeasurementService.Measure(reference, target);
    }

    public bool CenterObjectsOnPlatform(IEnumerable<Guid> objectIds)
    {
        // Centering moves the whole set together. The two drop methods below differ only in the
        // individually flag.
        return CommitPlatformPlacement(objectIds, center: true, individually: false);
    }

    public bool DropObjectsToPlatform(IEnumerable<Guid> objectIds)
    {
        return CommitPlatformPlacement(objectIds, center: false, individually: false);
    }

    /// <summary>
    /// 将多个已经相互对齐的选中对象各自向下放到台面。
    /// 这比把整个选择整体下放更适合明确要求每个对象都直接落在台面上的排列操作。
    /// </summary>
    public bool DropObjectsIndividuallyToPlatform(IEnumerable<Guid> objectIds)
    {
        return CommitPlatformPlacement(objectIds, center: false, individually: true);
    }

    public void ApplyInspector(CadObjectInspectorEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        // The inspector edits only the single selected object, and locked objects are refused.
        var selected = SelectedObject ?? throw new InvalidOperationException("当前没有选中的 CAD 对象。");
        if (selected.IsLocked)
        {
            throw new InvalidOperationException("锁定对象不能修改属性。");
        }

        // A blank name keeps the old one. Otherwise the name is trimmed and limited to 80 UTF-16
        // code units.
        var name = string.IsNullOrWhiteSpace(edit.Name)
            ? selected.Name
            : PortableFileName.LimitUtf16(edit.Name.Trim(), 80);
        edit.Transform.Validate();
        edit.Appearance.Validate();
        // Blank text keeps the existing text. The length limit applies after trimming.
        var text = string.IsNullOrWhiteSpace(edit.Text) ? selected.Text : edit.Text.Trim();
        if (text.Length > MaximumItemSetMembers)
        {
            throw new ArgumentException("文字内容不能超过 32 个字符。", nameof(edit));
        }
        // Text and font change only on Text shapes. A null PrimitiveParameters keeps the current
        // parameters.
        var updated = selected with
        {
            Name = name,
            Transform = edit.Transform,
            Role = edit.Role,
            Appearance = edit.Appearance,
            Text = selected.ShapeKind == CadShapeKind.Text ? text : selected.Text,
            TextFontFamily = selected.ShapeKind == CadShapeKind.Text ? edit.TextFontFamily : selected.TextFontFamily,
            PrimitiveParameters = edit.PrimitiveParameters ?? selected.PrimitiveParameters
        };
        // The whole updated object is validated before it replaces the old one, so invalid
        // parameters leave the document unchanged.
        TorviNia.Core.Services.CadShapeParameterValidator.Validate(updated);
        CommitActive(EditableDocument.Replace(updated));
    }

    public void SetVisible(Guid objectId, bool isVisible)
    {
        // In procedural documents, visibility is stored in presentation data rather than on the
        // object.
        if (EditableDocument.Procedural != null)
        {
            CommitActive(CadProceduralPresentation.SetObject(EditableDocument, objectId, visible: isVisible));
            return;
        }
        ApplyActiveEditorEdit(editor =>
        {
            editor.SetVisible(objectId, isVisible);
        });
    }

    /// <summary>Restores manual hiding only. It never alters locks or archived provenance.</summary>
    public void ShowAllObjects()
    {
        EnsureNoCommandCandidate(restoreSelection: true);
        var document = EditableDocument;
        // Archived procedural inputs stay hidden. With no procedural or presentation data, this
        // set is empty and every hidden object is shown.
        var archived = document.Procedural?.Presentation?.Objects
            .Where(item => item.IsArchivedInput)
            .Select(item => item.ObjectId)
            .ToHashSet() ?? [];
        var updated = document;
        // Each pass builds on the previous result, so all changes end up in one committed
        // document.
        foreach (var obj in document.Objects.Where(item => !item.IsVisible && !archived.Contains(item.Id)))
        {
            updated = updated.Procedural == null
                ? updated.Replace(obj with { IsVisible = true })
                : CadProceduralPresentation.SetObject(updated, obj.Id, visible: true);
        }
        // If nothing was hidden, updated remains the original reference and no commit or undo step
        // is created.
        if (!ReferenceEquals(document, updated)) CommitActive(updated);
    }

    public void SetLocked(Guid objectId, bool isLocked)
    {
        if (EditableDocument.Procedural != null)
        {
            // Procedural documents store locks in presentation data, like visibility.
            CommitActive(CadProceduralPresentation.SetObject(EditableDocument, objectId, locked: isLocked));
            return;
        }
        ApplyActiveEditorEdit(editor =>
        {
            editor.SetLocked(objectId, isLocked);
        });
    }

    public IReadOnlyList<CadObject> DuplicateSelected()
    {
        IReadOnlyList<CadObject> result = Array.Empty<CadObject>();
        ApplyActiveEditorEdit(editor =>
        {
            result = editor.DuplicateSelected();
        });
        return result;
    }

    public void DeleteSelected()
    {
        // Deletion is checked as a Delete operation before the editor removes the selection.
        EnsureOperationsSourceEditable(CadOperationKind.Delete);
        ApplyActiveEditorEdit(editor =>
        {
            editor.DeleteSelected();
        });
    }

    public CadObject ApplyBooleanResult(
        Guid projectId,
        long revision,
        IReadOnlyList<Guid> orderedObjectIds,
        DesktopCadBooleanResult result)
    {
        ArgumentNullException.ThrowIfNull(orderedObjectIds);
        ArgumentNullException.ThrowIfNull(result);

        var activeEditor = ActiveEditor;
        // The boolean result was computed against a snapshot. If, say, the revision was 7 when it
        // started and is 8 now, the result is rejected instead of being applied to a changed
        // design.
        if (activeEditor.Document.ProjectId != projectId || activeEditor.Document.Revision != revision)
        {
            throw new InvalidOperationException("布尔运算期间设计已发生变化，请重新选择对象后再试。");
        }
        // The merge is checked against the exact ordered source objects.
        EnsureOperationsSourceEditable(CadOperationKind.MergeObjects, orderedObjectIds);

        CadObject? combined = null;
        ApplyActiveEditorEdit(activeEditor =>
        {
            // The editor replaces the ordered sources with one combined object built from the
            // supplied mesh and transform.
            combined = activeEditor.ReplaceWithCombinedResult(
                orderedObjectIds,
                result.Name,
                result.Transform,
                result.MeshData);
        });
        return combined ?? throw new InvalidOperationException("布尔运算没有生成可编辑结果。");
    }

    public bool BeginTransformGesture(Guid objectId)
    {
        // Read-only sessions report false instead of throwing.
        if (IsReadOnly)
        {
            return false;
        }
        // Starting a new gesture while one is active cancels the old one first, so its partial
        // changes are not recorded.
        if (_gestureStartDocument != null)
        {
            EndTransformGesture(cancel: true);
        }
        var activeEditor = ActiveEditor;
        var started = activeEditor.BeginTransformGesture(objectId);
        // The editor and start document are kept only when the gesture actually started. Both
        // flags are cleared, marking a single-object gesture.
        _gestureEditor = started ? activeEditor : null;
        _gestureStartDocument = started ? activeEditor.Document : null;
        _isSelectionTransformGesture = false;
        _isGroupTransformGesture = false;
        return started;
    }

    public bool BeginSelectionTransformGesture(IEnumerable<Guid> objectIds)
    {
        if (IsReadOnly)
        {
            return false;
        }
        ArgumentNullException.ThrowIfNull(objectIds);
        if (_gestureStartDocument != null)
        {
            EndTransformGesture(cancel: true);
        }
        var activeEditor = ActiveEditor;
        var started = activeEditor.BeginSelectionTransformGesture(objectIds);
        _gestureEditor = started ? activeEditor : null;
        _gestureStartDocument = started ? activeEditor.Document : null;
        // This flag routes later Translate, Rotate and Scale calls to the selection variants.
        _isSelectionTransformGesture = started;
        _isGroupTransformGesture = false;
        return started;
    }

    public bool BeginGroupTransformGesture(Guid groupId)
    {
        if (IsReadOnly)
        {
            return false;
        }
        if (_gestureStartDocument != null)
        {
            EndTransformGesture(cancel: true);
        }
        var activeEditor = ActiveEditor;
        var started = activeEditor.BeginGroupTransformGesture(groupId);
        _gestureEditor = started ? activeEditor : null;
        _gestureStartDocument = started ? activeEditor.Document : null;
        _isSelectionTransformGesture = false;
        // This flag takes priority over the selection flag when calls are dispatched.
        _isGroupTransformGesture = started;
        return started;
    }

    public void TranslateTransformGesture(TransformAxis axis, double delta)
    {
        // Maps one axis to a vector. Y with delta 5 becomes (0, 5, 0).
        var translation = axis switch
        {
            TransformAxis.X => new CadVector3(delta, 0, 0),
            TransformAxis.Y => new CadVector3(0, delta, 0),
            TransformAxis.Z => new CadVector3(0, 0, delta),
            _ => throw new ArgumentOutOfRangeException(nameof(axis))
        };
        TranslateTransformGesture(translation);
    }

    public void TranslateTransformGesture(CadVector3 delta)
    {
        // Calls without an active gesture throw. Dispatch checks the group flag first, then the
        // selection flag, then falls back to single-object.
        var editor = _gestureEditor ?? throw new InvalidOperationException("当前没有活动的对象变换手势。");
        if (_isGroupTransformGesture)
        {
            editor.TranslateGroupTransformGesture(delta);
            return;
        }
        if (_isSelectionTransformGesture)
        {
            editor.TranslateSelectionTransformGesture(delta);
            return;
        }
        editor.TranslateTransformGesture(delta);
    }

    public void RotateTransformGesture(TransformAxis axis, double deltaDegrees)
    {
        var editor = _gestureEditor ?? throw new InvalidOperationException("当前没有活动的对象变换手势。");
        if (_isGroupTransformGesture)
        {
            editor.RotateGroupTransformGesture(axis, deltaDegrees);
            return;
        }
        if (_isSelectionTransformGesture)
        {
            editor.RotateSelectionTransformGesture(axis, deltaDegrees);
            return;
        }
        // Single-object gestures are the fallback case.
        editor.RotateTransformGesture(axis, deltaDegrees);
    }

    public void ScaleTransformGesture(TransformAxis axis, double deltaMillimeters, bool lockAspectRatio)
    {
        var editor = _gestureEditor ?? throw new InvalidOperationException("当前没有活动的对象变换手势。");
        if (_isGroupTransformGesture)
        {
            editor.ScaleGroupTransformGesture(axis, deltaMillimeters);
            return;
        }
        if (_isSelectionTransformGesture)
        {
            editor.ScaleSelectionTransformGesture(axis, deltaMillimeters);
            return;
        }
        // Only the single-object path honors lockAspectRatio. The group and selection paths ignore
        // it.
        editor.ScaleTransformGesture(axis, deltaMillimeters, lockAspectRatio);
    }

    public void EndTransformGesture(bool cancel)
    {
        var startDocument = _gestureStartDocument;
        // With no gesture editor, ActiveEditor is told to end. In that case startDocument is null,
        // so nothing is recorded.
        var activeEditor = _gestureEditor ?? ActiveEditor;
        if (_isGroupTransformGesture)
        {
            activeEditor.EndGroupTransformGesture(cancel);
        }
        else if (_isSelectionTransformGesture)
        {
            activeEditor.EndSelectionTransformGesture(cancel);
        }
        else
        {
            activeEditor.EndTransformGesture(cancel);
        }
        // Gesture state is cleared before recording, so a handler reacting to SessionChanged sees
        // no active gesture.
        _gestureStartDocument = null;
        _gestureEditor = null;
        _isSelectionTransformGesture = false;
        _isGroupTransformGesture = false;

        // A history entry and change event are produced only for an uncancelled gesture whose
        // document differs from the one captured at Begin.
        if (!cancel && startDocument != null && startDocument != activeEditor.Document)
        {
            RecordActiveEdit(activeEditor);
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool Undo()
    {
        if (IsReadOnly)
        {
            return false;
        }
        var activeEditor = ActiveEditor;
        // Authoring contexts apply only to the main editor and only when the undo stack has
        // entries.
        var coordinateEntry = activeEditor == _editor && _undoAuthoringContexts.Count > 0
            ? _undoAuthoringContexts.Peek()
            : null;
        // The entry's full PreviousContext is preferred. Otherwise the current context is copied
        // with only its coordinate frame set back.
        var restoreContext = coordinateEntry?.PreviousContext ?? (coordinateEntry == null
            ? null
            : _authoringContext with { CoordinateFrame = coordinateEntry.Previous });
        if (!RunHistoryWithContext(activeEditor, redo: false, restoreContext)) return false;

        // Template preview history keeps its own counters and leaves the main contexts and dirty
        // flag alone.
        if (activeEditor == _templatePreviewEditor)
        {
            // Math.Max keeps the undo depth at zero or above. An undo depth of 0 stays 0 while the
            // redo depth rises to 1.
            _previewUndoDepth = Math.Max(0, _previewUndoDepth - 1);
            _previewRedoDepth++;
        }
        else
        {
            _undoDepth = Math.Max(0, _undoDepth - 1);
            _redoDepth++;
            // The popped entry moves to the redo stack so a redo can reapply it. A null entry
            // changes no context.
            var entry = _undoAuthoringContexts.Pop();
            _redoAuthoringContexts.Push(entry);
            if (entry != null)
            {
                _authoringContext = entry.PreviousContext ?? _authoringContext with { CoordinateFrame = entry.Previous };
                SynchronizeAuthoringWorkspace();
            }
            // Dirtiness is recomputed, not toggled. Undoing back to the saved fingerprint and
            // name, with no metadata changes, clears it; a session never saved stays dirty.
            IsDirty = _savedDesignFingerprint == null
                || DesignFingerprint(Document) != _savedDesignFingerprint
                || ProjectName != _savedProjectName
                || _metadataDirty;
        }
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
