using System.Numerics;

namespace Telrabex.SharpEngine.Transformations;

/// <summary>
/// Transformation described with a 4x4 transformation matrix.
/// <para>
/// The class contains constructors and methods to make creation of transformation matrices easier - Set... methods.
/// </para>
/// </summary>
/// <example>
///     <para>
///         Simple usage:
///     </para>
///
///     <code language="C#">
///         var meshModel3D = new MeshModel3D();
///
///         // Create a new MatrixTransform
///         // Replace the existing GeneralTransform3D created in the MeshModel3D constructor
///         meshModel3D.Transform = new MatrixTransform();
///
///         // Get the TransformMatrix that contains transformation matrix
///         var matrixTransform = meshModel3D.Transform as MatrixTransform;
///         matrixTransform.SetMatrix(Matrix4x4.CreateScale(100));
///
///         // Use SetIdentity method to set transformation matrix to identity
///         matrixTransform.SetIdentity();
///     </code>
/// </example>
/// <remarks>
/// <para>The <b>SetMatrix</b> methods provide a fast way to initialize MatrixTransform object when the transformation matrix is already calculated.</para>
/// <para>Unless one needs to extract transformation from Transformation Matrix, it is recommended to use <see cref="StandardQuaternionTransform"/> class.
/// Usually one need to create multiple transformations on objects for animation. To achieve smooth transformation when using standard Euler angles or rotationlgular
/// transformation matries (rotation angles over 90 deg are actually not possible) quaternions are used instead of matrices.
/// </para>
/// </remarks>
public class MatrixTransform : Transform
{
    /// <summary>
    /// Initializes a new instance of MatrixTransform class as identity transformation matrix.
    /// </summary>
    public MatrixTransform()
    {
        transformMatrix = Matrix4x4.Identity;
        IsIdentity = true;
    }


    /// <summary>
    /// Initializes a new instance of MatrixTransform class which is initialized with the given transformation
    /// <para>
    /// NOTE: use SetMatrix method to change the transformation matrix of the existing MatrixTransform
    /// </para>
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    public MatrixTransform(Matrix4x4 matrix)
    {
        transformMatrix = matrix;
        // IsIdentity is cleared without inspecting the matrix, so it stays false even when
        // Matrix4x4.Identity is passed. SetMatrixAndCheckForIdentity is the path that tests for
        // identity.
        IsIdentity = false;
    }

    /// <summary>
    /// Initializes a new instance of MatrixTransform class which is initialized with the given transformation
    /// <para>
    /// NOTE: use SetMatrix method to change the transformation matrix of the existing MatrixTransform
    /// </para>
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    public MatrixTransform(ref Matrix4x4 matrix)
    {
        // Same rule as the by-value constructor. The ref only avoids copying the 64-byte argument
        // at the call; the field still receives its own copy.
        transformMatrix = matrix;
        IsIdentity = false;
    }


    /// <summary>
    /// Sets the transformation matrix to identity.
    /// </summary>
    public void SetIdentity()
    {
        // Keyed on the flag, not on the matrix contents. A matrix stored through SetMatrix that
        // happens to equal identity still gets reset here and raises a change.
        if (!IsIdentity)
        {
            IsIdentity = true;
            transformMatrix = Matrix4x4.Identity;
            OnChanged();
        }
    }

    /// <summary>
    /// Change the transformation matrix in this instance.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    public void SetMatrix(Matrix4x4 matrix)
    {
        // Matrix4x4 equality is exact per element. An unchanged matrix returns before IsIdentity
        // or OnChanged are touched, so IsIdentity keeps its previous value.
        if (transformMatrix == matrix)
            return;

        transformMatrix = matrix;
        IsIdentity = false;

        OnChanged();
    }

    /// <summary>
    /// Change the transformation matrix in this instance.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    public void SetMatrix(ref Matrix4x4 matrix)
    {
        // Same rules as the by-value overload; the matrix is only read, never written back.
        if (transformMatrix == matrix)
            return;

        transformMatrix = matrix;
        IsIdentity = false;

        OnChanged();
    }

    /// <summary>
    /// Sets matrix and checks for identity and if possible changes IsIdentity accordingly.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    public void SetMatrixAndCheckForIdentity(Matrix4x4 matrix)
    {
        // Matrix4x4.IsIdentity needs every element to equal identity exactly. A matrix with
        // rounding noise takes the else branch and is stored with IsIdentity false.
        if (matrix.IsIdentity)
        {
            if (!IsIdentity)
            {
                transformMatrix = Matrix4x4.Identity;
                IsIdentity = true;
                OnChanged();
            }
        }
        else if (transformMatrix != matrix)
        {
            // Reached only for a non-identity matrix that differs from the stored one.
            transformMatrix = matrix;
            IsIdentity = false;
            OnChanged();
        }
    }

    /// <summary>
    /// Sets matrix and checks for identity and if possible changes IsIdentity accordingly.
    /// </summary>
    /// <param name="matrix">transformation matrix</param>
    public void SetMatrixAndCheckForIdentity(ref Matrix4x4 matrix)
    {
        // Same checks as the by-value overload above.
        if (matrix.IsIdentity)
        {
            if (!IsIdentity)
            {
                transformMatrix = Matrix4x4.Identity;
                IsIdentity = true;
                OnChanged();
            }
        }
        else if (transformMatrix != matrix)
        {
            transformMatrix = matrix;
            IsIdentity = false;
            OnChanged();
        }
    }



    /// <summary>
    /// Directly change the values of the transformation matrix.
    /// </summary>
    /// <param name="m11">Value of M11 row/column</param>
    /// <param name="m12">Value of M12 row/column</param>
    /// <param name="m13">Value of M13 row/column</param>
    /// <param name="m14">Value of M14 row/column</param>
    /// <param name="m21">Value of M21 row/column</param>
    /// <param name="m22">Value of M22 row/column</param>
    /// <param name="m23">Value of M23 row/column</param>
    /// <param name="m24">Value of M24 row/column</param>
    /// <param name="m31">Value of M31 row/column</param>
    /// <param name="m32">Value of M32 row/column</param>
    /// <param name="m33">Value of M33 row/column</param>
    /// <param name="m34">Value of M34 row/column</param>
    /// <param name="m41">Value of M41 row/column</param>
    /// <param name="m42">Value of M42 row/column</param>
    /// <param name="m43">Value of M43 row/column</param>
    /// <param name="m44">Value of M44 row/column</param>
    public void SetMatrix(float m11, float m12, float m13, float m14,
                          float m21, float m22, float m23, float m24,
                          float m31, float m32, float m33, float m34,
                          float m41, float m42, float m43, float m44)
    {
        // Writes the stored struct field in place. There is no equality check, so this always
        // clears IsIdentity and always raises OnChanged, even for identity values.
        transformMatrix.M11 = m11;
        transformMatrix.M12 = m12;
        transformMatrix.M13 = m13;
        transformMatrix.M14 = m14;

        transformMatrix.M21 = m21;
        transformMatrix.M22 = m22;
        transformMatrix.M23 = m23;
        transformMatrix.M24 = m24;

        transformMatrix.M31 = m31;
        transformMatrix.M32 = m32;
        transformMatrix.M33 = m33;
        transformMatrix.M34 = m34;

        transformMatrix.M41 = m41;
        transformMatrix.M42 = m42;
        transformMatrix.M43 = m43;
        transformMatrix.M44 = m44;

        IsIdentity = false;

        OnChanged();
    }



    /// <summary>
    /// Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    /// A string that represents the current object.
    /// </returns>
    public override string ToString()
    {
        // Tests the stored matrix rather than the IsIdentity flag. The text reads Identity for an
        // identity matrix stored by a constructor or SetMatrix even while the flag is false.
        if (transformMatrix.IsIdentity)
            return "MatrixTransform: Identity";

        var matrixString = MatrixFormatter.MatrixToString(transformMatrix, 1);
        return "MatrixTransform: " + matrixString;
    }
}
