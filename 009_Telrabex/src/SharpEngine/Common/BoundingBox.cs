#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Common;

#region BoundingBox

/// <summary>
/// BoundingBox defines a measurement volume parallel to X, Y and Z axis.
/// It can either be created by specifying Minimum and Maximum vectors or with methods that can construct the BoundingBox from other entities.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct BoundingBox : IEquatable<BoundingBox>, IFormattable
{
    /// <summary>
    /// Minimum vector
    /// </summary>
    public Vector3 Minimum;

    /// <summary>
    /// Maximum vector
    /// </summary>
    public Vector3 Maximum;

    /// <summary>
    /// Gets an Undefined BoundingBox.
    /// Read more: BoundingBox.IsUndefined property.
    /// </summary>
    public static BoundingBox Undefined => new BoundingBox();

    /// <summary>
    /// Returns true if the BoundingBox is undefined.
    /// The undefined bounding box is defined with Minimum and Maximum with float.NaN values.
    /// Undefined bounding boxes usually are not use for any calculations.
    /// </summary>
    public bool IsUndefined => float.IsNaN(Minimum.X) && float.IsNaN(Maximum.X);

    /// <summary>
    /// Returns true if BoundingBox size is zero.
    /// </summary>
    public bool IsZeroSize => MathUtils.IsZero(Maximum.X - Minimum.X) && MathUtils.IsZero(Maximum.Y - Minimum.Y) && MathUtils.IsZero(Maximum.Z - Minimum.Z);


    /// <summary>
    /// Gets the X size of the bounding box (from Minimum.X to Maximum.X).
    /// </summary>
    public float SizeX => Maximum.X - Minimum.X;

    /// <summary>
    /// Gets the Y size of the bounding box (from Minimum.Y to Maximum.Y).
    /// </summary>
    public float SizeY => Maximum.Y - Minimum.Y;

    /// <summary>
    /// Gets the Z size of the bounding box (from Minimum.Z to Maximum.Z).
    /// </summary>
    public float SizeZ => Maximum.Z - Minimum.Z;


    /// <summary>
    /// Initializes a new BoundingBox with Undefined values
    /// </summary>
    public BoundingBox()
    {
        Minimum = new Vector3(float.NaN, float.NaN, float.NaN);
        Maximum = new Vector3(float.NaN, float.NaN, float.NaN);
    }

    /// <summary>
    /// Initializes a new BoundingBox with specified Minimum and Maximum vectors
    /// </summary>
    public BoundingBox(Vector3 minimum, Vector3 maximum)
    {
        Minimum = minimum;
        Maximum = maximum;
    }


    /// <summary>
    /// Converts the specified centerPosition and size to BoundingBox.
    /// </summary>
    /// <param name="centerPosition">bounding box center position</param>
    /// <param name="size">bounding box size</param>
    public static BoundingBox FromCenterAndSize(in Vector3 centerPosition, in Vector3 size)
    {
        return new BoundingBox(new Vector3(centerPosition.X - 0.5f * size.X,
                                           centerPosition.Y - size.Y * 0.5f,
                                           centerPosition.Z - 0.5f * size.Z),
                               new Vector3(centerPosition.X + 0.5f * size.X,
                                           centerPosition.Y + size.Y * 0.5f,
                                           centerPosition.Z + 0.5f * size.Z));
    }

    /// <summary>
    /// Converts the specified centerPosition and radius of a bounding sphere into an axis aligned bounding BoundingBox.
    /// </summary>
    /// <param name="centerPosition">bounding sphere center position</param>
    /// <param name="radius">bounding sphere radius</param>
    public static BoundingBox FromSphere(Vector3 centerPosition, float radius)
    {
        return new BoundingBox(new Vector3(centerPosition.X - radius, centerPosition.Y - radius, centerPosition.Z - radius),
                               new Vector3(centerPosition.X + radius, centerPosition.Y + radius, centerPosition.Z + radius));
    }

    /// <summary>
    /// Creates the smallest Boundingbox that contains all points in the specified list.
    /// </summary>
    /// <param name="points">List of vectors that are used to calculate the bounding box</param>
    public static BoundingBox FromPoints(Span<Vector3> points)
    {
        if (points.Length == 0)
            return Undefined;

        var min = points[0];
        var max = points[0];
        for (int i = 1; i < points.Length; i++)
        {
            var p = points[i];
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        return new BoundingBox(min, max);
    }

    /// <summary>
    /// Creates the smallest Boundingbox that contains all points in the specified list.
    /// </summary>
    /// <param name="points">List of vectors that are used to calculate the bounding box</param>
    /// <exception cref="ArgumentNullException">Thrown if points is null</exception>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static BoundingBox FromPoints(Vector3[] points)
    {
        if (points == null)
            throw new ArgumentNullException(nameof(points));

        if (points.Length == 0)
            return Undefined;

        var min = points[0];
        var max = points[0];
        for (int i = 1; i < points.Length; i++)
        {
            var p = points[i];
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        return new BoundingBox(min, max);
    }


    /// <summary>
    /// Creates the smallest Boundingbox that contains all points in the specified list.
    /// </summary>
    /// <param name="point1">first point</param>
    /// <param name="point2">second point</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static BoundingBox FromPoints(Vector3 point1, Vector3 point2)
    {
        var min = Vector3.Min(point1, point2);
        var max = Vector3.Max(point1, point2);

        return new BoundingBox(min, max);
    }



    /// <summary>
    /// Converts the specified vertices to BoundingBox
    /// </summary>
    /// <param name="vertices">vertices</param>
    public static BoundingBox FromVertices(PositionNormalTextureVertex[] vertices)
    {
        if (vertices == null)
            throw new ArgumentNullException(nameof(vertices));

        if (vertices.Length == 0)
            return Undefined;

        var min = vertices[0].Position;
        var max = vertices[0].Position;
        for (int i = 1; i < vertices.Length; i++)
        {
            var p = vertices[i].Position;
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        return new BoundingBox(min, max);
    }

    #region GetCorners
    /// <summary>
    /// Returns an array of 8 vectors that represent corners of this BoundingBox
    /// </summary>
    /// <returns>Array of 8 corner points</returns>
    public Vector3[] GetCorners()
    {
        var corners = new Vector3[8];
        GetCorners(corners);

        return corners;
    }

    /// <summary>
    /// Sets a Span of 8 vectors that represent corners of this BoundingBox
    /// </summary>
    /// <param name="corners">Span that will be set with 8 corner points</param>
    public void GetCorners(Span<Vector3> corners)
    {
        if (corners.Length < 8)
            throw new ArgumentOutOfRangeException(nameof(corners), "corners array must contain minimum 8 elements");

        corners[0] = new Vector3(Minimum.X, Maximum.Y, Maximum.Z);
        corners[1] = new Vector3(Maximum.X, Maximum.Y, Maximum.Z);

        corners[2] = new Vector3(Maximum.X, Minimum.Y, Maximum.Z);
        corners[3] = new Vector3(Minimum.X, Minimum.Y, Maximum.Z);

        corners[4] = new Vector3(Minimum.X, Maximum.Y, Minimum.Z);
        corners[5] = new Vector3(Maximum.X, Maximum.Y, Minimum.Z);

        corners[6] = new Vector3(Maximum.X, Minimum.Y, Minimum.Z);
        corners[7] = new Vector3(Minimum.X, Minimum.Y, Minimum.Z);
    }

    /// <summary>
    /// Sets the array of 8 vectors that represent corners of this BoundingBox
    /// </summary>
    /// <param name="corners">array that has to have minimum 8 entries and will be set with 8 corner points</param>
    public void GetCorners(Vector3[] corners)
    {
        if (corners.Length < 8)
            throw new ArgumentOutOfRangeException(nameof(corners), "corners array must contain minimum 8 elements");

        corners[0] = new Vector3(Minimum.X, Maximum.Y, Maximum.Z);
        corners[1] = new Vector3(Maximum.X, Maximum.Y, Maximum.Z);

        corners[2] = new Vector3(Maximum.X, Minimum.Y, Maximum.Z);
        corners[3] = new Vector3(Minimum.X, Minimum.Y, Maximum.Z);

        corners[4] = new Vector3(Minimum.X, Maximum.Y, Minimum.Z);
        corners[5] = new Vector3(Maximum.X, Maximum.Y, Minimum.Z);

        corners[6] = new Vector3(Maximum.X, Minimum.Y, Minimum.Z);
        corners[7] = new Vector3(Minimum.X, Minimum.Y, Minimum.Z);
    }
    #endregion

    #region Merge

    /// <summary>
    /// Returns a BoundingBox that represents a union of both specified boxes.
    /// </summary>
    /// <param name="value1">BoundingBox 1</param>
    /// <param name="value2">BoundingBox 2</param>
    /// <param name="result">OUT: merged BoundingBox</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Obsolete("Method with ref parameters are obsolete and will be removed in one of the future version. Use the method with the same name and with in parameter instead.")]
    public static void Merge(ref BoundingBox value1, ref BoundingBox value2, out BoundingBox result)
    {
        result.Minimum = Vector3.Min(value1.Minimum, value2.Minimum);
        result.Maximum = Vector3.Max(value1.Maximum, value2.Maximum);
    }

    /// <summary>
    /// Returns a BoundingBox that represents a union of both specified boxes.
    /// </summary>
    /// <param name="value1">BoundingBox 1</param>
    /// <param name="value2">BoundingBox 2</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static BoundingBox Merge(in BoundingBox value1, in BoundingBox value2)
    {
        return new BoundingBox(minimum: Vector3.Min(value1.Minimum, value2.Minimum),
                               maximum: Vector3.Max(value1.Maximum, value2.Maximum));
    }

    /// <summary>
    /// Changes this BoundingBox by including the specified boundingBoxToAdd in it.
    /// </summary>
    /// <param name="boundingBoxToAdd">Bounding box to add</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(in BoundingBox boundingBoxToAdd)
    {
        if (boundingBoxToAdd.IsUndefined)
            return;

        if (IsUndefined)
        {
            Minimum = boundingBoxToAdd.Minimum;
            Maximum = boundingBoxToAdd.Maximum;
            return;
        }

        Minimum = Vector3.Min(boundingBoxToAdd.Minimum, Minimum);
        Maximum = Vector3.Max(boundingBoxToAdd.Maximum, Maximum);
    }

    /// <summary>
    /// Changes this BoundingBox by including the specified positionToAdd in it
    /// </summary>
    /// <param name="positionToAdd">Position to add</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(Vector3 positionToAdd)
    {
        if (IsUndefined)
        {
            Minimum = positionToAdd;
            Maximum = positionToAdd;
            return;
        }

        var min = Minimum;
        if (positionToAdd.X < min.X) Minimum = new Vector3(positionToAdd.X, min.Y, min.Z);
        if (positionToAdd.Y < min.Y) Minimum = new Vector3(Minimum.X, positionToAdd.Y, min.Z);
        if (positionToAdd.Z < min.Z) Minimum = new Vector3(Minimum.X, Minimum.Y, positionToAdd.Z);

        var max = Maximum;
        if (positionToAdd.X > max.X) Maximum = new Vector3(positionToAdd.X, max.Y, max.Z);
        if (positionToAdd.Y > max.Y) Maximum = new Vector3(Maximum.X, positionToAdd.Y, max.Z);
        if (positionToAdd.Z > max.Z) Maximum = new Vector3(Maximum.X, Maximum.Y, positionToAdd.Z);
    }
    #endregion


    #region Transform

    /// <summary>
    /// Changes this BoundingBox by tranforming it with the specified transformation
    /// </summary>
    /// <param name="transformation">Transform to apply</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Transform(Transform transformation)
    {
        if (transformation == null || transformation.IsIdentity || IsUndefined)
            return;

        Transform(in transformation.transformMatrix);
    }


    /// <summary>
    /// OUT: Translates the SourceBoundingBox with the specified translate vector and returns the result in translated(Min,Max) parameters.
    /// </summary>
    /// <param name="translateVector">TranslateVector</param>
    /// <param name="minimum">OUT: translated minimum</param>
    /// <param name="maximum">OUT: translated maximum</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Obsolete("Method with ref parameters are obsolete and will be removed in one of the future version. Use the method with the same name and with in parameter instead.")]
    public void Translate(ref Vector3 translateVector, out Vector3 minimum, out Vector3 maximum)
    {
        minimum = Minimum + translateVector;
        maximum = Maximum + translateVector;
    }


    /// <summary>
    /// Translates the BoundingBox with the specified translate vector and returns new BoundingBox.
    /// </summary>
    /// <param name="translateVector">Vector that is used to translate the BoundingBox</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public BoundingBox Translate(in Vector3 translateVector)
    {
        return new BoundingBox(Minimum + translateVector, Maximum + translateVector);
    }


    /// <summary>
    /// OUT: Scales and then translates this boundingBox to create a transformed bounding box.
    /// </summary>
    /// <param name="matrix">Translate and scale Matrix</param>
    /// <param name="minimum">OUT: transformed minimum</param>
    /// <param name="maximum">OUT: transformed maximum</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [Obsolete("Method with ref parameters are obsolete and will be removed in one of the future version. Use the method with the same name and with in parameter instead.")]
    public void ScaleAndTranslate(ref Matrix4x4 matrix, out Vector3 minimum, out Vector3 maximum)
    {
        float m11 = Minimum.X, m21 = Minimum.Y, m31 = Minimum.Z;
        float tempNum1 = m11 * matrix.M11 + m21 * matrix.M21 + m31 * matrix.M31 + matrix.M41;
        float tempNum2 = m11 * matrix.M12 + m21 * matrix.M22 + m31 * matrix.M32 + matrix.M42;
        float tempNum3 = m11 * matrix.M13 + m21 * matrix.M23 + m31 * matrix.M33 + matrix.M43;

        float m12 = Maximum.X, m22 = Maximum.Y, m32 = Maximum.Z;
        float tempNum4 = m12 * matrix.M11 + m22 * matrix.M21 + m32 * matrix.M31 + matrix.M41;
        float tempNum5 = m12 * matrix.M12 + m22 * matrix.M22 + m32 * matrix.M32 + matrix.M42;
        float tempNum6 = m12 * matrix.M13 + m22 * matrix.M23 + m32 * matrix.M33 + matrix.M43;

        minimum = new Vector3(tempNum1 < tempNum4 ? tempNum1 : tempNum4, tempNum2 < tempNum5 ? tempNum2 : tempNum5, tempNum3 < tempNum6 ? tempNum3 : tempNum6);
        maximum = new Vector3(tempNum1 > tempNum4 ? tempNum1 : tempNum4, tempNum2 > tempNum5 ? tempNum2 : tempNum5, tempNum3 > tempNum6 ? tempNum3 : tempNum6);
    }


    /// <summary>
    /// Scales and then translates this boundingBox to create a transformed bounding box.
    /// </summary>
    /// <param name="matrix">Translate and scale Matrix</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public BoundingBox ScaleAndTranslate(in Matrix4x4 matrix)
    {
        float m11 = Minimum.X, m21 = Minimum.Y, m31 = Minimum.Z;
        float tempNum1 = m11 * matrix.M11 + m21 * matrix.M21 + m31 * matrix.M31 + matrix.M41;
        float tempNum2 = m11 * matrix.M12 + m21 * matrix.M22 + m31 * matrix.M32 + matrix.M42;
        float tempNum3 = m11 * matrix.M13 + m21 * matrix.M23 + m31 * matrix.M33 + matrix.M43;

        float m12 = Maximum.X, m22 = Maximum.Y, m32 = Maximum.Z;
        float tempNum4 = m12 * matrix.M11 + m22 * matrix.M21 + m32 * matrix.M31 + matrix.M41;
        float tempNum5 = m12 * matrix.M12 + m22 * matrix.M22 + m32 * matrix.M32 + matrix.M42;
        float tempNum6 = m12 * matrix.M13 + m22 * matrix.M23 + m32 * matrix.M33 + matrix.M43;

        var newMinimum = new Vector3(tempNum1 < tempNum4 ? tempNum1 : tempNum4, tempNum2 < tempNum5 ? tempNum2 : tempNum5, tempNum3 < tempNum6 ? tempNum3 : tempNum6);
        var newMaximum = new Vector3(tempNum1 > tempNum4 ? tempNum1 : tempNum4, tempNum2 > tempNum5 ? tempNum2 : tempNum5, tempNum3 > tempNum6 ? tempNum3 : tempNum6);

        return new BoundingBox(newMinimum, newMaximum);
    }


    /// <summary>
    /// OUT: Transforms all corners of the bounding box and find new corners that define a new bounding box around the transformed corner points.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    /// <param name="minimum">OUT: transformed minimum</param>
    /// <param name="maximum">OUT: transformed maximum</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    [Obsolete("Method with ref parameters are obsolete and will be removed in one of the future version. Use the method with the same name and with in parameter instead.")]
    public void TransformAllCorners(ref Matrix4x4 matrix, out Vector3 minimum, out Vector3 maximum)
    {
        Span<Vector3> boundingBoxCorners = stackalloc Vector3[8];

        float fromX = Minimum.X, fromY = Minimum.Y, fromZ = Minimum.Z, toX = Maximum.X, toY = Maximum.Y, toZ = Maximum.Z;

        boundingBoxCorners[0] = new Vector3(fromX, toY, toZ);
        boundingBoxCorners[1] = new Vector3(toX, toY, toZ);

        boundingBoxCorners[2] = new Vector3(toX, fromY, toZ);
        boundingBoxCorners[3] = new Vector3(fromX, fromY, toZ);

        boundingBoxCorners[4] = new Vector3(fromX, toY, fromZ);
        boundingBoxCorners[5] = new Vector3(toX, toY, fromZ);

        boundingBoxCorners[6] = new Vector3(toX, fromY, fromZ);
        boundingBoxCorners[7] = new Vector3(fromX, fromY, fromZ);

        float m11 = boundingBoxCorners[0].X, m12 = boundingBoxCorners[0].Y, m13 = boundingBoxCorners[0].Z;
        var tempNum1 = m11 * matrix.M11 + m12 * matrix.M21 + m13 * matrix.M31 + matrix.M41;
        var tempNum2 = m11 * matrix.M12 + m12 * matrix.M22 + m13 * matrix.M32 + matrix.M42;
        var tempNum3 = m11 * matrix.M13 + m12 * matrix.M23 + m13 * matrix.M33 + matrix.M43;

        var newMinArrayX = tempNum1;
        var newMaxArrayX = newMinArrayX;
        var newMinArrayY = tempNum2;
        var newMaxArrayY = newMinArrayY;
        var newMinArrayZ = tempNum3;
        var newMaxArrayZ = newMinArrayZ;

        for (int i = 1; i < boundingBoxCorners.Length; i++)
        {
            m11 = boundingBoxCorners[i].X; m12 = boundingBoxCorners[i].Y; m13 = boundingBoxCorners[i].Z;
            tempNum1 = m11 * matrix.M11 + m12 * matrix.M21 + m13 * matrix.M31 + matrix.M41;
            tempNum2 = m11 * matrix.M12 + m12 * matrix.M22 + m13 * matrix.M32 + matrix.M42;
            tempNum3 = m11 * matrix.M13 + m12 * matrix.M23 + m13 * matrix.M33 + matrix.M43;

            newMinArrayX = newMinArrayX < tempNum1 ? newMinArrayX : tempNum1;
            newMaxArrayX = newMaxArrayX > tempNum1 ? newMaxArrayX : tempNum1;
            newMinArrayY = newMinArrayY < tempNum2 ? newMinArrayY : tempNum2;
            newMaxArrayY = newMaxArrayY > tempNum2 ? newMaxArrayY : tempNum2;
            newMinArrayZ = newMinArrayZ < tempNum3 ? newMinArrayZ : tempNum3;
            newMaxArrayZ = newMaxArrayZ > tempNum3 ? newMaxArrayZ : tempNum3;
        }

        minimum = new Vector3(newMinArrayX, newMinArrayY, newMinArrayZ);
        maximum = new Vector3(newMaxArrayX, newMaxArrayY, newMaxArrayZ);
    }

    /// <summary>
    /// Transforms all corners of the bounding box and find new corners that define a new bounding box around the transformed corner points.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public BoundingBox TransformAllCorners(in Matrix4x4 matrix)
    {
        Span<Vector3> boundingBoxCorners = stackalloc Vector3[8];

        float fromX = Minimum.X, fromY = Minimum.Y, fromZ = Minimum.Z, toX = Maximum.X, toY = Maximum.Y, toZ = Maximum.Z;

        boundingBoxCorners[0] = new Vector3(fromX, toY, toZ);
        boundingBoxCorners[1] = new Vector3(toX, toY, toZ);

        boundingBoxCorners[2] = new Vector3(toX, fromY, toZ);
        boundingBoxCorners[3] = new Vector3(fromX, fromY, toZ);

        boundingBoxCorners[4] = new Vector3(fromX, toY, fromZ);
        boundingBoxCorners[5] = new Vector3(toX, toY, fromZ);

        boundingBoxCorners[6] = new Vector3(toX, fromY, fromZ);
        boundingBoxCorners[7] = new Vector3(fromX, fromY, fromZ);

        float m11 = boundingBoxCorners[0].X, m12 = boundingBoxCorners[0].Y, m13 = boundingBoxCorners[0].Z;
        var tempNum1 = m11 * matrix.M11 + m12 * matrix.M21 + m13 * matrix.M31 + matrix.M41;
        var tempNum2 = m11 * matrix.M12 + m12 * matrix.M22 + m13 * matrix.M32 + matrix.M42;
        var tempNum3 = m11 * matrix.M13 + m12 * matrix.M23 + m13 * matrix.M33 + matrix.M43;

        var newMinArrayX = tempNum1;
        var newMaxArrayX = newMinArrayX;
        var newMinArrayY = tempNum2;
        var newMaxArrayY = newMinArrayY;
        var newMinArrayZ = tempNum3;
        var newMaxArrayZ = newMinArrayZ;

        for (int i = 1; i < boundingBoxCorners.Length; i++)
        {
            m11 = boundingBoxCorners[i].X; m12 = boundingBoxCorners[i].Y; m13 = boundingBoxCorners[i].Z;
            tempNum1 = m11 * matrix.M11 + m12 * matrix.M21 + m13 * matrix.M31 + matrix.M41;
            tempNum2 = m11 * matrix.M12 + m12 * matrix.M22 + m13 * matrix.M32 + matrix.M42;
            tempNum3 = m11 * matrix.M13 + m12 * matrix.M23 + m13 * matrix.M33 + matrix.M43;

            newMinArrayX = newMinArrayX < tempNum1 ? newMinArrayX : tempNum1;
            newMaxArrayX = newMaxArrayX > tempNum1 ? newMaxArrayX : tempNum1;
            newMinArrayY = newMinArrayY < tempNum2 ? newMinArrayY : tempNum2;
            newMaxArrayY = newMaxArrayY > tempNum2 ? newMaxArrayY : tempNum2;
            newMinArrayZ = newMinArrayZ < tempNum3 ? newMinArrayZ : tempNum3;
            newMaxArrayZ = newMaxArrayZ > tempNum3 ? newMaxArrayZ : tempNum3;
        }

        var minimum = new Vector3(newMinArrayX, newMinArrayY, newMinArrayZ);
        var maximum = new Vector3(newMaxArrayX, newMaxArrayY, newMaxArrayZ);

        return new BoundingBox(minimum, maximum);
    }


    /// <summary>
    /// Transforms this BoundingBox with the specified matrix.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    public void Transform(in Matrix4x4 matrix)
    {
        if (matrix.M12 == 0F &&
            matrix.M13 == 0F &&
            matrix.M14 == 0F &&
            matrix.M21 == 0F &&
            matrix.M23 == 0F &&
            matrix.M24 == 0F &&
            matrix.M31 == 0F &&
            matrix.M32 == 0F &&
            matrix.M34 == 0F)
        {
            float m11 = Minimum.X, m22 = Minimum.Y, m33 = Minimum.Z;
            float tempNum1 = m11 * matrix.M11 + matrix.M41;
            float tempNum2 = m22 * matrix.M22 + matrix.M42;
            float tempNum3 = m33 * matrix.M33 + matrix.M43;

            float m12 = Maximum.X, m23 = Maximum.Y, m34 = Maximum.Z;
            float tempNum4 = m12 * matrix.M11 + matrix.M41;
            float tempNum5 = m23 * matrix.M22 + matrix.M42;
            float tempNum6 = m34 * matrix.M33 + matrix.M43;

            Minimum = new Vector3(tempNum1 < tempNum4 ? tempNum1 : tempNum4, tempNum2 < tempNum5 ? tempNum2 : tempNum5, tempNum3 < tempNum6 ? tempNum3 : tempNum6);
            Maximum = new Vector3(tempNum1 > tempNum4 ? tempNum1 : tempNum4, tempNum2 > tempNum5 ? tempNum2 : tempNum5, tempNum3 > tempNum6 ? tempNum3 : tempNum6);
        }
        else
        {
            var transformedBounds = TransformAllCorners(in matrix);
            Minimum = transformedBounds.Minimum;
            Maximum = transformedBounds.Maximum;
        }
    }

    /// <summary>
    /// Transform this BoundingBox with the specified matrix.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    /// <param name="transformedMin">OUT: transformed Minimum</param>
    /// <param name="transformedMax">OUT: transformed Maximum</param>
    [Obsolete("Method with ref parameters are obsolete and will be removed in one of the future version. Use the method with the same name and with in parameter and BoundingBox as out parameter.")]
    public void Transform(ref Matrix4x4 matrix,
                          out Vector3 transformedMin, out Vector3 transformedMax)
    {
        if (MathUtils.IsOnlyTranslateAndScaleMatrix(in matrix))
        {
            float m11 = Minimum.X, m22 = Minimum.Y, m33 = Minimum.Z;
            float tempNum1 = m11 * matrix.M11 + matrix.M41;
            float tempNum2 = m22 * matrix.M22 + matrix.M42;
            float tempNum3 = m33 * matrix.M33 + matrix.M43;

            float m12 = Maximum.X, m23 = Maximum.Y, m34 = Maximum.Z;
            float tempNum4 = m12 * matrix.M11 + matrix.M41;
            float tempNum5 = m23 * matrix.M22 + matrix.M42;
            float tempNum6 = m34 * matrix.M33 + matrix.M43;

            transformedMin = new Vector3(tempNum1 < tempNum4 ? tempNum1 : tempNum4,
                                         tempNum2 < tempNum5 ? tempNum2 : tempNum5,
                                         tempNum3 < tempNum6 ? tempNum3 : tempNum6);

            transformedMax = new Vector3(tempNum1 > tempNum4 ? tempNum1 : tempNum4,
                                         tempNum2 > tempNum5 ? tempNum2 : tempNum5,
                                         tempNum3 > tempNum6 ? tempNum3 : tempNum6);
        }
        else
        {
            TransformAllCorners(ref matrix, out transformedMin, out transformedMax);
        }
    }

    /// <summary>
    /// Transform this BoundingBox with the specified matrix.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    /// <param name="transformedBoundingBox">OUT: transformed BoundingBox</param>
    public void Transform(in Matrix4x4 matrix, out BoundingBox transformedBoundingBox)
    {
        if (MathUtils.IsOnlyTranslateAndScaleMatrix(in matrix))
        {
            float m11 = Minimum.X, m22 = Minimum.Y, m33 = Minimum.Z;
            float tempNum1 = m11 * matrix.M11 + matrix.M41;
            float tempNum2 = m22 * matrix.M22 + matrix.M42;
            float tempNum3 = m33 * matrix.M33 + matrix.M43;

            float m12 = Maximum.X, m23 = Maximum.Y, m34 = Maximum.Z;
            float tempNum4 = m12 * matrix.M11 + matrix.M41;
            float tempNum5 = m23 * matrix.M22 + matrix.M42;
            float tempNum6 = m34 * matrix.M33 + matrix.M43;

            var min = new Vector3(tempNum1 < tempNum4 ? tempNum1 : tempNum4,
                                     tempNum2 < tempNum5 ? tempNum2 : tempNum5,
                                     tempNum3 < tempNum6 ? tempNum3 : tempNum6);

            var max = new Vector3(tempNum1 > tempNum4 ? tempNum1 : tempNum4,
                                     tempNum2 > tempNum5 ? tempNum2 : tempNum5,
                                     tempNum3 > tempNum6 ? tempNum3 : tempNum6);

            transformedBoundingBox = new BoundingBox(min, max);
        }
        else
        {
            transformedBoundingBox = TransformAllCorners(in matrix);
        }
    }

    /// <summary>
    /// Transform this BoundingBox with the specified matrix.
    /// </summary>
    /// <param name="transformation">Transform</param>
    /// <param name="transformedMin">OUT: transformed Min vector</param>
    /// <param name="transformedMax">OUT: transformed Max vector</param>
    public void Transform(Transform transformation,
        out Vector3 transformedMin, out Vector3 transformedMax)
    {
        if (transformation == null || transformation.IsIdentity || IsUndefined)
        {
            transformedMin = Minimum;
            transformedMax = Maximum;
            return;
        }

        Transform(in transformation.transformMatrix, out BoundingBox transformedBoundingBox);

        transformedMin = transformedBoundingBox.Minimum;
        transformedMax = transformedBoundingBox.Maximum;
    }

    /// <summary>
    /// Transform this BoundingBox with the specified matrix.
    /// </summary>
    /// <param name="transformation">Transform</param>
    /// <param name="transformedBoundingBox">OUT: transformed BoundingBox</param>
    public void Transform(Transform transformation, out BoundingBox transformedBoundingBox)
    {
        if (transformation == null || transformation.IsIdentity || IsUndefined)
        {
            transformedBoundingBox = new BoundingBox(Minimum, Maximum);
            return;
        }

        Transform(in transformation.transformMatrix, out transformedBoundingBox);
    }

    #endregion

    /// <summary>
    /// Gets the center position of this BoundingBox
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector3 GetCenterPosition()
    {
        if(IsUndefined)
            return default;

        return new Vector3((Minimum.X + Maximum.X) * 0.5f,
                           (Minimum.Y + Maximum.Y) * 0.5f,
                           (Minimum.Z + Maximum.Z) * 0.5f);
    }


    /// <summary>
    /// Gets the size of this BoundingBox
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector3 GetSize()
    {
        if (IsUndefined)
            return default;

        return new Vector3(Maximum.X - Minimum.X,
                           Maximum.Y - Minimum.Y,
                           Maximum.Z - Minimum.Z);
    }


    /// <summary>
    /// Returns a diagonal length of this Boundingbox.
    /// This is a distance from the Minimum to the Maximum point.
    /// </summary>
    /// <returns>Diagonal length</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float GetDiagonalLength()
    {
        if (IsUndefined)
            return 0;

        var diffX = Maximum.X - Minimum.X;
        var diffY = Maximum.Y - Minimum.Y;
        var diffZ = Maximum.Z - Minimum.Z;

        return (float)Math.Sqrt(diffX * diffX + diffY * diffY + diffZ * diffZ);
    }

    #region Contains
    /// <summary>
    /// Returns true if the specified point is contained in this BoundingBox.
    /// </summary>
    /// <param name="point">3D point</param>
    public bool Contains(Vector3 point)
    {
        return Contains(point.X, point.Y, point.Z);
    }

    /// <summary>
    /// Returns true if the specified point is contained in this BoundingBox.
    /// </summary>
    /// <param name="x">x coordinate of the 3D point</param>
    /// <param name="y">y coordinate of the 3D point</param>
    /// <param name="z">z coordinate of the 3D point</param>
    public bool Contains(double x, double y, double z)
    {
        return !IsUndefined &&
               x >= Minimum.X && x <= Maximum.X &&
               y >= Minimum.Y && y <= Maximum.Y &&
               z >= Minimum.Z && z <= Maximum.Z;
    }

    /// <summary>
    /// Returns true if the specified BoundingBox is contained in this BoundingBox.
    /// </summary>
    /// <param name="boundingBox">BoundingBox that is checked if it is iside this BoundingBox</param>
    public bool Contains(BoundingBox boundingBox)
    {
        return !IsUndefined &&
               !boundingBox.IsUndefined &&
               Minimum.X <= boundingBox.Minimum.X &&
               Minimum.Y <= boundingBox.Minimum.Y &&
               Minimum.Z <= boundingBox.Minimum.Z &&
               Maximum.X >= boundingBox.Maximum.X &&
               Maximum.Y >= boundingBox.Maximum.Y &&
               Maximum.Z >= boundingBox.Maximum.Z;
    }

    /// <summary>
    /// Returns true if the specified BoundingBox intersects this BoundingBox.
    /// </summary>
    /// <param name="boundingBox">BoundingBox that is tested for intersections with this BoundingBox</param>
    public bool IntersectsWith(BoundingBox boundingBox)
    {
        return !IsUndefined &&
               !boundingBox.IsUndefined &&
               boundingBox.Minimum.X <= Maximum.X && boundingBox.Maximum.X >= Minimum.X &&
               boundingBox.Minimum.Y <= Maximum.Y && boundingBox.Maximum.Y >= Minimum.Y &&
               boundingBox.Minimum.Z <= Maximum.Z && boundingBox.Maximum.Z >= Minimum.Z;
    }
    #endregion

    #region Operators

    /// <summary>
    /// Returns a System.Boolean indicating whether two BoundingBox instances are equal.
    /// </summary>
    /// <param name="left">The first BoundingBox to compare.</param>
    /// <param name="right">The second BoundingBox to compare.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator ==(BoundingBox left, BoundingBox right)
    {
        return left.Equals(ref right);
    }

    /// <summary>
    /// Returns a System.Boolean indicating whether two BoundingBox instances are not equal.
    /// </summary>
    /// <param name="left">The first BoundingBox to compare.</param>
    /// <param name="right">The second BoundingBox to compare.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool operator !=(BoundingBox left, BoundingBox right)
    {
        return !left.Equals(ref right);
    }

    #endregion

    #region ToString
    /// <summary>
    /// Returns a System.String that represents the current BoundingBox.
    /// </summary>
    public override string ToString()
    {
        return string.Format(CultureInfo.CurrentCulture, "Minimum:{0} Maximum:{1}", Minimum.ToString(), Maximum.ToString());
    }

    /// <summary>
    /// Returns a System.String that represents the current BoundingBox.
    /// </summary>
    public string ToString(string format)
    {
        if (format == null)
            return ToString();

        return string.Format(CultureInfo.CurrentCulture, "Minimum:{0} Maximum:{1}",
                             Minimum.ToString(format, CultureInfo.CurrentCulture),
                             Maximum.ToString(format, CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Returns a System.String that represents the current BoundingBox.
    /// </summary>
    public string ToString(IFormatProvider formatProvider)
    {
        return string.Format(formatProvider, "Minimum:{0} Maximum:{1}", Minimum.ToString(), Maximum.ToString());
    }

    /// <summary>
    /// Returns a System.String that represents the current BoundingBox.
    /// </summary>
    public string ToString(string format, IFormatProvider formatProvider)
    {
        if (format == null)
            return formatProvider != null ? ToString(formatProvider) : ToString();

        return string.Format(formatProvider, "Minimum:{0} Maximum:{1}",
                             Minimum.ToString(format, formatProvider),
                             Maximum.ToString(format, formatProvider));
    }
    #endregion

    /// <summary>
    /// Returns the hash code for this instance.
    /// </summary>
    public override int GetHashCode()
    {
        return Minimum.GetHashCode() * 397 ^ Maximum.GetHashCode();
    }

    /// <summary>
    /// Determines whether the specified BoundingBox is equal to this instance.
    /// </summary>
    /// <param name="value">The BoundingBox to compare with this instance.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(ref BoundingBox value)
    {
        return Minimum == value.Minimum && Maximum == value.Maximum;
    }

    /// <summary>
    /// Determines whether the specified BoundingBox is equal to this instance.
    /// </summary>
    /// <param name="value">The BoundingBox to compare with this instance.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(BoundingBox value)
    {
        return Minimum == value.Minimum && Maximum == value.Maximum;
    }


    /// <summary>
    /// Determines whether the specified <see cref="object"/> is equal to this instance.
    /// </summary>
    /// <param name="value">The <see cref="object"/> to compare with this instance.</param>
    /// <returns><c>true</c> if the specified <see cref="object"/> is equal to this instance; otherwise, <c>false</c>.</returns>
    public override bool Equals(object? value)
    {
        if (!(value is BoundingBox))
            return false;

        var strongValue = (BoundingBox)value;
        return Minimum == strongValue.Minimum && Maximum == strongValue.Maximum;
    }
}
#endregion
