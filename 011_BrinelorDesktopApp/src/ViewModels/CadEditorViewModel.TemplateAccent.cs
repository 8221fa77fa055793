/*
 * Adds the template accent preview and helpers that show template part-set drafts in the
 * workspace. The accent view model is created on first use, and its color-change event makes the
 * assembly preview rebuild only when the preview accent differs from the one recorded in
 * _assemblySourcePreviewAccent. The static helpers give draft members stable ids and choose which
 * outputs to display. ShowTemplateDraftMembers then rewrites a workspace snapshot: it hides the
 * given objects and adds draft member meshes posed and styled like a source object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private TemplateAccentViewModel? _templateAccent;
    private string? _assemblySourcePreviewAccent;

    /// <summary>
    /// Created on first access, so the change handler is attached exactly once per editor.
    /// </summary>
    public TemplateAccentViewModel TemplateAccent => _templateAccent ??= CreateTemplateAccent();

    public string TemplateAccentToggleText =>
        CadTexts[ShowTemplateAccent ? "Design.View.AccentOn" : "Design.View.AccentOff"];

    /// <summary>
    /// Null while the accent display is off, so the preview is then built without an accent color.
    /// </summary>
    internal string? PreviewAccentColor => ShowTemplateAccent ? TemplateAccent.ColorHex : null;

    private TemplateAccentViewModel CreateTemplateAccent()
    {
        var accent = new TemplateAccentViewModel();
        accent.EffectiveColorChanged += (_, _) => RefreshAccentPreview();
        return accent;
    }

    private void RefreshAccentPreview()
    {
        // The comparison ignores case, so "#ff8800" and "#FF8800" count as equal and trigger no
        // rebuild; two nulls also match.
        if (string.Equals(_assemblySourcePreviewAccent, PreviewAccentColor, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Clearing the cached preview makes the scheduled refresh rebuild it instead of reusing a
        // preview that carries the old accent.
        _assemblySourcePreview = null;
        SchedulePreviewRefresh(true);
    }

    private static bool DocumentHasTemplateAccents(CadDocument document)
    {
        // A document without procedural data yields false.
        return document.Procedural is { } procedural &&
            procedural.Program.Nodes.Any(HasTemplateAccent);
    }

    internal static Guid TemplateDraftObjectId(Guid instanceId, string role)
    {
        // The id is the first 16 of the 32 SHA-256 bytes over a fixed prefix, the instance id in
        // "N" form (32 hex digits, no hyphens) and the role. The same instance and role therefore
        // always map to the same id across calls and sessions.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("template-draft-member|" + instanceId.ToString("N") + "|" + role));
        return new Guid(hash.AsSpan(0, 16));
    }

    internal static bool TemplateDraftSameMembers(IReadOnlyCollection<string> roles, CadPartSetTemplateInstance instance)
    {
        // Requires equal counts and every output role present in roles. With roles ["top","leg"]
        // and outputs top and leg the result is true; adding a third role makes the counts differ,
        // so it is false.
        return roles.Count == instance.Outputs.Count &&
            instance.Outputs.All(output => roles.Contains(output.Role));
    }

    internal static IReadOnlyList<CadPartSetTemplateOutput> TemplateDisplayedOutputs(
        CadPartSetTemplateInstance instance,
        IReadOnlyList<string>? roles,
        IReadOnlyDictionary<string, CadMeshData>? meshes,
        IReadOnlyDictionary<string, CadRigidPose>? frames,
        Func<string, string> name)
    {
        // Without complete draft data, the instance's stored outputs are shown unchanged.
        if (roles is null || meshes is null || frames is null)
        {
            return instance.Outputs;
        }

        if (TemplateDraftSameMembers(roles, instance))
        {
            // With the same members, each output keeps its id, name and other fields and only
            // takes the draft mesh and print frame. Every output role must be a key in both
            // dictionaries, or the lookup throws.
            return [.. instance.Outputs.Select(output => output with
            {
                Mesh = meshes[output.Role],
                PrintFrame = frames[output.Role],
            })];
        }

        // Otherwise outputs are built in draft role order, with deterministic ids, names from the
        // callback and an empty last field.
        return [.. roles.Select(role => new CadPartSetTemplateOutput(
            role,
            TemplateDraftObjectId(instance.InstanceId, role),
            name(role),
            meshes[role],
            frames[role],
            ""))];
    }

    internal static CadPartSetTemplateOutput TemplateDraftPoseOutput(CadDocument document, CadPartSetTemplateInstance instance)
    {
        // Picks the first output whose document item is visible. If Items is null or nothing
        // matches, it falls back to the first output, which throws when there are no outputs.
        return instance.Outputs.FirstOrDefault(output =>
                document.Items?.FirstOrDefault(item => item.Id == output.ItemId)?.IsVisible == true) ??
            instance.Outputs[0];
    }

    internal static ModelWorkspaceSnapshot ShowTemplateDraftMembers(
        ModelWorkspaceSnapshot snapshot,
        IReadOnlySet<Guid> hidden,
        Guid poseSource,
        IReadOnlyList<(Guid Id, string Name, CadMeshData Mesh)> members,
        CadVector3 origin)
    {
        WorkspaceRenderMesh? sourceMesh = snapshot.RenderMeshes.FirstOrDefault(mesh => mesh.ObjectId == poseSource);
        ModelWorkspaceObject? sourceObject = snapshot.Objects.FirstOrDefault(item => item.Id == poseSource);
        if (sourceMesh is null || sourceObject is null)
        {
            // Without both source entries no members are added, but the hiding below still
            // applies.
            members = Array.Empty<(Guid Id, string Name, CadMeshData Mesh)>();
        }

        // Preview triangles refer to objects by list index, so hidden objects are collected as
        // indices in the original order.
        HashSet<int> hiddenIndices = snapshot.Objects
            .Select((item, index) => (item.Id, index))
            .Where(pair => hidden.Contains(pair.Id))
            .Select(pair => pair.index)
            .ToHashSet();
        // Members count as selected when any hidden object was selected, either by its flag or
        // through the selected-id list.
        bool selected = snapshot.Objects.Any(item => item.IsSelected && hidden.Contains(item.Id)) ||
            snapshot.SelectedObjectIds.Any(hidden.Contains);
        // Hidden objects stay in the list but become invisible, which keeps every existing object
        // index valid for the triangles.
        List<ModelWorkspaceObject> objects = snapshot.Objects
            .Select(item => hidden.Contains(item.Id) ? item with { IsVisible = false } : item)
            .ToList();
        List<WorkspaceRenderMesh> renderMeshes = snapshot.RenderMeshes
            .Where(mesh => !hidden.Contains(mesh.ObjectId))
            .ToList();
        List<WorkspacePreviewTriangle> triangles = snapshot.PreviewTriangles
            .Where(triangle => !hiddenIndices.Contains(triangle.ObjectIndex))
            .ToList();
        Matrix4x4 transform = sourceMesh?.PostTransform ?? Matrix4x4.Identity;
        // Resolves to -1 when the source is missing, so no triangle matches; members then get a
        // null color and opacity 1.
        int sourceIndex = snapshot.Objects
            .Select((item, index) => (item.Id, index))
            .FirstOrDefault(pair => pair.Item1 == poseSource, (Guid.Empty, -1))
            .Item2;
        WorkspacePreviewTriangle? sourceTriangle = snapshot.PreviewTriangles
            .FirstOrDefault(triangle => triangle.ObjectIndex == sourceIndex);

        foreach (var (id, name, memberMesh) in members)
        {
            // Members are first shifted by origin, and the source's post-transform is then applied
            // to get world-space points.
            CadMeshData mesh = TemplateMeshOperations.Translate(memberMesh, origin.X, origin.Y, origin.Z);
            // Empty meshes are skipped, which also keeps the Min and Max calls below away from
            // empty arrays.
            if (mesh.Vertices.Length != 0)
            {
                var (min, max) = DeskPlateGeometryKit.Bounds(mesh);
                // Copying the source render mesh gives members its remaining display settings; the
                // accent data is cleared so no source accent carries over.
                renderMeshes.Add(sourceMesh! with
                {
                    ObjectId = id,
                    Name = name,
                    Mesh = mesh,
                    SourceBounds = new ModelBounds(min.X, min.Y, min.Z, max.X, max.Y, max.Z),
                    Selected = selected,
                    AccentTriangles = null,
                    AccentColorHex = null,
                });
                Vector3[] world = mesh.Vertices
                    .Select(vertex => Vector3.Transform(new Vector3((float)vertex.Position.X, (float)vertex.Position.Y, (float)vertex.Position.Z), transform))
                    .ToArray();

                WorkspacePoint3 Point(int vertex)
                {
                    Vector3 position = world[vertex];
                    return new WorkspacePoint3(position.X, position.Y, position.Z);
                }

                // The member is appended, so its index is the current count, and its triangles
                // refer to that index.
                int objectIndex = objects.Count;
                objects.Add(sourceObject! with
                {
                    Id = id,
                    Name = name,
                    TriangleCount = mesh.TriangleIndices.Length / 3,
                    IsVisible = true,
                    IsSelected = selected,
                    IsPrimarySelected = false,
                    Bounds = new ModelBounds(
                        world.Min(p => p.X),
                        world.Min(p => p.Y),
                        world.Min(p => p.Z),
                        world.Max(p => p.X),
                        world.Max(p => p.Y),
                        world.Max(p => p.Z)),
                });
                int[] indices = mesh.TriangleIndices;
                // Every three consecutive indices form one triangle, and i / 3 numbers the
                // triangles within the member.
                for (int i = 0; i < indices.Length; i += 3)
                {
                    triangles.Add(new WorkspacePreviewTriangle(
                        Point(indices[i]),
                        Point(indices[i + 1]),
                        Point(indices[i + 2]),
                        objectIndex,
                        selected,
                        i / 3,
                        sourceTriangle?.BaseColorHex,
                        sourceTriangle?.Opacity ?? 1d,
                        false));
                }
            }
        }

        // A hidden primary selection is cleared, hidden ids leave the selection and member ids
        // join it when the selection carried over. Overlaps and build-volume violations are
        // returned empty instead of being carried over.
        return snapshot with
        {
            Objects = objects,
            RenderMeshes = renderMeshes,
            PreviewTriangles = triangles,
            SelectedObjectId = snapshot.SelectedObjectId is { } selectedId && hidden.Contains(selectedId)
                ? null
                : snapshot.SelectedObjectId,
            SelectedObjectIds =
            [
                .. snapshot.SelectedObjectIds.Where(selectedObjectId => !hidden.Contains(selectedObjectId)),
                .. (selected ? members.Select(member => member.Id) : Array.Empty<Guid>()),
            ],
            ObjectOverlaps = Array.Empty<WorkspaceObjectOverlap>(),
            BuildVolumeViolations = Array.Empty<WorkspaceBuildVolumeViolation>(),
        };
    }
}
