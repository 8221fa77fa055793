/*
 * Builds the scene content that the GPU workspace preview draws on top of models: highlight meshes
 * for object overlaps and build-volume violations, face-paint meshes, filament-colored materials,
 * and tube and sphere outlines for a cut plane with its grooves and connectors. Overlay triangles
 * are copied, lifted a little along their face normal and converted from CAD to Y-up coordinates.
 * They are then wrapped in nodes that ignore hit testing. The overlap, build-volume and cut-plane
 * meshes are kept in per-kind list fields, and error nodes are indexed by object id in
 * _workspaceErrorNodes. Each method returns early while a material it needs is still null.
 */
using Avalonia.Controls;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Meshes;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    /// <summary>
    /// Flattens every overlap into (object id, triangle index) pairs from both sides, then groups
    /// them per object with duplicates removed and indices sorted. Overlaps A/B with first [5,2]
    /// and second [7], plus A/C with first [2], give A→[2,5], B→[7] and C→its own indices.
    /// </summary>
    private void AddObjectOverlapOverlays(GroupNode root, ModelWorkspaceSnapshot snapshot)
    {
        if (_overlapMaterial is null)
        {
            return;
        }

        var overlapsByObject = snapshot.ObjectOverlaps
            .SelectMany(overlap => overlap.FirstTriangleIndices.Select(index => (overlap.FirstObjectId, index))
                .Concat(overlap.SecondTriangleIndices.Select(index => (overlap.SecondObjectId, index))))
            .GroupBy(item => item.Item1)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => item.index).Distinct().Order().ToArray());

        // Objects whose ids are in the suppressed set get no overlap overlay at all.
        foreach (var (objectId, triangleIndices) in overlapsByObject.Where(item => !_suppressedWorkspaceErrorObjectIds.Contains(item.Key)))
        {
            // Overlap ids with no matching render mesh are skipped rather than treated as errors.
            var renderMesh = snapshot.RenderMeshes.FirstOrDefault(item => item.ObjectId == objectId);
            if (renderMesh is null)
            {
                continue;
            }

            // Bounds stay null when no object has this id; they are passed on only for the
            // section-view visibility test.
            var objectBounds = snapshot.Objects.FirstOrDefault(item => item.Id == renderMesh.ObjectId)?.Bounds;
            // Null comes back when every listed triangle is hidden by the section view, out of
            // range or degenerate.
            var mesh = CreateTriangleOverlayMesh(renderMesh, objectBounds, SectionViewPercent, triangleIndices, "Object overlap");
            if (mesh is null)
            {
                continue;
            }

            _overlapMeshes.Add(mesh);
            // Overlay vertices stay in the render mesh's own space, so the node takes the
            // transform that CreateYUpTransform builds for that render mesh.
            var node = new MeshModelNode(mesh, _overlapMaterial, "Object overlap")
            {
                IsHitTestVisible = false,
                Transform = new MatrixTransform(CreateYUpTransform(renderMesh)),
            };
            RegisterWorkspaceErrorNode(root, objectId, node);
        }
    }

    private void AddBuildVolumeViolationOverlays(GroupNode root, ModelWorkspaceSnapshot snapshot)
    {
        if (_overlapMaterial is null)
        {
            return;
        }

        // Only partial violations with an OutsideMesh are drawn here; violations flagged
        // HighlightWholeObject and suppressed objects are skipped.
        foreach (var violation in snapshot.BuildVolumeViolations.Where(item => !item.HighlightWholeObject && item.OutsideMesh is not null && !_suppressedWorkspaceErrorObjectIds.Contains(item.ObjectId)))
        {
            // The outside geometry is built without cancellation and, unlike overlap overlays,
            // gets no node transform and no section-view filtering.
            var meshGeometry = GpuMeshGeometryBuilder.Build(violation.OutsideMesh!, 0.05f, CancellationToken.None);
            var mesh = new StandardMesh(meshGeometry.Vertices, meshGeometry.TriangleIndices, $"{violation.ObjectName} outside build volume");
            _buildVolumeViolationMeshes.Add(mesh);
            var node = new MeshModelNode(mesh, _overlapMaterial, "Outside build volume")
            {
                IsHitTestVisible = false,
            };
            RegisterWorkspaceErrorNode(root, violation.ObjectId, node);
        }
    }

    /// <summary>
    /// Adds the node to the scene and records it under its object id, creating the list on first
    /// use, so one object can collect several error nodes, such as an overlap and a build-volume
    /// overlay.
    /// </summary>
    private void RegisterWorkspaceErrorNode(GroupNode root, Guid objectId, SceneNode node)
    {
        root.Add(node);
        if (!_workspaceErrorNodes.TryGetValue(objectId, out var nodes))
        {
            nodes = [];
            _workspaceErrorNodes[objectId] = nodes;
        }

        nodes.Add(node);
    }

    /// <summary>
    /// Unknown paint kinds fall back to the blocker material; the null-forgiving reads assume the
    /// support, blocker and seam materials already exist.
    /// </summary>
    private StandardMaterial FacePaintMaterial(WorkspaceFacePaintKind kind, int extruderIndex) =>
        kind switch
        {
            WorkspaceFacePaintKind.SupportEnforcer => _supportMaterial!,
            WorkspaceFacePaintKind.SupportBlocker => _blockerMaterial!,
            WorkspaceFacePaintKind.MaterialExtruder => ResolveFilamentPaintMaterial(extruderIndex),
            WorkspaceFacePaintKind.Seam => _seamMaterial!,
            _ => _blockerMaterial!,
        };

    /// <summary>
    /// An extruder index outside FilamentColors, or a null list, uses the fallback color text.
    /// Index 1 with ["#FF0000","#00FF00"] yields "#00FF00" and a material named "Material extruder
    /// T2".
    /// </summary>
    private StandardMaterial ResolveFilamentPaintMaterial(int extruderIndex)
    {
        var colorText = FilamentColors is { } colors && extruderIndex >= 0 && extruderIndex < colors.Count
            ? colors[extruderIndex]
            : "#B64BD6";
        // The cache key includes the color text, so changing an extruder's color builds a new
        // material instead of reusing the old one.
        if (_filamentPaintMaterials.TryGetValue((extruderIndex, colorText), out var existing))
        {
            return existing;
        }

        // Text that fails to parse is drawn in the fallback color, but it is still cached under
        // the original text.
        var color = Avalonia.Media.Color.TryParse(colorText, out var parsed)
            ? parsed
            : Avalonia.Media.Color.Parse("#B64BD6");
        // Byte channels are scaled to the 0..1 range that Color4 uses, alpha included.
        var material = CreateModelMaterial(
            new Color4(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f),
            $"Material extruder T{extruderIndex + 1}");
        _filamentPaintMaterials[(extruderIndex, colorText)] = material;
        return material;
    }

    /// <summary>
    /// Does nothing until both the model and the selected materials exist. The selected material is
    /// the base color lightened by 0.14, and both become partly transparent in the below-plate
    /// view.
    /// </summary>
    private void UpdateBaseFilamentMaterials()
    {
        if (_modelMaterial is null || _selectedMaterial is null)
        {
            return;
        }

        var baseColor = ResolveBaseFilamentColor(FilamentColors);
        _modelMaterial.DiffuseColor = ToColor3(baseColor);
        _selectedMaterial.DiffuseColor = ToColor3(Lighten(baseColor, 0.14f));
        _modelMaterial.Opacity = _isBelowPlateView ? 0.58f : 1f;
        _selectedMaterial.Opacity = _isBelowPlateView ? 0.68f : 1f;
    }

    /// <summary>
    /// The first color is used only when the list has more than one entry and that entry parses;
    /// null, single-entry or unparseable lists give the fallback orange.
    /// </summary>
    internal static Avalonia.Media.Color ResolveBaseFilamentColor(IReadOnlyList<string>? filamentColors) =>
        filamentColors is { Count: > 1 } && Avalonia.Media.Color.TryParse(filamentColors[0], out var color)
            ? color
            : Avalonia.Media.Color.Parse("#E09240");

    private static Color3 ToColor3(Avalonia.Media.Color color) => new(color.R / 255f, color.G / 255f, color.B / 255f);
    private static Color3 ToColor3(Vector3 color) => new(color.X, color.Y, color.Z);

    /// <summary>
    /// Moves each RGB channel toward 255 by the given fraction and keeps alpha. For R=100 and
    /// amount 0.14, 100 + 155 × 0.14 = 121.7, which rounds to 122.
    /// </summary>
    private static Avalonia.Media.Color Lighten(Avalonia.Media.Color color, float amount)
    {
        static byte Blend(byte component, float a) =>
            (byte)Math.Clamp(Math.Round(component + (255 - component) * a), 0, 255);
        return Avalonia.Media.Color.FromArgb(color.A, Blend(color.R, amount), Blend(color.G, amount), Blend(color.B, amount));
    }

    /// <summary>
    /// Ranks paint kinds: material extruder 4, blocker 3, enforcer 2, seam 1, and any other kind 0.
    /// </summary>
    internal static int FacePaintPriority(WorkspaceFacePaintKind kind) => kind switch
    {
        WorkspaceFacePaintKind.MaterialExtruder => 4,
        WorkspaceFacePaintKind.SupportBlocker => 3,
        WorkspaceFacePaintKind.SupportEnforcer => 2,
        WorkspaceFacePaintKind.Seam => 1,
        _ => 0,
    };

    /// <summary>
    /// Corner positions come from each paint triangle itself, not from the render mesh. The source
    /// triangle index is used only for the visibility and range checks, and degenerate triangles
    /// are dropped without output.
    /// </summary>
    private static StandardMesh? CreateFacePaintMesh(
        WorkspaceRenderMesh renderMesh,
        ModelBounds? objectBounds,
        double sectionViewPercent,
        IReadOnlyList<WorkspaceFacePaintTriangle> paints)
    {
        var vertices = new List<PositionNormalTextureVertex>(paints.Count * 3);
        var indices = new List<int>(paints.Count * 3);
        // Divides 0.04 by the mesh's representative scale, with the scale floored at 0.01. A scale
        // of 2 gives a local lift of 0.02, and a scale of 0.001 is clamped and gives 4.
        var liftTarget = (float)(0.04 / Math.Max(renderMesh.Transform.RepresentativeScale, 0.01));
        foreach (var paintTriangle in paints)
        {
            var paint = paintTriangle.Paint;
            if (!IsSourceTriangleVisible(renderMesh, objectBounds, paint.TriangleIndex, sectionViewPercent))
            {
                continue;
            }

            // The offset is computed in long so a large index cannot overflow. Negative indices,
            // or triangles whose third index would fall past the index buffer, are skipped.
            var sourceOffset = (long)paint.TriangleIndex * 3L;
            if (sourceOffset < 0 || sourceOffset + 2 >= renderMesh.Mesh.TriangleIndices.Length)
            {
                continue;
            }

            var first = paintTriangle.First;
            var second = paintTriangle.Second;
            var third = paintTriangle.Third;

            var firstVector = new Vector3((float)first.X, (float)first.Y, (float)first.Z);
            var secondVector = new Vector3((float)second.X, (float)second.Y, (float)second.Z);
            var thirdVector = new Vector3((float)third.X, (float)third.Y, (float)third.Z);
            // The normal follows the corner winding; a squared length under 1e-10 marks a
            // degenerate triangle, which would not normalize.
            var localNormal = Vector3.Cross(secondVector - firstVector, thirdVector - firstVector);
            Vector3 yUpNormal;
            int baseIndex;
            if (localNormal.LengthSquared() >= 1e-10f)
            {
                localNormal = Vector3.Normalize(localNormal);
                yUpNormal = TorviNia.Core.Models.CadCoordinateSystem.CadToYUp(localNormal);
                baseIndex = vertices.Count;
                foreach (var point in new[] { firstVector, secondVector, thirdVector })
                {
                    // Each corner is pushed along the face normal before the CAD to Y-up
                    // conversion, so the copy lies just off the original surface.
                    var lifted = point + localNormal * liftTarget;
                    vertices.Add(new PositionNormalTextureVertex(
                        TorviNia.Core.Models.CadCoordinateSystem.CadToYUp(lifted),
                        yUpNormal,
                        Vector2.Zero));
                }

                // Each kept triangle gets three new vertices, so no vertex is shared between
                // triangles.
                indices.Add(baseIndex);
                indices.Add(baseIndex + 1);
                indices.Add(baseIndex + 2);
            }
        }

        // Null signals that no triangle survived, and callers then add no node.
        return vertices.Count == 0
            ? null
            : new StandardMesh(vertices.ToArray(), indices.ToArray(), "Workspace face paint");
    }

    /// <summary>
    /// Uses the same lift and conversion as the face-paint mesh, but it reads the corners from the
    /// render mesh's own vertex and index buffers after removing repeated triangle indices.
    /// </summary>
    private static StandardMesh? CreateTriangleOverlayMesh(
        WorkspaceRenderMesh renderMesh,
        ModelBounds? objectBounds,
        double sectionViewPercent,
        IEnumerable<int> triangleIndices,
        string name)
    {
        var sourceIndices = triangleIndices.Distinct().ToArray();
        var vertices = new List<PositionNormalTextureVertex>(sourceIndices.Length * 3);
        var indices = new List<int>(sourceIndices.Length * 3);
        var liftTarget = (float)(0.04 / Math.Max(renderMesh.Transform.RepresentativeScale, 0.01));
        foreach (var triangleIndex in sourceIndices)
        {
            if (!IsSourceTriangleVisible(renderMesh, objectBounds, triangleIndex, sectionViewPercent))
            {
                continue;
            }

            var sourceOffset = (long)triangleIndex * 3L;
            if (sourceOffset < 0 || sourceOffset + 2 >= renderMesh.Mesh.TriangleIndices.Length)
            {
                continue;
            }

            // The checked cast would throw above int range; the bound check just before keeps the
            // offset within the index array.
            var indexOffset = checked((int)sourceOffset);
            var first = ToVector(renderMesh.Mesh.Vertices[renderMesh.Mesh.TriangleIndices[indexOffset]].Position);
            var second = ToVector(renderMesh.Mesh.Vertices[renderMesh.Mesh.TriangleIndices[indexOffset + 1]].Position);
            var third = ToVector(renderMesh.Mesh.Vertices[renderMesh.Mesh.TriangleIndices[indexOffset + 2]].Position);
            var localNormal = Vector3.Cross(second - first, third - first);
            if (localNormal.LengthSquared() < 1e-10f)
            {
                continue;
            }

            localNormal = Vector3.Normalize(localNormal);
            var yUpNormal = TorviNia.Core.Models.CadCoordinateSystem.CadToYUp(localNormal);
            var baseIndex = vertices.Count;
            foreach (var point in new[] { first, second, third })
            {
                var lifted = point + localNormal * liftTarget;
                vertices.Add(new PositionNormalTextureVertex(
                    TorviNia.Core.Models.CadCoordinateSystem.CadToYUp(lifted),
                    yUpNormal,
                    Vector2.Zero));
            }

            indices.Add(baseIndex);
            indices.Add(baseIndex + 1);
            indices.Add(baseIndex + 2);
        }

        return vertices.Count == 0
            ? null
            : new StandardMesh(vertices.ToArray(), indices.ToArray(), name);
    }

    /// <summary>
    /// Draws nothing unless all five cut-plane materials exist. The plane corners are then drawn as
    /// one closed tube loop, followed by groove strips, connector outlines and a normal arrow.
    /// </summary>
    private void AddCutPlanePreview(GroupNode root, WorkspaceCutPlanePreview preview)
    {
        if (_cutPlaneMaterial is null || _plugConnectorMaterial is null || _dowelConnectorMaterial is null || _snapConnectorMaterial is null || _grooveMaterial is null)
        {
            return;
        }

        var outlineMesh = MeshFactory.CreateTubeMeshAlongPath(
            preview.Corners.Select(ToYUp).ToArray(),
            radius: 0.36f,
            isTubeClosed: false,
            isPathClosed: true,
            segments: 8,
            pathPositionTextureCoordinates: null,
            generateTextureCoordinates: false,
            name: "Cut plane outline");
        _cutPlaneMeshes.Add(outlineMesh);
        root.Add(new MeshModelNode(outlineMesh, _cutPlaneMaterial, "Cut plane outline")
        {
            IsHitTestVisible = false,
        });

        if (preview.GroovePreview is { } groovePreview)
        {
            // The counter numbers groove strips 1, 2, … in their node and mesh names.
            var grooveStripIndex = 0;
            foreach (var groove in groovePreview.Strips)
            {
                var name = $"Dovetail groove preview {++grooveStripIndex}";
                var grooveMesh = MeshFactory.CreateTubeMeshAlongPath(
                    groove.Corners.Select(ToYUp).ToArray(),
                    radius: 0.5f,
                    isTubeClosed: false,
                    isPathClosed: true,
                    segments: 8,
                    pathPositionTextureCoordinates: null,
                    generateTextureCoordinates: false,
                    name);
                _cutPlaneMeshes.Add(grooveMesh);
                root.Add(new MeshModelNode(grooveMesh, _grooveMaterial, name)
                {
                    IsHitTestVisible = false,
                });
            }
        }

        foreach (var visualConnector in preview.Connectors)
        {
            // Unknown connector types get a generic name and reuse the cut-plane material.
            var connectorName = visualConnector.Connector.Type switch
            {
                WorkspaceCutConnectorType.Plug => "Plug connector preview",
                WorkspaceCutConnectorType.Dowel => "Dowel connector preview",
                WorkspaceCutConnectorType.Snap => "Snap connector preview",
                _ => "Connector preview",
            };
            var connectorMaterial = visualConnector.Connector.Type switch
            {
                WorkspaceCutConnectorType.Plug => _plugConnectorMaterial,
                WorkspaceCutConnectorType.Dowel => _dowelConnectorMaterial,
                WorkspaceCutConnectorType.Snap => _snapConnectorMaterial,
                _ => _cutPlaneMaterial,
            };
            // Stroke numbering restarts at 1 for each connector, so a snap's prongs are named "…
            // 1" and "… 2".
            var strokeIndex = 0;
            // Snap connectors draw as two prongs; plug and dowel connectors as one
            // polygon outline.
            foreach (var outline in CreateCutConnectorOutlines(visualConnector))
            {
                var name = $"{connectorName} {++strokeIndex}";
                // Each outline is drawn as a closed path, so the two ends of a snap prong's arc
                // are joined by a straight segment.
                var connectorMesh = MeshFactory.CreateTubeMeshAlongPath(
                    outline.Select(ToYUp).ToArray(),
                    radius: 0.46f,
                    isTubeClosed: false,
                    isPathClosed: true,
                    segments: 8,
                    pathPositionTextureCoordinates: null,
                    generateTextureCoordinates: false,
                    name);
                _cutPlaneMeshes.Add(connectorMesh);
                root.Add(new MeshModelNode(connectorMesh, connectorMaterial, name)
                {
                    IsHitTestVisible = false,
                });
            }
        }

        var center = ToYUp(preview.Center);
        var normalTip = ToYUp(preview.NormalTip);
        // The arrow is drawn only when the tip lies more than 0.001 from the center, which is 1e-6
        // squared, so a zero-length tube is never built. The sphere at the tip marks the positive
        // side.
        if (Vector3.DistanceSquared(center, normalTip) > 1e-6f)
        {
            var normalMesh = MeshFactory.CreateTubeMeshAlongPath(
                new[] { center, normalTip },
                radius: 0.48f,
                isTubeClosed: false,
                isPathClosed: false,
                segments: 8,
                pathPositionTextureCoordinates: null,
                generateTextureCoordinates: false,
                name: "Cut plane positive normal");
            _cutPlaneMeshes.Add(normalMesh);
            root.Add(new MeshModelNode(normalMesh, _cutPlaneMaterial, "Cut plane positive normal")
            {
                IsHitTestVisible = false,
            });
            root.Add(new SphereModelNode(normalTip, 1.25f, _cutPlaneMaterial, "Cut plane positive side")
            {
                IsHitTestVisible = false,
            });
        }
    }

    /// <summary>
    /// Shapes outside triangle, square and hexagon are drawn as a 32-sided circle approximation.
    /// The points are placed in the plane spanned by AxisU and AxisV around Center, starting at the
    /// connector's rotation.
    /// </summary>
    private static WorkspacePoint3[] CreateCutConnectorOutline(WorkspaceCutConnectorPreview preview)
    {
        var sides = preview.Connector.Shape switch
        {
            WorkspaceCutConnectorShape.Triangle => 3,
            WorkspaceCutConnectorShape.Square => 4,
            WorkspaceCutConnectorShape.Hexagon => 6,
            _ => 32,
        };

        var rotation = preview.Connector.RotationDegrees * Math.PI / 180.0;
        var points = new WorkspacePoint3[sides];
        for (var index = 0; index < sides; index++)
        {
            // For a square with rotation 0 and radius 5, the points lie at about (u,v) = (5,0),
            // (0,5), (−5,0), (0,−5).
            var angle = rotation + (Math.PI * 2.0 * index / sides);
            var u = Math.Cos(angle) * preview.Radius;
            var v = Math.Sin(angle) * preview.Radius;
            points[index] = new WorkspacePoint3(
                preview.Center.X + preview.AxisU.X * u + preview.AxisV.X * v,
                preview.Center.Y + preview.AxisU.Y * u + preview.AxisV.Y * v,
                preview.Center.Z + preview.AxisU.Z * u + preview.AxisV.Z * v);
        }

        return points;
    }

    /// <summary>
    /// Snap connectors return two prong arcs; every other type returns its one polygon wrapped in
    /// an array.
    /// </summary>
    internal static IReadOnlyList<WorkspacePoint3[]> CreateCutConnectorOutlines(WorkspaceCutConnectorPreview preview) =>
        preview.Connector.Type == WorkspaceCutConnectorType.Snap
            ? CreateSnapCutConnectorOutlines(preview)
            : new[] { CreateCutConnectorOutline(preview) };

    /// <summary>
    /// Two prongs for a snap connector. The stored radius is the outer cap circle;
    /// the prongs are drawn on the bulged size ring, scaled to that radius.
    /// </summary>
    private static WorkspacePoint3[][] CreateSnapCutConnectorOutlines(WorkspaceCutConnectorPreview preview)
    {
            // For size 10, bulge 0.2 and tolerance 0.4, sizeRadius is 5 and capRadius is max(6,
            // 5.2) = 6. With a preview radius of 6 the ratio is 1, so middleRadius is also 6.
            var sizeRadius = preview.Connector.Size / 2.0;
            var capRadius = Math.Max(
                sizeRadius * (1.0 + preview.Connector.SnapBulgeProportion),
                sizeRadius + preview.Connector.SizeTolerance / 2.0);
            var radiusRatio = preview.Radius / capRadius;
            var middleRadius = sizeRadius * (1.0 + preview.Connector.SnapBulgeProportion) * radiusRatio;
            var spaceWidth = sizeRadius * preview.Connector.SnapSpaceProportion;
            // This is the half-span of each prong arc. A space proportion of 0.3 gives spaceWidth
            // 1.5 and acos(0.3) ≈ 1.266 rad, so each prong covers about 145°.
            var bottomAngle = Math.Acos(spaceWidth / sizeRadius);
            var userRotation = preview.Connector.RotationDegrees * Math.PI / 180.0;

            WorkspacePoint3[] CreateProng(double angleRotation)
            {
                // 21 points give 20 equal steps from angleRotation − bottomAngle to angleRotation
                // + bottomAngle.
                const int steps = 21;
                var points = new WorkspacePoint3[steps];
                for (var index = 0; index < steps; index++)
                {
                    var angle = angleRotation - bottomAngle + bottomAngle * 2.0 * index / (steps - 1);
                    // (−sin, cos) puts angle 0 on +V, so the prong centered at π/2 points along −U
                    // and the one at 3π/2 along +U before the user rotation turns both within the
                    // U/V plane.
                    var u0 = -Math.Sin(angle) * middleRadius;
                    var v0 = Math.Cos(angle) * middleRadius;
                    var u = u0 * Math.Cos(userRotation) - v0 * Math.Sin(userRotation);
                    var v = u0 * Math.Sin(userRotation) + v0 * Math.Cos(userRotation);
                    // Maps the rotated (u,v) offset into 3D through the connector's plane axes,
                    // the same way the polygon outline does.
                    points[index] = new WorkspacePoint3(
                        preview.Center.X + preview.AxisU.X * u + preview.AxisV.X * v,
                        preview.Center.Y + preview.AxisU.Y * u + preview.AxisV.Y * v,
                        preview.Center.Z + preview.AxisU.Z * u + preview.AxisV.Z * v);
                }

                return points;
            }

            // Prongs at 90° and 270°.
            return new[] { CreateProng(Math.PI / 2.0), CreateProng(3.0 * Math.PI / 2.0) };
    }
}
