using System.Numerics;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
/// <para>
/// 
/// Class that defines a transformation by using scale factors along the X, Y and Z axis.
/// </para>
/// <para>Scaling can have a negative effect on some rendering, for example backface culling can fail when negative scaling is used. To avoid this use positive scale values and flip meshes using negative Scale along one of the axis.</para>
/// </summary>
/// <example>
/// <code>
///  var meshModel3D = new MeshModel3D();
///  
///  // Create a new ScaleTransform with half size
///  meshModel3D.Transform = new ScaleTransform(0.5f);
///  
///  // Get the transformation object that defines the transformation on the mesh
///  var transform = meshModel3D.Transform as ScaleTransform;
///  
///  transform.ScaleX = 2;
///  transform.ScaleY = 3;
///  transform.ScaleZ = 4;
/// </code>
/// </example>
/// <seealso cref="MatrixTransform" />
/// <seealso cref="QuaternionRotateTransform" />
/// <seealso cref="StandardQuaternionTransform" />
public class ScaleTransform : Transform
{
	private float _scaleX = 1.0f;
	private float _scaleY = 1.0f;
	private float _scaleZ = 1.0f;

	/// <summary>
	/// Null and (0, 0, 0) give the same matrix but are distinct states. Switching between them
	/// still rebuilds the matrix and raises a change.
	/// </summary>
	private Vector3? _pivotPoint = null;

	/// <summary>
	/// Gets or sets the X scale factor.
	/// </summary>
	public float ScaleX
	{
		get { return _scaleX; }
		set 
		{
			// Setters drop values that MathUtils.IsSame treats as equal. UpdateMatrix itself tests
			// for identity with exact float equality.
			if (MathUtils.IsSame(_scaleX, value))
				return;

			_scaleX = value;
			UpdateMatrix();
		}
	}

	/// <summary>
	/// Gets or sets the Y scale factor.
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
	/// Gets or sets the Z scale factor.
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
	/// Gets or sets the pivot point. This is the point that does not change - the center of the scaling.
	/// <para>
	/// Default value is null and the pivot point is 0, 0, 0
	/// </para>
	/// </summary>
	public Vector3? PivotPoint
	{
		get { return _pivotPoint; }
		set
        {
			// Null to null and equal values return early. Any switch between null and a value, in
			// either direction, rebuilds the matrix.
			if (_pivotPoint.HasValue || value.HasValue)
            {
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
	/// Initializes a new instance of ScaleTransform class with scale factor that does not change scaling.
	/// </summary>
	public ScaleTransform()
	{
		base.transformMatrix = Matrix4x4.Identity;
        IsIdentity = true;
	}

    /// <summary>
    /// Initializes a new instance of ScaleTransform class with the given scale factor.
    /// </summary>
    /// <param name="scale">The scale to be used for all axis</param>
    public ScaleTransform(float scale)
    {
        // Chosen over the all-optional constructor for a single argument, because C# prefers the
        // overload that needs no default values filled in. By the same rule, new ScaleTransform()
        // binds to the parameterless constructor.
        _scaleX = scale;
        _scaleY = scale;
        _scaleZ = scale;

        UpdateMatrix();
    }

    /// <summary>
    /// Initializes a new instance of ScaleTransform class with the given scale factors.
    /// </summary>
    /// <param name="scaleX">The scale factor to be used for X axis</param>
    /// <param name="scaleY">The scale factor to be used for Y axis</param>
    /// <param name="scaleZ">The scale factor to be used for Z axis</param>
    public ScaleTransform(float scaleX = 1.0f, float scaleY = 1.0f, float scaleZ = 1.0f)
	{
		SetScale(scaleX, scaleY, scaleZ);
        
        // UpdateMatrix is called in SetScale
	}

    /// <summary>
    /// Initializes a new instance of ScaleTransform class with the given scale factors.
    /// </summary>
    /// <param name="scaleFactors">The scale factors to be used</param>
    public ScaleTransform(Vector3 scaleFactors)
	{
		SetScale(scaleFactors.X, scaleFactors.Y, scaleFactors.Z);
	}

	/// <summary>
	/// Initializes a new instance of ScaleTransform class with the given scale factors and pivot point.
	/// </summary>
	/// <param name="scaleX">The scale factor to be used for X axis</param>
	/// <param name="scaleY">The scale factor to be used for Y axis</param>
	/// <param name="scaleZ">The scale factor to be used for Z axis</param>
	/// <param name="pivotPoint">The point that does not change - the center of the scaling.</param>
	public ScaleTransform(float scaleX, float scaleY, float scaleZ, Vector3 pivotPoint)
	{
		_scaleX = scaleX;
		_scaleY = scaleY; 
		_scaleZ = scaleZ;
		_pivotPoint = pivotPoint;

		UpdateMatrix();
	}

	/// <summary>
	/// Initializes a new instance of ScaleTransform class with the given scale factors and pivot point.
	/// </summary>
	/// <param name="scaleFactors">The scale factors to be used</param>
	/// <param name="pivotPoint">The point that does not change - the center of the scaling.</param>
	public ScaleTransform(Vector3 scaleFactors, Vector3 pivotPoint)
	{
		_scaleX = scaleFactors.X;
		_scaleY = scaleFactors.Y;
		_scaleZ = scaleFactors.Z;
		_pivotPoint = pivotPoint;

		UpdateMatrix();
	}



	/// <summary>
	/// Sets the scale factors.
	/// </summary>
	/// <param name="scaleX">The scale factor to be used for X axis</param>
	/// <param name="scaleY">The scale factor to be used for Y axis</param>
	/// <param name="scaleZ">The scale factor to be used for Z axis</param>
	public void SetScale(float scaleX, float scaleY, float scaleZ)
	{
		// There is no comparison with the current factors. Calling this with the same values still
		// rebuilds the matrix and, unless the result is identity, raises a change.
		_scaleX = scaleX;
		_scaleY = scaleY;
		_scaleZ = scaleZ;

		UpdateMatrix();
	}

    /// <summary>
    /// Sets the scale factor that is used for all scale factors
    /// </summary>
    /// <param name="scale">The scale to be used for all axis</param>
    public void SetScale(float scale)
    {
        _scaleX = scale;
        _scaleY = scale;
        _scaleZ = scale;

        UpdateMatrix();
    }

    /// <summary>
    /// Sets the scale factors.
    /// </summary>
    /// <param name="scaleFactors">The scale factors to be used</param>
    public void SetScale(Vector3 scaleFactors)
	{
		SetScale(scaleFactors.X, scaleFactors.Y, scaleFactors.Z);
	}


    /// <summary>
    /// Gets average scale from ScaleX, ScaleY and ScaleZ values
    /// </summary>
    /// <returns>Average of any component of scale</returns>
    public float GetAverageScale()
    {
        // Signed arithmetic mean that ignores the pivot point. For example, (1, 2, 6) gives 3 and
        // (-1, 1, 1) gives 0.333.
        return (_scaleX + _scaleY + _scaleZ) / 3.0f;
    }



    /// <summary>
    /// Updates the transformation matrix.
    /// </summary>
    protected void UpdateMatrix()
    {
        // Exact comparison with 1.0f. The pivot is ignored on this branch because scaling by 1
        // leaves every point in place whatever the center.
        if (_scaleX == 1.0f && _scaleY == 1.0f && _scaleZ == 1.0f)
        {
            // we have identity matrix
            if (!IsIdentity)
            {
                transformMatrix = Matrix4x4.Identity;
                IsIdentity = true;
                OnChanged();
            }
        }
        else
        {
            // With a pivot, CreateScale adds the translation pivot * (1 - scale) so the pivot maps
            // to itself. For example, scale 2 about (1, 0, 0) gives translation X = -1, and 1 * 2
            // - 1 = 1.
            if (_pivotPoint.HasValue)
                transformMatrix = Matrix4x4.CreateScale(_scaleX, _scaleY, _scaleZ, _pivotPoint.Value);
            else
                transformMatrix = Matrix4x4.CreateScale(_scaleX, _scaleY, _scaleZ);

            IsIdentity = false;
            // Raised on every non-identity rebuild, even when the new matrix equals the old one.
            OnChanged();
        }
    }

    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string ToString()
    {
        if (transformMatrix.IsIdentity)
            return "ScaleTransform: Identity";

        // The format keeps up to three decimals with group separators and uses the current
        // culture. For example, 1234.56789 prints as 1,234.568 under an English culture.
        string str = $"ScaleTransform: ({_scaleX:#,##0.###} {_scaleY:#,##0.###} {_scaleZ:#,##0.###})";
        if (_pivotPoint.HasValue)
            str += $"; PivotPoint: ({_pivotPoint.Value.X:#,##0.###} {_pivotPoint.Value.Y:#,##0.###} {_pivotPoint.Value.Z:#,##0.###})";

        return str;
    }
}
