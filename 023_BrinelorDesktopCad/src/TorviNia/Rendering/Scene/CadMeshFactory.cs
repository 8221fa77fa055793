/*
 * Builds render meshes for CAD primitive shapes and for extruded text, in the engine's Y-up space.
 * Create picks a builder by shape kind, engine factory helpers or the local builders below, and
 * rotates revolved shapes about Y by their start angle. Text runs through a pipeline:
 * CreateSkiaTextOutlines flattens each glyph's Skia path into polylines and resolves its overlaps,
 * CreateTextContours centres and scales them, CreateTextMesh triangulates them, and
 * CreateClosedTextMesh adds caps, side walls and an optional bevel. The star prism is built in CAD
 * coordinates and converted by ConvertCadMesh, and CreateTemplateTextLayout fits the same glyph
 * outlines into a given area. All members are static and hold no shared state.
 */
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.Rendering.Geometry;
using SkiaSharp;

namespace TorviNia.Rendering.Scene;

/// <summary>Creates Telrabex meshes in engine Y-up coordinates while keeping exported geometry CAD-native.</summary>
public static class CadMeshFactory
{
    private const int BezierSegments = 6;

    /// <summary>Creates a three-dimensional mesh for one of the supported primitive shapes.</summary>
    /// <param name="shapeKind">Primitive shape to create.</param>
    /// <param name="typefaceProvider">Provider used to resolve fonts for the text shape.</param>
    /// <param name="text">Text used by the text shape; other shapes ignore it.</param>
    /// <param name="textFontFamily">Font family used by the text shape; other shapes ignore it.</param>
    /// <returns>A standard mesh transformed into Telrabex's Y-up rendering coordinates.</returns>
    public static StandardMesh Create(
        CadShapeKind shapeKind,
        ICadTypefaceProvider typefaceProvider,
        string text = "LEO",
        CadTextFontFamily textFontFamily = CadTextFontFamily.NotoSansMonoCjkScBold,
        CadPrimitiveParameters? primitiveParameters = null)
    {
        // A null parameter set falls back to the defaults for the requested shape kind, so each
        // builder below reads only the fields that matter to its own shape.
        CadPrimitiveParameters parameters = primitiveParameters ?? CadPrimitiveParameters.ForShape(shapeKind);
        // Cylinder is a frustum with top radius ratio 1.0, so top and bottom match. Tube gets
        // outer radius 0.5, height 1 from y = -0.5, and inner radius 0.5 × (1 −
        // WallThicknessRatio); a ratio of 0.2 gives an inner radius of 0.4. Combined is rejected
        // because its mesh only comes from boolean results.
        StandardMesh sourceMesh = shapeKind switch
        {
            CadShapeKind.Box => MeshFactory.CreateBoxMesh(Vector3.Zero, Vector3.One, "Box"),
            CadShapeKind.Cylinder => CadParameterizedMeshFactory.CreateFrustum(parameters.RadialSegments, 1.0),
            CadShapeKind.Sphere => CadParameterizedMeshFactory.CreateSphere(parameters.RadialSegments, parameters.VerticalSegments),
            CadShapeKind.Cone => CadParameterizedMeshFactory.CreateFrustum(parameters.RadialSegments, parameters.TopRadiusRatio),
            CadShapeKind.Frustum => CadParameterizedMeshFactory.CreateFrustum(parameters.RadialSegments, parameters.TopRadiusRatio),
            CadShapeKind.TriangularPrism => CreateTriangularPrism(),
            CadShapeKind.RoundedBox => CreateRoundedBox(parameters),
            CadShapeKind.Torus => CreateTorus(parameters),
            CadShapeKind.Tube => MeshFactory.CreateTubeMesh(
                new Vector3(0, -0.5f, 0),
                0.5f,
                (float)(0.5 * (1.0 - parameters.WallThicknessRatio)),
                1.0f,
                parameters.RadialSegments,
                "Tube"),
            CadShapeKind.Text => CreateText(text, textFontFamily, typefaceProvider, (float)parameters.BevelSize),
            CadShapeKind.Wedge => CreateWedge(parameters),
            CadShapeKind.Hemisphere => CadParameterizedMeshFactory.CreateHemisphere(
                parameters.RadialSegments,
                parameters.VerticalSegments,
                parameters.CapHeightRatio),
            CadShapeKind.Capsule => CadParameterizedMeshFactory.CreateCapsule(
                parameters.RadialSegments,
                parameters.VerticalSegments,
                parameters.CapsuleCapRatio),
            CadShapeKind.RoundedCylinder => CadParameterizedMeshFactory.CreateRoundedCylinder(
                parameters.RadialSegments,
                parameters.VerticalSegments,
                parameters.EdgeRadiusRatio),
            CadShapeKind.StarPrism => CreateStarPrism(parameters),
            CadShapeKind.Combined => throw new ArgumentException("组合网格必须由布尔运算结果提供。", nameof(shapeKind)),
            _ => throw new ArgumentOutOfRangeException(nameof(shapeKind))
        };

        StandardMesh mesh = sourceMesh;
        // The start angle is applied only to Cylinder, Cone, Frustum and Tube, and only when its
        // size exceeds 1e-6 degrees. StarPrism uses the start angle inside its own outline, and
        // every other shape returns without rotation.
        bool applyStart = Math.Abs(parameters.StartAngleDegrees) > 1e-6 &&
            (shapeKind is CadShapeKind.Cylinder or CadShapeKind.Cone or CadShapeKind.Frustum or CadShapeKind.Tube);
        if (!applyStart)
        {
            return mesh;
        }

        // Degrees become radians for the Y rotation; 90 degrees turns into π/2.
        StandardMesh rotated = MeshUtils.TransformMesh(
            mesh,
            new MatrixTransform(Matrix4x4.CreateRotationY((float)(parameters.StartAngleDegrees * Math.PI / 180.0))),
            true)
            ?? throw new InvalidOperationException("形状起始角旋转失败。");
        // The pre-rotation mesh is disposed only when the transform returned a different instance,
        // so a mesh that was handed back unchanged is never disposed before it is returned.
        if (!ReferenceEquals(rotated, mesh))
        {
            mesh.Dispose();
        }
        return rotated;
    }
    /// <summary>
    /// Builds the wedge from the eight corners of a unit cube centred on the origin, with the +X
    /// edge lowered to topY.
    /// </summary>
    private static StandardMesh CreateWedge(
        CadPrimitiveParameters parameters)
    {
        // topY is -0.5 + SlopeRatio. A ratio of 0.25 puts the sloped edge at y = -0.25, and a
        // ratio of 1 restores the full cube height.
        float topY = -0.5f + (float)parameters.SlopeRatio;
        Vector3[] p =
        [
            new(-0.5f, -0.5f, -0.5f),
            new(-0.5f, -0.5f, 0.5f),
            new(-0.5f, 0.5f, -0.5f),
            new(-0.5f, 0.5f, 0.5f),
            new(0.5f, -0.5f, -0.5f),
            new(0.5f, -0.5f, 0.5f),
            new(0.5f, topY, -0.5f),
            new(0.5f, topY, 0.5f)
        ];
        // Each face is one triangle of indices into p, two per side of the solid. With a slope
        // ratio of 0 the top corners coincide with the bottom ones, and some of these triangles
        // collapse.
        int[][] faces =
        [
            [0, 4, 5], [0, 5, 1], [0, 1, 3], [0, 3, 2], [4, 6, 7], [4, 7, 5],
            [0, 2, 6], [0, 6, 4], [1, 5, 7], [1, 7, 3], [2, 3, 7], [2, 7, 6]
        ];
        var vertices = new List<PositionNormalTextureVertex>();
        var indices = new List<int>();
        foreach (int[] face in faces)
        {
            Vector3 a = p[face[0]], b = p[face[1]], c = p[face[2]];
            Vector3 cross = Vector3.Cross(b - a, c - a);
            // Triangles whose cross product is nearly zero have no area and no usable normal, so
            // they are skipped rather than normalized into NaN.
            if (cross.LengthSquared() < 1e-7f)
            {
                continue;
            }
            Vector3 normal = Vector3.Normalize(cross);
            // Every triangle gets three vertices of its own carrying the face normal, which gives
            // flat shading. Texture coordinates are (0,0), (1,0) and (0,1) per corner.
            int start = vertices.Count;
            vertices.Add(new PositionNormalTextureVertex(a, normal, Vector2.Zero));
            vertices.Add(new PositionNormalTextureVertex(b, normal, Vector2.UnitX));
            vertices.Add(new PositionNormalTextureVertex(c, normal, Vector2.UnitY));
            indices.AddRange([start, start + 1, start + 2]);
        }
        return new StandardMesh(vertices.ToArray(), indices.ToArray(), "Wedge");
    }

    private static StandardMesh CreateStarPrism(CadPrimitiveParameters parameters)
    {
        // The outline alternates between outer and inner radii, so it has two vertices per star
        // point. Five points give ten vertices spaced 36 degrees apart, with even indices on
        // radius 0.5 and odd ones on 0.5 × InnerRadiusRatio.
        int count = parameters.StarPoints * 2;
        var outline = new Vector2[count];
        // The start angle turns the first outer tip away from the +X axis.
        float startAngle = (float)(parameters.StartAngleDegrees * Math.PI / 180.0);
        for (int index = 0; index < count; index++)
        {
            float radius = index % 2 == 0 ? 0.5f : (float)(0.5 * parameters.InnerRadiusRatio);
            float angle = startAngle + MathF.Tau * index / count;
            outline[index] = new Vector2(
                radius * MathF.Cos(angle),
                radius * MathF.Sin(angle));
        }

        // The outline is extruded to depth 1.0 in CAD coordinates before any twist is applied.
        CadMeshData source = CadContourExtruder.Extrude([outline], 1.0);
        float twistRadians = (float)(parameters.TwistDegrees * Math.PI / 180.0);
        // Centre Z while still in source CAD coordinates, preserving the twist axis exactly.
        var translated = source.Vertices.Select(vertex =>
        {
            double z = vertex.Position.Z;
            // Each vertex is rotated about the Z axis in proportion to its own Z. With a 90-degree
            // twist, a vertex at z = 0.5 turns by 45 degrees.
            float angle = twistRadians * (float)z;
            float cosine = MathF.Cos(angle);
            float sine = MathF.Sin(angle);
            // This is a standard 2D rotation of (X, Y) by the per-vertex angle; only the position
            // changes, and the stored normal is left as it was.
            double rotatedX = vertex.Position.X * cosine - vertex.Position.Y * sine;
            double rotatedY = vertex.Position.X * sine + vertex.Position.Y * cosine;

            return vertex with
            {
                Position = new CadVector3(rotatedX, rotatedY, vertex.Position.Z - 0.5)
            };
        }).ToArray();
        // The twisted vertices keep the original triangle indices and pass through mesh repair
        // before conversion to engine coordinates.
        CadMeshData repaired = StlMeshRepair.Repair(new CadMeshData(translated, source.TriangleIndices));
        return ConvertCadMesh(repaired, "StarPrism");
    }

    /// <summary>
    /// Converts CAD mesh data to an engine mesh. Positions and normals are narrowed from double to
    /// float and mapped through CadToYUp, and texture coordinates are copied.
    /// </summary>
    private static StandardMesh ConvertCadMesh(CadMeshData mesh, string name)
    {
        PositionNormalTextureVertex[] vertices = mesh.Vertices.Select(vertex =>
        {
            Vector3 position = CadCoordinateSystem.CadToYUp(new Vector3(
                (float)vertex.Position.X,
                (float)vertex.Position.Y,
                (float)vertex.Position.Z));
            Vector3 normal = CadCoordinateSystem.CadToYUp(new Vector3(
                (float)vertex.Normal.X,
                (float)vertex.Normal.Y,
                (float)vertex.Normal.Z));
            return new PositionNormalTextureVertex(
                position,
                normal,
                new Vector2((float)vertex.TextureCoordinate.X, (float)vertex.TextureCoordinate.Y));
        }).ToArray();
        // The index array is cloned, so the returned mesh does not share an array with the CAD
        // mesh data.
        return new StandardMesh(vertices, (int[])mesh.TriangleIndices.Clone(), name);
    }

    private static StandardMesh CreateTriangularPrism()
    {
        // A triangle in the profile plane is extruded one unit along +Y from y = -0.5 and capped
        // at both ends, with flat shading.
        return MeshFactory.CreateExtrudedMesh(
            new[]
            {
                new Vector2(-0.5f, -0.5f),
                new Vector2(0.5f, -0.5f),
                new Vector2(0.0f, 0.5f)
            },
            isSmooth: false,
            modelOffset: new Vector3(0.0f, -0.5f, 0.0f),
            extrudeVector: Vector3.UnitY,
            closeBottom: true,
            closeTop: true,
            name: "TriangularPrism");
    }

    private static StandardMesh CreateRoundedBox(
        CadPrimitiveParameters parameters)
    {
        // A corner radius at or below 1e-6 falls back to a plain box, with no arcs to build.
        float requestedRadius = (float)parameters.CornerRadiusRatio;
        if (requestedRadius <= 0.000001f)
        {
            return MeshFactory.CreateBoxMesh(Vector3.Zero, Vector3.One, "RoundedBox");
        }

        // Each corner arc has CornerSegments + 1 points, and the angular step is 90 /
        // CornerSegments degrees, so a positive segment count is expected here.
        int segments = parameters.CornerSegments;
        int stepsPerCorner = segments + 1;
        var profile = new List<Vector2>(stepsPerCorner * 4);
        // Arc centres sit inset by the radius from each corner of the unit square, in the order
        // (+,+), (−,+), (−,−), (+,−). Walking them with rising angles traces the profile
        // counterclockwise.
        Vector2[] centres =
        {
            new(0.5f - requestedRadius, 0.5f - requestedRadius),
            new(-0.5f + requestedRadius, 0.5f - requestedRadius),
            new(-0.5f + requestedRadius, -0.5f + requestedRadius),
            new(0.5f - requestedRadius, -0.5f + requestedRadius)
        };

        for (int corner = 0; corner < 4; corner++)
        {
            // Corner k covers k × 90 to k × 90 + 90 degrees. With 4 segments, corner 0 gets points
            // at 0, 22.5, 45, 67.5 and 90 degrees, 20 profile points in total. The last point of
            // one corner and the first of the next share a y or x of ±0.5, so the straight edges
            // between arcs come out implicitly.
            float startDegrees = corner * 90f;
            for (int step = 0; step < stepsPerCorner; step++)
            {
                float degrees = startDegrees + step * 90f / (stepsPerCorner - 1);
                float radians = degrees * (float)Math.PI / 180f;
                profile.Add(centres[corner] + new Vector2(MathF.Cos(radians), MathF.Sin(radians)) * requestedRadius);
            }
        }

        return MeshFactory.CreateExtrudedMesh(
            profile.ToArray(),
            isSmooth: false,
            modelOffset: new Vector3(0.0f, -0.5f, 0.0f),
            extrudeVector: Vector3.UnitY,
            closeBottom: true,
            closeTop: true,
            name: "RoundedBox");
    }

    private static StandardMesh CreateTorus(
        CadPrimitiveParameters parameters)
    {
        // The torus centreline is a closed ring of RadialSegments points in the XZ plane. Major
        // radius 0.7 and tube radius 0.3 give a ring of radius 0.35 and a tube of radius 0.15, so
        // the outer extent is 0.5.
        int pathCount = parameters.RadialSegments;
        float majorRadius = (float)(0.5 * parameters.MajorRadiusRatio);
        float tubeRadius = (float)(0.5 * parameters.TubeRadiusRatio);
        Vector3[] path = new Vector3[pathCount];
        for (int index = 0; index < path.Length; index++)
        {
            float angle = MathF.Tau * index / path.Length;
            path[index] = new Vector3(
                majorRadius * MathF.Cos(angle),
                0.0f,
                majorRadius * MathF.Sin(angle));
        }

        // The path is closed and the tube ends are left open, since a closed ring has no ends to
        // cap.
        return MeshFactory.CreateTubeMeshAlongPath(
            path,
            tubeRadius,
            isTubeClosed: false,
            isPathClosed: true,
            segments: parameters.TubeSegments,
            name: "Torus");
    }

    private static StandardMesh CreateText(
        string text,
        CadTextFontFamily fontFamily,
        ICadTypefaceProvider typefaceProvider,
        float bevelSize)
    {
        // normalizedText here only feeds error messages. CreateTextContours applies the same
        // blank-to-default and trim-to-32-chars rule to the raw text itself.
        string normalizedText = string.IsNullOrWhiteSpace(text)
            ? "LEO"
            : new string(text.Trim().Take(32).ToArray());
        Vector2[][] polygons = CreateTextContours(text, fontFamily, typefaceProvider);
        return CreateTextMesh(polygons, normalizedText, fontFamily, bevelSize);
    }

    /// <summary>
    /// Creates normalized multi-contour glyph outlines.
    /// Counters remain explicit; no convex hull or glyph bounds are substituted.
    /// </summary>
    public static Vector2[][] CreateTextContours(
        string text,
        CadTextFontFamily fontFamily,
        ICadTypefaceProvider typefaceProvider)
    {
        // Blank text becomes the default string. Other text is trimmed and cut to its first 32
        // UTF-16 chars.
        ArgumentNullException.ThrowIfNull(typefaceProvider);
        string normalizedText = string.IsNullOrWhiteSpace(text)
            ? "LEO"
            : new string(text.Trim().Take(32).ToArray());

        Vector2[][] outlineParts;
        // Failures from the typeface provider or from outline extraction are rethrown with the
        // text included and the original exception kept as the inner one.
        try
        {
            outlineParts = CreateSkiaTextOutlines(normalizedText, typefaceProvider.GetTypeface(fontFamily));
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"字体轮廓读取失败（{normalizedText}）：{exception.Message}",
                exception);
        }

        if (outlineParts.Length == 0)
        {
            throw new InvalidOperationException("所选字体没有生成可用的文字轮廓。");
        }

        // A shared bounding box across all contours keeps the glyphs in place relative to each
        // other. Width and height are floored at 0.0001 so the division below cannot be by zero.
        Vector2[] allPositions = outlineParts.SelectMany(outline => outline).ToArray();
        float minX = allPositions.Min(position => position.X);
        float maxX = allPositions.Max(position => position.X);
        float minY = allPositions.Min(position => position.Y);
        float maxY = allPositions.Max(position => position.Y);
        float width = Math.Max(maxX - minX, 0.0001f);
        float height = Math.Max(maxY - minY, 0.0001f);
        float centerX = (minX + maxX) / 2.0f;
        float centerY = (minY + maxY) / 2.0f;

        // Each axis is scaled independently into roughly [-0.5, 0.5], so the aspect ratio is not
        // kept: outlines 300 wide and 70 tall have X divided by 300 and Y by 70. Contours left
        // with fewer than three points, or with an area of 1e-6 or less, are dropped.
        Vector2[][] polygons = outlineParts.Select(outline => NormalizePolygon(outline.Select(position =>
                new Vector2((position.X - centerX) / width, (position.Y - centerY) / height)))).
            Where(polygon => polygon.Length >= 3 && MathF.Abs(GetSignedArea(polygon)) > 0.000001f).ToArray();
        if (polygons.Length == 0)
        {
            throw new InvalidOperationException("所选字体没有生成可挤出的文字轮廓。");
        }

        return polygons;
    }

    private static StandardMesh CreateTextMesh(
        Vector2[][] polygons,
        string normalizedText,
        CadTextFontFamily fontFamily,
        float bevelSize)
    {
        List<Vector2> facePositions;
        List<int> faceIndices;
        try
        {
            // All contours are triangulated together, so holes stay cut out of the cap. The
            // boundary edges are later matched by exact float bits, which needs the triangulation
            // to reuse the contour coordinates unchanged.
            CadContourExtruder.TriangulatePreservingCoordinates(polygons, out facePositions, out faceIndices);
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"文字轮廓三角化失败（{normalizedText}）：{exception.Message}", exception);
        }

        // Fewer than three positions or indices means not one triangle was produced.
        if (facePositions.Count < 3 || faceIndices.Count < 3)
        {
            throw new InvalidOperationException("文字轮廓三角化失败。");
        }

        try
        {
            return CreateClosedTextMesh(facePositions, faceIndices, polygons, bevelSize, $"Text {fontFamily}");
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException($"文字封闭网格生成失败（{normalizedText}）：{exception.Message}", exception);
        }
    }

    private static StandardMesh CreateClosedTextMesh(
        List<Vector2> facePositions,
        List<int> faceIndices,
        Vector2[][] polygons,
        float bevelSize,
        string name)
    {
        // Both caps are scaled toward the origin, which is the outline centre after normalization,
        // by 1 − bevelSize; a bevel of 0.1 shrinks the caps to 90 percent. Contour Y maps to world
        // Z, and height runs from -0.5 to 0.5.
        float topScale = 1.0f - bevelSize;
        // The vertex layout is bottom cap vertices first, then the same number of top cap
        // vertices, then four per wall quad. The capacity estimate allows three quads, or 12
        // vertices, per outline point when bevelled and one quad, or 4, when not; index capacity
        // follows at 18 or 6.
        var vertices = new List<PositionNormalTextureVertex>(facePositions.Count * 2 + polygons.Sum(polygon => polygon.Length) *
            (bevelSize > 0.0f ? 12 : 4));
        var indices = new List<int>(faceIndices.Count * 2 + polygons.Sum(polygon => polygon.Length) * (bevelSize > 0.0f ? 18 : 6));
        var boundary = new Dictionary<TextEdgeKey, (Vector2 Start, Vector2 End)>();

        // Bottom caps use the reversed winding of the top caps.
        foreach (Vector2 position in facePositions)
        {
            Vector2 scaled = position * topScale;
            vertices.Add(new PositionNormalTextureVertex(new Vector3(scaled.X, -0.5f, scaled.Y), -Vector3.UnitY, Vector2.Zero));
        }

        // topOffset marks where the top copies start, so top vertex i is topOffset + i.
        int topOffset = vertices.Count;
        foreach (Vector2 position in facePositions)
        {
            Vector2 scaled = position * topScale;
            vertices.Add(new PositionNormalTextureVertex(new Vector3(scaled.X, 0.5f, scaled.Y), Vector3.UnitY, Vector2.Zero));
        }

        for (int index = 0; index + 2 < faceIndices.Count; index += 3)
        {
            int a = faceIndices[index];
            int b = faceIndices[index + 1];
            int c = faceIndices[index + 2];
            // The unsigned cast also rejects negative indices in the same comparison.
            if ((uint)a >= facePositions.Count || (uint)b >= facePositions.Count || (uint)c >= facePositions.Count)
            {
                throw new InvalidOperationException("文字三角化返回了无效顶点索引。");
            }

            // The 2D cross product is the signed doubled area of the triangle in contour space.
            // Negative means clockwise.
            double area = ((double)facePositions[b].X - facePositions[a].X) * ((double)facePositions[c].Y - facePositions[a].Y) -
                ((double)facePositions[b].Y - facePositions[a].Y) * ((double)facePositions[c].X - facePositions[a].X);
            // Triangles are put into one orientation: the top cap always gets the clockwise order
            // (a, b, c or a, c, b) and the bottom gets the reverse. A zero-area triangle takes the
            // second branch.
            if (area < 0.0)
            {
                AddTriangle(indices, topOffset + a, topOffset + b, topOffset + c);
                AddTriangle(indices, a, c, b);
                // Edges are recorded in the same order as the top triangle, so every boundary edge
                // runs clockwise around the filled area; the wall normals below depend on this.
                AddTopFaceEdges(boundary, facePositions[a], facePositions[b], facePositions[c]);
            }
            else
            {
                AddTriangle(indices, topOffset + a, topOffset + c, topOffset + b);
                AddTriangle(indices, a, b, c);
                AddTopFaceEdges(boundary, facePositions[a], facePositions[c], facePositions[b]);
            }
        }

        // Only boundary edges remain in the dictionary, since interior edges were cancelled by
        // their neighbour triangles. Each one gets a wall.
        foreach ((Vector2 start, Vector2 end) edge in boundary.Values)
        {
            Vector2 delta = edge.end - edge.start;
            if (edge.start == edge.end)
            {
                throw new InvalidDataException("文字轮廓边界包含零长度边。");
            }

            double length = Math.Sqrt((double)delta.X * delta.X + (double)delta.Y * delta.Y);
            // The left-hand perpendicular (-dy, dx) points outward for a clockwise boundary. An
            // edge from (0,0) to (1,0) gives the normal (0, 0, 1), which is contour +Y mapped to
            // world Z.
            var outwardNormal = new Vector3((float)(-delta.Y / length), 0.0f, (float)(delta.X / length));
            if (bevelSize <= 0.0f)
            {
                // Without a bevel, one quad spans the full height at the unscaled outline, meeting
                // the unscaled caps.
                AddTextQuad(vertices, indices,
                    new Vector3(edge.start.X, -0.5f, edge.start.Y),
                    new Vector3(edge.end.X, -0.5f, edge.end.Y),
                    new Vector3(edge.end.X, 0.5f, edge.end.Y),
                    new Vector3(edge.start.X, 0.5f, edge.start.Y),
                    outwardNormal,
                    reverseWinding: false);
                continue;
            }

            // With a bevel there are three bands. A lower chamfer runs from the inset outline at y
            // = -0.5 out to the full outline at -0.5 + bevel. A straight wall follows, then an
            // upper chamfer back to the inset outline at 0.5. Bevel 0.1 puts the bands at -0.4 and
            // 0.4.
            Vector2 startInset = edge.start * topScale;
            Vector2 endInset = edge.end * topScale;
            float lowerY = -0.5f + bevelSize;
            float upperY = 0.5f - bevelSize;
            // Chamfer normals are the outward normal tilted down or up by adding ∓Y and
            // normalizing, giving a 45-degree slant.
            AddTextQuad(vertices, indices, new Vector3(startInset.X, -0.5f, startInset.Y),
                new Vector3(endInset.X, -0.5f, endInset.Y),
                new Vector3(edge.end.X, lowerY, edge.end.Y),
                new Vector3(edge.start.X, lowerY, edge.start.Y),
                Vector3.Normalize(outwardNormal - Vector3.UnitY),
                reverseWinding: false);
            AddTextQuad(vertices, indices, new Vector3(edge.start.X, lowerY, edge.start.Y),
                new Vector3(edge.end.X, lowerY, edge.end.Y),
                new Vector3(edge.end.X, upperY, edge.end.Y),
                new Vector3(edge.start.X, upperY, edge.start.Y),
                outwardNormal,
                reverseWinding: false);
            AddTextQuad(vertices, indices, new Vector3(edge.start.X, upperY, edge.start.Y),
                new Vector3(edge.end.X, upperY, edge.end.Y),
                new Vector3(endInset.X, 0.5f, endInset.Y),
                new Vector3(startInset.X, 0.5f, startInset.Y),
                Vector3.Normalize(outwardNormal + Vector3.UnitY),
                reverseWinding: false);
        }

        return new StandardMesh(vertices.ToArray(), indices.ToArray(), name);
    }

    /// <summary>
    /// Adds four vertices with a shared normal and zero texture coordinates, split into triangles
    /// (0,1,2) and (0,2,3), or (0,2,1) and (0,3,2) when reversed. Every call in this class passes
    /// false.
    /// </summary>
    private static void AddTextQuad(List<PositionNormalTextureVertex> vertices, List<int> indices,
        Vector3 bottomStart, Vector3 bottomEnd, Vector3 topEnd, Vector3 topStart, Vector3 normal, bool reverseWinding)
    {
        int start = vertices.Count;
        vertices.Add(new PositionNormalTextureVertex(bottomStart, normal, Vector2.Zero));
        vertices.Add(new PositionNormalTextureVertex(bottomEnd, normal, Vector2.Zero));
        vertices.Add(new PositionNormalTextureVertex(topEnd, normal, Vector2.Zero));
        vertices.Add(new PositionNormalTextureVertex(topStart, normal, Vector2.Zero));
        if (reverseWinding)
        {
            AddTriangle(indices, start, start + 2, start + 1);
            AddTriangle(indices, start, start + 3, start + 2);
        }
        else
        {
            AddTriangle(indices, start, start + 1, start + 2);
            AddTriangle(indices, start, start + 2, start + 3);
        }
    }

    private static void AddTopFaceEdges(
        Dictionary<TextEdgeKey, (Vector2 Start, Vector2 End)> edges,
        Vector2 a,
        Vector2 b,
        Vector2 c)
    {
        // All three edges are added in the triangle's winding order, so surviving edges keep that
        // direction.
        AddTopFaceEdge(edges, a, b);
        AddTopFaceEdge(edges, b, c);
        AddTopFaceEdge(edges, c, a);
    }

    private static void AddTopFaceEdge(
        Dictionary<TextEdgeKey, (Vector2 Start, Vector2 End)> edges,
        Vector2 from,
        Vector2 to)
    {
        (long firstX, long firstY) = GetPointKey(from);
        (long secondX, long secondY) = GetPointKey(to);
        // The key does not depend on direction, so an edge and its reverse collide. A second
        // occurrence removes the entry, which is the case for an edge shared by two triangles, and
        // an odd number of occurrences leaves it in.
        var key = TextEdgeKey.Create((firstX, firstY), (secondX, secondY));
        if (!edges.Remove(key))
        {
            edges.Add(key, (from, to));
        }
    }

    /// <summary>
    /// Float bit patterns give exact equality keys. Zero maps to 0 explicitly because +0.0f and
    /// -0.0f compare equal but have different bits, and without this they would produce different
    /// keys for the same point.
    /// </summary>
    private static (long X, long Y) GetPointKey(Vector2 point)
    {
        return (
            point.X == 0.0f ? 0L : BitConverter.SingleToInt32Bits(point.X),
            point.Y == 0.0f ? 0L : BitConverter.SingleToInt32Bits(point.Y));
    }

    private readonly record struct TextEdgeKey(long FirstX, long FirstY, long SecondX, long SecondY)
    {
        /// <summary>
        /// Endpoints are ordered by X key, then Y key, so both directions of an edge give the same
        /// key.
        /// </summary>
        public static TextEdgeKey Create((long X, long Y) first, (long X, long Y) second)
        {
            return first.X < second.X || (first.X == second.X && first.Y <= second.Y)
                ? new TextEdgeKey(first.X, first.Y, second.X, second.Y)
                : new TextEdgeKey(second.X, second.Y, first.X, first.Y);
        }
    }

    /// <summary>
    /// Drops each point within 1e-5 (squared 1e-10) of the previously kept one, then drops a final
    /// point that repeats the first. [(0,0), (1,0), (1,0), (0,0)] becomes [(0,0), (1,0)], which
    /// later filters reject for having fewer than three points.
    /// </summary>
    private static Vector2[] NormalizePolygon(IEnumerable<Vector2> positions)
    {
        var result = new List<Vector2>();
        foreach (Vector2 position in positions)
        {
            if (result.Count == 0 || Vector2.DistanceSquared(result[^1], position) > 0.0000000001f)
            {
                result.Add(position);
            }
        }

        if (result.Count > 1 && Vector2.DistanceSquared(result[0], result[^1]) <= 0.0000000001f)
        {
            result.RemoveAt(result.Count - 1);
        }

        return result.ToArray();
    }

    private static float GetSignedArea(Vector2[] polygon)
    {
        // Shoelace formula with wraparound to the first point. The unit square (0,0), (1,0),
        // (1,1), (0,1) gives +1, so counterclockwise is positive.
        float area = 0.0f;
        for (int index = 0; index < polygon.Length; index++)
        {
            Vector2 current = polygon[index];
            Vector2 next = polygon[(index + 1) % polygon.Length];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area * 0.5f;
    }

    private static float Cross(Vector2 a, Vector2 b, Vector2 c)
    {
        return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    }

    private static void AddTriangle(List<int> indices, int a, int b, int c)
    {
        indices.Add(a);
        indices.Add(b);
        indices.Add(c);
    }

    private static Vector2[][] CreateSkiaTextOutlines(string text, SKTypeface typeface)
    {
        // Outlines are taken at font size 100, so the area thresholds used during extraction are
        // in those units.
        using var font = new SKFont(typeface, 100.0f);
        ushort[] glyphs = typeface.GetGlyphs(text);
        if (glyphs.Length == 0)
        {
            return [];
        }

        var advances = new float[glyphs.Length];
        var bounds = new SKRect[glyphs.Length];
        // Only the advances are used. Glyph positions come solely from their summed widths, with
        // no kerning or shaping applied.
        font.GetGlyphWidths(glyphs, advances, bounds);

        var result = new List<Vector2[]>();
        float cursor = 0.0f;
        for (int glyphIndex = 0; glyphIndex < glyphs.Length; glyphIndex++)
        {
            using SKPath? sourcePath = font.GetGlyphPath(glyphs[glyphIndex]);
            // A glyph with an empty path, such as a space, contributes only its advance.
            if (sourcePath is { IsEmpty: false })
            {
                var rawContours = new List<Vector2[]>();
                AppendSkiaPathContours(sourcePath, cursor, rawContours);
                // Overlaps are resolved per glyph with that glyph's own fill rule, and the result
                // is reoriented under the nonzero rule, so overlapping strokes within one glyph
                // merge before triangulation.
                Vector2[][] filled = CadContourExtruder.ResolveOverlaps(rawContours, FillRuleOf(sourcePath));
                if (filled.Length == 0)
                {
                    throw new InvalidOperationException("字形填充简化失败。");
                }
                result.AddRange(CadContourExtruder.OrientResolvedContours(filled, SvgFillRule.NonZero));
            }

            cursor += advances[glyphIndex];
        }

        return result.ToArray();
    }

    private static SvgFillRule FillRuleOf(SKPath path)
    {
        // Only winding and even-odd fills map to a rule; inverse fill types are rejected.
        return path.FillType switch
        {
            SKPathFillType.Winding => SvgFillRule.NonZero,
            SKPathFillType.EvenOdd => SvgFillRule.EvenOdd,
            _ => throw new InvalidOperationException("字形使用不支持的反向填充。")
        };
    }

    private static void AppendSkiaPathContours(
        SKPath path,
        float offsetX,
        List<Vector2[]> destination)
    {
        // For Line, Quad, Conic and Cubic, the raw iterator puts the segment's start point in
        // points[0]. A contour that begins without a Move is therefore seeded from that start
        // point. Move and Close both finish the current contour, and the last call catches a
        // trailing open one.
        using var iterator = path.CreateRawIterator();
        var points = new SKPoint[4];
        List<Vector2>? currentContour = null;
        SKPathVerb verb;
        while ((verb = iterator.Next(points)) != SKPathVerb.Done)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    FinishContour(currentContour, destination);
                    currentContour = [ToVector(points[0], offsetX)];
                    break;
                case SKPathVerb.Line:
                    currentContour ??= [ToVector(points[0], offsetX)];
                    currentContour.Add(ToVector(points[1], offsetX));
                    break;
                case SKPathVerb.Quad:
                    currentContour ??= [ToVector(points[0], offsetX)];
                    AppendQuadratic(currentContour, points[0], points[1], points[2], offsetX);
                    break;
                case SKPathVerb.Conic:
                    currentContour ??= [ToVector(points[0], offsetX)];
                    AppendConic(currentContour, points[0], points[1], points[2], iterator.ConicWeight(), offsetX);
                    break;
                case SKPathVerb.Cubic:
                    currentContour ??= [ToVector(points[0], offsetX)];
                    AppendCubic(currentContour, points[0], points[1], points[2], points[3], offsetX);
                    break;
                // Close does not append the first point again. The polygon is treated as
                // implicitly closed, and NormalizePolygon removes a repeated end point anyway.
                case SKPathVerb.Close:
                    FinishContour(currentContour, destination);
                    currentContour = null;
                    break;
                default:
                    throw new InvalidOperationException($"不支持的字体路径指令：{verb}");
            }
        }

        FinishContour(currentContour, destination);
    }

    private static void AppendQuadratic(
        List<Vector2> contour,
        SKPoint start,
        SKPoint control,
        SKPoint end,
        float offsetX)
    {
        // Six samples at t = 1/6 through 1 approximate the curve. t = 0 is skipped because the
        // start point is already in the contour, and at t = 1 the end point comes out exactly.
        for (int step = 1; step <= 6; step++)
        {
            float t = step / 6.0f;
            float omt = 1.0f - t;
            contour.Add(new Vector2(
                omt * omt * start.X + 2.0f * omt * t * control.X + t * t * end.X + offsetX,
                omt * omt * start.Y + 2.0f * omt * t * control.Y + t * t * end.Y));
        }
    }

    private static void AppendConic(
        List<Vector2> contour,
        SKPoint start,
        SKPoint control,
        SKPoint end,
        float weight,
        float offsetX)
    {
        // Rational quadratic: the middle weight is scaled and the sum is divided by the total
        // weight. At t = 0.5 the terms are 0.25, 0.5 × weight and 0.25, and a weight of 1 reduces
        // this to the plain quadratic.
        for (int step = 1; step <= 6; step++)
        {
            float t = step / 6.0f;
            float omt = 1.0f - t;
            float a = omt * omt;
            float b = 2.0f * weight * omt * t;
            float c = t * t;
            float denominator = a + b + c;
            contour.Add(new Vector2(
                (a * start.X + b * control.X + c * end.X) / denominator + offsetX,
                (a * start.Y + b * control.Y + c * end.Y) / denominator));
        }
    }

    private static void AppendCubic(
        List<Vector2> contour,
        SKPoint start,
        SKPoint firstControl,
        SKPoint secondControl,
        SKPoint end,
        float offsetX)
    {
        // Cubic Bernstein form with the same six-step sampling as the other curves.
        for (int step = 1; step <= 6; step++)
        {
            float t = step / 6.0f;
            float omt = 1.0f - t;
            float a = omt * omt * omt;
            float b = 3.0f * omt * omt * t;
            float c = 3.0f * omt * t * t;
            float d = t * t * t;
            contour.Add(new Vector2(
                a * start.X + b * firstControl.X + c * secondControl.X + d * end.X + offsetX,
                a * start.Y + b * firstControl.Y + c * secondControl.Y + d * end.Y));
        }
    }

    /// <summary>
    /// A null contour means nothing has been started since the last Move or Close. Contours with
    /// fewer than three distinct points, or an absolute area of 1e-6 or less, are discarded.
    /// </summary>
    private static void FinishContour(List<Vector2>? contour, List<Vector2[]> destination)
    {
        if (contour == null)
        {
            return;
        }

        Vector2[] normalized = NormalizePolygon(contour);
        if (normalized.Length >= 3 && MathF.Abs(GetSignedArea(normalized)) > 0.000001f)
        {
            destination.Add(normalized);
        }
    }

    /// <summary>
    /// The glyph offset shifts X only; every glyph shares one baseline.
    /// </summary>
    private static Vector2 ToVector(SKPoint point, float offsetX) => new(point.X + offsetX, point.Y);

    /// <summary>
    /// Validates template text and returns its contours, scaled uniformly to fit the available
    /// area and centred on the origin; every validation failure is explicit.
    /// </summary>
    public static CadTemplateTextLayout CreateTemplateTextLayout(
        string text,
        CadTextFontFamily fontFamily,
        ICadTypefaceProvider typefaceProvider,
        float availableWidth,
        float availableHeight,
        CancellationToken cancellationToken = default)
    {
        // Checks, in order: the area must be finite and positive; the text must be 1 to 32 code
        // points (runes, unlike the 32 UTF-16 chars cut elsewhere) with no control chars and no
        // U+FFFD. The text is then NFC-normalized and must map to glyphs, none of them glyph 0,
        // the missing-glyph index. Cancellation is checked before layout, after outline extraction
        // and before returning.
        ArgumentNullException.ThrowIfNull(typefaceProvider);
        cancellationToken.ThrowIfCancellationRequested();
        if (!float.IsFinite(availableWidth) || !float.IsFinite(availableHeight) || availableWidth <= 0 || availableHeight <= 0)
        {
            throw new ArgumentException("F01_LAYOUT_NO_SPACE：文字可用区必须为有限正尺寸。");
        }
        if (string.IsNullOrWhiteSpace(text) || text.EnumerateRunes().Count() > 32 ||
            text.Any(char.IsControl) || text.EnumerateRunes().Any(r => r.Value == 0xFFFD))
        {
            throw new ArgumentException("F01_TEXT_INVALID：请输入1至32个单行字符，不支持控制字符或损坏Unicode。", nameof(text));
        }
        string normalizedText = text.Normalize(System.Text.NormalizationForm.FormC);
        SKTypeface typeface = typefaceProvider.GetTypeface(fontFamily);
        ushort[] glyphIds = typeface.GetGlyphs(normalizedText);
        if (glyphIds.Length == 0 || glyphIds.Contains((ushort)0))
        {
            throw new ArgumentException("F01_FONT_GLYPH_MISSING：锁定字体缺少所需字形，请修改文字或明确更换字体。", nameof(text));
        }
        Vector2[][] rawPaths = CreateSkiaTextOutlines(normalizedText, typeface);
        cancellationToken.ThrowIfCancellationRequested();

        // Outlines are already flattened and filtered at this point, so an empty point set means
        // nothing printable came back.
        Vector2[] all = rawPaths.SelectMany(path => path).ToArray();
        if (all.Length == 0)
        {
            throw new ArgumentException("F01_TEXT_EMPTY_OUTLINE：文字没有可打印轮廓。", nameof(text));
        }
        float minX = all.Min(p => p.X), maxX = all.Max(p => p.X), minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
        float rawWidth = maxX - minX;
        float rawHeight = maxY - minY;
        if (rawWidth <= 0 || rawHeight <= 0)
        {
            throw new ArgumentException("F01_TEXT_EMPTY_OUTLINE：文字轮廓退化。", nameof(text));
        }
        // Uniform scale is the smaller fit ratio. Raw 300 × 70 into 60 × 20 gives min(0.2, 0.286)
        // = 0.2, so the result is 60 × 14 and keeps the aspect ratio.
        float scale = Math.Min(availableWidth / rawWidth, availableHeight / rawHeight);
        var center = new Vector2((minX + maxX) / 2f, (minY + maxY) / 2f);
        // Contours are centred on the bounding-box centre, then scaled, then cleaned. A small
        // scale can merge nearby points, which is why the count is checked right after.
        Vector2[][] contours = rawPaths.Select(path =>
            NormalizePolygon(path.Select(p => (p - center) * scale))).Where(path => path.Length >= 3).ToArray();
        // Any contour lost to cleanup makes the whole layout fail, unlike CreateTextContours,
        // which drops such contours and continues.
        if (contours.Length != rawPaths.Length)
        {
            throw new ArgumentException("F01_TEXT_DEGENERATE：字形包含退化轮廓，不能静默丢弃。", nameof(text));
        }
        cancellationToken.ThrowIfCancellationRequested();
        return new CadTemplateTextLayout(
            normalizedText,
            contours,
            rawWidth * scale,
            rawHeight * scale,
            scale);
    }
}
