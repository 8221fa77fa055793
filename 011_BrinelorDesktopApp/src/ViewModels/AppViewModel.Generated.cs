/*
 * Adjusts how pattern coaster template outputs appear in the workspace, builds the library pattern
 * list, turns a chosen pattern into an extruded item, and exposes pen holder edit state. While a
 * pattern coaster edit is open, ApplyPatternCoasterObservation swaps output meshes for section
 * cuts or draft meshes and then applies per-object matrices from
 * PatternCoasterObservationTransforms. Those matrices exist only in print view. An optional draft
 * diagnostic, when present, replaces the saved meshes and print frames for each output role.
 * Section meshes are cached by mesh identity and cutting plane.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.PatternCoaster;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Optional draft result from a pattern coaster edit, keyed by output role. When it holds a
    /// mesh for a role, that mesh and the matching pose stand in for the saved output mesh and
    /// print frame.
    /// </summary>
    private (PatternCoasterModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? _pcoDiagnostic;
    private bool _pcoTranslucent;

    /// <summary>
    /// Yields matrices only in "print" view mode with an open edit. If the displayed model is not
    /// ready yet, warming is started and an empty map is returned, so callers show untransformed
    /// geometry until a later pass.
    /// </summary>
    internal Dictionary<Guid, Matrix4x4> PatternCoasterObservationTransforms(CadDocument document)
    {
        var matrices = new Dictionary<Guid, Matrix4x4>();
        if (_pcoEdit is null || _pcoViewMode != "print" || document.Items is null) return matrices;
        var instance = PatternCoasterObservedInstance(document);
        if (instance is null || instance.TemplateId != "decor.pattern-coaster") return matrices;
        var model = PatternCoasterDisplayedModel(instance);
        if (model is null)
        {
            WarmPatternCoaster(instance);
            return matrices;
        }
        if (!model.Drawable) return matrices;
        var origin = instance.Origin;
        foreach (var output in instance.Outputs)
        {
            var observed = _pcoDiagnostic is { } diagnostic && diagnostic.Meshes.TryGetValue(output.Role, out var mesh)
                ? output with { Mesh = mesh, PrintFrame = diagnostic.Poses[output.Role] }
                : output;
            var matrix = PatternCoasterMemberMatrix(observed, model, _pcoViewMode, _pcoProgress);
            if (matrix is null) continue;
            var source = document.Items.FirstOrDefault(i => i.Id == output.ItemId); if (source is null) continue;
            var memberMatrix = PoseMatrix(source.EditPose.Compose(source.SourceFrame.Inverse()));
            if (!Matrix4x4.Invert(memberMatrix, out var local)) continue;
            // System.Numerics multiplies row vectors left to right. The chain undoes the item's
            // edit placement, moves the instance origin to zero, applies the print matrix, moves
            // back, and then reapplies the placement. The print pose therefore acts about the
            // instance origin and not the world origin.
            var composed = local * Matrix4x4.CreateTranslation((float)-origin.X, (float)-origin.Y, (float)-origin.Z) * matrix.Value * Matrix4x4.CreateTranslation((float)origin.X, (float)origin.Y, (float)origin.Z) * memberMatrix;
            // Every object belonging to the same output item receives the same composed matrix.
            foreach (var obj in document.Objects.Where(x => x.ItemId == output.ItemId)) matrices[obj.Id] = composed;
        }
        return matrices;
    }

    private ModelWorkspaceSnapshot ApplyPatternCoasterObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        var edit = _pcoEdit;
        if (edit is null) return snapshot;
        var instance = PatternCoasterObservedInstance(document);
        if (instance is null || instance.TemplateId != "decor.pattern-coaster") return snapshot;
        var diagnostic = _pcoDiagnostic;
        var all = new HashSet<Guid>();
        foreach (var output in instance.Outputs)
        {
            var objectIds = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
            if (objectIds.Count == 0) continue;
            all.UnionWith(objectIds);
            // Section mode always uses a cut mesh, which may be null. Other modes use the draft
            // mesh for this role when one exists, and otherwise leave the saved mesh in place.
            var replacement = _pcoViewMode == "section"
                ? PatternCoasterSectionMesh(instance, output, diagnostic)
                : diagnostic is { } draft && draft.Meshes.TryGetValue(output.Role, out var draftMesh) ? draftMesh : null;
            if (replacement is not null) snapshot = ReplaceCableOrganizerMesh(snapshot, objectIds, output.Mesh, replacement, instance.Origin);
        }
        // If no document object belongs to any output, the snapshot is returned untouched,
        // skipping transforms and translucency.
        if (all.Count == 0) return snapshot;
        var transforms = PatternCoasterObservationTransforms(document);
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        // Counts as failed only when there is no draft to show and the current result can't be
        // used because of draft errors or an invalid state.
        var failed = !diagnostic.HasValue && !edit.CanUseCurrentResult && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        if (!_pcoTranslucent && !failed) return snapshot;
        // Preview triangles reference objects by position in the snapshot, so the affected object
        // ids are turned into indices here.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, Index: i)).Where(p => all.Contains(p.Id)).Select(p => p.Index).ToHashSet();
        return snapshot with
        {
            RenderMeshes = [.. snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)],
            PreviewTriangles = [.. snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)]
        };
    }

    /// <summary>
    /// Returns null whenever no cut can be made: the saved model is still warming, the model isn't
    /// drawable, or the generator throws one of the two caught exception types. The caller then
    /// keeps the existing mesh.
    /// </summary>
    private CadMeshData PatternCoasterSectionMesh(CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output, (PatternCoasterModel Model, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? diagnostic)
    {
        PatternCoasterModel model;
        CadMeshData source;
        string key;
        if (diagnostic is { } draft && draft.Meshes.TryGetValue(output.Role, out var mesh))
        {
            model = draft.Model;
            source = mesh;
            // Draft meshes have no stored fingerprint, so the key is built from a hash of the mesh
            // itself.
            key = "draft:" + CadTemplateInstance.Hash(mesh);
        }
        else
        {
            var saved = PatternCoasterSavedModel(instance);
            if (saved is null)
            {
                WarmPatternCoaster(instance);
                return null;
            }
            model = saved;
            source = output.Mesh;
            key = output.MeshFingerprint;
        }
        if (!model.Drawable) return null;
        var plane = PatternCoasterCurrentPlane(model, _pcoSection);
        // Round-trip formatting makes planes that differ in any bit of normal or offset produce
        // distinct cache keys.
        key += string.Create(CultureInfo.InvariantCulture, $"|{plane.Id}|{plane.Normal.X:R},{plane.Normal.Y:R},{plane.Normal.Z:R}|{plane.D:R}");
        if (_pcoSectionCache.TryGetValue(key, out var cached)) return cached;
        try
        {
            var section = _pcoGenerator.BuildSection(model, plane, source, CancellationToken.None);
            // The cache is cleared once it holds more than 8 entries, so it never grows beyond 9.
            if (_pcoSectionCache.Count > 8) _pcoSectionCache.Clear();
            _pcoSectionCache[key] = section;
            return section;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Creating the tools also fills the option list, because RefreshLibraryPatterns runs during
    /// construction.
    /// </summary>
    public DoorSignPatternToolsViewModel LibraryPatternTools => _libraryPatternTools ??= CreateLibraryPatternTools();

    public IReadOnlyList<CadPatternOption> LibraryPatternOptions
    {
        get
        {
            // Touching the tools first ensures the options field has been populated before it is
            // read.
            _ = LibraryPatternTools;
            return _libraryPatternOptions;
        }
    }

    private DoorSignPatternToolsViewModel CreateLibraryPatternTools()
    {
        var tools = new DoorSignPatternToolsViewModel("library", "Design.Library") { Favorites = TemplateFavorites, Caption = CadTexts["Design.Library.PatternCaption"] };
        // Each filter change rebuilds the whole option list and raises a change notification for
        // it.
        tools.FilterChanged += (_, _) => RefreshLibraryPatterns(tools);
        RefreshLibraryPatterns(tools);
        return tools;
    }

    private void RefreshLibraryPatterns(DoorSignPatternToolsViewModel tools)
    {
        var options = new List<CadPatternOption>();
        foreach (var id in tools.OrderPatterns(TemplatePatternCatalog.Ids))
        {
            if (!NameplatePatternLibrary.IsAvailable(id) || !tools.Matches(id, false, null)) continue;
            Avalonia.Media.Geometry thumbnail = null;
            try
            {
                thumbnail = NameplatePatternLibrary.Thumbnail(NameplatePatternLibrary.Load(id));
            }
            catch (InvalidDataException)
            {
            }
            options.Add(new CadPatternOption(id, TemplatePatternText.Label(id), thumbnail, "Design.Library.Pattern." + id));
        }
        _libraryPatternOptions = options;
        tools.UpdateEmptyText(options.Count, null);
        OnPropertyChanged(nameof(LibraryPatternOptions));
    }

    [RelayCommand]
    private async Task AddLibraryPatternAsync(string id)
    {
        if (id is null || !TemplateFavorites.IsKnownPattern(id) || !CanModifyFormalDocument) return;
        if (RejectOrdinaryGeometry()) return;
        var contours = NameplatePatternLibrary.Load(id).Contours.Select(ring => ring.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray()).ToArray();
        var points = contours.SelectMany(ring => ring).ToArray();
        var minX = points.Min(p => p.X);
        var maxX = points.Max(p => p.X);
        var minY = points.Min(p => p.Y);
        var maxY = points.Max(p => p.Y);
        // Scales the larger extent to 30 units. For example, a 60 by 20 pattern gets scale 0.5 and
        // becomes 30 by 10. The 1e-6 floor keeps a zero-size pattern from dividing by zero.
        var scale = (float)(30d / Math.Max(1e-6, Math.Max(maxX - minX, maxY - minY)));
        var center = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
        // Centring the bounding box on the origin places the new item symmetrically about zero.
        var rings = contours.Select(ring => ring.Select(p => (p - center) * scale).ToArray()).ToArray();
        var name = TemplatePatternText.Label(id);
        await CreateExtrudedRegionItemAsync(rings, name, "Pattern:" + id, true, null, CancellationToken.None, null, true);
        TemplateFavorites.RememberPattern(id);
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Cad.Status.PatternCreated", new object[] { name }), false);
    }

    /// <summary>
    /// Extrusion and section extraction run on the thread pool. IsBusy stays set for the whole
    /// operation and is cleared in finally, even on cancellation or failure. The thickness falls
    /// back to SvgExtrusionThickness when none is given.
    /// </summary>
    private async Task CreateExtrudedRegionItemAsync(IReadOnlyList<Vector2[]> rings, string name, string sourceSummary, bool createNewItem, Func<CadDocument, CadDocument> decorate, CancellationToken cancellationToken, double? thickness = null, bool registerSections = true)
    {
        EnsureImportAllowed();
        var depth = thickness ?? SvgExtrusionThickness;
        IsBusy = true;
        try
        {
            var (mesh, sections) = await Task.Run<(CadMeshData, IReadOnlyList<IReadOnlyList<Vector2[]>>)>(() =>
            {
                var extruded = CadContourExtruder.Extrude(rings, depth, SvgFillRule.NonZero, cancellationToken);
                // When section registration is off, an empty list is returned and no procedural
                // section assets are created.
                IReadOnlyList<IReadOnlyList<Vector2[]>> regions = registerSections
                    ? CadContourExtruder.ExtractSections(rings, SvgFillRule.NonZero, cancellationToken)
                    : Array.Empty<IReadOnlyList<Vector2[]>>();
                return (extruded, regions);
            }, cancellationToken);
            // Checked again after the background work so that a cancellation arriving late still
            // stops before the document is changed.
            cancellationToken.ThrowIfCancellationRequested();
            var item = ImportedMeshFactory.Create(mesh, name, "#36C6D3", null, null, default);
            var assets = sections.Select((section, index) =>
            {
                var definition = new CadSectionDefinition(section.Select(ring => ring.Select(p => new CadVector2(p.X, p.Y)).ToArray()).ToArray());
                // Each extracted region becomes a section asset named after the item with a
                // 1-based index, such as "Name 1" and "Name 2".
                return new CadProceduralInputAsset(Guid.NewGuid(), item.Name + " " + (index + 1), CadProceduralInputKind.Section, 1L)
                {
                    Section = definition,
                    SourceObjectId = item.Id,
                    SourceSummary = sourceSummary,
                    SourceFingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(definition)))
                };
            }).ToArray();
            var fragment = CadDocument.Empty.AddRange(CenterImportedObjects([item]));
            // The optional decorate hook can rewrite the centred fragment before it is previewed.
            if (decorate is not null) fragment = decorate(fragment);
            await PreviewImportedFragmentAsync(fragment, cancellationToken, assets, createNewItem, true);
            RefreshObjectTree();
            await RefreshPreviewAsync(cancellationToken, true, true, null);
        }
        finally
        {
            IsBusy = false;
            NotifyStateProperties();
        }
    }

    public bool IsPenHolderOpen => _penEdit is not null;

    public Guid? PenHolderInstanceId => _penEdit?.InstanceId;

    /// <summary>
    /// Region and target read as null when no pen holder edit is open, so leftover values from an
    /// earlier edit are not exposed.
    /// </summary>
    public string PenHolderRegion => _penEdit is not null ? _penRegion : null;

    public string PenHolderTarget => _penEdit is not null ? _penTarget : null;

    public bool IsPenHolderSoloCell => _penEdit is not null && _penSoloCell;

    /// <summary>
    /// Starting from a preset localizes the preset's texts and passes no existing instance. Editing
    /// passes the instance and an optional tab instead.
    /// </summary>
    public Task StartPenHolderAsync(string preset, CancellationToken token = default)
        => StartPenHolderCoreAsync(TemplateExampleText.Localize(PenHolderTemplateDefinition.CreatePreset(preset), TemplateExampleText.PenHolderTextIds, null), null, null, token);

    public Task EditPenHolderAsync(CadPartSetTemplateInstance instance, string tab = null, CancellationToken token = default)
        => StartPenHolderCoreAsync(null, instance, tab, token);
}
