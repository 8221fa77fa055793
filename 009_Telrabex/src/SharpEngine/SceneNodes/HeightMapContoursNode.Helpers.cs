#nullable enable

using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.SceneNodes;

//
// HeightMapContoursNode.Helpers.cs
//
// Helpers that parse a HeightMapSurfaceNode mesh and produce contour lines.
//

public partial class HeightMapContoursNode
{
    /// <summary>
    /// Converts the provided normalized data height (from 0.0 to 1.0 where 0.0 is the lowest point and 1.0 is the highest point) to
    /// an absolute y-coordinate of the mesh (this is the value of <see cref="Telrabex.SharpEngine.Common.HitTestResult.HitPoint"/> Y value when we hit the terrain).
    /// </summary>
    public float ConvertDataToMeshHeightValue(float dataHeightValue)
    {
        // Calculate the minimal Y value of the HeightMap
        float minY = CenterPosition.Y - Size.Y * 0.5f;

        // Calculate the y coordinate by multiplying the normalized height with mountainSize.Y
        return dataHeightValue * Size.Y + minY;
    }


    /// <summary>
    /// Converts the provided mesh's y-coordinate (this is the value of <see cref="Telrabex.SharpEngine.Common.HitTestResult.HitPoint"/> Y value when we hit the terrain) to
    /// normalized data height value (from 0.0 to 1.0 where 0.0 is the lowest point and 1.0 is the highest point).
    /// </summary>
    public float ConvertMeshToDataHeightValue(float meshHeightValue)
    {
        // Calculate the minimal Y value of the HeightMap
        float minY = CenterPosition.Y - Size.Y * 0.5f;

        // This is the inverse of ConvertDataToMeshHeightValue. With CenterPosition.Y 0 and Size.Y
        // 100, minY is -50, so mesh Y -25 gives 0.25 and 0.25 converts back to -25.
        return (meshHeightValue - minY) / Size.Y;
    }


    /// <summary>
    /// Creates a single contour line for the specified height value.
    /// </summary>
    /// <param name="contourLineHeight">Height of the contour line (in data units or in absolute scene units, see isLineHeightInDataUnits)</param>
    /// <param name="contourOffset">A offset of the contour line so that it is a little bit above the terrain.</param>
    /// <param name="isLineHeightInDataUnits">If true, the provided contour line height is in data units (i.e. from 0.0 to 1.0).</param>
    /// <returns>Returns a list of vertex positions that represent the contour line.<br/>
    /// The positions are defined as follows: [0] line one start, [1] line one end, [2] line two start, [3] line two end...</returns>
    public List<Vector3>? CreateContourLine(float contourLineHeight, float contourOffset, bool isLineHeightInDataUnits = true)
    {
        Vector3[]? positions;
        PositionNormalTextureVertex[]? vertices;
        int[]? triangleIndices;
        float minY, maxY;

        // Uses the cached grid when present, otherwise the parent's mesh, otherwise a grid
        // generated from HeightData. minY and maxY are not needed here.
        GetPositionsAndTriangleIndices(out positions, out vertices, out triangleIndices, out minY, out maxY);

        // Example: 0.5 on a surface centred at Y 0 with Size.Y 100 becomes 0.
        if (isLineHeightInDataUnits)
            contourLineHeight = ConvertDataToMeshHeightValue(contourLineHeight);

        float[] contourLineHeights = new float[] { contourLineHeight };

        List<Vector3>[]? contourLines;

        // Vertices from a StandardMesh take precedence over plain positions. With neither, or
        // without indices, there is nothing to cut and null is returned.
        if (vertices != null && triangleIndices != null)
            contourLines = CreateContourLines(vertices, triangleIndices, contourLineHeights, contourOffset);
        else if (positions != null && triangleIndices != null)
            contourLines = CreateContourLines(positions, triangleIndices, contourLineHeights, contourOffset);
        else
            contourLines = null;

        // Element 0 is itself null when the level crosses no triangle.
        if (contourLines != null && contourLines.Length > 0)
            return contourLines[0];
        else
            return null;
    }


    /// <summary>
    /// Creates multiple contour lines for the specified height values.
    /// </summary>
    /// <param name="contourLineHeights">Heights of the contour lines (provide either absolute height in scene units or values between 0 and 1 when setting isLineHeightInDataUnits to true)</param>
    /// <param name="contourOffset">A offset of the contour line so that it is a little bit above the terrain.</param>
    /// <param name="isLineHeightInDataUnits">If true, the provided contour line height is in data units (i.e. from 0.0 to 1.0).</param>
    /// <returns>Returns a list of vertex positions that represent the contour line.<br/>
    /// The positions are defined as follows: [0] line one start, [1] line one end, [2] line two start, [3] line two end...</returns>
    public List<Vector3>[] CreateContourLines(float[] contourLineHeights, float contourOffset, bool isLineHeightInDataUnits = true)
    {
        Vector3[]? positions;
        PositionNormalTextureVertex[]? vertices;
        int[]? triangleIndices;
        float minY, maxY;

        GetPositionsAndTriangleIndices(out positions, out vertices, out triangleIndices, out minY, out maxY);

        // The values go into a new array, so the caller's heights are left unchanged.
        if (isLineHeightInDataUnits)
        {
            // Convert data height units (0 to 1) to mesh height units
            float minMeshY = CenterPosition.Y - Size.Y * 0.5f;
            float[] newValues = new float[contourLineHeights.Length];
            for (int i = 0; i < contourLineHeights.Length; i++)
            {
                newValues[i] = contourLineHeights[i] * Size.Y + minMeshY;
            }
            contourLineHeights = newValues;
        }


        List<Vector3>[]? contourLines;

        // Unlike the single-line overload, a missing mesh throws here instead of returning null.
        if (vertices != null && triangleIndices != null)
            contourLines = CreateContourLines(vertices, triangleIndices, contourLineHeights, contourOffset);
        else if (positions != null && triangleIndices != null)
            contourLines = CreateContourLines(positions, triangleIndices, contourLineHeights, contourOffset);
        else
            throw new Exception("Cannot get mesh positions, vertices or triangle indices.");

        // Entries for levels that cross no triangle are null.
        return contourLines;
    }

    /// <summary>
    /// Creates contour lines that follow the terrain surface at the provided contour line height.
    /// The lines are formed by cutting the triangles of the StandardMesh at the specified height.
    /// </summary>
    /// <param name="standardMesh">The standard mesh to generate contour lines from (it must contain vertices and triangle indices).</param>
    /// <param name="contourLineHeight">The height at which the cutting plane is placed (absolute mesh height).</param>
    /// <param name="contourOffset">A small vertical offset added to all resulting points so that the contour line is rendered on top of the terrain's surface (use something like 0.001 to prevent flickering).</param>
    /// <returns>Returns a list of vertex positions that represent the contour line or null if the mesh vertices or triangle indices are not available.<br/>
    /// The positions are defined as follows: [0] line one start, [1] line one end, [2] line two start, [3] line two end...</returns>
    public static List<Vector3>? CreateContourLine(StandardMesh standardMesh, float contourLineHeight, float contourOffset)
    {
        if (standardMesh.Vertices != null && standardMesh.TriangleIndices != null)
            return CreateContourLine(standardMesh.Vertices, standardMesh.TriangleIndices, contourLineHeight, contourOffset);
        else
            return null;
    }

    /// <summary>
    /// Creates multiple contour lines at different contour line heights that follow the terrain surface.
    /// </summary>
    /// <param name="standardMesh">The standard mesh to generate contour lines from (it must contain vertices and triangle indices).</param>
    /// <param name="contourLineHeights">The heights at each cutting plane is placed.</param>
    /// <param name="contourOffset">A small vertical offset added to all resulting points so that the contour line is rendered on top of the terrain's surface (use something like 0.001 to prevent flickering).</param>
    /// <returns>An array of strongly typed lists. Each list contains the vertex positions of contour line that represent the contour line at the desired height (as index in the provided contourLineHeights).<br/>
    /// The positions are defined as follows: [0] line one start, [1] line one end, [2] line two start, [3] line two end...<br/>
    /// If the mesh vertices or triangle indices are not available, an array with null items is returned.</returns>
    public static List<Vector3>[] CreateContourLines(StandardMesh standardMesh, float[] contourLineHeights, float contourOffset)
    {
        // The array has the same length as contourLineHeights so indices still match the requested
        // levels; every entry is null.
        if (standardMesh.Vertices != null && standardMesh.TriangleIndices != null)
            return CreateContourLines(standardMesh.Vertices, standardMesh.TriangleIndices, contourLineHeights, contourOffset);
        else
            return new List<Vector3>[contourLineHeights.Length];
    }


    /// <summary>
    /// Creates contour lines that follow the terrain surface at the provided contour line height.
    /// The lines are formed by cutting the triangles defined by the provided vertices and triangle indices at the specified height.
    /// </summary>
    /// <param name="vertices">Mesh vertices (each containing position, normal and texture coordinate)</param>
    /// <param name="triangleIndices">Mesh triangle indices</param>
    /// <param name="contourLineHeight">The height at which the cutting plane is placed (absolute mesh height).</param>
    /// <param name="contourOffset">A small vertical offset added to all resulting points so that the contour line is rendered on top of the terrain's surface (use something like 0.001 to prevent flickering).</param>
    /// <returns>Returns a list of vertex positions that represent the contour line.<br/>
    /// The positions are defined as follows: [0] line one start, [1] line one end, [2] line two start, [3] line two end...</returns>
    public static List<Vector3> CreateContourLine(PositionNormalTextureVertex[] vertices, int[] triangleIndices, float contourLineHeight, float contourOffset)
    {
        float[] contourLineHeights = new float[] { contourLineHeight };
        // Element 0 is null when the level crosses no triangle.
        return CreateContourLines(vertices, triangleIndices, contourLineHeights, contourOffset)[0];
    }

    /// <summary>
    /// Creates multiple contour lines at different contour line heights that follow the terrain surface.
    /// The lines are formed by cutting the triangles defined by the provided vertices and triangle indices at the specified heights.
    /// </summary>
    /// <param name="vertices">Mesh vertices (each containing position, normal and texture coordinate)</param>
    /// <param name="triangleIndices">Mesh triangle indices</param>
    /// <param name="contourLineHeights">The heights at each cutting plane is placed.</param>
    /// <param name="contourOffset">A small vertical offset added to all resulting points so that the contour line is rendered on top of the terrain's surface (use something like 0.001 to prevent flickering).</param>
    /// <returns>An array of strongly typed lists. Each list contains the vertex positions of contour line that represent the contour line at the desired height (as index in the provided contourLineHeights).<br/>
    /// The positions are defined as follows: [0] line one start, [1] line one end, [2] line two start, [3] line two end...</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static List<Vector3>[] CreateContourLines(PositionNormalTextureVertex[] vertices, int[] triangleIndices, float[] contourLineHeights, float contourOffset)
    {
        // These scratch buffers are reused for every triangle. The loop therefore allocates only
        // when a level gets its first segment or a list has to grow.
        int[] vertexIndices = new int[3];
        float[] yValues = new float[3];

        Vector3 contourOffsetVector = new Vector3(0, contourOffset, 0);

        int contourLinesCount = contourLineHeights.Length;
        int triangleIndicesCount = triangleIndices.Length;
        // Example: 10 indices give 9, so the trailing index is ignored.
        int trianglesCount = triangleIndicesCount - (triangleIndicesCount % 3); // get the number of items that do not belong to unfinished triangles (triangle needs 3 indices)

        // Each level has a reusable buffer that collects the crossing points of the current
        // triangle. It is cleared after every triangle that had a crossing.
        var startAndEndPositions = new List<Vector3>[contourLinesCount];
        for (int i = 0; i < contourLineHeights.Length; i++)
        {
            // Use 2 - this seems to be the most frequent value.
            startAndEndPositions[i] = new List<Vector3>(2);
        }

        // Lists are created lazily, so a level that never crosses the mesh stays null in the
        // result.
        List<Vector3>[] resultLines = new List<Vector3>[contourLinesCount];

        // t is the offset of each triangle's first index.
        for (int t = 0; t < trianglesCount; t += 3)
        {
            // First test if we cross any contour line height value (get line/triangle start and end points)
            for (int i = 0; i < 3; i++)
            {
                int index = triangleIndices[t + i];
                vertexIndices[i] = index;

                yValues[i] = vertices[index].Position.Y;
            }

            int startAndEndPositionsCount = 0;

            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < 3; i++)
            {
                // first check index pair 0-1, then 1-2 and 2-0
                int index1 = i;
                int index2 = (i + 1) % 3;

                float yValue1 = yValues[index1];
                float yValue2 = yValues[index2];

                // Ordering each edge by Y makes the interval test and the interpolation
                // independent of winding. Two triangles sharing an edge then compute the same
                // crossing point, so adjacent segments meet exactly.
                if (yValue2 < yValue1)
                {
                    // swap so that the first value is the lower one
                    float tempValue = yValue2;
                    yValue2 = yValue1;
                    yValue1 = tempValue;

                    int tempIndex = index2;
                    index2 = index1;
                    index1 = tempIndex;
                }

                for (int h = 0; h < contourLineHeights.Length; h++)
                {
                    float contourLineHeight = contourLineHeights[h];

                    // This is a half-open interval [lower, upper). For a triangle with vertex
                    // heights a ≤ b ≤ c, a level in [a, b) crosses edges ab and ac, a level in [b,
                    // c) crosses bc and ac, and any other level crosses none. So each level
                    // collects either 0 or 2 points per triangle. An edge with equal ends never
                    // matches, and a level equal to the highest vertex matches no edge.
                    if (contourLineHeight >= yValue1 && contourLineHeight < yValue2)
                    {
                        // found pair where one value is greater and other is lower value then contourLineHeight

                        float k = yValue2 - yValue1;

                        float normalizedLineX;
                        // Guards the division against a span below 1e-9; in that case the crossing
                        // takes the lower endpoint.
                        if (MathF.Abs(k) < 1e-9f)
                            normalizedLineX = 0;
                        else
                            normalizedLineX = (contourLineHeight - yValue1) / (yValue2 - yValue1);

                        // vertexIndices maps the local corner (0 to 2) back to the mesh vertex.
                        // After the swap, index1 is always the lower corner.
                        var point1 = vertices[vertexIndices[index1]].Position;
                        var point2 = vertices[vertexIndices[index2]].Position;
                        // Example: lower Y 2, upper Y 6 and level 3 give 0.25, a quarter of the
                        // way from the lower vertex to the upper one.
                        var resultPoint = point1 + normalizedLineX * (point2 - point1);

                        startAndEndPositions[h].Add(resultPoint);

                        startAndEndPositionsCount++;
                    }
                }
            }


            // We have the start and end points
            if (startAndEndPositionsCount != 0)
            {
                // Save the line only if we have both - start and the end points - and if they are not the same
                for (int h = 0; h < contourLinesCount; h++)
                {
                    var currentStartAndEndPositions = startAndEndPositions[h];

                    // Skips levels this triangle does not cross.
                    if (currentStartAndEndPositions.Count == 0)
                        continue;

                    var firstPosition  = currentStartAndEndPositions[0];
                    // Reading index 1 is backed by the half-open test above, because a crossed
                    // triangle always yields two points for that level.
                    var secondPosition = currentStartAndEndPositions[1];

                    // Equal points occur when the level passes exactly through the lowest vertex.
                    // Example: vertex Y values 2, 4, 6 at level 2, where edges 0-1 and 2-0 both
                    // return that vertex. The zero-length segment is dropped.
                    if (firstPosition != secondPosition) // Save only of the two points are not the same
                    {
                        var currentLinePositions = resultLines[h];
                        if (currentLinePositions == null) // First line for h-th contour line height
                        {
                            currentLinePositions = new List<Vector3>();
                            resultLines[h] = currentLinePositions;
                        }

                        // The offset is applied after the duplicate test, so it never changes
                        // which segments are kept.
                        currentLinePositions.Add(firstPosition  + contourOffsetVector);
                        currentLinePositions.Add(secondPosition + contourOffsetVector);
                    }

                    // Clear the start and end positions list
                    startAndEndPositions[h].Clear();
                }
            }
        }


        return resultLines;
    }


    /// <summary>
    /// Creates contour lines that follow the terrain surface at the provided contour line height.
    /// The lines are formed by cutting the triangles defined by the provided positions and triangle indices at the specified height.
    /// </summary>
    /// <param name="positions">Mesh positions</param>
    /// <param name="triangleIndices">Mesh triangle indices</param>
    /// <param name="contourLineHeight">The height at which the cutting plane is placed (absolute mesh height).</param>
    /// <param name="contourOffset">A small vertical offset added to all resulting points so that the contour line is rendered on top of the terrain's surface (use something like 0.001 to prevent flickering).</param>
    /// <returns>Returns a list of vertex positions that represent the contour line.<br/>
    /// The positions are defined as follows: [0] line one start, [1] line one end, [2] line two start, [3] line two end...</returns>
    public static List<Vector3> CreateContourLine(Vector3[] positions, int[] triangleIndices, float contourLineHeight, float contourOffset)
    {
        float[] contourLineHeights = new float[] { contourLineHeight };
        return CreateContourLines(positions, triangleIndices, contourLineHeights, contourOffset)[0];
    }

    /// <summary>
    /// Creates multiple contour lines at different contour line heights that follow the terrain surface.
    /// The lines are formed by cutting the triangles defined by the provided positions and triangle indices at the specified heights.
    /// </summary>
    /// <param name="positions">Mesh positions</param>
    /// <param name="triangleIndices">Mesh triangle indices</param>
    /// <param name="contourLineHeights">The heights at each cutting plane is placed (absolute mesh height).</param>
    /// <param name="contourOffset">A small vertical offset added to all resulting points so that the contour line is rendered on top of the terrain's surface (use something like 0.001 to prevent flickering).</param>
    /// <returns>An array of strongly typed lists. Each list contains the vertex positions of contour line that represent the contour line at the desired height (as index in the provided contourLineHeights).<br/>
    /// The positions are defined as follows: [0] line one start, [1] line one end, [2] line two start, [3] line two end...</returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static List<Vector3>[] CreateContourLines(Vector3[] positions, int[] triangleIndices, float[] contourLineHeights, float contourOffset)
    {
        // This is the same algorithm as the vertex overload above, reading Y from plain positions;
        // both must follow the same cutting rules.
        int[] vertexIndices = new int[3];
        float[] yValues = new float[3];

        Vector3 contourOffsetVector = new Vector3(0, contourOffset, 0);

        int contourLinesCount = contourLineHeights.Length;
        int triangleIndicesCount = triangleIndices.Length;
        int trianglesCount = triangleIndicesCount - (triangleIndicesCount % 3); // get the number of items that do not belong to unfinished triangles (triangle needs 3 indices)

        var startAndEndPositions = new List<Vector3>[contourLinesCount];
        for (int i = 0; i < contourLinesCount; i++)
        {
            // Use 2 - this seems to be the most frequent value.
            startAndEndPositions[i] = new List<Vector3>(2);
        }

        // Result items are created only when a line segment is added to them
        List<Vector3>[] resultLines = new List<Vector3>[contourLinesCount];

        for (int t = 0; t < trianglesCount; t += 3)
        {
            // First test if we cross any contour line height value (get line/triangle start and end points)
            for (int i = 0; i < 3; i++)
            {
                int index = triangleIndices[t + i];
                vertexIndices[i] = index;

                yValues[i] = positions[index].Y;
            }


            int startAndEndPositionsCount = 0;

            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < 3; i++)
            {
                // first check index pair 0-1, then 1-2 and 2-0
                int index1 = i;
                int index2 = (i + 1) % 3;

                float yValue1 = yValues[index1];
                float yValue2 = yValues[index2];

                if (yValue2 < yValue1)
                {
                    // swap so that the first value is the lower one
                    float tempValue = yValue2;
                    yValue2 = yValue1;
                    yValue1 = tempValue;

                    int tempIndex = index2;
                    index2 = index1;
                    index1 = tempIndex;
                }

                for (int h = 0; h < contourLineHeights.Length; h++)
                {
                    float contourLineHeight = contourLineHeights[h];

                    // Same half-open rule as the vertex overload: 0 or 2 crossings per triangle
                    // and level.
                    if (contourLineHeight >= yValue1 && contourLineHeight < yValue2)
                    {
                        // found pair where one value is greater and other is lower value then contourLineHeight

                        var currentStartAndEndPositions = startAndEndPositions[h];

                        float k = yValue2 - yValue1;

                        float normalizedLineX;
                        if (MathF.Abs(k) < 1e-9f)
                            normalizedLineX = 0;
                        else
                            normalizedLineX = (contourLineHeight - yValue1) / (yValue2 - yValue1);

                        var point1_0 = positions[vertexIndices[index1]];
                        var point2_1 = positions[vertexIndices[index2]];
                        var resultPoint = point1_0 + normalizedLineX * (point2_1 - point1_0);

                        currentStartAndEndPositions.Add(resultPoint);

                        startAndEndPositionsCount++;
                    }
                }
            }


            // We have the start and end points
            if (startAndEndPositionsCount != 0)
            {
                // Save the line only if we have both - start and the end points - and if they are not the same
                for (int h = 0; h < contourLinesCount; h++)
                {
                    var currentStartAndEndPositions = startAndEndPositions[h];

                    if (currentStartAndEndPositions.Count == 0)
                        continue;

                    var firstPosition = currentStartAndEndPositions[0];
                    var secondPosition = currentStartAndEndPositions[1];

                    if (firstPosition != secondPosition)
                    {
                        var currentLinePositions = resultLines[h];
                        if (currentLinePositions == null) // First line for h-th contour line height
                        {
                            currentLinePositions = new List<Vector3>();
                            resultLines[h] = currentLinePositions;
                        }

                        currentLinePositions.Add(firstPosition + contourOffsetVector);
                        currentLinePositions.Add(secondPosition + contourOffsetVector);
                    }

                    // Clear the start and end positions list
                    startAndEndPositions[h].Clear();
                }
            }
        }


        return resultLines;
    }


    /// <summary>
    /// Builds a regular grid centred on centerPosition, with x spanning size.X over dimX samples
    /// and z spanning size.Z over dimZ samples. Example: size.X 10 with dimX 11 gives xStep 1 and x
    /// from -5 to 5 around centre 0. minY and maxY come from the data itself, not from size.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void GetVerticesForHeightMap(Vector3 centerPosition, Vector3 size, float[,] heightData, out Vector3[] positions, out int[] triangleIndices, out float minY, out float maxY)
    {
        minY = float.PositiveInfinity;
        maxY = float.NegativeInfinity;

        int dimX = heightData.GetLength(0);
        int dimZ = heightData.GetLength(1);

        float x = centerPosition.X - 0.5f * size.X;
        float xStep = size.X / (dimX - 1);
        float height = size.Y;
        float z;
        float zStep = size.Z / (dimZ - 1);
        float normalizedY, y;
        // Data value 0 maps to the bottom of the box and 1 to the top. With centre Y 0 and size.Y
        // 100, the value 0.3 becomes -20.
        float minHeightScaleY = centerPosition.Y - (0.5f * size.Y);

        // Positions are row-major by X: sample heightData[i, j] lands at index i * dimZ + j, which
        // the triangle loop below relies on.
        positions = new Vector3[dimX * dimZ];
        int k = 0;
        for (int i = 0; i < dimX; i++)
        {
            // z restarts at the front edge for every X row.
            z = centerPosition.Z - 0.5f * size.Z;

            for (int j = 0; j < dimZ; j++)
            {
                normalizedY = heightData[i, j]; // get value form 0 to 1 (0 is the lowest height and 1 is the highest height)
                y = (normalizedY * height) + minHeightScaleY; // convert normalizedY value to concrete height value

                positions[k] = new Vector3(x, y, z);

                z += zStep;
                k++;

                maxY = Math.Max(maxY, y);
                minY = Math.Min(minY, y);
            }

            x += xStep;
        }

        // Create traingle indices
        triangleIndices = new int[6 * (dimX) * (dimZ)];


        // We create mesh that looks like
        //  _  _  _  _
        // | /| /| /|
        // |/_|/_|/_|
        // | /| /| /|
        // |/_|/_|/_|
        // Theses rectangles join positions (0,0), (0,1), (1, 0) and (1, 1) corresponding to the indexes in the triangleIndices array

        int k0 = 0;
        for (int i = 0; i < dimX - 1; i++)
        {
            // Variables used as indices in our height map 2D array.
            // These 2 values allow us to access the 4 values for height that form a rectangle.
            int x0 = i * (dimZ) + 0;
            // x0 and x1 are the first indices of rows i and i + 1; adding j or j + 1 picks a cell
            // corner.
            int x1 = (i + 1) * (dimZ) + 0;

            for (int j = 0; j < dimZ - 1; j++)
            {
                int y0 = j;
                int y1 = (j + 1);

                // Direction of some triangles (depending on i + j); Change vertex order to match the direction
                if (((i + j) % 2) == 1)
                {
                    // Odd cells split along the diagonal from (i, j+1) to (i+1, j), and even cells
                    // along (i, j) to (i+1, j+1), so diagonals alternate like a checkerboard. With
                    // dimZ 4, the even cell (0, 0) gives triangles 0, 1, 5 and 0, 5, 4.
                    triangleIndices[k0] = y0 + x0;
                    triangleIndices[k0 + 1] = y1 + x0;
                    triangleIndices[k0 + 2] = y0 + x1;

                    triangleIndices[k0 + 3] = y0 + x1;
                    triangleIndices[k0 + 4] = y1 + x0;
                    triangleIndices[k0 + 5] = y1 + x1;
                }
                else
                {
                    triangleIndices[k0] = y0 + x0;
                    triangleIndices[k0 + 1] = y1 + x0;
                    triangleIndices[k0 + 2] = y1 + x1;

                    triangleIndices[k0 + 3] = y0 + x0;
                    triangleIndices[k0 + 4] = y1 + x1;
                    triangleIndices[k0 + 5] = y0 + x1;
                }


                // Six indices per cell, which make two triangles.
                k0 += 6;
            }
        }
    }
}
