using System;
using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Utilities
{
    /// <summary>
    /// ManualPointerCameraController implements the logic for manual pointer camera processing.
    /// </summary>
    public class ManualPointerCameraController : CameraController
    {
        /// <summary>
        /// Gets or sets a value that determines when the camera will be rotated.
        /// The camera can be rotated only when the specified mouse button and keyboard conditions are met.
        /// <para>
        /// Default value is <see cref="PointerAndKeyboardConditions.LeftPointerButtonPressed"/>,
        /// which means that the camera will be rotated only when the left mouse button is pressed.
        /// </para>
        /// </summary>
        public PointerAndKeyboardConditions RotateCameraConditions
        {
            get { return rotateCameraConditions; }
            set { rotateCameraConditions = value; }
        }
        private PointerAndKeyboardConditions rotateCameraConditions = PointerAndKeyboardConditions.LeftPointerButtonPressed;

        /// <summary>
        /// Gets or sets a value that determines when the camera will be moved (camera's LookAtPosition will be changed).
        /// The camera can be moved only when the specified mouse button and keyboard conditions are met.
        /// <para>
        /// Default value is <see cref="PointerAndKeyboardConditions.LeftPointerButtonPressed"/> | <see cref="PointerAndKeyboardConditions.ControlKey"/>,
        /// which means that the camera will be moved only when the left mouse button is pressed together with CTRL keyboard key.
        /// </para>
        /// </summary>
        public PointerAndKeyboardConditions MoveCameraConditions
        {
            get { return moveCameraConditions; }
            set { moveCameraConditions = value; }
        }
        private PointerAndKeyboardConditions moveCameraConditions = PointerAndKeyboardConditions.LeftPointerButtonPressed | PointerAndKeyboardConditions.ControlKey;

        /// <summary>
        /// Gets or sets a value that determines when the camera will be quick-zoomed (dollied).
        /// The camera can be quick-zoomed only when the specified mouse button and keyboard conditions are met.
        /// <para>
        /// Default value is PointerAndKeyboardConditions.Disabled (which is int value 0), which means that the camera is not zoomed when pointer moves up and down.
        /// </para>
        /// </summary>
        public PointerAndKeyboardConditions QuickZoomConditions
        {
            get { return quickZoomConditions; }
            set { quickZoomConditions = value; }
        }
        private PointerAndKeyboardConditions quickZoomConditions = PointerAndKeyboardConditions.Disabled;


        private bool canProcessCameraOperation;
        private DateTime lastZoomTime;

        private float mouseZoomStopDetectionTime = 1000; // in milliseconds
        private const int KeyboardConditionsBitOffset = 8;
        private const int PointerButtonsMask = (1 << KeyboardConditionsBitOffset) - 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="ManualPointerCameraController"/> class.
        /// </summary>
        public ManualPointerCameraController()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManualPointerCameraController"/> class with a SceneView on which the controller will work.
        /// </summary>
        /// <param name="sceneView">The SceneView on which the controller will work.</param>
        public ManualPointerCameraController(SceneView sceneView)
            : base(sceneView)
        {
        }

        private bool IsPointerConditionTrue(PointerAndKeyboardConditions pointerAndKeyboardConditions, PointerButtons pressedPointerButton, KeyboardModifiers pressedKeyboardModifiers)
        {
            var isPrimaryButtonConditionTrue = IsPointerButtonsConditionTrue(pointerAndKeyboardConditions, pressedPointerButton);
            if (isPrimaryButtonConditionTrue)
                isPrimaryButtonConditionTrue = IsKeyboardConditionTrue(pointerAndKeyboardConditions, pressedKeyboardModifiers);

            return isPrimaryButtonConditionTrue;
        }

        /// <summary>
        /// Determines whether the specified pointer buttons conditions are met based on the provided <see cref="PointerButtons"/>.
        /// </summary>
        /// <param name="pointerAndKeyboardConditions">The pointer and keyboard conditions to evaluate.</param>
        /// <param name="pressedPointerButton">The currently pressed pointer buttons.</param>
        /// <returns><c>true</c> if the pointer button conditions are satisfied; otherwise, <c>false</c>.</returns>
        protected virtual bool IsPointerButtonsConditionTrue(PointerAndKeyboardConditions pointerAndKeyboardConditions, PointerButtons pressedPointerButton)
        {
            if (pointerAndKeyboardConditions == PointerAndKeyboardConditions.Disabled)
                return false; // always return false if pointerAndKeyboardConditions is default value: None

            return ((int)pointerAndKeyboardConditions & PointerButtonsMask) == (int)pressedPointerButton;
        }
        
        /// <summary>
        /// Determines whether the specified keyboard modifier conditions are met based on the provided <see cref="KeyboardModifiers"/>.
        /// </summary>
        /// <param name="pointerAndKeyboardConditions">The pointer and keyboard conditions to evaluate.</param>
        /// <param name="pressedKeyboardModifiers">The currently pressed keyboard modifiers.</param>
        /// <returns><c>true</c> if the keyboard condition is satisfied; otherwise, <c>false</c>.</returns>
        protected virtual bool IsKeyboardConditionTrue(PointerAndKeyboardConditions pointerAndKeyboardConditions, KeyboardModifiers pressedKeyboardModifiers)
        {
            if (pointerAndKeyboardConditions == PointerAndKeyboardConditions.Disabled)
                return false; // always return false if pointerAndKeyboardConditions is default value: None

            return ((int)pointerAndKeyboardConditions >> KeyboardConditionsBitOffset) == (int)pressedKeyboardModifiers;
        }

        private (bool canProcessRotateCamera, bool canProcessMoveCamera, bool canProcessQuickZoom) GetProcessCamerasConditions(PointerButtons pressedPointerButton, KeyboardModifiers pressedKeyboardModifiers)
        {
            var canProcessRotateCamera = IsPointerConditionTrue(RotateCameraConditions, pressedPointerButton, pressedKeyboardModifiers);
            var canProcessMoveCamera = IsPointerConditionTrue(MoveCameraConditions, pressedPointerButton, pressedKeyboardModifiers);
            var canProcessQuickZoom = IsPointerConditionTrue(QuickZoomConditions, pressedPointerButton, pressedKeyboardModifiers);

            return (canProcessRotateCamera, canProcessMoveCamera, canProcessQuickZoom);
        }


        /// <summary>
        /// Starts manual manipulation of the camera on SceneView.
        /// Call this method when a pointer button is pressed.
        /// </summary>
        /// <param name="pointerPosition">pointer position relative to the SceneView</param>
        public virtual bool ProcessPointerPressed(Vector2 pointerPosition, PointerButtons pressedPointerButtons, KeyboardModifiers keyboardModifiers)
        {
            if (!IsEnabled)
                return false;


            bool processResult = false;

            var canProcessRotateCamera = IsPointerButtonsConditionTrue(RotateCameraConditions, pressedPointerButtons);
            var canProcessMoveCamera = IsPointerButtonsConditionTrue(MoveCameraConditions, pressedPointerButtons);
            var canProcessQuickZoom = IsPointerButtonsConditionTrue(QuickZoomConditions, pressedPointerButtons);

            canProcessCameraOperation = (canProcessRotateCamera || canProcessMoveCamera || canProcessQuickZoom);

            lastPointerPosition = pointerPosition;

            if (canProcessCameraOperation)
            {
                if (canProcessRotateCamera)
                    canProcessRotateCamera = IsKeyboardConditionTrue(RotateCameraConditions, keyboardModifiers);

                if (canProcessMoveCamera)
                    canProcessMoveCamera = IsKeyboardConditionTrue(MoveCameraConditions, keyboardModifiers);

                if (canProcessQuickZoom)
                    canProcessQuickZoom = IsKeyboardConditionTrue(QuickZoomConditions, keyboardModifiers);

                if ((canProcessRotateCamera || canProcessMoveCamera || canProcessQuickZoom) && CanProcessCameraOperationByPointerPosition(pointerPosition))
                {
                    StartPointerProcessing(pointerPosition, pressedPointerButtons, keyboardModifiers);
                    
                    processResult = true;
                }
            }

            return processResult;
        }

        /// <summary>
        /// This method ends camera manipulation.
        /// <param name="pressedKeyboardModifiers">the keyboard pressed state when the mouse button is released (needed to determine which camera operation to stop)</param>
        /// </summary>
        public virtual bool ProcessPointerReleased(PointerButtons pressedPointerButtons, KeyboardModifiers keyboardModifiers)
        {
            if (!IsEnabled)
                return false;


            bool processResult;

            if (isPointerProcessing)
            {
                var canProcessRotateCamera = IsPointerButtonsConditionTrue(RotateCameraConditions, pressedPointerButtons);
                var canProcessMoveCamera = IsPointerButtonsConditionTrue(MoveCameraConditions, pressedPointerButtons);
                var canProcessQuickZoom = IsPointerButtonsConditionTrue(QuickZoomConditions, pressedPointerButtons);

                canProcessCameraOperation = (canProcessRotateCamera || canProcessMoveCamera || canProcessQuickZoom);

                if (!canProcessCameraOperation ||
                    (!IsKeyboardConditionTrue(RotateCameraConditions, keyboardModifiers) &&
                     !IsKeyboardConditionTrue(MoveCameraConditions, keyboardModifiers) &&
                     !IsKeyboardConditionTrue(QuickZoomConditions, keyboardModifiers)))
                {
                    EndPointerProcessing();
                }

                processResult = true;
            }
            else if (canProcessCameraOperation)
            {
                canProcessCameraOperation = false;
                pointerMoveStartPosition = null;

                processResult = true;
            }
            else
            {
                processResult = false;
            }

            return processResult;
        }


        /// <summary>
        /// Method that is called when the MouseWheel event is raised by an UI element.
        /// <para>
        /// Mouse wheel zoom can be disabled with the <see cref="IsPointerWheelZoomEnabled"/>.
        /// </para>
        /// </summary>
        /// <param name="pointerPosition">mouse (pointer) position relative to the SceneView - you can get the position via e.GetPosition(sceneView)</param>
        /// <param name="wheelDelta">mouse wheel delta (value raisen from the UIElement's MouseWheel event)</param>
        /// <returns>true if camera is moved or false otherwise</returns>
        public bool ProcessPointerWheelChanged(Vector2 pointerPosition, float wheelDelta)
        {
            if (!IsEnabled || !IsPointerWheelZoomEnabled || wheelDelta == 0)
                return false;


            // When IsCameraAnimationStoppedOnUserAction is false and camera is rotating (which is determined by a controlling animation) then always ignore manipulation
            if (!IsCameraAnimationStoppedOnUserAction &&
                Camera is IRotatingCamera rotatingCamera &&
                rotatingCamera.IsRotating)
                return false;

            var zoomMode = ZoomMode;
            var now = System.DateTime.Now;

            bool isCenterPositionChanged = false;

            Vector3? prevCenterPosition = null;

            // when needed calculate the camera rotation center
            if (zoomMode == CameraZoomMode.PointerPosition)
            {
                // get the old camera rotation center in case result of the hit-test did not find any objects
                prevCenterPosition = GetCameraRotationCenterPosition();

                isCenterPositionChanged = true; // this means that we need to set the previous camera rotation center back

                // after the wheel change stops (and doesn't restart in next 1 second) we will update the offset position to the current mouse position
                // this way we can fix the problem when not hitting any vertex with mouse, the lastCalculatedCameraRotationCenterPosition value will be too far away
                if ((now - lastZoomTime).TotalMilliseconds > mouseZoomStopDetectionTime ||
                    (lastZoomPointerPosition - pointerPosition).LengthSquared() > 25)
                {
                    if (!UpdateRotationCenterPosition(pointerPosition, calculatePositionWhenNoObjectIsHit: true))
                        throw new NotSupportedException("Setting the rotation center position is not supported when using a camera that is not based on MatrixCamera (or ProjectionCamera)");

                    lastZoomPointerPosition = pointerPosition;
                }
                else
                {
                    // even when hit-test did not find any vertices, set the last calculated center position
                    SetCameraRotationCenterPosition(lastCalculatedCameraRotationCenterPosition);
                }
            }

            lastZoomTime = now;

            OnCameraZoomStarted();

            float wheelDistanceChangeFactor;
            if (wheelDelta < 0) // zoom out (camera moving back)           
                wheelDistanceChangeFactor = PointerWheelDistanceChangeFactor;
            else
                wheelDistanceChangeFactor = 1f / PointerWheelDistanceChangeFactor; // zoom in

            ChangeCameraDistance(wheelDistanceChangeFactor, zoomToRotationCenterPosition: zoomMode != CameraZoomMode.ViewCenter);

            if (isCenterPositionChanged)
                SetCameraRotationCenterPosition(prevCenterPosition);


            if (!isZoomSmoothing) // when isZoomSmoothing is true then OnCameraZoomEnded will be raised when zoom ends
                OnCameraZoomEnded();

            return true;
        }


        /// <summary>
        /// This method must be called when the pointer is moved.
        /// <para>
        /// When the camera manipulation was not yet started, this method checks the pressed pointer buttons and keyboard modifiers
        /// and starts the camera manipulation when the conditions are met.
        /// </para>
        /// </summary>
        /// <param name="pointerPosition">pointer position relative to the SceneView</param>
        public virtual bool ProcessPointerMoved(Vector2 pointerPosition, PointerButtons pressedPointerButtons, KeyboardModifiers keyboardModifiers)
        {
            if (!IsEnabled)
                return false;


            bool processResult = false;

            if (isPointerProcessing)
            {
                var pointerDx = pointerPosition.X - lastPointerPosition.X;
                var pointerDy = pointerPosition.Y - lastPointerPosition.Y;

                if (ProcessPointerMovedInt(pointerDx, pointerDy, pointerPosition, pressedPointerButtons, keyboardModifiers))
                {
                    lastPointerPosition = pointerPosition;

                    if (!isPointerCaptured)
                    {
                        // Check if the pointer was moved for more than 2 pixels
                        // If yes, then capture the pointer
                        var dx = startPointerPosition.X - pointerPosition.X;
                        var dy = startPointerPosition.Y - pointerPosition.Y;

                        if (MathF.Abs(dx) > 2f || MathF.Abs(dy) > 2f)
                            CapturePointer();
                    }
                }
                else
                {
                    EndPointerProcessing();
                }

                processResult = true;
            }
            else
            {
                // Because ProcessPointerMoved can also be called when the button is down without a previous pressed event
                // (for example when some window opens after the pressed event)
                // we need to check for pressed pointer buttons here

                var canProcessRotateCamera = IsPointerButtonsConditionTrue(RotateCameraConditions, pressedPointerButtons);
                var canProcessMoveCamera = IsPointerButtonsConditionTrue(MoveCameraConditions, pressedPointerButtons);
                var canProcessQuickZoom = IsPointerButtonsConditionTrue(QuickZoomConditions, pressedPointerButtons);

                canProcessCameraOperation = (canProcessRotateCamera || canProcessMoveCamera || canProcessQuickZoom);

                if (canProcessCameraOperation)
                {
                    if (canProcessRotateCamera)
                        canProcessRotateCamera = IsKeyboardConditionTrue(RotateCameraConditions, keyboardModifiers);

                    if (canProcessMoveCamera)
                        canProcessMoveCamera = IsKeyboardConditionTrue(MoveCameraConditions, keyboardModifiers);

                    if (canProcessQuickZoom)
                        canProcessQuickZoom = IsKeyboardConditionTrue(QuickZoomConditions, keyboardModifiers);

                    if (canProcessRotateCamera || canProcessMoveCamera || canProcessQuickZoom)
                    {
                        if (!CanProcessCameraOperationByPointerPosition(pointerPosition))
                            return false;

                        StartPointerProcessing(pointerPosition, pressedPointerButtons, keyboardModifiers);
                        processResult = true;
                    }
                }
            }


            return processResult;
        }

        /// <summary>
        /// ProcessPointerMovedInt is called from ProcessPointerMoved method.
        /// </summary>
        protected bool ProcessPointerMovedInt(float pointerDx, float pointerDy, Vector2 pointerPosition, PointerButtons pressedPointerButtons, KeyboardModifiers keyboardModifiers)
        {
            if (!IsEnabled)
                return false;

            var processResult = false;

            var processConditions = GetProcessCamerasConditions(pressedPointerButtons, keyboardModifiers);
            var canProcessRotateCamera = processConditions.canProcessRotateCamera;
            var canProcessMoveCamera = processConditions.canProcessMoveCamera;
            var canProcessQuickZoom = processConditions.canProcessQuickZoom;

            if (!canProcessRotateCamera && isCameraRotating)
                EndCameraRotation();

            if (!canProcessMoveCamera && isCameraMoving)
            {
                EndCameraMovement();
                isCameraMoving = false;
            }

            if (!canProcessQuickZoom && isCameraQuickZooming)
                EndCameraQuickZoom();

            if (canProcessRotateCamera)
            {
                if (!isCameraRotating)
                    StartCameraRotation(pointerPosition);

                RotateCamera(pointerDx, pointerDy);

                processResult = true;
            }

            if (canProcessMoveCamera)
            {
                if (!isCameraMoving)
                {
                    isCameraMoving = true;
                    StartCameraMovement();

                    SetCameraPositionForPointerMove(pointerPosition);

                    OnCameraMoveStarted();
                }

                MoveCamera(pointerDx, pointerDy);

                processResult = true;
            }

            if (canProcessQuickZoom)
            {
                if (!isCameraQuickZooming)
                    StartCameraQuickZoom(pointerPosition);

                QuickZoomCamera(quickZoomStartPointerPosition, pointerPosition);

                processResult = true;
            }

            return processResult;
        }

        /// <summary>
        /// Starts manual manipulation of the camera on SceneView.
        /// </summary>
        /// <param name="pointerPosition">pointer position relative to the SceneView</param>
        protected virtual void StartPointerProcessing(Vector2 pointerPosition, PointerButtons pressedButtons, KeyboardModifiers keyboardModifiers)
        {
            if (isPointerProcessing || isTouchManipulationStarted) // some other manipulation is already in progress
                return;


            // When IsCameraAnimationStoppedOnUserAction is false and the camera is rotating (by a controlling animation) then always ignore manipulation
            if (!IsCameraAnimationStoppedOnUserAction &&
                Camera is IRotatingCamera rotatingCamera &&
                rotatingCamera.IsRotating)
                return;


            isPointerProcessing = true;

            startPointerPosition = pointerPosition;
            lastPointerPosition = pointerPosition;

            if (IsPointerConditionTrue(RotateCameraConditions, pressedButtons, keyboardModifiers))
                StartCameraRotation(pointerPosition);

            if (IsPointerConditionTrue(MoveCameraConditions, pressedButtons, keyboardModifiers))
            {
                StartCameraMovement();
                SetCameraPositionForPointerMove(pointerPosition);
            }

            if (IsPointerConditionTrue(QuickZoomConditions, pressedButtons, keyboardModifiers))
                StartCameraQuickZoom(pointerPosition);


            if (isCameraMoving || isCameraRotating || isCameraQuickZooming)
            {
                if (IsCameraAnimationStoppedOnUserAction)
                    SuspendAnimationOrStopEasingRotation();
            }
        }

        private bool CanProcessCameraOperationByPointerPosition(Vector2 pointerPosition)
        {
            // The camera operation can start only after the pointer has traveled at least PointerMoveThreshold from the start position

            var pointerMoveThreshold = PointerMoveThreshold;
            if (pointerMoveThreshold < 1)
                return true;

            if (!pointerMoveStartPosition.HasValue)
            {
                pointerMoveStartPosition = pointerPosition;
                return false;
            }


            var dx = pointerPosition.X - pointerMoveStartPosition!.Value.X;
            var dy = pointerPosition.Y - pointerMoveStartPosition.Value.Y;

            return Math.Sqrt(dx * dx + dy * dy) >= pointerMoveThreshold;
        }
    }
}
