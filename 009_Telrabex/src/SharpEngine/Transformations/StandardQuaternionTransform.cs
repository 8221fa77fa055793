using System;
using System.Numerics;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
///  Class that allows the definition of transformations by using translate, quaternion and scale values separately.
/// </summary>
/// <remarks>
/// <para>Scaling can have a negative effect on some rendering, for example backface culling can fail when negative scaling is used. To avoid this use positive scale values and flip meshes using negative Scale along one of the axis.</para>
/// </remarks>
public class StandardQuaternionTransform : Transform
{
    private float _translateX;
    private float _translateY;
    private float _translateZ;

    /// <summary>
    /// Stored as four floats so each component can be set on its own. They are never normalized
    /// here, while CreateFromQuaternion needs unit length to give a pure rotation.
    /// </summary>
    private float _quaternionX;
    private float _quaternionY;
    private float _quaternionZ;
    private float _quaternionW;

    /// <summary>
    /// Zero by field default, but every constructor assigns them (1 where no scale is given), since
    /// a zero factor flattens the mesh along that axis.
    /// </summary>
    private float _scaleX;
    private float _scaleY;
    private float _scaleZ;


    /// <summary>
    /// Null means rotation and scaling about the origin. Translation is applied the same way with
    /// or without a pivot.
    /// </summary>
    private Vector3? _pivotPoint;

    /// <summary>
    /// Gets or sets the X component of translate.
    /// </summary>
    public float TranslateX
    {
        get { return _translateX; }
        set 
        {
            // Each setter ignores values that MathUtils.IsSame treats as equal and otherwise
            // rebuilds the whole matrix. Setting several components one at a time therefore
            // rebuilds and raises a change once per component, whereas SetTranslate, SetScale and
            // SetQuaternion do it once.
            if (MathUtils.IsSame(_translateX, value))
                return;

            _translateX = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the Y component of translate.
    /// </summary>
    public float TranslateY
    {
        get { return _translateY; }
        set
        {
            if (MathUtils.IsSame(_translateY, value))
                return;

            _translateY = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the Z component of translate.
    /// </summary>
    public float TranslateZ
    {
        get { return _translateZ; }
        set
        {
            if (MathUtils.IsSame(_translateZ, value))
                return;

            _translateZ = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the X component of the quaternion that describes rotation.
    /// </summary>
    public float QuaternionX
    {
        get { return _quaternionX; }
        set
        {
            // A single component change can leave a non-unit quaternion. For example, setting
            // QuaternionX to 1 while W stays 1 gives length sqrt(2).
            if (MathUtils.IsSame(_quaternionX, value))
                return;

            _quaternionX = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the Y component of the quaternion that describes rotation.
    /// </summary>
    public float QuaternionY
    {
        get { return _quaternionY; }
        set
        {
            if (MathUtils.IsSame(_quaternionY, value))
                return;

            _quaternionY = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the Z component of the quaternion that describes rotation.
    /// </summary>
    public float QuaternionZ
    {
        get { return _quaternionZ; }
        set
        {
            if (MathUtils.IsSame(_quaternionZ, value))
                return;

            _quaternionZ = value;
            UpdateMatrix();
        }
    }
    
    /// <summary>
    /// Gets or sets the W component of the quaternion that describes rotation.
    /// </summary>
    public float QuaternionW
    {
        get { return _quaternionW; }
        set
        {
            if (MathUtils.IsSame(_quaternionW, value))
                return;

            _quaternionW = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the scale factor along the X axis.
    /// </summary>
    public float ScaleX
    {
        get { return _scaleX; }
        set
        {
            if (MathUtils.IsSame(_scaleX, value))
                return;

            _scaleX = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the scale factor along the Y axis.
    /// </summary>
    public float ScaleY
    {
        get { return _scaleY; }
        set
        {
            if (MathUtils.IsSame(_scaleY, value))
                return;

            _scaleY = value;
            UpdateMatrix();
        }
    }

    /// <summary>
    /// Gets or sets the scale factor along the Z axis.
    /// </summary>
    public float ScaleZ
    {
        get { return _scaleZ; }
        set
        {
            if (MathUtils.IsSame(_scaleZ, value))
                return;

            _scaleZ = value;
            UpdateMatrix();
        }
    }



    /// <summary>
    /// Gets or sets the pivot point. This is the point around which the rotation and scaling is performed. Translation is not affected.
    /// <para>
    /// Default value is null and the pivot point is 0, 0, 0
    /// </para>
    /// </summary>
    public Vector3? PivotPoint
    {
        get { return _pivotPoint; }
        set
        {
            if (_pivotPoint.HasValue || value.HasValue)
            {
                // Null to null and equal values return early. Any switch between null and a value,
                // or to a different value, rebuilds the matrix.
                if (_pivotPoint.HasValue && value.HasValue && MathUtils.IsSame(_pivotPoint.Value, value.Value))
                    return;
            }
            else
            {
                return;
            }

            _pivotPoint = value;
            UpdateMatrix();
        }
    }



    /// <summary>
    /// Constructor that creates an instance of StandardQuaternionTransform class with identity transformation.
    /// </summary>
    public StandardQuaternionTransform()
    {
        // W = 1 with X, Y, Z = 0 is the identity quaternion. The matrix is set to identity
        // directly, so no change is raised at construction.
        _scaleX = _scaleY = _scaleZ = 1;
        _quaternionW = 1;

        base.transformMatrix = Matrix4x4.Identity;
        IsIdentity = true;
    }

    /// <summary>
    /// Constructor that creates an instance of StandardQuaternionTransform class with the given transformations.
    /// </summary>
    /// <param name="translateX">The X translation.</param>
    /// <param name="translateY">The Y translation.</param>
    /// <param name="translateZ">The Z translation.</param>
    /// <param name="scale">The scale factor to be used for all axis.</param>
    /// <param name="quaternionX">The X component of quaternion that describes rotation.</param>
    /// <param name="quaternionY">The Y component of quaternion that describes rotation.</param>
    /// <param name="quaternionZ">The Z component of quaternion that describes rotation.</param>
    /// <param name="quaternionW">The W component of quaternion that describes rotation.</param>
    public StandardQuaternionTransform(float translateX = 0.0f, float translateY = 0.0f, float translateZ = 0.0f, 
                                        float scale = 1.0f, 
                                        float quaternionX = 0.0f, float quaternionY = 0.0f, float quaternionZ = 0.0f, float quaternionW = 1.0f)
    {
        // new StandardQuaternionTransform() binds to the parameterless constructor, not this one.
        // A call with exactly four floats binds to the quaternion-only constructor rather than to
        // translate plus scale, because C# prefers overloads with no defaults filled in.
        _translateX = translateX;
        _translateY = translateY;
        _translateZ = translateZ;

        _scaleX = _scaleY = _scaleZ = scale;

        _quaternionX = quaternionX;
        _quaternionY = quaternionY;
        _quaternionZ = quaternionZ;
        _quaternionW = quaternionW;

        UpdateMatrix();
    }

    /// <summary>
    /// Constructor that creates an instance of StandardQuaternionTransform class with the given transformations.
    /// </summary>
    /// <param name="translateX">The X translation.</param>
    /// <param name="translateY">The Y translation.</param>
    /// <param name="translateZ">The Z translation.</param>
    /// <param name="scaleX">The scale factor along X axis.</param>
    /// <param name="scaleY">The scale factor along Y axis.</param>
    /// <param name="scaleZ">The scale factor along Z axis.</param>
    /// <param name="quaternionX">The X component of quaternion that describes rotation.</param>
    /// <param name="quaternionY">The Y component of quaternion that describes rotation.</param>
    /// <param name="quaternionZ">The Z component of quaternion that describes rotation.</param>
    /// <param name="quaternionW">The W component of quaternion that describes rotation.</param>
    public StandardQuaternionTransform(float translateX, float translateY, float translateZ,
                                       float scaleX, float scaleY, float scaleZ, 
                                       float quaternionX, float quaternionY, float quaternionZ, float quaternionW)
    {
        _translateX = translateX;
        _translateY = translateY;
        _translateZ = translateZ;

        _scaleX = scaleX;
        _scaleY = scaleY;
        _scaleZ = scaleZ; 

        _quaternionX = quaternionX;
        _quaternionY = quaternionY;
        _quaternionZ = quaternionZ;
        _quaternionW = quaternionW; 

        UpdateMatrix();
    }

    /// <summary>
    /// Constructor that creates an instance of StandardQuaternionTransform class with only the given quaternion transformations - no translate or scale.
    /// </summary>
    /// <param name="quaternionX">The X component of quaternion that describes rotation.</param>
    /// <param name="quaternionY">The Y component of quaternion that describes rotation.</param>
    /// <param name="quaternionZ">The Z component of quaternion that describes rotation.</param>
    /// <param name="quaternionW">The W component of quaternion that describes rotation.</param>
    public StandardQuaternionTransform(float quaternionX, float quaternionY, float quaternionZ, float quaternionW)
    {
        // Translation stays at the field default 0 and the pivot at null.
        _scaleX = _scaleY = _scaleZ = 1;

        _quaternionX = quaternionX;
        _quaternionY = quaternionY;
        _quaternionZ = quaternionZ;
        _quaternionW = quaternionW;

        UpdateMatrix();
    }


    /// <summary>
    /// Adds the suplied values to current TranslateX, TranslateY and TranslateZ values.
    /// </summary>
    /// <param name="xOffset">Offset value to be added to current TranslateX</param>
    /// <param name="yOffset">Offset value to be added to current TranslateY</param>
    /// <param name="zOffset">Offset value to be added to current TranslateZ</param>
    public void Move(float xOffset, float yOffset, float zOffset)
    {
        // The rebuild is skipped only when all three offsets are zero. Offsets accumulate: two
        // Move(1, 0, 0) calls give TranslateX 2.
        if (MathUtils.IsZero(xOffset) && MathUtils.IsZero(yOffset) && MathUtils.IsZero(zOffset))
            return;

        _translateX += xOffset;
        _translateY += yOffset;
        _translateZ += zOffset;

        UpdateMatrix();
    }

    /// <summary>
    /// Adds the suplied vector values to current TranslateX, TranslateY and TranslateZ values.
    /// </summary>
    /// <param name="offsetVector">Vector with offset that will be added to the current TranslateX, TranslateY and TranslateZ.</param>
    public void Move(Vector3 offsetVector)
    {
        Move(offsetVector.X, offsetVector.Y, offsetVector.Z);
    }


    /// <summary>
    /// Sets the TranslateX, TranslateY, TranslateZ values.
    /// </summary>
    /// <param name="translateX">The X translation.</param>
    /// <param name="translateY">The Y translation.</param>
    /// <param name="translateZ">The Z translation.</param>
    public void SetTranslate(float translateX, float translateY, float translateZ)
    {
        if (MathUtils.IsSame(translateX, _translateX) && 
            MathUtils.IsSame(translateY, _translateY) &&
            MathUtils.IsSame(translateZ, _translateZ))
            return;

        _translateX = translateX;
        _translateY = translateY;
        _translateZ = translateZ;

        UpdateMatrix();
    }

    /// <summary>
    /// Sets the TranslateX, TranslateY and TranslateZ values.
    /// </summary>
    /// <param name="translateVector">Vector with translate values.</param>
    public void SetTranslate(Vector3 translateVector)
    {
        SetTranslate(translateVector.X, translateVector.Y, translateVector.Z);
    }


    /// <summary>
    /// This method scales the existing ScaleX, ScaleY, ScaleZ values. 
    /// </summary>
    /// <param name="scaleFactor">The scale to by which the ScaleX, ScaleY and ScaleZ will be multiplied.</param>
    public void Scale(float scaleFactor)
    {
        // Multiplies rather than replaces, so scale (2, 1, 1) with factor 0.5 becomes (1, 0.5,
        // 0.5). A factor of 0 cannot be undone by a later Scale call, since any product with 0
        // stays 0.
        if (MathUtils.IsOne(scaleFactor))
            return;

        _scaleX *= scaleFactor;
        _scaleY *= scaleFactor;
        _scaleZ *= scaleFactor;

        UpdateMatrix();
    }

    /// <summary>
    /// This method scales the existing ScaleX, ScaleY, ScaleZ values. 
    /// </summary>
    /// <param name="xScaleFactor">The X scale to by which the ScaleX will be multiplied.</param>
    /// <param name="yScaleFactor">The Y scale to by which the ScaleY will be multiplied.</param>
    /// <param name="zScaleFactor">The Z scale to by which the ScaleZ will be multiplied.</param>
    public void Scale(float xScaleFactor, float yScaleFactor, float zScaleFactor)
    {
        // Skipped only when all three factors are one; each axis is multiplied independently.
        if (MathUtils.IsOne(xScaleFactor) && MathUtils.IsOne(yScaleFactor) && MathUtils.IsOne(zScaleFactor))
            return;

        _scaleX *= xScaleFactor;
        _scaleY *= yScaleFactor;
        _scaleZ *= zScaleFactor;

        UpdateMatrix();
    }


    /// <summary>
    /// Sets the ScaleX, ScaleY, ScaleZ values.
    /// </summary>
    /// <param name="xScale">The X scale.</param>
    /// <param name="yScale">The Y scale.</param>
    /// <param name="zScale">The Z scale.</param>
    public void SetScale(float xScale, float yScale, float zScale)
    {
        if (MathUtils.IsSame(xScale, _scaleX) && 
            MathUtils.IsSame(yScale, _scaleY) &&
            MathUtils.IsSame(zScale, _scaleZ))
            return;

        _scaleX = xScale;
        _scaleY = yScale;
        _scaleZ = zScale;

        UpdateMatrix();
    }

    /// <summary>
    /// Sets the ScaleX, ScaleY, ScaleZ values.
    /// </summary>
    /// <param name="scaleVector">Vector with scale values</param>
    public void SetScale(Vector3 scaleVector)
    {
        SetScale(scaleVector.X, scaleVector.Y, scaleVector.Z);
    }

    /// <summary>
    /// Sets the ScaleX, ScaleY, ScaleZ values.
    /// </summary>
    /// <param name="scale">The uniform scale to set ScaleX, ScaleY, ScaleZ values</param>
    public void SetScale(float scale)
    {
        // Returns early only when all three current factors already match the uniform value.
        if (MathUtils.IsSame(scale, _scaleX) && 
            MathUtils.IsSame(scale, _scaleY) &&
            MathUtils.IsSame(scale, _scaleZ))
            return;

        _scaleX = _scaleY = _scaleZ = scale;

        UpdateMatrix();
    }


    /// <summary>
    /// Gets average scale from ScaleX, ScaleY and ScaleZ values
    /// </summary>
    /// <returns>Average of any component of scale</returns>
    public float GetAverageScale()
    {
        // Signed arithmetic mean, e.g. scale (2, 2, 5) gives 3.
        return (_scaleX + _scaleY + _scaleZ) / 3.0f;
    }



    /// <summary>
    /// Returns quaternion transformation that is described by QuaternionX, QuaternionY, QuaternionZ and QuaternionW values
    /// </summary>
    /// <returns>Quaternion describing the transformation</returns>
    public Quaternion GetQuaternion()
    {
        // Returned as stored, without normalizing.
        return new Quaternion(_quaternionX, _quaternionY, _quaternionZ, _quaternionW);
    }

    /// <summary>
    /// Sets the quaternion transformation into the QuaternionX, QuaternionY, QuaternionZ and QuaternionW values.
    /// </summary>
    /// <param name="quaternion">Quaternion to be set</param>
    public void SetQuaternion(Quaternion quaternion)
    {
        // Compared per component, so q and -q differ here even though they describe the same
        // rotation. Negating a quaternion therefore still rebuilds the matrix.
        if (MathUtils.IsSame(quaternion.X, _quaternionX) &&
            MathUtils.IsSame(quaternion.Y, _quaternionY) &&
            MathUtils.IsSame(quaternion.Z, _quaternionZ) &&
            MathUtils.IsSame(quaternion.W, _quaternionW))
            return;

        _quaternionX = quaternion.X;
        _quaternionY = quaternion.Y;
        _quaternionZ = quaternion.Z;
        _quaternionW = quaternion.W;

        UpdateMatrix();
    }

    /// <summary>
    /// Sets the quaternion transformation into the QuaternionX, QuaternionY, QuaternionZ and QuaternionW values.
    /// </summary>
    /// <param name="quaternionX">The X component of quaternion that describes rotation.</param>
    /// <param name="quaternionY">The Y component of quaternion that describes rotation.</param>
    /// <param name="quaternionZ">The Z component of quaternion that describes rotation.</param>
    /// <param name="quaternionW">The W component of quaternion that describes rotation.</param>
    public void SetQuaternion(float quaternionX, float quaternionY, float quaternionZ, float quaternionW)
    {
        if (MathUtils.IsSame(quaternionX, _quaternionX) &&
            MathUtils.IsSame(quaternionY, _quaternionY) &&
            MathUtils.IsSame(quaternionZ, _quaternionZ) &&
            MathUtils.IsSame(quaternionW, _quaternionW))
            return;

        _quaternionX = quaternionX;
        _quaternionY = quaternionY;
        _quaternionZ = quaternionZ;
        _quaternionW = quaternionW;

        UpdateMatrix();
    }


    /// <summary>
    /// Sets Translate, Quaternion and Scale transformations to identity.
    /// </summary>
    public void Reset()
    {
        // Tests the flag, which UpdateMatrix takes from the exact matrix. Fields that produce an
        // identity matrix anyway, such as QuaternionW = -1 with X, Y, Z = 0, are left unchanged.
        if (IsIdentity)
            return;

        _translateX = _translateY = _translateZ = 0;
        // PivotPoint is not reset. With the other values at identity it has no effect, since
        // moving to the pivot and back cancels.
        _quaternionX = _quaternionY = _quaternionZ = 0;
        _quaternionW = 1;
        _scaleX = _scaleY = _scaleZ = 1;

        transformMatrix = Matrix4x4.Identity;
        IsIdentity = true;

        OnChanged();
    }



    /// <summary>
    /// Gets translate vector by using TranslateX, TranslateY and TranslateZ values
    /// </summary>
    /// <returns>Vector3 that represents translateX, translateY and translateZ</returns>
    [Obsolete("GetTranslateVector3D method is renamed into GetTranslateVector method. Use that instead.")]
    public Vector3 GetTranslateVector3D()
    {
        return new Vector3(TranslateX, TranslateY, TranslateZ);
    }


    /// <summary>
    /// Gets translate vector by using TranslateX, TranslateY and TranslateZ values
    /// </summary>
    /// <returns>Vector3 that represents translateX, translateY and translateZ</returns>
    public Vector3 GetTranslateVector()
    {
        return new Vector3(TranslateX, TranslateY, TranslateZ);
    }

    /// <summary>
    /// Gets scale vector by using ScaleX, ScaleY and ScaleZ values
    /// </summary>
    /// <returns>Vector3 that represents scaleX, scaleY and scaleZ</returns>
    public Vector3 GetScaleFactors()
    {
        return new Vector3(ScaleX, ScaleY, ScaleZ);
    }


    /// <summary>
    /// Updates the transformation matrix by using the TranslateX, TranslateY, TranslateZ, 
    /// QuaternionX, QuaternionY, QuaternionZ, QuaternionW,
    /// ScaleX, ScaleY, ScaleZ values.
    /// </summary>
    protected void UpdateMatrix()
    {
        // First create translate, scale and quaternion matrices - without pivot point
        var translateMatrix = Matrix4x4.CreateTranslation(_translateX, _translateY, _translateZ);
        var scaleMatrix = Matrix4x4.CreateScale(_scaleX, _scaleY, _scaleZ);
        var quaternionMatrix = Matrix4x4.CreateFromQuaternion(new Quaternion(_quaternionX, _quaternionY, _quaternionZ, _quaternionW));

        // System.Numerics uses row vectors, so the product applies left to right: scale first,
        // then rotation, then translation. Reversing the order would rotate and scale the
        // translation as well.
        transformMatrix = scaleMatrix * quaternionMatrix * translateMatrix;

        if (PivotPoint.HasValue)
        {
            // We need to first subtract the pivot point, then transform the mesh in the same way as above and at the end add the pivot again
            var pivot = PivotPoint.Value;

            // Moves the pivot to the origin, applies scale, rotation and translation, then moves
            // back, so the translation is added unchanged. Example: scale 2, no rotation,
            // translate (10, 0, 0), pivot (1, 0, 0) sends X = 1 to (1 - 1) * 2 + 10 + 1 = 11, and
            // X = 2 to 13.
            transformMatrix = Matrix4x4.CreateTranslation(-pivot.X, -pivot.Y, -pivot.Z) * transformMatrix * Matrix4x4.CreateTranslation(pivot);
        }

        // Exact test, so a rotation whose matrix carries rounding noise stays non-identity.
        // OnChanged is raised on every rebuild, identity or not.
        IsIdentity = transformMatrix.IsIdentity;
        OnChanged();
    }
}
