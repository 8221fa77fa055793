using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// Provides various methods to perform hit testing.
///
/// Hit testing is performed with the methods
/// HitTest(Ray localRay, ...)
/// that use local ray to perform hit test on triangles lists made from positionsArray,
/// indexBufferArray parameters.
/// </summary>
public static class HitTester
{
    /// <summary>
    /// Performs a hit test with the specified localRay against the triangles specified with vertexBufferArray and indexBufferArray.
    /// </summary>
    /// <param name="localRay">Ray struct in local space of geometry specified with vertexBufferArray and indexBufferArray</param>
    /// <param name="vertexBufferArray">array of PositionNormalTexture vertices</param>
    /// <param name="indexBufferArray">array of triangle indices (3 indices per triangle)</param>
    /// <param name="hitOnlyFrontFacingTriangles">true to hit only front facing triangles (specified with counter-clockwise triangle index pattern)</param>
    /// <param name="startTriangleIndex">start triangle index (multiply by 3 when accessing indexBufferArray)</param>
    /// <param name="getOnlyNextHitTest">a boolean flag to specify if the method should return on first triangle hit or should find the closest hit with the ray origin</param>
    /// <param name="zeroTolerance">minimum determinant for the triangle to be hit (to filter out edge cases)</param>
    /// <returns>RayHitTestResult with information about the hit result or null if no triangle is hit</returns>
    /// <remarks>
    /// See WPF's positionFromPoint method for an example how to prepare local (in GeometryRenderObject space) space Ray.
    /// </remarks>
    public static RayHitTestResult? HitTest(in Ray localRay,
                                            PositionNormalTextureVertex[] vertexBufferArray,
                                            int[] indexBufferArray,
                                            bool hitOnlyFrontFacingTriangles,
                                            int startTriangleIndex,
                                            bool getOnlyNextHitTest,
                                            float zeroTolerance = 1e-7f)
    {
        if (indexBufferArray == null)
            return null;

        var startIndexBufferIndex = startTriangleIndex * 3;
        var indexBufferCount      = indexBufferArray.Length;
        var indexBufferIndexCount = indexBufferCount - startIndexBufferIndex;

        return HitTest(in localRay,
                       vertexBufferArray,
                       indexBufferArray,
                       startIndexBufferIndex,
                       indexBufferIndexCount,
                       hitOnlyFrontFacingTriangles,
                       getOnlyNextHitTest,
                       zeroTolerance);
    }

    /// <summary>
    /// Performs a hit test with the specified localRay against the triangles specified with vertexBufferArray and indexBufferArray.
    /// </summary>
    /// <param name="localRay">Ray struct in local space of geometry specified with vertexBufferArray and indexBufferArray</param>
    /// <param name="vertexBufferArray">array of PositionNormalTexture vertices</param>
    /// <param name="indexBufferArray">array of triangle indices (3 indices per triangle)</param>
    /// <param name="startTriangleIndicesIndex">start index in indexBufferArray (multiple of 3)</param>
    /// <param name="triangleIndicesCount">number of triangle indices in indexBufferArray (multiple of 3)</param>
    /// <param name="hitOnlyFrontFacingTriangles">true to hit only front facing triangles (specified with counter-clockwise triangle index pattern)</param>
    /// <param name="getOnlyNextHitTest">a boolean flag to specify if the method should return on first triangle hit or should find the closest hit with the ray origin</param>
    /// <param name="zeroTolerance">minimum determinant for the triangle to be hit (to filter out edge cases)</param>
    /// <returns>RayHitTestResult with information about the hit result or null if no triangle is hit</returns>
    /// <remarks>
    /// See WPF's positionFromPoint method for an example how to prepare local (in GeometryRenderObject space) space Ray.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static RayHitTestResult? HitTest(in Ray localRay,
                                            PositionNormalTextureVertex[] vertexBufferArray,
                                            int[] indexBufferArray,
                                            int startTriangleIndicesIndex, // multiple of 3 - start index in indexBufferArray
                                            int triangleIndicesCount,      // multiple of 3
                                            bool hitOnlyFrontFacingTriangles,
                                            bool getOnlyNextHitTest,
                                            float zeroTolerance = 1e-7f)
    {
        if (vertexBufferArray == null || indexBufferArray == null)
            return null;

        triangleIndicesCount -= triangleIndicesCount % 3; // triangleIndicesCount must be multiple of 3 - it must contain complete triangle indices


        if (startTriangleIndicesIndex >= indexBufferArray.Length)
            return null;

        if (startTriangleIndicesIndex + triangleIndicesCount > indexBufferArray.Length)
        {
            Log.Warn?.Write(typeof(SceneView).FullName, $"Start index {startTriangleIndicesIndex} + count {triangleIndicesCount} is bigger than index buffer length {indexBufferArray.Length}. Use index bufffer length for counting.");
            triangleIndicesCount = indexBufferArray.Length - startTriangleIndicesIndex;
        }

        if (!IsRayValid(in localRay))
            return null;

        float minDistance;

        var closestHitTriangleIndex = -1;

        var isBackFacing  = false;
        var rayDirection  = localRay.Direction; // Hold in stack because referencing arguments is slower
        var rayDirectionX = rayDirection.X;
        var rayDirectionY = rayDirection.Y;
        var rayDirectionZ = rayDirection.Z;

        minDistance = float.MaxValue;

        var verticesCount = vertexBufferArray.Length;

        var indexBufferIndexEnd = startTriangleIndicesIndex + triangleIndicesCount;

        for (int indexBufferIndex = startTriangleIndicesIndex; indexBufferIndex < indexBufferIndexEnd; indexBufferIndex += 3)
        {
            var index0 = indexBufferArray[indexBufferIndex];
            var index1 = indexBufferArray[indexBufferIndex + 1];
            var index2 = indexBufferArray[indexBufferIndex + 2];

            if (index0 >= verticesCount || index1 >= verticesCount || index2 >= verticesCount)
                continue;
                
            var p00 = vertexBufferArray[index0]; 
            var p01 = vertexBufferArray[index1].Position;
            var p02 = vertexBufferArray[index2].Position;

            #region General rule: when ray hits the triangle exactly on its edge, it may or may not hit

            // General rule: when ray hits the triangle exactly on its edge, it may or may not hit
            //
            // It does not hit the "edge" of a triangle, but as soon as it goes
            // beyond the edge, it hits the triangle:
            //
            //              |
            //              |   ray
            //              |
            //  anotherTrngl| hitTriangle
            //              |
            //              1-------------------2
            //              |                  /
            //              |                /
            //              |              /
            //              |            /
            //              |          /
            //              |        /
            //              |      /
            //              |    /
            //              |  /
            //              | /
            //              |/
            //              0
            //
            // Just for the record, the conditions used in this intersection
            // method are an improvement over the conditions of a method that
            // uses the traditional triple product of the edges and ray length.
            // The traditional method scales poorly with ray length and
            // produces something similar to this:

            // No ray hits here!
            //
            //  anotherTrngl     hitTriangle            ray
            //
            //              1-------------------2---------->
            //              |                  /
            //              |                /
            //              |              /
            //              |            /
            //              |          /
            //              |        /
            //              |      /
            //              |    /
            //              |  /
            //              | /
            //              |/
            //              0
            //
            // With the improved method, short and long rays are treated equally:
            // The intersection occurs when crossing the edge.

            // Improved method:
            //
            //  anotherTrngl    |    hitTriangle            ray
            //                  |
            //              1---|---------------2---------->
            //              |   |              /
            //              |   |            /
            //              |   |          /
            //              |   |        /
            //              |   |      /
            //              |   |    /
            //              |   |  /
            //              |   | /
            //              |   |/
            //              |   |
            //              0   |
            //                  |
            //                  |
            //              Hit test edge

            #endregion

            var d10x = p01.X - p00.Position.X;
            var d10y = p01.Y - p00.Position.Y;
            var d10z = p01.Z - p00.Position.Z;

            var d20x = p02.X - p00.Position.X;
            var d20y = p02.Y - p00.Position.Y;
            var d20z = p02.Z - p00.Position.Z;

            var c0x = rayDirectionY * d20z - rayDirectionZ * d20y;
            var c0y = rayDirectionZ * d20x - rayDirectionX * d20z;
            var c0z = rayDirectionX * d20y - rayDirectionY * d20x;
            var det = d10x * c0x + d10y * c0y + d10z * c0z;


            if (MathF.Abs(det) < zeroTolerance)
                continue;

            var invDet = 1.0f / det;

            var d00x = localRay.Position.X - p00.Position.X;
            var d00y = localRay.Position.Y - p00.Position.Y;
            var d00z = localRay.Position.Z - p00.Position.Z;

            float barycentricCoord1 = (d00x * c0x + d00y * c0y + d00z * c0z) * invDet;

            if (barycentricCoord1 is < 0f or > 1.0f)
                continue;

            var c2x = d00y * d10z - d00z * d10y;
            var c2y = d00z * d10x - d00x * d10z;
            var c2z = d00x * d10y - d00y * d10x;

            var barycentricCoord2 = (rayDirectionX * c2x + rayDirectionY * c2y + rayDirectionZ * c2z) * invDet;
            if (barycentricCoord2 < 0.0f || barycentricCoord1 + barycentricCoord2 > 1.0f)
                continue;

            var distance = (d20x * c2x + d20y * c2y + d20z * c2z) * invDet;

            if (distance <= 0 || (distance >= minDistance && !getOnlyNextHitTest))
                continue; // hit is behind another hit - skip this test result

            var p00x = p00.Position.X - p01.X;
            var p00y = p00.Position.Y - p01.Y;
            var p00z = p00.Position.Z - p01.Z;

            var p01x = p00.Position.X - p02.X;
            var p01y = p00.Position.Y - p02.Y;
            var p01z = p00.Position.Z - p02.Z;

            var normalX           = p00y * p01z - p00z * p01y;
            var normalY           = p00z * p01x - p00x * p01z;
            var normalZ           = p00x * p01y - p00y * p01x;
            var dotProductNormalX = normalX * rayDirectionX;
            var dotProductNormalY = normalY * rayDirectionY;
            var dotProductNormalZ = normalZ * rayDirectionZ;
            var dotProductNormal  = dotProductNormalX + dotProductNormalY + dotProductNormalZ;
            var isTriangleBackFacing = dotProductNormal > 0;

            if (hitOnlyFrontFacingTriangles && isTriangleBackFacing)
                continue; // hit was on back facing triangle

            // a valid new hit was found - store the new values

            // Save current hit info for next test results
            isBackFacing = isTriangleBackFacing;
            minDistance  = distance;

            closestHitTriangleIndex = (indexBufferIndex / 3);

            if (getOnlyNextHitTest)
                break; // stop testing other triangles
        }

        if (closestHitTriangleIndex != -1)
            return new RayHitTestResult(localRay.Position + localRay.Direction * minDistance, minDistance)
                   {
                       TriangleIndex = closestHitTriangleIndex,
                       IsBackFacing  = isBackFacing
                   };

        // no hit
        return null;
    }


    public static bool HasTriangleSameOrientation(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 rayDirection)
    {
        var edge2 = p1 - p2;
        var edge1 = p1 - p3;

        var resultVector     = Vector3.Cross(edge2, edge1);
        var dotProductResult = Vector3.Dot(resultVector, rayDirection); // cosine of angle between result and ray direction

        return (dotProductResult > 0); // if dotProductResult is positive -> we have a hit on front facing polygon
    }

    /// <summary>
    /// Performs a hit test with the specified localRay against the triangles specified with positionsArray and indexBufferArray.
    /// </summary>
    /// <param name="localRay">Ray struct in local space of geometry specified with positionsArray and indexBufferArray</param>
    /// <param name="positionsArray">array of Positions</param>
    /// <param name="indexBufferArray">array of triangle indices (3 indices per triangle)</param>
    /// <param name="hitOnlyFrontFacingTriangles">true to hit only front facing triangles (specified with counter-clockwise triangle index pattern)</param>
    /// <param name="startTriangleIndex">start triangle index (multiply by 3 when accessing indexBufferArray)</param>
    /// <param name="getOnlyNextHitTest">a boolean flag to specify if the method should return on first triangle hit or should find the closest hit with the ray origin</param>
    /// <param name="zeroTolerance">minimum determinant for the triangle to be hit (to filter out edge cases)</param>
    /// <returns>RayHitTestResult with information about the hit result or null if no triangle is hit</returns>
    /// <remarks>
    /// See WPF's positionFromPoint method for an example how to prepare local (in GeometryRenderObject space) space Ray.
    ///
    /// Optimized from source: https://en.wikipedia.org/wiki/M%C3%B6ller%E2%80%93Trumbore_intersection_algorithm
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static RayHitTestResult? HitTest(Ray localRay,
                                            Vector3[] positionsArray,
                                            int[] indexBufferArray,
                                            bool hitOnlyFrontFacingTriangles,
                                            int startTriangleIndex,
                                            bool getOnlyNextHitTest,
                                            float zeroTolerance = 1e-7f)
    {
        if (positionsArray == null || indexBufferArray == null)
            return null;

        var triangleIndicesCount = indexBufferArray.Length;
        triangleIndicesCount -= triangleIndicesCount % 3; // triangleIndicesCount must be multiple of 3 - it must contain complete triangle indices

        startTriangleIndex *= 3; // convert startTriangleIndex to index buffer index

        if (startTriangleIndex >= triangleIndicesCount)
            return null;

        float minDistance;

        var closestHitTriangleIndex = -1;

        var isBackFacing  = false;
        var rayDirectionX = localRay.Direction.X; // Hold in stack because referencing arguments is slower
        var rayDirectionY = localRay.Direction.Y;
        var rayDirectionZ = localRay.Direction.Z;

        minDistance = float.MaxValue;

        var verticesCount = positionsArray.Length;

        Vector3 p00;
        var     p01 = new Vector3();
        var     p02 = new Vector3();
        var     d10 = new Vector3();
        var     d20 = new Vector3();
        var     c0  = new Vector3();

        var d00       = new Vector3();
        var distanceN = new Vector3();

        for (int indexBufferIndex = startTriangleIndex; indexBufferIndex < triangleIndicesCount; indexBufferIndex += 3)
        {
            var index0 = indexBufferArray[indexBufferIndex];
            var index1 = indexBufferArray[indexBufferIndex + 1];
            var index2 = indexBufferArray[indexBufferIndex + 2];

            if (index0 >= verticesCount || index1 >= verticesCount || index2 >= verticesCount)
                continue;

            p00.X = positionsArray[index0].X;
            p00.Y = positionsArray[index0].Y;
            p00.Z = positionsArray[index0].Z;

            p01.X = positionsArray[index1].X;
            p01.Y = positionsArray[index1].Y;
            p01.Z = positionsArray[index1].Z;

            p02.X = positionsArray[index2].X;
            p02.Y = positionsArray[index2].Y;
            p02.Z = positionsArray[index2].Z;

            #region General rule: when ray hits the triangle exactly on its edge, it may or may not hit

            // General rule: when ray hits the triangle exactly on its edge, it may or may not hit
            //
            // It does not hit the "edge" of a triangle, but as soon as it goes
            // beyond the edge, it hits the triangle:
            //
            //              |
            //              |   ray
            //              |
            //  anotherTrngl| hitTriangle
            //              |
            //              1-------------------2
            //              |                  /
            //              |                /
            //              |              /
            //              |            /
            //              |          /
            //              |        /
            //              |      /
            //              |    /
            //              |  /
            //              | /
            //              |/
            //              0
            //
            // Just for the record, the conditions used in this intersection
            // method are an improvement over the conditions of a method that
            // uses the traditional triple product of the edges and ray length.
            // The traditional method scales poorly with ray length and
            // produces something similar to this:

            // No ray hits here!
            //
            //  anotherTrngl     hitTriangle            ray
            //
            //              1-------------------2---------->
            //              |                  /
            //              |                /
            //              |              /
            //              |            /
            //              |          /
            //              |        /
            //              |      /
            //              |    /
            //              |  /
            //              | /
            //              |/
            //              0
            //
            // With the improved method, short and long rays are treated equally:
            // The intersection occurs when crossing the edge.

            // Improved method:
            //
            //  anotherTrngl    |    hitTriangle            ray
            //                  |
            //              1---|---------------2---------->
            //              |   |              /
            //              |   |            /
            //              |   |          /
            //              |   |        /
            //              |   |      /
            //              |   |    /
            //              |   |  /
            //              |   | /
            //              |   |/
            //              |   |
            //              0   |
            //                  |
            //                  |
            //              Hit test edge

            #endregion
            
            // do not use Vector3.Subtract(p01, p00) and similar - they are slower
            d10.X = p01.X - p00.X;
            d10.Y = p01.Y - p00.Y;
            d10.Z = p01.Z - p00.Z;

            d20.X = p02.X - p00.X;
            d20.Y = p02.Y - p00.Y;
            d20.Z = p02.Z - p00.Z;

            c0.X = rayDirectionY * d20.Z - rayDirectionZ * d20.Y;
            c0.Y = rayDirectionZ * d20.X - rayDirectionX * d20.Z;
            c0.Z = rayDirectionX * d20.Y - rayDirectionY * d20.X;
            var det = Vector3.Dot(d10, c0); // same as d10.X * c0.X + d10.Y * c0.Y + d10.Z * c0.Z;


            if (MathF.Abs(det) < zeroTolerance)
                continue;

            var invDet = 1.0f / det;

            distanceN.X = localRay.Position.X - p00.X;
            distanceN.Y = localRay.Position.Y - p00.Y;
            distanceN.Z = localRay.Position.Z - p00.Z;

            float barycentricCoord1 = Vector3.Dot(distanceN, c0) * invDet; // same as (d00.X * c0.X + d00.Y * c0.Y + d00.Z * c0.Z) * invDet;

            if (barycentricCoord1 is < 0f or > 1.0f)
                continue;

            d00.X = distanceN.Y * d10.Z - distanceN.Z * d10.Y;
            d00.Y = distanceN.Z * d10.X - distanceN.X * d10.Z;
            d00.Z = distanceN.X * d10.Y - distanceN.Y * d10.X;

            var barycentricCoord2 = Vector3.Dot(localRay.Direction, d00) * invDet; // same as (rayDirectionX * d00.X + rayDirectionY * d00.Y + rayDirectionZ * d00.Z) * invDet;
            if (barycentricCoord2 < 0.0f || barycentricCoord1 + barycentricCoord2 > 1.0f)
                continue;

            var distance = Vector3.Dot(d20, d00) * invDet; // same as (d20.X * d00.X + d20.Y * d00.Y + d20.Z * d00.Z) * invDet;

            if (distance <= 0 || (distance >= minDistance && !getOnlyNextHitTest))
                continue; // hit is behind another hit - skip this test result



            var pp0 = p00;
            var pp1 = p01;
            var pp2 = p02;


            distanceN.X = pp0.X - pp1.X;
            distanceN.Y = pp0.Y - pp1.Y;
            distanceN.Z = pp0.Z - pp1.Z;

            d00.X = pp0.X - pp2.X;
            d00.Y = pp0.Y - pp2.Y;
            d00.Z = pp0.Z - pp2.Z;

            var pp00 = distanceN;
            var pp01 = d00;

            var normalX = pp00.Y * pp01.Z - pp00.Z * pp01.Y;
            var normalY = pp00.Z * pp01.X - pp00.X * pp01.Z;
            var normalZ = pp00.X * pp01.Y - pp00.Y * pp01.X;

            var dotProductNormalX = normalX * rayDirectionX;
            var dotProductNormalY = normalY * rayDirectionY;
            var dotProductNormalZ = normalZ * rayDirectionZ;
            var dotProductNormal = dotProductNormalX + dotProductNormalY + dotProductNormalZ;

            var isTriangleBackFacing = dotProductNormal > 0;

            if (hitOnlyFrontFacingTriangles && isTriangleBackFacing)
                continue; // hit was on back facing triangle

            // a valid new hit was found - store the new values

            // Save current hit info for next test results
            isBackFacing  = isTriangleBackFacing;
            minDistance   = distance;

            closestHitTriangleIndex = (indexBufferIndex / 3);

            if (getOnlyNextHitTest)
                break; // stop testing other triangles
        }

        if (closestHitTriangleIndex != -1)
            return new RayHitTestResult(localRay.Position + localRay.Direction * minDistance, minDistance)
                   {
                       TriangleIndex = closestHitTriangleIndex,
                       IsBackFacing = isBackFacing
                   };

        // no hit
        return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    internal static bool IsRayValid(in Ray ray)
    {
        // check if any value is NaN or Infinity
        var position = ray.Position.X;
        if (float.IsNaN(position) || float.IsInfinity(position))
            return false;

        position = ray.Position.Y;
        if (float.IsNaN(position) || float.IsInfinity(position))
            return false;

        position = ray.Position.Z;
        if (float.IsNaN(position) || float.IsInfinity(position))
            return false;

        var direction = ray.Direction.X;
        if (float.IsNaN(direction) || float.IsInfinity(direction))
            return false;

        direction = ray.Direction.Y;
        if (float.IsNaN(direction) || float.IsInfinity(direction))
            return false;

        direction = ray.Direction.Z;
        if (float.IsNaN(direction) || float.IsInfinity(direction))
            return false;

        // check if this is invalid ray where direction is all zeroes
        return !(MathUtils.IsZero(ray.Direction.X) && MathUtils.IsZero(ray.Direction.Y) && MathUtils.IsZero(ray.Direction.Z));
    }
}
