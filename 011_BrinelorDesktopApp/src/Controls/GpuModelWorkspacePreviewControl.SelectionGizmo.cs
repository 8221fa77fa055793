/*
 * Builds the scene nodes for the selection gizmo in the GPU model workspace preview: move shafts
 * and plane handles, rotation rings or an angle dial, a scale footprint with handles, and corner
 * brackets around the selection. Points are computed in workspace coordinates and converted to the
 * renderer's Y-up space through ToYUp and ToYUpVector. Interactive parts go through AddGizmoNode,
 * which makes them hit-testable and records their transform axis in _gizmoNodeAxes. Decorative
 * lines go through AddOverlayNode, which makes them not hit-testable. Both methods put nodes on
 * the scene's overlay rendering layer when _sceneView is set, and the builders return early when
 * the materials they need are missing.
 */
using System.Numerics;
using Telrabex.SharpEngine.AvaloniaUI;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Avalonia;
using Avalonia.Controls;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

public sealed partial class GpuModelWorkspacePreviewControl : UserControl
{
    /// <summary>
    /// Chooses one of three gizmo layouts from GizmoMode and adds its nodes to root. Move draws
    /// shafts, end cubes and plane squares. Rotate draws rings or a dial. Scale delegates to
    /// AddScaleGizmo.
    /// </summary>
    private void AddSelectionGizmo(GroupNode root, ModelWorkspaceSnapshot snapshot, ModelBounds bounds)
    {
        // Draws nothing unless all four materials exist and the mode is Move, Rotate or Scale.
        if (_axisXMaterial is null ||
            _axisYMaterial is null ||
            _axisZMaterial is null ||
            _selectionMaterial is null ||
            GizmoMode is not (WorkspaceGizmoMode.Move or WorkspaceGizmoMode.Rotate or WorkspaceGizmoMode.Scale))
        {
            return;
        }

        // Default pivot is the middle of the bounds box, for example X from 10 to 30 gives 20.
        var cadCenter = new WorkspacePoint3(
            (bounds.MinX + bounds.MaxX) / 2d,
            (bounds.MinY + bounds.MaxY) / 2d,
            (bounds.MinZ + bounds.MaxZ) / 2d);
        // While a scale drag is running, its stored pivot replaces the box center so the handles
        // stay anchored to the drag.
        if (GizmoMode == WorkspaceGizmoMode.Scale && _dragSelectionPivot is { } dragPivot)
        {
            cadCenter = dragPivot;
        }
        var center = ToYUp(cadCenter);
        // The largest extent times 0.55, clamped to 14..38. An extent of 20 gives 11, raised to
        // 14. An extent of 50 gives 27.5. An extent of 100 gives 55, capped at 38.
        var shaftLength = (float)Math.Clamp(Math.Max(bounds.Width, Math.Max(bounds.Depth, bounds.Height)) * 0.55, 14, 38);
        // Shafts are drawn thicker when the active transform axis is a single axis.
        var shaftThickness = TransformAxis is WorkspaceTransformAxis.X or WorkspaceTransformAxis.Y or WorkspaceTransformAxis.Z ? 1.05f : 0.82f;

        if (GizmoMode == WorkspaceGizmoMode.Scale)
        {
            AddScaleGizmo(root, bounds, cadCenter);
            return;
        }

        if (GizmoMode == WorkspaceGizmoMode.Rotate)
        {
            // Rotation uses its own center and radius from the snapshot rather than the bounds
            // center computed above.
            var rotationGeometry = GetSelectionRotationGeometry(snapshot);
            cadCenter = rotationGeometry.Center;
            var rotationRadius = (float)rotationGeometry.Radius;

            // During a rotation drag only the dial for the dragged axis is shown, replacing all
            // three rings.
            if (IsRotationDialVisible)
            {
                AddRotationDial(root, cadCenter, _dragAxis, rotationRadius);
                return;
            }

            AddRotationRing(root, cadCenter, WorkspaceTransformAxis.X, rotationRadius, _axisXMaterial);
            AddRotationRing(root, cadCenter, WorkspaceTransformAxis.Y, rotationRadius, _axisYMaterial);
            AddRotationRing(root, cadCenter, WorkspaceTransformAxis.Z, rotationRadius, _axisZMaterial);

            return;
        }

        // Each box is centered half a shaft length from the pivot, so it spans from the pivot to
        // the shaft's tip.
        AddGizmoNode(
            root,
            new BoxModelNode(center + new Vector3(shaftLength / 2f, 0, 0), new Vector3(shaftLength, shaftThickness, shaftThickness), _axisXMaterial, "Gizmo X shaft"),
            WorkspaceTransformAxis.X);
        // The Y shaft runs along -Z because ToYUpVector maps workspace Y to negative renderer Z.
        AddGizmoNode(
            root,
            new BoxModelNode(center + new Vector3(0, 0, -shaftLength / 2f), new Vector3(shaftThickness, shaftThickness, shaftLength), _axisYMaterial, "Gizmo Y shaft"),
            WorkspaceTransformAxis.Y);
        // Workspace Z becomes renderer Y, so the Z shaft points up.
        AddGizmoNode(
            root,
            new BoxModelNode(center + new Vector3(0, shaftLength / 2f, 0), new Vector3(shaftThickness, shaftLength, shaftThickness), _axisZMaterial, "Gizmo Z shaft"),
            WorkspaceTransformAxis.Z);

        // Cubes of size 3 sit at each shaft tip, registered to the same axis as their shaft.
        AddGizmoNode(root, new BoxModelNode(center + new Vector3(shaftLength, 0, 0), new Vector3(3f, 3f, 3f), _axisXMaterial, "Gizmo X handle"), WorkspaceTransformAxis.X);
        AddGizmoNode(root, new BoxModelNode(center + new Vector3(0, 0, -shaftLength), new Vector3(3f, 3f, 3f), _axisYMaterial, "Gizmo Y handle"), WorkspaceTransformAxis.Y);
        AddGizmoNode(root, new BoxModelNode(center + new Vector3(0, shaftLength, 0), new Vector3(3f, 3f, 3f), _axisZMaterial, "Gizmo Z handle"), WorkspaceTransformAxis.Z);

        // For the maximum shaft length of 38, each plane square is 7.22 wide and offset 10.26
        // along both of its axes.
        var planeSize = shaftLength * 0.19f;
        var planeOffset = shaftLength * 0.27f;
        // Each plane handle is a square only 0.5 thick along the axis it excludes. The XY square
        // is thin in renderer Y, which is workspace Z.
        AddGizmoNode(
            root,
            new BoxModelNode(center + new Vector3(planeOffset, 0, -planeOffset), new Vector3(planeSize, 0.5f, planeSize), _selectionMaterial, "Gizmo XY plane"),
            WorkspaceTransformAxis.XY);
        AddGizmoNode(
            root,
            new BoxModelNode(center + new Vector3(planeOffset, planeOffset, 0), new Vector3(planeSize, planeSize, 0.5f), _selectionMaterial, "Gizmo XZ plane"),
            WorkspaceTransformAxis.XZ);
        AddGizmoNode(
            root,
            new BoxModelNode(center + new Vector3(0, planeOffset, -planeOffset), new Vector3(0.5f, planeSize, planeSize), _selectionMaterial, "Gizmo YZ plane"),
            WorkspaceTransformAxis.YZ);
    }

    /// <summary>
    /// Draws the padded bottom outline of the bounds with four uniform-scale corner handles. When
    /// ScaleAxisHandlesEnabled is set, it also adds X and Y handle pairs with their lines and a
    /// vertical Z line ending in a handle.
    /// </summary>
    private void AddScaleGizmo(GroupNode root, ModelBounds bounds, WorkspacePoint3 centerCad)
    {
        if (_axisXMaterial is null || _axisYMaterial is null || _axisZMaterial is null || _selectionMaterial is null)
        {
            return;
        }

        // Padding is 8% of the larger horizontal extent, clamped to 3..8. A width of 50 gives 4.
        // The same padding also lifts the Z handle above MaxZ.
        var padding = (float)Math.Clamp(Math.Max(bounds.Width, bounds.Depth) * 0.08, 3, 8);
        var handleSize = 3.6f;
        var minX = (float)bounds.MinX - padding;
        var maxX = (float)bounds.MaxX + padding;
        var minY = (float)bounds.MinY - padding;
        var maxY = (float)bounds.MaxY + padding;
        // Everything lies on the bottom face of the bounds, at MinZ, and is not padded downward.
        var minZ = (float)bounds.MinZ;
        var centerX = (float)centerCad.X;
        var centerY = (float)centerCad.Y;

        // The array lists each outline edge as a start and end pair, so corners appear twice. The
        // tick and guide lists in the dial use the same pairing with the same false flag.
        Vector3[] footprint =
        [
            ToYUp(new WorkspacePoint3(minX, minY, minZ)),
            ToYUp(new WorkspacePoint3(maxX, minY, minZ)),
            ToYUp(new WorkspacePoint3(maxX, minY, minZ)),
            ToYUp(new WorkspacePoint3(maxX, maxY, minZ)),
            ToYUp(new WorkspacePoint3(maxX, maxY, minZ)),
            ToYUp(new WorkspacePoint3(minX, maxY, minZ)),
            ToYUp(new WorkspacePoint3(minX, maxY, minZ)),
            ToYUp(new WorkspacePoint3(minX, minY, minZ))
        ];
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, footprint, false, new Color4(0.16f, 0.75f, 0.76f, 1f), 2f, "Scale footprint"));

        // Corner handles sit on the padded footprint and all map to the Uniform axis.
        foreach (var corner in new[]
        {
            new WorkspacePoint3(minX, minY, minZ),
            new WorkspacePoint3(maxX, minY, minZ),
            new WorkspacePoint3(maxX, maxY, minZ),
            new WorkspacePoint3(minX, maxY, minZ)
        })
        {
            AddGizmoNode(root, new BoxModelNode(ToYUp(corner), new Vector3(handleSize), _selectionMaterial, "Uniform scale corner"), WorkspaceTransformAxis.Uniform);
        }

        if (!ScaleAxisHandlesEnabled)
        {
            return;
        }

        // The X and Y handles pass through the pivot's X and Y, which can be the drag pivot rather
        // than the box center, while the footprint stays on the bounds.
        foreach (var handle in new[]
        {
            new WorkspacePoint3(minX, centerY, minZ),
            new WorkspacePoint3(maxX, centerY, minZ)
        })
        {
            AddGizmoNode(root, new BoxModelNode(ToYUp(handle), new Vector3(handleSize), _axisXMaterial, "X scale handle"), WorkspaceTransformAxis.X);
        }

        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, [
            ToYUp(new WorkspacePoint3(minX, centerY, minZ)),
            ToYUp(new WorkspacePoint3(maxX, centerY, minZ))
        ], false, new Color4(0.91f, 0.25f, 0.25f, 1f), 2.4f, "X scale axis"));

        foreach (var handle in new[]
        {
            new WorkspacePoint3(centerX, minY, minZ),
            new WorkspacePoint3(centerX, maxY, minZ)
        })
        {
            AddGizmoNode(root, new BoxModelNode(ToYUp(handle), new Vector3(handleSize), _axisYMaterial, "Y scale handle"), WorkspaceTransformAxis.Y);
        }

        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, [
            ToYUp(new WorkspacePoint3(centerX, minY, minZ)),
            ToYUp(new WorkspacePoint3(centerX, maxY, minZ))
        ], false, new Color4(0.2f, 0.7f, 0.37f, 1f), 2.4f, "Y scale axis"));

        // The Z line starts at the pivot itself and ends padding above the top of the bounds,
        // where the Z handle is placed.
        var verticalStart = ToYUp(centerCad);
        var verticalEnd = ToYUp(new WorkspacePoint3(centerX, centerY, bounds.MaxZ + padding));
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, [verticalStart, verticalEnd], false, new Color4(0.2f, 0.45f, 0.93f, 1f), 2.4f, "Z scale line"));
        AddGizmoNode(root, new BoxModelNode(verticalEnd, new Vector3(handleSize), _axisZMaterial, "Z scale handle"), WorkspaceTransformAxis.Z);
    }

    /// <summary>
    /// Adds a decorative node that picking ignores. It goes on the overlay layer when a scene view
    /// exists.
    /// </summary>
    private void AddOverlayNode(GroupNode root, RenderedNode node)
    {
        node.IsHitTestVisible = false;
        if (_sceneView is not null)
        {
            node.CustomRenderingLayer = _sceneView.Scene.OverlayRenderingLayer;
        }
        root.Add(node);
    }

    /// <summary>
    /// Samples 64 points around the axis's rotation plane in steps of 5.625 degrees and sweeps a
    /// tube mesh along them.
    /// </summary>
    private void AddRotationRing(GroupNode root, WorkspacePoint3 center, WorkspaceTransformAxis axis, float radius, StandardMaterial material)
    {
        Vector3[] points =
            Enumerable.Range(0, 64)
                .Select(index => ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius, 360d * index / 64d)))
                .ToArray();

        // The tube is 0.34 thick for the currently active axis and 0.25 otherwise.
        var mesh = MeshFactory.CreateTubeMeshAlongPath(
            points,
            TransformAxis == axis ? 0.34f : 0.25f,
            false,
            true,
            10,
            null,
            false,
            $"Gizmo {axis} rotation ring");
        // The generated mesh is kept in _gizmoMeshes alongside the node that uses it.
        _gizmoMeshes.Add(mesh);
        AddGizmoNode(
            root,
            new MeshModelNode(mesh, material, $"Gizmo {axis} rotation ring"),
            axis);
    }

    /// <summary>
    /// Draws a double-headed arrow tangent to the circle at angleDegrees, marking the dragged end
    /// of the rotation arc.
    /// </summary>
    private void AddRotationAxisHandle(GroupNode root, WorkspacePoint3 center, WorkspaceTransformAxis axis, float radius, double angleDegrees)
    {
        var handle = ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius, angleDegrees));
        // The tangent comes from the interaction policy in workspace coordinates and is converted
        // with ToYUpVector before normalizing. The radial direction runs from the center to the
        // handle point.
        var axisDirection = Vector3.Normalize(ToYUpVector(OrcaViewportInteractionPolicy.CreateRotationPlaneTangent(axis, angleDegrees)));
        var chordDirection = Vector3.Normalize(handle - ToYUp(center));
        // The shaft extends 6.2 each way along the tangent, 12.4 in total. Each head has two barbs
        // that go 2.6 back along the shaft and 1.8 to either side radially.
        var tail = handle - axisDirection * 6.2f;
        var head = handle + axisDirection * 6.2f;
        Vector3[] entryArrow =
        [
            tail, head,
            head, head - axisDirection * 2.6f + chordDirection * 1.8f,
            head, head - axisDirection * 2.6f - chordDirection * 1.8f,
            tail, tail + axisDirection * 2.6f + chordDirection * 1.8f,
            tail, tail + axisDirection * 2.6f - chordDirection * 1.8f
        ];
        var dialColor = axis switch
        {
            WorkspaceTransformAxis.X => new Color4(0.91f, 0.25f, 0.25f, 1f),
            WorkspaceTransformAxis.Y => new Color4(0.2f, 0.7f, 0.37f, 1f),
            _ => new Color4(0.2f, 0.45f, 0.93f, 1f)
        };

        // The wide white outline is added first, then the narrower axis-colored line is drawn over
        // it, leaving a light border.
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, entryArrow, false, new Color4(1f, 1f, 1f, 0.95f), 4.2f, $"Gizmo {axis} rotation entry outline"));
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, entryArrow, false, dialColor, 2.25f, $"Gizmo {axis} rotation entry"));
    }

    /// <summary>
    /// Draws the dial for one rotation axis. It has a closed outer circle, tick marks every 5
    /// degrees, spokes every 45 degrees, a reference radius at the start angle, and an arc sweeping
    /// the current preview angle with an arrow at its end.
    /// </summary>
    private void AddRotationDial(GroupNode root, WorkspacePoint3 center, WorkspaceTransformAxis axis, float radius)
    {
        // The axis material here only gates drawing: a missing material stops the dial from being
        // built.
        var material = axis switch
        {
            WorkspaceTransformAxis.X => _axisXMaterial,
            WorkspaceTransformAxis.Y => _axisYMaterial,
            _ => _axisZMaterial
        };
        if (material is null)
        {
            return;
        }

        // 73 points at 5-degree steps run from 0 to 360 inclusive, so the last point repeats the
        // first.
        var outerRing = Enumerable.Range(0, 73)
            .Select(index => ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius, index * 5)))
            .ToArray();
        // Each dial element is drawn twice, first as a wider translucent dark shadow and then as a
        // thin light line on top.
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, outerRing, true, new Color4(0.24f, 0.29f, 0.36f, 0.68f), 2.8f, "Rotation dial outer shadow"));
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, outerRing, true, new Color4(0.98f, 0.98f, 0.98f, 1f), 1.35f, "Rotation dial outer circle"));

        var tickPoints = new List<Vector3>(144);
        for (var tick = 0; tick < 72; tick++)
        {
            var angle = tick * 5d;
            // Even ticks, every 10 degrees, reach 1.10 of the radius. Odd ticks reach 1.05.
            var outerRadius = radius * (tick % 2 == 0 ? 1.10f : 1.05f);
            tickPoints.Add(ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius, angle)));
            tickPoints.Add(ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, outerRadius, angle)));
        }
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, tickPoints.ToArray(), false, new Color4(0.24f, 0.29f, 0.36f, 0.62f), 2.3f, "Rotation tick shadow"));
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, tickPoints.ToArray(), false, new Color4(0.98f, 0.98f, 0.98f, 1f), 1.05f, "Rotation 5 degree ticks"));

        var guidePoints = new List<Vector3>(16);
        // Eight spokes run from one third to two thirds of the radius, at 0, 45, 90 and so on.
        for (var guide = 0; guide < 8; guide++)
        {
            var angle = guide * 45d;
            guidePoints.Add(ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius / 3f, angle)));
            guidePoints.Add(ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius * 2f / 3f, angle)));
        }
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, guidePoints.ToArray(), false, new Color4(0.24f, 0.29f, 0.36f, 0.56f), 2.3f, "Rotation guide shadow"));
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, guidePoints.ToArray(), false, new Color4(0.98f, 0.98f, 0.98f, 0.82f), 1.3f, "Rotation 45 degree guides"));

        // The reference line and the arc use 1.15 of the radius, outside the tick ring.
        var referenceLine = new[]
        {
            ToYUp(center),
            ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius * 1.15f, _rotationStartAngleDegrees))
        };
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, referenceLine, false, new Color4(0.35f, 0.39f, 0.45f, 0.72f), 1.2f, "Rotation reference radius"));

        // About one segment per 3 degrees, with at least 2. A preview of 100 degrees gives
        // ceil(33.3) = 34 segments and 35 points. A preview of 0 gives 2 segments whose points all
        // coincide.
        var arcSegments = Math.Max(2, (int)Math.Ceiling(Math.Abs(_rotationPreviewAngleDegrees) / 3d));
        var arcEnd = _rotationStartAngleDegrees + _rotationPreviewAngleDegrees;
        var arcPoints = Enumerable.Range(0, arcSegments + 1)
            .Select(index =>
            {
                var progress = index / (double)arcSegments;
                // Interpolates linearly from the start angle to arcEnd. A negative preview angle
                // therefore sweeps backward.
                var angle = _rotationStartAngleDegrees + (arcEnd - _rotationStartAngleDegrees) * progress;
                return ToYUp(OrcaViewportInteractionPolicy.CreateRotationPlanePoint(center, axis, radius * 1.15f, angle));
            })
            .ToArray();
        var arcColor = axis switch
        {
            WorkspaceTransformAxis.X => new Color4(0.91f, 0.25f, 0.25f, 1f),
            WorkspaceTransformAxis.Y => new Color4(0.2f, 0.7f, 0.37f, 1f),
            _ => new Color4(0.2f, 0.45f, 0.93f, 1f)
        };
        AddOverlayNode(root, new ScreenSpaceLineNode(_sceneView.SceneView, arcPoints, true, arcColor, 2.8f, "Rotation angle arc"));
        // The entry arrow marks the arc's end point on the same 1.15 radius.
        AddRotationAxisHandle(root, center, axis, radius * 1.15f, arcEnd);
    }

    /// <summary>
    /// Maps workspace (x, y, z) to renderer (x, z, -y). For example, (0, 1, 0) becomes (0, 0, -1).
    /// </summary>
    private static Vector3 ToYUpVector(WorkspacePoint3 vector) => new((float)vector.X, (float)vector.Z, (float)-vector.Y);

    /// <summary>
    /// Makes a node pickable and records its axis so the axis can be looked up from the node.
    /// Registering the same node again overwrites its earlier axis.
    /// </summary>
    private void AddGizmoNode(GroupNode root, SceneNode node, WorkspaceTransformAxis axis)
    {
        node.IsHitTestVisible = true;
        if (node is RenderedNode renderedNode && _sceneView is not null)
        {
            renderedNode.CustomRenderingLayer = _sceneView.Scene.OverlayRenderingLayer;
        }
        _gizmoNodeAxes[node] = axis;
        root.Add(node);
    }

    /// <summary>
    /// Draws short L-shaped brackets at all eight corners of the bounds. Each corner gets three
    /// thin bars pointing inward along the three axes.
    /// </summary>
    private void AddSelectionCorners(GroupNode root, ModelBounds bounds)
    {
        if (_selectionMaterial is null)
        {
            return;
        }

        // 18% of the smallest extent, clamped to 3..12, so a flat model still gets brackets at
        // least 3 long.
        var cornerLength = (float)Math.Clamp(Math.Min(bounds.Width, Math.Min(bounds.Depth, bounds.Height)) * 0.18, 3, 12);
        foreach (var x in new[] { bounds.MinX, bounds.MaxX })
        {
            // Each sign points the bar inward. At MinY the sign is -1 because workspace +Y maps to
            // renderer -Z. If MinX equals MaxX, both passes match MinX and use +1.
            var dx = x == bounds.MinX ? 1f : -1f;
            foreach (var y in new[] { bounds.MinY, bounds.MaxY })
            {
                var dy = y == bounds.MinY ? -1f : 1f;
                foreach (var z in new[] { bounds.MinZ, bounds.MaxZ })
                {
                    var dz = z == bounds.MinZ ? 1f : -1f;
                    var corner = ToYUp(new WorkspacePoint3(x, y, z));
                    // These bars are not hit-testable and do not pass through AddOverlayNode, so
                    // they receive no overlay rendering layer.
                    root.Add(new BoxModelNode(corner + new Vector3(dx * cornerLength / 2f, 0, 0), new Vector3(cornerLength, 0.55f, 0.55f), _selectionMaterial, "Selection X") { IsHitTestVisible = false });
                    root.Add(new BoxModelNode(corner + new Vector3(0, 0, dy * cornerLength / 2f), new Vector3(0.55f, 0.55f, cornerLength), _selectionMaterial, "Selection Y") { IsHitTestVisible = false });
                    root.Add(new BoxModelNode(corner + new Vector3(0, dz * cornerLength / 2f, 0), new Vector3(0.55f, cornerLength, 0.55f), _selectionMaterial, "Selection Z") { IsHitTestVisible = false });
                }
            }
        }
    }
}
