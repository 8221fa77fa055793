/*
 * Applies a list of CAD operations to a document one at a time through a CadEditor, then reports
 * how many objects were created and how many targeted objects were changed. Execute validates the
 * whole program, loads either the source or an empty document, and builds a name-to-id table. For
 * each operation it then resolves the targets, lets the optional guard see them, and dispatches to
 * Apply. Apply either calls an editor method or builds the next document itself and passes it to
 * Commit, which stores it as the editor's snapshot. A name bound by a result reference can be used
 * by later operations in the same call, and it is returned only if its object still exists at the
 * end.
 */
using TorviNia.Core.Editing;
using TorviNia.Core.Models;

namespace TorviNia.Core.Operations;

public static partial class CadOperationExecutor
{
    /// <summary>
    /// Runs the operations in order through an editor over the document. Targets are named by
    /// reference and each result reference is bound to the object it made, so later operations can
    /// name it. Booleans, profiles and advanced geometry need their host executors; without one the
    /// operation fails.
    /// </summary>
    public static CadOperationExecutionResult Execute(
        CadDocument source,
        IReadOnlyList<CadOperation> operations,
        bool createNewDocument = false,
        CadOperationBooleanExecutor? booleanExecutor = null,
        CadOperationProfileExecutor? profileExecutor = null,
        IReadOnlyDictionary<string, Guid>? references = null,
        CadWorkplane? workplane = null,
        Action<CadDocument, CadOperation, IReadOnlyList<Guid>>? operationGuard = null,
        CadOperationAdvancedExecutor? advancedExecutor = null,
        bool unmeteredLocalTask = false,
        CancellationToken cancellationToken = default,
        IReadOnlyDictionary<string, Guid>? localReferenceObjectIds = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(operations);
        // The whole program is checked before the editor exists, so an invalid program throws
        // without doing any work.
        CadOperationValidator.ValidateProgram(operations, unmeteredLocalTask);
        var editor = new CadEditor();
        // With createNewDocument set, the source's contents are ignored, although the source must
        // still be non-null.
        editor.LoadDocument(createNewDocument ? CadDocument.Empty : source);
        // A BuildPlate workplane is not passed on; any other plane is set on the editor before the
        // first operation.
        if (workplane is { } plane && plane != CadWorkplane.BuildPlate) editor.SetWorkplane(plane);
        var bound = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // The dictionary is copied, so the caller's dictionary is never changed.
        // localReferenceObjectIds is used only when references is null.
        foreach (var pair in references ?? localReferenceObjectIds ?? new Dictionary<string, Guid>()) bound[pair.Key] = pair.Value;
        // The ids present before any operation runs. An id missing from this set at the end is
        // counted as created.
        var originalIds = editor.Document.Objects.Select(item => item.Id).ToHashSet();
        var modifiedIds = new HashSet<Guid>();

        foreach (var operation in operations)
        {
            // The token is checked once per operation, before it runs. Inside Apply only the
            // advanced executor receives the token, so an editor call that has started always runs
            // to its end.
            cancellationToken.ThrowIfCancellationRequested();
            var targets = ResolveTargets(operation, bound);
            // The guard sees the document as it stands before this operation. Anything the guard
            // throws ends the whole run.
            operationGuard?.Invoke(editor.Document, operation, targets);
            var created = Apply(editor, operation, targets, booleanExecutor, profileExecutor, advancedExecutor, cancellationToken);
            // An operation that names a result but creates nothing stops the run. For example,
            // SetRole with a ResultRef throws InvalidDataException.
            if (operation.ResultRef is { } result)
                AddReference(result, created ?? throw new InvalidDataException("操作 " + operation.Id + " 没有产生结果对象。"), bound);
            MarkModified(targets, originalIds, modifiedIds);
        }

        var document = editor.Document;
        var present = document.Objects.Select(item => item.Id).ToHashSet();
        // Created means present now but not originally. The modified count keeps only ids that are
        // still present, so a target that a later Delete removed is not counted.
        return new CadOperationExecutionResult(
            document,
            present.Count(id => !originalIds.Contains(id)),
            modifiedIds.Count(present.Contains))
        {
            // A name goes with its object: the names of objects the operations removed are not handed on.
            ObjectReferences = bound.Where(pair => present.Contains(pair.Value)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            Workplane = editor.Workplane
        };
    }

    /// <summary>Runs one operation and returns the id of the object it created, if any.</summary>
    private static Guid? Apply(
        CadEditor editor,
        CadOperation operation,
        Guid[] targets,
        CadOperationBooleanExecutor? booleanExecutor,
        CadOperationProfileExecutor? profileExecutor,
        CadOperationAdvancedExecutor? advancedExecutor,
        CancellationToken cancellationToken)
    {
        // The document is read once, before the switch. Cases that build the next document from it
        // (Add, Replace, ReplaceObjects) make no other editor call first, so this value is still
        // current when they commit.
        var document = editor.Document;
        switch (operation.Kind)
        {
            case CadOperationKind.AddShape:
            {
                // Create supplies only the id, name, kind and the remaining record defaults. The
                // operation's ShapeDefinitionId, Role, PrimitiveParameters and Transform replace
                // Create's values, so null parameters stay null even for a Box. If ShapeKind is
                // absent, `.Value` throws InvalidOperationException.
                var kind = operation.ShapeKind!.Value;
                var shape = CadObject.Create(kind, CadObjectNameRules.Normalize(operation.Name!)) with
                {
                    ShapeDefinitionId = operation.ShapeDefinitionId!,
                    Role = operation.Role ?? CadObjectRole.Solid,
                    PrimitiveParameters = operation.PrimitiveParameters,
                    Transform = operation.Transform ?? CreateDefaultTransform(CadObject.GetDefaultSize(kind), editor.Workplane)
                };
                // Text and font are copied only for Text shapes; other kinds keep the record
                // defaults.
                if (kind == CadShapeKind.Text) shape = shape with { Text = operation.Text!, TextFontFamily = operation.TextFontFamily };
                if (operation.Appearance is { } appearance) shape = shape with { Appearance = appearance };
                return Commit(editor, document.Add(shape), shape.Id);
            }
            case CadOperationKind.SetTransform:
                // With snapping off, the transform is stored exactly as given.
                editor.UpdateTransform(targets[0], operation.Transform, useSnap: false);
                return null;
            case CadOperationKind.SetTransforms:
                // Targets and transforms are paired by index. Any transforms beyond the number of
                // targets are ignored.
                for (var index = 0; index < targets.Length; index++)
                    editor.UpdateTransform(targets[index], operation.Transforms![index], useSnap: false);
                return null;
            case CadOperationKind.SetRole:
                editor.SetRole(targets, operation.Role!.Value);
                return null;
            case CadOperationKind.Duplicate:
            {
                // A locked source is refused. The copy gets a new id and is always unlocked;
                // everything else, including ItemId and the name when none is given, is carried
                // over.
                var item = Editable(document, targets[0]);
                var copy = item with
                {
                    Id = Guid.NewGuid(),
                    Name = operation.Name is { } name ? CadObjectNameRules.Normalize(name) : item.Name,
                    Transform = operation.Transform ?? item.Transform,
                    IsLocked = false
                };
                return Commit(editor, document.Add(copy), copy.Id);
            }
            case CadOperationKind.Align:
                // The first target is the reference, and the remaining targets are aligned to it
                // along the axis. The alignment defaults to Center.
                editor.AlignToReference(targets[0], targets.Skip(1), operation.Axis!.Value, operation.Alignment ?? AlignmentPosition.Center);
                return null;
            case CadOperationKind.Mirror:
                // This and the other cases that call Select leave the editor's selection set to
                // these targets after the operation.
                editor.Select(targets);
                editor.MirrorSelected(operation.Axis!.Value);
                return null;
            case CadOperationKind.MoveToPlate:
                editor.MoveToBuildPlate(targets);
                return null;
            case CadOperationKind.SnapBelow:
                editor.SnapToSurfaceBelow(targets);
                return null;
            case CadOperationKind.CenterSelection:
            {
                // Only X and Y are moved. For example, a current centre of (10, 4, 7) and a
                // requested centre of (0, 0) give a delta of (-10, -4, 0).
                var center = CadSelectionTransformService.CalculateCenter(document, targets);
                var delta = new CadVector3(operation.Center.X - center.X, operation.Center.Y - center.Y, 0);
                Commit(editor, CadSelectionTransformService.Translate(document, targets, delta), null);
                return null;
            }
            case CadOperationKind.ApplyTransformDelta:
            {
                // Position and rotation are added, while size is multiplied per axis. A size of
                // (30, 30, 20) with a factor of (2, 1, 0.5) becomes (60, 30, 10). Any locked
                // target throws, and object order is kept because the code maps over every object.
                var delta = operation.TransformDelta!;
                var ids = targets.ToHashSet();
                Commit(editor, document.ReplaceObjects(document.Objects.Select(item => ids.Contains(item.Id)
                    ? Editable(document, item.Id) with
                    {
                        Transform = item.Transform with
                        {
                            Position = item.Transform.Position + delta.Position,
                            RotationDegrees = item.Transform.RotationDegrees + delta.Rotation,
                            Size = new CadVector3(item.Transform.Size.X * delta.SizeFactor.X, item.Transform.Size.Y * delta.SizeFactor.Y, item.Transform.Size.Z * delta.SizeFactor.Z)
                        }
                    }
                    : item)), null);
                return null;
            }
            case CadOperationKind.Boolean:
            {
                // Without an executor the operation throws before the document changes.
                var executor = booleanExecutor ?? throw new InvalidOperationException("布尔运算需要几何内核。");
                var combined = executor(editor, operation.BooleanOperation!.Value, targets);
                // The new name is applied only if the combined object is still in the document
                // after the executor returns. Its id is returned either way, and Execute's final
                // filter drops the reference if the object is gone.
                if (operation.Name is { } name && editor.Document.Objects.Any(item => item.Id == combined.Id))
                {
                    var current = editor.Document.GetRequiredObject(combined.Id);
                    Commit(editor, editor.Document.Replace(current with { Name = CadObjectNameRules.Normalize(name) }), null);
                }
                return combined.Id;
            }
            case CadOperationKind.Group:
                editor.Select(targets);
                editor.GroupSelected(operation.Name);
                return null;
            case CadOperationKind.Ungroup:
                editor.Select(targets);
                editor.UngroupSelected();
                return null;
            case CadOperationKind.RenameGroup:
            {
                // The targets must make up one whole group, as FindWholeGroup determines;
                // otherwise the operation throws.
                var group = CadGroupHierarchy.FindWholeGroup(document, targets) ?? throw new InvalidDataException("操作 " + operation.Id + " 的目标不是一个完整组合。");
                editor.RenameGroup(group.Id, operation.Name!);
                return null;
            }
            case CadOperationKind.SetGroupBooleanEnabled:
            {
                var groupId = operation.GroupId!.Value;
                // SingleOrDefault also throws if two groups share this id. The flag is stored
                // inverted, so enabled = true sets IsBooleanDisabled to false.
                var group = document.Groups.SingleOrDefault(item => item.Id == groupId) ?? throw new InvalidDataException("CAD_GROUP_NOT_FOUND");
                if (group.IsLocked) throw new InvalidOperationException($"逻辑组“{group.Name}”已锁定。");
                Commit(editor, document with
                {
                    Groups = [.. document.Groups.Select(item => item.Id == groupId ? item with { IsBooleanDisabled = !operation.GroupBooleanEnabled!.Value } : item)]
                }, null);
                return null;
            }
            case CadOperationKind.DetachGroupInput:
            {
                var groupId = operation.GroupId!.Value;
                var input = operation.GroupInputId!.Value;
                // The input must currently be a member. After the input is removed, the groups are
                // normalised against the current object ids.
                var group = document.Groups.SingleOrDefault(item => item.Id == groupId) ?? throw new InvalidDataException("CAD_GROUP_NOT_FOUND");
                CadGroupService.EnsureEditable(document, group);
                if (!group.MemberObjectIds.Contains(input)) throw new InvalidDataException("CAD_GROUP_INPUT_REQUIRED");
                var detached = document.Groups.Select(item => item.Id == groupId ? item with { MemberObjectIds = [.. item.MemberObjectIds.Where(id => id != input)] } : item);
                Commit(editor, document with
                {
                    Groups = CadGroupService.NormalizeAfterObjectRemoval(detached, document.Objects.Select(item => item.Id).ToHashSet())
                }, null);
                return null;
            }
            case CadOperationKind.SetPrimitiveParameters:
                editor.UpdatePrimitiveParameters(targets[0], operation.PrimitiveParameters ?? throw new InvalidDataException("操作 " + operation.Id + " 缺少形状参数。"));
                return null;
            case CadOperationKind.SetAppearance:
            {
                var current = document.GetRequiredObject(targets[0]).Appearance;
                // A full Appearance takes precedence. Otherwise the patch is applied to the
                // object's current appearance, and if neither is given the operation throws.
                editor.UpdateAppearance(targets[0], operation.Appearance ?? operation.AppearancePatch?.Apply(current) ?? throw new InvalidDataException("操作 " + operation.Id + " 缺少外观。"));
                return null;
            }
            case CadOperationKind.CreateLinearArray:
                editor.Select(targets);
                editor.CreateLinearArray(operation.Axis!.Value, operation.Count, operation.Spacing);
                return null;
            case CadOperationKind.CreateCircularArray:
                editor.Select(targets);
                editor.CreateCircularArray(operation.Axis!.Value, operation.Count, operation.AngleDegrees, operation.Center);
                return null;
            case CadOperationKind.CreateGridArray:
                editor.Select(targets);
                editor.CreateGridArray(operation.Count, operation.CountY, operation.Spacing, operation.SpacingY);
                return null;
            case CadOperationKind.DuplicateSelection:
                editor.Select(targets);
                // With a transform delta, the copies are made with that delta; without one, they
                // are made by DuplicateSelected.
                if (operation.TransformDelta is { } duplicateDelta) editor.DuplicateWithTransformDelta(duplicateDelta);
                else editor.DuplicateSelected();
                return null;
            case CadOperationKind.SetText:
            {
                var current = document.GetRequiredObject(targets[0]);
                // When the operation carries no text, the object's current font is passed instead
                // of the operation's font.
                editor.UpdateText(targets[0], operation.Text!, operation.Text is null ? current.TextFontFamily : operation.TextFontFamily);
                return null;
            }
            case CadOperationKind.Rename:
            {
                // Locked objects cannot be renamed.
                var item = Editable(document, targets[0]);
                Commit(editor, document.Replace(item with { Name = CadObjectNameRules.Normalize(operation.Name!) }), null);
                return null;
            }
            case CadOperationKind.Delete:
                editor.Select(targets);
                editor.DeleteSelected();
                return null;
            case CadOperationKind.ExtrudeProfile:
            {
                // The profile executor builds the object. Without an explicit transform, the
                // object gets a unit size on the current workplane. It is then added, and its id
                // becomes the result.
                var executor = profileExecutor ?? throw new InvalidOperationException("轮廓拉伸需要几何内核。");
                var item = executor(operation.Profile!, CadObjectNameRules.Normalize(operation.Name!), operation.Role ?? CadObjectRole.Solid,
                    operation.Transform ?? CreateDefaultTransform(CadVector3.One, editor.Workplane));
                return Commit(editor, document.Add(item), item.Id);
            }
            case CadOperationKind.SetWorkplane:
                // The new plane is used by later default transforms in AddShape and ExtrudeProfile
                // and is returned as the result's Workplane.
                editor.SetWorkplane(CadWorkplaneService.Create(operation.WorkplaneOrigin!.Value, operation.WorkplaneNormal!.Value));
                return null;
            case CadOperationKind.ResetWorkplane:
                editor.ResetWorkplane();
                return null;
            case CadOperationKind.AdvancedGeometry:
            {
                var executor = advancedExecutor ?? throw new InvalidOperationException("高级几何需要几何内核。");
                // The target is optional. The name falls back from the operation's name to the
                // source object's name and then to the operation id.
                var sourceObject = targets.Length > 0 ? Editable(document, targets[0]) : null;
                var name = CadObjectNameRules.Normalize(operation.Name ?? sourceObject?.Name ?? operation.Id);
                var item = executor(operation.AdvancedGeometry!, sourceObject!, name, operation.Role ?? sourceObject?.Role ?? CadObjectRole.Solid, cancellationToken);
                // An operator with one target and no result reshapes that object in place.
                if (sourceObject is not null && operation.ResultRef is null)
                    return Commit(editor, document.ReplaceObjects(document.Objects.Select(existing => existing.Id == sourceObject.Id ? item with { Id = sourceObject.Id, ItemId = sourceObject.ItemId } : existing)), null);
                // Otherwise the result is added as a new object under the executor's id, and any
                // source object stays as it was.
                return Commit(editor, document.Add(item), item.Id);
            }
            default:
                // Any kind not handled above throws.
                throw new InvalidDataException("操作 " + operation.Id + " 的类型 " + operation.Kind + " 不能在文档上执行。");
        }
    }

    /// <summary>
    /// Used by Duplicate, Rename, ApplyTransformDelta and AdvancedGeometry to refuse changes to
    /// locked objects.
    /// </summary>
    private static CadObject Editable(CadDocument document, Guid objectId)
    {
        var item = document.GetRequiredObject(objectId);
        if (item.IsLocked) throw new InvalidOperationException($"对象“{item.Name}”已锁定。");
        return item;
    }

    /// <summary>
    /// Returns the created id so a case can commit and return in one expression; in-place changes
    /// pass null.
    /// </summary>
    private static Guid? Commit(CadEditor editor, CadDocument next, Guid? created)
    {
        editor.CommitDocumentSnapshot(next);
        return created;
    }
}
