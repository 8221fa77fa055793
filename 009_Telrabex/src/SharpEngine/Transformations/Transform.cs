#nullable enable
using System;
using System.Numerics;

using Telrabex.SharpEngine.Common;
using System.Runtime.CompilerServices;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
/// Base class for transformations in Telrabex.SharpEngine
/// </summary>
public abstract class Transform
{
    private bool _isIdenticyFlag;

    /// <summary>
    /// Internal so TransformGroup can multiply its members' matrices directly. Its contents only
    /// matter while IsIdentity is false, because Value and the Transform* helpers return early
    /// otherwise.
    /// </summary>
    internal Matrix4x4 transformMatrix;

    /// <summary>
    /// Gets if this Transform has no effect of the transformed objects. This means that in most cases the objects will not be transfomed at all.
    /// </summary>
    public bool IsIdentity
    {
        get => _isIdenticyFlag;

        protected set => _isIdenticyFlag = value;
    }

    /// <summary>
    /// Gets the Matrix for this Transform
    /// </summary>
    public Matrix4x4 Value
    {
        get
        {
            // If we know that the transform is an identity matrix return that,
            // otherwise return the transformMatrix value.
            if (IsIdentity)
                return Matrix4x4.Identity;

            return transformMatrix;
        }
    }

    /// <summary>
    /// Gets the TransformGroup that contains this Transform or null if it is on the root level (and is directly referenced by the SceneNode).
    /// </summary>
    public Transform? ParentTransform { get; internal set; }

    /// <summary>
    /// Occurs when the Transform's matrix value changes
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Protected constructor
    /// </summary>
    protected Transform()
    {
        // Every subclass starts as identity until its own matrix update says otherwise.
        IsIdentity = true;
    }

    /// <summary>
    /// Transform the Vector3 position by this transform
    /// </summary>
    /// <param name="position">position to transform</param>
    /// <returns>transformed position</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector3 TransformPosition(Vector3 position)
    {
        if (IsIdentity)
            return position;

        // Vector3.Transform applies the full matrix, including translation.
        return Vector3.Transform(position, transformMatrix);
    }

    /// <summary>
    /// Transform the BoundingBox boundingBox by this transform
    /// </summary>
    /// <param name="boundingBox">boundingBox to transform</param>
    /// <returns>transformed boundingBox</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Telrabex.SharpEngine.Common.BoundingBox TransformBoundingBox(Telrabex.SharpEngine.Common.BoundingBox boundingBox)
    {
        if (IsIdentity)
            return boundingBox;

        var transformedBoundingBox = boundingBox;
        transformedBoundingBox.Transform(this);

        return transformedBoundingBox;
    }

    /// <summary>
    /// Transform the Vector3 normal by the normal for this transform
    /// </summary>
    /// <param name="normal">normal to transform</param>
    /// <returns>transformed normal</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector3 TransformNormal(Vector3 normal)
    {
        if (IsIdentity)
            return normal;

        // Vector3.TransformNormal uses only the 3x3 part, so translation does not move normals.
        // The result is not renormalized, so scaling changes its length.
        return Vector3.TransformNormal(normal, transformMatrix);
    }

    /// <summary>
    /// Raise the <see cref="Changed"/> event
    /// </summary>
    protected void OnChanged()
    {
        // With no subscribers this does nothing.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
