/*
 * Adds or replaces a template instance in the document's procedural program, evaluates it into a
 * candidate document with the instance's output positioned and selected, and saves the project to
 * a file in two ways. Each method records state before its awaits: the document reference, the
 * name version or the metadata revision. After the awaits it throws, stops, or skips updates when
 * that state has changed. Both save methods run the same chain of savability checks and build a
 * snapshot under the planned file name. They write it atomically, then update the path, name,
 * metadata and dirty flag and raise SessionChanged.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Cad;

public sealed partial class CadDesignSession {
    /// <summary>
    /// Returns a candidate document and does not assign Document; the result is registered in
    /// _templateCandidateSources against the Document it was built from.
    /// </summary>
    public async Task<CadDocument> PlaceTemplateInstanceAsync(
        CadTemplateInstance instance,
        CancellationToken token,
        CadVector3? newPlacement = null,
        CadTemplateInsertMode insertMode = CadTemplateInsertMode.AddToCurrent) {
        EnsureWritable();
        EnsureNoCommandCandidate(true);

        var current = Document.Procedural;
        if (current is not null) CadProceduralEvaluator.EnsureEditable(current, Document);

        // True only when a procedural program exists and one of its nodes already holds a template
        // with this InstanceId, so only re-placement of an existing instance needs edit
        // permission.
        var hasProcedural = current?
            .Program
            .Nodes
            .Any(node => node.Template?.InstanceId == instance.InstanceId) == true;
        if (hasProcedural && !CanEditTemplateInstance(instance.InstanceId)) {
            throw new InvalidOperationException("模板输出、所属物品或组不可编辑。");
        }
        instance.Validate();

        // Kept by reference so that, after each await, ReferenceEquals can detect any replacement
        // of Document during evaluation.
        var beforeDocument = Document;
        var before = current;
        // With no procedural state yet, evaluation starts from an empty program with a fresh id,
        // no nodes and no parameters.
        var baseProgram = before?.Program ?? new CadProceduralProgram(
            Guid.NewGuid(),
            [],
            new Dictionary<string, double>(),
            []);
        // Reusing the existing node id makes re-placement replace the node rather than add a
        // second one; a new instance gets "template_" plus its Guid as 32 hex digits without
        // hyphens.
        var id =
            baseProgram.Nodes.FirstOrDefault(node =>
                    node.Template?.InstanceId == instance.InstanceId)?.Id
            ?? "template_" + instance.InstanceId.ToString("N");
        var templateNode = new CadFeatureNode(
                id,
                _documentNames().Nameplate,
                [],
                []) { Template = instance };
        // A replaced node keeps its position in the node order; a new node goes to the end.
        var nodes = baseProgram.Nodes.Any(node => node.Id == id)
            ? baseProgram.Nodes.Select(node => node.Id == id ? templateNode : node).ToArray()
            : baseProgram.Nodes.Append(templateNode).ToArray();
        var program = baseProgram with { Nodes = nodes };
        // This id finds the output in the evaluated document and also finds an earlier placement
        // of the same output in the current document.
        var objectId = CadProceduralGraph.ObjectId(
            program.Id,
            id,
            "template_" + id);

        // Note All: on an empty object list this is true, so a fresh design item is added and made
        // active to receive the nameplate; a nameplate not yet in the design asked for as a new
        // item gets one too.
        var hasOwnedObject = Document.Objects.All(object_ => object_.Id == objectId)
            || insertMode == CadTemplateInsertMode.NewItem && Document.Objects.All(object_ => object_.Id != objectId);
        // Evaluation re-runs the program over the procedural base document when one exists, not
        // over the already evaluated Document.
        var baseDocument = before?.BaseDocument ?? Document;
        // The added item only happens when the document has an Items list; it gets a fresh id,
        // identity pose and becomes the active item.
        if (hasOwnedObject && Document.Items is { } designItems) {
            var targetItem = new CadDesignItem(
                Guid.NewGuid(),
                _documentNames().Nameplate,
                default,
                CadRigidPose.Identity);
            baseDocument = baseDocument with {
                Items = designItems
                    .Append(targetItem)
                    .ToArray(),
                ActiveItemId = targetItem.Id
            };
        }
        // The scope lives until the method returns, so both evaluations below share its executors.
        await using var scope = new DesktopCadGeometryWorker.EvaluationScope(null, null);
        var executors = scope.Executors;
        // The boolean and profile executors are wrapped so each call also receives the
        // cancellation token; when the scope supplies none, null is passed instead.
        var evaluation = await CadProceduralEvaluator.EvaluateAsync(
            baseDocument,
            program,
            before,
            executors.Boolean is { } boolean
                ? new CadOperationBooleanExecutor((editor, operation, ids) => boolean(editor, operation, ids, token))
                : null,
            executors.Profile is { } profile
                ? new CadOperationProfileExecutor((profileDefinition, name, role, transform) => profile(profileDefinition, name, role, transform, token))
                : null,
            before?.EnvironmentFingerprint ?? "cad-managed-v1",
            executors.Advanced,
            null,
            null,
            null,
            null,
            token);
        // Cancellation is checked first, then staleness; either way no partial result is returned.
        token.ThrowIfCancellationRequested();
        if (!ReferenceEquals(beforeDocument, Document)) {
            throw new InvalidOperationException("工程已经改变，姓名牌结果已作废。");
        }

        var output = evaluation.Document.GetRequiredObject(objectId);
        var existing = beforeDocument.Objects.FirstOrDefault(
            object_ => object_.Id == objectId);
        // The platform center is looked up only for a first placement; an object already in the
        // document keeps its current position.
        var (centerX, centerY) = existing is not null
            ? default((double, double))
            : GetPlatformCenter();
        // For a new object, newPlacement overrides X and Y individually, and Z is half the
        // output's height, e.g. a height of 4 gives Z = 2.
        var position = existing is null
            ? new CadVector3(
                newPlacement?.X ?? centerX,
                newPlacement?.Y ?? centerY,
                output.Transform.Size.Z / 2d)
            : existing.Transform.Position;
        // When evaluation put the object elsewhere, the move is captured as a procedural direct
        // edit and the program is evaluated again from that state, so the position is carried by
        // the procedural record.
        if (output.Transform.Position != position) {
            var moved = evaluation.Document with {
                Objects = evaluation.Document.Objects
                    .Select(object_ => object_.Id == objectId
                        ? object_ with {
                            Transform = object_.Transform with { Position = position }
                        }
                        : object_)
                    .ToArray()
            };
            var placedState = CadProceduralDirectEditing.Capture(
                evaluation.Document,
                moved,
                [objectId]);
            evaluation = await CadProceduralEvaluator.EvaluateAsync(
                placedState.BaseDocument,
                program,
                placedState,
                executors.Boolean is { } placementBoolean
                    ? new CadOperationBooleanExecutor((editor, operation, ids) => placementBoolean(editor, operation, ids, token))
                    : null,
                executors.Profile is { } placementProfile
                    ? new CadOperationProfileExecutor((profileDefinition, name, role, transform) => placementProfile(profileDefinition, name, role, transform, token))
                    : null,
                placedState.EnvironmentFingerprint,
                executors.Advanced,
                null,
                null,
                null,
                null,
                token);
            token.ThrowIfCancellationRequested();
            if (!ReferenceEquals(beforeDocument, Document)) {
                throw new InvalidOperationException("工程已经改变，姓名牌位置结果已作废。");
            }
        }

        // Only the template output is selected, and DesignData comes from the current Document
        // rather than from evaluation.
        var document = evaluation.Document.WithSelection(new HashSet<Guid> { objectId }) with {
            DesignData = Document.DesignData
        };
        _templateCandidateSources.Add(document, Document);
        return document;
    }


    public async Task SaveProjectAsync(
        string path,
        CancellationToken cancellationToken = default) {
        // Every check runs before any path handling, so a throw here leaves no file written.
        EnsureTemplateOutputAllowed();
        EnsurePictureFrameMembersSavable();
        EnsureHolidayPendantSavable();
        EnsurePatternCoasterSavable();
        EnsurePhotoPlaqueSavable();
        EnsureCookieCutterSavable();
        EnsureHandStampSavable();
        EnsureStencilSavable();
        EnsureEmbossToolSavable();
        EnsureNapkinRingSavable();
        EnsureBookmarkSavable();
        EnsureBearingHousingSavable();
        EnsureBushingSavable();
        EnsureSplitCollarSavable();
        EnsureWritable();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Relative paths become absolute and the extension is appended when absent,
        // case-insensitively, so "Plate" and "Plate.SELRITIA" both end up as files with that
        // extension.
        var normalizedPath = Path.GetFullPath(path);
        if (!normalizedPath.EndsWith(
                ".selritia",
                StringComparison.OrdinalIgnoreCase)) {
            normalizedPath += ".selritia";
        }

        // The project name follows the file name, e.g. a path ending in "Plate.selritia" gives
        // "Plate".
        var plannedName = Path.GetFileNameWithoutExtension(normalizedPath);
        // These counters let the code after the write tell whether a rename or a metadata edit
        // happened meanwhile.
        var observedNameVersion = _projectNameVersion;
        var observedMetadataRevision = _metadataRevision;
        // The snapshot's metadata name is forced to the planned name; with no metadata yet, new
        // metadata is created with that name.
        var snapshot = CreateProjectSnapshot() with {
            BusinessMetadata = (_projectBusinessMetadata
                ?? new CadProjectBusinessMetadata(plannedName, null)) with { Name = plannedName }
        };
        await CadProjectFileService.SaveAtomicAsync(
                snapshot,
                normalizedPath,
                cancellationToken)
            .ConfigureAwait(false);
        // Set even if another project was opened during the write, since the file does hold this
        // snapshot.
        LastSavedSnapshot = snapshot;
        LastSaveCleanupDiagnostic = null;
        // If a different project is open now, the session's path, name and dirty state are left
        // alone.
        if (Document.ProjectId != snapshot.Document.ProjectId) return;

        ProjectPath = normalizedPath;
        _savedProjectName = plannedName;
        // The name is adopted only if nothing renamed the project during the write; incrementing
        // the version lets other pending saves see that a change occurred. Extensions already in
        // the session are kept in preference to the snapshot's.
        if (_projectNameVersion == observedNameVersion) {
            ProjectName = plannedName;
            _projectBusinessMetadata = snapshot.BusinessMetadata with {
                Extensions = _projectBusinessMetadata?.Extensions
                    ?? snapshot.BusinessMetadata.Extensions
            };
            _automaticProjectNamePending = false;
            _projectNameVersion++;
        }
        if (_metadataRevision == observedMetadataRevision) _metadataDirty = false;
        _savedDesignFingerprint = DesignFingerprint(
            snapshot.Document,
            snapshot.AuthoringContext);
        // Compared against the current Document, so edits made during the write still leave the
        // session dirty.
        IsDirty = DesignFingerprint(Document, null) != _savedDesignFingerprint
            || _authoringContext != snapshot.AuthoringContext
            || ProjectName != _savedProjectName
            || _metadataDirty;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The large-project callback and _projectBudget go to the desktop file service; returns false
    /// when that service reports nothing saved, in which case only LastSaveCleanupDiagnostic
    /// changes.
    /// </summary>
    public async Task<bool> TrySaveProjectAsync(
        string path,
        Func<long, CancellationToken, Task<bool>> confirmLargeProject,
        CancellationToken cancellationToken = default) {
        EnsureTemplateOutputAllowed();
        EnsurePictureFrameMembersSavable();
        EnsureHolidayPendantSavable();
        EnsurePatternCoasterSavable();
        EnsurePhotoPlaqueSavable();
        EnsureCookieCutterSavable();
        EnsureHandStampSavable();
        EnsureStencilSavable();
        EnsureEmbossToolSavable();
        EnsureNapkinRingSavable();
        EnsureBookmarkSavable();
        EnsureBearingHousingSavable();
        EnsureBushingSavable();
        EnsureSplitCollarSavable();
        EnsureWritable();
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Path normalization is left to the file service here instead of being done inline.
        var normalizedPath = DesktopProjectFileService.NormalizePath(path);
        var plannedName = Path.GetFileNameWithoutExtension(normalizedPath);
        var observedNameVersion = _projectNameVersion;
        var observedMetadataRevision = _metadataRevision;
        var snapshot = CreateProjectSnapshot() with {
            BusinessMetadata = (_projectBusinessMetadata
                ?? new CadProjectBusinessMetadata(plannedName, null)) with { Name = plannedName }
        };
        var document = await DesktopProjectFileService.SaveAtomicAsync(
                snapshot,
                normalizedPath,
                _projectBudget,
                confirmLargeProject,
                cancellationToken)
            .ConfigureAwait(false);
        // Recorded before the Saved check so an unsaved attempt still exposes its cleanup
        // diagnostic.
        LastSaveCleanupDiagnostic = document.CleanupDiagnostic;
        if (!document.Saved) return false;
        LastSavedSnapshot = snapshot;
        // True because the file was written, even though another project is now open and is not
        // updated.
        if (Document.ProjectId != snapshot.Document.ProjectId) return true;
        ProjectPath = normalizedPath;
        _savedProjectName = plannedName;
        if (_projectNameVersion == observedNameVersion) {
            ProjectName = plannedName;
            _projectBusinessMetadata = snapshot.BusinessMetadata with {
                Extensions = _projectBusinessMetadata?.Extensions
                    ?? snapshot.BusinessMetadata.Extensions
            };
            _automaticProjectNamePending = false;
            _projectNameVersion++;
        }
        if (_metadataRevision == observedMetadataRevision) _metadataDirty = false;
        // Cleared only after a successful save of the project that is still open.
        RequiresDesktopMigration = false;
        _savedDesignFingerprint = DesignFingerprint(
            snapshot.Document,
            snapshot.AuthoringContext);
        IsDirty = DesignFingerprint(Document, null) != _savedDesignFingerprint
            || _authoringContext != snapshot.AuthoringContext
            || ProjectName != _savedProjectName
            || _metadataDirty;
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
