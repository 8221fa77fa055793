using System.Numerics;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Cameras;

/// <summary>
/// FreeCamera is a camera that is defined by its position, target position and up direction
/// </summary>
public class FreeCamera : Camera, IFreeCamera, ITargetPositionCamera, ICameraPositionCamera, IRotationCenterPositionCamera, IFitIntoViewCamera
{
    private Vector3 _cameraPosition = Vector3.Zero;
    private Vector3 _targetPosition = Vector3.Zero;
    private Vector3 _upDirection = new Vector3(0f, 1f, 0f);
    // once UpDirection is set from outside it becomes true and CalculateCurrentUpDirection will not be called in OnSceneViewChanged
    private bool _upDirectionIsSet;
    private bool _calculateCurrentUpDirection;

    private Vector3 _lookDirection;
    private Vector3 _currentUpDirection;

    /// <summary>
    /// Position of the camera (location of the eye of the observer)
    /// </summary>
    public Vector3 CameraPosition
    {
        get => _cameraPosition;
        set
        {
            if (_cameraPosition == value)
                return;

            _cameraPosition = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// Position to where camera is looking at
    /// </summary>
    public Vector3 TargetPosition
    {
        get => _targetPosition;
        set
        {
            if (_targetPosition == value)
                return;

            _targetPosition = value;
            OnCameraChanged();
        }
    }

    /// <summary>
    /// Up direction of the camera (also called LookUpDirection - this defines the up direction of the observer).
    /// </summary>
    public Vector3 UpDirection
    {
        get => _upDirection;
        set
        {
            if (_upDirection == value)
                return;

            _upDirection = value;
            OnCameraChanged();
            _upDirectionIsSet = true;
        }
    }

    private Vector3? _rotationCenterPosition;

    /// <summary>
    /// Optional position what is used as a center of rotation.
    /// When this value is null, the camera is rotated around its TargetPosition.
    /// </summary>
    public Vector3? RotationCenterPosition
    {
        get => _rotationCenterPosition;
        set => _rotationCenterPosition = value;
    }

    private Vector3? _rotationUpAxis;

    /// <summary>
    /// Up direction of the scene used when rotating FreeCamera.
    /// When set to null (default value) the rotation will be made around the current UpDirection.
    /// </summary>
    public Vector3? RotationUpAxis
    {
        get => _rotationUpAxis;
        set => _rotationUpAxis = value;
    }


    /// <summary>
    /// FreeCamera is a camera that is defined by its position, target position and up direction
    /// </summary>
    /// <param name="name">Camera's name</param>
    public FreeCamera(string? name = null)
        : base(name)
    {
    }

    /// <inheritdoc />
    public override void Update(bool forceMatrixUpdate = false, bool triggerCameraChangedEvent = false)
    {
        if (isMatrixDirty | forceMatrixUpdate)
            UpdateCameraMatrix();

        base.Update(forceMatrixUpdate, triggerCameraChangedEvent);
    }

    /// <inheritdoc />
    public override Vector3 GetCameraPosition()
    {
        return _cameraPosition;
    }

    /// <inheritdoc />
    public override Vector3 GetLookDirection()
    {
        if (isMatrixDirty)
            UpdateCameraMatrix();

        return _lookDirection;
    }

    /// <inheritdoc />
    public override Vector3 GetUpDirection()
    {
        if (isMatrixDirty)
            UpdateCameraMatrix();

        return _currentUpDirection;
    }

    private void UpdateCameraMatrix()
    {
        // Direction Vector
        var tmpVec = TargetPosition - CameraPosition;

        // Up vector
        Vector3 tmpPlaneNormalVector = UpDirection;

        _lookDirection     = Vector3.Normalize(tmpVec);
        _currentUpDirection = Vector3.Normalize(tmpPlaneNormalVector);

        var lookAtMatrix = Matrix4x4.CreateLookAt(cameraPosition: CameraPosition, cameraTarget: TargetPosition, cameraUpVector: _currentUpDirection);

        if (SceneView != null && !SceneView.Scene.IsRightHandedCoordinateSystem)
        {
            // In left handed coordinate systems we flip the transform matrix change M11 so that +X axis is not toward -X, but +X is still toward +X
            lookAtMatrix.M11 = -lookAtMatrix.M11;
            lookAtMatrix.M21 = -lookAtMatrix.M21;
            lookAtMatrix.M31 = -lookAtMatrix.M31;
            lookAtMatrix.M41 = -lookAtMatrix.M41;
        }


        var viewRotation = SceneView?.ViewRotation ?? ViewRotationTypes.NoRotation;

        if (viewRotation != ViewRotationTypes.NoRotation)
        {
            var rotationValue = (int) viewRotation;

            var rotateMatrix = Matrix4x4.CreateFromAxisAngle(new Vector3(0, 0, -1), MathUtils.DegreesToRadians(rotationValue));
            lookAtMatrix *= rotateMatrix;
        }

        Matrix4x4 projectionMatrix;

        if (ProjectionType == ProjectionTypes.Perspective)
        {
            var aspectRatio                            = AspectRatio;
            var fieldOfViewWidthOrHeightInNearPlaneDistance = MathUtils.DegreesToRadians(FieldOfView);

            if (viewRotation == ViewRotationTypes.Rotate90Degrees || viewRotation == ViewRotationTypes.Rotate270Degrees)
            {
                fieldOfViewWidthOrHeightInNearPlaneDistance = 2f * MathF.Atan(MathF.Tan(fieldOfViewWidthOrHeightInNearPlaneDistance / 2f) / AspectRatio);
                aspectRatio = 1f / aspectRatio;
            }

            var nearPlaneDistance = NearPlaneDistance;
            if (nearPlaneDistance < 0)
            {
                // if not set, then calculate NearPlaneDistance from FarPlaneDistance
                if (FarPlaneDistance > 50) // odvisno od velikosti scene
                    nearPlaneDistance = 0.125f;
                else
                    nearPlaneDistance = 0.01f;
            }

            if (IsHorizontalFieldOfView)
                CreatePerspectiveHorizontalFovRH(fieldOfViewWidthOrHeightInNearPlaneDistance, aspectRatio, nearPlaneDistance, FarPlaneDistance, out projectionMatrix);
            else
                projectionMatrix = Matrix4x4.CreatePerspectiveFieldOfView(fieldOfViewWidthOrHeightInNearPlaneDistance, aspectRatio, nearPlaneDistance, FarPlaneDistance);
        }
        else if (viewRotation == ViewRotationTypes.Rotate90Degrees || viewRotation == ViewRotationTypes.Rotate270Degrees)
        {
            projectionMatrix = Matrix4x4.CreateOrthographic(width: ViewWidth / AspectRatio, height: ViewWidth, zNearPlane: NearPlaneDistance, zFarPlane: FarPlaneDistance);
        }
        else
        {
            
            projectionMatrix = Matrix4x4.CreateOrthographic(width: ViewWidth, height: ViewWidth / AspectRatio, zNearPlane: NearPlaneDistance, zFarPlane: FarPlaneDistance);
        }


        SetCameraMatrices(in lookAtMatrix, in projectionMatrix);
    }

    /// <inheritdoc />
    protected override void OnSceneViewChanged()
    {
        if (!_upDirectionIsSet && this.SceneView != null)
        {
            if (_calculateCurrentUpDirection)
                CalculateCurrentUpDirection();
            else
                _upDirection = this.SceneView.Scene.GetUpVector(); // Sets _upDirection, but not UpDirection because we do not want to set _upDirectionIsSet
        }
    }
    
    /// <inheritdoc />
    public override void RotateCamera(float headingChange, float attitudeChange)
    {
        RotateCamera(headingChange, attitudeChange, 0);
    }

    /// <summary>
    /// Change CameraPosition, TargetPosition and UpDirection so that the point of view is rotated by headingChange, attitudeChange and bankChange
    /// </summary>
    /// <param name="headingChange">Rotation of the point of view around the y-axis (in degrees)</param>
    /// <param name="attitudeChange">Rotation of the point of view up and down (in degrees)</param>
    /// <param name="bankChange">Rotation of the point of view to left and right (in degrees)</param>
    public virtual void RotateCamera(float headingChange, float attitudeChange, float bankChange)
    {
        var isRightHandedCoordinateSystem = (SceneView == null || SceneView.Scene.IsRightHandedCoordinateSystem);

        GetRotatedCamera(CameraPosition, TargetPosition, UpDirection, headingChange, attitudeChange, bankChange, isRightHandedCoordinateSystem,
                         out var rotatedCameraPosition, out var rotatedTargetPosition, out var rotatedUpDirection);

        CameraPosition = rotatedCameraPosition;
        TargetPosition = rotatedTargetPosition;
        UpDirection    = rotatedUpDirection;
    }

    /// <summary>
    /// Calculate UpDirection based on the current CameraPosition, TargetPosition and SceneView's UpDirection
    /// </summary>
    public void CalculateCurrentUpDirection()
    {
        Vector3 sceneUpDir;

        if (this.SceneView != null && !this.SceneView.Scene.IsDefaultCoordinateSystem)
            sceneUpDir = this.SceneView.Scene.GetUpVector();
        else
            sceneUpDir = new Vector3(0, 1, 0);

        _upDirection  = CalculateUpDirection(CameraPosition, TargetPosition, sceneUpDir);
        _calculateCurrentUpDirection = true;

        isMatrixDirty = true;
    }

    /// <summary>
    /// Calculates what is the up direction from a given CameraPosition and TargetPosition when using the sceneUpDirection
    /// </summary>
    /// <param name="cameraPosition"></param>
    /// <param name="targetPosition"></param>
    /// <param name="sceneUpDirection"></param>
    /// <returns></returns>
    public static Vector3 CalculateUpDirection(Vector3 cameraPosition, Vector3 targetPosition, Vector3 sceneUpDirection)
    {
        var lookRay = targetPosition - cameraPosition;
        var dist = lookRay.Length();

        if (dist < 0.0001)
        {
            // we could not determine
            return sceneUpDirection;
        }

        lookRay    /= dist;
        var rightVec = Vector3.Cross(lookRay, sceneUpDirection);

        if (rightVec.LengthSquared() < 0.00001f) // cannot calculate because sceneUpDirection and lookRay are the same (or opposite)
        {
            // Use a random vector to calculate normal vector
            Vector3 randomVector;
            if (!MathUtils.IsSame(sceneUpDirection, Vector3.UnitX))
                randomVector = Vector3.UnitX;
            else
                randomVector = Vector3.UnitZ;

            rightVec = Vector3.Cross(lookRay, randomVector);
        }

        rightVec = Vector3.Normalize(rightVec);
        var upVector = Vector3.Cross(rightVec, lookRay); // z do y

        return upVector;
    }


    /// <summary>
    /// Get a Rotated Camera from a source camera position, target position and up direction
    /// </summary>
    /// <param name="initialCameraPosition">Initial camera's position</param>
    /// <param name="initialTargetPosition">Initial camera's target position</param>
    /// <param name="initialUpDirection">Initial camera's up direction</param>
    /// <param name="headingChange">Rotation of the point of view around the y-axis (in degrees)</param>
    /// <param name="attitudeChange">Rotation of the point of view up and down (in degrees)</param>
    /// <param name="bankChange">Rotation of the point of view to left and right (in degrees)</param>
    /// <param name="isRightHandedCoordinateSystem">Set to true if the camera is oriented in right handed coordinate system</param>
    /// <param name="rotatedCameraPosition">Output parameter for new camera's position</param>
    /// <param name="rotatedTargetPosition">Output parameter for new camera's target position</param>
    /// <param name="rotatedUpDirection">Output parameter for new camera's up direction</param>
    public void GetRotatedCamera(Vector3 initialCameraPosition, Vector3 initialTargetPosition, Vector3 initialUpDirection,
                                 float headingChange, float attitudeChange, float bankChange, bool isRightHandedCoordinateSystem,
                                 out Vector3 rotatedCameraPosition, out Vector3 rotatedTargetPosition, out Vector3 rotatedUpDirection)
    {
        if (float.IsNaN(headingChange))
            headingChange = 0;

        if (float.IsNaN(attitudeChange))
            attitudeChange = 0;

        if (float.IsNaN(bankChange))
            bankChange = 0;


        var cameraPosition = initialCameraPosition;
        var targetPosition = initialTargetPosition;

        var viewVector = targetPosition - cameraPosition;
        var dist       = viewVector.Length();
        viewVector /= dist;

        initialUpDirection = Vector3.Normalize(initialUpDirection);
        var rightVec = Vector3.Cross(viewVector, initialUpDirection);

        if (rightVec.LengthSquared() < 0.00001f) // cannot calculate because upVector and viewVector are the same (or opposite)
            rightVec = Vector3.Cross(initialUpDirection, initialUpDirection + new Vector3(0, 0, 1));

        var lateralVector   = Vector3.Normalize(rightVec);
        Vector3 rotationAxis;

        if (RotationUpAxis is null)
            rotationAxis = initialUpDirection;
        else
        {
            rotationAxis = RotationUpAxis.Value;
            rotationAxis = Vector3.Normalize(rotationAxis);
        }

        if (!isRightHandedCoordinateSystem)
            headingChange = -headingChange;

        var verticalRotation   = Quaternion.CreateFromAxisAngle(rotationAxis, MathUtils.DegreesToRadians(-headingChange));
        var horizontalRotation = Quaternion.CreateFromAxisAngle(lateralVector, MathUtils.DegreesToRadians(attitudeChange));

        var combinedRotation = Quaternion.Multiply(verticalRotation, horizontalRotation);

        if (!MathUtils.IsZero(bankChange))
        {
            var bankRotation = Quaternion.CreateFromAxisAngle(Vector3.Normalize(viewVector), MathUtils.DegreesToRadians(bankChange));
            combinedRotation = Quaternion.Multiply(combinedRotation, bankRotation);
        }

        var rotationCenter = RotationCenterPosition;
        if (rotationCenter == null) // rotate around target
        {
            var rotationMatrix = Matrix4x4.CreateTranslation(-targetPosition) *
                                 Matrix4x4.CreateFromQuaternion(combinedRotation) *
                                 Matrix4x4.CreateTranslation(targetPosition);

            viewVector = Vector3.TransformNormal(viewVector, rotationMatrix);
            rotatedUpDirection = Vector3.TransformNormal(initialUpDirection, rotationMatrix);

            rotatedTargetPosition = initialTargetPosition;
            rotatedCameraPosition = targetPosition - viewVector * dist;
        }
        else // rotate around a custom center
        {
            var rotationCenterPosition = new Vector3(rotationCenter.Value.X, rotationCenter.Value.Y, rotationCenter.Value.Z);

            targetPosition -= rotationCenterPosition;
            cameraPosition -= rotationCenterPosition;

            var rotationMatrix = Matrix4x4.CreateFromQuaternion(combinedRotation);

            rotatedUpDirection = Vector3.TransformNormal(initialUpDirection, rotationMatrix);
            targetPosition     = Vector3.Transform(targetPosition, rotationMatrix);
            cameraPosition     = Vector3.Transform(cameraPosition, rotationMatrix);

            targetPosition += rotationCenterPosition;
            cameraPosition += rotationCenterPosition;

            rotatedTargetPosition = targetPosition;
            rotatedCameraPosition = cameraPosition;
        }
    }

    /// <summary>
    /// Changes CameraPosition, TargetPosition and FieldOfView so that the whole scene is visible.
    /// <para>
    /// If <code>adjustTargetPosition</code> parameter is set to true (default value), then 
    /// the current viewing direction will be changed so that the TargetPosition is set to the center 
    /// of the SceneView.Scene's bounding box (and the CameraPosition will also be shifted).
    /// If adjustTargetPosition is false, only the CameraPosition is changed to get the TargetPosition 
    /// to the center of the view.
    ///</para>
    /// <para>
    /// Set waitUntilCameraIsValid to true (default value) to wait until the camera is added to a SceneView and SceneView's size 
    /// is larger than 0, 0. When using fitIntoViewAction is set to false and the camera is not yet ready, this method immediately exits.
    /// </para>
    /// </summary>
    /// <param name="adjustmentFactor">Optional factor to overwrite the size of the bounding box by multiplying the result size by this factor.</param>
    /// <param name="fitIntoViewType">Optional setting to control what type of positions are checked to get the correct camera's position</param>
    /// <param name="adjustTargetPosition">Optional bool flag to specify if the TargetPosition should also be changed (true by default).</param>
    /// <param name="waitUntilCameraIsValid">Optional flag that specifies if the method should wait for the camera to be added to a SceneView. If this value is false and the camera is not yet valid, then this method exits immediately.</param>
    /// <returns>True if the CameraPosition, TargetPosition and FieldOfView is changed (or will be changed when camera animation stops) and false if the current camera position is not valid.</returns>
    public bool FitIntoView(FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions,
                            bool adjustTargetPosition       = true,
                            float adjustmentFactor          = 1,
                            bool waitUntilCameraIsValid     = true)
    {
        return FitIntoView(0,
                           null,
                           fitIntoViewType,
                           adjustTargetPosition,
                           adjustmentFactor,
                           waitUntilCameraIsValid);
    }

    /// <summary>
    /// FitIntoView is used to make sure the whole scene is visible in the current SceneView and should be called
    /// when the current scene changes, models is added/removed/changed or the SceneView is resized.
    /// <para>
    /// The method  changes CameraPosition, TargetPosition and FieldOfView so that the whole scene is visible.
    /// </para>
    /// <para>
    /// If <code>adjustTargetPosition</code> parameter is set to true (default value), then 
    /// the current viewing direction will be changed so that the TargetPosition is set to the center 
    /// of the SceneView.Scene's bounding box (and the CameraPosition will also be shifted).
    /// If adjustTargetPosition is false, only the CameraPosition is changed to get the TargetPosition 
    /// to the center of the view.
    ///</para>
    /// <para>
    /// Set waitUntilCameraIsValid to true (default value) to wait until the camera is added to a SceneView and SceneView's size 
    /// is larger than 0, 0. When using <code>fitIntoViewAction</code> is set to false and the camera is not yet ready, this method immediately exits.
    /// </para>
    /// </summary>
    /// <param name="animationDurationInMilliseconds">How long should the animation to new position be; 0 is no animation</param>
    /// <param name="easingFunction">Specifies the easing function for the animation</param>
    /// <param name="adjustmentFactor">Optional factor to overwrite the size of the bounding box by multiplying the result size by this factor.</param>
    /// <param name="fitIntoViewType">Optional setting to control what type of positions are checked to get the correct camera's position</param>
    /// <param name="adjustTargetPosition">Optional bool flag to specify if the TargetPosition should also be changed (true by default).</param>
    /// <param name="waitUntilCameraIsValid">Optional flag that specifies if the method should wait for the camera to be added to a SceneView. If this value is false and the camera is not yet valid, then this method exits immediately.</param>
    /// <returns>True if the CameraPosition, TargetPosition and FieldOfView is changed (or will be changed when camera animation stops) and false if the current camera position is not valid.</returns>
    public bool FitIntoView(int animationDurationInMilliseconds,
                            Func<float, float>? easingFunction = null,
                            FitIntoViewType fitIntoViewType    = FitIntoViewType.CheckAllPositions,
                            bool adjustTargetPosition          = true,
                            float adjustmentFactor             = 1,
                            bool waitUntilCameraIsValid        = true)
    {
        if (SceneView is not { Width: > 0, Height: > 0 } && waitUntilCameraIsValid)
        {
            // if ViewWidth is 0, we must wait until the camera is added to the SceneView (this means the control must be already created)
            fitToViewActionWhenViewSizeIsValid = () => FitIntoView(fitIntoViewType,
                                                                   adjustTargetPosition,
                                                                   adjustmentFactor,
                                                                   false);
            return false;
        }

        if (SceneView == null)
            return false;

        var result = this.FitIntoView(sceneNode: SceneView.Scene.RootNode,
                                      animationDurationInMilliseconds: animationDurationInMilliseconds,
                                      easingFunction: easingFunction,
                                      fitIntoViewType: fitIntoViewType,
                                      adjustTargetPosition: adjustTargetPosition,
                                      adjustmentFactor: adjustmentFactor,
                                      waitUntilCameraIsValid: waitUntilCameraIsValid);

        return result;
    }

    /// <summary>
    /// Changes CameraPosition, TargetPosition and FieldOfView so that the whole passed sceneNode is visible
    /// <para>
    /// If <code>adjustTargetPosition</code> parameter is set to true (default value), then 
    /// the current viewing direction will be changed so that the TargetPosition is set to the center 
    /// of the SceneView.Scene's bounding box (and the CameraPosition will also be shifted).
    /// If adjustTargetPosition is false, only the CameraPosition is changed to get the TargetPosition 
    /// to the center of the view.
    ///</para>
    /// <para>
    /// Set waitUntilCameraIsValid to true (default value) to wait until the camera is added to a SceneView and SceneView's size 
    /// is larger than 0, 0. When using <code>fitIntoViewAction</code> is set to false and the camera is not yet ready, this method immediately exits.
    /// </para>
    /// </summary>
    /// <param name="sceneNode">SceneNode that should be visible in the SceneView after the method is called.</param>
    /// <param name="adjustmentFactor">Optional factor to overwrite the size of the bounding box by multiplying the result size by this factor.</param>
    /// <param name="fitIntoViewType">Optional setting to control what type of positions are checked to get the correct camera's position</param>
    /// <param name="adjustTargetPosition">Optional bool flag to specify if the TargetPosition should also be changed (true by default).</param>
    /// <param name="waitUntilCameraIsValid">Optional flag that specifies if the method should wait for the camera to be added to a SceneView. If this value is false and the camera is not yet valid, then this method exits immediately.</param>
    /// <returns>True if the CameraPosition, TargetPosition and FieldOfView is changed (or will be changed when camera animation stops) and false if the current camera position is not valid.</returns>
    public bool FitIntoView(SceneNode sceneNode,
                            FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions,
                            bool adjustTargetPosition       = true,
                            float adjustmentFactor          = 1,
                            bool waitUntilCameraIsValid     = true)
    {
        return FitIntoView(sceneNode: sceneNode,
                           animationDurationInMilliseconds: 0,
                           easingFunction: null,
                           fitIntoViewType: fitIntoViewType,
                           adjustTargetPosition: adjustTargetPosition,
                           adjustmentFactor: adjustmentFactor,
                           waitUntilCameraIsValid: waitUntilCameraIsValid);
    }

    /// <summary>
    /// Changes CameraPosition, TargetPosition and FieldOfView so that the whole passed sceneNode is visible.
    /// <para>
    /// If <code>adjustTargetPosition</code> parameter is set to true (default value), then 
    /// the current viewing direction will be changed so that the TargetPosition is set to the center 
    /// of the SceneView.Scene's bounding box (and the CameraPosition will also be shifted).
    /// If adjustTargetPosition is false, only the CameraPosition is changed to get the TargetPosition 
    /// to the center of the view.
    ///</para>
    /// <para>
    /// Set waitUntilCameraIsValid to true (default value) to wait until the camera is added to a SceneView and SceneView's size 
    /// is larger than 0, 0. When using <code>fitIntoViewAction</code> is set to false and the camera is not yet ready, this method immediately exits.
    /// </para>
    /// </summary>
    /// <param name="sceneNode">SceneNode that should be visible in the SceneView after the method is called.</param>
    /// <param name="animationDurationInMilliseconds">How long should the animation to new position be; 0 is no animation</param>
    /// <param name="easingFunction">Specifies the easing function for the animation</param>
    /// <param name="adjustmentFactor">Optional factor to overwrite the size of the bounding box by multiplying the result size by this factor.</param>
    /// <param name="fitIntoViewType">Optional setting to control what type of positions are checked to get the correct camera's position</param>
    /// <param name="adjustTargetPosition">Optional bool flag to specify if the TargetPosition should also be changed (true by default).</param>
    /// <param name="waitUntilCameraIsValid">Optional flag that specifies if the method should wait for the camera to be added to a SceneView. If this value is false and the camera is not yet valid, then this method exits immediately.</param>
    /// <returns>True if the CameraPosition, TargetPosition and FieldOfView is changed (or will be changed when camera animation stops) and false if the current camera position is not valid.</returns>
    public bool FitIntoView(SceneNode sceneNode,
                            int animationDurationInMilliseconds,
                            Func<float, float>? easingFunction = null,
                            FitIntoViewType fitIntoViewType    = FitIntoViewType.CheckAllPositions,
                            bool adjustTargetPosition          = true,
                            float adjustmentFactor             = 1,
                            bool waitUntilCameraIsValid        = true)
    {
        if (SceneView is not { Width: > 0, Height: > 0 } && waitUntilCameraIsValid)
        {
            // if ViewWidth is 0, we must wait until the camera is added to the SceneView (this means the control must be already created)
            fitToViewActionWhenViewSizeIsValid = () => FitIntoView(sceneNode,
                                                                   fitIntoViewType,
                                                                   adjustTargetPosition,
                                                                   adjustmentFactor,
                                                                   false);
            return false;
        }

        var initialTargetPosition = TargetPosition;

        var distance = (CameraPosition - TargetPosition).Length();

        var neededWidth = GetFitToViewDistance(null,
                                               sceneNode,
                                               fitIntoViewType,
                                               ProjectionType,
                                               initialTargetPosition,
                                               distance,
                                               adjustTargetPosition,
                                               out var calculatedTargetPosition);

        neededWidth *= adjustmentFactor;
        if (MathUtils.IsZero(neededWidth))
            return false;

        var neededViewWidth = neededWidth;

        if (ProjectionType == ProjectionTypes.Orthographic)
            neededWidth = GetFitToViewDistance(null,
                                               sceneNode,
                                               FitIntoViewType.CheckBounds,
                                               ProjectionTypes.Perspective,
                                               initialTargetPosition,
                                               distance,
                                               false,
                                               out _);

        
        var direction = CameraPosition - TargetPosition;
        direction = Vector3.Normalize(direction);

        // newCameraPosition = newTargetPosition + newDistance * direction
        var newCameraPosition = (adjustTargetPosition ? calculatedTargetPosition : TargetPosition) + neededWidth * direction;

        if (animationDurationInMilliseconds <= 0)
        {
            if (adjustTargetPosition)
            {
                TargetPosition         = calculatedTargetPosition;
                RotationCenterPosition = null;
            }

            ViewWidth      = neededViewWidth;
            CameraPosition = newCameraPosition;
        }
        else
        {
            // we store the new values to local variables so they can be acessed from timer event
            var newCalculatedCameraPosition = newCameraPosition;

            Vector3? newTargetPosition = adjustTargetPosition
                                             ? calculatedTargetPosition
                                             : null;

            AnimateTargetAndCameraPosition(newCalculatedCameraPosition, 
                                           newTargetPosition,
                                           neededViewWidth,
                                           animationDurationInMilliseconds,
                                           easingFunction);
        }

        return true;
    }

    /// <summary>
    /// Changes CameraPosition, TargetPosition and FieldOfView so that the scene with specified bounding box with all six corners is visible.
    /// <para>
    /// If <code>adjustTargetPosition</code> parameter is set to true (default value), then 
    /// the current viewing direction will be changed so that the TargetPosition is set to the center 
    /// of the boundingBox (and the CameraPosition will also be shifted).
    /// If adjustTargetPosition is false, only the CameraPosition is changed to get the TargetPosition 
    /// to the center of the view.
    ///</para>
    /// <para>
    /// Set waitUntilCameraIsValid to true (default value) to wait until the camera is added to a SceneView and SceneView's size 
    /// is larger than 0, 0. When using fitIntoViewAction is set to false and the camera is not yet ready, this method immediately exits.
    /// </para>
    /// </summary>
    /// <param name="boundingBox">Bounding box that is used to calculate new CameraPosition and TargetPosition</param>
    /// <param name="adjustmentFactor">Optional factor to overwrite the size of the bounding box by multiplying the result size by this factor.</param>
    /// <param name="adjustTargetPosition">Optional bool flag to specify if the TargetPosition should also be changed (true by default).</param>
    /// <param name="waitUntilCameraIsValid">Optional flag that specifies if the method should wait for the camera to be added to a SceneView. If this value is false and the camera is not yet valid, then this method exits immediately.</param>
    /// <returns>True if the CameraPosition, TargetPosition and FieldOfView is changed (or will be changed when camera animation stops) and false if the current camera position is not valid.</returns>
    public bool FitIntoView(BoundingBox boundingBox,
                            bool adjustTargetPosition   = true,
                            float adjustmentFactor      = 1,
                            bool waitUntilCameraIsValid = true)
    {
        return FitIntoView(boundingBox,
                           0,
                           null,
                           adjustTargetPosition,
                           adjustmentFactor,
                           waitUntilCameraIsValid);
    }

    /// <summary>
    /// Changes CameraPosition, TargetPosition and FieldOfView so that the scene with specified bounding box with all six corners is visible.
    /// <para>
    /// If <code>adjustTargetPosition</code> parameter is set to true (default value), then 
    /// the current viewing direction will be changed so that the TargetPosition is set to the center 
    /// of the boundingBox (and the CameraPosition will also be shifted).
    /// If adjustTargetPosition is false, only the CameraPosition is changed to get the TargetPosition 
    /// to the center of the view.
    ///</para>
    /// <para>
    /// Set waitUntilCameraIsValid to true (default value) to wait until the camera is added to a SceneView and SceneView's size 
    /// is larger than 0, 0. When using fitIntoViewAction is set to false and the camera is not yet ready, this method immediately exits.
    /// </para>
    /// </summary>
    /// <param name="boundingBox">Bounding box that is used to calculate new CameraPosition and TargetPosition</param>
    /// <param name="animationDurationInMilliseconds">How long should the animation to new position be; 0 is no animation</param>
    /// <param name="easingFunction">Specifies the easing function for the animation</param>
    /// <param name="adjustmentFactor">Optional factor to overwrite the size of the bounding box by multiplying the result size by this factor.</param>
    /// <param name="adjustTargetPosition">Optional bool flag to specify if the TargetPosition should also be changed (true by default).</param>
    /// <param name="waitUntilCameraIsValid">Optional flag that specifies if the method should wait for the camera to be added to a SceneView. If this value is false and the camera is not yet valid, then this method exits immediately.</param>
    /// <returns>True if the CameraPosition, TargetPosition and FieldOfView is changed (or will be changed when camera animation stops) and false if the current camera position is not valid.</returns>
    public bool FitIntoView(BoundingBox boundingBox,
                            int animationDurationInMilliseconds,
                            Func<float, float>? easingFunction = null,
                            bool adjustTargetPosition          = true,
                            float adjustmentFactor             = 1,
                            bool waitUntilCameraIsValid        = true)
    {
        boundingBoxCorners ??= new Vector3[8];

        boundingBox.GetCorners(boundingBoxCorners);

        return FitIntoView(boundingBoxCorners,
                           animationDurationInMilliseconds,
                           easingFunction,
                           adjustTargetPosition,
                           adjustmentFactor,
                           waitUntilCameraIsValid);
    }

    /// <summary>
    /// Changes CameraPosition, TargetPosition and FieldOfView so that the scene with specified positions is visible.
    /// <para>
    /// If <code>adjustTargetPosition</code> parameter is set to true (default value), then 
    /// the current viewing direction will be changed so that the TargetPosition is set to the center 
    /// of the defined positions (and the CameraPosition will also be shifted).
    /// If adjustTargetPosition is false, only the CameraPosition is changed to get the TargetPosition 
    /// to the center of the view.
    ///</para>
    /// <para>
    /// Set waitUntilCameraIsValid to true (default value) to wait until the camera is added to a SceneView and SceneView's size 
    /// is larger than 0, 0. When using fitIntoViewAction is set to false and the camera is not yet ready, this method immediately exits.
    /// </para>
    /// </summary>
    /// <param name="positions">Array of positions used to calculate new CameraPosition and TargetPosition</param>
    /// <param name="adjustmentFactor">Optional factor to overwrite the size of the bounding box by multiplying the result size by this factor.</param>
    /// <param name="adjustTargetPosition">Optional bool flag to specify if the TargetPosition should also be changed (true by default).</param>
    /// <param name="waitUntilCameraIsValid">Optional flag that specifies if the method should wait for the camera to be added to a SceneView. If this value is false and the camera is not yet valid, then this method exits immediately.</param>
    /// <returns>True if the CameraPosition, TargetPosition and FieldOfView is changed (or will be changed when camera animation stops) and false if the current camera position is not valid.</returns>
    public bool FitIntoView(Vector3[] positions,
                            bool adjustTargetPosition   = true,
                            float adjustmentFactor      = 1,
                            bool waitUntilCameraIsValid = true)
    {
        return FitIntoView(positions,
                           0,
                           null,
                           adjustTargetPosition,
                           adjustmentFactor,
                           waitUntilCameraIsValid);
    }

    /// <summary>
    /// Changes CameraPosition, TargetPosition and FieldOfView so that the scene with specified positions are visible.
    /// <para>
    /// If <code>adjustTargetPosition</code> parameter is set to true (default value), then 
    /// the current viewing direction will be changed so that the TargetPosition is set to the center 
    /// of the defined positions (and the CameraPosition will also be shifted).
    /// If adjustTargetPosition is false, only the CameraPosition is changed to get the TargetPosition 
    /// to the center of the view.
    ///</para>
    /// <para>
    /// Set waitUntilCameraIsValid to true (default value) to wait until the camera is added to a SceneView and SceneView's size 
    /// is larger than 0, 0. When using fitIntoViewAction is set to false and the camera is not yet ready, this method immediately exits.
    /// </para>
    /// </summary>
    /// <param name="positions">Array of positions used to calculate new CameraPosition and TargetPosition</param>
    /// <param name="animationDurationInMilliseconds">How long should the animation to new position be; 0 is no animation</param>
    /// <param name="easingFunction">Specifies the easing function for the animation</param>
    /// <param name="adjustmentFactor">Optional factor to overwrite the size of the bounding box by multiplying the result size by this factor.</param>
    /// <param name="adjustTargetPosition">Optional bool flag to specify if the TargetPosition should also be changed (true by default).</param>
    /// <param name="waitUntilCameraIsValid">Optional flag that specifies if the method should wait for the camera to be added to a SceneView. If this value is false and the camera is not yet valid, then this method exits immediately.</param>
    /// <returns>True if the CameraPosition, TargetPosition and FieldOfView is changed (or will be changed when camera animation stops) and false if the current camera position is not valid.</returns>
    public bool FitIntoView(Vector3[] positions,
                            int animationDurationInMilliseconds,
                            Func<float, float>? easingFunction = null,
                            bool adjustTargetPosition          = true,
                            float adjustmentFactor             = 1,
                            bool waitUntilCameraIsValid        = true)
    {
        if (SceneView is not { Width: > 0, Height: > 0 } && waitUntilCameraIsValid)
        {
            // if ViewWidth is 0, we must wait until the camera is added to the SceneView (this means the control must be already created)
            fitToViewActionWhenViewSizeIsValid = () => FitIntoView(positions,
                                                                   adjustTargetPosition,
                                                                   adjustmentFactor,
                                                                   false);
            return false;
        }


        var initialTargetPosition = TargetPosition;

        var distance = (CameraPosition - TargetPosition).Length();

        var neededWidth = GetFitToViewDistance(positions,
                                               null,
                                               FitIntoViewType.CheckAllPositions,
                                               ProjectionType,
                                               initialTargetPosition,
                                               distance,
                                               adjustTargetPosition,
                                               out var calculatedTargetPosition);
        

        neededWidth *= adjustmentFactor;
        if (MathUtils.IsZero(neededWidth))
            return false;

        var neededViewWidth = neededWidth;

        if (ProjectionType == ProjectionTypes.Orthographic)
            neededWidth = GetFitToViewDistance(positions,
                                               null,
                                               FitIntoViewType.CheckBounds,
                                               ProjectionTypes.Perspective,
                                               initialTargetPosition,
                                               distance,
                                               false,
                                               out _);


        var direction = CameraPosition - TargetPosition;
        direction = Vector3.Normalize(direction);

        // newCameraPosition = newTargetPosition + newDistance * direction
        var newCameraPosition = (adjustTargetPosition ? calculatedTargetPosition : TargetPosition) + neededWidth * direction;

        if (animationDurationInMilliseconds <= 0)
        {
            if (adjustTargetPosition)
            {
                TargetPosition         = calculatedTargetPosition;
                RotationCenterPosition = null;
            }

            ViewWidth      = neededViewWidth;
            CameraPosition = newCameraPosition;
        }
        else
        {
            // we store the new values to local variables so they can be acessed from timer event
            var newCalculatedCameraPosition = newCameraPosition;

            Vector3? newTargetPosition = adjustTargetPosition
                                             ? calculatedTargetPosition
                                             : null;

            AnimateTargetAndCameraPosition(newCalculatedCameraPosition, 
                                           newTargetPosition,
                                           neededViewWidth,
                                           animationDurationInMilliseconds,
                                           easingFunction);
        }

        return true;
    }


    /// <summary>
    /// Calculate camera's new ViewWidth and TargetPosition so that the whole passed sceneNode is visible
    /// </summary>
    /// <param name="sceneNode">SceneNode that is used to calculate the size</param>
    /// <param name="fitIntoViewType">Setting to control what type of positions are checked to get the correct camera's position</param>
    /// <param name="adjustTargetPosition">If false then only the camera position is changed</param>
    /// <param name="newTargetPosition">output parameter for new TargetPosition</param>
    /// <returns>New viewWidth</returns>
    public float GetFitIntoViewDistanceOrViewWidth(SceneNode sceneNode,
                                                   FitIntoViewType fitIntoViewType,
                                                   bool adjustTargetPosition,
                                                   out Vector3 newTargetPosition)
    {
        var initialTargetPosition = TargetPosition;

        var distance = (CameraPosition - TargetPosition).Length();

        return GetFitToViewDistance(null,
                                    sceneNode,
                                    fitIntoViewType,
                                    ProjectionType,
                                    initialTargetPosition,
                                    distance,
                                    adjustTargetPosition,
                                    out newTargetPosition);
    }

    /// <summary>
    /// Calculate camera's new ViewWidth and TargetPosition so that the whole passed sceneNode is visible
    /// </summary>
    /// <param name="positions">Positions that are used to calculate the size</param>
    /// <param name="fitIntoViewType">Setting to control what type of positions are checked to get the correct camera's position</param>
    /// <param name="adjustTargetPosition">If false then only the camera position is changed</param>
    /// <param name="newTargetPosition">output parameter for new TargetPosition</param>
    /// <returns>New viewWidth</returns>
    public float GetFitIntoViewDistanceOrViewWidth(Vector3[] positions,
                                                   FitIntoViewType fitIntoViewType,
                                                   bool adjustTargetPosition,
                                                   out Vector3 newTargetPosition)
    {
        var initialTargetPosition = TargetPosition;

        var distance = (CameraPosition - TargetPosition).Length();

        return GetFitToViewDistance(positions,
                                    null,
                                    fitIntoViewType,
                                    ProjectionType,
                                    initialTargetPosition,
                                    distance,
                                    adjustTargetPosition,
                                    out newTargetPosition);
    }


    private void AnimateTargetAndCameraPosition(Vector3 newCalculatedCameraPosition,
                                                Vector3? newTargetPosition,
                                                float neededViewWidth,
                                                int durationInMilliseconds,
                                                Func<float, float>? easingFunction)
    {
        if (CameraAnimation.IsRunning)
            CameraAnimation.Stop();

        if (IsRotating)
            StopRotation();

        var cameraAnimation = new CameraAnimation(this, "FitIntoView animation");

        cameraAnimation.AddKeyframe(CameraAnimatedProperties.CameraPosition, 0, CameraPosition, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.CameraPosition, durationInMilliseconds, newCalculatedCameraPosition, easingFunction);

        cameraAnimation.AddKeyframe(CameraAnimatedProperties.CameraWidth, 0, ViewWidth, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.CameraWidth, durationInMilliseconds, neededViewWidth, easingFunction);

        if (newTargetPosition.HasValue && TargetPosition != newTargetPosition.Value)
        {
            RotationCenterPosition = null;
            cameraAnimation.AddKeyframe(CameraAnimatedProperties.TargetPosition, 0, TargetPosition, easingFunction);
            cameraAnimation.AddKeyframe(CameraAnimatedProperties.TargetPosition, durationInMilliseconds, newTargetPosition.Value, easingFunction);
        }

        cameraAnimation.Start();

        CameraAnimation = cameraAnimation;
    }
}
