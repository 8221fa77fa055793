using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Meshes;

// Summary:
//     Provide static functions that create meshes with simple geometry
//     (like plane, box, spphere, pyramid, ...).
//     Note that all the functions take a name parameter that can be
//     used to set the name of the created mesh.
public static class MeshFactory
{
    /// <summary>
    /// None skips texture coordinates. Any other value also makes smooth sides repeat the first
    /// polygon vertex, so a texture seam can be placed there.
    /// </summary>
    public enum ExtrudeTextureCoordinatesGenerationType
    {
        None = 0,
        Cylindrical = 1
    }

    /// <summary>
    /// One profile point of a lathed shape. Offset is a fraction of the center line from
    /// startPosition (0) to endPosition (1), and Radius is the distance from that line. IsSharpEdge
    /// duplicates this ring when its radius is above zero, so the parts on both sides get separate
    /// vertices.
    /// </summary>
    public struct LatheSection
    {
        public readonly float Offset;
        public readonly float Radius;
        public readonly bool IsSharpEdge;

        public LatheSection(float offset, float radius, bool isSharpEdge)
        {
            Offset = offset;
            Radius = radius;
            IsSharpEdge = isSharpEdge;
        }
    }

    /// <summary>
    /// These are the cache keys of the shared meshes, and each must be unique within a scene's
    /// cache. plane1x1SharedMeshName is the key of the shared box mesh.
    /// </summary>
    private const string plane1x1SharedMeshName = "Shared1x1x1BoxMesh";
    private const string sphereSharedMeshName = "SharedSphereMesh";
    private const string planeSharedMeshName = "SharedPlaneMesh";
    private const string fullScreenQuadSharedMeshName = "SharedFullScreenQuadMesh";

    // Summary:
    //     SharedSphereSegmentsCount defines the number of vertical and horizontal segments
    //     for a SharedSphereMesh object.
    public const int SharedSphereSegmentsCount = 30;

    // Summary:
    //     Returns a cached plane mesh from the scene that has its normal set to (0,0,1), width and
    //     height equal to 1 and centered at the coordinate system's center (0,0,0).
    //     If the scene does not contain a cached mesh, th plane mesh will first be created.
    public static StandardMesh GetSharedPlaneMesh(Scene scene)
    {
        StandardMesh sharedMesh;

        sharedMesh = scene.GetCachedObject<StandardMesh>(planeSharedMeshName);

        // A missing cache entry creates the mesh, which is locked before it is cached, so this
        // method never hands out an unlocked instance.
        if (sharedMesh == null)
        {
            sharedMesh = CreatePlaneMesh(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 1f, 0f), 1f, 1f, 1, 1, planeSharedMeshName);
            sharedMesh.LockMesh();

            scene.CacheObject(planeSharedMeshName, sharedMesh);
        }
        else if (sharedMesh.IsDisposed)
        {
            // A cached mesh disposed while its Scene lives is neither recreated nor removed here;
            // every later call throws.
            throw new InvalidOperationException("Shared plane mesh was disposed before the Scene was disposed.");
        }

        return sharedMesh;
    }

    // Summary:
    //     Create vertex positions and texture coordinates for a plane and return them in the verticesArray out parameter.
    //
    // Parameters:
    //   centerPosition:
    //     Sets the position of the plane
    //
    //   planeNormal:
    //     Normal vector (used for lighting calculation)
    //
    //   planeHeightDirection:
    //     Vector that specifies the direction of reight of the plane
    //
    //   width:
    //     Plane width
    //
    //   height:
    //     Plane height
    //
    //   widthSegments:
    //     Number of width segments
    //
    //   heightSegments:
    //     Number of height segments
    //
    //   verticesArray:
    //     Reference to an array to fill
    //     The method will reuse the array and only create new array instance if it is null or incorrect size.
    //
    //   boundingBox:
    //     Bounding box for the generated mesh
    public static void SetPlaneVerticesArray(Vector3 centerPosition, Vector3 planeNormal, Vector3 planeHeightDirection, float width, float height, int widthSegments, int heightSegments,
        [NotNull] ref PositionNormalTextureVertex[] verticesArray,
        out BoundingBox boundingBox)
    {
        // These are step lengths in world units between neighbouring columns and rows: width 4
        // with 2 segments gives 2. Both segment counts must be at least 1, because zero divides by
        // zero.
        float widthSegmentWidthUV = width / widthSegments;
        float heightSegmentHeightUV = height / heightSegments;

        // A 2 by 3 grid of segments gives 3 * 4 = 12 vertices.
        var verticesLength = (widthSegments + 1) * (heightSegments + 1);

        if (verticesArray == null || verticesArray.Length != verticesLength) // note that the first comparison with null is faster then Length != because in most cases the array is not null
            verticesArray = new PositionNormalTextureVertex[verticesLength];

        // planeHeightDirection is expected to be perpendicular to planeNormal. The width direction
        // from their cross product is not normalized, so any tilt shortens the plane's width.
        planeHeightDirection = Vector3.Normalize(planeHeightDirection);
        planeNormal = Vector3.Normalize(planeNormal);

        // The width runs along height × normal: height (0, 1, 0) and normal (0, 0, 1) give +X, so
        // the default plane spans X by width and Y by height.
        var widthDirection = Vector3.Cross(planeHeightDirection, planeNormal);

        var widthVector = widthDirection * width * 0.5f;
        var heightVector = planeHeightDirection * height * 0.5f;

        // The corners in vertex order are (-w, -h), (+w, -h), (-w, +h), (+w, +h), the same row
        // order the grid branch produces.
        var xyPosition = centerPosition - widthVector - heightVector;
        var xYPosition = centerPosition + widthVector - heightVector;
        var XyPosition = centerPosition - widthVector + heightVector;
        var XYPosition = centerPosition + widthVector + heightVector;

        // This fast path writes the same positions and texture coordinates that the grid branch
        // would write for 1 by 1 segments.
        if (widthSegments == 1 && heightSegments == 1)
        {
            verticesArray[0].Position = xyPosition;
            verticesArray[0].Normal = planeNormal;
            verticesArray[0].TextureCoordinate = new Vector2(0f, 1f);

            verticesArray[1].Position = xYPosition;
            verticesArray[1].Normal = planeNormal;
            verticesArray[1].TextureCoordinate = new Vector2(1f, 1f);

            verticesArray[2].Position = XyPosition;
            verticesArray[2].Normal = planeNormal;
            verticesArray[2].TextureCoordinate = new Vector2(0f, 0f);

            verticesArray[3].Position = XYPosition;
            verticesArray[3].Normal = planeNormal;
            verticesArray[3].TextureCoordinate = new Vector2(1f, 0f);
        }
        else
        {
            float recipWidthSegments = 1f / widthSegments;
            float recipHeightSegments = 1f / heightSegments;

            int index = 0;

            // Rows start at the -height edge with V = 1 and move toward +height, where V reaches
            // 0.
            var startY = -height / 2;

            for (int h = 0; h <= heightSegments; h++)
            {
                var startX = -width / 2;
                var v = 1f - h * recipHeightSegments;

                for (int w = 0; w <= widthSegments; w++)
                {
                    var position = centerPosition + widthDirection * startX + planeHeightDirection * startY;
                    startX += widthSegmentWidthUV;

                    verticesArray[index].Position = position;
                    verticesArray[index].Normal = planeNormal;
                    verticesArray[index].TextureCoordinate = new Vector2(w * recipWidthSegments, v);

                    index++;
                }

                startY += heightSegmentHeightUV;
            }
        }

        // Points on the flat grid never leave the rectangle spanned by the corners, so the four
        // corners are enough for the bounds.
        boundingBox = BoundingBox.Undefined;
        boundingBox.Add(xyPosition);
        boundingBox.Add(xYPosition);
        boundingBox.Add(XyPosition);
        boundingBox.Add(XYPosition);
    }

    // Summary:
    //     Create a triangle indices array for the plane shape with the specified number of width and height segments.
    //     The method will create correct triangle indices to be used with the vertices generated with SetPlaneVerticesArray method.
    public static int[] GetPlaneTriangleIndicesArray(int widthSegments, int heightSegments)
    {
        // Two triangles, six indices per cell: 2 by 3 segments give 36.
        var triangleIndices = new int[widthSegments * heightSegments * 6];

        var offset = 0;

        for (int h = 0; h < heightSegments; h++)
        {
            // Row h starts at (widthSegments + 1) * h, and row h + 1 one stride later; with 2
            // width segments row 1 starts at vertex 3.
            int a = (widthSegments + 1) * h;
            int b = (widthSegments + 1) * (h + 1);

            for (int w = 0; w < widthSegments; w++)
            {
                // Triangles are counter-clockwise when seen from the side planeNormal points to.
                // For a single cell this yields 0, 1, 3, 0, 3, 2, the array CreatePlaneMesh uses
                // for its 1 by 1 case.
                triangleIndices[offset + 0] = w + a;
                triangleIndices[offset + 1] = w + 1 + a;
                triangleIndices[offset + 2] = w + 1 + b;
                triangleIndices[offset + 3] = w + a;
                triangleIndices[offset + 4] = w + 1 + b;
                triangleIndices[offset + 5] = w + b;
                offset += 6;
            }
        }

        return triangleIndices;
    }

    // Summary:
    //     Add the plane shape vertices to the verticesList that have been generated to have the specified number of width and height segments.
    public static void AddPlaneVertices(Vector3 centerPosition, Vector3 planeNormal, Vector3 planeHeightDirection, float width, float height, int widthSegments, int heightSegments, IList<PositionNormalTextureVertex> verticesList, ref BoundingBox boundingBox)
    {
        float widthSegmentWidthUV = width / widthSegments;
        float heightSegmentHeightUV = height / heightSegments;

        planeHeightDirection = Vector3.Normalize(planeHeightDirection);
        planeNormal = Vector3.Normalize(planeNormal);

        var widthDirection = Vector3.Cross(planeHeightDirection, planeNormal);

        var widthVector = widthDirection * width * 0.5f;
        var heightVector = planeHeightDirection * height * 0.5f;

        // Unlike SetPlaneVerticesArray, the single-cell branch emits the corners in ring order:
        // (-w, +h), (+w, +h), (+w, -h), (-w, -h).
        var xyPosition = centerPosition - widthVector + heightVector;
        var xYPosition = centerPosition + widthVector + heightVector;
        var XYPosition = centerPosition + widthVector - heightVector;
        var XyPosition = centerPosition - widthVector - heightVector;

        // AddPlaneTriangleIndices with 1 by 1 segments expects exactly this ring order, while its
        // grid branch expects the row order produced below.
        if (widthSegments == 1 && heightSegments == 1)
        {
            verticesList.Add(new PositionNormalTextureVertex(xyPosition, planeNormal, new Vector2(0f, 1f)));
            verticesList.Add(new PositionNormalTextureVertex(xYPosition, planeNormal, new Vector2(1f, 1f)));
            verticesList.Add(new PositionNormalTextureVertex(XYPosition, planeNormal, new Vector2(1f, 0f)));
            verticesList.Add(new PositionNormalTextureVertex(XyPosition, planeNormal, new Vector2(0f, 0f)));
        }
        else
        {
            float recipWidthSegments = 1f / widthSegments;
            float recipHeightSegments = 1f / heightSegments;

            var startY = -height / 2;

            for (int h = 0; h <= heightSegments; h++)
            {
                var startX = -width / 2;
                var v = 1f - h * recipHeightSegments;

                for (int w = 0; w <= widthSegments; w++)
                {
                    var position = centerPosition + widthDirection * startX + planeHeightDirection * startY;
                    startX += widthSegmentWidthUV;

                    var vertex = new PositionNormalTextureVertex(position, planeNormal, new Vector2(w * recipWidthSegments, v));
                    verticesList.Add(vertex);
                }

                startY += heightSegmentHeightUV;
            }
        }

        // boundingBox is only extended, so the caller must start it from BoundingBox.Undefined or
        // an earlier box; CreateBoxMesh collects all six faces this way.
        boundingBox.Add(xyPosition);
        boundingBox.Add(xYPosition);
        boundingBox.Add(XYPosition);
        boundingBox.Add(XyPosition);
    }

    // Summary:
    //     Add triangle indices without segments to the triangleIndices.
    public static void AddPlaneTriangleIndices(IList<int> triangleIndices)
    {
        // These are fixed single-cell indices from vertex 0, in the row order of
        // SetPlaneVerticesArray: 0 and 1 on the -height edge, 2 and 3 on the +height edge.
        triangleIndices.Add(0);
        triangleIndices.Add(1);
        triangleIndices.Add(3);

        triangleIndices.Add(0);
        triangleIndices.Add(3);
        triangleIndices.Add(2);
    }

    //
    // Summary:
    //     Add triangle indices (for the specified number of width and height segments) to the triangleIndices collection.
    //     The method will add the indices to the collection starting at the specified startIndices.
    public static void AddPlaneTriangleIndices(int widthSegments, int heightSegments, IList<int> triangleIndices, int startIndex)
    {
        // The single cell in the ring order of AddPlaneVertices uses (0, 2, 1) and (0, 3, 2), both
        // counter-clockwise when seen from the normal side.
        if (widthSegments == 1 && heightSegments == 1)
        {
            triangleIndices.Add(startIndex);
            triangleIndices.Add(2 + startIndex);
            triangleIndices.Add(1 + startIndex);

            triangleIndices.Add(startIndex);
            triangleIndices.Add(3 + startIndex);
            triangleIndices.Add(2 + startIndex);
        }
        else
        {

            for (int h = 0; h < heightSegments; h++)
            {
                int a = (widthSegments + 1) * h;
                int b = (widthSegments + 1) * (h + 1);

                for (int w = 0; w < widthSegments; w++)
                {
                    // startIndex is the number of vertices already in the list before this plane's
                    // vertices were added. A 2 by 2 face has 9 vertices, so the second face of
                    // such a box starts at 9.
                    var w1 = startIndex + w;
                    triangleIndices.Add(w1 + a);
                    triangleIndices.Add(w1 + 1 + a);
                    triangleIndices.Add(w1 + 1 + b);

                    triangleIndices.Add(w1 + a);
                    triangleIndices.Add(w1 + 1 + b);
                    triangleIndices.Add(w1 + b);
                }
            }
        }
    }

    // Summary:
    //     Create a plane mesh.
    //     The mesh can be subdivided into a variable number of width and height segments.
    //     Texture coordinates range from 0 to 1 over the whole plane.
    //
    // Parameters:
    //   centerPosition:
    //     Center position
    //
    //   planeNormal:
    //     Normal vector (used for lighting calculation)
    //
    //   planeHeightDirection:
    //     Vector that specifies the plane height direction
    //
    //   width:
    //     Plane width
    //
    //   height:
    //     Plane height
    //
    //   widthSegments:
    //     Number of width segments (optional; default = 1)
    //
    //   heightSegments:
    //     Number of height segments (optional; default = 1)
    //
    //   name:
    //     Plane name
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreatePlaneMesh(Vector3 centerPosition, Vector3 planeNormal, Vector3 planeHeightDirection, float width, float height, int widthSegments = 1, int heightSegments = 1, string? name = null)
    {
        // Passing null makes SetPlaneVerticesArray allocate an array of exactly the grid size.
        PositionNormalTextureVertex[] verticesArray = null;

        SetPlaneVerticesArray(centerPosition, planeNormal, planeHeightDirection, width, height, widthSegments, heightSegments, ref verticesArray, out var boundingBox);

        int[] triangleIndices;

        if (widthSegments == 1 && heightSegments == 1)
        {
            triangleIndices = new int[] { 0, 1, 3, 0, 3, 2 };
        }
        else
        {
            triangleIndices = GetPlaneTriangleIndicesArray(widthSegments, heightSegments);
        }

        var mesh = new StandardMesh(verticesArray, triangleIndices, boundingBox, name);
        return mesh;
    }

    // Summary:
    //     Returns a cached box mesh from the scene that has size equal to 1 and is
    //     centered at the coordinate system's center (0,0,0).
    //     If the scene does not contain a cached mesh, the box mesh will first be created.
    public static StandardMesh GetSharedBoxMesh(Scene scene)
    {
        StandardMesh sharedMesh;

        sharedMesh = scene.GetCachedObject<StandardMesh>(plane1x1SharedMeshName);

        if (sharedMesh == null)
        {
            sharedMesh = CreateBoxMesh(new Vector3(0f, 0f, 0f), new Vector3(1f, 1f, 1f), plane1x1SharedMeshName);
            sharedMesh.LockMesh();

            scene.CacheObject(plane1x1SharedMeshName, sharedMesh);
        }
        else if (sharedMesh.IsDisposed)
        {
            throw new InvalidOperationException("Shared box mesh was disposed before the Scene was disposed");
        }

        return sharedMesh;
    }

    // Summary:
    //     Create a box mesh and return it in verticesArray and boundingBox out parameters.
    //
    // Parameters:
    //   centerPosition:
    //     Center position
    //
    //   size:
    //     Size in x,y,z
    //
    //   verticesArray:
    //     Reference to an array to fill
    //     The method will reuse the array and only create new array instance if it is null or incorrect size.
    //
    //   boundingBox:
    //     Bounding box
    public static void SetBoxVerticesArray(Vector3 centerPosition, Vector3 size,
        [NotNull] ref PositionNormalTextureVertex[] verticesArray, out BoundingBox boundingBox)
    {
        // The box layout is fixed at 24 vertices, four per face, so each face carries its own
        // normal and texture coordinates.
        if (verticesArray == null || verticesArray.Length != 24) // note that the first comparison with null is faster then Length != because in mot cases the array is not null
            verticesArray = new PositionNormalTextureVertex[24];

        boundingBox = SetBoxVertices(centerPosition, size, verticesArray);
    }

    #region private methods
    /// <summary>
    /// The face order is top, front (+Z), left (-X), right (+X), back (-Z), bottom, with four
    /// vertices each, and GetBoxTriangleIndicesArray and CreateSkyBoxMesh index into this order.
    /// Within a face, vertices 0 and 1 share one edge and 2 and 3 the opposite edge.
    /// </summary>
    private static BoundingBox SetBoxVertices(Vector3 centerPosition, Vector3 size, PositionNormalTextureVertex[] vertices)
    {
        float halfSizeX = size.X / 2.0f;
        float minX = centerPosition.X - halfSizeX;
        float maxX = centerPosition.X + halfSizeX;

        float halfSizeY = size.Y / 2.0f;
        float minY = centerPosition.Y - halfSizeY;
        float maxY = centerPosition.Y + halfSizeY;

        float halfSizeZ = size.Z / 2.0f;
        float minZ = centerPosition.Z - halfSizeZ;
        float maxZ = centerPosition.Z + halfSizeZ;

        var leftBottomUvLeft = new Vector2(0f, 0f);
        var leftTopUvLeft = new Vector2(0f, 1f);
        var rightBottomUvLeft = new Vector2(1f, 0f);
        var rightTopUvLeft = new Vector2(1f, 1f);

        var topNormal = new Vector3(0f, 1f, 0f);
        var frontSideNormal = new Vector3(0f, 0f, 1f);
        var leftSideNormal = new Vector3(-1f, 0f, 0f);
        var rightSideNormal = new Vector3(1f, 0f, 0f);
        var backSideNormal = new Vector3(0f, 0f, -1f);
        var bottomNormal = new Vector3(0f, -1f, 0f);

        // For every face (v1 - v0) × (v3 - v0) points along the face normal: for the top of a unit
        // box, (1, 0, 0) × (1, 0, -1) = (0, 1, 0). Reordering vertices inside a face reverses that
        // face.
        vertices[0] = new PositionNormalTextureVertex(new Vector3(minX, maxY, maxZ), topNormal, leftTopUvLeft);
        vertices[1] = new PositionNormalTextureVertex(new Vector3(maxX, maxY, maxZ), topNormal, rightTopUvLeft);
        vertices[2] = new PositionNormalTextureVertex(new Vector3(minX, maxY, minZ), topNormal, leftBottomUvLeft);
        vertices[3] = new PositionNormalTextureVertex(new Vector3(maxX, maxY, minZ), topNormal, rightBottomUvLeft);

        vertices[4] = new PositionNormalTextureVertex(new Vector3(minX, minY, maxZ), frontSideNormal, leftTopUvLeft);
        vertices[5] = new PositionNormalTextureVertex(new Vector3(maxX, minY, maxZ), frontSideNormal, rightTopUvLeft);
        vertices[6] = new PositionNormalTextureVertex(new Vector3(minX, maxY, maxZ), frontSideNormal, leftBottomUvLeft);
        vertices[7] = new PositionNormalTextureVertex(new Vector3(maxX, maxY, maxZ), frontSideNormal, rightBottomUvLeft);

        vertices[8] = new PositionNormalTextureVertex(new Vector3(minX, minY, minZ), leftSideNormal, leftTopUvLeft);
        vertices[9] = new PositionNormalTextureVertex(new Vector3(minX, minY, maxZ), leftSideNormal, rightTopUvLeft);
        vertices[10] = new PositionNormalTextureVertex(new Vector3(minX, maxY, minZ), leftSideNormal, leftBottomUvLeft);
        vertices[11] = new PositionNormalTextureVertex(new Vector3(minX, maxY, maxZ), leftSideNormal, rightBottomUvLeft);

        vertices[12] = new PositionNormalTextureVertex(new Vector3(maxX, minY, maxZ), rightSideNormal, leftTopUvLeft);
        vertices[13] = new PositionNormalTextureVertex(new Vector3(maxX, minY, minZ), rightSideNormal, rightTopUvLeft);
        vertices[14] = new PositionNormalTextureVertex(new Vector3(maxX, maxY, maxZ), rightSideNormal, leftBottomUvLeft);
        vertices[15] = new PositionNormalTextureVertex(new Vector3(maxX, maxY, minZ), rightSideNormal, rightBottomUvLeft);

        vertices[16] = new PositionNormalTextureVertex(new Vector3(maxX, minY, minZ), backSideNormal, leftTopUvLeft);
        vertices[17] = new PositionNormalTextureVertex(new Vector3(minX, minY, minZ), backSideNormal, rightTopUvLeft);
        vertices[18] = new PositionNormalTextureVertex(new Vector3(maxX, maxY, minZ), backSideNormal, leftBottomUvLeft);
        vertices[19] = new PositionNormalTextureVertex(new Vector3(minX, maxY, minZ), backSideNormal, rightBottomUvLeft);

        vertices[20] = new PositionNormalTextureVertex(new Vector3(maxX, minY, maxZ), bottomNormal, leftTopUvLeft);
        vertices[21] = new PositionNormalTextureVertex(new Vector3(minX, minY, maxZ), bottomNormal, rightTopUvLeft);
        vertices[22] = new PositionNormalTextureVertex(new Vector3(maxX, minY, minZ), bottomNormal, leftBottomUvLeft);
        vertices[23] = new PositionNormalTextureVertex(new Vector3(minX, minY, minZ), bottomNormal, rightBottomUvLeft);

        return new BoundingBox(new Vector3(centerPosition.X - halfSizeX, centerPosition.Y - halfSizeY, centerPosition.Z - halfSizeZ),
                               new Vector3(centerPosition.X + halfSizeX, centerPosition.Y + halfSizeY, centerPosition.Z + halfSizeZ));
    }
    #endregion

    // Summary:
    //     Create a triangle indices array for the box shape.
    //     The method will create correct triangle indices to be used with the vertices generated with SetBoxVerticesArray method.
    public static int[] GetBoxTriangleIndicesArray()
    {
        // Each face has two triangles, (0, 1, 3) and (0, 3, 2), offset by 4 per face; the 12
        // triangles follow the face order of SetBoxVertices.
        return new int[]
        {
            0, 1, 3,
            0, 3, 2,

            4, 5, 7,
            4, 7, 6,
            8, 9, 11,
            8, 11, 10,
            12, 13, 15,
            12, 15, 14,
            16, 17, 19,
            16, 19, 18,
            20, 21, 23,
            20, 23, 22,
        };
    }

    // Summary:
    //     Create a standard mesh that represents a box.
    //
    // Parameters:
    //   centerPosition:
    //     Center position
    //
    //   size:
    //     Size in x,y,z
    //
    //   name:
    //     Mesh name
    //
    //
    // Returrns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateBoxMesh(Vector3 centerPosition, Vector3 size, string? name = null)
    {
        var vertices = new PositionNormalTextureVertex[24];

        var boundingBox = SetBoxVertices(centerPosition, size, vertices);

        var triangleIndices = GetBoxTriangleIndicesArray();

        var boxMesh = new StandardMesh(vertices, triangleIndices, boundingBox, name);
        return boxMesh;
    }

    // Summary:
    //     Creates a box mesh where each side is divided into the specified number of segments.
    //
    // Parameters:
    //   centerPosition:
    //     Center position
    //
    //   size:
    //     Size in x,y,z
    //
    //   xSegments:
    //     X segments
    //
    //   ySegments:
    //     Y segments
    //
    //   zSegments:
    //     Z segments
    //
    //   name:
    //     Mesh name
    //
    // Returrns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateBoxMesh(Vector3 centerPosition, Vector3 size, int xSegments, int ySegments, int zSegments, string? name = null)
    {
        // All ones falls back to the 24-vertex box, so the result matches
        // GetBoxTriangleIndicesArray, and CreateSkyBoxMesh relies on that layout. Any other
        // combination, even one with an axis at 1, goes through the plane grids.
        if (xSegments == 1 && ySegments == 1 && zSegments == 1)
            return CreateBoxMesh(centerPosition, size, name);

        var halfSize = new Vector3(size.X / 2f, size.Y / 2f, size.Z / 2f);

        // Two opposite faces per axis pair: 2, 3 and 4 segments give 3*4*2 + 3*5*2 + 4*5*2 = 94
        // vertices and (12 + 16 + 24) * 6 = 312 indices. These counts only size the lists.
        var verticesCounts = (xSegments + 1) * (ySegments + 1) * 2 + (xSegments + 1) * (zSegments + 1) * 2 + (ySegments + 1) * (zSegments + 1) * 2;
        var indicesCount = (xSegments * ySegments * 2 + xSegments * zSegments * 2 + ySegments * zSegments * 2) * 6; // 2 triangles for each side, one side has 6 indices

        var verticesList = new List<PositionNormalTextureVertex>(verticesCounts);
        var triangleIndices = new List<int>(indicesCount);

        BoundingBox boundingBox = BoundingBox.Undefined;

        // Face order is top, front, left, right, back, bottom. Each plane's width axis is height ×
        // normal, so the sizes passed must follow it: top and front have width along +X, left
        // along +Z, right along -Z, and back and bottom along -X. Top and bottom have height along
        // -Z.
        AddPlaneVertices(new Vector3(centerPosition.X, centerPosition.Y + halfSize.Y, centerPosition.Z), new Vector3(0, 1f, 0), new Vector3(0, 0, -1f), size.X, size.Z, xSegments, zSegments, verticesList, ref boundingBox);
        AddPlaneTriangleIndices(xSegments, zSegments, triangleIndices, 0);

        // Each face's indices are offset by the vertex count before that face. Reading the count
        // after AddPlaneVertices gives the start of the next face, so these calls must stay paired
        // in this order.
        int planeVerticesInVerticesList = verticesList.Count;

        AddPlaneVertices(new Vector3(centerPosition.X, centerPosition.Y, centerPosition.Z + halfSize.Z), new Vector3(0, 0, 1f), new Vector3(0, 1f, 0), size.X, size.Y, xSegments, ySegments, verticesList, ref boundingBox);
        AddPlaneTriangleIndices(xSegments, ySegments, triangleIndices, planeVerticesInVerticesList);

        planeVerticesInVerticesList = verticesList.Count;

        AddPlaneVertices(new Vector3(centerPosition.X - halfSize.X, centerPosition.Y, centerPosition.Z), new Vector3(-1f, 0, 0), new Vector3(0, 1f, 0), size.Z, size.Y, zSegments, ySegments, verticesList, ref boundingBox);
        AddPlaneTriangleIndices(zSegments, ySegments, triangleIndices, planeVerticesInVerticesList);

        planeVerticesInVerticesList = verticesList.Count;

        AddPlaneVertices(new Vector3(centerPosition.X + halfSize.X, centerPosition.Y, centerPosition.Z), new Vector3(1f, 0f, 0), new Vector3(0, 1f, 0), size.Z, size.Y, zSegments, ySegments, verticesList, ref boundingBox);
        AddPlaneTriangleIndices(zSegments, ySegments, triangleIndices, planeVerticesInVerticesList);

        planeVerticesInVerticesList = verticesList.Count;

        AddPlaneVertices(new Vector3(centerPosition.X, centerPosition.Y, centerPosition.Z - halfSize.Z), new Vector3(0, 0, -1f), new Vector3(0, 1f, 0), size.X, size.Y, xSegments, ySegments, verticesList, ref boundingBox);
        AddPlaneTriangleIndices(xSegments, ySegments, triangleIndices, planeVerticesInVerticesList);

        planeVerticesInVerticesList = verticesList.Count;

        AddPlaneVertices(new Vector3(centerPosition.X, centerPosition.Y - halfSize.Y, centerPosition.Z), new Vector3(0, -1f, 0), new Vector3(0, 0, -1f), size.X, size.Z, xSegments, zSegments, verticesList, ref boundingBox);
        AddPlaneTriangleIndices(xSegments, zSegments, triangleIndices, planeVerticesInVerticesList);

        return new StandardMesh(verticesList.ToArray(), triangleIndices.ToArray(), boundingBox, name);
    }

    // Summary:
    //     Create a box mesh that can be used for a skybox (the box is seen from the inside).
    //
    // Returns:
    //     StandardMesh object
    public static StandardMesh CreateSkyBoxMesh(float size, string name = "SkyBoxMesh")
    {
        // The segmented overload with 1, 1, 1 returns the 24-vertex layout, which vertices 20 to
        // 23 (the bottom face) and the 36 indices below rely on.
        var box = CreateBoxMesh(new Vector3(0, 0, 0), new Vector3(size, size, size), 1, 1, 1, name: name);

        // Change normals in vertices from 20
        for (int i = 20; i <= 23; i++)
        {
            // Only vertices 20 to 23 are changed: their normal is negated and their texture
            // coordinates are mirrored, (u, v) to (1 - u, 1 - v).
            if (i < 20)
                box.Vertices[i] = new PositionNormalTextureVertex(box.Vertices[i].Position, box.Vertices[i].Normal * -1.0f, box.Vertices[i].TextureCoordinate);
            else
                box.Vertices[i] = new PositionNormalTextureVertex(box.Vertices[i].Position, box.Vertices[i].Normal * -1.0f, new Vector2(1 - box.Vertices[i].TextureCoordinate.X, 1 - box.Vertices[i].TextureCoordinate.Y));
        }


        // Reverse triangle but keep 1-3 edges in same order
        for (int i = 0; i < 36; i += 3)
        {
            (box.TriangleIndices[i], box.TriangleIndices[i + 2]) = (box.TriangleIndices[i + 2], box.TriangleIndices[i]);
        }

        // Every triangle now has its first and third index swapped: (0, 1, 3) became (3, 1, 0),
        // the same triangle wound the other way, so the faces are seen from inside. The mesh's
        // arrays were changed in place.
        return box;
    }

    // Summary:
    //     Returns a cached sphere mesh from the scene that has radius equal to 1,
    //     vertical and horizontal segments count equal to SharedSphereSegmentsCount and is
    //     centered at the coordinate system's center (0,0,0).
    //     If the scene does not contain a cached mesh, th sphere mesh will first be created.
    public static StandardMesh GetSharedSphereMesh(Scene scene)
    {
        StandardMesh sharedMesh;

        sharedMesh = scene.GetCachedObject<StandardMesh>(sphereSharedMeshName);

        if (sharedMesh == null)
        {
            // Using SharedSphereSegmentsCount gives every user of the shared sphere the same
            // tessellation: 961 vertices and 5220 indices.
            sharedMesh = CreateSphereMesh(new Vector3(0f, 0f, 0f), 1f, SharedSphereSegmentsCount, sphereSharedMeshName);
            sharedMesh.LockMesh();

            scene.CacheObject(sphereSharedMeshName, sharedMesh);
        }
        else if (sharedMesh.IsDisposed)
        {
            throw new InvalidOperationException("Shared sphere mesh was disposed before the Scene was disposed.");
        }

        return sharedMesh;
    }

    // Summary:
    //     Create a sphere vertices and place the results to the verticesArray and boundingBox
    //
    // Parameters:
    //   centerPosition:
    //     Center position
    //
    //   radius:
    //     Radius
    //
    //   segments:
    //     Vertical and horizontal segments
    //
    //   verticesArray:
    //     Reference to an array to fill
    //     The method will reuse the array and only create new array instance if it is null or incorrect size.
    //
    //   boundingBox:
    //     Bounding box
    public static void SetSphereVerticesArray(Vector3 centerPosition, float radius, int segments, [NotNull] ref PositionNormalTextureVertex[] verticesArray, out BoundingBox boundingBox)
    {
        // Rows i = 0..segments run from the top pole to the bottom pole, and columns j =
        // 0..segments run around; the extra column repeats column 0 for the texture seam. 30
        // segments give 31 * 31 = 961 vertices.
        var verticesLength = (segments + 1) * (segments + 1);
        if (verticesArray == null || verticesArray.Length != verticesLength) // note that the first comparison with null is faster then Length != because in mot cases the array is not null
            verticesArray = new PositionNormalTextureVertex[verticesLength];

        // thetaStep goes around the axis (2 pi / segments), and phiStep goes from pole to pole (pi
        // / segments).
        float thetaStep = 2f * MathF.PI / segments;
        float phiStep = MathF.PI / segments;

        // First, generate the sphere's vertices
        float sinCurrentTheta = 0.0f;
        float cosCurrentTheta = 0.0f;

        int vertexIndex = 0;
        float currentPhi = 0.0f;

        for (int i = 0; i <= segments; i++)
        {
            // Pole rows need no angle, because all their vertices share one position and normal.
            // The cached values are the sine and cosine of currentPhi, the row's angle from +Y.
            if (i > 0 && i < segments)
            {
                (sinCurrentTheta, cosCurrentTheta) = MathF.SinCos(currentPhi);
            }

            float currentTheta = 0.0f;

            for (int j = 0; j <= segments; j++)
            {
                Vector3 normalVector;
                Vector3 vertexPosition;

                if (i == 0)
                {
                    normalVector = new Vector3(0.0f, 1.0f, 0.0f);
                    vertexPosition = new Vector3(centerPosition.X, centerPosition.Y + radius, centerPosition.Z);
                }
                else if (i == segments)
                {
                    normalVector = new Vector3(0.0f, -1.0f, 0.0f);
                    vertexPosition = new Vector3(centerPosition.X, centerPosition.Y - radius, centerPosition.Z);
                }
                else
                {
                    // These are just spherical coordinates calculations for each vertex
                    (var sinJ, var cosJ) = MathF.SinCos(currentTheta);
                    var sinCurJ = sinJ * sinCurrentTheta;
                    var cosCurJ = cosJ * sinCurrentTheta;

                    // This is the unit direction (sin(theta) sin(phi), cos(phi), cos(theta)
                    // sin(phi)), with theta = 0 toward +Z and phi = 0 toward +Y. It serves as the
                    // normal and, scaled by radius, as the offset from the center.
                    normalVector.X = sinCurJ;
                    normalVector.Y = cosCurrentTheta;
                    normalVector.Z = cosCurJ;

                    vertexPosition = new Vector3(centerPosition.X + normalVector.X * radius,
                                                 centerPosition.Y + normalVector.Y * radius,
                                                 centerPosition.Z + normalVector.Z * radius);
                }

                Vector2 texCoord;
                // The last column gets U = 1 while its position equals that of column 0, because
                // currentTheta was reset to 0 after column segments - 1.
                if (j == segments)
                {
                    texCoord = new Vector2(1, currentPhi / MathF.PI);
                }
                else
                {
                    // Each pole copy is centred in U on the triangle it belongs to: with 4
                    // segments the top-pole vertex of column 0 gets U = 0.125.
                    if (i == 0 || i == segments)
                        texCoord = new Vector2((currentTheta + (thetaStep * 0.5f)) / (2 * MathF.PI), currentPhi / MathF.PI);
                    else
                        texCoord = new Vector2(currentTheta / (2 * MathF.PI), currentPhi / MathF.PI);
                }

                verticesArray[vertexIndex].Position = vertexPosition;
                verticesArray[vertexIndex].Normal = normalVector;
                verticesArray[vertexIndex].TextureCoordinate = texCoord;

                // Resetting here makes column segments repeat the angle of column 0. This closes
                // the ring exactly instead of relying on the accumulated float sum reaching 2 pi.
                if (j == segments - 1)
                {
                    currentTheta = 0.0f;
                }
                else
                {
                    currentTheta += thetaStep;
                }

                vertexIndex++;
            }

            currentPhi += phiStep;
        }

        boundingBox = new BoundingBox(new Vector3(centerPosition.X - radius, centerPosition.Y - radius, centerPosition.Z - radius),
                                      new Vector3(centerPosition.X + radius, centerPosition.Y + radius, centerPosition.Z + radius));
    }

    // Summary:
    //     Create a triangle indices array for the sphere shape with the specified number of vertical and horizontal segments.
    //     The method will create correct triangle indices to be used with the vertices generated with SetSphereVerticesArray method.
    public static int[] GetSphereTriangleIndicesArray(int segments)
    {
        // Each pole row has one triangle per column, and each of the segments - 2 rows between has
        // two, so 30 segments give 28 * 30 * 6 + 180 = 5220 indices. With exactly 1 segment the
        // array is empty and the first write throws IndexOutOfRangeException.
        var triangleIndices = new int[((segments - 2) * segments * 6) + (6 * segments)];

        // Rows are segments + 1 vertices apart because of the seam column.
        int verticalSizeStep = segments + 1;

        int index = 0;

        // Create Triangle indices for top row
        int secondRowIndex;
        int secondLastRowIndex;

        for (int j = 0; j < segments; j++)
        {
            // Pole vertex j of row 0 joins points j and j + 1 of row 1, which starts at segments +
            // 1.
            secondRowIndex = j + segments + 1;
            var thirdRowIndex = j + segments + 2;

            triangleIndices[index] = j;
            triangleIndices[index + 1] = secondRowIndex;
            triangleIndices[index + 2] = thirdRowIndex;
            index += 3;
        }

        // Create triangle indices for remaining rows
        for (int vPos = 1; vPos < segments - 1; vPos++)
        {
            for (int hPos = 0; hPos < segments; hPos++)
            {
                var leftPos = hPos;
                var rightPos = hPos + 1;

                var curRowPos = vPos * verticalSizeStep;
                var nextRowPos = (vPos + 1) * verticalSizeStep;

                triangleIndices[index] = leftPos + curRowPos;
                triangleIndices[index + 1] = leftPos + nextRowPos;
                triangleIndices[index + 2] = rightPos + curRowPos;

                triangleIndices[index + 3] = rightPos + curRowPos;
                triangleIndices[index + 4] = leftPos + nextRowPos;
                triangleIndices[index + 5] = rightPos + nextRowPos;
                index += 6;
            }
        }

        // Create triangle indices for bottom row
        secondLastRowIndex = segments * verticalSizeStep;
        // secondLastRowIndex here holds the start of the last row (the bottom pole) and
        // secondRowIndex the start of the row above it. Each bottom triangle joins one pole copy
        // to two neighbours in that row.
        secondRowIndex = (segments - 1) * verticalSizeStep;

        for (int pos = 0; pos < segments; pos++)
        {
            int pos2 = secondLastRowIndex + pos;

            int pos3 = secondRowIndex + pos + 1;
            int pos4 = secondRowIndex + pos;

            triangleIndices[index] = pos2;
            triangleIndices[index + 1] = pos3;
            triangleIndices[index + 2] = pos4;
            index += 3;
        }

        return triangleIndices;
    }

    // Summary:
    //     Creates a sphere mesh.
    //
    // Parameters:
    //   centerPosition:
    //     Center position
    //
    //   radius:
    //     Radius
    //
    //   segments:
    //     Vertical and horizontal segments
    //
    //   name:
    //     Mesh name
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateSphereMesh(Vector3 centerPosition, float radius, int segments = 30, string? name = null)
    {
        PositionNormalTextureVertex[] verticesArray = null;
        SetSphereVerticesArray(centerPosition, radius, segments, ref verticesArray, out var boundingBox);

        int[] triangleIndices = GetSphereTriangleIndicesArray(segments);

        var mesh = new StandardMesh(verticesArray, triangleIndices, boundingBox, name);
        return mesh;
    }

    // Summary:
    //     Create a pyramid mesh with specified size.
    //
    // Parameters:
    //   bottomCenterPosition:
    //     Center position for bottom rectangle
    //
    //   size:
    //     Size in x,y,z
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreatePyramidMesh(Vector3 bottomCenterPosition, Vector3 size, string? name = null)
    {
        // There are four copies of the apex, one per side, and three of each base corner, for two
        // sides and the base. Each copy is used by the triangles of one face only, so each face
        // can get its own normal.
        Vector3[] verticesArr = new Vector3[16];
        Vector2[] textCoordsArr = new Vector2[16];

        // The sides are (0, 7, 4), (1, 10, 8), (2, 13, 11), (3, 5, 14) and the base is (6, 9, 15),
        // (9, 12, 15). With half sizes a, b and height h, the -Z side gives (v7 - v0) × (v4 - v0)
        // = (0, 2ab, -2ah), pointing outward and up, and the base gives (0, -4ab, 0).
        int[] indicesArr = new int[18] { 0, 7, 4, 1, 10, 8, 2, 13, 11, 3, 5, 14, 6, 9, 15, 9, 12, 15 };

        float halfSizeX = size.X * 0.5f;
        float halfSizeZ = size.Z * 0.5f;

        Vector3 topPosition;

        topPosition = new Vector3(bottomCenterPosition.X, bottomCenterPosition.Y + size.Y, bottomCenterPosition.Z);

        verticesArr[0] = topPosition; verticesArr[1] = topPosition; verticesArr[2] = topPosition; verticesArr[3] = topPosition;

        // Texture coordinates are a top-down projection: the apex maps to the centre (0.5, 0.5)
        // and the corners to the corners of the unit square.
        textCoordsArr[0] = new Vector2(0.5f, 0.5f); textCoordsArr[1] = new Vector2(0.5f, 0.5f); textCoordsArr[2] = new Vector2(0.5f, 0.5f); textCoordsArr[3] = new Vector2(0.5f, 0.5f);

        verticesArr[4] = new Vector3(bottomCenterPosition.X - halfSizeX, bottomCenterPosition.Y, bottomCenterPosition.Z - halfSizeZ);
        verticesArr[5] = verticesArr[4]; verticesArr[6] = verticesArr[4];

        textCoordsArr[4] = new Vector2(0f, 0f); textCoordsArr[5] = new Vector2(0f, 0f); textCoordsArr[6] = new Vector2(0f, 0f);


        verticesArr[7] = new Vector3(bottomCenterPosition.X + halfSizeX, bottomCenterPosition.Y, bottomCenterPosition.Z - halfSizeZ);
        verticesArr[8] = verticesArr[7]; verticesArr[9] = verticesArr[7];

        textCoordsArr[7] = new Vector2(1.0f, 0f); textCoordsArr[8] = new Vector2(1.0f, 0f); textCoordsArr[9] = new Vector2(1.0f, 0f);

        verticesArr[10] = new Vector3(bottomCenterPosition.X + halfSizeX, bottomCenterPosition.Y, bottomCenterPosition.Z + halfSizeZ);
        verticesArr[11] = verticesArr[10]; verticesArr[12] = verticesArr[10];

        textCoordsArr[10] = new Vector2(1.0f, 1.0f); textCoordsArr[11] = new Vector2(1.0f, 1.0f); textCoordsArr[12] = new Vector2(1.0f, 1.0f);

        verticesArr[13] = new Vector3(bottomCenterPosition.X - halfSizeX, bottomCenterPosition.Y, bottomCenterPosition.Z + halfSizeZ);
        verticesArr[14] = verticesArr[13]; verticesArr[15] = verticesArr[13];

        textCoordsArr[13] = new Vector2(0f, 1.0f); textCoordsArr[14] = new Vector2(0f, 1.0f); textCoordsArr[15] = new Vector2(0f, 1.0f);

        var normalsArr = MeshUtils.CalculateNormals(verticesArr, indicesArr, normalize: true);
        var verticesArray = PositionNormalTextureVertex.CreateArray(verticesArr, normalsArr, textCoordsArr);

        var boundingBox = new BoundingBox(new Vector3(bottomCenterPosition.X - halfSizeX, bottomCenterPosition.Y, bottomCenterPosition.Z - halfSizeZ),
                                          new Vector3(bottomCenterPosition.X + halfSizeX, bottomCenterPosition.Y + size.Y, bottomCenterPosition.Z + halfSizeZ));

        var mesh = new StandardMesh(verticesArray, indicesArr, boundingBox, name);
        return mesh;
    }

    // Summary:
    //     Create a trapezoid mesh
    //
    // Parameters:
    //   bottomCenterPosition:
    //     Center position of bottom side
    //
    //   bottomSize:
    //     Size of bottom side
    //
    //   topCenterPosition:
    //     Center position of top side
    //
    //   topSize:
    //     Size of top side
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateTrapezoidMesh(Vector3 bottomCenterPosition, Vector2 bottomSize,
                                                   Vector3 topCenterPosition, Vector2 topSize,
                                                   string? name = null)
    {
        return CreateTrapezoidMesh(bottomCenterPosition, bottomSize,
                                   topCenterPosition, topSize,
                                   new Vector3(1, 0, 0), new Vector3(0, 0, 1),
                                   name);
    }

    // Summary:
    //     Create a trapezoid mesh
    //
    // Parameters:
    //   bottomCenterPosition:
    //     Center position of bottom side
    //
    //   bottomSize:
    //     Size of bottom side
    //
    //   topCenterPosition:
    //     Center position of top side
    //
    //   topSize:
    //     Size of top side
    //
    //   sizeXVector:
    //     Direction of sizeX side
    //
    //   sizeYVector:
    //     Direction of sizeY side
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateTrapezoidMesh(Vector3 bottomCenterPosition, Vector2 bottomSize,
                                                   Vector3 topCenterPosition, Vector2 topSize,
                                                   Vector3 sizeXVector, Vector3 sizeYVector,
                                                   string? name = null)
    {
        // Three copies of each of the 8 corners, one per adjacent face, let the faces get separate
        // normals. Vertices 0..11 are the bottom corners and 12..23 the top ones.
        var vertices = new Vector3[24];
        var textureCoordinates = new Vector2[24];

        var bottomLeftTC = new Vector2(0f, 0f);
        var topLeftTC = new Vector2(0f, 1f);
        var bottomRightTC= new Vector2(1f, 0f);
        var topRightTC = new Vector2(1f, 1f);

        // The bottom corners use bottomSize and the top corners topSize (reassigned below). Both
        // are measured along sizeXVector and sizeYVector as given, so the vectors' lengths scale
        // the sizes.
        var halfXSize = bottomSize.X * 0.5f;
        var halfYSize = bottomSize.Y * 0.5f;

        vertices[0] = vertices[1] = vertices[2] = bottomCenterPosition - halfXSize * sizeXVector - halfYSize * sizeYVector;
        textureCoordinates[0] = bottomRightTC;
        textureCoordinates[1] = topLeftTC;
        textureCoordinates[2] = topRightTC;

        vertices[3] = vertices[4] = vertices[5] = bottomCenterPosition + halfXSize * sizeXVector - halfYSize * sizeYVector;
        textureCoordinates[3] = bottomLeftTC;
        textureCoordinates[4] = topRightTC;
        textureCoordinates[5] = topLeftTC;

        vertices[6] = vertices[7] = vertices[8] = bottomCenterPosition + halfXSize * sizeXVector + halfYSize * sizeYVector;
        textureCoordinates[6] = topLeftTC;
        textureCoordinates[7] = topRightTC;
        textureCoordinates[8] = topLeftTC;

        vertices[9] = vertices[10] = vertices[11] = bottomCenterPosition - halfXSize * sizeXVector + halfYSize * sizeYVector;
        textureCoordinates[9] = topRightTC;
        textureCoordinates[10] = topRightTC;
        textureCoordinates[11] = topLeftTC;


        halfXSize = topSize.X * 0.5f;
        halfYSize = topSize.Y * 0.5f;

        vertices[12] = vertices[13] = vertices[14] = topCenterPosition - halfXSize * sizeXVector - halfYSize * sizeYVector;
        textureCoordinates[12] = bottomLeftTC;
        textureCoordinates[13] = bottomLeftTC;
        textureCoordinates[14] = bottomRightTC;

        vertices[15] = vertices[16] = vertices[17] = topCenterPosition + halfXSize * sizeXVector - halfYSize * sizeYVector;
        textureCoordinates[15] = bottomRightTC;
        textureCoordinates[16] = bottomRightTC;
        textureCoordinates[17] = bottomLeftTC;

        vertices[18] = vertices[19] = vertices[20] = topCenterPosition + halfXSize * sizeXVector + halfYSize * sizeYVector;
        textureCoordinates[18] = topRightTC;
        textureCoordinates[19] = bottomRightTC;
        textureCoordinates[20] = bottomLeftTC;

        vertices[21] = vertices[22] = vertices[23] = topCenterPosition - halfXSize * sizeXVector + halfYSize * sizeYVector;
        textureCoordinates[21] = topLeftTC;
        textureCoordinates[22] = bottomRightTC;
        textureCoordinates[23] = bottomLeftTC;

        int[] triangleIndices = new int[]
        {
            // top
            12, 21, 18,
            12, 18, 15,

            // bottom
            0, 6, 9,
            0, 3, 6,

            // right
            1, 10, 13,
            10, 22, 13,

            // left
            11, 7, 23,
            7, 19, 23,

            // front
            8, 4, 20,
            4, 16, 20,

            // back
            5, 2, 17,
            2, 14, 17
        };

        // reverse triangle indices if trapezoid is reversed
        var normalVector = Vector3.Cross(sizeYVector, sizeXVector);
        // The index table assumes the top lies on the side that cross(sizeYVector, sizeXVector)
        // points to, which is +Y with the default axes (1, 0, 0) and (0, 0, 1). A top on the other
        // side reverses every triangle's winding.
        if (Vector3.Dot(topCenterPosition - bottomCenterPosition, normalVector) < 0)
        {
            triangleIndices = ReverseTriangleIndices(in triangleIndices); // reverse triangle order so that normal vectors are correctly calculated
        }

        var normalVectors = MeshUtils.CalculateNormals(vertices, triangleIndices, normalize: true);

        var verticesArray = PositionNormalTextureVertex.CreateArray(vertices, normalVectors, textureCoordinates);
        var boundingBox = BoundingBox.FromPoints(vertices);

        return new StandardMesh(verticesArray, triangleIndices, boundingBox, name);
    }

    // Summary:
    //     Create a cone mesh
    //
    // Parameters:
    //   bottomCenterPosition:
    //     Center position of cone's bottom circle
    //
    //   topRadius:
    //     Top cone radius
    //
    //   bottomRadius:
    //     Bottom cone radius
    //
    //   height:
    //     Cone height
    //
    //   segments:
    //     Number of segments
    //
    //   isSmooth:
    //     If set to True, the shading (lighting) will be done in a way that side surface appears as smooth instead of conical.
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateConeMesh(Vector3 bottomCenterPosition, float topRadius, float bottomRadius, float height, int segments, bool isSmooth,
                                              string? name = null)
    {
        if (segments < 3)
        {
            throw new ArgumentException("Number of segments must be greater than three!", nameof(segments));
        }

        Vector3 topCenter = bottomCenterPosition + height * new Vector3(0, 1, 0);
        Vector3 normalVectorTop = new Vector3(0, 1, 0); // normal vector for top circle
        Vector3 normalVectorBottom = new Vector3(0, -1, 0); // normal vector for bottom circle

        var vertices = new List<Vector3>();
        var textureCoordinates = new List<Vector2>();
        var normals = new List<Vector3>();
        var triangleIndices = new List<int>();

        float angle = 0;
        // Angle 0 points along +Z and the angle grows toward +X. Both caps and the side reuse
        // these values so their rims match exactly.
        float step = 2 * MathF.PI / segments;

        // First calculate segments circles sinus and cosinus values and save these values
        var sinArr = new float[segments];
        var cosArr = new float[segments];

        for (int i = 0; i < segments; ++i)
        {
            (sinArr[i], cosArr[i]) = MathF.SinCos(angle);
            angle += step;
        }

        // Create Top circle
        vertices.Add(topCenter);
        textureCoordinates.Add(new Vector2(0.5f, 0.5f));
        normals.Add(normalVectorTop);

        for (int i = 0; i < segments; ++i)
        {
            vertices.Add(topCenter + new Vector3(sinArr[i], 0f, cosArr[i]) * topRadius);
            textureCoordinates.Add(new Vector2((1 + sinArr[i]) / 2, (1f + cosArr[i]) / 2));
            normals.Add(normalVectorTop);
        }

        // Add indices for top filled circle
        for (int i = 1; i < segments; ++i)
        {
            // This is a fan around vertex 0. With the angle growing from +Z toward +X, (0, i, i +
            // 1) faces +Y: center (0, 0, 0), (0, 0, 1) and (0.5, 0, 0.87) give a normal along +Y.
            triangleIndices.Add(0);
            triangleIndices.Add(i);
            triangleIndices.Add(i + 1);
        }

        // Closing wedge from the last rim point back to vertex 1.
        triangleIndices.Add(0);
        triangleIndices.Add(segments);
        triangleIndices.Add(1);

        // Create Bottom circle
        int bottom = vertices.Count;

        vertices.Add(bottomCenterPosition);
        textureCoordinates.Add(new Vector2(0.5f, 0.5f));
        normals.Add(normalVectorBottom);

        for (int i = 0; i < segments; ++i)
        {
            vertices.Add(bottomCenterPosition + new Vector3(sinArr[i], 0f, cosArr[i]) * bottomRadius);
            // V is mirrored compared with the top cap: the +Z rim point gets V = 0 here and V = 1
            // on the top.
            textureCoordinates.Add(new Vector2((1 + sinArr[i]) / 2, (1f - cosArr[i]) / 2));
            normals.Add(normalVectorBottom);
        }

        // Add indices for bottom filled circle
        for (int i = 1; i < segments; ++i)
        {
            // The bottom fan lists its points in the opposite order to the top, so it faces -Y.
            triangleIndices.Add(bottom);
            triangleIndices.Add(i + 1 + bottom);
            triangleIndices.Add(i + bottom);
        }

        triangleIndices.Add(bottom);
        triangleIndices.Add(1 + bottom);
        triangleIndices.Add(segments + bottom);

        // Create side cone
        bottom = vertices.Count;

        // This is the Y component of the side normals before normalizing, so it tilts them by the
        // radius change per unit height. Bottom radius 2, top 1 and height 1 give (sin, 1, cos), a
        // 45-degree tilt, while equal radii give 0 and horizontal normals. A zero height makes
        // this value infinite or NaN.
        var invertedHeight = (bottomRadius - topRadius) / height;

        for (int i = 0; i < segments; ++i)
        {
            float tempTextureCoord = Convert.ToSingle(i) / Convert.ToSingle(segments);

            var topVertex = topCenter + new Vector3(sinArr[i], 0, cosArr[i]) * topRadius;
            vertices.Add(topVertex);

            var bottomVertex = bottomCenterPosition + new Vector3(sinArr[i], 0, cosArr[i]) * bottomRadius;
            vertices.Add(bottomVertex);

            // The first pair of column 0 gets U = 1 because the closing quad ends on it. The
            // second pair, added below in both modes, carries U = 0 and starts the first quad.
            if (i == 0)
            {
                textureCoordinates.Add(new Vector2(1f, 0f));
                textureCoordinates.Add(new Vector2(1f, 1f));
            }
            else
            {
                textureCoordinates.Add(new Vector2(tempTextureCoord, 0));
                textureCoordinates.Add(new Vector2(tempTextureCoord, 1f));
            }

            Vector3 currentNormal;

            // In smooth mode there is one pair per column, with the normal pointing straight out
            // at that angle, shared by the quads on both sides.
            if (isSmooth)
            {
                currentNormal = Vector3.Normalize(new Vector3(sinArr[i], invertedHeight, cosArr[i]));
                normals.Add(currentNormal);
                normals.Add(currentNormal);
            }
            else
            {
                (float sin, float cos) = MathF.SinCos((Convert.ToSingle(i) - 0.5f) * 2 * MathF.PI / segments);
                // In faceted mode each column gets two pairs. The first carries the normal half a
                // step before the column angle and the second the normal half a step after it,
                // which is the middle of the quad to the next column. A quad therefore sees one
                // normal at all four corners.
                currentNormal = Vector3.Normalize(new Vector3(sin, invertedHeight, cos));
                normals.Add(currentNormal);
                normals.Add(currentNormal);
                (sin, cos) = MathF.SinCos((Convert.ToSingle(i) + 0.5f) * 2 * MathF.PI / segments);
                currentNormal = Vector3.Normalize(new Vector3(sin, invertedHeight, cos));
                normals.Add(currentNormal);
                normals.Add(currentNormal);
            }

            // Smooth mode duplicates only column 0, for the texture seam; faceted mode always adds
            // the second pair. The normal list receives its pairs in the same order as the vertex
            // list.
            if (!isSmooth || i == 0)
            {
                vertices.Add(topVertex);
                vertices.Add(bottomVertex);

                if (isSmooth && i == 0)
                {
                    normals.Add(currentNormal);
                    normals.Add(currentNormal);
                }

                textureCoordinates.Add(new Vector2(tempTextureCoord, 0));
                textureCoordinates.Add(new Vector2(tempTextureCoord, 1));
            }
        }

        // Each quad joins the pair at i to the pair at i + 2. The smooth layout after bottom is [U
        // = 1 copy of column 0][column 0][column 1]...; the faceted layout is [A0][B0][A1][B1]...,
        // so there i steps by 4 and joins each B to the next A. Starting at bottom + 2 skips the
        // first pair, which only the closing quad uses.
        for (int i = bottom + 2; i < vertices.Count - 2; i += 2)
        {
            triangleIndices.Add(i);
            triangleIndices.Add(i + 1);
            triangleIndices.Add(i + 2);

            triangleIndices.Add(i + 2);
            triangleIndices.Add(i + 1);
            triangleIndices.Add(i + 3);

            if (!isSmooth)
                i += 2;
        }

        // This closing quad joins the last pair (vertices.Count - 2 and - 1) back to the first
        // pair at bottom and bottom + 1.
        triangleIndices.Add(vertices.Count - 2);
        triangleIndices.Add(vertices.Count - 1);
        triangleIndices.Add(bottom);

        triangleIndices.Add(bottom);
        triangleIndices.Add(vertices.Count - 1);
        triangleIndices.Add(bottom + 1);

        // create mesh
        var maxRadius = MathF.Max(bottomRadius, topRadius);
        // The box covers the wider of the two rims in X and Z and spans from the bottom center to
        // the top center in Y.
        var boundingBox = new BoundingBox(bottomCenterPosition - new Vector3(maxRadius, 0, maxRadius),
                                          topCenter + new Vector3(maxRadius, 0, maxRadius));

        var mesh = new StandardMesh(PositionNormalTextureVertex.CreateArray(vertices.ToArray(), normals.ToArray(), textureCoordinates.ToArray()), triangleIndices.ToArray(), boundingBox, name);

        return mesh;
    }

    // Summary:
    //     Create a cylinder mesh
    //
    // Parameters:
    //   bottomCenterPosition:
    //     Center position of bottom flat circle
    //
    //   radius:
    //     Cylinder radius
    //
    //   height:
    //     Height of the cylinder
    //
    //   segments:
    //     Number of segments
    //
    //   isSmooth:
    //     If set to True, the shading (lighting) will be done in a way that side surface appears as smooth instead of flat.
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateCylinderMesh(Vector3 bottomCenterPosition, float radius, float height, int segments, bool isSmooth,
                                                  string? name = null)
    {
        // A cone with equal radii, so the side normals have no Y component.
        return CreateConeMesh(bottomCenterPosition, radius, radius, height, segments, isSmooth, name);
    }


    // Summary:
    //     Create a lathe Mesh
    //
    // Parameters:
    //   startPosition:
    //     Position of star of the lathed object
    //
    //   endPosition:
    //     Position of end of the lathed object
    //
    //   sections:
    //     Sections that define the offset (from 0 at start to 1 at end position) and radius of the lathed object
    //
    //   segments:
    //     Number of segments around the center line
    //
    //   isStartPositionClosed:
    //     True to close the lathed object at the start position
    //
    //   isEndPositionClosed:
    //     True to close the lathed object at the end position
    //
    //   generateTextureCoordinates:
    //     Generate texture coordinates
    //
    //   startAngleVector:
    //     Optional start angle vector - when specified, the first segment will start at this specified direction
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateLatheMesh(Vector3 startPosition, Vector3 endPosition, LatheSection[] sections,
                                               int segments, bool isStartPositionClosed, bool isEndPositionClosed, bool generateTextureCoordinates,
                                               Vector3? startAngleVector = null,
                                               string? name = null)
    {
        if (segments < 3)
        {
            throw new ArgumentException("Lathe mesh cannot be created with fewer than 3 segments!", nameof(segments));
        }

        if (sections == null || sections.Length == 0)
        {
            throw new ArgumentException("No sections defined!", nameof(sections));
        }

        // An open end needs at least two sections to form a side. With both ends closed, a single
        // section still yields two caps meeting at one ring.
        if ((isStartPositionClosed == false || isEndPositionClosed == false) && sections.Length < 2)
        {
            throw new ArgumentException("Too few sections for lathe mesh with open start/end!", nameof(sections));
        }

        // This delegates as a full 0 to 360 degree sweep with isMeshClosed true; isMeshClosed has
        // no effect on a full circle.
        return CreateLatheMesh(startPosition, endPosition, sections, segments, isStartPositionClosed, isEndPositionClosed, generateTextureCoordinates, 0, 360, true, startAngleVector, name);
    }


    // Summary:
    //     Create a lathe Mesh
    //
    // Parameters:
    //   startPosition:
    //     Position of star of the lathed object
    //
    //   endPosition:
    //     Position of end of the lathed object
    //
    //   sections:
    //     Sections that define the offset (from 0 at start to 1 at end position) and radius of the lathed object
    //
    //   segments:
    //     Number of segments around the center line
    //
    //   isStartPositionClosed:
    //     True to close the lathed object at the start position
    //
    //   isEndPositionClosed:
    //     True to close the lathed object at the end position
    //
    //   generateTextureCoordinates:
    //     Generate texture coordinates
    //
    //   startAngle:
    //     Generate starting angle (in degress) for the circle shape
    //
    //   endAngle:
    //     Generate ending angle (in degress) for the circle shape
    //
    //   isMeshClosed:
    //     Generate vertices so closing wedge is created when the lathe object is not a circle.
    //
    //   startAngleVector:
    //     Optional start angle vector - when specified, the first segment will start at this specified direction
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateLatheMesh(Vector3 startPosition, Vector3 endPosition, LatheSection[] sections,
                                               int segments, bool isStartPositionClosed, bool isEndPositionClosed, bool generateTextureCoordinates,
                                               float startAngle, float endAngle, bool isMeshClosed, Vector3? startAngleVector = null,
                                               string? name = null)
    {
        // Angles are in degrees here. A reversed range is swapped so the sweep always runs from
        // the smaller to the larger angle, which keeps the partial step positive.
        if (startAngle > endAngle)
        {
            // swap start/end
            var temp = startAngle;
            startAngle = endAngle;
            endAngle = temp;
        }

        var centerLineVector = endPosition - startPosition;

        float[] sinArr, cosArr;
        // Only the exact pair 0 and 360 counts as a full circle, and it is tested before the
        // conversion to radians. An equal sweep such as -180 to 180 takes the partial path, gets
        // segments + 1 points and, when isMeshClosed is set, the two cut planes.
        var isFullCircle = startAngle == 0 && endAngle == 360;

        startAngle = startAngle * MathF.PI / 180f;
        endAngle = endAngle * MathF.PI / 180f;

        // First calculate segments circles sinus and cosinus values and save these values
        if (isFullCircle)
        {
            sinArr = new float[segments];
            cosArr = new float[segments];

            var angle = 0f;
            // A full circle needs no point at 360 degrees, because the last wedge joins back to
            // angle 0. With 4 segments the angles are 0, 90, 180 and 270.
            var step = 2 * MathF.PI / segments;

            for (int i = 0; i < segments; ++i)
            {
                (sinArr[i], cosArr[i]) = MathF.SinCos(angle);
                angle += step;
            }
        }
        else
        {
            // for part of the circle generate both start and end points
            segments++;

            sinArr = new float[segments];
            cosArr = new float[segments];

            var angle = startAngle;
            // From here on segments counts points, not wedges: 0 to 90 degrees with 3 segments
            // gives 4 points 30 degrees apart. Every later use of segments in this method sees the
            // incremented value.
            var step = (endAngle - startAngle) / (segments - 1);

            for (int i = 0; i < segments; ++i)
            {
                (sinArr[i], cosArr[i]) = MathF.SinCos(angle);
                angle += step;
            }
        }

        Vector3 normalVectorY, normalVectorX;

        if (startAngleVector != null)
        {
            // The first ring point (angle 0) lies along startAngleVector, since positions are
            // built as radius * (cos * X - sin * Y). The vector is expected to be perpendicular to
            // the center line; otherwise normalVectorY is shorter than one unit and the rings are
            // not round.
            normalVectorX = Vector3.Normalize(startAngleVector.Value);
            normalVectorY = Vector3.Cross(Vector3.Normalize(centerLineVector), normalVectorX);
        }
        else
        {
            (normalVectorX, normalVectorY) = MathUtils.GetPerpendicularVectors(in centerLineVector);
        }

        List<Vector3> vertices = new();
        List<Vector2> textureCoordinates = new();
        List<int> indices = new();
        List<int> normalsReversedAtTriangleIndices = new();

        if (isStartPositionClosed)
        {
            // Add start cap

            // When texture coordinates are generated, the startPosition is added for each triangle wedge
            // so that each wedge can get its own texture coordinate.

            if (generateTextureCoordinates)
            {
                // There is one start-cap center per wedge so each can carry the U of its wedge's
                // middle. A full circle with 4 segments gives U = 0.125, 0.375, 0.625, 0.875. A
                // partial sweep has segments - 1 wedges because segments already counts points.
                var maxI = isFullCircle ? segments : segments - 1;
                for (int i = 0; i < maxI; i++)
                {
                    vertices.Add(startPosition);
                    textureCoordinates.Add(new Vector2((i + 0.5f) / (isFullCircle ? segments : segments - 1), 0));
                }
            }
            else
            {
                vertices.Add(startPosition);
            }

            // The cap ring is built from the first section, so that section's offset and radius
            // define where the cap meets the side. Offset is a fraction of the center line, 0 at
            // startPosition and 1 at endPosition.
            float currentWidth = sections[0].Offset;
            float currentHeight = sections[0].Radius;

            var curVertex = startPosition + currentWidth * centerLineVector;

            for (int i = 0; i < segments; ++i)
            {
                var sinValue = sinArr[i];
                var cosValue = cosArr[i];

                // Every ring and the cut planes below use this same position formula. Changing it
                // in only one place would open cracks between the parts.
                Vector3 currentPosition = curVertex + (currentHeight * ((cosValue * normalVectorX) - (sinValue * normalVectorY)));
                vertices.Add(currentPosition);

                if (generateTextureCoordinates)
                {
                    if (i < segments - 1)
                    {
                        if (isFullCircle)
                        {
                            // In a full circle with texture coordinates the first ring point is
                            // emitted twice. The first copy gets U = 1, because its coordinate is
                            // queued before the coordinate of the loop's own vertex, and the
                            // second copy gets U = 0. The second copy's index is recorded so the
                            // two normals can be averaged afterwards. The ring therefore holds
                            // segments + 1 vertices.
                            if (i == 0)
                            {
                                // Add vertex for the last wedge with the vertex with texture coordinate = 1
                                vertices.Add(currentPosition);
                                textureCoordinates.Add(new Vector2(1, currentWidth));

                                normalsReversedAtTriangleIndices.Add(vertices.Count - 1);
                            }

                            textureCoordinates.Add(new Vector2((i) / Convert.ToSingle(segments), currentWidth));
                        }
                        else
                        {
                            textureCoordinates.Add(new Vector2((i) / Convert.ToSingle(segments - 1), currentWidth));
                        }
                    }
                    else
                    {
                        if (isFullCircle)
                        {
                            // The last point of a full circle gets U = (segments - 1) / segments,
                            // e.g. 0.75 for 4 segments. The wedge up to U = 1 is closed with the U
                            // = 1 copy of the first point.
                            textureCoordinates.Add(new Vector2(1f - (1f / segments), currentWidth));
                        }
                        else
                        {
                            textureCoordinates.Add(new Vector2(1, currentWidth));
                        }

                    }
                }
            }

            if (generateTextureCoordinates)
            {
                // connection between normalVertices and textureVertices start at vertex index segments
                // if isFullCircle = true, then normalVertices has 1 record more
                if (isFullCircle)
                {
                    // For segments = 4 the cap centers are 0..3 and the ring is 4 (U = 1), 5 (U =
                    // 0), 6, 7, 8. Wedge i uses i, i + 5, i + 6, and the last wedge uses 3, 8, 4.
                    for (int i = 0; i < segments - 1; ++i)
                    {
                        indices.Add(i);
                        indices.Add(i + segments + 1);
                        indices.Add(i + segments + 2);
                    }

                    indices.Add(segments - 1);
                    indices.Add(segments * 2);
                    indices.Add(segments);
                }
                else
                {
                    // In a partial sweep the cap centers are 0 .. segments - 2, and the ring,
                    // which has no extra vertex, starts at segments - 1.
                    for (int i = 0; i < segments - 1; ++i)
                    {
                        indices.Add(i);
                        indices.Add(i + segments - 1);
                        indices.Add(i + segments);
                    }
                }
            }
            else // no texture coordinates
            {
                // Triangle fan vertex indices looks like (for segments = 6):  0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 5, 0, 5, 6, 0, 6, 1
                for (int i = 1; i < segments; i++)
                {
                    indices.Add(0);
                    indices.Add(i);
                    indices.Add(i + 1);
                }

                // A partial sweep leaves the fan open between the last and the first ring point.
                // When isMeshClosed is set, the cut planes added further down cover that gap.
                if (isFullCircle)
                {
                    indices.Add(0);
                    indices.Add(segments);
                    indices.Add(1);
                }
            }
        }

        var numberOfSections = sections.Length;


        int firstSectionIndex;

        // A sharp first section is emitted again by the section loop, so the cap and the side get
        // separate vertices and separate normals at that edge. With a soft edge the cap ring is
        // shared with the side.
        if (isStartPositionClosed && sections[0].IsSharpEdge == false)
        {
            // the vertices for the first section were already added with the start cap, so skip it
            firstSectionIndex = 1;
        }
        else
        {
            firstSectionIndex = 0;
        }

        // if endPosition is closed then ignore sections that are just small points at 1.0 offset
        if (isEndPositionClosed)
        {
            // numberOfSections is also the count used by the cut planes below, so the dropped
            // point section gets no cut-plane vertices either.
            if (sections[numberOfSections - 1].Radius == 0 && MathUtils.IsOne(sections[numberOfSections - 1].Offset))
                numberOfSections--;
        }

        for (int widthIndex = firstSectionIndex; widthIndex < numberOfSections; ++widthIndex)
        {
            float currentWidth = sections[widthIndex].Offset;
            float currentHeight = sections[widthIndex].Radius;
            var isSharpEdge = sections[widthIndex].IsSharpEdge;

            var curVertex = startPosition + currentWidth * centerLineVector;

            for (int i = 0; i < segments; ++i)
            {
                var sinValue = sinArr[i];
                var cosValue = cosArr[i];

                Vector3 currentPosition = curVertex + (currentHeight * ((cosValue * normalVectorX) - (sinValue * normalVectorY)));
                vertices.Add(currentPosition);

                if (generateTextureCoordinates)
                {
                    if (i < segments - 1)
                    {
                        if (isFullCircle)
                        {
                            if (i == 0)
                            {
                                // Add vertex for the last wedge with the vertex with texture coordinate = 1
                                vertices.Add(currentPosition);
                                textureCoordinates.Add(new Vector2(1, currentWidth));

                                normalsReversedAtTriangleIndices.Add(vertices.Count - 1);
                            }

                            textureCoordinates.Add(new Vector2(i / Convert.ToSingle(segments), currentWidth));
                        }
                        else
                        {
                            textureCoordinates.Add(new Vector2(i / Convert.ToSingle(segments - 1), currentWidth));
                        }
                    }
                    else
                    {
                        if (isFullCircle)
                        {
                            textureCoordinates.Add(new Vector2(1f - (1f / segments), currentWidth));
                        }
                        else
                        {
                            textureCoordinates.Add(new Vector2(1, currentWidth));
                        }
                    }
                }
            }

            if (firstSectionIndex != 0 || widthIndex != 0) // connect to the previous line of vertices (there is none for the first line when the start is open or has a sharp edge)
            {
                // Each ring holds segments vertices, or segments + 1 in a full circle with texture
                // coordinates, where the extra U = 1 copy sits at the ring's start. Both offsets
                // count back by segments, and the previous one is moved back by one more below, so
                // index0 and index1 both land on the U = 0 copy of the ring's first point.
                int previousLineVertexOffset = vertices.Count - (2 * segments);
                int currentLineVertexOffset = vertices.Count - segments;

                // connection between normalVertices and textureVertices start at vertex index segments
                // if isFullCircle = true, then normalVertices has 1 record more
                if (generateTextureCoordinates && isFullCircle)
                {
                    previousLineVertexOffset--;
                }

                // Quads run from point i to i + 1 for segments - 1 steps. A partial sweep, whose
                // segments already counts points, is complete after this loop.
                var index0 = previousLineVertexOffset;
                var index1 = currentLineVertexOffset;

                // Create two triangle for each face
                for (int i = 1; i < segments; ++i)
                {
                    // below indices triangles are defined clockwise
                    // Triangle A

                    indices.Add(index0 + 1); //bottomRight
                    indices.Add(index0);     //bottomLeft
                    indices.Add(index1);     //topLeft

                    // Triangle B
                    indices.Add(index0 + 1); //bottomRight
                    indices.Add(index1);     //topLeft
                    indices.Add(index1 + 1); //topRight

                    index0++;
                    index1++;
                }

                // After the loop index0 and index1 are the last points of the two rings, and
                // index0 + 1 is the first vertex of the current ring, because the previous ring
                // ends right before it. With texture coordinates that first vertex is the U = 1
                // copy, and previousLineVertexOffset moves to the previous ring's U = 1 copy, so
                // the closing quad spans U from (segments - 1) / segments up to 1.
                if (isFullCircle)
                {
                    if (generateTextureCoordinates)
                    {
                        // use the additional vertex with texture coordinate = 1 from the previous line
                        previousLineVertexOffset--;
                    }

                    // last wedge that connects the last vertices with the first vertices
                    // Triangle A
                    indices.Add(previousLineVertexOffset);
                    indices.Add(index0);
                    indices.Add(index1);

                    // Triangle B
                    indices.Add(previousLineVertexOffset);
                    indices.Add(index1);
                    indices.Add(index0 + 1);
                }

                // A zero-radius ring collapses to one point, so it stays shared. The copy is
                // appended after this part's connecting triangles, so those triangles use the
                // original ring and the next ring connects to the copy.
                if (isSharpEdge && currentHeight > 0)
                {
                    // duplicate the vertices of this line so that the next part gets its own normal vectors
                    int sourceIndex = vertices.Count - segments;
                    int countI = segments;

                    // The block is segments + 1 long in both the full and the partial sweep, so
                    // counting back from the next ring still lands on the copy of this ring's
                    // first point.
                    if (generateTextureCoordinates)
                    {
                        // also duplicate the additional vertex for the texture coordinate = 1
                        sourceIndex--;
                        countI++;
                    }

                    for (int i = 0; i < countI; i++)
                    {
                        // duplicate source vertex as last vertex
                        vertices.Add(vertices[sourceIndex]);

                        if (generateTextureCoordinates)
                        {
                            textureCoordinates.Add(textureCoordinates[sourceIndex]);
                        }

                        sourceIndex++;
                    }
                }
            }
        }

        if (isEndPositionClosed)
        {
            // Add end cap

            var endCapStartVertexIndex = vertices.Count;

            // The end-cap centers are appended after the last ring, so endCapStartVertexIndex -
            // segments is the last ring's first point: its U = 0 copy in a full circle with
            // texture coordinates. The cap triangles list the ring points in the opposite order to
            // the start cap, so the two caps face opposite ways along the center line.
            if (generateTextureCoordinates)
            {
                var maxI = isFullCircle ? segments : segments - 1;
                for (int i = 0; i < maxI; i++)
                {
                    vertices.Add(endPosition);
                    textureCoordinates.Add(new Vector2((i + 0.5f) / (isFullCircle ? segments : segments - 1), 1.0f));
                }

                var prevLineVertexStartIndex = endCapStartVertexIndex - segments;
                for (int i = 0; i < segments - 1; ++i)
                {
                    indices.Add(endCapStartVertexIndex + i);
                    indices.Add(prevLineVertexStartIndex + i + 1);
                    indices.Add(prevLineVertexStartIndex + i);
                }

                // The closing wedge uses the last ring's U = 1 copy, one vertex before
                // prevLineVertexStartIndex, together with the ring's last point.
                if (isFullCircle)
                {
                    indices.Add(endCapStartVertexIndex + segments - 1);
                    indices.Add(prevLineVertexStartIndex - 1);
                    indices.Add(prevLineVertexStartIndex + segments - 1);
                }
            }
            else
            {
                vertices.Add(endPosition);

                var endCapVertexIndex = endCapStartVertexIndex; // start vertex index of the lathe's end cap vertices

                // Without texture coordinates the last ring has exactly segments vertices,
                // directly before the single end-cap center.
                var prevLineVertexStartIndex = endCapStartVertexIndex - segments;

                // Triangle fan vertex indices looks like (for segments = 6):  0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 5, 0, 5, 6, 0, 6, 1
                if (isFullCircle)
                {
                    for (int i = 0; i < segments - 1; i++)
                    {
                        indices.Add(endCapVertexIndex);
                        indices.Add(prevLineVertexStartIndex + i + 1);
                        indices.Add(prevLineVertexStartIndex + i);
                    }

                    indices.Add(endCapVertexIndex);
                    indices.Add(prevLineVertexStartIndex + 0);
                    indices.Add(prevLineVertexStartIndex + (segments - 1));
                }
                else
                {
                    for (int i = 0; i < segments - 1; i++)
                    {
                        indices.Add(endCapVertexIndex);
                        indices.Add(prevLineVertexStartIndex + i + 1);
                        indices.Add(prevLineVertexStartIndex + i);
                    }
                }
            }
        }

        // The cut planes are needed only when the sweep leaves a gap, and a full circle leaves
        // none. Each section adds three vertices: the ring point at the first angle, the point on
        // the center line and the ring point at the last angle.
        if (isFullCircle == false && isMeshClosed)
        {
            // add the two planes that close the open part of the lathed object

            for (int widthIndex = 0; widthIndex < numberOfSections; ++widthIndex)
            {
                var sectionWidth = sections[widthIndex].Offset;
                var sectionRadius = sections[widthIndex].Radius;

                var curVertex = startPosition + sectionWidth * centerLineVector;
                var lineStartIndex = vertices.Count;

                // *
                // |
                // *******
                if (widthIndex == 0 && isStartPositionClosed)
                {
                    // startPosition is added first so that lineStartIndex still names it in the
                    // two triangles below. Their other corners (+1, +2, +3) are the three vertices
                    // this section adds next, so the order of these additions must not change.
                    vertices.Add(startPosition);
                    if (generateTextureCoordinates)
                        textureCoordinates.Add(new Vector2(0.5f, 0f));

                    indices.Add(lineStartIndex + 1);
                    indices.Add(lineStartIndex);
                    indices.Add(lineStartIndex + 2);

                    indices.Add(lineStartIndex + 2);
                    indices.Add(lineStartIndex);
                    indices.Add(lineStartIndex + 3);

                    // the triangle indices below must start after the added start position
                    lineStartIndex++;
                }

                var sinValue = sinArr[0];
                var cosValue = cosArr[0];

                // *********
                // |
                // *
                Vector3 currentPosition = curVertex + (sectionRadius * ((cosValue * normalVectorX) - (sinValue * normalVectorY))); // the first vertex
                vertices.Add(currentPosition);

                if (generateTextureCoordinates)
                    textureCoordinates.Add(new Vector2(1, sectionWidth));

                // add the vertex in the center
                vertices.Add(curVertex);
                if (generateTextureCoordinates)
                    textureCoordinates.Add(new Vector2(0.5f, sectionWidth));

                // second back vertex on the same line
                sinValue = sinArr[sinArr.Length - 1];
                cosValue = cosArr[cosArr.Length - 1];

                // *
                // |
                // *********
                currentPosition = curVertex + (sectionRadius * ((cosValue * normalVectorX) - (sinValue * normalVectorY))); // the last vertex
                vertices.Add(currentPosition);
                if (generateTextureCoordinates)
                    textureCoordinates.Add(new Vector2(0, sectionWidth));

                // triangle indices
                if (widthIndex > 0)
                {
                    // This joins the section's triple to the previous one at lineStartIndex - 3 ..
                    // - 1. There is one quad on the first-angle side and one on the last-angle
                    // side, and both share the center-line edge.
                    indices.Add(lineStartIndex + 1);
                    indices.Add(lineStartIndex);
                    indices.Add(lineStartIndex - 2);

                    indices.Add(lineStartIndex - 2);
                    indices.Add(lineStartIndex);
                    indices.Add(lineStartIndex - 3);

                    indices.Add(lineStartIndex + 2);
                    indices.Add(lineStartIndex + 1);
                    indices.Add(lineStartIndex - 1);

                    indices.Add(lineStartIndex - 1);
                    indices.Add(lineStartIndex + 1);
                    indices.Add(lineStartIndex - 2);
                }

                // endPosition goes after the last triple, so it is lineStartIndex + 3 in the
                // triangles below.
                if (widthIndex == numberOfSections - 1 && isEndPositionClosed)
                {
                    // *******
                    // |
                    // *
                    vertices.Add(endPosition);
                    if (generateTextureCoordinates)
                        textureCoordinates.Add(new Vector2(0.5f, 1));

                    indices.Add(lineStartIndex);
                    indices.Add(lineStartIndex + 1);
                    indices.Add(lineStartIndex + 3);

                    indices.Add(lineStartIndex + 1);
                    indices.Add(lineStartIndex + 2);
                    indices.Add(lineStartIndex + 3);
                }
            }
        }

        
        var normalVectors = MeshUtils.CalculateNormals(vertices.ToArray(), indices.ToArray(), normalize: true);

        // The vertices that were added for the texture coordinate = 1 have the same position as the previous vertex.
        // Use the average normal of both vertices so that there is no visible seam.
        foreach (var faceTriangleVertex in normalsReversedAtTriangleIndices)
        {
            var normal0 = normalVectors[faceTriangleVertex - 1];
            var normal1 = normalVectors[faceTriangleVertex];

            // If the two normals point in opposite directions their sum is zero and Normalize
            // returns NaN components; the check then leaves both normals as they were.
            var averageNormal = Vector3.Normalize(normal0 + normal1);
            if (float.IsFinite(averageNormal.X) && float.IsFinite(averageNormal.Y) && float.IsFinite(averageNormal.Z))
            {
                normalVectors[faceTriangleVertex - 1] = averageNormal;
                normalVectors[faceTriangleVertex] = averageNormal;
            }
        }


        var verticesArray = PositionNormalTextureVertex.CreateArray(vertices.ToArray(), normalVectors, generateTextureCoordinates ? textureCoordinates.ToArray() : null);
        var boundingBox = BoundingBox.FromPoints(vertices.ToArray());

        var mesh = new StandardMesh(verticesArray, indices.ToArray(), boundingBox, name);

        return mesh;
    }

    // Summary:
    //     Create a arrow mesh
    //
    // Parameters:
    //   startPosition:
    //     Start position of arrow
    //
    //   endPosition:
    //     End position of arrow
    //
    //   radius:
    //     Radius of the line part of arrow
    //
    //   segments:
    //     Number of segments
    //
    //   generateTextureCoordinates:
    //     Generate texture coordinates
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateArrowMesh(Vector3 startPosition, Vector3 endPosition, float radius, int segments, bool generateTextureCoordinates,
                                               string? name = null)
    {
        // Defaults: a tip radius twice the body radius, a 60-degree tip, and a tip at most half
        // the total length.
        return CreateArrowMesh(startPosition, endPosition, radius, radius * 2f, 60f, 0.5f, segments, generateTextureCoordinates, name);
    }


    // Summary:
    //     Create a arrow mesh
    //
    // Parameters:
    //   startPosition:
    //     Start position of arrow
    //
    //   endPosition:
    //     End position of arrow
    //
    //   radius:
    //     Radius of the line part of arrow
    //
    //   arrowRadius:
    //     Radius of the arrow part of arrow
    //
    //   arrowAngle:
    //     Angle of the arrow triangle part
    //
    //   maxArrowLength:
    //     Maximum length of the arrow triangle part (0.1 = maximum 10% of the whole shape)
    //
    //   segments:
    //     Number of segments
    //
    //   generateTextureCoordinates:
    //     Generate texture coordinates
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateArrowMesh(Vector3 startPosition, Vector3 endPosition, float radius, float arrowRadius, float arrowAngle, float maxArrowLength,
                                               int segments, bool generateTextureCoordinates, 
                                               string? name = null)
    {
        if (segments < 3)
        {
            throw new ArgumentException("The arrow mesh cannot be created with fewer than 3 segments!", nameof(segments));
        }

        // A tip narrower than the body is rejected; equal radii are allowed.
        if (radius > arrowRadius)
        {
            throw new ArgumentException("The arrow tip radius must be greater than body radius!", nameof(arrowRadius));
        }

        if (radius <= 0)
        {
            throw new ArgumentException("The body radius must be greater than 0", nameof(radius));
        }

        LatheSection[] sections;
        bool isEndPositionClosed;

        // arrowAngle is the full opening angle at the tip, in degrees. Zero gives a plain tube
        // closed at both ends.
        if (arrowAngle < 0 || arrowAngle >= 180)
            throw new ArgumentException("The arrow tip angle must be greater or equal to 0 and less than 180 degrees!", nameof(arrowAngle));
        else if (MathUtils.IsZero(arrowAngle))
        {
            sections = new LatheSection[]
                {
                    new LatheSection(0, radius, true),
                    new LatheSection(1, radius, true)
                };
            isEndPositionClosed = true;
        }
        else
        {
            // The tip length comes from the half angle (arrowAngle * pi / 360 is half the angle in
            // radians). Radius 1, tip radius 2 and 60 degrees give 2 / tan(30 degrees) ≈ 3.46. On
            // an arrow 5 long with maxArrowLength 0.5 that is capped to 2.5, so the tip starts at
            // offset 0.5.
            var arrowLength = arrowRadius / MathF.Tan(arrowAngle * MathF.PI / 360);
            var centerLineLength = (endPosition - startPosition).Length();

            if (arrowLength / centerLineLength > maxArrowLength)
                arrowLength = centerLineLength * maxArrowLength;

            // This is only possible when maxArrowLength is at least 1. The whole arrow is then the
            // cone, with its base radius shrunk by centerLineLength / arrowLength so the tip angle
            // is kept.
            if (arrowLength >= centerLineLength)
            {
                sections = new LatheSection[]
                    {
                        new LatheSection(0, arrowRadius * (centerLineLength / arrowLength), true),
                        new LatheSection(1, 0, true)
                    };
            }
            else
            {
                // Two sections at arrowOffset with different radii form the flat ring under the
                // tip. All sections are sharp, so the body, that ring and the cone get separate
                // vertices. The last section has radius 0 and forms the tip point, so the end
                // stays open.
                float arrowOffset = 1.0f - arrowLength / centerLineLength;

                sections = new LatheSection[]
                    {
                        new LatheSection(0, radius, true),
                        new LatheSection(arrowOffset, radius, true),
                        new LatheSection(arrowOffset, arrowRadius, true),
                        new LatheSection(1, 0, true)
                    };
            }

            isEndPositionClosed = false;
        }

        return CreateLatheMesh(startPosition, endPosition,
                               sections,
                               segments, true, isEndPositionClosed, generateTextureCoordinates,
                               name: name);
    }


    // Summary:
    //     Create a extruded plane Mesh
    //
    // Parameters:
    //   positions:
    //     2D positions to be extruded
    //
    //   isSmooth:
    //     Set to true to set shared normal vectors between 2 triangles that share the same vertex position
    //
    //   modelOffset:
    //     Move model away from the center
    //     
    //   extrudeVector:
    //     Vector to extrude
    //
    //   isYAxisUp:
    //     Direction of the Y axis
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMesh(Vector2[] positions, bool isSmooth, Vector3 modelOffset,
                                                  Vector3 extrudeVector, bool isYAxisUp = false,
                                                  bool closeBottom = true, bool closeTop = true,
                                                  string? name = null)
    {
        // find a vector that is not parallel to extrudeVector
        var shapeYVector = new Vector3(0, 1, 0);
        // extrudeVector is not normalized, so this threshold also catches very short vectors: any
        // extrudeVector with a squared length below 0.001 switches to (0, 0, -1).
        if (Vector3.Cross(extrudeVector, shapeYVector).LengthSquared() < 0.001f)
            shapeYVector = new Vector3(0, 0, -1);

        return CreateExtrudedMesh(positions, isSmooth,
                                  modelOffset,
                                  extrudeVector, shapeYVector, ExtrudeTextureCoordinatesGenerationType.Cylindrical, 
                                  isYAxisUp, closeBottom, closeTop,
                                  name);
    }


    // Summary:
    //     Create a extruded plane Mesh
    //
    // Parameters:
    //     positions:
    //     2D positions to be extruded
    //
    //   isSmooth:
    //     Set to true to set shared normal vectors between 2 triangles that share the same vertex position
    //
    //   modelOffset:
    //     Move model away from the center
    //
    //   extrudeVector:
    //     Vector to extrude
    //
    //   shapeYVector:
    //     The Y vector of the shape in the 3D model.
    //
    //   textureCoordinatesGenerationType:
    //     Texture coordinates type to generate
    //
    //   isYAxisUp:
    //     Direction of the Y axis
    //
    //   closeBottom:
    //     Close the mesh with the original 2D shape
    //
    //   closeTop:
    //     Close the mesh with the 2D shape moved by the extrudeVector
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMesh(Vector2[] positions, bool isSmooth, Vector3 modelOffset,
                                                  Vector3 extrudeVector, Vector3 shapeYVector, ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
                                                  bool isYAxisUp = false,
                                                  bool closeBottom = true, bool closeTop = true,
                                                  string? name = null)
    {
        var shapeXVector = GetShapeXVector(extrudeVector, shapeYVector);

        return CreateExtrudedMesh(positions, isSmooth,
                                  modelOffset,
                                  extrudeVector, shapeXVector, shapeYVector, textureCoordinatesGenerationType,
                                  isYAxisUp, closeBottom, closeTop,
                                  name);
    }


    // Summary:
    //     Create a extruded plane Mesh
    //
    // Parameters:
    //     Positions:
    //     2D positions to be extruded
    //
    //   isSmooth:
    //     Set to true to set shared normal vectors between 2 triangles that share the same vertex position
    //
    //   modelOffset:
    //     Move model away from the center
    //
    //   extrudeVector:
    //     Vector to extrude
    //
    //   shapeXVector:
    //     The X vector of the shape in the 3D model.
    //
    //   shapeYVector:
    //     The Y vector of the shape in the 3D model.
    //
    //   textureCoordinatesGenerationType:
    //     Texture coordinates type to generate
    //
    //   isYAxisUp:
    //     Direction of the Y axis
    //
    //   closeBottom:
    //     Close the mesh with the original 2D shape
    //
    //   closeTop:
    //     Close the mesh with the 2D shape moved by the extrudeVector
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMesh(Vector2[] positions, bool isSmooth, Vector3 modelOffset,
                                                  Vector3 extrudeVector, Vector3 shapeXVector, Vector3 shapeYVector, ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
                                                  bool isYAxisUp = false,
                                                  bool closeBottom = true, bool closeTop = true,
                                                  string? name = null)
    {
        var triangulator = new Triangulator(positions, isYAxisUp);
        var triangleIndices = triangulator.CreateTriangleIndices();

        if (triangleIndices == null)
            throw new Exception("Failed to compute triangle indices.");

        // The triangulator's winding becomes flipNormals; isYAxisUp was passed to it as well.
        var flipNormals = triangulator.IsClockwise;

        return CreateExtrudedMesh(positions, triangleIndices.ToArray(), isSmooth, flipNormals,
                                  modelOffset,
                                  extrudeVector, shapeXVector, shapeYVector, textureCoordinatesGenerationType,
                                  isYAxisUp, closeBottom, closeTop,
                                  name);
    }

    // Summary:
    //     Create a extruded plane Mesh
    //
    // Parameters:
    //   positions:
    //     2D positions to be extruded
    //
    //   triangleIndices:
    //     2D triangle indices
    //
    //   isSmooth:
    //     Set to true to set shared normal vectors between 2 triangles that share the same vertex position
    //
    //   flipNormals:
    //     Depending on the order (clockwise or anticlockwise) that triangle indices were specified this parameter must be true or false.
    //
    //   modelOffset:
    //     Move model away from the center
    //
    //   extrudeVector:
    //     Vector to extrude
    //
    //   shapeYVector:
    //     The Y vector of the shape in the 3D model.
    //
    //   textureCoordinatesGenerationType:
    //     Texture coordinates type to generate
    //
    //   isYAxisUp:
    //     Direction of the Y axis
    //
    //   closeBottom:
    //     Close the mesh with the original 2D shape
    //
    //   closeTop:
    //     Close the mesh with the 2D shape moved by the extrudeVector
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMesh(Vector2[] positions, int[] triangleIndices, bool isSmooth, bool flipNormals,
                                                  Vector3 modelOffset,
                                                  Vector3 extrudeVector, Vector3 shapeYVector, ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
                                                  bool isYAxisUp = false,
                                                  bool closeBottom = true, bool closeTop = true,
                                                  string? name = null)
    {
        var shapeXVector = GetShapeXVector(extrudeVector, shapeYVector);

        return CreateExtrudedMesh(positions, triangleIndices, null, isSmooth, isYAxisUp, flipNormals, modelOffset,
                                  extrudeVector, shapeXVector, shapeYVector, textureCoordinatesGenerationType,
                                  closeBottom, closeTop,
                                  name);
    }

    // Summary:
    //     Create a extruded plane Mesh
    //
    // Parameters:
    //   positions:
    //     2D positions to be extruded
    //
    //   triangleIndices:
    //     2D triangle indices
    //
    //   isSmooth:
    //     Set to true to set shared normal vectors between 2 triangles that share the same vertex position
    //
    //   flipNormals:
    //     Depending on the order (clockwise or anticlockwise) that triangle indices were specified this parameter must be true or false.
    //
    //   modelOffset:
    //     Move model away from the center
    //
    //   extrudeVector:
    //     Vector to extrude
    //
    //   shapeXVector:
    //     The X vector of the shape in the 3D model.
    //
    //   shapeYVector:
    //     The Y vector of the shape in the 3D model.
    //
    //   textureCoordinatesGenerationType:
    //     Texture coordinates type to generate
    //
    //   isYAxisUp:
    //     Direction of the Y axis
    //
    //   closeBottom:
    //     Close the mesh with the original 2D shape
    //
    //   closeTop:
    //     Close the mesh with the 2D shape moved by the extrudeVector
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMesh(Vector2[] positions, int[] triangleIndices, bool isSmooth, bool flipNormals,
                                                  Vector3 modelOffset,
                                                  Vector3 extrudeVector, Vector3 shapeXVector, Vector3 shapeYVector, 
                                                  ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
                                                  bool isYAxisUp = false,
                                                  bool closeBottom = true, bool closeTop = true,
                                                  string? name = null)
    {
        return CreateExtrudedMesh(positions, triangleIndices, null, isSmooth, isYAxisUp, flipNormals, modelOffset,
                                  extrudeVector, shapeXVector, shapeYVector, textureCoordinatesGenerationType,
                                  closeBottom, closeTop,
                                  name);
    }

    // Summary:
    //     Create a extruded plane Mesh
    //
    // Parameters:
    //   triangulatedPositions
    //     2D positions that were triangulated (these are 2D positions that were used to create triangleIndices).
    //
    //   triangleIndices:
    //     2D triangle indices.
    //
    //   allPolygons
    //     Collection that contains all polygons that are triangulated in the tringleIndices array
    //     (the first polygon is the outer shape and the other polygons are holes).
    //     When set, the sides of the extruded mesh are created from these polygons.
    //
    //   isSmooth:
    //     Set to true to set shared normal vectors between 2 triangles that share the same vertex position
    //
    //   flipNormals:
    //     Depending on the order (clockwise or anticlockwise) that triangle indices were specified this parameter must be true or false.
    //
    //   modelOffset:
    //     Move model away from the center
    //
    //   extrudeVector:
    //     Vector to extrude
    //
    //   shapeYVector:
    //     The Y vector of the shape in the 3D model.
    //
    //   textureCoordinatesGenerationType:
    //     Texture coordinates type to generate
    //
    //   isYAxisUp:
    //     Direction of the Y axis
    //
    //   closeBottom:
    //     Close the mesh with the original 2D shape
    //
    //   closeTop:
    //     Close the mesh with the 2D shape moved by the extrudeVector
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMesh(Vector2[] triangulatedPositions, int[] triangleIndices, Vector2[][]? allPolygons,
                                                  bool isSmooth, bool flipNormals,
                                                  Vector3 modelOffset,
                                                  Vector3 extrudeVector, Vector3 shapeYVector, ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
                                                  bool isYAxisUp = false,
                                                  bool closeBottom = true, bool closeTop = true,
                                                  string? name = null)
    {
        var shapeXVector = GetShapeXVector(extrudeVector, shapeYVector);

        return CreateExtrudedMesh(triangulatedPositions, triangleIndices, allPolygons,
                                  isSmooth, isYAxisUp, flipNormals, modelOffset,
                                  extrudeVector, shapeXVector, shapeYVector, textureCoordinatesGenerationType,
                                  closeBottom, closeTop,
                                  name);
    }

    // Summary:
    //     Create a extruded plane Mesh
    //
    // Parameters:
    //   triangulatedPositions
    //     2D positions that were triangulated (these are 2D positions that were used to create triangleIndices).
    //
    //   triangleIndices:
    //     2D triangle indices. When null or empty, the positions are used in their order.
    //
    //   allPolygons
    //     Collection that contains all polygons that are triangulated in the tringleIndices array
    //     (the first polygon is the outer shape and the other polygons are holes).
    //     When set, the sides of the extruded mesh are created from these polygons.
    //
    //   isSmooth:
    //     Set to true to set shared normal vectors between 2 triangles that share the same vertex position
    //
    //   isYAxisUp:
    //     Direction of the Y axis
    //
    //   flipNormals:
    //     Depending on the order (clockwise or anticlockwise) that triangle indices were specified this parameter must be true or false.
    //
    //   modelOffset:
    //     Move model away from the center
    //
    //   extrudeVector:
    //     Vector to extrude
    //
    //   shapeXVector:
    //     The X vector of the shape in the 3D model.
    //
    //   shapeYVector:
    //     The Y vector of the shape in the 3D model.
    //
    //   textureCoordinatesGenerationType:
    //     Texture coordinates type to generate
    //
    //   closeBottom:
    //     Close the mesh with the original 2D shape
    //
    //   closeTop:
    //     Close the mesh with the 2D shape moved by the extrudeVector
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMesh(Vector2[] triangulatedPositions, int[] triangleIndices, Vector2[][]? allPolygons,
                                                  bool isSmooth, bool isYAxisUp, bool flipNormals,
                                                  Vector3 modelOffset,
                                                  Vector3 extrudeVector, Vector3 shapeXVector, Vector3 shapeYVector, ExtrudeTextureCoordinatesGenerationType textureCoordinatesGenerationType = ExtrudeTextureCoordinatesGenerationType.Cylindrical,
                                                  bool closeBottom = true, bool closeTop = true,
                                                  string? name = null)
    {
        // At least one triangle's worth of positions is required.
        if (triangulatedPositions.Length < 3)
            throw new ArgumentException("positions collection must contain at least 3 elements.", nameof(triangulatedPositions));

        shapeXVector = Vector3.Normalize(shapeXVector);
        shapeYVector = Vector3.Normalize(shapeYVector);


        // Without indices the positions are taken as consecutive triangles, so their count should
        // be a multiple of 3: 6 positions give triangles (0, 1, 2) and (3, 4, 5).
        if (triangleIndices == null || triangleIndices.Length == 0)
        {
            // use the positions in their order as triangle indices
            triangleIndices = new int[triangulatedPositions.Length];
            for (int i = 0; i < triangulatedPositions.Length; i++)
            {
                triangleIndices[i] = i;
            }
        }


        var verticesCounts = triangulatedPositions.Length;

        var isCylindricalTextureCoordinates = (textureCoordinatesGenerationType != ExtrudeTextureCoordinatesGenerationType.None); // when true, the first vertex of each side polygon is duplicated
        
        var allPolygonsPositionsCount = 0;

        List<int> indicesList;
        List<Vector3> verticesList;

        // Capacities only; the lists grow if the estimate is short.
        if (isSmooth)
        {
            var sidesCount = 2 + Convert.ToInt32(closeBottom) + Convert.ToInt32(closeTop);

            indicesList = new List<int>(triangleIndices.Length * sidesCount);
            verticesList = new List<Vector3>(verticesCounts * sidesCount);
        }
        else
        {
            var sidesCount = 2 + 2 * Convert.ToInt32(closeBottom) + 2 * Convert.ToInt32(closeTop);

            if (allPolygons != null)
            {
                for (var i = 0; i < allPolygons.Length; i++)
                {
                    allPolygonsPositionsCount += allPolygons[i].Length;
                }
                
                // With allPolygons the sides come from the polygons' own edges, so their vertices
                // and indices are counted from allPolygonsPositionsCount instead of the
                // triangulated positions.
                sidesCount -= 2;

                indicesList = new List<int>(triangleIndices.Length * sidesCount + (allPolygonsPositionsCount + 1) * 2);
                verticesList = new List<Vector3>(verticesCounts * sidesCount + allPolygonsPositionsCount * 2);
            }
            else
            {
                indicesList = new List<int>(triangleIndices.Length * sidesCount);
                verticesList = new List<Vector3>(verticesCounts * sidesCount);
            }
        }


        // Convert 2D positions to 3D positions
        var triangulatedVertices = new Vector3[triangulatedPositions.Length];
        for (int i = 0; i < verticesCounts; i++)
        {
            var position = triangulatedPositions[i];
            // The 2D x maps to shapeXVector and the 2D y to shapeYVector, both normalized above,
            // and then modelOffset is added. The bottom face lies in this plane and the top face
            // one extrudeVector further.
            triangulatedVertices[i] = position.X * shapeXVector + position.Y * shapeYVector + modelOffset;
        }

        Vector3[][]? allVertices;
        if (allPolygons != null)
        {
            allVertices = new Vector3[allPolygons.Length][];
            for (int i = 0; i < allPolygons.Length; i++)
            {
                var polygon = allPolygons[i];
                var polVertices = polygon.Length;
                var vertices = new Vector3[polVertices];
                allVertices[i] = vertices;
                for (int j = 0; j < polVertices; j++)
                {
                    var position = polygon[j];
                    vertices[j] = position.X * shapeXVector + position.Y * shapeYVector + modelOffset;
                }
            }
        }
        else
        {
            allVertices = null;
        }

        // flip bottom face when its normal points in the direction of the extrudeVector
        var normalXExtrudeDot = Vector3.Dot(GetTriangleNormal(triangulatedVertices, triangleIndices), extrudeVector);
        // Only the first triangle is sampled, so every triangle must have the same winding. The
        // flipped flag also drives the top face and the side flags computed next.
        if (normalXExtrudeDot > 0f)
            flipNormals = !flipNormals;


        // The orientation of the side triangles depends on the winding of the outer polygon and the isYAxisUp
        bool flipSideNormals;
        if (allPolygons != null)
        {
            float sum = 0;
            var shape0Vertices = allPolygons[0]; // the first polygon is the outer shape and the other polygons are holes
            var shape0VerticesLength = shape0Vertices.Length;
            var prev = shape0Vertices[0];
            for (int i = 1; i <= shape0VerticesLength; ++i)
            {
                var next = shape0Vertices[i % shape0VerticesLength];
                sum += (prev.X * next.Y) - (next.X * prev.Y);
                prev = next;
            }

            // The sign of this sum of 2D cross products between consecutive outer-polygon points
            // decides the side winding: sum < 0 with Y up, or sum > 0 with Y down, inverts
            // flipNormals for the sides.
            flipSideNormals = (isYAxisUp ? sum < 0 : sum > 0) ? !flipNormals : flipNormals;
        }
        else
        {
            // Without polygons the side winding follows only flipNormals and the Y direction.
            flipSideNormals = isYAxisUp ? flipNormals : !flipNormals;
        }



        // The bottom face's vertices go first, so its indices are used with offset 0. The top
        // face's vertices are appended last.
        if (closeBottom)
        {
            // Add bottom-face vertices
            for (int i = 0; i < verticesCounts; ++i)
            {
                verticesList.Add(triangulatedVertices[i]);
            }

            AddTriangles(ref indicesList, triangleIndices, 0, flipNormals);
        }



        // create side connecting polygons
        if (isSmooth)
        {
            if (allVertices != null)
            {
                for (int polIndex = 0; polIndex < allVertices.Length; polIndex++)
                {
                    AddExtrudedShapeSmoothSharedNormals(allVertices[polIndex], extrudeVector, indicesList, verticesList, flipSideNormals, isCylindricalTextureCoordinates);
                }
            }
            else
            {
                AddExtrudedShapeSmoothSharedNormals(triangulatedVertices, extrudeVector, indicesList, verticesList, flipSideNormals, isCylindricalTextureCoordinates);
            }
        }
        else
        {
            if (allVertices != null)
            {
                for (int polIndex = 0; polIndex < allVertices.Length; polIndex++)
                {
                    AddExtrudedShapeIndividualNormals(allVertices[polIndex], extrudeVector, indicesList, verticesList, flipSideNormals);
                }
            }
            else
            {
                AddExtrudedShapeIndividualNormals(triangulatedVertices, extrudeVector, indicesList, verticesList, flipSideNormals);
            }
        }


        if (closeTop)
        {
            // Add top-face vertices
            var topFaceVerticesIndex = verticesList.Count;

            for (int i = 0; i < verticesCounts; ++i)
            {
                verticesList.Add(triangulatedVertices[i] + extrudeVector); // add from the initial plane vertices and add extrudeVector
            }

            // Reusing triangleIndices with the reversed flag makes the top face point the opposite
            // way from the bottom face.
            AddTriangles(ref indicesList, triangleIndices, topFaceVerticesIndex, !flipNormals);
        }


        var arrVertices = verticesList.ToArray();
        var arrIndices = indicesList.ToArray();

        var normalVectors = MeshUtils.CalculateNormals(arrVertices, arrIndices, normalize: true);
        var boundingBox = BoundingBox.FromPoints(arrVertices);

        Vector2[]? textureCoordinates;
        // Cylindrical coordinates are derived from the finished normals, so they are generated
        // after CalculateNormals.
        if (textureCoordinatesGenerationType == ExtrudeTextureCoordinatesGenerationType.Cylindrical)
        {
            textureCoordinates = MeshUtils.GenerateCylindricalTextureCoordinates(verticesList.ToArray(), indicesList.ToArray(), normalVectors,
                                                                                 extrudeVector, shapeYVector);
        }
        else
        {
            textureCoordinates = null;
        }

        var verticesArray = PositionNormalTextureVertex.CreateArray(arrVertices, normalVectors, textureCoordinates);

        return new StandardMesh(verticesArray, indicesList.ToArray(), boundingBox, name);
    }

    private static Vector3 GetTriangleNormal(Vector3[] triangulatedVertices, int[] triangleIndices)
    {
        var v0 = triangulatedVertices[triangleIndices[0]];
        var v1 = triangulatedVertices[triangleIndices[1]];
        var v2 = triangulatedVertices[triangleIndices[2]];

        var normal = Vector3.Cross(v1 - v0, v2 - v0);
        return normal;
    }

    /// <summary>
    /// X is extrude × Y on normalized inputs: extrude (0, 0, 1) with Y (0, 1, 0) gives X (-1, 0,
    /// 0). The threshold rejects directions within about 0.18 degrees of each other and throws a
    /// plain Exception.
    /// </summary>
    private static Vector3 GetShapeXVector(Vector3 extrudeVector, Vector3 shapeYVector)
    {
        extrudeVector = Vector3.Normalize(extrudeVector);
        shapeYVector = Vector3.Normalize(shapeYVector);

        var shapeXVector = Vector3.Cross(extrudeVector, shapeYVector);
        if (shapeXVector.LengthSquared() < 0.00001f)
            throw new Exception("Cannot extrude shape because extrudeVector and shapeYVector are parallel and not perpendicular.");

        return shapeXVector;
    }

    /// <summary>
    /// This builds the side strip for one closed polygon: a bottom ring, then a top ring shifted by
    /// extrudeVector. With duplicateFirstVertex each ring ends with a copy of its first point, and
    /// the closing quad uses these copies so a texture seam can run there. For 4 points starting at
    /// 0, the bottom is 0-3 with copy 4 and the top is 5-8 with copy 9, so the closing quad uses 3,
    /// 8, 4 and 9.
    /// </summary>
    private static void AddExtrudedShapeSmoothSharedNormals(Vector3[] polygonVertices, Vector3 extrudeVector, List<int> indices, List<Vector3> vertices, bool flipNormals, bool duplicateFirstVertex)
    {
        int polygonVerticesCount = polygonVertices.Length;
        int startVertexIndex = vertices.Count;


        for (int i = 0; i < polygonVerticesCount; ++i)
        {
            vertices.Add(polygonVertices[i]); // add original polygon
        }

        if (duplicateFirstVertex)
        {
            vertices.Add(polygonVertices[0]); // add again first
        }



        for (int i = 0; i < polygonVerticesCount; ++i)
        {
            vertices.Add(polygonVertices[i] + extrudeVector); // add extruded polygon
        }

        if (duplicateFirstVertex)
        {
            vertices.Add(polygonVertices[0] + extrudeVector); // add again first
        }


        var firstBottomVertexIndex = startVertexIndex;
        var firstTopVertexIndex = startVertexIndex + polygonVerticesCount;

        var leftVertexIndex = firstBottomVertexIndex;
        var rightVertexIndex = firstTopVertexIndex;

        // The top ring starts one vertex later when the bottom ring has its copy.
        if (duplicateFirstVertex)
        {
            firstTopVertexIndex++;
            rightVertexIndex++;
        }


        // Create Triangle indices
        for (int j = 0; j < polygonVerticesCount - 1; j++)
        {
            // Quads join point j and j + 1 on both rings; flipNormals only changes the order
            // within each triangle.
            if (flipNormals)
            {
                indices.Add(leftVertexIndex);
                indices.Add(rightVertexIndex + 1);
                indices.Add(rightVertexIndex);

                indices.Add(leftVertexIndex);
                indices.Add(leftVertexIndex + 1);
                indices.Add(rightVertexIndex + 1);
            }
            else
            {
                indices.Add(leftVertexIndex);
                indices.Add(rightVertexIndex);
                indices.Add(rightVertexIndex + 1);

                indices.Add(leftVertexIndex);
                indices.Add(rightVertexIndex + 1);
                indices.Add(leftVertexIndex + 1);
            }

            leftVertexIndex++;
            rightVertexIndex++;
        }


        if (duplicateFirstVertex)
        {
            // close the shape with the duplicated first vertices
            firstBottomVertexIndex += polygonVerticesCount;
            firstTopVertexIndex += polygonVerticesCount;
        }

        // Closing triangles
        if (flipNormals)
        {
            indices.Add(leftVertexIndex);
            indices.Add(firstTopVertexIndex);
            indices.Add(rightVertexIndex);

            indices.Add(leftVertexIndex);
            indices.Add(firstBottomVertexIndex);
            indices.Add(firstTopVertexIndex);
        }
        else
        {
            indices.Add(leftVertexIndex);
            indices.Add(rightVertexIndex);
            indices.Add(firstTopVertexIndex);

            indices.Add(leftVertexIndex);
            indices.Add(firstTopVertexIndex);
            indices.Add(firstBottomVertexIndex);
        }
    }

    /// <summary>
    /// Each polygon edge gets one quad with its own four vertices (a, b, a + extrude, b + extrude),
    /// so no two walls share a vertex and each keeps a flat normal. The last edge wraps from the
    /// last point back to 0, so n points give 4n vertices and 6n indices.
    /// </summary>
    private static void AddExtrudedShapeIndividualNormals(Vector3[] polygonVertices, Vector3 extrudeVector, List<int> indices, List<Vector3> vertices, bool flipNormals)
    {
        var vertexCount = polygonVertices.Length;

        var currentDetectionVertexCount = vertices.Count;
        for (int i = 0; i < vertexCount; ++i)
        {
            int a, b;
            if (i < vertexCount - 1)
            {
                a = i;
                b = i + 1;
            }
            else
            {
                a = vertexCount - 1;
                b = 0;
            }

            vertices.Add(polygonVertices[a]);
            vertices.Add(polygonVertices[b]);
            vertices.Add(polygonVertices[a] + extrudeVector);
            vertices.Add(polygonVertices[b] + extrudeVector);

            // Add wall indices for individual side normals
            if (flipNormals)
            {
                indices.Add(currentDetectionVertexCount);
                indices.Add(currentDetectionVertexCount + 3);
                indices.Add(currentDetectionVertexCount + 2);

                indices.Add(currentDetectionVertexCount);
                indices.Add(currentDetectionVertexCount + 1);
                indices.Add(currentDetectionVertexCount + 3);
            }
            else
            {
                indices.Add(currentDetectionVertexCount);
                indices.Add(currentDetectionVertexCount + 2);
                indices.Add(currentDetectionVertexCount + 3);

                indices.Add(currentDetectionVertexCount);
                indices.Add(currentDetectionVertexCount + 3);
                indices.Add(currentDetectionVertexCount + 1);
            }

            currentDetectionVertexCount += 4;
        }
    }

    // Summary:
    //     Create a extruded Mesh over a 3D path
    //
    // Parameters:
    //     Given a shape and a path mesh is created that goes over all path points and extrudes with the shape along the path.
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMeshAlongPath(Vector2[] shapePositions, Vector3[] extrudePathPositions, Vector3 shapeYVector3D, 
                                                           bool isClosed = true, bool isSmooth = false, string? name = null)
    {
        var triangulator = new Triangulator(shapePositions);
        var triangleIndices = triangulator.CreateTriangleIndices();

        if (triangleIndices == null)
            throw new Exception("Failed to compute triangle indices.");

        // The shape's winding reported by the triangulator becomes flipNormals of the next
        // overload.
        var isShapeClockwise = triangulator.IsClockwise;

        var mesh = CreateExtrudedMeshAlongPath(shapePositions, triangleIndices.ToArray(), extrudePathPositions, shapeYVector3D, 
                                               isClosed, isSmooth, isShapeClockwise, name);

        return mesh;
    }

    // Summary:
    //     Create a extruded Mesh over a 3D path
    //
    // Parameters:
    //     Given a shape and a path mesh is created that goes over all path points and extrudes with the shape along the path.
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateExtrudedMeshAlongPath(Vector2[] shapePositions, int[] shapeTriangleIndices, Vector3[] extrudePathPositions, Vector3 shapeYVector3D, 
                                                           bool isClosed = true, bool isSmooth = false, bool flipNormals = false, string? name = null)
    {
        if (shapePositions.Length < 3)
            throw new ArgumentException(nameof(shapePositions) + " must contain at least 3 elements.", nameof(shapePositions));

        if (extrudePathPositions.Length < 2)
            throw new ArgumentException(nameof(extrudePathPositions) + " must contain at least 2 elements.", nameof(extrudePathPositions));

        // The caps reuse the shape's own triangulation, so the indices are required only when the
        // ends are closed.
        if (isClosed)
        {
            if (shapeTriangleIndices == null || shapeTriangleIndices.Length == 0)
                throw new ArgumentException("When " + nameof(isClosed) + " is set to true, the " + nameof(shapeTriangleIndices) + " must not be null or empty.");
        }

        int shapeIndicesCount = shapePositions.Length;
        int numberOfPoints = extrudePathPositions.Length;

        // Capacity estimates only. Smooth rings share vertices between neighbouring sections,
        // while faceted sections use four vertices per shape edge.
        int verticesCounts;
        if (isSmooth)
        {
            verticesCounts = numberOfPoints * shapeIndicesCount;
        }
        else
        {
            verticesCounts = (numberOfPoints - 1) * shapeIndicesCount * 4;
        }

        int indicesCount = (numberOfPoints - 1) * shapeIndicesCount * 6;

        if (isClosed)
        {
            verticesCounts += 2 * shapeIndicesCount;
            indicesCount += 2 * shapeTriangleIndices.Length;
        }

        var vertices = new List<Vector3>(verticesCounts);
        var indices = new List<int>(indicesCount);


        // For each path position the shape is transformed so that it is perpendicular to the direction of the path.
        // The shape's X and Y vectors are adjusted for each path position so that they are as close as possible to the previous vectors.

        var normalVectorZ = Vector3.Normalize(extrudePathPositions[1] - extrudePathPositions[0]);
        shapeYVector3D = Vector3.Normalize(shapeYVector3D);

        // Starting frame: Z runs along the first path segment and X = Z × Y. shapeYVector3D is
        // expected not to be parallel to the first segment.
        var shapeXVector3D = Vector3.Cross(normalVectorZ, shapeYVector3D);
        
        // Each call updates shapeXVector3D and shapeYVector3D through ref, so the path points must
        // be processed in order, each frame starting from the previous one.
        Vector3[] prevTransformedShapePositions = GetTransformedShapePositions(0, false, ref shapeXVector3D, ref shapeYVector3D, shapePositions, extrudePathPositions);


        for (int pathPointIndex = 1; pathPointIndex < numberOfPoints; ++pathPointIndex)
        {
            Vector3[] curTransformedShapePositions = GetTransformedShapePositions(pathPointIndex, false, ref shapeXVector3D, ref shapeYVector3D, shapePositions, extrudePathPositions);


            // Caps are emitted inside the loop because the start cap needs the positions of point
            // 0 and the end cap those of the last point, and both are available only here.
            if (isClosed && pathPointIndex == 1)
            {
                // Start cap

                for (int shapePositionIndex = 0; shapePositionIndex < shapeIndicesCount; ++shapePositionIndex)
                {
                    Vector3 currentShapePosition;

                    currentShapePosition = prevTransformedShapePositions[shapePositionIndex];

                    vertices.Add(currentShapePosition);
                }

                AddTriangles(ref indices, shapeTriangleIndices, 0, flipNormals);
            }

            if (isSmooth)
            {
                // Smooth mode stores each ring once, after the start cap when there is one, so
                // ring k starts at k * shapeIndicesCount, plus shapeIndicesCount for the cap.
                if (pathPointIndex == 1)
                {
                    // For the first 2 triangles we need to add vertices for the first ShapePositions
                    for (int shapePositionIndex = 0; shapePositionIndex < shapeIndicesCount; ++shapePositionIndex)
                    {
                        Vector3 currentShapePosition;

                        currentShapePosition = prevTransformedShapePositions[shapePositionIndex];

                        vertices.Add(currentShapePosition);
                    }
                }

                // Add current vertices
                for (int shapePositionIndex = 0; shapePositionIndex < shapeIndicesCount; ++shapePositionIndex)
                {
                    Vector3 currentShapePosition;

                    currentShapePosition = curTransformedShapePositions[shapePositionIndex];

                    vertices.Add(currentShapePosition);
                }


                var leftVertexIndex = (pathPointIndex - 1) * shapeIndicesCount;

                if (isClosed)
                {
                    leftVertexIndex += shapeIndicesCount; // add shapeIndicesCount for the start-cap vertices
                }


                var rightVertexIndex = leftVertexIndex + shapeIndicesCount;

                var startLeftVertexIndex = leftVertexIndex;
                var startRightVertexIndex = rightVertexIndex;

                // Create Triangle indices
                if (flipNormals)
                {
                    for (int i = 1; i < shapeIndicesCount; ++i)
                    {
                        indices.Add(leftVertexIndex);
                        indices.Add(leftVertexIndex + 1);
                        indices.Add(rightVertexIndex);

                        indices.Add(leftVertexIndex + 1);
                        indices.Add(rightVertexIndex + 1);
                        indices.Add(rightVertexIndex);

                        leftVertexIndex++;
                        rightVertexIndex++;
                    }

                    // Closing triangles
                    indices.Add(leftVertexIndex);
                    indices.Add(startLeftVertexIndex);
                    indices.Add(rightVertexIndex);

                    indices.Add(rightVertexIndex);
                    indices.Add(startLeftVertexIndex);
                    indices.Add(startRightVertexIndex);
                }
                else
                {
                    for (int i = 1; i < shapeIndicesCount; ++i)
                    {
                        indices.Add(leftVertexIndex);
                        indices.Add(rightVertexIndex);
                        indices.Add(leftVertexIndex + 1);

                        indices.Add(leftVertexIndex + 1);
                        indices.Add(rightVertexIndex);
                        indices.Add(rightVertexIndex + 1);

                        leftVertexIndex++;
                        rightVertexIndex++;
                    }

                    // Closing triangles
                    indices.Add(leftVertexIndex);
                    indices.Add(rightVertexIndex);
                    indices.Add(startLeftVertexIndex);

                    indices.Add(rightVertexIndex);
                    indices.Add(startRightVertexIndex);
                    indices.Add(startLeftVertexIndex);
                }
            }
            else
            {
                // Faceted mode uses four fresh vertices per shape edge per section, so every wall
                // quad keeps its own normal.
                var curVerticesCount = vertices.Count;

                for (int i = 0; i < shapeIndicesCount; ++i)
                {
                    int nextPositionIndex;
                    if (i == shapeIndicesCount - 1)
                        nextPositionIndex = 0;
                    else
                        nextPositionIndex = i + 1;

                    vertices.Add(prevTransformedShapePositions[i]);
                    vertices.Add(prevTransformedShapePositions[nextPositionIndex]);
                    vertices.Add(curTransformedShapePositions[i]);
                    vertices.Add(curTransformedShapePositions[nextPositionIndex]);


                    if (flipNormals)
                    {
                        indices.Add(curVerticesCount);
                        indices.Add(curVerticesCount + 3);
                        indices.Add(curVerticesCount + 2);
                        indices.Add(curVerticesCount);
                        indices.Add(curVerticesCount + 1);
                        indices.Add(curVerticesCount + 3);
                    }
                    else
                    {
                        indices.Add(curVerticesCount);
                        indices.Add(curVerticesCount + 2);
                        indices.Add(curVerticesCount + 3);
                        indices.Add(curVerticesCount);
                        indices.Add(curVerticesCount + 3);
                        indices.Add(curVerticesCount + 1);
                    }

                    curVerticesCount += 4;
                }
            }


            // The end cap uses the last ring with the opposite winding to the start cap.
            if (isClosed && pathPointIndex == numberOfPoints - 1)
            {
                // End-cap

                var curVerticesCount = vertices.Count;

                for (int i = 0; i < shapeIndicesCount; ++i)
                {
                    vertices.Add(curTransformedShapePositions[i]);
                }

                AddTriangles(ref indices, shapeTriangleIndices, curVerticesCount, !flipNormals);
            }

            prevTransformedShapePositions = curTransformedShapePositions;
        }

        var arrVertices = vertices.ToArray();
        var arrIndices = indices.ToArray();

        var normalVectors = MeshUtils.CalculateNormals(arrVertices, arrIndices, normalize: true);
        var boundingBox = BoundingBox.FromPoints(arrVertices);


        StandardMesh mesh;

        // No texture coordinates are generated for this mesh.
        mesh = new StandardMesh(PositionNormalTextureVertex.CreateArray(arrVertices, normalVectors, null), indices.ToArray(), boundingBox, name);

        return mesh;
    }

    /// <summary>
    /// Returns an array that contains the shape positions transformed to the position of the path point at pathPointIndex.
    /// The shape is oriented perpendicular to the direction of the path at that point.
    /// </summary>
    /// <param name="pathPointIndex">index of the path point</param>
    /// <param name="isPathClosed">true when the first and last path points are the same point</param>
    /// <param name="shapeXVector">X vector of the shape; it is updated to the X vector used for this path point</param>
    /// <param name="shapeYVector">Y vector of the shape; it is updated to the Y vector used for this path point</param>
    /// <param name="shapePositions">2D shape positions</param>
    /// <param name="extrudePathPositions">path positions</param>
    private static Vector3[] GetTransformedShapePositions(int pathPointIndex, bool isPathClosed, ref Vector3 shapeXVector, ref Vector3 shapeYVector, Vector2[] shapePositions, Vector3[] extrudePathPositions)
    {
        int shapeVertexCount = shapePositions.Length;
        int extrudePathPositionsCount = extrudePathPositions.Length;

        var curPathPoint = extrudePathPositions[pathPointIndex];

        Vector3 normalVectorZ;  // direction of the path at the current point


        // The last point uses the incoming segment and the first point the outgoing one. Inner
        // points use the average of both unit directions, so the cross-section bisects the corner:
        // a turn from +X to +Z gives (0.707, 0, 0.707) after normalizing.
        if (pathPointIndex == extrudePathPositionsCount - 1 && pathPointIndex > 0) // last point
        {
            var prevPathPoint = extrudePathPositions[pathPointIndex - 1];

            var prevNormalVectorZ = Vector3.Normalize(curPathPoint - prevPathPoint);

            // isPathClosed averages with the direction at the other end, which assumes the first
            // and last points coincide; CreateExtrudedMeshAlongPath always passes false.
            if (isPathClosed) // first and last path points are the same point
            {
                var firstNormalVectorZ = Vector3.Normalize(extrudePathPositions[1] - extrudePathPositions[0]); // direction from the first to the second point
                normalVectorZ = (prevNormalVectorZ + firstNormalVectorZ) * 0.5f;
            }
            else
            {
                normalVectorZ = prevNormalVectorZ;
            }
        }
        else
        {
            // direction to the next point
            var nextNormalVectorZ = Vector3.Normalize(extrudePathPositions[pathPointIndex + 1] - curPathPoint);

            if (pathPointIndex == 0)
            {
                if (isPathClosed)
                {
                    // first and last path points are the same point
                    var lastNormalVectorZ = Vector3.Normalize(extrudePathPositions[extrudePathPositionsCount - 1] - extrudePathPositions[extrudePathPositionsCount - 2]);

                    normalVectorZ = (nextNormalVectorZ + lastNormalVectorZ) * 0.5f;
                }
                else
                {
                    normalVectorZ = nextNormalVectorZ;
                }
            }
            else
            {
                // use the average of the direction from the previous point and the direction to the next point
                var prevPathPoint = extrudePathPositions[pathPointIndex - 1];
                var prevNormalVectorZ = Vector3.Normalize(curPathPoint - prevPathPoint);

                normalVectorZ = (prevNormalVectorZ + nextNormalVectorZ) * 0.5f;
            }
        }

        normalVectorZ = Vector3.Normalize(normalVectorZ);

        // Both new vectors come from the previous frame (old Y for X, old X for Y) before either
        // is replaced. This keeps the frame close to the previous point's frame and limits
        // twisting along the path.
        var newShapeXVector = Vector3.Normalize(Vector3.Cross(normalVectorZ, shapeYVector));
        var newShapeYVector = Vector3.Normalize(Vector3.Cross(shapeXVector, normalVectorZ));

        // handle invalid vectors
        if (float.IsNaN(newShapeXVector.X) || newShapeXVector.LengthSquared() < 0.000001)
        {
            // If old Y is nearly parallel to the new direction, the vectors are rebuilt from old X
            // instead: first Y = X × Z, then X = Z × Y.
            shapeYVector = Vector3.Cross(shapeXVector, normalVectorZ);
            shapeXVector = Vector3.Cross(normalVectorZ, shapeYVector);
        }
        else
        {
            shapeXVector = newShapeXVector;
        }

        if (float.IsNaN(newShapeYVector.X) || newShapeYVector.LengthSquared() < 0.000001)
        {
            shapeYVector = Vector3.Cross(shapeXVector, normalVectorZ);
            shapeXVector = Vector3.Cross(normalVectorZ, shapeYVector);
        }
        else
        {
            shapeYVector = newShapeYVector;
        }


        Vector3[] transformedShapePositions = new Vector3[shapeVertexCount];

        for (int shapeIndex = 0; shapeIndex < shapeVertexCount; ++shapeIndex)
        {
            var operatingShapePosition = shapePositions[shapeIndex];
            // The 2D x goes along the frame's X and the 2D y along its Y, relative to the path
            // point itself.
            transformedShapePositions[shapeIndex] = (operatingShapePosition.X * shapeXVector) + (operatingShapePosition.Y * shapeYVector) + curPathPoint;
        }

        return transformedShapePositions;
    }

    /// <summary>
    /// This appends a triangle list offset by startIndex. With flipNormals the second and third
    /// index of each triangle are swapped, which needs a length that is a multiple of 3; without it
    /// the list is copied unchanged.
    /// </summary>
    private static void AddTriangles(ref List<int> indices, int[] triangleIndices, int startIndex, bool flipNormals)
    {
        if (flipNormals)
        {
            for (int i = 0; i < triangleIndices.Length; i += 3)
            {
                indices.Add(triangleIndices[i] + startIndex);
                indices.Add(triangleIndices[i + 2] + startIndex);
                indices.Add(triangleIndices[i + 1] + startIndex);
            }
        }
        else
        {
            for (int i = 0; i < triangleIndices.Length; i++)
            {
                indices.Add(triangleIndices[i] + startIndex);
            }
        }
    }

    // Summary:
    //     Create a circle mesh
    //
    // Parameters:
    //   centerPosition:
    //     Center position of circle
    //
    //   normal:
    //     Normal vector
    //
    //   upDirection:
    //     Up direction of circle
    //
    //   radius:
    //     Radius of circle
    //
    //   segments:
    //     Number of segments
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateCircleMesh(Vector3 centerPosition, Vector3 normal, Vector3 upDirection, float radius, int segments,
                                                string? name = null)
    {
        return CreateCircleMesh(centerPosition, normal, upDirection, radius, segments, CircleTextureMappingTypes.Rectangular, 0, 1, name);
    }


    // Summary:
    //     Create a circle mesh
    //
    // Parameters:
    //   centerPosition:
    //     Center position of circle
    //
    //   normal:
    //     Normal vector
    //
    //   upDirection:
    //     Up direction of circle
    //
    //   radius:
    //     Radius of circle
    //
    //   segments:
    //     Number of segments
    //
    //   textureMapping:
    //     Specifies the type of texture mapping
    //
    //   startAngle:
    //     Start angle of circle (optional); default is 0.
    //
    //   heightScaleFactor:
    //     Factor used to scale the height of the circle (optional); default is 1.0.
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateCircleMesh(Vector3 centerPosition, Vector3 normal, Vector3 upDirection, float radius, int segments,
                                                CircleTextureMappingTypes textureMapping,
                                                float startAngle = 0,  float heightScaleFactor = 1,
                                                string? name = null)
    {
        if (segments < 3)
        {
            throw new ArgumentException("Cannot create Circle with fewer than 3 segments!", nameof(segments));
        }

        var vertices = new List<Vector3>(segments + 1);
        var textureCoordinates = new List<Vector2>(segments + 1);
        var normals = new List<Vector3>(segments + 1);
        var triangleIndices = new List<int>(3 * segments);

        normal = Vector3.Normalize(normal);
        upDirection = Vector3.Normalize(upDirection);

        // With upDirection (0, 1, 0) and normal (0, 0, 1), rightDirection is (1, 0, 0).
        // upDirection should be perpendicular to normal, since rightDirection is not normalized.
        var rightDirection = Vector3.Cross(upDirection, normal);

        // Add first vertex at circle's center
        vertices.Add(centerPosition);
        normals.Add(normal);

        if (textureMapping == CircleTextureMappingTypes.Rectangular)
            textureCoordinates.Add(new Vector2(0.5f, 0.5f));
        else
            textureCoordinates.Add(new Vector2(0.5f, 0));


        var angle = 0f;
        var angleStep = 2 * MathF.PI / segments;
        var startAngleInRad = MathUtils.DegreesToRadians(startAngle);

        for (int i = 0; i < segments; ++i)
        {
            // The other vertices are calculated by circle formula.
            (var sinus, var cosinus) = MathF.SinCos(angle + startAngleInRad);
            // Angle 0 points along upDirection, and the angle grows toward rightDirection.
            // heightScaleFactor stretches only the up component, so radius 2 with factor 0.5 spans
            // 2 sideways and 1 up and down; the texture coordinates ignore the factor.
            var vertex = centerPosition + sinus * radius * rightDirection + cosinus * radius * upDirection * heightScaleFactor;

            vertices.Add(vertex);
            normals.Add(normal);

            Vector2 textCoord;

            if (textureMapping == CircleTextureMappingTypes.Rectangular)
            {
                // The whole circle maps onto the unit square, and V grows downward, so the point
                // along upDirection gets (0.5, 0).
                textCoord = new Vector2((1f + sinus) / 2.0f, (1f - cosinus) / 2.0f);
            }
            else
            {
                // In radial mapping U is the fraction of the turn, not including startAngle, and V
                // is 1 on the rim and 0 at the center.
                textCoord = new Vector2(angle / (2f * MathF.PI), 1f);
            }

            textureCoordinates.Add(textCoord);
            angle += angleStep;
        }


        // Create the triangle indices.
        for (int i = 1; i < segments; ++i)
        {
            // Center, next, current is counter-clockwise when seen from the side the normal points
            // to: center (0, 0), next (0.5, 0.87) and current (0, 1) in right/up coordinates show
            // it.
            triangleIndices.Add(0); // Absolute angle index
            triangleIndices.Add(i + 1); // Next Angle index
            triangleIndices.Add(i); // Current Angle index
        }

        // Rectangular mapping closes onto vertex 1 directly. Radial mapping needs U to reach 1, so
        // it adds a copy of vertex 1 and closes onto that copy.
        if (textureMapping == CircleTextureMappingTypes.Rectangular)
        {
            triangleIndices.Add(0); // start at center
            triangleIndices.Add(1);
            triangleIndices.Add(segments);
        }
        else
        {
            // add extra vertex for the last segment so that the texture coordinate goes to 1
            vertices.Add(vertices[1]);
            normals.Add(normal);
            textureCoordinates.Add(new Vector2(1, 1));
          

            triangleIndices.Add(0); // start at center
            triangleIndices.Add(segments + 1);
            triangleIndices.Add(segments);
        }

        var verticesArray = vertices.ToArray();
        var normalsArray = normals.ToArray();
        var textureCoordinatesArray = textureCoordinates.ToArray();

        var meshVerticesArray = PositionNormalTextureVertex.CreateArray(verticesArray, normalsArray, textureCoordinatesArray);

        var boundingBox = BoundingBox.FromPoints(verticesArray);

        var circleMesh = new StandardMesh(meshVerticesArray, triangleIndices.ToArray(), boundingBox, name);
        return circleMesh;
    }
    // Summary:
    //     Create a circle mesh with a hole in the center
    //
    // Parameters:
    //   centerPosition:
    //     Center position of circle
    //
    //   normal:
    //     Normal vector
    //
    //   upDirection:
    //     Up direction of circle
    //
    //   outerRadius:
    //     OuterRadius of circle
    //
    //   innerRadius:
    //     Inner radius of circle
    //
    //   segments:
    //     Number of segments
    //
    //   textureMappingType:
    //     Specifies the type of texture mapping (default is rectangular)
    //
    //   startAngle:
    //     Start angle of circle (optional); default is 0.
    //
    //   heightScaleFactor:
    //     Factor used to scale the height of the circle (optional); default is 1.0.
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateCircleMesh(Vector3 centerPosition, Vector3 normal, Vector3 upDirection, float outerRadius, float innerRadius, int segments,
                                                CircleTextureMappingTypes textureMappingType = CircleTextureMappingTypes.Rectangular,
                                                float startAngle = 0, float heightScaleFactor = 1,
                                                string? name = null)
    {
        if (segments < 3)
        {
            throw new ArgumentException("Cannot create Circle with fewer than 3 segments!", nameof(segments));
        }

        if (innerRadius <= 0)
        {
            // Without a hole the solid-circle overload is used, which applies rectangular mapping,
            // a start angle of 0 and a height factor of 1 whatever was passed here.
            return CreateCircleMesh(centerPosition, normal, upDirection, outerRadius, segments, name);
        }
        else if (innerRadius > outerRadius)
        {
            // swap outer and inner radius
            var temp = outerRadius;
            outerRadius = innerRadius;
            innerRadius = temp;
        }


        // This ratio is used by both mappings: outer 4 and inner 1 give 0.25.
        var innerRadiusScale = innerRadius / outerRadius;


        int touplePosCount = segments * 2;
        var vertices = new List<Vector3>(touplePosCount);
        var textureCoordinates = new List<Vector2>(touplePosCount);
        var normals = new List<Vector3>(touplePosCount);

        var triangleIndices = new List<int>(6 * segments);

        normal = Vector3.Normalize(normal);
        upDirection = Vector3.Normalize(upDirection);

        var rightDirection = Vector3.Cross(upDirection, normal);


        var curAngle = 0f;
        var prevAngle = 0;
        var angleStep = 2 * MathF.PI / segments;

        var startAngleInRad = MathUtils.DegreesToRadians(startAngle);

        // This is the V of the inner vertices for the radial mappings. With RadialFromInnerRadius
        // it is 0, so V spans the ring's width; otherwise it is innerRadiusScale, so V measures
        // the distance from the center.
        var heighztCoordinateValue = textureMappingType == CircleTextureMappingTypes.RadialFromInnerRadius ? 0 : innerRadiusScale;

        for (int i = 0; i < segments; ++i)
        {
            // Add inner and outer vertex
            (var sinus, var cosinus) = MathF.SinCos(curAngle + startAngleInRad);

            var innerVertex = centerPosition + sinus * innerRadius * rightDirection + cosinus * innerRadius * upDirection * heightScaleFactor;
            var outerVertex = centerPosition + sinus * outerRadius * rightDirection + cosinus * outerRadius * upDirection * heightScaleFactor;

            vertices.Add(innerVertex);
            vertices.Add(outerVertex);

            normals.Add(normal);
            normals.Add(normal);


            Vector2 innerCoord;
            Vector2 outerCoord;

            if (textureMappingType == CircleTextureMappingTypes.Rectangular)
            {
                // Rectangular mapping projects the whole disc onto the texture, so inner points
                // are pulled toward (0.5, 0.5) by innerRadiusScale. With scale 0.25 the inner
                // point at angle 0 gets (0.5, 0.375).
                innerCoord = new Vector2((1f + sinus * innerRadiusScale) / 2f, (1f - cosinus * innerRadiusScale) / 2f);
                outerCoord = new Vector2((1f + sinus) / 2f, (1f - cosinus) / 2f);
            }
            else
            {
                var tempTextureCoord = curAngle / (2f * MathF.PI);

                innerCoord = new Vector2(tempTextureCoord, heighztCoordinateValue);
                outerCoord = new Vector2(tempTextureCoord, 1f);
            }

            textureCoordinates.Add(innerCoord);
            textureCoordinates.Add(outerCoord);

            // Vertex 2k is the inner point and 2k + 1 the outer point of angle k, and each quad
            // joins pair k to pair k + 1.
            if (i < segments - 1)
            {
                // Create indices for side
                triangleIndices.Add(prevAngle + 2);
                triangleIndices.Add(prevAngle + 1);
                triangleIndices.Add(prevAngle);

                triangleIndices.Add(prevAngle + 2);
                triangleIndices.Add(prevAngle + 3);
                triangleIndices.Add(prevAngle + 1);

                prevAngle += 2;
            }
            else
            {
                // For the last segment just connect the indices to the first
                if (textureMappingType == CircleTextureMappingTypes.Rectangular)
                {
                    // Rectangular coordinates repeat around the circle, so the last pair joins
                    // vertices 0 and 1 directly.
                    triangleIndices.Add(0);
                    triangleIndices.Add(prevAngle + 1);
                    triangleIndices.Add(prevAngle);

                    triangleIndices.Add(0);
                    triangleIndices.Add(1);
                    triangleIndices.Add(prevAngle + 1);
                }
                else
                {
                    // add extra vertices for the first 2 vertices - so the texture coordinates go from 0 to 1
                    vertices.Add(vertices[0]);
                    vertices.Add(vertices[1]);

                    normals.Add(normal);
                    normals.Add(normal);

                    // The copies of pair 0 sit at 2 * segments and 2 * segments + 1, exactly
                    // prevAngle + 2 and + 3. So the regular quad pattern below closes the ring
                    // with U reaching 1.
                    textureCoordinates.Add(new Vector2(1, heighztCoordinateValue));
                    textureCoordinates.Add(new Vector2(1, 1));


                    // Create indices for side
                    triangleIndices.Add(prevAngle + 2);
                    triangleIndices.Add(prevAngle + 1);
                    triangleIndices.Add(prevAngle);

                    triangleIndices.Add(prevAngle + 2);
                    triangleIndices.Add(prevAngle + 3);
                    triangleIndices.Add(prevAngle + 1);
                }
            }

            curAngle += angleStep;
        }

        var verticesArray = vertices.ToArray();
        var normalsArray = normals.ToArray();
        var textureCoordinatesArray = textureCoordinates.ToArray();

        var meshVerticesArray = PositionNormalTextureVertex.CreateArray(verticesArray, normalsArray, textureCoordinatesArray);
        var boundingBox = BoundingBox.FromPoints(verticesArray);

        var circleMesh = new StandardMesh(meshVerticesArray, triangleIndices.ToArray(), boundingBox, name);
        return circleMesh;
    }

    // Summary:
    //     Creates a tube mesh with the bottom center at bottomCenterPosition that is oriented upwards along the Y axis
    //
    // Parameters:
    //   bottomCenterPosition:
    //     Position of the tube
    //
    //   outerRadius:
    //     Radius of the outer circle
    //
    //   innerRadius:
    //     Radius of the inner circle
    //
    //   height:
    //     Height of the tube
    //
    //   segments:
    //     Radial Segments
    //
    //   name:
    //     Optional mesh name
    public static StandardMesh CreateTubeMesh(Vector3 bottomCenterPosition, float outerRadius, float innerRadius, float height, int segments,
                                              string? name = null)
    {
        return CreateTubeMesh(bottomCenterPosition, new Vector3(0, 1, 0), outerRadius, innerRadius, outerRadius, innerRadius, height, segments, 0, 360, name);
    }

    // Summary:
    //     Creates a tube mesh with the bottom center at bottomCenterPosition that is oriented in the specified heightDirection
    //
    // Parameters:
    //   bottomCenterPosition:
    //     Position of the tube
    //
    //   heightDirection:
    //     Direction that specifies the default upwards direction of the tube. Note that the heightDirection does not need to be normalized.
    //
    //   outerRadius:
    //     Radius of the outer circle
    //
    //   innerRadius:
    //     Radius of the inner circle
    //
    //   height:
    //     Height of the tube
    //
    //   segments:
    //     Radial Segments
    //
    //   name:
    //     Optional mesh name
	public static StandardMesh CreateTubeMesh(Vector3 bottomCenterPosition, Vector3 heightDirection, float outerRadius, float innerRadius, float height, int segments,
                                              string? name = null)
    {
        return CreateTubeMesh(bottomCenterPosition, heightDirection, outerRadius, innerRadius, outerRadius, innerRadius, height, segments, 0, 360, name);
    }


    // Summary:
    //     Creates a tube mesh
    //
    // Parameters:
    //   bottomCenterPosition:
    //     Bottom Center position
    //
    //   heightDirection:
    //     Direction that specifies the default upwards direction of the tube. Note that the heightDirection does not need to be normalized.
    //
    //   bottomOuterRadius:
    //     Outer radius in the bottom
    //
    //   bottomInnerRadius:
    //     Inner radius in the bottom
    //
    //   topOuterRadius:
    //     Outer radius in the top
    //
    //   topInnerRadius:
    //     Inner radius in the top
    //
    //   height:
    //     Height
    //
    //   segments:
    //     Segments
    //
    //   startAngle:
    //     Start angle of tube (optional); default is 0.
    //
    //   endAngle:
    //     End angle of tube (optional); default is 360.
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateTubeMesh(Vector3 bottomCenterPosition, Vector3 heightDirection,
                                              float bottomOuterRadius, float bottomInnerRadius,
                                              float topOuterRadius, float topInnerRadius,
                                              float height, int segments, float startAngle = 0, float endAngle = 360,
                                              string? name = null)
    {
        if (segments < 3)
        {
            throw new ArgumentException("Tube mesh cannot be created with segments < 3!", nameof(segments));
        }


        if (bottomOuterRadius < 0)
            throw new ArgumentException("Tube mesh cannot be created with negative outerRadius!", nameof(bottomOuterRadius));
        if (bottomInnerRadius < 0)
            throw new ArgumentException("Tube mesh cannot be created with negative innerRadius!", nameof(bottomInnerRadius));
        
        if (topOuterRadius < 0)
            throw new ArgumentException("Tube mesh cannot be created with negative outerRadius!", nameof(topOuterRadius));
        if (topInnerRadius < 0)
            throw new ArgumentException("Tube mesh cannot be created with negative innerRadius!", nameof(topInnerRadius));


        // Radii are swapped per end, so passing inner and outer the other way round gives the same
        // tube.
        if (bottomInnerRadius > bottomOuterRadius)
        {
            // swap outer and inner radius
            var temp = bottomOuterRadius;
            bottomOuterRadius = bottomInnerRadius;
            bottomInnerRadius = temp;
        }

        if (topInnerRadius > topOuterRadius)
        {
            // swap outer and inner radius
            var temp = topOuterRadius;
            topOuterRadius = topInnerRadius;
            topInnerRadius = temp;
        }

        // heightDirection is normalized once here. The helpers below apply height by plain
        // multiplication, so they rely on a unit vector.
        heightDirection = Vector3.Normalize(heightDirection);


        if (height <= 0)
        {
            // A non-positive height gives a flat ring at bottomCenterPosition, built from the
            // smallest inner and the largest outer radius of both ends.
            return CreateRingMesh(bottomCenterPosition, heightDirection, bottomOuterRadius, bottomInnerRadius, topOuterRadius, topInnerRadius, segments, startAngle, endAngle, name);
        }
        else if (MathUtils.IsZero(bottomInnerRadius) && MathUtils.IsZero(topInnerRadius))
        {
            // With no hole at either end the tube is a solid closed lathe.
            return CreateSimpleTubeMesh(bottomCenterPosition, heightDirection, bottomOuterRadius, topOuterRadius, height, segments, startAngle, endAngle, name);
        }
        else
        {
            return CreateGenericTubeMesh(bottomCenterPosition, heightDirection, bottomOuterRadius, bottomInnerRadius, topOuterRadius, topInnerRadius, height, segments, startAngle, endAngle, name);
        }
    }

    private static StandardMesh CreateRingMesh(Vector3 bottomCenterPosition, Vector3 heightDirection,
                                               float bottomOuterRadius, float bottomInnerRadius,
                                               float topOuterRadius, float topInnerRadius,
                                               int segments, float startAngle = 0, float endAngle = 360,
                                               string? name = null)
    {
        var vertices = new List<Vector3>(segments * 2);
        var normals = new List<Vector3>(segments * 2);
        var textureCoordinates = new List<Vector2>(segments * 2);
        var indices = new List<int>(segments * 6);

        // Only the exact pair 0 and 360 is a full circle. A partial ring also needs a point at the
        // end angle, so 0 to 90 degrees with 3 segments gives 4 points 30 degrees apart.
        bool isFullCicle = startAngle == 0 && endAngle == 360;

        if (!isFullCicle)
            segments++; // one more point is needed for the end angle

        var sinArr = new float[segments];
        var cosArr = new float[segments];

        if (isFullCicle)
        {
            var angle = 0f;
            var angleStep = 2 * MathF.PI / segments;

            // First calculate segments circles sinus and cosinus values and save these values

            for (int i = 0; i < segments; ++i)
            {
                (sinArr[i], cosArr[i]) = MathF.SinCos(angle);
                angle += angleStep;
            }
        }
        else
        {
            var angle = startAngle * MathF.PI / 180f;
            var angleStep = (endAngle - startAngle) * MathF.PI / (180 * (segments - 1));

            // First calculate segments circles sinus and cosinus values and save these values

            for (int i = 0; i < segments; ++i)
            {
                (sinArr[i], cosArr[i]) = MathF.SinCos(angle);
                angle += angleStep;
            }
        }


        // compute vectors that are perpendicular to the heightDirection
        MathUtils.GetPerpendicularVectors(in heightDirection, out var p1, out var p2);
        p2 = -p2;

        var index = 0;


        // A flat ring has one inner and one outer radius, so the smallest inner and the largest
        // outer of both ends are used. innerRadiusScale shrinks the inner texture coordinates so
        // the hole lines up with the disc's texture: inner 1 and outer 4 map the inner points to a
        // circle of radius 0.125 around (0.5, 0.5).
        var innerRadius = Math.Min(topInnerRadius, bottomInnerRadius);
        var outerRadius = Math.Max(topOuterRadius, bottomOuterRadius);

        var innerRadiusScale = innerRadius / outerRadius;

        for (int j = 0; j < segments; j++)
        {
            float sinJ = sinArr[j];
            float cosJ = cosArr[j];
            var direction = sinJ * p1 + cosJ * p2;

            vertices.Add(bottomCenterPosition + innerRadius * direction);
            vertices.Add(bottomCenterPosition + outerRadius * direction);

            normals.Add(heightDirection);
            normals.Add(heightDirection);

            float u = (sinJ + 1) / 2.0f;
            float v = (cosJ + 1) / 2.0f;
            float innerU = (sinJ * innerRadiusScale + 1) / 2f;
            float innerV = (cosJ * innerRadiusScale + 1) / 2f;

            textureCoordinates.Add(new Vector2(innerU, innerV));
            textureCoordinates.Add(new Vector2(u, v));

            // Vertices come in inner/outer pairs, so one quad joins pair j (index, index + 1) to
            // pair j + 1 (index + 2, index + 3).
            if (j < segments - 1)
            {
                indices.Add(index);
                indices.Add(index + 1);
                indices.Add(index + 2);

                indices.Add(index + 2);
                indices.Add(index + 1);
                indices.Add(index + 3);

                index += 2;
            }
        }

        // This joins the last pair back to pair 0 (vertices 0 and 1); a partial ring keeps its
        // ends open.
        if (isFullCicle)
        {
            // connect the last vertices with the first vertices
            indices.Add(index);
            indices.Add(index + 1);
            indices.Add(0);

            indices.Add(0);
            indices.Add(index + 1);
            indices.Add(1);
        }

        var verticesArray = vertices.ToArray();
        var meshVerticesArray = PositionNormalTextureVertex.CreateArray(verticesArray, normals.ToArray(), textureCoordinates.ToArray());
        var boundingBox = BoundingBox.FromPoints(verticesArray);

        var mesh = new StandardMesh(meshVerticesArray, indices.ToArray(), boundingBox, name);
        return mesh;
    }


    private static StandardMesh CreateSimpleTubeMesh(Vector3 bottomCenterPosition, Vector3 heightDirection, float bottomRadius, float topRadius, float height, int segments,
                                                     float startAngle = 0, float endAngle = 360,
                                                     string? name = null)
    {
        var topCenterPosition = bottomCenterPosition + heightDirection * height;
        var startAngleVector = new Vector3(0, 0, 1);

        var latheSections = new LatheSection[]
                            {
                                new LatheSection(0, topRadius, true),
                                new LatheSection(1, bottomRadius, true),
                            };

        // The profile runs from the top center to the bottom center, so section 0 carries the top
        // radius. Both sections are sharp, so the caps and the side get separate vertices, and
        // angle 0 lies along +Z.
        return CreateLatheMesh(topCenterPosition, bottomCenterPosition, latheSections, segments, true, true, true, startAngle, endAngle, true, startAngleVector, name);
    }

    private static StandardMesh CreateGenericTubeMesh(Vector3 bottomCenterPosition, Vector3 heightDirection,
                                                      float bottomOuterRadius, float bottomInnerRadius,
                                                      float topOuterRadius, float topInnerRadius,
                                                      float height, int segments, float startAngle = 0, float endAngle = 360,
                                                      string? name = null)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var textureCoordinates = new List<Vector2>();
        var indices = new List<int>();

        bool isFullCicle = startAngle == 0 && endAngle == 360;

        if (!isFullCicle)
            segments++; // one more point is needed for the end angle

        var sinArr = new float[segments];
        var cosArr = new float[segments];

        if (isFullCicle)
        {
            var angle = 0f;
            var angleStep = 2 * MathF.PI / segments;

            for (int i = 0; i < segments; ++i)
            {
                (sinArr[i], cosArr[i]) = MathF.SinCos(angle);
                angle += angleStep;
            }
        }
        else
        {
            var angle = startAngle * MathF.PI / 180f;
            var angleStep = (endAngle - startAngle) * MathF.PI / (180 * (segments - 1));

            for (int i = 0; i < segments; ++i)
            {
                (sinArr[i], cosArr[i]) = MathF.SinCos(angle);
                angle += angleStep;
            }
        }

        // One scale is shared by both rings for the inner texture coordinates: inner radii 1 and 1
        // with outer radii 2 and 4 give 2 / 6 = 0.33.
        var innerRadiusScale = (topInnerRadius + bottomInnerRadius) / (topOuterRadius + bottomOuterRadius);

        // compute vectors that are perpendicular to the heightDirection
        MathUtils.GetPerpendicularVectors(in heightDirection, out var p1, out var p2);
        p2 = -p2;

        var topCenterPosition = bottomCenterPosition + height * heightDirection;

        // Bottom and top rings: for each segment add bottom inner, bottom outer, top inner and top outer vertex
        var index = 0;

        for (int j = 0; j < segments; j++)
        {
            float sinJ = sinArr[j];
            float cosJ = cosArr[j];
            var direction = sinJ * p1 + cosJ * p2;

            vertices.Add(bottomCenterPosition + bottomInnerRadius * direction);
            vertices.Add(bottomCenterPosition + bottomOuterRadius * direction);
            vertices.Add(topCenterPosition + topInnerRadius * direction);
            vertices.Add(topCenterPosition + topOuterRadius * direction);

            normals.Add(-heightDirection);
            normals.Add(-heightDirection);
            normals.Add(heightDirection);
            normals.Add(heightDirection);

            float u = (sinJ + 1) / 2f;
            float v = (cosJ + 1) / 2f;
            float innerU = (sinJ * innerRadiusScale + 1) / 2f;
            float innerV = (cosJ * innerRadiusScale + 1) / 2f;

            textureCoordinates.Add(new Vector2(innerU, innerV));
            textureCoordinates.Add(new Vector2(u, v));
            textureCoordinates.Add(new Vector2(innerU, innerV));
            textureCoordinates.Add(new Vector2(u, v));

            // Each angle owns a block of four vertices: +0 bottom inner, +1 bottom outer, +2 top
            // inner, +3 top outer. The next block starts at index + 4, so the top ring uses +2,
            // +3, +6, +7 and the bottom ring uses +0, +1, +4, +5.
            if (j < segments - 1)
            {
                // top ring
                indices.Add(index + 2);
                indices.Add(index + 3);
                indices.Add(index + 7);

                indices.Add(index + 6);
                indices.Add(index + 2);
                indices.Add(index + 7);

                // bottom ring
                indices.Add(index + 1);
                indices.Add(index);
                indices.Add(index + 4);

                indices.Add(index + 1);
                indices.Add(index + 4);
                indices.Add(index + 5);

                index += 4;
            }
        }

        // The last block, still at index, is joined back to block 0 (vertices 0 to 3). A partial
        // sweep keeps this gap open because segments already includes the end angle.
        if (isFullCicle)
        {
            // connect the last vertices with the first vertices
            indices.Add(index + 2);
            indices.Add(index + 3);
            indices.Add(3);

            indices.Add(2);
            indices.Add(index + 2);
            indices.Add(3);

            indices.Add(index + 1);
            indices.Add(index);
            indices.Add(0);

            indices.Add(index + 1);
            indices.Add(0);
            indices.Add(1);
        }

        // Inner and outer sides use copies of the ring vertices so that they get their own normals and texture coordinates
        var sideStartIndex = vertices.Count;
        var segmentIndex = 0;

        // Every ring block is copied in order, so side block k starts at sideStartIndex + 4k and
        // matches ring block k. Top vertices get V = 0, bottom vertices V = 1, and all four get U
        // = k / segments.
        for (int i = 0; i < sideStartIndex; i += 4)
        {
            vertices.Add(vertices[i]);
            vertices.Add(vertices[i + 1]);
            vertices.Add(vertices[i + 2]);
            vertices.Add(vertices[i + 3]);

            float texU = Convert.ToSingle(segmentIndex) / Convert.ToSingle(segments);
            textureCoordinates.Add(new Vector2(texU, 1f));
            textureCoordinates.Add(new Vector2(texU, 1f));
            textureCoordinates.Add(new Vector2(texU, 0f));
            textureCoordinates.Add(new Vector2(texU, 0f));

            segmentIndex++;
        }

        // Normals are appended in a second pass in the same block order: outer vertices point away
        // from the axis and inner ones toward it. Normals and vertices must stay index-aligned, so
        // both loops must cover the same blocks.
        for (int j = 0; j < segments; j++)
        {
            var sideNormal = Vector3.Normalize(sinArr[j] * p1 + cosArr[j] * p2);

            normals.Add(-sideNormal);
            normals.Add(sideNormal);
            normals.Add(-sideNormal);
            normals.Add(sideNormal);
        }

        // additional vertices with texture coordinate = 1 that close the sides
        vertices.Add(vertices[0]);
        vertices.Add(vertices[1]);
        vertices.Add(vertices[2]);
        vertices.Add(vertices[3]);

        // The closing block has the positions of ring block 0, which are also side block 0's
        // positions. It takes side block 0's normals, so the seam has no normal break, and its U
        // is 1.
        normals.Add(normals[sideStartIndex]);
        normals.Add(normals[sideStartIndex + 1]);
        normals.Add(normals[sideStartIndex + 2]);
        normals.Add(normals[sideStartIndex + 3]);

        textureCoordinates.Add(new Vector2(1f, 1f));
        textureCoordinates.Add(new Vector2(1f, 1f));
        textureCoordinates.Add(new Vector2(1f, 0f));
        textureCoordinates.Add(new Vector2(1f, 0f));

        // This is the start of the last side block. The loops below join block k to block k + 1 up
        // to it, and a full circle then joins it to the closing U = 1 block at lastSegmentIndex +
        // 4.
        var lastSegmentIndex = (segments - 1) * 4 + sideStartIndex;

        // outer side
        for (int i = sideStartIndex; i < lastSegmentIndex; i += 4)
        {
            indices.Add(i + 1);
            indices.Add(i + 5);
            indices.Add(i + 3);

            indices.Add(i + 5);
            indices.Add(i + 7);
            indices.Add(i + 3);
        }

        if (isFullCicle)
        {
            indices.Add(lastSegmentIndex + 1);
            indices.Add(lastSegmentIndex + 5);
            indices.Add(lastSegmentIndex + 3);

            indices.Add(lastSegmentIndex + 5);
            indices.Add(lastSegmentIndex + 7);
            indices.Add(lastSegmentIndex + 3);
        }

        // inner side
        for (int i = sideStartIndex; i < lastSegmentIndex; i += 4)
        {
            indices.Add(i + 4);
            indices.Add(i);
            indices.Add(i + 2);

            indices.Add(i + 6);
            indices.Add(i + 4);
            indices.Add(i + 2);
        }

        if (isFullCicle)
        {
            indices.Add(lastSegmentIndex + 4);
            indices.Add(lastSegmentIndex);
            indices.Add(lastSegmentIndex + 2);

            indices.Add(lastSegmentIndex + 6);
            indices.Add(lastSegmentIndex + 4);
            indices.Add(lastSegmentIndex + 2);
        }

        var verticesArray = vertices.ToArray();
        var meshVerticesArray = PositionNormalTextureVertex.CreateArray(verticesArray, normals.ToArray(), textureCoordinates.ToArray());
        var boundingBox = BoundingBox.FromPoints(verticesArray);

        return new StandardMesh(meshVerticesArray, indices.ToArray(), boundingBox, name);
    }

    // Summary:
    //     Creates a tube line mesh that goes from startPosition to endPosition.
    public static StandardMesh CreateTubeLineMesh(Vector3 startPosition, Vector3 endPosition, float radius, int segments = 30, bool generateTextureCoordinates = true, bool isStartPositionClosed = true, bool isEndPositionClosed = true,
                                                  string? name = null)
    {
        // Two sharp sections of equal radius give a plain cylinder whose caps, when closed, do not
        // share vertices with the side.
        LatheSection[] sections = new LatheSection[]
            {
                new LatheSection(0, radius, true),
                new LatheSection(1, radius, true)
            };

        return CreateLatheMesh(startPosition, endPosition,
                               sections,
                               segments, isStartPositionClosed, isEndPositionClosed, generateTextureCoordinates,
                               name: name);
    }

    // Summary:
    //     Creates a tube mesh that goes through the specified path positions.
    //
    // Parameters:
    //   pathPositions:
    //     Positions of the path
    //
    //   radius:
    //     Radius of the tube
    //
    //   isTubeClosed:
    //     True to close the start and end of the tube
    //
    //   isPathClosed:
    //     True to connect the last path position with the first one
    //
    //   segments:
    //     Radial segments
    //
    //   pathPositionTextureCoordinates:
    //     Optional texture coordinates for each path position
    //
    //   generateTextureCoordinates:
    //     Generate texture coordinates
    //
    //   name:
    //     Mesh name
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateTubeMeshAlongPath(Vector3[] pathPositions, float radius, bool isTubeClosed, bool isPathClosed, int segments,
                                                       Vector2[]? pathPositionTextureCoordinates = null, bool generateTextureCoordinates = true,
                                                       string? name = null)
    {
        var verticesCount = segments * pathPositions.Length;

        if (isPathClosed)
            verticesCount += segments;

        // These are only initial capacities. With texture coordinates each ring gets one more
        // vertex than counted here, and the lists simply grow.
        var indicesCount = (isPathClosed ? pathPositions.Length : pathPositions.Length - 1) * segments * 2 * 3; // each segment has two triangles
        if (isTubeClosed)
        {
            indicesCount += (segments - 2) * 2 * 3;
        }



        var vertices = new List<Vector3>(verticesCount);
        var indices = new List<int>(indicesCount);
        var normals = new List<Vector3>(verticesCount);

        // Per-point texture coordinates force texture generation on, since they are stored in the
        // same list.
        if (pathPositionTextureCoordinates != null)
            generateTextureCoordinates = true;

        var textureCoordinates = generateTextureCoordinates ? new List<Vector2>(verticesCount) : null;


        
        Vector3[] actualPathPositions;

        // If path is closed, then duplicate first point as the last point
        if (isPathClosed)
        {
            // A closed path repeats its first point at the end, so the ring loop needs no
            // wrap-around: 4 points become 5 rings and 4 tube sections.
            actualPathPositions = new Vector3[pathPositions.Length + 1];
            Array.Copy(pathPositions, 0, actualPathPositions, 0, pathPositions.Length);
            actualPathPositions[actualPathPositions.Length - 1] = pathPositions[0];
        }
        else
        {
            actualPathPositions = pathPositions;
        }

        // First calculate segments circles sinus and cosinus values and save these values
        var sinArr = new float[segments];
        var cosArr = new float[segments];

        var angle = 0f;
        var angleStep = 2f * MathF.PI / segments;

        for (int i = 0; i < segments; ++i)
        {
            (sinArr[i], cosArr[i]) = MathF.SinCos(angle);
            angle += angleStep;
        }

        Vector3 prevNormalVector = new Vector3();
        Vector3 currentPathPosition = actualPathPositions[0];
        Vector3 nextPathPosition = actualPathPositions[1];

        Vector3 normalVectorX, normalVectorY;
        // Initial frame around the first segment's direction; the loop replaces it ring by ring.
        Vector3 normalVector = Vector3.Normalize(actualPathPositions[1] - actualPathPositions[0]); // normalVector = path - vector direction
        MathUtils.GetPerpendicularVectors(in normalVector, out normalVectorX, out normalVectorY);

        for (int pathIndex = 0; pathIndex < actualPathPositions.Length; pathIndex++)
        {
            // Use the average direction of the path segments before and after the current position
            Vector3 newNormal;
            if (pathIndex == 0)
            {
                if (isPathClosed)
                {
                    // first and last path points are the same point
                    var lastNormalVector = Vector3.Normalize(actualPathPositions[actualPathPositions.Length - 1] -
                                                             actualPathPositions[actualPathPositions.Length - 2]);
                    newNormal = (normalVector + lastNormalVector) * 0.5f;
                }
                else
                {
                    // for first point use the direction of the first path segment
                    newNormal = normalVector;
                }
            }
            else if (pathIndex == actualPathPositions.Length - 1)
            {
                if (isPathClosed)
                {
                    // first and last path points are the same point
                    var firstNormalVector = Vector3.Normalize(actualPathPositions[1] - actualPathPositions[0]);
                    // prevNormalVector holds the direction of the last segment here, because it is
                    // updated only at the end of each iteration.
                    newNormal = (prevNormalVector + firstNormalVector) * 0.5f;
                }
                else
                {
                    newNormal = prevNormalVector;
                }
            }
            else
            {
                // currentPathPosition was advanced to this point at the end of the previous
                // iteration, so nextPathPosition - currentPathPosition is the outgoing segment. A
                // 90-degree turn from +X to +Z gives newNormal (0.5, 0, 0.5). It is not normalized
                // here, which only scales the cross products below.
                nextPathPosition = actualPathPositions[pathIndex + 1];
                normalVector = Vector3.Normalize(nextPathPosition - currentPathPosition);
                newNormal = (prevNormalVector + normalVector) * 0.5f;
            }


            // Correct perpendicular vectors so that they are as close as possible to the previous vectors

            normalVectorX = Vector3.Cross(normalVectorY, newNormal);

            // X is rebuilt from the previous ring's Y and the new direction, then Y from the new
            // direction and X. This way the frame turns as little as possible between rings and
            // the tube does not twist. When the previous Y is nearly parallel to the new direction
            // the cross product vanishes, and a fresh perpendicular pair is taken instead, which
            // may rotate the ring.
            if (normalVectorX.LengthSquared() > 0.000001)
            {
                normalVectorY = Vector3.Cross(newNormal, normalVectorX);
            }
            else
            {
                MathUtils.GetPerpendicularVectors(in newNormal, out normalVectorX, out normalVectorY);
            }

            normalVectorX = Vector3.Normalize(normalVectorX);
            normalVectorY = Vector3.Normalize(normalVectorY);



            for (int i = 0; i < segments; i++)
            {
                float sinHoleIndex = sinArr[i];
                float cosHoleIndex = cosArr[i];

                // The ring point at angle 0 lies along -normalVectorY. The normal is the offset
                // from the path point, so it points away from the path.
                var holeShape = radius * (sinHoleIndex * normalVectorX - cosHoleIndex * normalVectorY);

                vertices.Add(currentPathPosition + holeShape);
                normals.Add(Vector3.Normalize(holeShape));

                if (textureCoordinates != null)
                {
                    if (pathPositionTextureCoordinates != null)
                    {
                        // pathPositionTextureCoordinates always sets texture coordinates only for actual path positions (not the duplicated point if path is closed)
                        var index = Math.Min(pathIndex, pathPositionTextureCoordinates.Length - 1);
                        textureCoordinates.Add(pathPositionTextureCoordinates[index]);
                    }
                    else
                    {
                        // U runs around the ring and V along the path. With 8 segments and 5
                        // rings, vertex 2 of ring 3 gets (0.25, 0.75).
                        textureCoordinates.Add(new Vector2(Convert.ToSingle(i) / segments, Convert.ToSingle(pathIndex) / (actualPathPositions.Length - 1)));
                    }
                }
            }

            if (textureCoordinates != null)
            {
                // add the first vertex again with texture coordinate = 1
                vertices.Add(vertices[vertices.Count - segments]);
                normals.Add(normals[normals.Count - segments]);

                // With per-point coordinates the seam copy gets the same coordinate as the rest of
                // its ring.
                if (pathPositionTextureCoordinates != null)
                {
                    var index = Math.Min(pathIndex, pathPositionTextureCoordinates.Length - 1);
                    textureCoordinates.Add(pathPositionTextureCoordinates[index]);
                }
                else
                {
                    textureCoordinates.Add(new Vector2(1.0f, Convert.ToSingle(pathIndex) / (actualPathPositions.Length - 1)));
                }
            }

            currentPathPosition = nextPathPosition;
            prevNormalVector = normalVector;
        }


        // Start cap
        if (isTubeClosed)
        {
            // The start cap fans from vertex 0 over the first ring's points; a ring of n points
            // needs n - 2 triangles.
            for (int i = 1; i < segments - 1; ++i)
            {
                indices.Add(0);
                indices.Add(i + 1);
                indices.Add(i);
            }
        }

        // currentPathIndicesIndex is the first vertex of the ring being joined, and
        // nextPathIndicesIndex the first vertex of the following ring.
        int currentPathIndicesIndex = 0;
        int nextPathIndicesIndex = segments;

        // Generate indices for the path tube strip
        if (textureCoordinates == null)
        {
            // case when there are no texture coordinates
            for (int i = 0; i < actualPathPositions.Length - 1; ++i)
            {
                var localCurrentPathIndicesIndex = currentPathIndicesIndex;
                var localNextPathIndicesIndex = nextPathIndicesIndex;

                for (int tubeIndex = 1; tubeIndex < segments; tubeIndex++)
                {
                    indices.Add(localCurrentPathIndicesIndex);
                    indices.Add(localCurrentPathIndicesIndex + 1);
                    indices.Add(localNextPathIndicesIndex);

                    indices.Add(localCurrentPathIndicesIndex + 1);
                    indices.Add(localNextPathIndicesIndex + 1);
                    indices.Add(localNextPathIndicesIndex);

                    localCurrentPathIndicesIndex++;
                    localNextPathIndicesIndex++;
                }

                // This closes the ring by joining its last point back to its first point,
                // currentPathIndicesIndex, on both rings.
                indices.Add(localCurrentPathIndicesIndex);
                indices.Add(currentPathIndicesIndex);
                indices.Add(localNextPathIndicesIndex);

                indices.Add(localNextPathIndicesIndex);
                indices.Add(currentPathIndicesIndex);
                indices.Add(nextPathIndicesIndex);

                currentPathIndicesIndex += segments;
                nextPathIndicesIndex += segments;
            }
        }
        else
        {
            // one vertex more is added for each ring when texture coordinates are generated
            nextPathIndicesIndex++;

            // case when texture coordinates are generated
            for (int i = 0; i < actualPathPositions.Length - 1; ++i)
            {
                var localCurrentPathIndicesIndex = currentPathIndicesIndex;
                var localNextPathIndicesIndex = nextPathIndicesIndex;

                for (int tubeIndex = 1; tubeIndex < segments; tubeIndex++)
                {
                    indices.Add(localCurrentPathIndicesIndex);
                    indices.Add(localCurrentPathIndicesIndex + 1);
                    indices.Add(localNextPathIndicesIndex);

                    indices.Add(localCurrentPathIndicesIndex + 1);
                    indices.Add(localNextPathIndicesIndex + 1);
                    indices.Add(localNextPathIndicesIndex);

                    localCurrentPathIndicesIndex++;
                    localNextPathIndicesIndex++;
                }

                // With texture coordinates each ring ends with its U = 1 seam copy. So
                // nextPathIndicesIndex - 1 is this ring's seam copy and nextPathIndicesIndex +
                // segments is the next ring's, and the closing quad uses them instead of the U = 0
                // first points. For segments 4, ring 0 is 0..4 and ring 1 is 5..9, and the closing
                // quad uses 3, 4, 8 and 9.
                indices.Add(localCurrentPathIndicesIndex);
                indices.Add(nextPathIndicesIndex - 1);
                indices.Add(localNextPathIndicesIndex);

                indices.Add(localNextPathIndicesIndex);
                indices.Add(nextPathIndicesIndex - 1);
                indices.Add(nextPathIndicesIndex + segments);

                currentPathIndicesIndex += segments + 1;
                nextPathIndicesIndex += segments + 1;
            }
        }

        // End cap
        if (isTubeClosed)
        {
            var lastVerticesPositions = vertices.Count - segments;

            for (int i = 1; i < segments - 1; ++i)
            {
                indices.Add(lastVerticesPositions);
                indices.Add(lastVerticesPositions + i);
                indices.Add(lastVerticesPositions + i + 1);
            }
        }

        var arrVertices = vertices.ToArray();
        var meshArray = PositionNormalTextureVertex.CreateArray(arrVertices, normals.ToArray(), textureCoordinates?.ToArray());
        var boundingBox = BoundingBox.FromPoints(arrVertices);

        var mesh = new StandardMesh(meshArray, indices.ToArray(), boundingBox, name);
        return mesh;
    }

    // Summary:
    //     Create a torus knot Mesh
    //
    //     Parameters:
    //   centerPosition:
    //     Position for the centre/center of the torus knot
    //
    //   p:
    //     Number of windings that modulate the distance from the center
    //
    //   q:
    //     Number of revolutions around the Z axis
    //
    //   radius1:
    //     First radius
    //
    //   radius2:
    //     Second radius
    //
    //   radius3:
    //     Radius of the tube
    //
    //   uSegmentsCount:
    //     Number of segments along the knot
    //
    //   vSegmentsCount:
    //     Number of segments around the tube
    //
    //   name:
    //     Mesh name
    //
    //
    // Returns:
    //     Newly created StandardMesh object
    public static StandardMesh CreateTorusKnotMesh(Vector3 centerPosition,
	                                               int p, int q,
	                                               float radius1, float radius2, float radius3,
                                                   int uSegmentsCount, int vSegmentsCount,
                                                   string? name = null)
    {
        Vector3[] tempVerticesArr;
        // One ring of vSegmentsCount points per step along the knot, without seam copies; no
        // texture coordinates are generated.
        var textVerticesArr = new Vector3[uSegmentsCount * vSegmentsCount];
        var verticesIndex = 0;


        for (int i = 0; i < uSegmentsCount; i++)
        {
            var position = GetVectorCurvature((float)i / (float)uSegmentsCount * 2f * MathF.PI, p, q, radius1, radius2);

            var nextU = (i + 1) * 2 * MathF.PI / uSegmentsCount;
            var secondPosition = GetVectorCurvature(nextU, p, q, radius1, radius2);
            // With radius2 set to 0 the point lies on the circle of radius radius1 in the XY
            // plane. normalVector points from that point to the knot point, and normalVector1 is
            // perpendicular to both normalVector and the step to the next knot point.
            var secondPositionProjection = GetVectorCurvature(nextU, p, q, radius1, 0); // position without the radius2 offset

            var firstLine = secondPosition - position;
            var secondLine = position - secondPositionProjection;

            var normalVector = Vector3.Normalize(secondLine);

            var from1To2CurvePosition = Vector3.Cross(firstLine, normalVector);

            var normalVector1 = Vector3.Normalize(from1To2CurvePosition);

            for (int j = 0; j < vSegmentsCount; j++)
            {
                var angle = (float)j / (float)vSegmentsCount * 2f * MathF.PI;

                (var angleViewX, var angleViewY) = MathF.SinCos(angle);


                var angleViewX1 = angleViewX * radius3;
                var angleViewY1 = angleViewY * radius3;
                var resultAngleViewX = angleViewX1 * normalVector1;
                var resultAngleViewY = angleViewY1 * normalVector;
                // Each ring point lies radius3 from the knot point, in the plane of normalVector1
                // and normalVector.
                var finalPos = resultAngleViewX + resultAngleViewY + position;

                textVerticesArr[verticesIndex] = finalPos + centerPosition;
                verticesIndex++;
            }
        }


        // Create triangle indices
        int textTrianglesIndiceCount = uSegmentsCount * vSegmentsCount * 6;
        var textTrianglesIndices = new int[textTrianglesIndiceCount];
        var offset = 0;

        for (int segment = 0; segment < uSegmentsCount; segment++)
        {
            var currVerticeIndex = 0;
            var nextVerticeIndex = 0;

            for (int vlevel = 0; vlevel < vSegmentsCount - 1; vlevel++)
            {
                currVerticeIndex = segment * vSegmentsCount + vlevel;
                // The modulo joins the last ring back to ring 0.
                nextVerticeIndex = ((segment + 1) % uSegmentsCount) * vSegmentsCount + vlevel;

                textTrianglesIndices[offset + 0] = currVerticeIndex;
                textTrianglesIndices[offset + 1] = currVerticeIndex + 1;
                textTrianglesIndices[offset + 2] = nextVerticeIndex;
                textTrianglesIndices[offset + 3] = nextVerticeIndex;
                textTrianglesIndices[offset + 4] = currVerticeIndex + 1;
                textTrianglesIndices[offset + 5] = nextVerticeIndex + 1;
                offset += 6;
            }

            // After the inner loop currVerticeIndex is the ring's second-to-last point, so
            // currVerticeIndex - vSegmentsCount + 2 is its first point and currVerticeIndex + 1
            // its last; the same holds for nextVerticeIndex. These six indices close the tube
            // around its cross-section. The formulas need vSegmentsCount of at least 2.
            textTrianglesIndices[offset + 0] = currVerticeIndex - vSegmentsCount + 2;
            textTrianglesIndices[offset + 1] = nextVerticeIndex + 1;
            textTrianglesIndices[offset + 2] = currVerticeIndex + 1;
            textTrianglesIndices[offset + 3] = currVerticeIndex - vSegmentsCount + 2;
            textTrianglesIndices[offset + 4] = nextVerticeIndex - vSegmentsCount + 2;
            textTrianglesIndices[offset + 5] = nextVerticeIndex + 1;
            offset += 6;
        }

        tempVerticesArr = MeshUtils.CalculateNormals(textVerticesArr, textTrianglesIndices, normalize: true);
        var localVerticesArray = PositionNormalTextureVertex.CreateArray(textVerticesArr, tempVerticesArr, null);
        var boundingBox = BoundingBox.FromPoints(textVerticesArr);

        var mesh = new StandardMesh(localVerticesArray, textTrianglesIndices, boundingBox, name);
        return mesh;
    }

    /// <summary>
    /// A (p, q) torus knot point: it lies radius1 + radius2 * cos(p * u) from the Z axis at angle q
    /// * u, at height -radius2 * sin(p * u). For u = 0 this is (radius1 + radius2, 0, 0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static Vector3 GetVectorCurvature(float u, float p, float q, float radius1, float radius2)
    {
        (var p_sin, var p_cos) = MathF.SinCos(p * u);
        (var q_sin, var q_cos) = MathF.SinCos(q * u);

        var t3 = radius1 + radius2 * p_cos;

        return new Vector3(t3 * q_cos, t3 * q_sin, radius2 * -(p_sin));
    }


    // Summary:
    //     Returns a cached mesh from the scene that represents a fullscreen quad.
    //     If the scene does not contain a cached mesh, the mesh will first be created.
    public static TriangleMesh<PositionTextureVertex> GetSharedFullScreenQuad(Scene scene)
    {
        var sharedMesh = scene.GetCachedObject<TriangleMesh<PositionTextureVertex>>(fullScreenQuadSharedMeshName);

        if (sharedMesh == null)
        {
            // The shared quad uses counter-clockwise front faces.
            sharedMesh = CreateFullScreenQuad(true, fullScreenQuadSharedMeshName);
            sharedMesh.LockMesh();

            scene.CacheObject(fullScreenQuadSharedMeshName, sharedMesh);
        }
        else if (sharedMesh.IsDisposed)
        {
            throw new InvalidOperationException("Shared full screen quad mesh was disposed before the Scene was disposed.");
        }

        return sharedMesh;
    }


    // Summary:
    //     Create a quad with positions and texture coordinates that covers the whole screen (from -1 to 1 in normalized device coordinates).
    //
    // Parameters:
    //   isFrontCounterClockwise:
    //     If set to true, the front-faces have counter-clockwise triangle winding
    //
    //
    // Returns:
    //     Newly created mesh
    public static TriangleMesh<PositionTextureVertex> CreateFullScreenQuad(bool isFrontCounterClockwise = true, string? name = "FullScreenQuad")
    {
        // -1..1 on both axes covers the whole clip space.
        return CreateViewportQuad(-1, -1, 1, 1, isFrontCounterClockwise, name);
    }

    public static TriangleMesh<PositionTextureVertex> CreateViewportQuad(Vector2 viewportOffset, Vector2 viewportSize, bool isFrontCounterClockwise = true, string? name = "ViewportQuad")
    {
        // viewportOffset and viewportSize are fractions of the viewport with Y growing downward,
        // and they map to normalized device coordinates with Y up. Offset (0.5, 0) with size (0.5,
        // 0.5) gives x 0..1 and y 0..1, the upper-right quarter.
        return CreateViewportQuad(viewportOffset.X * 2 - 1,
                                  1 - (viewportOffset.Y + viewportSize.Y) * 2,
                                  (viewportOffset.X + viewportSize.X) * 2 - 1,
                                  1 - viewportOffset.Y * 2,
                                  isFrontCounterClockwise,
                                  name);
    }

    public static TriangleMesh<PositionTextureVertex> CreateViewportQuad(float x1, float y1, float x2, float y2, bool isFrontCounterClockwise = true, string? name = null)
    {
        // V is 1 at y1 and 0 at y2, so with y1 < y2 the texture's top row lands at the top of the
        // quad.
        PositionTextureVertex[] verticesArray = new PositionTextureVertex[]
                                                {
                                                    new PositionTextureVertex(x1, y1, 0, 0, 1),
                                                    new PositionTextureVertex(x1, y2, 0, 0, 0),
                                                    new PositionTextureVertex(x2, y2, 0, 1, 0),
                                                    new PositionTextureVertex(x2, y1, 0, 1, 1),
                                                };

        int[] triangleIndices;

        // With x1 < x2 and y1 < y2, (0, 2, 1) is bottom-left, top-right, top-left, which is
        // counter-clockwise; the other list is clockwise.
        if (isFrontCounterClockwise)
        {
            triangleIndices = new int[] { 0, 2, 1, 0, 3, 2 };
        }
        else
        {
            triangleIndices = new int[] { 0, 1, 2, 0, 2, 3 };
        }


        // Min and max are taken so that corners given in reverse still produce a valid box.
        var boundingBox = new BoundingBox(new Vector3(Math.Min(x1, x2), Math.Min(y1, y2), 0), new Vector3(Math.Max(x1, x2), Math.Max(y1, y2), 0));
        var triangleMesh = new TriangleMesh<PositionTextureVertex>(verticesArray, triangleIndices, boundingBox, name);

        return triangleMesh;
    }


    // Summary:
    //     Creates a mesh with hash symbol (#).
    public static StandardMesh CreateLogoHashSymbolMesh(Vector3 centerPosition, float size = 100f)
    {
        // Bar thickness and offset are fractions of size: 100 gives bars 16 thick and 20 from the
        // edge, extruded by one bar thickness along +Y.
        var barThickness = size * 0.16f;
        var barOffset = size * 0.2f;


        return CreateHashSymbolMesh(centerPosition, new Vector3(0, 0, -1), // shape Y vector
                                    new Vector3(0, barThickness, 0), // extrude vector
                                    size, barThickness, barOffset, "SharpEngineHashSymbolMesh");
    }


    // Summary:
    //     Creates a mesh with hash symbol (#).
    public static StandardMesh CreateHashSymbolMesh(Vector3 centerPosition, Vector3 shapeYVector, Vector3 extrudeVector,
                                                    float size, float barThickness, float barOffset,
                                                    string? name = null)
    {
        var polygons = CreateHashSymbolPolygons(size, barThickness, barOffset);

        var triangulator = new Triangulator(polygons, true, true);
        triangulator.Triangulate(out var positions, out var triangleIndices);

        if (name == null)
            name = "HashSymbolMesh";

        // A near-zero extrusion gives a flat mesh in the XZ plane at Y = 0 with normal +Y, where
        // the 2D y maps to -Z. centerPosition is not applied in this branch, and the texture
        // coordinates are zero.
        if (extrudeVector.LengthSquared() < 0.000001)
        {
            // if extrudeVector is zero (or very small) then create a flat mesh

            var verticesCount = positions.Count;
            var vertices = new PositionNormalTextureVertex[verticesCount];
            for (int i = 0; i < verticesCount; i++)
            {
                // vertices on ZX flat with normal (0, 1, 0)
                var position = positions[i];
                vertices[i] = new PositionNormalTextureVertex(new Vector3(position.X, 0, -position.Y),
                                                              new Vector3(0, 1, 0),
                                                              Vector2.Zero);
            }

            return new StandardMesh(vertices, triangleIndices.ToArray(), name);
        }
        else
        {
            // modelOffset moves the bottom face half an extrusion back, so the slab is centred on
            // centerPosition along extrudeVector.
            var mesh = CreateExtrudedMesh(positions.ToArray(), triangleIndices.ToArray(), isSmooth: false, flipNormals: false,
                                          modelOffset: centerPosition - extrudeVector * 0.5f,
                                          extrudeVector, new Vector3(1, 0, 0), shapeYVector, MeshFactory.ExtrudeTextureCoordinatesGenerationType.Cylindrical,
                                          isYAxisUp: true, true, true,
                                          name: name);

            return mesh;
        }
    }

    private static Vector2[][] CreateHashSymbolPolygons(float size, float barThickness, float barOffset)
    {
        // The outline has 1 + 7 + 7 + 7 + 6 = 28 points. The last side skips its final step,
        // because that point would repeat the start point.
        var points = new Vector2[28];
        // length of the part of the bar between the crossing bars
        var increasedSize = size - 2 * (barOffset + barThickness);


        var direction = new Vector2(1, 0);
        var rotPerpendiconly = new Vector2(0, 1);


        // For size 100, bar thickness 16 and offset 20, increasedSize is 100 - 72 = 28. The
        // outline starts at (-30, -50) and then goes to (-14, -50), (-14, -30), (14, -30), (14,
        // -50), (30, -50), (30, -30), (50, -30).
        var startPoint = new Vector2(barOffset - size * 0.5f, size * -0.5f);
        int pointIndex = 0;
        points[pointIndex++] = startPoint;


        for (int i = 0; i < 4; ++i)
        {
            // add points for one side of the shape
            startPoint += direction * barThickness;
            points[pointIndex++] = startPoint;

            startPoint += rotPerpendiconly * barOffset;
            points[pointIndex++] = startPoint;

            startPoint += direction * increasedSize;
            points[pointIndex++] = startPoint;

            startPoint -= rotPerpendiconly * barOffset;
            points[pointIndex++] = startPoint;

            startPoint += direction * barThickness;
            points[pointIndex++] = startPoint;

            startPoint += rotPerpendiconly * barOffset;
            points[pointIndex++] = startPoint;

            if (pointIndex < 28)
            {
                startPoint += direction * barOffset;
                points[pointIndex++] = startPoint;
            }


            // Rotate to next side
            direction = rotPerpendiconly;
            // Both vectors turn a quarter turn counter-clockwise, so the outline runs
            // counter-clockwise with Y up.
            rotPerpendiconly = new Vector2(-rotPerpendiconly.Y, rotPerpendiconly.X);
        }


        // the hole in the center
        var innerSquare = new Vector2[4];
        // The hole is the square between the four bars, from -14 to 14 on both axes for the
        // example sizes. Its points are listed in the opposite winding to the outline.
        var pos = barOffset + barThickness - size * 0.5f;
        innerSquare[0] = new Vector2(pos, pos);
        innerSquare[1] = new Vector2(pos, pos + increasedSize);
        innerSquare[2] = new Vector2(pos + increasedSize, pos + increasedSize);
        innerSquare[3] = new Vector2(pos + increasedSize, pos);


        return new Vector2[][] { points, innerSquare };

    }

    /// <summary>
    /// This returns a new array with the second and third index of every triangle swapped, which
    /// reverses its winding, and leaves the input array unchanged. The length must be a multiple of
    /// 3.
    /// </summary>
    internal static int[] ReverseTriangleIndices(in int[] triangleIndices)
    {
        var reversedTriangleIndices = new int[triangleIndices.Length];

        for (int i = 0; i < triangleIndices.Length; i += 3)
        {
            reversedTriangleIndices[i] = triangleIndices[i];
            reversedTriangleIndices[i + 1] = triangleIndices[i + 2];
            reversedTriangleIndices[i + 2] = triangleIndices[i + 1];
        }

        return reversedTriangleIndices;
    }
}
