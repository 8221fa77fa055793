using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// CameraController extends the SharpEngine with interactive camera control.
/// <para>
/// It can be used to control the camera with mouse or touch input. It supports smooth camera changes,
/// customizable rotation center, and other features.
/// </para>
/// </summary>
public abstract partial class CameraController
{
    private SceneView? _sceneView;

    /// <summary>A flag to indicate whether we received pointer or touch pressed.</summary>
    protected bool isPointerProcessing;

    /// <summary>A flag to indicate whether we handled touch manipulation.</summary>
    protected bool isTouchManipulationStarted;

    /// <summary>A flag to indicate whether pointer is captured.</summary>
    protected bool isPointerCaptured;

    /// <summary>A nullable Vector2 to hold the position at which the pointer move or touch manipulation has started.</summary>
    /// <see cref="MoveCamera"/>
    protected Vector2? pointerMoveStartPosition;

    /// <summary>Vector2 to hold the pointer position at which the Shift+Left button is clicked.</summary>
    /// <see cref="StartCameraQuickZoom(Vector2)"/>
    protected Vector2 quickZoomStartPointerPosition;

    /// <summary>A nullable Vector3 to hold a camera rotation center position that was last calculated from the current pointer position (when user pressed the on the 3D View).</summary>
    /// <see cref="GetRotationCenterPositionFromPointerPosition"/>
    protected Vector3? lastCalculatedCameraRotationCenterPosition;

    /// <summary>Vector2 to hold the last position of the pointer (the last point when the IsPointerProcessing was true).</summary>
    protected Vector2 lastPointerPosition;

    /// <summary>Vector2 to hold the last point of zooming performed with pinch touch gesture.</summary>
    protected Vector2 lastZoomPointerPosition;

    /// <summary>Vector2 to hold the position of the pointer that was pressed down.</summary>
    protected Vector2 startPointerPosition;

    /// <summary>A flag to indicate whether camera is rotating (camera's Heading or Attitude is changed).</summary>
    protected bool isCameraRotating;

    /// <summary>A flag to indicate whether camera is moving (camera's position is changing).</summary>
    protected bool isCameraMoving;

    /// <summary>A flag to indicate whether camera is zooming with quick zoom (camera is zoomed after the Shift + Left mouse button is pressed and held).</summary>
    protected bool isCameraQuickZooming;

    /// <summary>A flag to indicate whether the camera rotation is currently smoothed.</summary>
    protected bool isRotationSmoothing;

    /// <summary>A flag to indicate whether the camera movement is currently smoothed.</summary>
    protected bool isMovementSmoothing;

    /// <summary>A flag to indicate whether the camera zoom is currently smoothed.</summary>
    protected bool isZoomSmoothing;

    private Queue<PointerSample>? _cameraPositionStack;

    private const int MaxRotationRecordsCount = 20;
    private const float MaxInertiaRecordAgeMilliseconds = 1000f;

    private DateTime _lastRotationTime;
    private bool _isInvertedCameraRotation;
    private float? _cameraPositionForPointerMove;
    private Vector3? oldCameraRotationCenterPosition;
    private bool _isResetCirpAfterZoom;
    private float quickZoomCameraToCirpDistance;
    private float oldCameraWidth;
    private bool _isSceneUpdatingSubscribed;
    private bool _useRotationSmoothing;
    private bool _useMovementSmoothing;
    private bool _useZoomSmoothing;
    private bool _isAdvancedCustomSmoothEnabled;
    private float _smoothFactor;
    private float _newPointerMoveDx;
    private float _newPointerMoveDy;
    private float _newHeading;
    private float _newAttitude;
    private float _newCameraChangeFactor;
    private float _newCameraDistance = float.NaN;
    private float _newCameraWidth = float.NaN;
    private Vector3? _cameraRotationCenterPositionToRestore;
    private DateTime _lastSmoothingCheckTime;

    private bool _isEnabled = true;
    private float _maxCameraDistance = float.NaN;
    private float _pointerMoveThreshold = 2f;
    private float _quickZoomMaxZoomInFactor = 20f;
    private float _quickZoomZoomOutFactor = 10f;
    private float _quickZoomMaxFactorScreenDistance = 200f;

    private CameraRotationSmoothingDelegate? _customRotationSmoothingFunction;
    private CameraMovementSmoothingDelegate? _customMovementSmoothingFunction;
    private CameraZoomSmoothingDelegate? _customZoomSmoothingFunction;

    private CameraSmoothingPresets _cameraSmoothing;


    /// <summary>
    /// Gets or sets the CameraSmoothing control. Default value is Disabled.
    /// </summary>
    public CameraSmoothingPresets CameraSmoothing
    {
        get => _cameraSmoothing;
        set
        {
            if (_cameraSmoothing == value)
                return;

            _cameraSmoothing = value;

            switch (value)
            {
                case CameraSmoothingPresets.Disabled:
                    isRotationSmoothing = false;
                    isMovementSmoothing = false;

                    if (isZoomSmoothing)
                    {
                        isZoomSmoothing = false;
                        OnCameraZoomEnded();
                    }

                    _useRotationSmoothing = false;
                    _useMovementSmoothing = false;
                    _useZoomSmoothing = false;
                    return;

                case CameraSmoothingPresets.Fast:
                    _smoothFactor = 22.0f;
                    break;

                case CameraSmoothingPresets.Normal:
                    _smoothFactor = 16.0f;
                    break;

                case CameraSmoothingPresets.Slow:
                    _smoothFactor = 9.0f;
                    break;
            }

            if (!_isAdvancedCustomSmoothEnabled)
            {
                _useRotationSmoothing = true;
                _useMovementSmoothing = true;
                _useZoomSmoothing = true;
            }
        }
    }

    #region Events

    /// <summary>
    /// Occurs when the camera is rotation is started (the Heading or Attitude is started to change by pointer or touch input)
    /// </summary>
    public event EventHandler? CameraRotateStarted;

    /// <summary>
    /// Occurs when the camera is rotation is ended (the Heading or Attitude stopped changing by pointer or touch input)
    /// </summary>
    public event EventHandler? CameraRotateEnded;

    /// <summary>
    /// Occurs when the camera movement is started (the camera position is started to change by pointer or touch input)
    /// </summary>
    public event EventHandler? CameraMoveStarted;

    /// <summary>
    /// Occurs when the camera movement is ended (the camera position stopped changing by pointer or touch input)
    /// </summary>
    public event EventHandler? CameraMoveEnded;

    /// <summary>
    /// Occurs when the camera is quick zooming is started (Shift + Left mouse button down is pressed)
    /// </summary>
    public event EventHandler? CameraQuickZoomStarted;

    /// <summary>
    /// Occurs when the camera is quick zooming is ended (Left mouse button up is pressed or touch manipulation is ended)
    /// </summary>
    public event EventHandler? CameraQuickZoomEnded;

    /// <summary>
    /// Occurs when the camera zooming is started (distance is starting to change - with quick zoom or mouse wheel zoom)
    /// </summary>
    public event EventHandler? CameraZoomStarted;

    /// <summary>
    /// Occurs when the camera zooming is ended (distance stopped changing by quick zoom or mouse wheel)
    /// </summary>
    public event EventHandler? CameraZoomEnded;

    #endregion

    #region Constructors
    /// <summary>
    /// Initializes a new instance of the <see cref="CameraController"/> class.
    /// </summary>
    public CameraController()
        : this(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CameraController"/> class.
    /// </summary>
    /// <param name="sceneView">SceneView instance</param>
    public CameraController(SceneView? sceneView)
    {
        SceneView = sceneView;

        _cameraPositionStack = new Queue<PointerSample>();
    }
    #endregion

    #region Public properties
    /// <summary>
    /// Gets or sets the SceneView handled by this CameraController.
    /// <para>
    /// When the previous SceneView is not null, the UnsubscribeSceneView method is called and if the new value is not null, the SubscribeSceneView method is called.
    /// </para>
    /// </summary>
    public SceneView? SceneView
    {
        get => _sceneView;

        set
        {
            if (_sceneView == value)
                return;

            if (_sceneView != null)
                UnsubscribeSceneView();

            _sceneView = value;

            if (value != null)
                SubscribeSceneView();
        }
    }

    /// <summary>
    /// Gets the Camera that is controlled by this CameraController.
    /// </summary>
    public ICamera? Camera => SceneView?.Camera;

    /// <summary>
    /// Gets or sets a value that indicates whether this CameraController is enabled.
    /// <para>
    /// If you need to disable all interactive camera rotations and movements, set the IsEnabled property to false.
    /// </para>
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (_isEnabled == value)
                return;

            _isEnabled = value;

            if (!value)
                EndPointerProcessing();
        }
    }

    /// <summary>
    /// Gets or sets the maximum distance of the camera from the rotation center.
    /// <para>
    /// This property can be used to limit the zooming depth. If your model is in the dephts of the scene, the user could zoom so far that the model is no longer visible.
    /// </para>
    /// <para>
    /// For orthographic cameras this value also limits the ViewWidth.
    /// </para>
    /// </summary>
    public float MaxCameraDistance
    {
        get => _maxCameraDistance;
        set
        {
            if (_maxCameraDistance == value)
                return;

            _maxCameraDistance = value;

            AdjustCameraDistance();
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the pointer wheel can be used to change the Distance of the camera (by default this is enabled).
    /// </summary>
    public bool IsPointerWheelZoomEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the X-axis is inverted when the IsHeadingRotationEnabled is true.
    /// </summary>
    public bool IsXAxisInverted { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the Y-axis is inverted when the IsAttitudeRotationEnabled is true.
    /// </summary>
    public bool IsYAxisInverted { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the X-axis movement is enabled (by default this is enabled). If set to false, the camera position will not change horizontally.
    /// </summary>
    public bool IsXMovementEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the Y-axis movement is enabled (enabled by default). If set to false, the camera position will not change vertically.
    /// </summary>
    public bool IsYMovementEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the camera Heading angle changes are enabled when the pointer is moved horizontally.
    /// </summary>
    public bool IsHeadingRotationEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether the camera Attitude angle changes are enabled when the pointer is moved vertically.
    /// </summary>
    public bool IsAttitudeRotationEnabled { get; set; } = true;

    /// <summary>
    /// Gets or sets a value in pixels for how much pointer must be moved before the rotation starts. This is used to filter out small pointer position changes that could appear when user clicks on the View.
    /// <para>Default value is 2 pixels.</para>
    /// </summary>
    public float PointerMoveThreshold
    {
        get => _pointerMoveThreshold;
        set => _pointerMoveThreshold = value;
    }

    /// <summary>
    /// Gets or sets the quick zoom maximum zoom in factor in quick zoom with the value 20 camera distance will be reduced by 1/20
    /// </summary>
    public float QuickZoomMaxZoomInFactor
    {
        get => _quickZoomMaxZoomInFactor;
        set => _quickZoomMaxZoomInFactor = value;
    }

    /// <summary>
    /// Gets or sets the quick zoom zoom-out factor (by default it is 10). The real value is calculated with the following formula:
    /// <code>
    /// zoomOutFactor = 1.0 + (_quickZoomZoomOutFactor * pointerY / quickZoomScreenDistance);
    /// cameraDistance *= zoomOutFactor;
    /// </code>
    /// </summary>
    public float QuickZoomZoomOutFactor
    {
        get => _quickZoomZoomOutFactor;
        set => _quickZoomZoomOutFactor = value;
    }

    /// <summary>
    /// Gets or sets the quick zoom maximum screen distance (in pixels) (default is 200).
    /// <para>
    /// When user moves the mouse in the upper direction of the zoom start point, the distance of the camera is reduced in relation to the vertical distance between the current and start position
    /// and the max screen distance at which the camera is zoomed at the max speed.
    /// </para>
    /// <para>Max zoom in speed can be limited with the <see cref="QuickZoomMaxZoomInFactor"/> setting.</para>
    /// </summary>
    public float QuickZoomMaxFactorScreenDistance
    {
        get => _quickZoomMaxFactorScreenDistance;
        set => _quickZoomMaxFactorScreenDistance = value;
    }

    /// <summary>
    /// Gets or sets the flag whether the speed of the camera movement depends on the depth at the moved position (default is true)<br />
    /// If set to false, a fixed movement speed is used.
    /// </summary>
    public bool UsePointerPositionForMovementSpeed { get; set; } = true;

    /// <summary>
    /// Gets or sets adjustment value that is used to amplify the pixel changes of the pointer position (relative to the view size) when calculating heading and attitude changes.<br />
    /// Default value is 270.
    /// </summary>
    public float EventsSourceElementRotationChange { get; set; } = 270.0f;

    /// <summary>
    /// Gets or sets a value that indicates whether we want to rotate around the position on which the user has pressed or around the center of the camera (for example 3D object position).
    /// </summary>
    public bool RotateAroundPointerPosition { get; set; }

    /// <summary>
    /// Gets or sets the camera zoom mode. Default value is <see cref="CameraZoomMode.PointerPosition"/>.
    /// </summary>
    public CameraZoomMode ZoomMode { get; set; } = CameraZoomMode.PointerPosition;

    /// <summary>
    /// Gets or sets the pointer wheel change factor. The value should be larger 1. Default value is 1.05. Larger value will cause faster zooming with the pointer wheel.
    /// </summary>
    public float PointerWheelDistanceChangeFactor { get; set; } = 1.05f;

    /// <summary>
    /// Gets or sets a value indicating whether the camera's animation (for example by RotateCameraTo) is stopped when user rotates or moves the camera. Default value is true.
    /// </summary>
    public bool IsCameraAnimationStoppedOnUserAction { get; set; } = true;

    /// <summary>
    /// Gets or sets the action would be called when we need to capture pointer.
    /// <para>
    /// Suggested usage is the following code:
    /// <code>
    /// cameraController.CapturePointerAction = () =>
    /// {
    ///     // Capture pointer here.
    /// };
    /// </code>
    /// </para>
    /// </summary>
    public Action? CapturePointerAction { get; set; }

    /// <summary>
    /// Gets or sets the action would be called when we need to release pointer.
    /// <para>
    /// Suggested usage is the following code:
    /// <code>
    /// cameraController.ReleasePointerCaptureAction = () =>
    /// {
    ///     // Release pointer capture here.
    /// };
    /// </code>
    /// </para>
    /// </summary>
    public Action? ReleasePointerCaptureAction { get; set; }

    /// <summary>
    /// Gets or sets a delegate that would be called to find the center of rotation when we perform pointer down or touch event. By default this finds the position on an object/model. When an object/model is not found, than a point on the plane is returned. This plane is defined as a plane perpendicular to the camera's look direction that contains the current TargetPosition.
    /// </summary>
    public Func<Vector2, bool, Vector3?>?
        CustomRotationCenterPositionProvider; // : Func<Vector2 pointerPosition, bool calculatePositionWhenNoObjectIsHit, Vector3?>?

    #endregion

    #region Public methods

    /// <summary>
    /// Called when a new SceneView is assigned to this CameraController. Override this method to subscribe to the SceneView events.
    /// </summary>
    protected virtual void SubscribeSceneView()
    {
    }

    /// <summary>
    /// Called before the assigned SceneView is changed. This unsubscribes from the SceneUpdating event and ends the pointer processing.
    /// Override this method to unsubscribe from the SceneView events.
    /// </summary>
    protected virtual void UnsubscribeSceneView()
    {
        UnsubscribeSceneUpdating();
        EndPointerProcessing();
    }

    /// <summary>
    /// Changes the distance of the camera and if the camera is looking at the rotation center position (for example at object position), then the camera will also be moved to keep it pointed at the same center position
    /// </summary>
    /// <param name="changeFactor">change factor</param>
    /// <param name="zoomToRotationCenterPosition">set to true to also set the new camera position</param>
    public void ChangeCameraDistance(float changeFactor, bool zoomToRotationCenterPosition = true)
    {
        if (_useZoomSmoothing)
        {
            if (isZoomSmoothing)
            {
                _newCameraChangeFactor *= changeFactor;

                if (!float.IsNaN(_newCameraDistance))
                    _newCameraDistance *= changeFactor;

                if (!float.IsNaN(_newCameraWidth))
                    _newCameraWidth *= changeFactor;
            }
            else
            {
                isZoomSmoothing = true;

                _newCameraChangeFactor = changeFactor;

                if (TryGetCameraDistance(out var distance))
                    _newCameraDistance = distance * changeFactor;
                else
                    _newCameraDistance = float.NaN;

                if (Camera is IOrthographicCamera orthographicCamera)
                    _newCameraWidth = orthographicCamera.ViewWidth * changeFactor;
                else
                    _newCameraWidth = float.NaN;

                _lastSmoothingCheckTime = DateTime.Now;

                if (!_isSceneUpdatingSubscribed)
                    SubscribeSceneUpdating();
            }

            return;
        }

        SetCameraDistance(changeFactor, 0f, 0f, true, zoomToRotationCenterPosition);
    }

    private bool TryGetCameraDistance(out float distance)
    {
        ICamera? camera = Camera;

        if (camera == null)
        {
            distance = 0f;
            return false;
        }

        if (camera is IDistanceCamera distanceCamera)
        {
            distance = distanceCamera.Distance;
            return true;
        }

        if (camera is IFreeCamera freeCamera)
        {
            distance = (freeCamera.TargetPosition - freeCamera.CameraPosition).Length();
            return true;
        }

        distance = 0f;
        return false;
    }

    /// <summary>
    /// Changes the distance of the camera and if the camera is looking at rotation center position (for example at object position) then the camera will also be moved to keep it pointed at the same center position
    /// </summary>
    protected void SetCameraDistance(float changeFactor, float newDistance, float newCameraWidth, bool useChangeFactor, bool zoomToRotationCenterPosition)
    {
        ICamera? camera = Camera;

        if (camera == null)
            return;


        var targetPositionCamera    = camera as TargetPositionCamera;
        var targetRotationCamera    = camera as IRotationCenterPositionCamera;
        var orthographicCamera      = camera as IOrthographicCamera;

        var isOrthographicCamera = orthographicCamera != null && camera.ProjectionType == ProjectionTypes.Orthographic;

        // when MaxCameraDistance is set, use it to limit the zoom out
        float maxCameraDistance     = MaxCameraDistance;
        bool usedMaxCameraDistance  = !float.IsNaN(maxCameraDistance) && !float.IsInfinity(maxCameraDistance);
            

        // distance camera
        if (targetPositionCamera != null)
        {
            var isMoved = false;

            if (zoomToRotationCenterPosition && targetRotationCamera != null)
            {
                if (targetRotationCamera.RotationCenterPosition.HasValue)
                {
                    Vector3 rotationCenterPosition = targetRotationCamera.RotationCenterPosition.Value;
                    Vector3 targetPosition         = targetPositionCamera.TargetPosition;
                    Vector3 cameraPosition         = targetPositionCamera.GetCameraPosition();

                    Vector3 lookDirection = targetPosition - cameraPosition;
                    Vector3 newPosition;

                    if (usedMaxCameraDistance)
                    {
                        if (useChangeFactor)
                        {
                            var currentDistance = lookDirection.Length();
                            if (currentDistance * changeFactor > maxCameraDistance) // distance would be too large - repair the changedFactor
                                changeFactor = maxCameraDistance / currentDistance;
                        }
                        else
                        {
                            // for newDistance
                            if (newDistance > maxCameraDistance)
                                newDistance = maxCameraDistance;
                        }
                    }


                    lookDirection = Vector3.Normalize(lookDirection);

                    newPosition = rotationCenterPosition - cameraPosition;

                    if (useChangeFactor)
                    {
                        newPosition *= (1f - changeFactor);
                        cameraPosition += newPosition;
                    }
                    else
                    {
                        newPosition    = Vector3.Normalize(newPosition);
                        cameraPosition = rotationCenterPosition - newPosition * newDistance;
                    }

                    if (useChangeFactor)
                    {
                        if (isOrthographicCamera)
                        {
                            newDistance = targetPositionCamera.Distance * changeFactor;  // the camera distance must be increased for the same factor

                            if (usedMaxCameraDistance && newDistance > maxCameraDistance)
                                newDistance = maxCameraDistance;
                        }
                        else
                        {
                            newDistance = (rotationCenterPosition - cameraPosition).Length();
                        }
                    }

                    targetPosition = cameraPosition + lookDirection * newDistance;

                    if (MathUtils.IsFinite(targetPosition))
                        targetPositionCamera.TargetPosition = targetPosition;

                    if (float.IsFinite(newDistance))
                        targetPositionCamera.Distance = newDistance;

                    if (!isOrthographicCamera && float.IsFinite(newDistance))
                        targetPositionCamera.ViewWidth = newDistance;

                    isMoved = true;
                }
            }

            if (!isMoved)
            {
                if (!isOrthographicCamera)
                {
                    if (useChangeFactor)
                        newDistance = targetPositionCamera.Distance * changeFactor;

                    if (usedMaxCameraDistance && newDistance > maxCameraDistance)
                        newDistance = maxCameraDistance;

                    if (float.IsFinite(newDistance))
                        targetPositionCamera.Distance = newDistance;
                }
            }
        }
        else if (camera is FirstPersonCamera firstPersonCamera)
        {
            var moveAdjustment = GetCameraMoveAdjustment();
            moveAdjustment *= 20.0f;

            if (changeFactor > 1)
            {
                // move camera backward
                firstPersonCamera.MoveBackward(moveAdjustment);
            }
            else
            {
                // move camera forward
                firstPersonCamera.MoveForward(moveAdjustment);
            }
        }
        else if (camera is IFreeCamera freeCamera)
        {
            var targetPosition = freeCamera.TargetPosition;
            var cameraPosition = freeCamera.CameraPosition;

            if (usedMaxCameraDistance)
            {
                if (useChangeFactor)
                {
                    var currentDistance = (targetPosition - cameraPosition).Length();
                    if (currentDistance * changeFactor > maxCameraDistance) // distance would be too large - repair the changedFactor
                        changeFactor = maxCameraDistance / currentDistance;
                }
                else
                {
                    // for newDistance
                    if (newDistance > maxCameraDistance)
                        newDistance = maxCameraDistance;
                }
            }

            var isMoved = false;

            if (zoomToRotationCenterPosition && targetRotationCamera != null)
            {
                Vector3? rotationCenterPosition = targetRotationCamera.RotationCenterPosition;
                if (rotationCenterPosition.HasValue)
                {
                    var lookDirection = targetPosition - cameraPosition;
                    lookDirection = Vector3.Normalize(lookDirection);

                    var centerPosition    = rotationCenterPosition.Value;
                    var centerToCamera = rotationCenterPosition.Value - cameraPosition;

                    if (useChangeFactor)
                    {
                        centerToCamera *= (1f - changeFactor);
                        cameraPosition += centerToCamera;
                    }
                    else
                    {
                        centerToCamera = Vector3.Normalize(centerToCamera);
                        cameraPosition = centerPosition - centerToCamera * newDistance;
                    }

                    if (useChangeFactor)
                        newDistance = (centerPosition - cameraPosition).Length();
                    

                    targetPosition = cameraPosition + lookDirection * newDistance;

                    if (MathUtils.IsFinite(cameraPosition))
                        freeCamera.CameraPosition = cameraPosition;

                    if (MathUtils.IsFinite(targetPosition))
                        freeCamera.TargetPosition = targetPosition;

                    isMoved = true;
                }
            }

            if (!isMoved)
            {
                var targetToCamera = targetPosition - cameraPosition;

                Vector3 newPosition;

                if (useChangeFactor)
                {
                    newPosition = targetPosition -
                                  (targetToCamera * changeFactor); // when changeFactor is larger than 1 move camera away from target, else move closer to target
                }
                else
                {
                    targetToCamera = Vector3.Normalize(targetToCamera);
                    newPosition =
                        targetPosition -
                        targetToCamera * newDistance;
                }
                 

                if (MathUtils.IsFinite(newPosition))
                    freeCamera.CameraPosition = newPosition;
            }
        }


        #region Set new camera width
        if (isOrthographicCamera && orthographicCamera != null)
        {
            if (useChangeFactor)
                newCameraWidth = orthographicCamera.ViewWidth * changeFactor;

            if (usedMaxCameraDistance && newCameraWidth > maxCameraDistance)
                newCameraWidth = maxCameraDistance;

            if (float.IsFinite(newCameraWidth))
                orthographicCamera.ViewWidth = newCameraWidth;

            if (camera is IPerspectiveCamera perspectiveCamera && camera is IDistanceCamera distanceCamera)
            {
                newDistance = newCameraWidth / MathF.Tan((perspectiveCamera.FieldOfView * MathF.PI) / 180f);

                if (usedMaxCameraDistance && newDistance > maxCameraDistance)
                    newDistance = maxCameraDistance;

                if (float.IsFinite(newDistance))
                    distanceCamera.Distance = newDistance;
            }
        }
        #endregion
    }

    /// <summary>
    /// Returns the adjustment factor for camera movement based on the camera settings and field of view.
    /// </summary>
    /// <returns>Returns the adjustment factor</returns>
    protected virtual float GetCameraMoveAdjustment(float? cameraDistance = null)
    {
        if (Camera == null || _sceneView == null || !MathUtils.IsNonZeroPositive((float)_sceneView.Width))
            return 0f;

        float scale;

        if (Camera.ProjectionType == ProjectionTypes.Perspective)
        {
            if (Camera is IPerspectiveCamera perspectiveCamera)
            {
                float distance = cameraDistance != null ? cameraDistance.Value : (TryGetCameraDistance(out var tempDistance) ? tempDistance : 0f);

                scale = MathF.Tan((perspectiveCamera.FieldOfView / 360f) * MathF.PI) * 2f * distance;
            }
            else
            {
                scale = 0f;
            }
        }
        else if (Camera.ProjectionType == ProjectionTypes.Orthographic)
        {
            if (Camera is IOrthographicCamera orthographicCamera)
            {
                scale = orthographicCamera.ViewWidth;
            }
            else
            {
                scale = 0f;
            }
        }
        else
        {
            scale = 0f;
        }

        float cameraMoveAdjustment;
        
        if (scale > 0)
            cameraMoveAdjustment = scale / (float)_sceneView.Width;
        else
            cameraMoveAdjustment = 1;

        return cameraMoveAdjustment;
    }

    /// <summary>
    /// The code is called when pointer or touch is pressed
    /// </summary>
    protected void StartCameraRotation(Vector2 pointerPosition)
    {
        if (Camera == null)
            return;

        isCameraRotating = true;

        if (RotateAroundPointerPosition)
        {
            // When RotateAroundPointerPosition is true, we must change the RotationCenterPosition of the camera.

            bool isUpdated = UpdateRotationCenterPosition(pointerPosition, false);

            if (!isUpdated)
                throw new NotSupportedException("RotateAroundPointerPosition is true and the Camera does not support changing the RotationCenterPosition");
        }


        if (_useRotationSmoothing)
        {
            // Smoothing supported only for SphericalCamera

            if (Camera is SphericalCamera sphericalCamera)
            {
                // Normalize two angles to be in (-180 to 180] range, that is, greater than -180 and less than or equal to 180
                _newHeading     = CameraUtils.NormalizeAngleTo180(sphericalCamera.Heading);
                _newAttitude    = CameraUtils.NormalizeAngleTo180(sphericalCamera.Attitude);

                _lastSmoothingCheckTime = DateTime.Now;

                isRotationSmoothing = true;
            }
        }

        OnCameraRotateStarted();
    }

    /// <summary>
    /// The code is called when pointer or touch is released and the camera is not rotating anymore. This stops the rotation smoothing.
    /// </summary>
    protected void EndCameraRotation()
    {
        if (!isCameraRotating)
            return;

        isCameraRotating = false;

        if (isRotationSmoothing)
        {
            if (_isSceneUpdatingSubscribed && !isMovementSmoothing && !isZoomSmoothing)
                UnsubscribeSceneUpdating();

            isRotationSmoothing = false;
        }

        OnCameraRotateEnded();
    }

    /// <summary>
    /// The code is called when pointer or touch is pressed
    /// </summary>
    protected void StartCameraMovement()
    {
        if (Camera == null)
            return;

        isCameraMoving = true;

        if (_useMovementSmoothing)
        {
            _newPointerMoveDx = 0f;
            _newPointerMoveDy = 0f;

            _lastSmoothingCheckTime = DateTime.Now;
            isMovementSmoothing     = true;
        }

        OnCameraMoveStarted();
    }

    /// <summary>
    /// The code is called when pointer or touch is released and the camera is not moving anymore. This stops the movement smoothing.
    /// </summary>
    protected void EndCameraMovement()
    {
        isCameraMoving = false;

        if (isMovementSmoothing)
        { 
            if (_isSceneUpdatingSubscribed && !isRotationSmoothing && !isZoomSmoothing)
                UnsubscribeSceneUpdating();

            isMovementSmoothing = false;
        }

        OnCameraMoveEnded();
    }

    /// <summary>
    /// The code is called when Shift-pointer or touch is pressed
    /// </summary>
    protected void StartCameraQuickZoom(Vector2 pointerPosition)
    {
        if (Camera == null)
            return;

        isCameraQuickZooming = true;

        quickZoomStartPointerPosition = pointerPosition;

        // IMPORTANT:
        // First we MUST update the RotationCenterPosition for quick zoom.

        bool isCenterRotationUpdated = false;

        if (ZoomMode == CameraZoomMode.PointerPosition)
        {
            // The position is restored as RotationCenterPosition in EndPointerProcessing
            oldCameraRotationCenterPosition = GetCameraRotationCenterPosition();


            if (!UpdateRotationCenterPosition(pointerPosition, true))
                throw new NotSupportedException("ZoomMode is set to PointerPosition and the Camera does not support changing the RotationCenterPosition");

            _isResetCirpAfterZoom = true;

            if (lastCalculatedCameraRotationCenterPosition.HasValue)
            {
                quickZoomCameraToCirpDistance = (Camera.GetCameraPosition() - lastCalculatedCameraRotationCenterPosition.Value).Length();
                isCenterRotationUpdated = true;
            }
        }
        else if (ZoomMode == CameraZoomMode.CameraRotationCenterPosition)
        {
            Vector3? cameraRotationCenterPosition = GetCameraRotationCenterPosition();
            if (cameraRotationCenterPosition.HasValue)
            {
                quickZoomCameraToCirpDistance = (Camera.GetCameraPosition() - cameraRotationCenterPosition.Value).Length();
                isCenterRotationUpdated = true;

                _isResetCirpAfterZoom = false;
                oldCameraRotationCenterPosition = null;
            }
        }

        if (!isCenterRotationUpdated)
        {
            _isResetCirpAfterZoom = false;
            oldCameraRotationCenterPosition = null;

            if (!TryGetCameraDistance(out quickZoomCameraToCirpDistance))
            {
                // Cannot get cameraToCenterRotationDistance
                isCameraQuickZooming = false;
                return;
            }
        }

        if (Camera is IOrthographicCamera orthographicCamera)
        {
            oldCameraWidth = orthographicCamera.ViewWidth;
        }

        OnCameraQuickZoomStarted();
    }

    protected void EndCameraQuickZoom()
    {
        isCameraQuickZooming = false;

        OnCameraQuickZoomEnded();
    }

    /// <summary>
    /// Rotate the camera for the specified pointer distance
    /// </summary>
    /// <param name="pointerDx">x distance of the pointer movement</param>
    /// <param name="pointerDy">y distance of the pointer movement</param>
    public virtual void RotateCamera(float pointerDx, float pointerDy)
    {
        if (Camera == null)
            return;

        if (!IsHeadingRotationEnabled)
            pointerDx = 0f;

        if (!IsAttitudeRotationEnabled)
            pointerDy = 0f;

        float dx, dy;

        if (_sceneView != null && MathUtils.IsNonZeroPositive((float)_sceneView.Width) && MathUtils.IsNonZeroPositive((float)_sceneView.Height))
        {
            dx = pointerDx *
                 EventsSourceElementRotationChange *
                 (float)_sceneView.DpiScaleX /
                 (float)_sceneView.Width;

            dy = -pointerDy *
                 EventsSourceElementRotationChange *
                 (float)_sceneView.DpiScaleY /
                 (float)_sceneView.Height;
        }
        else
        {
            dx = pointerDx;
            dy = -pointerDy;
        }

        if (IsXAxisInverted)
            dx = -dx;

        if (IsYAxisInverted)
            dy = -dy;

        if (_isInvertedCameraRotation)
        {
            dx = -dx;
        }


        if (isRotationSmoothing)
        {
            // Smoothing of camera rotation is handled by the CheckSmoothingCode method
            _newHeading = CameraUtils.NormalizeAngleTo180(_newHeading + dx);
            _newAttitude = CameraUtils.NormalizeAngleTo180(_newAttitude + dy);

            CheckSmoothingCode();
        }
        else
        {
            Camera.RotateCamera(dx, dy);

            AddLastRotation(dx, dy);
        }
    }

    /// <summary>
    /// Move the camera for the specified pointer distance
    /// </summary>
    /// <param name="pointerDx">x distance of the pointer movement</param>
    /// <param name="pointerDy">y distance of the pointer movement</param>
    public virtual void MoveCamera(float pointerDx, float pointerDy)
    {
        if (Camera == null)
            return;

        if (!IsXMovementEnabled)
            pointerDx = 0f;

        if (!IsYMovementEnabled)
            pointerDy = 0f;

        if (isMovementSmoothing)
        {
            // Smoothing of camera movement is handled by the CheckSmoothingCode method
            _newPointerMoveDx += pointerDx;
            _newPointerMoveDy += pointerDy;

            CheckSmoothingCode();
        }
        else
        {
            MoveCameraInternal(Camera, pointerDx, pointerDy);
        }
    }

    private void MoveCameraInternal(ICamera camera, float pointerDx, float pointerDy)
    {
        var moveAdjustment = GetCameraMoveAdjustment(_cameraPositionForPointerMove);

        if (moveAdjustment <= 0)
            return;

        float dx = -pointerDx * moveAdjustment;
        float dy = pointerDy * moveAdjustment;

        if (_sceneView != null && !_sceneView.Scene.IsRightHandedCoordinateSystem)
            dx = -dx; // for left handed coordinate system we need to change the sign

        var moveVector = CameraUtils.StrafeCamera(dx, dy, 0, camera);

        if (camera is ITargetPositionCamera targetPositionCamera)
            targetPositionCamera.TargetPosition += moveVector;

        if (camera is ICameraPositionCamera cameraPositionCamera)
            cameraPositionCamera.CameraPosition += moveVector;
    }

    /// <summary>
    /// Performs the camera zoom as in the Quick zoom when the left mouse button (or touch) is pressed and user moves the pointer (or fingers).
    /// <para>
    /// When pointer's Y position is smaller that the initial Y position, that the camera zooms in, else it zooms out.
    /// </para>
    /// </summary>
    public virtual void QuickZoomCamera(Vector2 startPointerPosition, Vector2 currentPointerPosition)
    {
        if (Camera == null)
            return;

        float yScreenDistance = startPointerPosition.Y - currentPointerPosition.Y;
        if (-0.1 < yScreenDistance && yScreenDistance < 0.1) // when there is no Y move, skip the processing
            return;

        float maxScreenDistance     = QuickZoomMaxFactorScreenDistance;
        bool  isZoomNegative        = yScreenDistance > 0.0;

        float zoomFactor;

        if (isZoomNegative)
        {
            // user has moved mouse up from the downPoint -> zoom in
            yScreenDistance = Math.Min(maxScreenDistance, yScreenDistance); // do not allow yScreenDistance to be larger than maxScreenDistance
            float maxZoomInFactor = 1 / QuickZoomMaxZoomInFactor;
            zoomFactor = 1.0f - (1.0f - maxZoomInFactor) * (yScreenDistance / maxScreenDistance);
        }
        else
        {
            zoomFactor = 1.0f + QuickZoomZoomOutFactor * (-yScreenDistance / maxScreenDistance);
        }

        float newCameraWidth = zoomFactor * oldCameraWidth;


        #region When smoothing is used -> Use new smooth settings
        if (_useZoomSmoothing)
        {
            if (!isZoomSmoothing)
            {
                isZoomSmoothing = true;
                _lastSmoothingCheckTime = DateTime.Now;

                // Smoothing of camera zoom is handled by the SceneUpdating event handler
                if (!_isSceneUpdatingSubscribed)
                    SubscribeSceneUpdating();
            }


            float newDistanceChange = zoomFactor * quickZoomCameraToCirpDistance;

            _newCameraDistance     = newDistanceChange;
            _newCameraWidth        = newCameraWidth;
            _newCameraChangeFactor = 0.0f; // change offset must be set to 0
        }
        #endregion
        else
        {
            float newSizeFactor;

            // no smoothing -> calculate new camera Width and Distance from new camera width
            if (Camera.ProjectionType == ProjectionTypes.Orthographic)
            {
                if (Camera is IOrthographicCamera orthographicCamera)
                {
                    newSizeFactor = newCameraWidth / orthographicCamera.ViewWidth;
                    SetCameraDistance(newSizeFactor, 0f, 0f, true, ZoomMode != CameraZoomMode.PointerPosition);

                    return;
                }
            }


            // Perspective Camera
            float newSize = zoomFactor * quickZoomCameraToCirpDistance;

            SetCameraDistance(0f, newSize, newCameraWidth, false, ZoomMode != CameraZoomMode.PointerPosition);
        }
    }



    /// <summary>
    /// Sets the _cameraPositionForPointerMove with the distance to the point on which the specified pointerPosition hit the object.
    /// </summary>
    protected void SetCameraPositionForPointerMove(Vector2 pointerPosition)
    {
        if (!UsePointerPositionForMovementSpeed || Camera == null)
            return;

        Vector3? rotationCenterPosition = GetRotationCenterPositionFromPointerPosition(pointerPosition, false);

        if (!rotationCenterPosition.HasValue)
            return;

        Vector3 cameraPosition = Camera.GetCameraPosition();

        _cameraPositionForPointerMove = (rotationCenterPosition.Value - cameraPosition).Length();
    }


    /// <summary>
    /// Called when pointer or touch is released - this method will reset the pointer pressed state and invoke EndCameraRotation and EndCameraMovement methods.
    /// </summary>
    protected virtual void EndPointerProcessing()
    {
        if (!isPointerProcessing && !isTouchManipulationStarted)
            return; // Nothing to do

        isPointerProcessing = false;
        _isInvertedCameraRotation = false;

        pointerMoveStartPosition = null;

        if (_isResetCirpAfterZoom)
        {
            SetCameraRotationCenterPosition(oldCameraRotationCenterPosition);
            _isResetCirpAfterZoom = false;
            oldCameraRotationCenterPosition = null;
        }

        ReleasePointerCapture();

        if (isCameraRotating)
            EndCameraRotation();

        if (isCameraMoving)
        {
            isCameraMoving = false;

            _cameraPositionForPointerMove = null;

            EndCameraMovement();
        }

        if (isCameraQuickZooming)
            EndCameraQuickZoom();


        // resume animation (or easing rotation) after user stopped interactive changing of camera
        ResumeAnimationOrStartRotationEasing();
    }

    #endregion

    #region Private and Protected methods

    private void AdjustCameraDistance()
    {
        if (float.IsNaN(MaxCameraDistance) || float.IsInfinity(MaxCameraDistance) || Camera == null)
            return;


        // distance camera
        if (Camera is IDistanceCamera distanceCamera)
        {
            if (distanceCamera.Distance > MaxCameraDistance)
                distanceCamera.Distance = MaxCameraDistance;
        }
        else if (Camera is ITargetPositionCamera targetPositionCamera)
        {
            if (Camera is ICameraPositionCamera cameraPositionCamera)
            {
                if ((cameraPositionCamera.CameraPosition - targetPositionCamera.TargetPosition).Length() > MaxCameraDistance)
                {
                    Vector3 lookDirection = Camera.GetLookDirection();

                    cameraPositionCamera.CameraPosition = targetPositionCamera.TargetPosition - lookDirection * MaxCameraDistance;
                }
            }
        }


        if (Camera.ProjectionType == ProjectionTypes.Orthographic)
        {
            // orthografic camera
            if (Camera is IOrthographicCamera orthographicCamera)
            {
                if (orthographicCamera.ViewWidth > MaxCameraDistance)
                    orthographicCamera.ViewWidth = MaxCameraDistance;
            }
        }
    }

    protected bool UpdateRotationCenterPosition(Vector2 pointerPosition, bool calculatePositionWhenNoObjectIsHit)
    {
        var canUpdateRotationCenter = IsCameraRotationCenterPositionSupported();

        if (!canUpdateRotationCenter)
            return false;

        Vector3? rotationCenterPosition = GetRotationCenterPositionFromPointerPosition(pointerPosition, calculatePositionWhenNoObjectIsHit);

        if (!rotationCenterPosition.HasValue || MathUtils.IsFinite(rotationCenterPosition.Value))
            SetCameraRotationCenterPosition(rotationCenterPosition);

        lastCalculatedCameraRotationCenterPosition = rotationCenterPosition;

        return true;
    }

    protected void SuspendAnimationOrStopEasingRotation()
    {
        if (Camera is IRotatingCamera rotatingCamera)
        {
            if (Camera is Camera animatedCamera)
            {
                if (rotatingCamera.IsRotating)
                    animatedCamera.SuspendRotationUpdates();
            }
        }
    }

    protected void ResumeAnimationOrStartRotationEasing()
    {
        if (Camera is IRotatingCamera rotatingCamera)
        {
            if (Camera is Camera animatedCamera)
            {
                if (rotatingCamera.IsRotating)
                    animatedCamera.ResumeRotationUpdates();
            }
        }
    }

    /// <summary>
    /// Called to capture the pointer via the CapturePointerAction (after calling the CapturePointerAction, the isPointerCaptured is set to true and the pointer is released in EndPointerProcessing).
    /// </summary>
    protected virtual void CapturePointer()
    {
        if (isPointerCaptured || CapturePointerAction == null)
            return;

        CapturePointerAction();
        isPointerCaptured = true;
    }

    /// <summary>
    /// Called to release the captured pointer via the ReleasePointerCaptureAction.
    /// </summary>
    protected virtual void ReleasePointerCapture()
    {
        if (!isPointerCaptured || ReleasePointerCaptureAction == null)
            return;

        ReleasePointerCaptureAction();
        isPointerCaptured = false;
    }

    /// <summary>
    /// Try to get the RotationCenterPosition from the current Camera.
    /// <para>
    /// When the current camera is not an IRotationCenterPositionCamera, null is returned.
    /// </para>
    /// </summary>
    /// <returns>center position vector or null</returns>
    protected Vector3? GetCameraRotationCenterPosition()
    {
        if (Camera is IRotationCenterPositionCamera targetPositionCameraBase)
            return targetPositionCameraBase.RotationCenterPosition;

        return null;
    }

    /// <summary>
    /// Try to change the RotationCenterPosition on IRotationCenterPositionCamera camera from the current Camera.
    /// </summary>
    /// <param name="rotationCenterPosition">rotation center position</param>
    /// <returns>is new rotation center position set</returns>
    protected bool SetCameraRotationCenterPosition(Vector3? rotationCenterPosition)
    {
        if (Camera is IRotationCenterPositionCamera targetPositionCameraBase)
        {
            targetPositionCameraBase.RotationCenterPosition = rotationCenterPosition;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true if the active camera supports to changing the rotation center position
    /// </summary>
    /// <returns>true if the active camera supports to changing the rotation center position</returns>
    protected bool IsCameraRotationCenterPositionSupported()
    {
        return Camera is IRotationCenterPositionCamera;
    }

    /// <summary>
    /// Calculates the position on which the pointer hits the visible 3D objects.
    /// </summary>
    /// <param name="pointerPosition">current pointer position</param>
    /// <param name="calculatePositionWhenNoObjectIsHit">
    /// when true and the ray does not hit any object, then a point on the plane that goes through the camera's TargetPosition and is perpendicular to the look direction is returned;
    /// when false, then null is returned
    /// </param>
    /// <returns>center position or null</returns>
    protected virtual Vector3? GetRotationCenterPositionFromPointerPosition(Vector2 pointerPosition, bool calculatePositionWhenNoObjectIsHit)
    {
        if (_sceneView == null)
            return null;

        // When custom CustomRotationCenterPositionProvider method is defined, then call it when we need to calculate the position under the pointer
        if (CustomRotationCenterPositionProvider != null)
            return CustomRotationCenterPositionProvider(pointerPosition, calculatePositionWhenNoObjectIsHit);

        Vector3? rotationCenterPosition;


        var ray = _sceneView.GetRayFromNearPlane(pointerPosition.X, pointerPosition.Y, true);
        if (!ray.IsValid)
            return null;

        var hitResult = _sceneView.GetClosestHitObject(ray);


        // When using HitTest
        if (hitResult != null)
        {
            rotationCenterPosition = hitResult.HitPosition;
        }
        // With calculating the crossing with plane...
        else if (calculatePositionWhenNoObjectIsHit && Camera != null)
        {
            // Calculate intersection with a plane

            var targetPositionCamera = Camera as ITargetPositionCamera;
            if (targetPositionCamera != null)
            {
                var cameraPosition = Camera.GetCameraPosition();

                // First calculate the plane that is orthogonal to camera's look direction at the target position
                var planeDistance = (cameraPosition - targetPositionCamera.TargetPosition).Length();

                if (planeDistance > 0 && !double.IsNaN(planeDistance))
                {
                    Vector3 rotationCenterOnPlanePosition;


                    if (Camera.ProjectionType == ProjectionTypes.Orthographic)
                    {
                        if (Camera is IOrthographicCamera orthographicCamera && SceneView != null)
                        {
                            float sceneViewWidth    = (SceneView.Width / SceneView.DpiScaleX);
                            float sceneViewHeight   = (SceneView.Height / SceneView.DpiScaleY);

                            float xShift            = (pointerPosition.X - sceneViewWidth * 0.5f) / sceneViewWidth;
                            float yShift            = (pointerPosition.Y - sceneViewHeight * 0.5f) / sceneViewHeight;

                            float screenWidth       = orthographicCamera.ViewWidth;
                            float screenHeight      = screenWidth / Camera.AspectRatio;

                            Vector3 lookDirection   = Vector3.Normalize(Camera.GetLookDirection());

                            Vector3 upDirection     = Vector3.Normalize(Camera.GetUpDirection());

                            Vector3 rightDirection  = Vector3.Cross(lookDirection, upDirection);


                            rotationCenterOnPlanePosition = cameraPosition + rightDirection * screenWidth * xShift - upDirection * screenHeight * yShift;
                        }
                        else
                        {
                            // Default value for Orthographic camera
                            rotationCenterOnPlanePosition = cameraPosition;
                        }
                    }
                    else
                    {
                        // Perspective Camera
                        rotationCenterOnPlanePosition = cameraPosition;
                    }


                    // Use the returned value to set the CenterRotationPosition at this time
                    rotationCenterPosition = rotationCenterOnPlanePosition + ray.Direction * planeDistance;
                }
                else
                {
                    rotationCenterPosition = null;
                }
            }
            else
            {
                rotationCenterPosition = null;
            }
        }
        else
        {
            rotationCenterPosition = null;
        }

        return rotationCenterPosition;
    }

    /// <summary>
    /// Raise the CameraRotateStarted event
    /// </summary>
    protected void OnCameraRotateStarted()
    {
        CameraRotateStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raise the CameraRotateEnded event
    /// </summary>
    protected void OnCameraRotateEnded()
    {
        CameraRotateEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raise the CameraMoveStarted event
    /// </summary>
    protected void OnCameraMoveStarted()
    {
        CameraMoveStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raise the CameraMoveEnded event
    /// </summary>
    protected void OnCameraMoveEnded()
    {
        CameraMoveEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raise the CameraQuickZoomStarted event
    /// </summary>
    protected void OnCameraQuickZoomStarted()
    {
        CameraQuickZoomStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raise the CameraQuickZoomEnded event
    /// </summary>
    protected void OnCameraQuickZoomEnded()
    {
        CameraQuickZoomEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raise the CameraZoomStarted event
    /// </summary>
    protected void OnCameraZoomStarted()
    {
        CameraZoomStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raise the CameraZoomEnded event
    /// </summary>
    protected void OnCameraZoomEnded()
    {
        CameraZoomEnded?.Invoke(this, EventArgs.Empty);
    }

    private void AddLastRotation(float dx, float dy)
    {
        if (!(Camera is SphericalCamera))
            return;

        var now = DateTime.Now;

        if (_lastRotationTime != DateTime.MinValue) // when _lastRotationTime is DateTime.MinValue than this is the first recorded rotation
        {
            // if time between two last recordings is less than 20 ms, don't record it
            if ((now - _lastRotationTime).TotalMilliseconds < MaxRotationRecordsCount)
                return;
        }

        if (_cameraPositionStack == null)
            _cameraPositionStack = new Queue<PointerSample>(MaxRotationRecordsCount);

        if (_cameraPositionStack.Count >= MaxRotationRecordsCount)
            _cameraPositionStack.Dequeue();

        var cameraPositionParameters = new PointerSample(now, dx, dy);

        _cameraPositionStack.Enqueue(cameraPositionParameters);

        _lastRotationTime = now;
    }

    private bool GetCameraSpeed(out float headingSpeed, out float attitudeSpeed)
    {
        // divide average heading and attitude by time elapsed from first to last record

        if (_cameraPositionStack == null || _cameraPositionStack.Count < 3) // need at least 3 points
        {
            headingSpeed = 0;
            attitudeSpeed = 0;
            return false;
        }

        float heading = 0;
        float attitude = 0;

        var cameraRotationRecords = new List<PointerSample>(_cameraPositionStack.Count);

        foreach (var record in _cameraPositionStack)
        {
            heading += record.YawAccumulated; // calculate cummulative headings and attitudes
            attitude += record.PitchAccumulated;

            var newRecord = new PointerSample(record.Timestamp, heading, attitude);
            cameraRotationRecords.Add(newRecord);
        }

        _cameraPositionStack.Clear(); // reset for next use

        _lastRotationTime = DateTime.MinValue;

        // reverse to order (most recent first)
        cameraRotationRecords.Reverse();


        var latest  = cameraRotationRecords[0];

        var last    = cameraRotationRecords.Last();
        var lastTime = last.Timestamp;
            
        var latestTime = latest.Timestamp;


        var timeDiffMs = (latestTime - lastTime).TotalMilliseconds;

        if (timeDiffMs > 200) // if the time duration between the last records is more than 200 ms, than there is no inertia scrolling
        {
            // keep just one record that is less than 1 second older than the last record
            int useIndex = -1;
            for (var i = 2; i < cameraRotationRecords.Count; i++)
            {
                timeDiffMs = (latestTime - cameraRotationRecords[i].Timestamp).TotalMilliseconds;

                if (timeDiffMs > 200)
                {
                    if (timeDiffMs < MaxInertiaRecordAgeMilliseconds)
                        useIndex = i;

                    break;
                }
            }

            if (useIndex == -1)
            {
                headingSpeed = 0;
                attitudeSpeed = 0;
                return false;
            }

            last = cameraRotationRecords[useIndex];
        }

        if (latest.Timestamp.Ticks == last.Timestamp.Ticks)
        {
            headingSpeed = 0;
            attitudeSpeed = 0;

            return false;
        }

        var durationInSeconds = (float)(latest.Timestamp - last.Timestamp).TotalSeconds;

        headingSpeed = -MathUtils.GetSignedAngleDiff(latest.YawAccumulated, last.YawAccumulated) / durationInSeconds;
        attitudeSpeed = -MathUtils.GetSignedAngleDiff(latest.PitchAccumulated, last.PitchAccumulated) / durationInSeconds;

        return true;
    }

    #region easing functions
    /// <summary>
    /// Quadratic ease out function
    /// </summary>
    /// <param name="x">normalized time (values are from 0 to 1)</param>
    /// <returns>result</returns>
    public static float QuadraticEaseOut(float x)
    {
        return -1.0f * x * x + 2.0f * x;
    }

    /// <summary>
    /// Cubic ease out function
    /// </summary>
    /// <param name="x">normalized time (values are from 0 to 1)</param>
    /// <returns>result</returns>
    public static float CubicEaseOut(float x)
    {
        x--;
        return x * x * x + 1;
    }
    #endregion



    /// <summary>
    /// Calling this method enables or disables the various smoothing options (the smoothing is processed in the SceneUpdating event handler)
    /// </summary>
    /// <param name="isSmoothRotationEnabled">value that indicate whether heading and attitude smoothing is enabled</param>
    /// <param name="isSmoothMovementEnabled">value that indicate whether camera movement smoothing is enabled</param>
    /// <param name="isSmoothZoomEnabled">value that indicate whether zoom smoothing is enabled</param>
    /// <param name="customSmoothFactor">custom smooth factor; when null and no smooth factor was set before, 16 is used. This parameter can be used to adjust the speed of the animation.</param>
    /// <param name="customRotationSmoothingFunction">delegate to handle the smoothing of camera Heading and Attitude changes</param>
    /// <param name="customMovementSmoothingFunction">delegate to handle the smoothing of camera movement</param>
    /// <param name="customZoomSmoothingFunction">custom function for distance and customCameraWidth smoothing</param>
    public void SetAdvancedSmoothSettings(
        bool isSmoothRotationEnabled,
        bool isSmoothMovementEnabled,
        bool isSmoothZoomEnabled,
        float? customSmoothFactor = null,
        CameraRotationSmoothingDelegate? customRotationSmoothingFunction = null,
        CameraMovementSmoothingDelegate? customMovementSmoothingFunction = null,
        CameraZoomSmoothingDelegate? customZoomSmoothingFunction         = null)
    {
        _useRotationSmoothing               = isSmoothRotationEnabled;
        _useMovementSmoothing               = isSmoothMovementEnabled;
        _useZoomSmoothing                   = isSmoothZoomEnabled;

        if (customSmoothFactor != null)
            _smoothFactor = customSmoothFactor.Value;
        else
        {
            if (_smoothFactor == 0)
                _smoothFactor = 16;
        }

        _customRotationSmoothingFunction    = customRotationSmoothingFunction;
        _customMovementSmoothingFunction    = customMovementSmoothingFunction;
        _customZoomSmoothingFunction        = customZoomSmoothingFunction;

        _isAdvancedCustomSmoothEnabled      = true;
    }

    /// <summary>
    /// Sets the custom smoothing code for CameraRotation, CameraMovement and CameraDistance.
    /// </summary>
    /// <param name="customRotationSmoothingFunction">delegate to handle the animation of camera Heading and Attitude changes</param>
    /// <param name="customMovementSmoothingFunction">delegate to handle the animation of camera position changes</param>
    /// <param name="customZoomSmoothingFunction">delegate to handle the animation of camera zoom changes</param>
    public void SetAdvancedSmoothSettings(
        CameraRotationSmoothingDelegate? customRotationSmoothingFunction = null,
        CameraMovementSmoothingDelegate? customMovementSmoothingFunction = null,
        CameraZoomSmoothingDelegate? customZoomSmoothingFunction         = null)
    {
        _customRotationSmoothingFunction    = customRotationSmoothingFunction;
        _customMovementSmoothingFunction    = customMovementSmoothingFunction;
        _customZoomSmoothingFunction        = customZoomSmoothingFunction;
    }


    /// <summary>
    /// Subscribes to the SceneView.SceneUpdating event that processes the smoothing.
    /// </summary>
    protected void SubscribeSceneUpdating()
    {
        if (_isSceneUpdatingSubscribed || _sceneView == null)
            return;

        _sceneView.SceneUpdating += OnSceneUpdating;

        _isSceneUpdatingSubscribed = true;
    }

    /// <summary>
    /// Unsubscribes from the SceneView.SceneUpdating event.
    /// </summary>
    protected void UnsubscribeSceneUpdating()
    {
        if (!_isSceneUpdatingSubscribed || _sceneView == null)
            return;

        _sceneView.SceneUpdating -= OnSceneUpdating;

        _isSceneUpdatingSubscribed = false;
    }

    protected virtual void OnSceneUpdating(object? sender, EventArgs e)
    {
        if (isRotationSmoothing || isMovementSmoothing || isZoomSmoothing)
            CheckSmoothingCode();
    }

    private void CheckSmoothingCode()
    {
        DateTime now     = DateTime.Now;
        double elapsedTime   = (now - _lastSmoothingCheckTime).TotalSeconds;

        if (elapsedTime < 0.001) // when lower than 1 ms - do not do anything
            return;

        _lastSmoothingCheckTime = now;

        float smoothFactor = _smoothFactor * (float)elapsedTime;
        if (smoothFactor > 1)
            smoothFactor = 1;

        ICamera? camera = Camera;
        if (camera == null)
            return;

        var hasCameraChanged = false;


        #region Smooth camera rotation

        if (isRotationSmoothing)
        {
            // Smooth camera rotation is supported only for SphericalCamera
            if (camera is SphericalCamera sphericalCamera)
            {
                var oldHeading = CameraUtils.NormalizeAngleTo180(sphericalCamera.Heading);

                // Calculate new camera angles by pointer
                var headingAngleDiff = MathUtils.GetSignedAngleDiff(oldHeading, _newHeading);
                var newHeading       = oldHeading + headingAngleDiff * smoothFactor;

                var oldAttitude      = CameraUtils.NormalizeAngleTo180(sphericalCamera.Attitude);
                var attitudeAngleDiff = MathUtils.GetSignedAngleDiff(oldAttitude, _newAttitude);
                var newAttitude       = oldAttitude + attitudeAngleDiff * smoothFactor;


                // Let user modify the smoothed angle values and calculate the angle differences again
                if (_customRotationSmoothingFunction != null)
                    _customRotationSmoothingFunction(_newHeading, _newAttitude, (float)elapsedTime, ref newHeading, ref newAttitude);

                headingAngleDiff    = MathUtils.GetSignedAngleDiff(oldHeading, newHeading);
                attitudeAngleDiff   = MathUtils.GetSignedAngleDiff(oldAttitude, newAttitude);


                if (MathF.Abs(headingAngleDiff) > 0.01 || MathF.Abs(attitudeAngleDiff) > 0.01)
                {
                    sphericalCamera.RotateCamera(headingAngleDiff, attitudeAngleDiff);
                    AddLastRotation(headingAngleDiff, attitudeAngleDiff);

                    hasCameraChanged = true;
                }
            }
        }
        #endregion

        #region Smooth camera movement
        if (isMovementSmoothing)
        {
            var moveDx = _newPointerMoveDx * smoothFactor;
            var moveDy = _newPointerMoveDy * smoothFactor;

            // Let user modify the smoothed movement values
            if (_customMovementSmoothingFunction != null)
            {
                var movementVector = new Vector2(moveDx, moveDy);

                _customMovementSmoothingFunction(new Vector2(_newPointerMoveDx, _newPointerMoveDy), (float)elapsedTime, ref movementVector);

                moveDx = movementVector.X;
                moveDy = movementVector.Y;
            }

            if (MathF.Abs(moveDx) > 0.01 || MathF.Abs(moveDy) > 0.01)
            {
                MoveCameraInternal(camera, moveDx, moveDy);

                _newPointerMoveDx -= moveDx;
                _newPointerMoveDy -= moveDy;

                hasCameraChanged = true;
            }
        }
        #endregion

        #region Smooth camera zoom

        if (isZoomSmoothing)
        {
            bool isAnimationCompleted = false;
            bool restoreCirpPosition  = false;

            var oldCameraWidth = 0f;
            if (camera is IOrthographicCamera orthographicCamera)
                oldCameraWidth = orthographicCamera.ViewWidth;


            if (TryGetCameraDistance(out var oldCameraDistance) && _newCameraChangeFactor == 0 && !float.IsNaN(_newCameraDistance) && !float.IsNaN(_newCameraWidth))
            {
                oldCameraDistance += (_newCameraDistance - oldCameraDistance) * smoothFactor;
                oldCameraWidth    += (_newCameraWidth - oldCameraWidth) * smoothFactor;

                if (_customZoomSmoothingFunction != null)
                    _customZoomSmoothingFunction(_newCameraDistance, _newCameraWidth, (float)elapsedTime, ref oldCameraDistance, ref oldCameraWidth);

                SetCameraDistance(0, oldCameraDistance, oldCameraWidth, false, ZoomMode != CameraZoomMode.PointerPosition);

                hasCameraChanged   = true;
                restoreCirpPosition = true;
            }
            else
            {
                // Using change factor
                // Normal CameraChangeFactor is around 1 (e.g. 0.975 - 1.025)

                float logFactor = MathF.Log(_newCameraChangeFactor); // convert the factor for easier calculations
                float smoothLogFactor = MathF.Exp(logFactor * smoothFactor);


                if (_customZoomSmoothingFunction != null)
                {
                    // First convert the change factor to new camera distance and width
                    // Then pass these 2 values to customZoomSmoothingFunction
                    // After the customZoomSmoothingFunction modifies the 2 values, calculate the change factor again

                    var newCameraDistance   = oldCameraDistance * smoothLogFactor;
                    var newCameraWidth      = oldCameraWidth * smoothLogFactor;

                    _customZoomSmoothingFunction(_newCameraDistance, _newCameraWidth, (float)elapsedTime, ref newCameraDistance, ref newCameraWidth);

                    smoothLogFactor = newCameraDistance / oldCameraDistance;
                }

                if (MathF.Abs(smoothLogFactor - 1.0f) > 0.0001f)
                {
                    SetCameraDistance(smoothLogFactor, 0.0f, 0, true, ZoomMode != CameraZoomMode.PointerPosition);

                    float newLogFactor = logFactor * (1 - smoothFactor);
                    _newCameraChangeFactor = MathF.Exp(newLogFactor);

                    hasCameraChanged = true;
                }
                else
                {
                    isAnimationCompleted = true; // change is too small -> stop animation
                    restoreCirpPosition  = (!float.IsNaN(_newCameraDistance) && !float.IsNaN(_newCameraWidth));
                }
            }

            if (restoreCirpPosition)
            {
                if (Camera is IOrthographicCamera orthographicCamera3)
                    oldCameraWidth = orthographicCamera3.ViewWidth;

                if (!TryGetCameraDistance(out oldCameraDistance) || MathF.Abs(1 - _newCameraDistance / oldCameraDistance) < 0.001)
                {
                    if (MathF.Abs(1 - oldCameraWidth / _newCameraWidth) < 0.001)
                    {
                        SetCameraDistance(0, _newCameraDistance, _newCameraWidth, false, ZoomMode != CameraZoomMode.PointerPosition);
                        _newCameraDistance = float.NaN;
                        _newCameraWidth    = float.NaN;

                        isAnimationCompleted = true;
                    }
                }
            }

            if (isAnimationCompleted)
            {
                if (_cameraRotationCenterPositionToRestore != null)
                {
                    SetCameraRotationCenterPosition(_cameraRotationCenterPositionToRestore);
                    _cameraRotationCenterPositionToRestore = null;
                }

                isZoomSmoothing    = false;
                hasCameraChanged   = false; // the SceneUpdating will be unsubscribed below
                OnCameraZoomEnded();
            }
        }
        #endregion

        if (hasCameraChanged)
        {
            if (!_isSceneUpdatingSubscribed)
                SubscribeSceneUpdating();
        }
        else
        {
            if (_isSceneUpdatingSubscribed)
                UnsubscribeSceneUpdating();
        }
    }

    #endregion

}
