using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Cameras;

/// <summary>
/// Camera contains camera definition with camera and projection <see cref="Matrix4x4"/>s and IsRotating property which is true when the camera rotating is running.
/// </summary>
public abstract class Camera : ICamera, IPerspectiveCamera, IOrthographicCamera, IAutomaticNearFarPlaneCamera, ICameraWithLight, IRotatingCamera
{
    private float _aspectRatio = 1;
    private float _fieldOfView = 45;
    private float _viewWidth = 100;
    private float _nearPlaneDistance = 0.125f;
    private float _farPlaneDistance = 10000;

    private SceneView? _sceneView;
    private ProjectionTypes _projectionType;
    private bool _isCameraChangedRaisedOnAutomaticPlaneDistanceCalculation;
    private float _automaticPlaneDistanceCalculationAdjustmentFactor = 1.05f;
    private float _minNearPlaneDistance = float.NaN;
    private float _maxFarPlaneDistance = float.NaN;
    private bool _isHorizontalFieldOfView = true;
    private ShowCameraLightType _showCameraLight = ShowCameraLightType.Auto;

    private DateTime lastRotationRegistrationTime;
    private float headingChange;
    private float attitudeChange;
    private float rotationSpeedAcceleration;
    private Func<float, float>? rotationSpeedEasingFunction;
    private DateTime rotationSpeedStartTime;
    private bool isRotationUpdateSuspended;
    private float speedFactor;

    protected Action? fitToViewActionWhenViewSizeIsValid;
    protected Vector3[]? boundingBoxCorners;

    // ReSharper disable once NullableWarningSuppressionIsUsed
    [AllowNull]
    private string _name;

    /// <summary>
    /// Name property that can be used to identify the camera.
    /// </summary>
    public string Name
    {
        get => _name;
        set => _name = value;
    }

    protected bool isMatrixDirty;
    private bool _isRotating;

    /// <summary>
    /// Gets a value indicating whether the camera is rotating.
    /// </summary>
    public bool IsRotating
    {
        get => _isRotating;
        private set => _isRotating = value;
    }

    public event EventHandler? IsRotatingChanged;

    ///<inheritdoc/>
    public abstract Vector3 GetCameraPosition();
    ///<inheritdoc/>
    public abstract Vector3 GetLookDirection();
    ///<inheritdoc/>
    public abstract Vector3 GetUpDirection();
    ///<inheritdoc/>
    public abstract void RotateCamera(float headingChange, float attitudeChange);

    private Matrix4x4 viewMatrix;
    private Matrix4x4 projectionMatrix;
    private Matrix4x4 viewProjectionMatrix;
    private bool viewProjectionMatrixDirty;

    private Matrix4x4 invertedViewMatrix;
    private bool invertedViewMatrixDirty;

    /// <summary>
    /// Allows deriving classes to set own camera matrices.
    /// This method also ensures that correct internal fields are set that all matrices are updated (not raises <see cref="CameraChanged"/> event).
    /// </summary>
    /// <param name="view">viewMatrix</param>
    /// <param name="projection">projection</param>
    protected void SetCameraMatrices(in Matrix4x4 view, in Matrix4x4 projection)
    {
        viewMatrix             = view;
        projectionMatrix       = projection;
        viewProjectionMatrixDirty = true;
        invertedViewMatrixDirty = true;
        isMatrixDirty          = false;
    }

    /// <summary>
    /// Gets the camera matrices.
    /// </summary>
    /// <param name="updateIfDirty">If system should call camera's Update method first (if the camera is marked as dirty).</param>
    /// <returns>Returns the <see cref="ValueTuple{Matrix4x4, Matrix4x4}"/> where Item1 is view matrix and Item2 is projection matrix</returns>
    /// <remarks>
    /// <para>
    /// When updateIfDirty is true (default), this method calls the <see cref="Update"/> which update the camera matrices if the camera changed.
    /// </para>
    /// <para>
    /// If the returned matrices are modified, then the camera triggered CameraChanged
    /// event should be raised after the modification (the <see cref="OnCameraChanged"/> method can be used).
    /// </para>
    /// </remarks>
    public (Matrix4x4 ViewMatrix, Matrix4x4 ProjectionMatrix) GetCameraMatrices(bool updateIfDirty = true)
    {
        if (updateIfDirty && isMatrixDirty)
            Update();

        return (viewMatrix, projectionMatrix);
    }

    /// <summary>
    /// Gets the viewProjection matrix.
    /// </summary>
    /// <param name="updateIfDirty">If system should call camera's Update method first (if the camera is marked as dirty).</param>
    /// <returns>ViewProjection matrix</returns>
    /// <remarks>
    /// When updateIfDirty is true (default), this method calls the <see cref="Update"/> which update the camera matrices if the camera changed.
    /// </remarks>
    public Matrix4x4 GetViewProjectionMatrix(bool updateIfDirty = true)
    {
        if (updateIfDirty && isMatrixDirty)
            Update();
         
        if (viewProjectionMatrixDirty)
        {
            viewProjectionMatrix = viewMatrix * projectionMatrix;
            viewProjectionMatrixDirty = false;
        }

        return viewProjectionMatrix;
    }

    /// <summary>
    /// Gets the viewMatrix matrix.
    /// </summary>
    /// <param name="updateIfDirty">If system should call camera's Update method first (if the camera is marked as dirty).</param>
    /// <returns>View matrix</returns>
    public Matrix4x4 GetViewMatrix(bool updateIfDirty = true)
    {
        if (updateIfDirty && isMatrixDirty)
            Update();

        return viewMatrix;
    }

    /// <summary>
    /// Gets the inverted viewMatrix matrix.
    /// </summary>
    /// <param name="updateIfDirty">If system should call camera's Update method first (if the camera is marked as dirty).</param>
    /// <returns>Inverted view matrix</returns>
    public Matrix4x4 GetInvertedViewMatrix(bool updateIfDirty = true)
    {
        if (updateIfDirty && isMatrixDirty)
            Update();

        if (invertedViewMatrixDirty)
        {
            Matrix4x4.Invert(viewMatrix, out invertedViewMatrix);
            invertedViewMatrixDirty = false;
        }

        return invertedViewMatrix;
    }

    /// <summary>
    /// When a camera is set to <see cref="SceneView"/> or <see cref="Viewport3DX"/> (using the Camera property),
    /// then this property points to the assigned SceneView or Viewport3DX.
    /// </summary>
    public SceneView? SceneView
    {
        get => _sceneView;
        set
        {
            if (_sceneView == value)
                return;

            _sceneView = value;

            // stop camera rotation when camera is detached from the SceneView
            if (IsRotating && value == null)
                StopRotation();

            OnSceneViewChanged();
        }
    }

    /// <summary>
    /// The ratio of width and height (usually width / height)
    /// </summary>
    public float AspectRatio
    {
        get => _aspectRatio;
        set
        {
            if (_aspectRatio == value)
                return;

            _aspectRatio = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// Specifies the Projection Type (Orthographic or Perspective). Default is Perspective.
    /// </summary>
    public ProjectionTypes ProjectionType
    {
        get => _projectionType;
        set
        {
            if (_projectionType == value)
                return;

            _projectionType = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// The field of view angle in degrees. 
    /// This is the horizontal field of view angle by default. 
    /// If the <see cref="IsHorizontalFieldOfView"/> is false, then this defines a vertical field of view angle.
    /// </summary>
    public float FieldOfView
    {
        get => _fieldOfView;
        set
        {
            if (_fieldOfView == value)
                return;

            _fieldOfView = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// The width of the camera's view when using the <see cref="ProjectionType"/> is set to Orthographic.
    /// The value sets how much of the world is visible on the x axis.
    /// </summary>
    public float ViewWidth
    {
        get => _viewWidth;
        set
        {
            if (_viewWidth == value)
                return;

            _viewWidth = value;

            if (_projectionType == ProjectionTypes.Orthographic)
                OnCameraChanged();
        }
    }

    /// <summary>
    /// Gets or sets the distance from the camera to the near plane of the view frustum.
    /// </summary>
    /// <remarks>
    /// This distance is used for the calculation of the camera's projection matrix. It is also used to determine the
    /// visibility range of 3D objects. 
    /// </remarks>
    public float NearPlaneDistance
    {
        get => _nearPlaneDistance;
        set
        {
            if (_nearPlaneDistance == value)
                return;

            _nearPlaneDistance = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// Gets or sets the distance from the camera to the far plane of the view frustum.
    /// </summary>
    /// <remarks>
    /// This distance is used for the calculation of the camera's projection matrix. It is also used to determine the
    /// visibility range of 3D objects. 
    /// </remarks>
    public float FarPlaneDistance
    {
        get => _farPlaneDistance;
        set
        {
            if (_farPlaneDistance == value)
                return;

            _farPlaneDistance = value;
            OnCameraChanged();
        }
    }

    private bool _isAutomaticNearPlaneDistanceCalculation = true;

    /// <summary>
    /// If True (default), then system is using the SceneNode's <see cref="SceneNode.Bounds"/> (that also incorporates the Bounds of all child SceneNodes)
    /// to automatically set the <see cref="NearPlaneDistance"/> that all objects remain in the current view (visible).
    /// This can be used to get better z-depth buffer value distribution in the back of the scene.
    /// </summary>
    public bool IsAutomaticNearPlaneDistanceCalculation
    {
        get => _isAutomaticNearPlaneDistanceCalculation;
        set
        {
            if (_isAutomaticNearPlaneDistanceCalculation == value)
                return;

            _isAutomaticNearPlaneDistanceCalculation = value;
            OnCameraChanged();
        }
    }

    private bool _isAutomaticFarPlaneDistanceCalculation = true;

    /// <summary>
    /// If True (default), then system is using the SceneNode's <see cref="SceneNode.Bounds"/> (that also incorporates the Bounds of all child SceneNodes)
    /// to automatically set the <see cref="FarPlaneDistance"/> that all objects remain in the current view (visible).
    /// This can be used to get better z-depth buffer value distribution in front of the scene.
    /// </summary>
    public bool IsAutomaticFarPlaneDistanceCalculation
    {
        get => _isAutomaticFarPlaneDistanceCalculation;
        set
        {
            if (_isAutomaticFarPlaneDistanceCalculation == value)
                return;

            _isAutomaticFarPlaneDistanceCalculation = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// If True, then CameraChanged event will also be raised when near or far plane distance is changed with automatic calculation.
    /// Default is False.
    /// </summary>
    public bool IsCameraChangedRaisedOnAutomaticPlaneDistanceCalculation
    {
        get => _isCameraChangedRaisedOnAutomaticPlaneDistanceCalculation;
        set => _isCameraChangedRaisedOnAutomaticPlaneDistanceCalculation = value;
    }

    /// <summary>
    /// Gets or sets the adjustment factor for automatic plane distance calculation.
    /// This value is used to adjust the calculated plane distances (to a little bit increase the near plane distance) when the
    /// <see cref="IsAutomaticNearPlaneDistanceCalculation"/> or <see cref="IsAutomaticFarPlaneDistanceCalculation"/> is true. Default is 1.05.
    /// </summary>
    public float AutomaticPlaneDistanceCalculationAdjustmentFactor
    {
        get => _automaticPlaneDistanceCalculationAdjustmentFactor;
        set => _automaticPlaneDistanceCalculationAdjustmentFactor = value;
    }

    /// <summary>
    /// Gets or sets the minimal allowed value of the near plane distance when <see cref="IsAutomaticNearPlaneDistanceCalculation"/>.
    /// Default value is NaN which means that there is no min value. The MinNearPlaneDistance needs to be at least 1 / 65535f.
    /// </summary>
    public float MinNearPlaneDistance
    {
        get => _minNearPlaneDistance;
        set => _minNearPlaneDistance = value;
    }

    /// <summary>
    /// Gets or sets the maximal allowed value of the far plane distance when <see cref="IsAutomaticFarPlaneDistanceCalculation"/>.
    /// Default value is NaN which means that there is no max value. The MaxFarPlaneDistance needs to be at least 1 / 65535f.
    /// </summary>
    public float MaxFarPlaneDistance
    {
        get => _maxFarPlaneDistance;
        set => _maxFarPlaneDistance = value;
    }

    // We cannot use object equality check to determine if CameraChanged event really changed the camera
    // so we use Version to increase every time a relevant value is changed
    public int Version { get; private set; }

    /// <summary>
    /// If True (default), then <see cref="FieldOfView"/> is treated as horizontal FOV. When False, <see cref="FieldOfView"/> is used as vertical FOV.
    /// </summary>
    public bool IsHorizontalFieldOfView
    {
        get => _isHorizontalFieldOfView;
        set
        {
            if (_isHorizontalFieldOfView == value)
                return;

            _isHorizontalFieldOfView = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// When <see cref="ShowCameraLight"/> is set to Auto or Always then system replaces existing CameraLight with the new one.
    /// This property holds the new CameraLight.
    /// </summary>
    public CameraLight? CameraLight { get; private set; }

    /// <summary>
    /// Gets or sets a value that specifies how the <see cref="CameraLight"/> (SpotLight) is shown.
    /// </summary>
    /// <remarks>
    /// Auto: If there is no other DirectionalLight or SpotLight in the scene, then system shows CameraLight; otherwise CameraLigh is not showed
    /// Always: CameraLight is alsays shown (even if there is other Directional or Spot light in the scene)
    /// Never: CameraLight is never shown
    /// </remarks>
    public ShowCameraLightType ShowCameraLight
    {
        get => _showCameraLight;
        set
        {
            if (_showCameraLight == value)
                return;

            _showCameraLight = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// CameraAnimation allows simple setup of camera animation between two states of the camera.
    /// It is created when camera is created. Call CameraAnimation.StartAnimation to start animation of the camera between the CameraAnimation.StartCamera and CameraAnimation.DestinationCamera.
    /// </summary>
    public CameraAnimation CameraAnimation { get; protected set; }

    /// <summary>
    /// CameraChanged event is raised when camera, or one of its properties, is changed.
    /// </summary>
    public event EventHandler? CameraChanged;

    /// <summary>
    /// CameraLightCreated is raised when a new CameraLight is created
    /// </summary>
    public event EventHandler? CameraLightCreated;

    protected Camera(string name)
    {
        Name = name;
        viewMatrix = Matrix4x4.Identity;
        projectionMatrix = Matrix4x4.Identity;
        invertedViewMatrixDirty = true;
        isMatrixDirty = true;

        CameraAnimation = new CameraAnimation(this);
    }


    #region Clone

    /// <summary>
    /// Creates a new Camera with the same properties as this camera and optionally sets name to the newly created camera.
    /// </summary>
    /// <param name="name">new camera name</param>
    /// <returns>cloned camera</returns>
    public virtual Camera Clone(string? name = null)
    {
        var camera = (Camera)MemberwiseClone();
        camera.CameraChanged = null;
        camera.IsRotatingChanged = null;
        camera.CameraLightCreated = null;

        camera.Name = name;
        camera._sceneView = null;

        camera.CameraLight = null;
        camera.fitToViewActionWhenViewSizeIsValid = null;
        camera.rotationSpeedEasingFunction = null;
        camera.speedFactor = 1;
        camera.IsRotating = false;
        camera.CameraAnimation = new CameraAnimation(camera);
        return camera;
    }
    #endregion

    
    // See full description in ICamera.cs
    public virtual void UpdateAnimations()
    {
        if (!IsRotating && !CameraAnimation.IsRunning)
            return;

        DateTime now = DateTime.Now;


        if (!isRotationUpdateSuspended)
        {
            GetRotationChange(out float headingChange, out float attitudeChange);

            if (IsRotating)
            {
                if (headingChange != 0 || attitudeChange != 0 || float.IsNaN(headingChange) || float.IsNaN(attitudeChange))
                    RotateCamera(headingChange, attitudeChange);
            }
        }

        if (CameraAnimation.IsRunning)
            CameraAnimation.Update();

        lastRotationRegistrationTime = now;
    }

    /// <summary>
    /// Updates the camera's view and world matrices (only if Camera is marked as dirty, the forceMatrixUpdate parameter can be used to force the update).
    /// Also updates the CameraLight (optional).
    /// </summary>
    /// <param name="forceMatrixUpdate">
    /// If true then the matrices are updated even the isMatrixDirty is not true.
    /// </param>
    /// <param name="triggerCameraChangedEvent">Optional parameter that can be used to force calling the OnCameraChanged.</param>
    public virtual void Update(bool forceMatrixUpdate = false, bool triggerCameraChangedEvent = false)
    {
        // The fitToViewActionWhenViewSizeIsValid can only be executed after the ViewWidth or Height is set.
        // When SceneView and Viewport3DX are created, then we need to wait until the Loaded event is raised to have the valid width and height
        // Then we can perform the fit to view to make sure the model is visible.
        if (fitToViewActionWhenViewSizeIsValid != null && SceneView != null && SceneView.Width > 0 && SceneView.Height > 0)
        {
            var localAction = fitToViewActionWhenViewSizeIsValid;
            
            // First clear fitToViewActionWhenViewSizeIsValid, otherwise we would get an endless loop (FitView calls Update)
            fitToViewActionWhenViewSizeIsValid = null;

            localAction();
        }

        // Check if the CameraLight object should be modified
        UpdateCameraLight();

        if (triggerCameraChangedEvent)
            OnCameraChanged();
    }

    
    /// <summary>
    /// Updates the internal fields and triggers the CameraChanged event
    /// </summary>
    protected void OnCameraChanged()
    {
        isMatrixDirty = true;
        Version++;
        SceneView?.NotifyCameraChanged();

        CameraChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Updates the CameraLight when Camera has a SceneView that references the Camera. Otherwise, this method does nothing (it simply returns).
    /// </summary>
    protected void UpdateCameraLight()
    {
        if (SceneView == null || SceneView.Camera != this)
            return;

        var lights = SceneView.Scene!.Lights;

        bool hasOtherDirectionalPointSpotLight = false;
        CameraLight?   existingCameraLight = null;
        for (int i = lights.Count - 1; i >= 0; i--)
        {
            var light = lights[i];

            if (light is CameraLight cameraLight)
            {
                if (cameraLight.Camera == this)
                    existingCameraLight = cameraLight;
                else 
                    // Check if there is another CameraLight for a different camera
                    hasOtherDirectionalPointSpotLight = true;
            }
            else if (light is IDirectionalLight or IPointLight)
            {
                hasOtherDirectionalPointSpotLight = true;
            }
        }

        bool createOrUpdateCameraLight = ShowCameraLight == ShowCameraLightType.Always || ShowCameraLight == ShowCameraLightType.Auto && !hasOtherDirectionalPointSpotLight;
        bool removeCameraLight = ShowCameraLight == ShowCameraLightType.Never || ShowCameraLight == ShowCameraLightType.Auto && hasOtherDirectionalPointSpotLight;

        if (createOrUpdateCameraLight)
        {
            if (existingCameraLight == null)
            {
                if (CameraLight != null)
                    existingCameraLight = CameraLight;
                else
                {
                    // Create a new CameraLight
                    existingCameraLight = new CameraLight(this);

                    CameraLight = existingCameraLight;
                    OnCameraLightCreated();
                }

                lights.Add(existingCameraLight);
            }
            else
            {
                if (!existingCameraLight.IsEnabled)
                    existingCameraLight.IsEnabled = true;

                existingCameraLight.Update();
            }
        }
        else if (removeCameraLight)
        {
            RemoveCameraLight();
        }
    }

    protected void OnCameraLightCreated()
    {
        CameraLightCreated?.Invoke(this, EventArgs.Empty);
    }

    internal void RemoveCameraLight()
    {
        if (CameraLight == null || SceneView == null)
            return;

        SceneView.Scene!.Lights.Remove(CameraLight);
        CameraLight = null;
    }

    /// <summary>
    /// This method is called when camera's SceneView property is changed.
    /// </summary>
    protected virtual void OnSceneViewChanged() // also called initially when Camera is set to SceneView or Viewport3D
    {
    }


    /// <summary>
    /// This method can be used to set the NearPlaneDistance and FarPlaneDistance at the same time.
    /// This prevents the CameraChanged event to be raised twice when the value of both plane distances are changed at the same time, like it is the case signaled automatic plane distance calculation.
    /// </summary>
    /// <param name="nearPlaneDistance">nearPlaneDistance</param>
    /// <param name="farPlaneDistance">farPlaneDistance</param>
    /// <param name="isAutomaticallyCalculated">True when both plane distances are calculated automatically</param>
    public void SetPlaneDistances(float nearPlaneDistance, float farPlaneDistance, bool isAutomaticallyCalculated)
    {
        bool isChanged = false;
        if (_nearPlaneDistance != nearPlaneDistance)
        {
            _nearPlaneDistance = nearPlaneDistance;
            isChanged = true;
        }

        if (_farPlaneDistance != farPlaneDistance)
        {
            _farPlaneDistance = farPlaneDistance;
            isChanged = true;
        }

        if (isChanged)
        {
            if (!isAutomaticallyCalculated || IsCameraChangedRaisedOnAutomaticPlaneDistanceCalculation)
            {
                OnCameraChanged();
                return;
            }
        }

        // Even if OnCameraChanged is not triggered, we need to mark it as dirty
        Version++;
        isMatrixDirty = true;
    }

    /// <summary>
    /// GetCameraPlaneOrientation gets the camera matrices and returns camera's orientation as szalar values;
    /// <list type="number">
    /// <item><term>planeNormalVector: </term><description>normal of the projection plane – the front plane of the <see cref="BoundingFrustum"/> that is interrupting viewing direction.</description></item>
    /// <item><term>widthVector: </term><description>vector representing normalized width of viewing volume in current view projection.</description></item>
    /// <item><term>heightVector: </term><description> vector representing normalized height of viewing volume in current view projection.</description></item>
    /// </list>
    /// </summary>
    /// <param name="planeNormalVector"></param>
    /// <param name="widthVector"></param>
    /// <param name="heightVector"></param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void GetCameraPlaneOrientation(out Vector3 planeNormalVector, out Vector3 widthVector, out Vector3 heightVector)
    {
        Matrix4x4 value = GetCameraMatrices().ViewMatrix;
        widthVector = new(value.M11, value.M21, value.M31);
        heightVector = new(value.M12, value.M22, value.M32);
        planeNormalVector = new(value.M13, value.M23, value.M33);
    }

    #region CreatePerspectiveHorizontalFovRH

    /// <summary>
    /// Creates a customized, right-handed perspective projection matrix based on a horizontal field of view.
    /// </summary>
    /// <param name="fov">The horizontal field of view in the y direction, in radians.</param>
    /// <param name="aspect">The aspect ratio, defined as view space width divided by height.</param>
    /// <param name="znear">The distance to the near view plane.</param>
    /// <param name="zfar">The distance to the far view plane.</param>
    /// <param name="result">When the method completes, contains the created perspective projection matrix.
    /// When <paramref name="znear"/> or <paramref name="zfar"/> is less than or equal to zero or
    /// <paramref name="znear"/> is greater than or equal to <paramref name="zfar"/>, then a zero matrix is returned.</param>
    protected static void CreatePerspectiveHorizontalFovRH(float fov, float aspect, float znear, float zfar, out Matrix4x4 result)
    {
        if (znear <= 0)
        {
            result = MathUtils.ZeroMatrix4x4;
            return;
        }

        if (zfar <= 0)
        {
            result = MathUtils.ZeroMatrix4x4;
            return;
        }

        if (znear >= zfar)
        {
            result = MathUtils.ZeroMatrix4x4;
            return;
        }

        float vertFov = 1.0f / MathF.Tan(fov * 0.5f);           // range of vertical values [-1, 1] (multiply with this factor to get values from -1 to 1)
        float horFov = vertFov * aspect;                        // range of horizontal values [-1, 1] (multiply with this factor to get values from -1 to 1)
        float halfWidthAtZNear = znear / vertFov;               // half of the width (distance from the center to left or right) of the screen at near distance
        float halfHeightAtZNear = znear / horFov;               // half of the height (distance for the center to top or bottom) of the screen at near distance

        result = Matrix4x4.CreatePerspectiveOffCenter(
            -halfWidthAtZNear, halfWidthAtZNear,
            -halfHeightAtZNear, halfHeightAtZNear,
            znear, zfar);
    }

    #endregion // CreatePerspectiveHorizontalFovRH


    #region Camera Rotation

    /// <summary>
    /// Start rotating the camera in a specific rotation
    /// </summary>
    /// <param name="headingChangeInSecond">Amount of rotation for left/right rotation in degrees per second</param>
    /// <param name="attitudeChangeInSecond">Amount of rotation for up/down rotation in degrees per second</param>
    public void StartRotation(float headingChangeInSecond, float attitudeChangeInSecond = 0)
    {
        StartRotation(headingChangeInSecond, attitudeChangeInSecond, 0, null);
    }


    /// <summary>
    /// Start rotating the camera in a specific rotation
    /// </summary>
    /// <param name="headingChangeInSecond">Amount of rotation for left/right rotation in degrees per second</param>
    /// <param name="attitudeChangeInSecond">Amount of rotation for up/down rotation in degrees per second</param>
    /// <param name="accelerationSpeed">Optional parameter to set the acceleration speed used to accelerate from 0 to full rotation speed. Value is required to be greater or equal to 0.</param>
    /// <param name="easingFunction">Optional parameter to set the easing function that is used to adjust rotation speed when accelerating</param>
    public void StartRotation(float headingChangeInSecond, float attitudeChangeInSecond, float accelerationSpeed, Func<float, float>? easingFunction)
    {
        if (accelerationSpeed < 0)
            throw new ArgumentOutOfRangeException(nameof(accelerationSpeed), "accelerationSpeed can only be greater or equal to 0 (when set to 0, then there is no acceleration)");
        
        headingChange = headingChangeInSecond;
        attitudeChange = attitudeChangeInSecond;
        rotationSpeedAcceleration = accelerationSpeed;

        if (accelerationSpeed <= 0)
        {
            rotationSpeedEasingFunction = null;
            speedFactor = 1;
        }
        else
        {
            rotationSpeedEasingFunction = easingFunction;

            if (speedFactor > 0 && speedFactor < 1)
            {
                // start from current speed (continue with acceleration that is already in process)
                var elapsedTime = TimeSpan.FromSeconds(GetFullSpeedRotationDuration());
                var currentSpeedFactorTime = DateTime.Now - rotationSpeedStartTime;

                rotationSpeedStartTime = DateTime.Now - (elapsedTime - currentSpeedFactorTime);
            }
            else
            {
                rotationSpeedStartTime = DateTime.Now;
            }
        }


        if (IsRotating)
            StopRotation();

        lastRotationRegistrationTime = DateTime.Now;
        IsRotating = true;
        OnIsRotatingChanged();
    }


    /// <summary>
    /// Stops rotating the camera
    /// </summary>
    public void StopRotation()
    {
        StopRotation(0, null);
    }

    /// <summary>
    /// Stops rotating the camera
    /// </summary>
    /// <param name="decelerationSpeed">Optional parameter to set the deceleration speed used to stop rotation
    /// Value is required to be greater or equal to 0. Value of 0 means that there should be no deceleration</param>
    /// <param name="easingFunction">Optional parameter to set the easing function that is used to adjust rotation speed when decelerating</param>
    public void StopRotation(float decelerationSpeed, Func<float, float>? easingFunction)
    {
        if (decelerationSpeed < 0)
            throw new ArgumentOutOfRangeException(nameof(decelerationSpeed), "decelerationSpeed can only be greater or equal to 0 (when set to 0, then rotation is not decelerated but stopped immediatelly)");

        if (!IsRotating)
            return;

        if (decelerationSpeed <= 0)
        {
            rotationSpeedEasingFunction = null;
            IsRotating = false;

            OnIsRotatingChanged();

            speedFactor = 1;
            return;
        }

        // Before stopping adjust the rotation amount when speed is not 100%
        if (speedFactor > 0 && speedFactor < 1)
        {
            headingChange *= speedFactor;
            attitudeChange *= speedFactor;
        }

        rotationSpeedStartTime = DateTime.Now;
        
        // Change acceleration to decceleration by changing the rotationSpeedSign
        rotationSpeedAcceleration = -decelerationSpeed;
        rotationSpeedEasingFunction = easingFunction;
    }

    internal void SuspendRotationUpdates()
    {
        isRotationUpdateSuspended = true;
    }

    internal void ResumeRotationUpdates()
    {
        isRotationUpdateSuspended = false;
    }

    private void GetRotationChange(out float headingChangeAmount, out float attitudeChangeAmount)
    {
        var now = DateTime.Now;
        float elapsedSeconds = (float)(now - lastRotationRegistrationTime).TotalSeconds;

        if (rotationSpeedAcceleration != 0)
        {
            float fullSpeedDuration = GetFullSpeedRotationDuration();
            float speedChangeSeconds = (float)(now - rotationSpeedStartTime).TotalSeconds;

            if (speedChangeSeconds < 1e-05)
            {
                headingChangeAmount = 0;
                attitudeChangeAmount = 0;
                return;
            }

            if (speedChangeSeconds > fullSpeedDuration)
            {
                speedFactor = 1;
            }
            else
            {
                speedFactor = speedChangeSeconds / fullSpeedDuration;

                if (rotationSpeedEasingFunction != null)
                    speedFactor = rotationSpeedEasingFunction(speedFactor);
            }

            // Negative acceleration means that the rotation is decelerating
            if (rotationSpeedAcceleration < 0)
            {
                speedFactor = 1 - speedFactor;

                if (speedFactor < 0.01)
                    StopRotation();
            }

            if (speedFactor < 0 || float.IsNaN(speedFactor))
                speedFactor = 0;
        }
        else
        {
            speedFactor = 1;
        }

        float rotationAmount = elapsedSeconds * speedFactor;
        headingChangeAmount = headingChange * rotationAmount;
        attitudeChangeAmount = attitudeChange * rotationAmount;
    }

    private float GetFullSpeedRotationDuration()
    {
        return MathF.Sqrt(headingChange * headingChange + attitudeChange * attitudeChange) / MathF.Abs(rotationSpeedAcceleration);
    }

    protected void OnIsRotatingChanged()
    {
        IsRotatingChanged?.Invoke(this, EventArgs.Empty);
    }
    #endregion

    internal float GetFitToViewDistance(Array? objectsPositions, SceneNode? sceneNode, FitIntoViewType fitType, ProjectionTypes originalProjectionType, Vector3 originalTargetPosition, float fitDistance, bool adjustTargetPosition, out Vector3 adjustedTargetPosition) // Array is array of Vector3 or PositionNormalTextureVertex
    {
        var result = GetFittedDistance(
            this,
            objectsPositions,
            sceneNode,
            fitType,
            originalProjectionType,
            originalTargetPosition,
            cameraFitToViewDistance: fitDistance,
            out adjustedTargetPosition);

        if (ProjectionType == ProjectionTypes.Perspective)
        {
            bool needsAdjustment = result > fitDistance * 1.1f || result < fitDistance * 0.9f;
            if (adjustTargetPosition)
                needsAdjustment |= (adjustedTargetPosition - originalTargetPosition).Length() > fitDistance * 0.05f;

            if (needsAdjustment)
            {
                var cameraClone = Clone();
                cameraClone._sceneView = SceneView; // SceneView is not cloned by the Clone method - set it manually

                var testFitDistance = SetCameraSettingsForFitToView(cameraClone, result, adjustTargetPosition, adjustedTargetPosition);
                if (!testFitDistance)
                    return result;

                result = GetFittedDistance(cameraClone, objectsPositions, sceneNode, fitType, originalProjectionType, adjustedTargetPosition, result, out adjustedTargetPosition);
                SetCameraSettingsForFitToView(cameraClone, result, adjustTargetPosition, adjustedTargetPosition);

                // When camera is FreeCamera, then move camera further based on the adjustedTargetPosition
                // This can be refined as this still shows the object pretty close to the border (if the original targetPosition is very far from the object)
                result = GetFittedDistance(cameraClone, objectsPositions, sceneNode, fitType, originalProjectionType, adjustedTargetPosition, result, out adjustedTargetPosition);
            }
        }

        return result;
    }

    private static bool SetCameraSettingsForFitToView(Camera camera, float fitDistance, bool adjustTargetPosition, Vector3 adjustedTargetPosition)
    {
        if (camera is TargetPositionCamera targetCamera)
        {
            targetCamera.Distance = fitDistance;
            targetCamera.ViewWidth = fitDistance;

            if (adjustTargetPosition)
            {
                targetCamera.TargetPosition = adjustedTargetPosition;
                targetCamera.RotationCenterPosition = null;
            }
        }
        else if (camera is FreeCamera freeCamera)
        {
            freeCamera.ViewWidth = fitDistance;

            var diff = freeCamera.CameraPosition - freeCamera.TargetPosition;
            diff = Vector3.Normalize(diff);

            freeCamera.CameraPosition = (adjustTargetPosition ? adjustedTargetPosition : freeCamera.TargetPosition) + fitDistance * diff;

            if (adjustTargetPosition)
            {
                freeCamera.TargetPosition = adjustedTargetPosition;
                freeCamera.RotationCenterPosition = null;
            }

        }
        else
        {
            return false;
        }

        camera.Update();


        return true;
    }

    internal static float GetFittedDistance(Camera camera, Array? objectsPositions, SceneNode? sceneNode, FitIntoViewType fitType, ProjectionTypes originalProjectionType, Vector3 origTarget, float cameraFitToViewDistance, out Vector3 adjustedTarget)
    {
        var viewFrustum = BoundingFrustum.FromCamera(camera);
        if (MathUtils.IsZero(viewFrustum.Near.Normal.X) && MathUtils.IsZero(viewFrustum.Near.Normal.Y) && MathUtils.IsZero(viewFrustum.Near.Normal.Z))
        {
            // This happens when view is in direction of up axis and we get NaN normalized frustum planes
            // in that case just return the default values
            adjustedTarget = origTarget;

            return originalProjectionType == ProjectionTypes.Orthographic 
                ? camera.ViewWidth 
                : cameraFitToViewDistance;
        }

        // First calculate min distance of the dimension points to all 4 planes
        float minTopDistance = float.MaxValue;
        float minBottomDistance = float.MaxValue;
        float minLeftDistance = float.MaxValue;
        float minRightDistance = float.MaxValue;

        // 1. When fitType is set to CheckAllPositions then we cannot use cached objects vertices - we always need to
        //    transform all vertices using all WorldMatrix  
        if (sceneNode != null && fitType == FitIntoViewType.CheckAllPositions)
        {
            // First make sure bounds are correctly updated
            if (camera.SceneView != null && camera.SceneView.Scene.DirtyFlags.HasFlag(SceneDirtyFlags.SceneBoundingBoxChanged))
                camera.SceneView.Scene.Update();

            CheckAllSceneNodes(sceneNode, viewFrustum, ref minTopDistance, ref minBottomDistance, ref minLeftDistance, ref minRightDistance);
        }
        else
        {
            var frustumTopPlaneNormal = viewFrustum.Top.Normal;
            var frustumBottomPlaneNormal = viewFrustum.Bottom.Normal;
            var frustumLeftPlaneNormal = viewFrustum.Left.Normal;
            var frustumRightPlaneNormal = viewFrustum.Right.Normal;

            if (objectsPositions is PositionNormalTextureVertex[] positionNormalTextureVertexArray)
            {
                // loop through all positions (vertices) of the input objects
                for (int i = 0; i < positionNormalTextureVertexArray.Length; i++)
                {
                    var position = positionNormalTextureVertexArray[i].Position;

                    minTopDistance = MathF.Min(minTopDistance, Vector3.Dot(position, frustumTopPlaneNormal));
                    minBottomDistance = MathF.Min(minBottomDistance, Vector3.Dot(position, frustumBottomPlaneNormal));
                    minLeftDistance = MathF.Min(minLeftDistance, Vector3.Dot(position, frustumLeftPlaneNormal));
                    minRightDistance = MathF.Min(minRightDistance, Vector3.Dot(position, frustumRightPlaneNormal));
                }
            }
            else // objectPositions is Vector3[] or SceneNode or null
            {
                // we need to get the cached vertex positions from sceneNode's bounds
                Vector3[]? positions = null;

                if (objectsPositions is Vector3[] vector3Array)
                {
                    positions = vector3Array;
                }
                else if (sceneNode != null)
                {
                    var localBoundingBox = sceneNode.GetLocalBoundingBox();

                    if (camera.boundingBoxCorners == null)
                        camera.boundingBoxCorners = new Vector3[8];

                    localBoundingBox.GetCorners(camera.boundingBoxCorners);
                    positions = camera.boundingBoxCorners;
                }

                if (positions != null)
                {
                    // loop through all positions of the sceneNode's bounding box
                    for (var i = 0; i < positions.Length; i++)
                    {
                        var position = positions[i];

                        minTopDistance = MathF.Min(minTopDistance, Vector3.Dot(position, frustumTopPlaneNormal));
                        minBottomDistance = MathF.Min(minBottomDistance, Vector3.Dot(position, frustumBottomPlaneNormal));
                        minLeftDistance = MathF.Min(minLeftDistance, Vector3.Dot(position, frustumLeftPlaneNormal));
                        minRightDistance = MathF.Min(minRightDistance, Vector3.Dot(position, frustumRightPlaneNormal));
                    }
                }

            }
        }

        if (minTopDistance == float.MaxValue || !float.IsFinite(minTopDistance) || !float.IsFinite(minBottomDistance) || !float.IsFinite(minLeftDistance) || !float.IsFinite(minRightDistance))
        {
            // This happens when objectsPositions are not defined or 
            // when camera is set to position very far away (e.g. FreeCamera with CameraPosition property set to position in 10.000)
            adjustedTarget = origTarget;
            return originalProjectionType == ProjectionTypes.Orthographic ? camera.ViewWidth : cameraFitToViewDistance;
        }

        // Add the plane distances (D) to get the distances of the objects from the frustum planes
        minTopDistance += viewFrustum.Top.D;
        minBottomDistance += viewFrustum.Bottom.D;
        minLeftDistance += viewFrustum.Left.D;
        minRightDistance += viewFrustum.Right.D;

        if (originalProjectionType == ProjectionTypes.Perspective)
        {
            // Correct camera resolution distortion and normalization error
            float horizontalFov;
            float verticalFov;
            if (camera.IsHorizontalFieldOfView)
            {
                horizontalFov = camera.FieldOfView;
                verticalFov = camera.FieldOfView / camera.AspectRatio;
            }
            else
            {
                horizontalFov = camera.FieldOfView * camera.AspectRatio;
                verticalFov = camera.FieldOfView;
            }

            var resolutionCorrectionFactorH = 1.0f / MathF.Cos(horizontalFov * MathF.PI / 360);
            var resolutionCorrectionFactorV = 1.0f / MathF.Cos(verticalFov * MathF.PI / 360);

            minLeftDistance *= resolutionCorrectionFactorH;
            minRightDistance *= resolutionCorrectionFactorH;
            minTopDistance *= resolutionCorrectionFactorV;
            minBottomDistance *= resolutionCorrectionFactorV;
        }

        camera.GetCameraPlaneOrientation(out var eyePositionZ, out var eyePositionX, out var eyePositionY);

        var moveVector = eyePositionX * ((minLeftDistance - minRightDistance) * 0.5f) + eyePositionY * ((minBottomDistance - minTopDistance) * 0.5f);

        if (float.IsFinite(moveVector.X) && float.IsFinite(moveVector.Y) && float.IsFinite(moveVector.Z))
            adjustedTarget = origTarget + moveVector;
        else
            adjustedTarget = origTarget;

        var distI = Vector3.Distance(MathUtils.GetPointOnPlane(viewFrustum.Right), MathUtils.GetPointOnPlane(viewFrustum.Left));
        var distJ = Vector3.Distance(MathUtils.GetPointOnPlane(viewFrustum.Top), MathUtils.GetPointOnPlane(viewFrustum.Bottom));

        var distDeltaI = distI - minLeftDistance - minRightDistance;
        var distDeltaJ = distJ - minTopDistance - minBottomDistance;

        float distance;
        if (originalProjectionType == ProjectionTypes.Perspective) // perspective camera
        {
            // when the camera has FreeCameraController, then distance also needs to be altered when perspective camera zooms in or out
            if (camera.ProjectionType == ProjectionTypes.Perspective)
            {
                var factorI = distDeltaI / distI;
                var factorJ = distDeltaJ / distJ;
                var factor = MathF.Max(factorI, factorJ);

                distance = cameraFitToViewDistance * factor;
            }
            else
            {
                distance = MathF.Max(distDeltaI, distDeltaJ) * MathF.Tan(camera.FieldOfView * MathF.PI / 180);
            }
        }
        else
        {
            distance = MathF.Max(distDeltaI, distDeltaJ * camera.AspectRatio);
        }

        // following inspects for bad situation e.g. distances isn't numeric or zero
        if (!float.IsFinite(distance) || MathUtils.IsZero(distance))
            distance = cameraFitToViewDistance;

        return distance;
    }

    private static void CheckAllSceneNodes(SceneNode sceneNode, in BoundingFrustum viewFrustum, ref float minTopDistance, ref float minBottomDistance, ref float minLeftDistance, ref float minRightDistance)
    {
        if (!sceneNode.IsVisible) // No need to check invisible scenenodes
            return;

        switch (sceneNode)
        {
            case GroupNode groupNode:
            {
                foreach (var childSceneNode in groupNode)
                {
                    CheckAllSceneNodes(childSceneNode, viewFrustum, ref minTopDistance, ref minBottomDistance, ref minLeftDistance, ref minRightDistance);
                }

                break;
            }
            case ModelNode modelNode:
            {
                var mesh = modelNode.GetMesh();
                if (mesh != null)
                    CheckSingleMesh(sceneNode, mesh, viewFrustum, ref minTopDistance, ref minBottomDistance, ref minLeftDistance, ref minRightDistance);
                break;
            }
            case LineBaseNode lineNode:
            {
                var lineMesh = lineNode.GetMesh();
                if (lineMesh != null)
                    CheckSingleMesh(sceneNode, lineMesh, viewFrustum, ref minTopDistance, ref minBottomDistance, ref minLeftDistance, ref minRightDistance);
                break;
            }
        }
    }

    private static void CheckSingleMesh(SceneNode sceneNode, Mesh mesh, in BoundingFrustum viewFrustum, ref float minTopDistance, ref float minBottomDistance, ref float minLeftDistance, ref float minRightDistance)
    {
        var frustumTopPlaneNormal = viewFrustum.Top.Normal;
        var frustumBottomPlaneNormal = viewFrustum.Bottom.Normal;
        var frustumLeftPlaneNormal = viewFrustum.Left.Normal;
        var frustumRightPlaneNormal = viewFrustum.Right.Normal;

        var meshMinTopDistance    = float.MaxValue;
        var meshMinBottomDistance = float.MaxValue;
        var meshMinLeftDistance   = float.MaxValue;
        var meshMinRightDistance  = float.MaxValue;
            
        if (mesh is StandardMesh standardMesh) // most meshes are StandardMesh
        {
            var vertices = standardMesh.Vertices;
            if (vertices != null)
            {
                if (sceneNode.IsWorldMatrixIdentity)
                {
                    // Scene node is not transcated - no need to transform positions
                    for (var i = 0; i < vertices.Length; i++)
                    {
                        var position = vertices[i].Position;

                        meshMinTopDistance = MathF.Min(meshMinTopDistance, Vector3.Dot(position, frustumTopPlaneNormal));
                        meshMinBottomDistance = MathF.Min(meshMinBottomDistance, Vector3.Dot(position, frustumBottomPlaneNormal));
                        meshMinLeftDistance = MathF.Min(meshMinLeftDistance, Vector3.Dot(position, frustumLeftPlaneNormal));
                        meshMinRightDistance = MathF.Min(meshMinRightDistance, Vector3.Dot(position, frustumRightPlaneNormal));
                    }
                }
                else 
                {
                    // Transform position from local space to world space
                    for (var i = 0; i < vertices.Length; i++)
                    {
                        var position = vertices[i].Position;
                        position = Vector3.Transform(position, sceneNode.WorldMatrix);

                        meshMinTopDistance = MathF.Min(meshMinTopDistance, Vector3.Dot(position, frustumTopPlaneNormal));
                        meshMinBottomDistance = MathF.Min(meshMinBottomDistance, Vector3.Dot(position, frustumBottomPlaneNormal));
                        meshMinLeftDistance = MathF.Min(meshMinLeftDistance, Vector3.Dot(position, frustumLeftPlaneNormal));
                        meshMinRightDistance = MathF.Min(meshMinRightDistance, Vector3.Dot(position, frustumRightPlaneNormal));
                    }
                }
            }
        }
        else // mesh is generic
        {
            // Only generic MeshBase that supports Positions DataChannel
            var positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
            if (positions != null)
            {
                if (sceneNode.IsWorldMatrixIdentity)
                {
                    // Scene node is not transcated - no need to transform positions
                    for (var i = 0; i < positions.Length; i++)
                    {
                        var position = positions[i];

                        meshMinTopDistance = MathF.Min(meshMinTopDistance, Vector3.Dot(position, frustumTopPlaneNormal));
                        meshMinBottomDistance = MathF.Min(meshMinBottomDistance, Vector3.Dot(position, frustumBottomPlaneNormal));
                        meshMinLeftDistance = MathF.Min(meshMinLeftDistance, Vector3.Dot(position, frustumLeftPlaneNormal));
                        meshMinRightDistance = MathF.Min(meshMinRightDistance, Vector3.Dot(position, frustumRightPlaneNormal));
                    }
                }
                else
                {
                    // Transform positions from local space to world space
                    for (var i = 0; i < positions.Length; i++)
                    {
                        var position = positions[i];
                        position = Vector3.Transform(position, sceneNode.WorldMatrix);

                        meshMinTopDistance = MathF.Min(meshMinTopDistance, Vector3.Dot(position, frustumTopPlaneNormal));
                        meshMinBottomDistance = MathF.Min(meshMinBottomDistance, Vector3.Dot(position, frustumBottomPlaneNormal));
                        meshMinLeftDistance = MathF.Min(meshMinLeftDistance, Vector3.Dot(position, frustumLeftPlaneNormal));
                        meshMinRightDistance = MathF.Min(meshMinRightDistance, Vector3.Dot(position, frustumRightPlaneNormal));
                    }
                }
            }
        }

        minTopDistance    = MathF.Min(minTopDistance, meshMinTopDistance);
        minBottomDistance = MathF.Min(minBottomDistance, meshMinBottomDistance);
        minLeftDistance   = MathF.Min(minLeftDistance, meshMinLeftDistance);
        minRightDistance  = MathF.Min(minRightDistance, meshMinRightDistance);
    }

    
    #region SerializeToJson / DeserializeJson

    /// <summary>
    /// Serialize current values of all public get/set properties of this Camera instance to JSON string. 
    /// </summary>
    /// <returns></returns>
    [RequiresUnreferencedCode("SerializeToJson is incompatible with trimming because it uses Reflection")]
    public string SerializeToJson()
    {
        return SerializeCamera(this);
    }

    /// <summary>
    /// Serialize current values of all public get/set properties of the passed ICamera instance to JSON string. 
    /// </summary>
    /// <returns></returns>
    [RequiresUnreferencedCode("SerializeToJsonInt is incompatible with trimming because it uses Reflection")]
    internal static string SerializeCamera(ICamera camera)
    {
        var type = camera.GetType();

        var sb = new System.Text.StringBuilder();

        sb.Append(type.FullName).Append(','); // Append fully qualified type name (like Telrabex.SharpEngine.Cameras.TargetPositionCamera)
        sb.Append(type.Assembly.GetName().Name); // Append assembly name (like Telrabex.SharpEngine)
        sb.Append(" {");

        var props = type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

        var appendComma = false;
        foreach (var prop in props)
        {
            // Skip write-only and read-only properties (like Version)
            if (prop.CanRead && prop.CanWrite)
            {
                var propValue = prop.GetValue(camera);
                if (propValue != null)
                {
                    string? jsonValueString;

                    var propType = prop.PropertyType;

                    if (propType == typeof(float))
                    {
                        jsonValueString = ((float)propValue).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (propType == typeof(bool))
                    {
                        jsonValueString = (bool)propValue ? "true" : "false";
                    }
                    else if (propType.IsEnum)
                    {
                        jsonValueString = ((int)propValue).ToString();
                    }
                    else if (propType == typeof(string))
                    {
                        jsonValueString = "\"" + (string)propValue + "\"";
                    }
                    else if (propType == typeof(Vector3) || propType == typeof(Vector3?))
                    {
                        var vector3 = (Vector3)propValue;
                        jsonValueString = "\"" + vector3.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + vector3.Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + vector3.Z.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\"";
                    }
                    else if (propType == typeof(Matrix4x4))
                    {
                        jsonValueString = Matrix4x4ToString((Matrix4x4)propValue);
                    }
                    else
                    {
                        // Property type is not supported
                        jsonValueString = null;
                    }

                    if (jsonValueString != null)
                    {
                        if (!appendComma)
                            appendComma = true;
                        else
                            sb.Append(',');

                        sb.Append("\"").Append(prop.Name).Append("\":").Append(jsonValueString);
                    }
                }
            }
        }

        sb.Append("}");

        var s = sb.ToString();
        return s;
    }

    /// <summary>
    /// Deserialize <see cref="ICamera"/> instance from JSON string. See <see cref="SerializeToJson"/> for a method that can serialize camera settings to JSON string.
    /// </summary>
    /// <param name="jsonString">JSON string from previously serialized ICamera object</param>
    /// <returns></returns>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    [RequiresUnreferencedCode("DeserializeJson is incompatible with trimming because it uses Reflection")]
    public static ICamera DeserializeJson(string jsonString)
    {
        if (jsonString == null)
            throw new ArgumentNullException(nameof(jsonString));

        var bracketIndex = jsonString.IndexOf('{');

        // Get the type part before the {...} part
        var cameraTypeString = jsonString.Substring(0, bracketIndex - 1).Trim();

        var cameraType = Type.GetType(cameraTypeString);

        var camera = cameraType == null || !typeof(ICamera).IsAssignableFrom(cameraType) ? null : (ICamera?)Activator.CreateInstance(cameraType, new object?[] { null });
        if (camera == null)
            throw new ArgumentException("Cannot get assembly from string: " + cameraTypeString);

        // Remove part Telrabex.SharpEngine.Cameras.TargetPositionCamera,Telrabex.SharpEngine
        jsonString = jsonString.Substring(bracketIndex + 1, jsonString.Length - bracketIndex - 2);

        var propPairs = jsonString.Split(','); // prop must not have , in string

        foreach (var propStr in propPairs)
        {           
            var attributeStartIndex = propStr.IndexOf('"');
            if (attributeStartIndex == -1)
                continue;

            var theBracketIndex = propStr.IndexOf(':');
            if (theBracketIndex == -1)
                continue;

            var propName = propStr.Substring(attributeStartIndex + 1, theBracketIndex - attributeStartIndex - 2); // -2 is used to remove last " character and the :

            string propValueString;
            if (propStr[theBracketIndex + 1] == '\"') // value is surrounded by " characters
                propValueString = propStr.Substring(theBracketIndex + 2, propStr.Length - theBracketIndex - 3); // -3 is used to remove both " characters and the :
            else
                propValueString = propStr.Substring(theBracketIndex + 1);

            var propInfo = cameraType!.GetProperty(propName);
            if (propInfo == null)
                continue;

            object? propValue;

            var propType = propInfo.PropertyType;

            if (propType == typeof(float))
            {
                propValue = System.Single.Parse(propValueString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (propType == typeof(bool))
            {
                propValue = string.Equals(propValueString, "true", StringComparison.Ordinal);
            }
            else if (propType.IsEnum)
            {
                propValue = Enum.ToObject(propType, System.Int32.Parse(propValueString));
            }
            else if (propType == typeof(string))
            {
                propValue = propValueString;
            }
            else if (propType == typeof(Vector3) || propType == typeof(Vector3?))
            {
                propValue = StringTo3DVector(propValueString);
            }
            else if (propType == typeof(Matrix4x4))
            {
                propValue = StringToMatrix4x4(propValueString);
            }
            else
            {
                propValue = null;
            }

            if (propValue != null)
                propInfo.SetValue(camera, propValue);
        }

        return camera;
    }

    private static string Matrix4x4ToString(Matrix4x4 matrix)
    {
        return "\"" +
               matrix.M11.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M12.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M13.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M14.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +

               matrix.M21.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M22.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M23.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M24.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +

               matrix.M31.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M32.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M33.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M34.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +

               matrix.M41.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M42.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M43.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
               matrix.M44.ToString(System.Globalization.CultureInfo.InvariantCulture) +
               "\"";
    }

    private static Matrix4x4 StringToMatrix4x4(string str)
    {
        var values = str.Split(' ');

        return new Matrix4x4(
               System.Single.Parse(values[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
                                                    
               System.Single.Parse(values[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[6], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
                                                    
               System.Single.Parse(values[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[9], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[10], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[11], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
                                                     
               System.Single.Parse(values[12], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[13], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[14], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[15], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture));
    }

    private static Vector3 StringTo3DVector(string str)
    {
        var values = str.Split(' ');

        return new Vector3(
               System.Single.Parse(values[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
               System.Single.Parse(values[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture));
    }
    #endregion
}
