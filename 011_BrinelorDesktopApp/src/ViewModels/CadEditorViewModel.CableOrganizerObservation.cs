/*
 * Adjusts how a cable-organizer part is shown while its "observe" panel is open, and wires up the
 * cable-winder editor entry points. RefreshCableOrganizerObservation rebuilds the panel's
 * view-mode, insert-step, reference and translucency chips plus the progress bar and notices from
 * the _clip fields. ApplyCableOrganizerObservation then rewrites a workspace snapshot for that
 * mode: a cached cut-away section mesh, a print-pose transform, an accent on the selected route's
 * notch triangles, and optional translucency. The section mesh is cached by output fingerprint in
 * _clipSectionCache, so it is rebuilt only when the geometry changes.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using Brinelor.Desktop.Localization;
using TorviNia.AiClient;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Colour given to the triangles of the selected cable route's notch in every view mode except
    /// "section".
    /// </summary>
    internal const string CableOrganizerRouteAccentColor = "#2F6FEB";
    /// <summary>
    /// Last built section mesh and the output fingerprint it was built for; null when nothing is
    /// cached or the last build failed.
    /// </summary>
    private (string Fingerprint, TorviNia.Core.Models.CadMeshData Mesh)? _clipSectionCache;
    // START CABLEORGANIZER VM//
    private void RefreshCableOrganizerObservation()
    {
        // Both the panel and an edit session are needed; without either the block is left as it
        // was.
        if (_clipPanel is not { } panel || _clipEdit is not { } edit)
        {
            return;
        }

        var block = ClipBlock("observe");
        var chips = new List<DeskPlateChip>();
        // One chip per view mode, with "insert", "section" and "print" getting their own
        // automation ids and any other mode falling back to "Assembled".
        chips.AddRange(CableOrganizerViewModes.Select(mode => new DeskPlateChip(
            CadTexts["CableOrganizer.View." + mode],
            "", "Viewport.ObserveMode." + (mode == "insert" ? "Insert" : mode == "section" ? "Section" : mode == "print" ? "Print" : "Assembled"),
            new RelayCommand(() => SetCableOrganizerViewMode(mode)),
            isSelected: mode == _clipViewMode)));
        // Insert-step chips show as selected only in insert mode and only for the step that
        // matches the current progress.
        chips.AddRange(CableOrganizerInsertSteps.Select(step => new DeskPlateChip(
            step + "%",
            "", "Design.CableOrganizer.View.Insert." + step,
            new RelayCommand(() => SetCableOrganizerInsertProgress(step)),
            isSelected: _clipViewMode == "insert" && _clipInsertProgress == step)));
        // A reference value of 0 means the reference is hidden, so the chip's label switches and
        // it shows as unselected.
        chips.Add(new DeskPlateChip(
            _clipReference > 0 ? CadTexts.Format("CableOrganizer.View.Reference", _clipReference) : CadTexts["CableOrganizer.View.ReferenceHidden"],
            "", "Viewport.ReferenceOpacity",
            new RelayCommand(CycleCableOrganizerReference),
            isSelected: _clipReference > 0));
        chips.Add(new DeskPlateChip(
            CadTexts["CableOrganizer.View.Translucent"],
            "", "Design.CableOrganizer.View.Translucent",
            new RelayCommand(() => SetCableOrganizerTranslucent(!_clipTranslucent)),
            isSelected: _clipTranslucent));
        block.Chips = chips;
        // A pending edit result takes priority over the committed instance, so the text follows
        // unsaved parameter changes.
        var instance = _clipResult ?? edit.Committed;
        var model = instance is null ? null : TorviNia.Core.Templates.CableOrganizerParameterResolver.Evaluate(instance.Parameters);
        var route = model?.Routes.FirstOrDefault(r => r.Slot == _clipSlot) ?? model?.Routes.FirstOrDefault();
        var routeLabel = CadTexts.Format("CableOrganizer.View.ProgressLabel", route?.Label ?? "C1");
        var viewName = CadTexts["CableOrganizer.View." + _clipViewMode];
        if (_clipViewMode == "insert" && route is not null)
        {
            // In insert mode the cable's centre at the current progress is checked against the
            // route's section using the cable radius (diameter / 2). A penetration above 0.01 is
            // shown as interference; anything smaller counts as a clean insert.
            var center = TorviNia.Core.Templates.CableOrganizerModel.InsertCenter(route, _clipInsertProgress);
            var metrics = TorviNia.Core.Templates.CableOrganizerParameterResolver.PenetrationAt(route.Section, route.Diameter / 2d, center);
            viewName = metrics.Item1 > 0.01
                ? CadTexts.Format("CableOrganizer.View.CurrentInterference", _clipInsertProgress, route.Label, ClipMm(metrics.Item1))
                : CadTexts.Format("CableOrganizer.View.CurrentInsert", _clipInsertProgress, route.Label);
        }

        (block.Progress ??= new DeskPlateProgress(
            "Design.CableOrganizer.View.InsertProgress", SetCableOrganizerInsertProgress))
            .Show(_clipViewMode == "insert" ? _clipInsertProgress : 100, routeLabel);
        // Only one summary line is shown, holding the mode name or the insert/interference text
        // built above.
        block.Lines = [new DeskPlateLine(CadTexts["CableOrganizer.View.Current"], viewName, "Design.CableOrganizer.View.Current")];
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["CableOrganizer.View.Rule"], "Design.CableOrganizer.View.Rule")
        };
        // Adds a note when the reference is hidden, next to the notice with the general rule.
        if (_clipReference == 0)
        {
            notices.Add(new(PpNoticeKind.Info, CadTexts["CableOrganizer.View.ReferenceHiddenNote"], "Design.CableOrganizer.View.ReferenceHidden"));
        }

        // Explains that the reference view depends on the viewport dimensions being switched on.
        if (!ShowViewportDimensions)
        {
            notices.Add(new(PpNoticeKind.Info, CadTexts["CableOrganizer.View.ReferenceNeedsDimensions"], "Design.CableOrganizer.View.ReferenceDimensions"));
        }

        block.Notices = notices;
        // Clears the caption and figure fields so nothing from an earlier state of this block is
        // still shown.
        block.Caption = "";
        block.Figure = null;
        block.FigureAccent = null;
        block.FigureCaption = "";
        panel.SetBlock("observe", block);
    }

    /// <summary>
    /// Returns the snapshot unchanged unless an edit session is open, the observed instance is the
    /// cable-organizer template, its item exists and the item owns at least one object. The steps
    /// run in order: the section swap, then the print transform, then the route accent, then
    /// translucency.
    /// </summary>
    private ModelWorkspaceSnapshot ApplyCableOrganizerObservation(CadDocument document, ModelWorkspaceSnapshot snapshot)
    {
        if (_clipEdit is null)
        {
            return snapshot;
        }

        if (CableOrganizerObservedInstance(document) is not { TemplateId: "stands-holders.cable-organizer" } instance
            || document.Items?.FirstOrDefault(i => i.Id == _clipItemId) is not { } item)
        {
            return snapshot;
        }

        // Ids of all document objects that belong to the edited item; later steps only touch
        // render meshes and previews of these objects.
        var objects = document.Objects.Where(o => o.ItemId == _clipItemId).Select(o => o.Id).ToHashSet();
        if (objects.Count == 0)
        {
            return snapshot;
        }

        // Only the first template output is used, for both the section mesh and the route accent.
        var output = instance.Outputs[0];
        // If the section cannot be built it returns null and the assembled mesh stays in place.
        if (_clipViewMode == "section" && CableOrganizerSectionMesh(instance, output) is { } sectionMesh)
        {
            snapshot = ReplaceCableOrganizerMesh(snapshot, objects, output.Mesh, sectionMesh, instance.Origin);
        }

        if (_clipViewMode == "print")
        {
            // The print matrix is applied inside the item's unposed frame. First the edit pose is
            // undone, then the instance origin is moved to zero, the print delta is applied, the
            // origin is moved back and the pose is applied again. If the pose cannot be inverted,
            // the snapshot stays as it is.
            var pose = PoseMatrix(item.EditPose.Compose(item.SourceFrame.Inverse()));
            if (Matrix4x4.Invert(pose, out var inversePose))
            {
                var center = instance.Origin;
                var printDelta = DeviceStandPrintMatrix(output, 0);
                var world = inversePose
                    * Matrix4x4.CreateTranslation((float)-center.X, (float)-center.Y, (float)-center.Z)
                    * printDelta
                    * Matrix4x4.CreateTranslation((float)center.X, (float)center.Y, (float)center.Z)
                    * pose;
                // Applies the same world matrix to each of the item's objects and clears
                // IsInteractionPreview on the result.
                snapshot = WorkspaceInteractionSnapshotTransformer.Apply(snapshot, objects.ToDictionary(id => id, _ => world))
                    with { IsInteractionPreview = false };
            }
        }

        // The section mesh differs from the output mesh, so the route accent is skipped in section
        // mode.
        if (_clipViewMode != "section"
            && TorviNia.Core.Templates.CableOrganizerParameterResolver.Evaluate(instance.Parameters) is { HasGeometry: true } model
            && model.Routes.FirstOrDefault(r => r.Slot == _clipSlot) is { } route
            && CableOrganizerRouteTriangles(output.Mesh, route) is { Length: > 0 } accent)
        {
            // Accent indices refer to triangles of the output mesh, so they are only attached to
            // render meshes with the same number of triangle indices.
            snapshot = snapshot with
            {
                RenderMeshes = snapshot.RenderMeshes.Select(m => objects.Contains(m.ObjectId)
                    && m.Mesh.TriangleIndices.Length == output.Mesh.TriangleIndices.Length
                        ? m with { AccentTriangles = accent, AccentColorHex = CableOrganizerRouteAccentColor }
                        : m).ToArray()
            };
        }

        if (!_clipTranslucent)
        {
            return snapshot;
        }

        // PreviewTriangles point to objects by their position in snapshot.Objects, so the item's
        // object ids are turned into those positions here.
        var indices = snapshot.Objects.Select((x, i) => (x.Id, i)).Where(p => objects.Contains(p.Id)).Select(p => p.i).ToHashSet();
        // Translucency gives opacity 0.4 and a grey base colour to any mesh or preview triangle
        // that has no colour of its own.
        return snapshot with
        {
            RenderMeshes = snapshot.RenderMeshes
                .Select(m => objects.Contains(m.ObjectId) ? m with { Opacity = 0.4, BaseColorHex = m.BaseColorHex ?? "#9AA6B4" } : m)
                .ToArray(),
            PreviewTriangles = snapshot.PreviewTriangles
                .Select(t => indices.Contains(t.ObjectIndex) ? t with { Opacity = 0.4, BaseColorHex = t.BaseColorHex ?? "#9AA6B4" } : t)
                .ToArray()
        };
    }

    private TorviNia.Core.Models.CadMeshData? CableOrganizerSectionMesh(
        CadPartSetTemplateInstance instance, CadPartSetTemplateOutput output)
    {
        // The geometry fingerprint is used as the cache key when present; otherwise the mesh
        // fingerprint is used.
        var fingerprint = output.GeometryFingerprint ?? output.MeshFingerprint;
        if (_clipSectionCache is { Fingerprint: var cached, Mesh: var mesh } && cached == fingerprint)
        {
            return mesh;
        }

        try
        {
            var model = TorviNia.Core.Templates.CableOrganizerParameterResolver.Evaluate(instance.Parameters);
            // BuildSection gets CancellationToken.None, so this build cannot be cancelled.
            var section = _clipGenerator.BuildSection(model, CancellationToken.None);
            _clipSectionCache = (fingerprint!, section);
            return section;
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException)
        {
            // On InvalidOperationException or InvalidDataException the cache is cleared and null
            // is returned, and the caller keeps the normal mesh. Any other exception is passed on.
            _clipSectionCache = null;
            return null;
        }
    }

    private static ModelWorkspaceSnapshot ReplaceCableOrganizerMesh(
        ModelWorkspaceSnapshot snapshot, HashSet<Guid> objects,
        TorviNia.Core.Models.CadMeshData local, TorviNia.Core.Models.CadMeshData sectionLocal,
        TorviNia.Core.Models.CadVector3 origin)
    {
        // Turns the section mesh through a pose whose origin is the negated instance origin. The
        // same shifted mesh is used both for the render mesh and for the rebuilt previews.
        var mesh = DeskPlateGeometryKit.Transform(sectionLocal, TorviNia.Core.Models.CadRigidPose.Identity with
            { Origin = new TorviNia.Core.Models.CadVector3(-origin.X, -origin.Y, -origin.Z) });
        var renderMeshes = snapshot.RenderMeshes.ToList();
        var replaced = new Dictionary<Guid, Matrix4x4?>();
        for (var i = 0; i < renderMeshes.Count; i++)
        {
            var rendered = renderMeshes[i];
            // A render mesh counts as the instance output only if it has the same, non-zero vertex
            // count as the output mesh and its first vertex equals the output's first vertex plus
            // the origin. For example, local (1,2,3) and origin (10,0,5) need (11,2,8), within
            // 0.0001 on each axis.
            if (!objects.Contains(rendered.ObjectId)
                || rendered.Mesh.Vertices.Length != local.Vertices.Length
                || local.Vertices.Length == 0)
            {
                continue;
            }

            var actual = rendered.Mesh.Vertices[0].Position;
            var source = local.Vertices[0].Position;
            if (Math.Abs(actual.X - source.X - origin.X) > 0.0001
                || Math.Abs(actual.Y - source.Y - origin.Y) > 0.0001
                || Math.Abs(actual.Z - source.Z - origin.Z) > 0.0001)
            {
                continue;
            }

            var (bMin, bMax) = DeskPlateGeometryKit.Bounds(mesh);
            // The new mesh gets fresh bounds, and the route accent is removed because its triangle
            // indices do not fit the section mesh.
            renderMeshes[i] = rendered with
            {
                Mesh = mesh,
                SourceBounds = new ModelBounds(bMin.X, bMin.Y, bMin.Z, bMax.X, bMax.Y, bMax.Z),
                AccentTriangles = null, AccentColorHex = null
            };
            // The render mesh's PostTransform is kept so the rebuilt preview triangles can be
            // placed the same way.
            replaced[rendered.ObjectId] = rendered.PostTransform;
        }

        if (replaced.Count == 0)
        {
            return snapshot;
        }

        var objectIndices = snapshot.Objects.Select((x, i) => (x.Id, i))
            .Where(p => replaced.ContainsKey(p.Id)).ToDictionary(p => p.i, p => p.Id);
        // The old preview triangles of each replaced object are dropped and then rebuilt from the
        // section mesh. Selection, colour, opacity and guide flag are copied from that object's
        // first old triangle, with defaults false, null, 1 and false if it had none.
        var previews = snapshot.PreviewTriangles
            .Where(t => !objectIndices.ContainsKey(t.ObjectIndex)).ToList();
        foreach (var (index, id) in objectIndices)
        {
            var template = snapshot.PreviewTriangles.FirstOrDefault(t => t.ObjectIndex == index);
            var transform = replaced[id] ?? Matrix4x4.Identity;
            WorkspacePoint3 P(TorviNia.Core.Models.CadVector3 pt)
            {
                var v = Vector3.Transform(new Vector3((float)pt.X, (float)pt.Y, (float)pt.Z), transform);
                return new WorkspacePoint3(v.X, v.Y, v.Z);
            }

            var triangles = mesh.TriangleIndices;
            for (var t = 0; t < triangles.Length; t += 3)
            {
                previews.Add(new WorkspacePreviewTriangle(
                    P(mesh.Vertices[triangles[t]].Position),
                    P(mesh.Vertices[triangles[t + 1]].Position),
                    P(mesh.Vertices[triangles[t + 2]].Position),
                    index, template?.Selected ?? false, t / 3,
                    template?.BaseColorHex, template?.Opacity ?? 1, template?.IsGuide ?? false));
            }
        }

        return snapshot with { RenderMeshes = renderMeshes, PreviewTriangles = previews };
    }

    internal static int[] CableOrganizerRouteTriangles(TorviNia.Core.Models.CadMeshData mesh, TorviNia.Core.Templates.CableOrganizerRoute route)
    {
        var notch = route.Section.Notch;
        // Notch points are 2D: their X is matched to a vertex's X and their Y to the vertex's Z,
        // each within 1e-6.
        bool OnNotch(TorviNia.Core.Models.CadVector3 v) => notch.Any(
            s => Math.Abs(s.X - v.X) < 1e-6 && Math.Abs(s.Y - v.Z) < 1e-6);
        var indices = new List<int>();
        var triangles = mesh.TriangleIndices;
        for (var t = 0; t < triangles.Length; t += 3)
        {
            var va = mesh.Vertices[triangles[t]].Position;
            var vb = mesh.Vertices[triangles[t + 1]].Position;
            var vc = mesh.Vertices[triangles[t + 2]].Position;
            // A triangle belongs to the notch only if all three of its corners lie on the notch
            // outline.
            if (!OnNotch(va) || !OnNotch(vb) || !OnNotch(vc))
            {
                continue;
            }

            var e1X = vb.X - va.X; var e1Y = vb.Y - va.Y; var e1Z = vb.Z - va.Z;
            var e2X = vc.X - va.X; var e2Y = vc.Y - va.Y; var e2Z = vc.Z - va.Z;
            var nx = e1Y * e2Z - e1Z * e2Y;
            var ny = e1Z * e2X - e1X * e2Z;
            var nz = e1X * e2Y - e1Y * e2X;
            var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Keeps triangles whose normal makes an angle of more than 60° with the Y axis
            // (|ny|/len < 0.5). This selects the notch walls and leaves out faces facing ±Y. For
            // example, a normal of (0,0,1) is kept and (0,1,0) is not. Degenerate triangles with a
            // zero normal are skipped.
            if (len > 0 && Math.Abs(ny) / len < 0.5)
            {
                indices.Add(t / 3);
            }
        }

        return indices.ToArray();
    }
// END CABLEORGANIZER VM//
    // CABLEWINDERVIEW vm/
    public bool IsCableWinderOpen => _windEdit is not null;
    public Guid? CableWinderInstanceId => _windEdit?.InstanceId;
    public string? CableWinderEnd => _windEdit is null ? null : _windEnd;
    /// <summary>
    /// An unknown preset id falls back to "F11-A" instead of failing.
    /// </summary>
    public Task StartCableWinderAsync(string preset, CancellationToken token = default)
        => StartCableWinderCoreAsync(
            CableWinderTemplateDefinition.CreatePreset(
                CableWinderTemplateDefinition.PresetIds.Contains(preset) ? preset : "F11-A"),
            null, token);

    public Task EditCableWinderAsync(CadPartSetTemplateInstance instance, CancellationToken token = default)
        => StartCableWinderCoreAsync(null, instance, token);

    /// <summary>
    /// Reads the current field values of the winder panel, with keys compared by ordinal
    /// (case-sensitive) rules. _windPanel must be set before this is called.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> CableWinderValues()
        => _windPanel!.Fields.ToDictionary(p => p.Key, p => p.Value.Parameter.ToContractValue(), StringComparer.Ordinal);
}
// CABLEWINDERVIEW vm/
