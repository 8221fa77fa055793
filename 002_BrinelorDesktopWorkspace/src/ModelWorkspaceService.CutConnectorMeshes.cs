/*
 * Builds the joints added when a model is split by a cut plane: either a row of dovetail
 * tongue-and-groove strips or a list of point connectors (Plug, Snap, Dowel), never both at once.
 * Validation works in the plane's local frame and samples points against the source mesh to reject
 * joints that would leave the solid. It returns normalized records with local centers. The Apply
 * methods then change the negative and positive halves passed in by ref with mesh booleans,
 * repairing and rebuilding normals after each operation. Both halves are written back only after
 * every joint succeeds, and Dowels also add loose pin meshes to a caller-supplied collection.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.Workspace;

public sealed partial class ModelWorkspaceService
{
    /// <summary>
    /// Returns null when no groove is requested. Otherwise it checks the groove against the plane
    /// and the source mesh and returns the normalized groove with one local center per strip, its
    /// in-plane axes, head width and strip half length.
    /// </summary>
    private static ValidatedCutGroove? ValidateCutGroove(
        WorkspaceItem selected,
        WorkspaceCutPlane plane,
        IReadOnlyList<WorkspaceCutConnector> connectors,
        WorkspaceCutGroove? groove,
        Vector3 axisU,
        Vector3 axisV)
    {
        if (groove is null) return null;
        // Grooves and point connectors are exclusive, and both halves must be kept because the
        // tongue is added to one half and the groove is cut into the other.
        if (connectors.Count > 0)
            throw new InvalidOperationException("燕尾舌槽模式不能同时使用 Plug、Dowel 或 Snap 点连接件。");
        if (!plane.KeepNegativeSide || !plane.KeepPositiveSide)
            throw new InvalidOperationException("燕尾舌槽切割必须同时保留负侧和正侧。");
        // Every value must be finite. Widths, depth and gap are bounded in millimetres as the
        // message states, and the width tolerance may not exceed the lesser of 10 and the width
        // itself.
        if (!double.IsFinite(groove.Width) || !double.IsFinite(groove.Depth) ||
            !double.IsFinite(groove.FlapAngleDegrees) || !double.IsFinite(groove.RotationDegrees) ||
            !double.IsFinite(groove.WidthTolerance) || !double.IsFinite(groove.DepthTolerance) ||
            !double.IsFinite(groove.Gap) || groove.Width is < 1 or > 100 ||
            groove.Depth is < 0.5 or > 100 || groove.FlapAngleDegrees is < 15 or > 80 ||
            groove.WidthTolerance < 0 || groove.WidthTolerance > Math.Min(10, groove.Width) ||
            groove.DepthTolerance is < 0 or > 10 || groove.Count is < 1 or > 8 ||
            groove.Gap is < 0.5 or > 100)
            throw new ArgumentOutOfRangeException(nameof(groove), "燕尾参数无效：宽 1–100、深 0.5–100、翼角 15°–80°、数量 1–8、间距 0.5–100 mm，公差不得为负。");

        double rotation = NormalizeDegrees(groove.RotationDegrees);
        // The wrapped rotation is stored back in the record copy, so the preview and
        // ApplyCutGroove see the same value.
        WorkspaceCutGroove normalized = groove with { RotationDegrees = rotation };
        double angle = normalized.FlapAngleDegrees * Math.PI / 180d;
        // The head is wider than the neck by Depth / tan(flap angle): width 10 and depth 5 at 45°
        // give an outer width of 15, while at 80° depth 5 adds only about 0.88.
        double outerWidth = normalized.Width + normalized.Depth / Math.Tan(angle);
        double radians = rotation * Math.PI / 180d;
        // crossAxis is axisU turned by the rotation inside the U/V plane and grooveAxis is the
        // same turn of axisV, so the two stay perpendicular. Strips are spaced along crossAxis and
        // run along grooveAxis.
        Vector3 crossAxis = Vector3.Normalize(axisU * (float)Math.Cos(radians) + axisV * (float)Math.Sin(radians));
        Vector3 grooveAxis = Vector3.Normalize(-axisU * (float)Math.Sin(radians) + axisV * (float)Math.Cos(radians));
        // The variable normal holds the plane's local point, which is the base for every strip
        // center; planeNormal is the plane direction.
        Vector3 normal = ToVector3(plane.LocalPoint);
        Vector3 planeNormal = ToVector3(plane.LocalNormal);
        // Total width of the row: 3 strips of outer width 15 with gap 2 span 3 × 15 + 2 × 2 = 49,
        // which must stay within 2.5 times the largest source bound dimension.
        double span = normalized.Count * outerWidth + (normalized.Count - 1) * normalized.Gap;
        double maximumSelectedDimension = Math.Max(
            selected.SourceBounds.Width,
            Math.Max(selected.SourceBounds.Depth, selected.SourceBounds.Height));
        if (span > maximumSelectedDimension * 2.5)
            throw new InvalidOperationException("燕尾数量、宽度和间距超过当前模型切割截面的合理范围。");

        List<Vector3> centers = new(normalized.Count);
        // Centers sit symmetrically about the plane point with pitch outerWidth + Gap; for the
        // example above start is -17, giving offsets -17, 0 and 17.
        double start = -0.5 * (normalized.Count - 1) * (outerWidth + normalized.Gap);
        for (int index = 0; index < normalized.Count; index++)
        {
            Vector3 center = normal + crossAxis * (float)(start + index * (outerWidth + normalized.Gap));
            // Three samples per strip: the center on the plane and two points just inside the head
            // corners, at 48% of the outer width to each side and 90% of the depth along the plane
            // normal.
            Vector3[] points =
            [
                center,
                center - crossAxis * (float)(outerWidth * 0.48) + planeNormal * (float)(normalized.Depth * 0.9),
                center + crossAxis * (float)(outerWidth * 0.48) + planeNormal * (float)(normalized.Depth * 0.9)
            ];
            if (points.Any(point => !IsPointInsideOrOnMesh(selected.Mesh, selected.SourceBounds, ToPoint(ToCadVector(point)))))
                throw new InvalidOperationException($"第 {index + 1} 条燕尾超出切割截面或正侧深度，请减小宽度、深度、数量或旋转角。");
            centers.Add(center);
        }

        // Strips are built much longer than the model, 1.75 times its largest dimension plus 2 on
        // each side of the center, so the later intersection with the source mesh, not the strip
        // ends, decides where each tongue stops.
        double halfSpan = maximumSelectedDimension * 1.75 + 2d;
        return new ValidatedCutGroove(normalized, centers, crossAxis, grooveAxis, outerWidth, halfSpan);
    }

    private static WorkspaceCutGroovePreview CreateCutGroovePreview(
        WorkspaceItem selected,
        ValidatedCutGroove groove,
        double halfSize)
    {
        // Each strip is drawn as the four corners of its box on the cut plane: the outer width
        // across the strip and the half size along it, mapped to workspace units.
        WorkspaceCutGrooveStripPreview[] strips = groove.LocalCenters
            .Select(center =>
            {
                WorkspacePoint3 Corner(float across, float along) => ToPoint(TransformPosition(selected, ToCadVector(
                    center + groove.CrossAxis * (float)(groove.OuterWidth * 0.5 * across) + groove.GrooveAxis * (float)(halfSize * along))));
                // Corners run around the rectangle as (-1,-1), (1,-1), (1,1), (-1,1), so
                // consecutive points share an edge.
                return new WorkspaceCutGrooveStripPreview(Corner(-1, -1), Corner(1, -1), Corner(1, 1), Corner(-1, 1));
            })
            .ToArray();
        return new WorkspaceCutGroovePreview(groove.Groove, strips);
    }

    /// <summary>
    /// Validates each definition and places its center on the plane from its U/V offsets. A
    /// connector is rejected if its outline or its depth into the positive side (and for Dowel also
    /// the negative side) leaves the solid, or if it overlaps an earlier connector. Results keep
    /// input order.
    /// </summary>
    private static IReadOnlyList<ValidatedCutConnector> ValidateCutConnectors(
        WorkspaceItem selected,
        WorkspaceCutPlane plane,
        IReadOnlyList<WorkspaceCutConnector> connectors,
        Vector3 axisU,
        Vector3 axisV)
    {
        if (connectors.Count > MaximumPlates)
            throw new InvalidOperationException("单次切割最多允许 32 个连接件。");
        // An empty list skips the loop and returns an empty result; a non-empty list requires both
        // halves to be kept.
        if (connectors.Count > 0 && (!plane.KeepNegativeSide || !plane.KeepPositiveSide))
            throw new InvalidOperationException("带连接件切割必须同时保留负侧和正侧。");

        Vector3 localPoint = ToVector3(plane.LocalPoint);
        Vector3 localNormal = ToVector3(plane.LocalNormal);
        List<ValidatedCutConnector> validated = new(connectors.Count);
        for (int index = 0; index < connectors.Count; index++)
        {
            // A null entry throws before any geometry is checked, and the normalized copy with its
            // wrapped rotation is what gets stored.
            WorkspaceCutConnector connector = ValidateAndNormalizeCutConnectorDefinition(
                connectors[index] ?? throw new ArgumentException($"第 {index + 1} 个连接件为空。", nameof(connectors)),
                index,
                nameof(connectors));

            Vector3 center = localPoint + axisU * (float)connector.PlaneU + axisV * (float)connector.PlaneV;
            double profileHalf = connector.Size / 2d;
            // Sample radius: size 10 with tolerance 0.4 gives (10 + 0.4) / 2 = 5.2 for Plug or
            // Dowel. A Snap with bulge 0.2 gives max(5 × 1.2, 5.2) = 6. This equals
            // GetConnectorClearanceRadius for the same connector.
            double radius = connector.Type == WorkspaceCutConnectorType.Snap
                ? Math.Max(profileHalf * (1 + connector.SnapBulgeProportion), profileHalf + connector.SizeTolerance / 2d)
                : (connector.Size + connector.SizeTolerance) / 2d;
            if (!IsPointInsideOrOnMesh(selected.Mesh, selected.SourceBounds, ToPoint(ToCadVector(center))))
                throw new InvalidOperationException($"第 {index + 1} 个连接件中心不在切割截面实体内。");

            // Circles are sampled at 16 points and other shapes use GetConnectorSegmentCount.
            // Points are evenly spaced from the connector rotation, all at the same radius.
            int segmentCount = connector.Shape == WorkspaceCutConnectorShape.Circle ? 16 : GetConnectorSegmentCount(connector.Shape);
            for (int segment = 0; segment < segmentCount; segment++)
            {
                double angle = connector.RotationDegrees * Math.PI / 180d + 2 * Math.PI * segment / segmentCount;
                Vector3 profilePoint = center + axisU * (float)(Math.Cos(angle) * radius) + axisV * (float)(Math.Sin(angle) * radius);
                if (!IsPointInsideOrOnMesh(selected.Mesh, selected.SourceBounds, ToPoint(ToCadVector(profilePoint))))
                    throw new InvalidOperationException($"第 {index + 1} 个连接件超出有效切割轮廓，请减小尺寸或调整 U/V 位置。");
            }

            double positiveDepth = connector.Depth + connector.DepthTolerance;
            // The probe sits at 95% of depth plus tolerance along the plane normal, just short of
            // the socket bottom.
            Vector3 positiveSample = center + localNormal * (float)(positiveDepth * 0.95);
            if (!IsPointInsideOrOnMesh(selected.Mesh, selected.SourceBounds, ToPoint(ToCadVector(positiveSample))))
                throw new InvalidOperationException($"第 {index + 1} 个连接件正侧深度超出模型实体。");
            // Only a Dowel cuts into the negative half too, so only it needs the mirrored probe.
            if (connector.Type == WorkspaceCutConnectorType.Dowel)
            {
                Vector3 negativeSample = center - localNormal * (float)(positiveDepth * 0.95);
                if (!IsPointInsideOrOnMesh(selected.Mesh, selected.SourceBounds, ToPoint(ToCadVector(negativeSample))))
                    throw new InvalidOperationException($"第 {index + 1} 个 Dowel 负侧深度超出模型实体。");
            }
            // Each new connector is compared only with those already accepted, so every pair is
            // checked once. Centers must be at least both clearance radii plus 0.2 apart; two
            // radii of 5.2 need 10.6.
            foreach (ValidatedCutConnector accepted in validated)
            {
                double minimumDistance = GetConnectorClearanceRadius(connector) + GetConnectorClearanceRadius(accepted.Connector) + 0.2d;
                if (Vector3.Distance(center, accepted.LocalCenter) < minimumDistance)
                    throw new InvalidOperationException($"第 {index + 1} 个连接件与已有连接件发生冲突，请增大间距。");
            }

            validated.Add(new ValidatedCutConnector(connector, center));
        }

        return validated;
    }

    /// <summary>
    /// Rejects undefined enum values, non-finite numbers and out-of-range size, depth and
    /// tolerances, and enforces the style and shape each type allows. Returns a copy with rotation
    /// wrapped into [0, 360).
    /// </summary>
    private static WorkspaceCutConnector ValidateAndNormalizeCutConnectorDefinition(
        WorkspaceCutConnector connector,
        int index,
        string parameterName)
    {
        if (!Enum.IsDefined(connector.Type) || !Enum.IsDefined(connector.Style) || !Enum.IsDefined(connector.Shape))
            throw new ArgumentOutOfRangeException(parameterName, $"第 {index + 1} 个连接件类型无效。");
        if (!double.IsFinite(connector.PlaneU) || !double.IsFinite(connector.PlaneV) ||
            !double.IsFinite(connector.Size) || !double.IsFinite(connector.Depth) ||
            !double.IsFinite(connector.SizeTolerance) || !double.IsFinite(connector.DepthTolerance) ||
            !double.IsFinite(connector.RotationDegrees) || !double.IsFinite(connector.SnapSpaceProportion) ||
            !double.IsFinite(connector.SnapBulgeProportion) ||
            connector.Size is < 1 or > 100 || connector.Depth is < 0.5 or > 100 ||
            connector.SizeTolerance < 0 || connector.SizeTolerance > Math.Min(10, connector.Size) ||
            connector.DepthTolerance is < 0 or > 10)
            throw new ArgumentOutOfRangeException(parameterName, $"第 {index + 1} 个连接件尺寸、深度、公差或旋转超出允许范围。");
        // CreateSnapConnectorMesh does not read Shape or Style, so Snap is limited to the Prism
        // and Circle pair, and Dowel to Prism.
        if (connector.Type == WorkspaceCutConnectorType.Dowel && connector.Style != WorkspaceCutConnectorStyle.Prism)
            throw new InvalidOperationException("Dowel 定位销只支持 Prism 直棱柱样式。");
        if (connector.Type == WorkspaceCutConnectorType.Snap &&
            (connector.Style != WorkspaceCutConnectorStyle.Prism || connector.Shape != WorkspaceCutConnectorShape.Circle))
            throw new InvalidOperationException("Snap 卡扣只支持 Prism 与 Circle 组合。");
        // Bulge may not exceed space; space 0.25 allows a bulge from 0.05 to 0.25.
        if (connector.Type == WorkspaceCutConnectorType.Snap &&
            (connector.SnapSpaceProportion is < 0.1 or > 0.5 ||
             connector.SnapBulgeProportion is < 0.05 or > 0.5 ||
             connector.SnapBulgeProportion > connector.SnapSpaceProportion))
            throw new ArgumentOutOfRangeException(parameterName, $"第 {index + 1} 个 Snap 参数无效：Space 必须为 10%–50%，Bulge 必须为 5%–Space。");
        // The C# remainder keeps the sign, so -30 stays -30 and then becomes 330, while 725
        // becomes 5.
        double rotation = connector.RotationDegrees % 360d;
        if (rotation < 0) rotation += 360d;
        return connector with { RotationDegrees = rotation };
    }

    /// <summary>
    /// Footprint radius used for spacing between connectors: half the size plus half the size
    /// tolerance, or for Snap the larger of that and the bulged half size.
    /// </summary>
    private static double GetConnectorClearanceRadius(WorkspaceCutConnector connector)
    {
        double half = connector.Size / 2d;
        return connector.Type == WorkspaceCutConnectorType.Snap
            ? Math.Max(half * (1 + connector.SnapBulgeProportion), half + connector.SizeTolerance / 2d)
            : half + connector.SizeTolerance / 2d;
    }

    /// <summary>
    /// Changes both halves per connector in list order and adds loose pins to dowelMeshes. negative
    /// and positive are assigned only after the loop, so a failure leaves the caller's references
    /// unchanged, though pins added for earlier dowels stay in dowelMeshes.
    /// </summary>
    private static void ApplyCutConnectors(
        IReadOnlyList<ValidatedCutConnector> connectors,
        Vector3 normal,
        Vector3 axisU,
        Vector3 axisV,
        ref CadMeshData? negative,
        ref CadMeshData? positive,
        ICollection<CadMeshData> dowelMeshes)
    {
        // A missing half throws before any boolean runs.
        CadMeshData negativeResult = negative ?? throw new InvalidOperationException("连接件缺少负侧切割结果。");
        CadMeshData positiveResult = positive ?? throw new InvalidOperationException("连接件缺少正侧切割结果。");

        foreach (ValidatedCutConnector validated in connectors)
        {
            try
            {
                double halfSize = validated.Connector.Size / 2d;
                double halfOutline = halfSize + validated.Connector.SizeTolerance / 2d;
                // Plug: a prism at nominal half size is joined to the negative half. A socket
                // widened by half the size tolerance and deepened by the depth tolerance is cut
                // from the positive half.
                if (validated.Connector.Type == WorkspaceCutConnectorType.Plug)
                {
                    // Both prisms start 0.05 on the negative side of the plane, so the plug
                    // overlaps the negative half's volume rather than only touching its cut face,
                    // and the socket opens through the positive half's cut face.
                    CadMeshData plug = CreateConnectorMesh(validated, normal, axisU, axisV, halfSize, -0.05, validated.Connector.Depth);
                    CadMeshData tabooth = CreateConnectorMesh(validated, normal, axisU, axisV, halfOutline, -0.05, validated.Connector.Depth + validated.Connector.DepthTolerance);
                    negativeResult = RebuildBooleanResult(CadMeshBoolean.Union(negativeResult, plug));
                    positiveResult = RebuildBooleanResult(CadMeshBoolean.Subtract(positiveResult, tabooth));
                }
                else if (validated.Connector.Type == WorkspaceCutConnectorType.Snap)
                {
                    // Snap: the split, bulged snap body is joined to the negative half. Its socket
                    // is a plain circular prism of the toleranced radius, independent of the snap
                    // shape.
                    CadMeshData plug = CreateSnapConnectorMesh(
                        validated, normal, axisU, axisV, halfSize, -0.05, validated.Connector.Depth);
                    CadMeshData tabooth = CreateConnectorMesh(
                        WorkspaceCutConnectorShape.Circle,
                        WorkspaceCutConnectorStyle.Prism,
                        validated.Connector.RotationDegrees,
                        validated.LocalCenter,
                        normal,
                        axisU,
                        axisV,
                        halfOutline,
                        -0.05,
                        validated.Connector.Depth + validated.Connector.DepthTolerance);
                    negativeResult = RebuildBooleanResult(CadMeshBoolean.Union(negativeResult, plug));
                    positiveResult = RebuildBooleanResult(CadMeshBoolean.Subtract(positiveResult, tabooth));
                }
                else
                {
                    // Dowel: one toleranced hole spanning depth plus tolerance on both sides of
                    // the plane is cut from both halves. Depth 8 and tolerance 0.5 give a hole
                    // from -8.5 to 8.5.
                    CadMeshData tabooth = CreateConnectorMesh(
                        validated,
                        normal,
                        axisU,
                        axisV,
                        halfOutline,
                        -validated.Connector.Depth - validated.Connector.DepthTolerance,
                        validated.Connector.Depth + validated.Connector.DepthTolerance);
                    negativeResult = RebuildBooleanResult(CadMeshBoolean.Subtract(negativeResult, tabooth));
                    positiveResult = RebuildBooleanResult(CadMeshBoolean.Subtract(positiveResult, tabooth));
                    // The loose pin has nominal size and is twice the depth long, 16 in that
                    // example, so it fits the 17-long hole.
                    dowelMeshes.Add(CreateStandaloneDowelMesh(validated.Connector));
                }
            }
            catch (Exception exception) when (
                exception is ArgumentException or InvalidDataException or InvalidOperationException)
            {
                throw new InvalidOperationException(
                    $"连接件 {validated.Connector.SummaryText} 未能生成有效闭合实体。",
                    exception);
            }
        }

        negative = negativeResult;
        positive = positiveResult;
    }

    /// <summary>
    /// For each strip, the original material inside a dovetail prism is added to the negative half
    /// as the tongue. The positive half loses a larger prism widened and deepened by the
    /// tolerances. Halves are written back only if every strip succeeds.
    /// </summary>
    private static void ApplyCutGroove(
        CadMeshData sourceMesh,
        ValidatedCutGroove validated,
        Vector3 normal,
        ref CadMeshData? negative,
        ref CadMeshData? positive)
    {
        CadMeshData negativeResult = negative ?? throw new InvalidOperationException("燕尾舌槽缺少负侧切割结果。");
        CadMeshData positiveResult = positive ?? throw new InvalidOperationException("燕尾舌槽缺少正侧切割结果。");

        try
        {
            double angle = validated.Groove.FlapAngleDegrees * Math.PI / 180d;
            double negativeHalfNeck = validated.Groove.Width / 2d;
            double negativeHalfHead = validated.OuterWidth / 2d;
            double positiveDepth = validated.Groove.Depth + validated.Groove.DepthTolerance;
            double positiveHalfNeck = (validated.Groove.Width + validated.Groove.WidthTolerance) / 2d;
            // With width 10, depth 5, 45°, width tolerance 0.2 and depth tolerance 0.3, the
            // positive depth is 5.3, the neck half 5.1 and the head half (10.2 + 5.3) / 2 = 7.75,
            // against the tongue's 5 and 7.5.
            double positiveHalfHead = (validated.Groove.Width + validated.Groove.WidthTolerance + positiveDepth / Math.Tan(angle)) / 2d;

            foreach (Vector3 center in validated.LocalCenters)
            {
                CadMeshData sourceStrip = CreateDovetailPrism(
                    center, normal, validated.CrossAxis, validated.GrooveAxis,
                    negativeHalfNeck, negativeHalfHead, -0.05, validated.Groove.Depth, validated.HalfSpan);
                // Intersecting with the source mesh trims the long prism to the model, so the
                // tongue follows the original outline instead of running the full halfSpan.
                CadMeshData negativeRemoval = RebuildBooleanResult(
                    CadMeshBoolean.Intersect(sourceMesh, sourceStrip));
                CadMeshData positiveStrip = CreateDovetailPrism(
                    center, normal, validated.CrossAxis, validated.GrooveAxis,
                    positiveHalfNeck, positiveHalfHead, -0.05, positiveDepth, validated.HalfSpan);
                negativeResult = RebuildBooleanResult(CadMeshBoolean.Union(negativeResult, negativeRemoval));
                positiveResult = RebuildBooleanResult(CadMeshBoolean.Subtract(positiveResult, positiveStrip));
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException)
        {
            throw new InvalidOperationException(
                $"燕尾舌槽 {validated.Groove.SummaryText} 未能生成有效闭合实体。",
                exception);
        }

        negative = negativeResult;
        positive = positiveResult;
    }

    /// <summary>
    /// Builds a closed eight-vertex prism with a trapezoid cross section. The neck face lies at
    /// minimumDepth and the wider head face at maximumDepth along the normal, both extending
    /// halfSpan each way along grooveAxis.
    /// </summary>
    private static CadMeshData CreateDovetailPrism(
        Vector3 center,
        Vector3 normal,
        Vector3 crossAxis,
        Vector3 grooveAxis,
        double neckHalfWidth,
        double headHalfWidth,
        double minimumDepth,
        double maximumDepth,
        double halfSpan)
    {
        // Vertices 0–3 form the neck rectangle and 4–7 the head rectangle in matching corner
        // order, so vertex n and n + 4 lie on the same side edge.
        CadVector3[] world =
        [
            ToCadVector(center - grooveAxis * (float)halfSpan - crossAxis * (float)neckHalfWidth + normal * (float)minimumDepth),
            ToCadVector(center - grooveAxis * (float)halfSpan + crossAxis * (float)neckHalfWidth + normal * (float)minimumDepth),
            ToCadVector(center + grooveAxis * (float)halfSpan + crossAxis * (float)neckHalfWidth + normal * (float)minimumDepth),
            ToCadVector(center + grooveAxis * (float)halfSpan - crossAxis * (float)neckHalfWidth + normal * (float)minimumDepth),
            ToCadVector(center - grooveAxis * (float)halfSpan - crossAxis * (float)headHalfWidth + normal * (float)maximumDepth),
            ToCadVector(center - grooveAxis * (float)halfSpan + crossAxis * (float)headHalfWidth + normal * (float)maximumDepth),
            ToCadVector(center + grooveAxis * (float)halfSpan + crossAxis * (float)headHalfWidth + normal * (float)maximumDepth),
            ToCadVector(center + grooveAxis * (float)halfSpan - crossAxis * (float)headHalfWidth + normal * (float)maximumDepth)
        ];
        // Twelve triangles: two caps and four sides, each quad split along one diagonal.
        int[] indices =
        [
            0, 2, 1, 0, 3, 2,         // negative cap
            4, 5, 6, 4, 6, 7,         // positive cap
            0, 1, 5, 0, 5, 4,
            3, 7, 6, 3, 6, 2,
            0, 4, 7, 0, 7, 3,
            1, 2, 6, 1, 6, 5
        ];
        // Every vertex gets a placeholder +Z normal before the mesh is passed to
        // CadMeshNormalBuilder.Rebuild.
        return CadMeshNormalBuilder.Rebuild(new CadMeshData(
            world.Select(position => new CadMeshVertex(position, new CadVector3(0d, 0d, 1d), default)).ToArray(),
            indices));
    }

    private static CadMeshData RebuildBooleanResult(CadMeshData mesh)
    {
        // Every boolean result goes through StlMeshRepair.Repair and then
        // CadMeshNormalBuilder.Rebuild before it becomes input to the next boolean.
        CadMeshData realized = CadMeshNormalBuilder.Rebuild(StlMeshRepair.Repair(mesh));
        return realized;
    }

    private static CadMeshData CreateConnectorMesh(
        ValidatedCutConnector connector,
        Vector3 normal,
        Vector3 axisU,
        Vector3 axisV,
        double radius,
        double minimumDepth,
        double maximumDepth) => CreateConnectorMesh(
        connector.Connector.Shape,
        connector.Connector.Style,
        connector.Connector.RotationDegrees,
        connector.LocalCenter,
        normal,
        axisU,
        axisV,
        radius,
        minimumDepth,
        maximumDepth);

    /// <summary>
    /// Builds the loose pin in its own frame, centered at the origin with Z as its axis. It uses
    /// the nominal radius without tolerance and runs from 0 to twice the depth.
    /// </summary>
    private static CadMeshData CreateStandaloneDowelMesh(WorkspaceCutConnector connector) =>
        CreateConnectorMesh(
            connector.Shape,
            WorkspaceCutConnectorStyle.Prism,
            connector.RotationDegrees,
            Vector3.Zero,
            Vector3.UnitZ,
            Vector3.UnitX,
            Vector3.UnitY,
            connector.Size / 2d,
            0d,
            connector.Depth * 2d);

    /// <summary>
    /// Builds the snap body as two mirrored halves with a slit of width 2 × SnapSpaceProportion ×
    /// radius along local X. Each half is a wall of 21 rings, each going from radius r at the base
    /// through a bulge at mid height to 0.5 r at the top. Fans close it to bottom and top hub
    /// vertices on the slit plane.
    /// </summary>
    private static CadMeshData CreateSnapConnectorMesh(
        ValidatedCutConnector connector,
        Vector3 normal,
        Vector3 axisU,
        Vector3 axisV,
        double radius,
        double minimumDepth,
        double maximumDepth)
    {
        // height spans the whole prism from minimumDepth, so depth 8 from -0.05 gives 8.05; local
        // z 0 is the base and height is the tip.
        double height = maximumDepth - minimumDepth;
        double middleHalfLength = connector.Connector.SnapSpaceProportion * radius;
        double bottomLength = radius;
        double middleLength = (1 + connector.Connector.SnapBulgeProportion) * radius;
        double topLength = 0.5 * radius;
        // The start angles put each side's base and top ring exactly on the slit plane:
        // -cos(bottomAngle) × r = -space × r and -cos(topAngle) × 0.5 r = -space × r. With space
        // 0.25, bottomAngle ≈ 1.318 rad and topAngle = π/3. Space ≤ 0.5 keeps the topAngle
        // argument within acos's range.
        double bottomAngle = Math.Acos(middleHalfLength / bottomLength);
        double topAngle = Math.Acos(middleHalfLength / topLength);
        double bottomAngleStep = bottomAngle / 10d;
        double topAngleStep = topAngle / 10d;
        // flattening works out to -bulge, so flatteningSquared is (1 + bulge)²; the outer
        // middleLength is read only here.
        double flattening = (bottomLength - middleLength) / bottomLength;
        double flatteningSquared = Math.Pow(1 - flattening, 2);
        double rotation = connector.Connector.RotationDegrees * Math.PI / 180d;
        // Capacities match exactly. Each half adds 2 hubs and 21 rings of 3 vertices (65, so 130
        // in all) and 3 + 20 × 6 + 3 = 126 triangles (378 indices, 756 in all).
        List<CadVector3> positions = new(10 * 13);
        List<int> indices = new(36 * 21);

        // Rotates local X/Y by the connector rotation, maps them onto the U/V plane around the
        // connector center, and offsets localZ from minimumDepth along the normal.
        Vector3 ToWorld(double localX, double localY, double localZ)
        {
            double x = localX * Math.Cos(rotation) - localY * Math.Sin(rotation);
            double y = localX * Math.Sin(rotation) + localY * Math.Cos(rotation);
            return connector.LocalCenter + axisU * (float)x + axisV * (float)y + normal * (float)(minimumDepth + localZ);
        }

        // Radius of an ellipse with semi-axis bottomLength along local Y (angle 0) and (1 + bulge)
        // × bottomLength along local X. Bulge 0.2 gives r at angle 0 and 1.2 r at 90°.
        double GetMiddleLength(double angle)
        {
            double angleEffect = Math.Pow(Math.Sin(angle), 2);
            return Math.Sqrt(bottomLength * bottomLength / (1 + (1 / flatteningSquared - 1) * angleEffect));
        }

        // Appends one ring of three vertices: the base at radius r, the middle at the ellipse
        // radius at half height, and the top at 0.5 r at full height. Base and middle share
        // bottomSideAngle, while the top uses its own angle.
        void AddSideVertices(double bottomSideAngle, double topSideAngle)
        {
            double middleLength = GetMiddleLength(bottomSideAngle);
            positions.Add(ToCadVector(ToWorld(-Math.Sin(bottomSideAngle) * bottomLength, Math.Cos(bottomSideAngle) * bottomLength, 0)));
            positions.Add(ToCadVector(ToWorld(-Math.Sin(bottomSideAngle) * middleLength, Math.Cos(bottomSideAngle) * middleLength, height / 2)));
            positions.Add(ToCadVector(ToWorld(-Math.Sin(topSideAngle) * topLength, Math.Cos(topSideAngle) * topLength, height)));
        }

        // Joins the ring just added (lastIndex - 2 to lastIndex) to the previous ring (lastIndex -
        // 5 to lastIndex - 3) with four wall triangles, plus one triangle to the bottom hub and
        // one to the top hub.
        void AddSideFacets(int firstId, int secondId)
        {
            int lastIndex = positions.Count - 1;
            indices.AddRange([firstId, lastIndex - 2, lastIndex - 5]);
            indices.AddRange([lastIndex - 2, lastIndex - 1, lastIndex - 5]);
            indices.AddRange([lastIndex - 1, lastIndex - 4, lastIndex - 5]);
            indices.AddRange([lastIndex - 4, lastIndex - 1, lastIndex]);
            indices.AddRange([lastIndex, lastIndex - 3, lastIndex - 4]);
            indices.AddRange([lastIndex, secondId, lastIndex - 3]);
        }

        // Builds one half: hub vertices on the slit plane, the first ring and a fan closing part
        // of the flat slit face, then 20 more rings each stitched to the one before, and a closing
        // fan at the last ring.
        void AddSubMesh(double centerX, double angleRotation)
        {
            int firstId = positions.Count;
            int secondId = firstId + 1;
            positions.Add(ToCadVector(ToWorld(centerX, 0, 0)));
            positions.Add(ToCadVector(ToWorld(centerX, 0, height)));
            // The sweep starts at angleRotation minus the start angle and takes 20 steps of a
            // tenth of it. It ends at angleRotation plus the start angle, so the arc is symmetric
            // about angleRotation.
            double bottomSideAngle = angleRotation - bottomAngle;
            double topSideAngle = angleRotation - topAngle;

            AddSideVertices(bottomSideAngle, topSideAngle);
            int lastIndex = positions.Count - 1;
            indices.AddRange([firstId, lastIndex - 2, lastIndex - 1]);
            indices.AddRange([firstId, lastIndex - 1, lastIndex]);
            indices.AddRange([firstId, lastIndex, secondId]);
            for (int side = 0; side < 20; side++)
            {
                bottomSideAngle += bottomAngleStep;
                topSideAngle += topAngleStep;
                AddSideVertices(bottomSideAngle, topSideAngle);
                AddSideFacets(firstId, secondId);
            }
            // The last ring also lies on the slit plane, on the other side of the hubs along local
            // Y, so this fan covers the rest of the flat face with its vertex order reversed.
            lastIndex = positions.Count - 1;
            indices.AddRange([firstId, secondId, lastIndex]);
            indices.AddRange([firstId, lastIndex, lastIndex - 1]);
            indices.AddRange([firstId, lastIndex - 1, lastIndex - 2]);
        }

        // The half at -space × r sweeps around π/2, toward -X, and the other at +space × r sweeps
        // around 3π/2, toward +X. This leaves a 2 × space × r slit; space 0.25 and radius 5 give
        // 2.5.
        AddSubMesh(-middleHalfLength, Math.PI / 2);
        AddSubMesh(middleHalfLength, 3 * Math.PI / 2);
        return CadMeshNormalBuilder.Rebuild(new CadMeshData(
            positions.Select(position => new CadMeshVertex(position, new CadVector3(0d, 0d, 1d), default)).ToArray(),
            indices.ToArray()));
    }
}
