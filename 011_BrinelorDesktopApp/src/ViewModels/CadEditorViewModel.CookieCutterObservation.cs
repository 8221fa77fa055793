/*
 * Overlays a live cookie-cutter stamp edit onto a workspace snapshot before it is shown. It finds
 * the document objects behind the observed instance's outputs and swaps in diagnostic meshes where
 * the diagnostic has them. It then applies the observation transforms and dims those objects when
 * translucency is on or the draft is invalid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Templates;
using TorviNia.AiClient;
using PriraFen.Modeling.Catalog;
using AvaloniaColor = Avalonia.Media.Color;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>
/// View model for the CAD editor.
/// </summary>
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cached diagnostic evaluation with meshes keyed by output role, plus poses. When null, no
    /// meshes are replaced, and an invalid draft can be dimmed.
    /// </summary>
    private (TorviNia.Geometry.Templates.CookieCutter.CookieCutterEvaluation Evaluation, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose> Poses)? _ccsDiagnostic;

    private ModelWorkspaceSnapshot ApplyCookieCutterObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        var edit = _ccsEdit;
        // Without an active edit session, the snapshot passes through untouched.
        if (edit == null) return snapshot;
        var instance = CookieCutterObservedInstance(document);
        // A null instance gives a null TemplateId, so it also returns here.
        if (instance?.TemplateId != "craft.cookie-cutter-stamp") return snapshot;
        var diag = _ccsDiagnostic;
        var all = new HashSet<Guid>();
        foreach (var output in instance.Outputs)
        {
            // Several document objects can share one output ItemId; outputs with no matching
            // objects are skipped.
            var ids = document.Objects.Where(x => x.ItemId == output.ItemId).Select(x => x.Id).ToHashSet();
            if (ids.Count == 0) continue;
            all.UnionWith(ids);
            // Mesh replacement happens only when the diagnostic holds a mesh for this output's
            // role.
            if (diag is { Meshes: var m }
                && m.TryGetValue(output.Role, out var mesh))
                snapshot = ReplaceCableOrganizerMesh(snapshot, ids, output.Mesh, mesh, instance.Origin);
        }

        // With no matched objects, there is nothing to move or dim.
        if (all.Count == 0) return snapshot;
        var transforms = CookieCutterObservationTransforms(document);
        if (transforms.Count > 0)
            snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, transforms) with { IsInteractionPreview = false };
        // Draft errors count only when no diagnostic exists and the current result can't be used.
        var invalid = diag is null && !edit.CanUseCurrentResult
            && (edit.DraftErrors.Count > 0 || edit.State == TemplateEditState.Invalid);
        if (!_ccsTranslucent && !invalid) return snapshot;
        // Preview triangles refer to objects by their position in snapshot.Objects rather than by
        // Id, so the matched Ids are mapped to indices.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(p => all.Contains(p.Id))
            .Select(p => p.i).ToHashSet();
        // Matched meshes and triangles get 0.4 opacity, keeping their own color or a fallback hex.
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes.Select(m => all.Contains(m.ObjectId)
                ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m).ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles.Select(t => indices.Contains(t.ObjectIndex)
                ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t).ToArray()
        };
    }
}
