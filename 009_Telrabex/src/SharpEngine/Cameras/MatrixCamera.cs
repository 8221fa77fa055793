using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Cameras;

/// <summary>
/// MatrixCamera is a camera that allows custom user camera matrix.
/// </summary>
public class MatrixCamera : ICamera
{
    private readonly string? _name;
    private SceneView? _sceneView;
    private Matrix4x4 _view = Matrix4x4.Identity;
    private Matrix4x4 _projection = Matrix4x4.Identity;
    private Matrix4x4 _viewProjection;
    private bool _isViewProjectionMatrixDirty;
    private bool _isCameraPositionMatrixDirty;
    private Vector3 _cameraPosition;
    private float _aspectRatio;
    private ProjectionTypes _projectionType;
    private float _nearPlaneDistance;
    private float _farPlaneDistance;
    private int _version;

    /// <inheritdoc />
    public string? Name => _name;

    /// <inheritdoc />
    public SceneView? SceneView
    {
        get => _sceneView;
        set => _sceneView = value;
    }

    /// <summary>
    /// The view transformation matrix
    /// </summary>
    public Matrix4x4 View
    {
        get => _view;
        set
        {
            if (_view == value)
                return;

            _view = value;
            _isViewProjectionMatrixDirty = true;
            _isCameraPositionMatrixDirty = true;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// The projection transformation matrix
    /// </summary>
    public Matrix4x4 Projection
    {
        get => _projection;
        set
        {
            if (_projection == value)
                return;

            _projection = value;
            _isViewProjectionMatrixDirty = true;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// Gets or sets the aspect ratio used by the projection matrix.
    /// </summary>
    public float AspectRatio { get => _aspectRatio; set => _aspectRatio = value; }

    /// <summary>
    /// Gets or sets the projection type used to create projection matrix
    /// </summary>
    public ProjectionTypes ProjectionType { get => _projectionType; set => _projectionType = value; }
    
    /// <summary>
    /// Gets or sets the near plane distance used to create projection matrix
    /// </summary>
    public float NearPlaneDistance { get => _nearPlaneDistance; set => _nearPlaneDistance = value; }

    /// <summary>
    /// Gets or sets the far plane distance used to create projection matrix
    /// </summary>
    public float FarPlaneDistance { get => _farPlaneDistance; set => _farPlaneDistance = value; }

    /// <inheritdoc />
    public int Version
    {
        get => _version;
        private set => _version = value;
    }

    /// <inheritdoc />
    public event EventHandler? CameraChanged;

    /// <summary>
    /// Creates a new <see cref="MatrixCamera"/> instance.
    /// </summary>
    /// <param name="name">Camera name</param>
    public MatrixCamera(string? name = null)
    {
        _name = name;
    }

    /// <summary>
    /// Creates a new <see cref="MatrixCamera"/> instance with specified view and projection matrix.
    /// </summary>
    public MatrixCamera(Matrix4x4 view, Matrix4x4 projection)
        : this(null)
    {
        _view           = view;
        _projection     = projection;

        _isCameraPositionMatrixDirty = true;
        _isViewProjectionMatrixDirty = true;
    }

    /// <inheritdoc />
    public void Update(bool forceMatrixUpdate = false, bool triggerCameraChangedEvent = false)
    {
        // nothing is needed here here
    }

    /// <inheritdoc />
    public void UpdateAnimations()
    {
    }

    /// <summary>
    /// Sets only the camera position (the View matrix is not changed)
    /// </summary>
    public void SetCameraPosition(Vector3 cameraPosition)
    {
        _cameraPosition = cameraPosition;
        _isCameraPositionMatrixDirty = false;
    }

    /// <inheritdoc />
    public Vector3 GetCameraPosition()
    {
        // We have a virtual property CameraPosition (position of the eye or the camera). We can get this from the _view matrix.
        // To get the camera position from the View matrix we need to invert the View matrix and extract the last column from the result

        if (_isCameraPositionMatrixDirty)
        {
            Matrix4x4.Invert(_view, out var cameraPositionMatrix);
            _cameraPosition = new Vector3(cameraPositionMatrix.M41, cameraPositionMatrix.M42, cameraPositionMatrix.M43);
            _isCameraPositionMatrixDirty  = false;
        }

        return _cameraPosition;
    }

    /// <inheritdoc />
    public Vector3 GetLookDirection()
    {
        return Vector3.Normalize(new Vector3(-_view.M13, -_view.M23, -_view.M33));
    }

    /// <inheritdoc />
    public Vector3 GetUpDirection()
    {
        return Vector3.Normalize(new Vector3(_view.M12, _view.M22, _view.M32));
    }

    /// <inheritdoc />
    public (Matrix4x4 ViewMatrix, Matrix4x4 ProjectionMatrix) GetCameraMatrices(bool updateIfDirty = false)
    {
        return (_view, _projection);
    }

    /// <inheritdoc />
    public Matrix4x4 GetViewProjectionMatrix(bool updateIfDirty = false)
    {
        if (_isViewProjectionMatrixDirty)
        {
            _viewProjection = _view * _projection;
            _isViewProjectionMatrixDirty = false;
        }

        return _viewProjection;
    }

    /// <inheritdoc />
    public void GetCameraPlaneOrientation(out Vector3 planeNormalVector, out Vector3 widthVector, out Vector3 heightVector)
    {
        widthVector       = new Vector3(_view.M11, _view.M21, _view.M31);
        heightVector      = new Vector3(_view.M12, _view.M22, _view.M32);
        planeNormalVector = new Vector3(_view.M13, _view.M23, _view.M33);
    }

    /// <inheritdoc />
    public void RotateCamera(float headingChange, float attitudeChange)
    {
        var rotationMatrix = Matrix4x4.CreateFromYawPitchRoll(MathUtils.DegreesToRadians(headingChange),
                                                              MathUtils.DegreesToRadians(-attitudeChange),
                                                              0);
        _view = rotationMatrix * _view;

        _isCameraPositionMatrixDirty = true;
        _isViewProjectionMatrixDirty = true;

        OnCameraChanged();
    }

    /// <summary>
    /// Raises the <see cref="CameraChanged"/> event.
    /// </summary>
    protected void OnCameraChanged()
    {
        _version++;
        CameraChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Serializes this instance to a JSON string.
    /// <para>
    /// Note: This method is not compatible with trimming because it uses Reflection.
    /// If you want to use trimming, you should not use this method and create your own JSON serializer code.
    /// </para>
    /// </summary>
    [RequiresUnreferencedCode("SerializeToJson is incompatible with trimming because it uses Reflection")]
    public string SerializeToJson()
    {
        return Camera.SerializeCamera(this);
    }

}
