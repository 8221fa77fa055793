/*
 * Describes a printer build plate and turns it into a GPU scene and camera framings.
 * CreateDescriptor first turns a raw volume and display name into a checked descriptor.
 * GetAnnotations and PopulateGpuPlate then read that descriptor to lay out the grid, the edges of
 * the volume cage, the axis arrows and the text labels. Workspace points are (X, depth Y, height
 * Z). GPU points map these to (X, Z, -Y), so height points up and depth runs along negative Z. No
 * state is shared: every method except PopulateGpuPlate only computes values, and PopulateGpuPlate
 * appends nodes to the given root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Controls;

internal static class BuildPlateVisual
{
    internal const double GridStepMillimeters = 10;
    internal const double MajorGridStepMillimeters = 50;
    internal const string PlateFillColor = "#E1E8F2";
    internal const string PlateBorderColor = "#9BAABD";
    internal const string MinorGridColor = "#C4CFDD";
    internal const string MajorGridColor = "#8FA0B5";
    internal const string LabelColor = "#435268";
    internal const string AxisXColor = "#E34D59";
    internal const string AxisYColor = "#36A269";
    internal const string BuildVolumeCageColor = "#BCC7D5";
    internal const double BuildVolumeCageOpacity = 0.58;
    internal const double BuildVolumeCageThickness = 0.9;
    /// <summary>
    /// Caps grid lines per axis at 500, so with the 10 mm step no grid line is placed beyond 4990
    /// mm from the first one.
    /// </summary>
    private const int MaximumGridCoordinateCount = 500;

    internal static BuildPlateVisualDescriptor CreateDescriptor(
        BuildVolume volume,
        string? printerDisplayName,
        WorkspaceCoordinateOriginMode coordinateOriginMode = WorkspaceCoordinateOriginMode.PositiveCorner)
    {
        // If any one dimension is non-finite or not positive, the whole volume falls back to
        // BuildVolume.Default, not just the bad dimension.
        var safeVolume = IsUsableDimension(volume.Width)
            && IsUsableDimension(volume.Depth)
            && IsUsableDimension(volume.Height)
                ? volume
                : BuildVolume.Default;
        // A null, empty or blank name becomes "PRINTER"; any other name has its surrounding
        // whitespace trimmed.
        var safeName = string.IsNullOrWhiteSpace(printerDisplayName)
            ? "PRINTER"
            : printerDisplayName.Trim();
        return new BuildPlateVisualDescriptor(safeVolume, safeName, coordinateOriginMode);
    }

    internal static IReadOnlyList<double> GetGridCoordinates(double length)
    {
        // An unusable length still yields one line at offset 0, so callers always get at least one
        // coordinate.
        if (!IsUsableDimension(length))
        {
            return [0];
        }

        // The values are offsets from zero, not absolute positions; callers add the descriptor
        // minimum. For example, length 235 gives floor(23.5)+1 = 24 values, 0 to 230, so the last
        // grid line stops 5 mm short of the edge.
        var count = Math.Min(
            MaximumGridCoordinateCount,
            (int)Math.Floor(length / GridStepMillimeters) + 1);
        var values = new double[count];
        for (var index = 0; index < count; index += 1)
        {
            values[index] = index * GridStepMillimeters;
        }

        return values;
    }

    /// <summary>
    /// Math.Abs is needed because % keeps the sign of the dividend for negative coordinates. For
    /// example, -100 gives -0 and counts as major, while 60 leaves 10 and is minor; the 0.001
    /// tolerance absorbs floating-point drift from the added minimum.
    /// </summary>
    internal static bool IsMajorGridCoordinate(double coordinate)
        => Math.Abs(coordinate % MajorGridStepMillimeters) < 0.001;

    /// <summary>
    /// The "0" format rounds to a whole number, for example 10.4 to "10", and the invariant culture
    /// keeps the text independent of the user's locale.
    /// </summary>
    internal static string FormatCoordinate(double coordinate)
        => coordinate.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The gap between the plate edge and the coordinate labels grows with the smaller plan
    /// dimension but stays within 6 to 10 mm. For example, 220 gives 16.5, clamped to 10, and 60
    /// gives 4.5, raised to 6.
    /// </summary>
    internal static float GetCoordinateLabelOffset(BuildVolume volume)
        => (float)Math.Clamp(
            Math.Min(volume.Width, volume.Depth) * 0.075,
            6,
            GridStepMillimeters);

    /// <summary>
    /// The gap for the printer name is kept within 16 to 28 mm. For example, a plan size of 220
    /// gives 44, clamped to 28.
    /// </summary>
    internal static float GetMachineLabelOffset(BuildVolume volume)
        => (float)Math.Clamp(
            Math.Min(volume.Width, volume.Depth) * 0.2,
            16,
            28);

    internal static IReadOnlyList<BuildPlateAnnotation> GetAnnotations(BuildPlateVisualDescriptor descriptor)
    {
        var volume = descriptor.Volume;
        var minimumPlanDimension = Math.Min(volume.Width, volume.Depth);
        // Font sizes scale with the smaller plan dimension within fixed ranges. For example, 220
        // gives 7.04 for coordinates, clamped to 4.2, and 14.3 for the printer name, clamped to
        // 8.5.
        var coordinateFontSize = Math.Clamp(minimumPlanDimension * 0.032, 2.8, 4.2);
        var printerFontSize = Math.Clamp(minimumPlanDimension * 0.065, 5.2, 8.5);
        var coordinateOutside = GetCoordinateLabelOffset(volume);
        var printerOutside = GetMachineLabelOffset(volume);
        // Axis arrows are 32% of the plate side, up to 30 mm. The same formula appears in
        // AddGpuAxes, so the X and Y labels sit just past the arrow tips.
        var axisXEnd = Math.Min(30, volume.Width * 0.32);
        var axisYEnd = Math.Min(30, volume.Depth * 0.32);
        // One shared "0" label sits diagonally outside the world origin. This is why both axis
        // sequences below drop any value within 0.001 of zero: it avoids a second, overlapping
        // zero label.
        var annotations = new List<BuildPlateAnnotation>
        {
            new(
                "0",
                -coordinateOutside,
                -coordinateOutside,
                0.11,
                coordinateFontSize,
                LabelColor,
                BuildPlateAnnotationKind.Coordinate)
        };

        // X labels run along the front edge, offset outward from the minimum depth, at elevation
        // 0.11. That is above the grid (0.04) and the axis arrows (0.09).
        annotations.AddRange(GetGridCoordinates(volume.Width)
            .Select(value => descriptor.MinimumX + value)
            .Where(value => Math.Abs(value) > 0.001)
            .Select(value => new BuildPlateAnnotation(
                FormatCoordinate(value),
                value,
                descriptor.MinimumDepth - coordinateOutside,
                0.11,
                coordinateFontSize,
                LabelColor,
                BuildPlateAnnotationKind.Coordinate)));
        // Depth labels run along the left edge, offset outward from the minimum X.
        annotations.AddRange(GetGridCoordinates(volume.Depth)
            .Select(value => descriptor.MinimumDepth + value)
            .Where(value => Math.Abs(value) > 0.001)
            .Select(value => new BuildPlateAnnotation(
                FormatCoordinate(value),
                descriptor.MinimumX - coordinateOutside,
                value,
                0.11,
                coordinateFontSize,
                LabelColor,
                BuildPlateAnnotationKind.Coordinate)));
        // The axis letters are anchored at the world origin, like the arrows in AddGpuAxes, not at
        // the descriptor minimum. They are placed 1.5 font sizes past the arrow tip and drawn 20%
        // larger than the coordinate labels.
        annotations.Add(new(
            "X",
            axisXEnd + coordinateFontSize * 1.5,
            0,
            0.12,
            coordinateFontSize * 1.2,
            AxisXColor,
            BuildPlateAnnotationKind.AxisX));
        annotations.Add(new(
            "Y",
            0,
            axisYEnd + coordinateFontSize * 1.5,
            0.12,
            coordinateFontSize * 1.2,
            AxisYColor,
            BuildPlateAnnotationKind.AxisY));
        // The printer name is centred in X and placed farther out in front than the coordinate
        // labels, because printerOutside is at least 16 and coordinateOutside is at most 10.
        annotations.Add(new(
            descriptor.PrinterDisplayName,
            descriptor.CenterX,
            descriptor.MinimumDepth - printerOutside,
            0.08,
            printerFontSize,
            LabelColor,
            BuildPlateAnnotationKind.PrinterName));
        return annotations;
    }

    /// <summary>
    /// Uses the positive-corner origin, so the cage spans from 0 to Width and from 0 to Depth.
    /// </summary>
    internal static IReadOnlyList<WorkspacePoint3> GetBuildVolumeCageLinePoints(BuildVolume volume)
        => GetBuildVolumeCageLinePoints(CreateDescriptor(
            volume,
            null,
            WorkspaceCoordinateOriginMode.PositiveCorner));

    internal static IReadOnlyList<WorkspacePoint3> GetBuildVolumeCageLinePoints(
        BuildPlateVisualDescriptor descriptor)
    {
        var volume = descriptor.Volume;
        // a to d go around the bottom rectangle at height 0, and e to h are the same corners at
        // the top, directly above.
        var a = new WorkspacePoint3(descriptor.MinimumX, descriptor.MinimumDepth, 0);
        var b = new WorkspacePoint3(descriptor.MaximumX, descriptor.MinimumDepth, 0);
        var c = new WorkspacePoint3(descriptor.MaximumX, descriptor.MaximumDepth, 0);
        var d = new WorkspacePoint3(descriptor.MinimumX, descriptor.MaximumDepth, 0);
        var e = new WorkspacePoint3(descriptor.MinimumX, descriptor.MinimumDepth, volume.Height);
        var f = new WorkspacePoint3(descriptor.MaximumX, descriptor.MinimumDepth, volume.Height);
        var g = new WorkspacePoint3(descriptor.MaximumX, descriptor.MaximumDepth, volume.Height);
        var h = new WorkspacePoint3(descriptor.MinimumX, descriptor.MaximumDepth, volume.Height);

        // The 24 points form 12 start/end pairs: the four bottom edges, the four top edges, then
        // the four vertical edges linking each bottom corner to the one above it.
        return
        [
            a, b, b, c, c, d, d, a,
            e, f, f, g, g, h, h, e,
            a, e, b, f, c, g, d, h
        ];
    }

    /// <summary>
    /// Gives the centre of a positive-corner volume in GPU space. For example, 220×220×250 gives
    /// (110, 125, -110).
    /// </summary>
    internal static Vector3 GetGpuCameraTarget(BuildVolume volume)
        => new(
            (float)(volume.Width / 2),
            (float)(volume.Height / 2),
            (float)-(volume.Depth / 2));

    /// <summary>
    /// The distance is 2.65 times the largest dimension. For example, 220×220×250 gives 662.5.
    /// </summary>
    internal static float GetGpuCameraDistance(BuildVolume volume)
        => (float)(Math.Max(volume.Width, Math.Max(volume.Depth, volume.Height)) * 2.65);

    internal static CameraFramingBounds GetCameraFramingBounds(
        BuildVolume volume,
        IEnumerable<ModelWorkspaceObject> objects,
        WorkspaceCoordinateOriginMode coordinateOriginMode = WorkspaceCoordinateOriginMode.PositiveCorner)
    {
        // Hidden objects and objects whose bounds fail IsUsableBounds are skipped. ModelBounds Y
        // is treated as depth and Z as height.
        ArgumentNullException.ThrowIfNull(objects);
        var descriptor = CreateDescriptor(volume, null, coordinateOriginMode);
        var safeVolume = descriptor.Volume;
        var boundsList = objects
            .Where(item => item.IsVisible && IsUsableBounds(item.Bounds))
            .Select(item => item.Bounds)
            .ToArray();
        // With nothing to frame, the result is exactly the plate footprint, from 0 up to the
        // volume height.
        if (boundsList.Length == 0)
        {
            return new CameraFramingBounds(
                descriptor.MinimumX,
                descriptor.MinimumDepth,
                0,
                descriptor.MaximumX,
                descriptor.MaximumDepth,
                safeVolume.Height);
        }

        // Each side takes the union of the plate box and all object boxes, so the plate stays in
        // view. For example, an object reaching Z = 300 in a volume 250 high stretches the framing
        // to 300.
        return new CameraFramingBounds(
            Math.Min(descriptor.MinimumX, boundsList.Min(item => item.MinX)),
            Math.Min(descriptor.MinimumDepth, boundsList.Min(item => item.MinY)),
            Math.Min(0, boundsList.Min(item => item.MinZ)),
            Math.Max(descriptor.MaximumX, boundsList.Max(item => item.MaxX)),
            Math.Max(descriptor.MaximumDepth, boundsList.Max(item => item.MaxY)),
            Math.Max(0, boundsList.Max(item => item.MaxZ)));
    }

    internal static GpuCameraFit GetGpuCameraFit(
        BuildVolume volume,
        IEnumerable<ModelWorkspaceObject> objects,
        WorkspaceCoordinateOriginMode coordinateOriginMode = WorkspaceCoordinateOriginMode.PositiveCorner)
    {
        ArgumentNullException.ThrowIfNull(objects);

        var descriptor = CreateDescriptor(volume, null, coordinateOriginMode);
        var safeVolume = descriptor.Volume;
        // The sequence is collected once here because it is read by Any and then passed on to
        // GetCameraFramingBounds.
        var collectedObjects = objects.ToArray();
        var hasUsableBounds = collectedObjects
            .Any(item => item.IsVisible && IsUsableBounds(item.Bounds));
        if (!hasUsableBounds)
        {
            // Without usable objects, the target is the plate centre at half height, and the
            // distance comes from GetGpuCameraDistance with no minimum of 1 applied.
            return new GpuCameraFit(
                new Vector3(
                    (float)descriptor.CenterX,
                    (float)(safeVolume.Height / 2),
                    (float)-descriptor.CenterDepth),
                GetGpuCameraDistance(safeVolume));
        }

        return GetGpuCameraFit(GetCameraFramingBounds(
            safeVolume,
            collectedObjects,
            coordinateOriginMode));
    }

    internal static GpuCameraFit GetToolpathCameraFit(
        BuildVolume volume,
        double minX,
        double minDepth,
        double maxX,
        double maxDepth,
        double maxHeight)
        => GetGpuCameraFit(GetToolpathCameraFramingBounds(
            volume,
            minX,
            minDepth,
            maxX,
            maxDepth,
            maxHeight));

    /// <summary>
    /// Always uses the positive-corner origin, whatever origin mode the workspace uses.
    /// </summary>
    internal static CameraFramingBounds GetToolpathCameraFramingBounds(
        BuildVolume volume,
        double minX,
        double minDepth,
        double maxX,
        double maxDepth,
        double maxHeight)
    {
        var safeVolume = CreateDescriptor(
            volume,
            null,
            WorkspaceCoordinateOriginMode.PositiveCorner).Volume;
        // Values that are non-finite or inverted, or a negative height, make the framing fall back
        // to the whole volume.
        if (!double.IsFinite(minX)
            || !double.IsFinite(minDepth)
            || !double.IsFinite(maxX)
            || !double.IsFinite(maxDepth)
            || !double.IsFinite(maxHeight)
            || maxX < minX
            || maxDepth < minDepth
            || maxHeight < 0)
        {
            return new CameraFramingBounds(
                0,
                0,
                0,
                safeVolume.Width,
                safeVolume.Depth,
                safeVolume.Height);
        }

        // X and depth are widened to cover the full plate, but height is only 0 to maxHeight, so a
        // low toolpath is framed flatter. For example, X from 10 to 200 on a 220 plate becomes 0
        // to 220, with height 0 to 12 if maxHeight is 12.
        return new CameraFramingBounds(
            Math.Min(0, minX),
            Math.Min(0, minDepth),
            0,
            Math.Max(safeVolume.Width, maxX),
            Math.Max(safeVolume.Depth, maxDepth),
            maxHeight);
    }

    private static GpuCameraFit GetGpuCameraFit(CameraFramingBounds bounds)
    {
        // Uses the largest extent of the box. For example, 0–220 by 0–220 by 0–12 gives 220, and a
        // distance of 583.
        var dimension = (float)Math.Max(
            bounds.MaxX - bounds.MinX,
            Math.Max(bounds.MaxDepth - bounds.MinDepth, bounds.MaxHeight - bounds.MinHeight));
        // The depth centre is negated to match the GPU's -Z depth axis. The distance has a floor
        // of 1, so a box of zero size, such as a single point, still gives a positive distance.
        return new GpuCameraFit(
            new Vector3(
                (float)((bounds.MinX + bounds.MaxX) / 2),
                (float)((bounds.MinHeight + bounds.MaxHeight) / 2),
                (float)-((bounds.MinDepth + bounds.MaxDepth) / 2)),
            Math.Max(1, dimension * 2.65f));
    }

    /// <summary>
    /// Returns null for unusable bounds, so callers must handle the case where there is no fit.
    /// </summary>
    internal static GpuCameraFit? GetGpuObjectCameraFit(ModelBounds bounds)
    {
        if (!IsUsableBounds(bounds))
        {
            return null;
        }

        return GetGpuCameraFit(new CameraFramingBounds(
            bounds.MinX,
            bounds.MinY,
            bounds.MinZ,
            bounds.MaxX,
            bounds.MaxY,
            bounds.MaxZ));
    }

    internal static void PopulateGpuPlate(
        GroupNode root,
        Telrabex.SharpEngine.Scene scene,
        BuildPlateVisualDescriptor descriptor,
        StandardMaterial plateMaterial,
        LineMaterial minorGridMaterial,
        LineMaterial majorGridMaterial,
        LineMaterial buildVolumeCageMaterial,
        LineMaterial axisXMaterial,
        LineMaterial axisYMaterial,
        Telrabex.SharpEngine.SceneView? lineView = null)
    {
        var volume = descriptor.Volume;
        // The box is 1 unit thick and centred at -0.55, so its top is at -0.05, just below the
        // grid lines at 0.04.
        root.Add(new BoxModelNode(
            new Vector3(
                (float)descriptor.CenterX,
                -0.55f,
                (float)-descriptor.CenterDepth),
            new Vector3(
                (float)volume.Width,
                1,
                (float)volume.Depth),
            plateMaterial,
            "Build plate surface")
        {
            IsHitTestVisible = false
        });

        var minorGridLines = new List<Vector3>();
        var majorGridLines = new List<Vector3>();
        // Each X grid value becomes one segment running the full depth. Depth is negated into GPU
        // Z.
        foreach (var xValue in GetGridCoordinates(volume.Width)
            .Select(value => descriptor.MinimumX + value))
        {
            var target = IsMajorGridCoordinate(xValue)
                ? majorGridLines
                : minorGridLines;
            target.Add(new Vector3((float)xValue, 0.04f, (float)-descriptor.MinimumDepth));
            target.Add(new Vector3((float)xValue, 0.04f, (float)-descriptor.MaximumDepth));
        }

        // Each depth grid value becomes one segment running the full width, at GPU Z = -depth.
        foreach (var yValue in GetGridCoordinates(volume.Depth)
            .Select(value => descriptor.MinimumDepth + value))
        {
            var target = IsMajorGridCoordinate(yValue)
                ? majorGridLines
                : minorGridLines;
            target.Add(new Vector3((float)descriptor.MinimumX, 0.04f, (float)-yValue));
            target.Add(new Vector3((float)descriptor.MaximumX, 0.04f, (float)-yValue));
        }

        AddLines(root, minorGridLines, minorGridMaterial, "10 mm grid", lineView);
        AddLines(root, majorGridLines, majorGridMaterial, "50 mm grid", lineView);

        // When the descriptor is not bounded, no cage is drawn; the plate, grid, axes and labels
        // are still added.
        if (descriptor.IsBounded)
        {
            AddLines(
                root,
                GetBuildVolumeCageLinePoints(descriptor)
                    .Select(point => new Vector3(
                        (float)point.X,
                        (float)point.Z,
                        (float)-point.Y))
                    .ToList(),
                buildVolumeCageMaterial,
                "Build volume cage",
                lineView);
        }

        AddGpuAxes(root, volume, axisXMaterial, axisYMaterial, lineView);
        AddGpuLabels(root, scene, descriptor);
    }

    private static bool IsUsableDimension(double value)
        => double.IsFinite(value) && value > 0;

    private static bool IsUsableBounds(ModelBounds bounds)
        => double.IsFinite(bounds.MinX)
            && double.IsFinite(bounds.MinY)
            && double.IsFinite(bounds.MinZ)
            && double.IsFinite(bounds.MaxX)
            && double.IsFinite(bounds.MaxY)
            && double.IsFinite(bounds.MaxZ)
            && bounds.MaxX >= bounds.MinX
            && bounds.MaxY >= bounds.MinY
            && bounds.MaxZ >= bounds.MinZ;

    private static void AddLines(
        GroupNode root,
        List<Vector3> positions,
        LineMaterial material,
        string name,
        Telrabex.SharpEngine.SceneView? lineView)
    {
        // An empty list adds no node at all.
        if (positions.Count == 0)
        {
            return;
        }

        // With a view supplied, the lines are created as screen-space lines for that view.
        // Otherwise they become a MultiLineNode that is excluded from hit testing.
        if (lineView is not null)
        {
            root.Add(new ScreenSpaceLineNode(
                lineView,
                positions.ToArray(),
                false,
                material,
                name));
            return;
        }

        root.Add(new MultiLineNode(
            positions.ToArray(),
            false,
            material,
            name)
        {
            IsHitTestVisible = false
        });
    }

    private static void AddGpuAxes(
        GroupNode root,
        BuildVolume volume,
        LineMaterial axisXMaterial,
        LineMaterial axisYMaterial,
        Telrabex.SharpEngine.SceneView? lineView)
    {
        var axisXEnd = (float)Math.Min(30, volume.Width * 0.32);
        var axisYEnd = (float)Math.Min(30, volume.Depth * 0.32);
        // Each arrow is three segments: the shaft from the origin, then two barbs that go back 3.5
        // from the tip and out 1.925 to each side.
        AddLines(root, [
            new Vector3(0, 0.09f, 0),
            new Vector3(axisXEnd, 0.09f, 0),
            new Vector3(axisXEnd, 0.09f, 0),
            new Vector3(axisXEnd - 3.5f, 0.09f, 1.925f),
            new Vector3(axisXEnd, 0.09f, 0),
            new Vector3(axisXEnd - 3.5f, 0.09f, -1.925f)
        ], axisXMaterial, "X positive direction", lineView);
        // Workspace +Y maps to GPU -Z, so the Y arrow extends toward -axisYEnd and its barbs step
        // back toward +Z.
        AddLines(root, [
            new Vector3(0, 0.09f, 0),
            new Vector3(0, 0.09f, -axisYEnd),
            new Vector3(0, 0.09f, -axisYEnd),
            new Vector3(1.925f, 0.09f, -axisYEnd + 3.5f),
            new Vector3(0, 0.09f, -axisYEnd),
            new Vector3(-1.925f, 0.09f, -axisYEnd + 3.5f)
        ], axisYMaterial, "Y positive direction", lineView);
    }

    private static void AddGpuLabels(
        GroupNode root,
        Telrabex.SharpEngine.Scene scene,
        BuildPlateVisualDescriptor descriptor)
    {
        var textCreator = BitmapTextCreator.GetDefaultBitmapTextCreator(scene);
        foreach (var annotation in GetAnnotations(descriptor))
        {
            // Axis letters get their own colours. Coordinate labels and the printer name share the
            // remaining colour.
            var color = annotation.Kind switch
            {
                BuildPlateAnnotationKind.AxisX => new Color4(
                    0.890f,
                    0.302f,
                    0.349f,
                    1),
                BuildPlateAnnotationKind.AxisY => new Color4(
                    0.211f,
                    0.639f,
                    0.412f,
                    1),
                _ => new Color4(0.263f, 0.322f, 0.408f, 1)
            };
            AddGpuText(
                root,
                textCreator,
                annotation.Text,
                new Vector3(
                    (float)annotation.X,
                    (float)annotation.Elevation,
                    (float)-annotation.Depth),
                (float)annotation.FontSize,
                color,
                $"Plate annotation {annotation.Kind}: {annotation.Text}");
        }
    }

    private static void AddGpuText(
        GroupNode root,
        BitmapTextCreator textCreator,
        string text,
        Vector3 position,
        float fontSize,
        Color4 color,
        string name)
    {
        // The text is centred on the position. Its orientation vectors are GPU +X and -Z, which
        // are workspace +X and +Y, so it lies in the plate plane and reads along X.
        var node = textCreator.CreateTextNode(
            text,
            position,
            Telrabex.SharpEngine.Common.PositionTypes.Center,
            Vector3.UnitX,
            -Vector3.UnitZ,
            fontSize,
            color,
            true,
            0f,
            1f,
            name);
        // Excluding labels from hit testing keeps them from blocking clicks aimed at models on the
        // plate.
        node.IsHitTestVisible = false;
        root.Add(node);
    }
}
