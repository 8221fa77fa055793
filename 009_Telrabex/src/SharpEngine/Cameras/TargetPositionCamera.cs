using System;
using System.Numerics;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.Cameras;

/// <summary>
/// Camera that defines view with Distance (distance of camera from target position), target position, heading and attitude angles.
/// </summary>
/// <remarks>
/// Typically TargetPositionCamera define view based on position of TargetPosition and angles (heading, attitude, bank) and distance.
/// </remarks>
public class TargetPositionCamera : SphericalCamera, ITargetPositionCamera
{
    /// <summary>
    /// TargetPosition defines targeted 3D point that the camera is looking at.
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
    private Vector3 _targetPosition = Vector3.Zero;

    /// <summary>
    /// Gets or sets an optional RotationCenterPosition that defines a point around which the camera will rotate (both Heading and Attitude).
    /// </summary>
    /// <remarks>
    /// When set to null then camera will rotate and tilt around the TargetPosition.
    /// When set to a 3D position, then the camera's TargetPosition will rotate around the RotationCenterPosition on a circle with the same radius as the current distance from RotationCenterPosition to TargetPosition.
    /// </remarks>
    public Vector3? RotationCenterPosition { get; set; }

    /// <summary>
    /// Gets or sets Distance of camera from TargetPosition.
    /// </summary>
    public float Distance
    {
        get => _distance;

        set
        {
            if (_distance == value)
                return;

            _distance = value;
            OnCameraChanged();
        }
    }
    private float _distance = 1;

    /// <summary>
    /// Constructor that creates a new TargetPositionCamera.
    /// </summary>
    /// <param name="name">Camera name</param>
    public TargetPositionCamera(string? name = null) : base(name)
    {
    }

    /// <summary>
    /// Called before rendering to update the camera matrices.
    /// </summary>
    /// <param name="forceMatrixUpdate">If true then the internal camera matrices are updated even if there were no camera properties changed from the previous update call.</param>
    /// <param name="triggerCameraChangedEvent">If true then CameraChanged event is always triggered when the Update method is called.</param>
    public override void Update(bool forceMatrixUpdate = false, bool triggerCameraChangedEvent = false)
    {
        if (isMatrixDirty || forceMatrixUpdate)
            CalculateMatrix();

        base.Update(forceMatrixUpdate, triggerCameraChangedEvent);
    }

    /// <summary>
    /// Gets the camera's position in 3D World space.
    /// </summary>
    /// <returns>Camera's position</returns>
    public override Vector3 GetCameraPosition()
    {
        // Check if the matrices are up to date
        if (isMatrixDirty)
            CalculateMatrix();

        return TargetPosition - distanceVector;
    }
    private Vector3 distanceVector;

    /// <summary>
    /// Gets the camera's look direction (direction in which camera is looking in 3D World space).
    /// </summary>
    /// <returns>Camera's look direction as normalized 3D vector</returns>
    public override Vector3 GetLookDirection()
    {
        // Check if the matrices are up to date
        if (isMatrixDirty)
            CalculateMatrix();

        return _lookDirection;
    }
    private Vector3 _lookDirection;

    /// <summary>
    /// Gets the camera's up direction (direction in which camera's top is pointing in 3D World space).
    /// </summary>
    /// <returns>Camera's up direction as normalized 3D vector</returns>
    public override Vector3 GetUpDirection()
    {
        // Check if the matrices are up to date
        if (isMatrixDirty)
            CalculateMatrix();

        return _upDirection;
    }
    private Vector3 _upDirection;

    private void CalculateMatrix()
    {
        var headingRadians = MathUtils.DegreesToRadians(Heading);
        var attitudeRadians = MathUtils.DegreesToRadians(Attitude);


        Vector3 lookDirection, upDirection;
        bool isRightHanded;

        if (SceneView == null || SceneView.Scene.IsDefaultCoordinateSystem)
        {
            // Our "default" coordinate system has Z axis pointing out of the screen

            // Because in our default coordinate system we have Z-axis pointing out of the screen, 
            // we can also interpret the above angles relative to the default coordinate system. Then:
            // - Heading is a horizontal angle of the point (radius=1) from the Z axis - it is positive is the view point is to the left of the Z axis
            //   if we look from 0,0,0 towards direction 0,0,-1 (that is if camera is behind -Z axis and is directed towards positive Z)
            // - Attitude is the view angle from XZ plane - it is positive is the view point is above the XZ plane.
            // - Bank is the angle around the View direction axis

            var (sinX, cosX) = MathF.SinCos(headingRadians);
            var (sinY, cosY) = MathF.SinCos(-attitudeRadians);

            lookDirection = new Vector3()
            {
                X = cosY * sinX,
                Y = -sinY,
                Z = -cosX * cosY
            };

            upDirection = new Vector3()
            {
                X = sinX * sinY,
                Y = cosY,
                Z = -sinY * cosX
            };

            upDirection = Vector3.Normalize(upDirection);

            // Bank is defining the rotation around the view line
            // We can simply rotate the up direction around the look direction line
            // To do this we need to use either matrix or quaternion.
            // Here we use quaternion that defines the rotation around an axis by the specified angle.
            if (!MathUtils.IsZero(Bank))
            {
                var bankMatrix = Matrix4x4.CreateFromQuaternion(Quaternion.CreateFromAxisAngle(lookDirection, MathUtils.DegreesToRadians(-Bank)));
                upDirection = Vector3.TransformNormal(upDirection, bankMatrix);
            }

            isRightHanded = true;
        }
        else
        {
            // In case when we use CoordinatesSystemType = Y_Backwards_Right_Up or Z_Up_Right_Backwards, we need to transform look and up vectors
            var cameraRotationMatrix = Matrix4x4.CreateFromYawPitchRoll(-headingRadians, attitudeRadians, MathUtils.DegreesToRadians(-Bank));

            var coordinateSystemTransform = SceneView.Scene.GetCoordinateSystemInvertedTransform(); // Get transform that converts system move to default coordinate system

            if (coordinateSystemTransform != null)
                cameraRotationMatrix = cameraRotationMatrix * coordinateSystemTransform.Value;

            lookDirection = Vector3.TransformNormal(new Vector3(0, 0, -1), cameraRotationMatrix);
            upDirection = Vector3.TransformNormal(new Vector3(0, 1, 0), cameraRotationMatrix);

            isRightHanded = SceneView.Scene.IsRightHandedCoordinateSystem;
        }

        _lookDirection = Vector3.Normalize(lookDirection);
        _upDirection = Vector3.Normalize(upDirection);


        var distance = Distance;

        if (MathUtils.IsZero(distance))
            distance = 0.0001f; // To prevent division by 0

        distanceVector = _lookDirection * distance;

        var targetPosition = TargetPosition;
        var viewMatrix = Matrix4x4.CreateLookAt(targetPosition - distanceVector, targetPosition, _upDirection);

        if (!isRightHanded)
        {
            // DirectX is using coordinate system with Z away from screen (left-handed system) and that cost that X axes is flipped.
            // This results in clockwise orthogonal rotation so we need to inver all X values in view matrix.
            viewMatrix.M11 = -viewMatrix.M11;
            viewMatrix.M21 = -viewMatrix.M21;
            viewMatrix.M31 = -viewMatrix.M31;
            viewMatrix.M41 = -viewMatrix.M41;
        }

        // Add view rotation to the view matrix (if camera is in portrait mode)
        var viewRotation = SceneView?.ViewRotation ?? ViewRotationTypes.NoRotation;
        if (viewRotation != ViewRotationTypes.NoRotation)
        {
            float viewRotationDegrees = (float)viewRotation;
            var viewRotationMatrix = Matrix4x4.CreateFromAxisAngle(new Vector3(0, 0, -1), MathUtils.DegreesToRadians(viewRotationDegrees));
            viewMatrix *= viewRotationMatrix;
        }

        Matrix4x4 projectionMatrix;

        if (ProjectionType == ProjectionTypes.Perspective)
        {
            // Perspective camera

            var aspectRatio = AspectRatio;
            var horizontalFov = MathUtils.DegreesToRadians(FieldOfView);

            if (viewRotation == ViewRotationTypes.Rotate90Degrees || viewRotation == ViewRotationTypes.Rotate270Degrees)
            {
                // for 90 and 270 degrees we need to swap horizontalFov and verticalFov
                horizontalFov = 2 * MathF.Atan(MathF.Tan(horizontalFov / 2) / (float)AspectRatio);

                // We also need to invert aspectRatio
                aspectRatio = (float)(1f / aspectRatio);
            }


            float nearPlaneDistance = NearPlaneDistance;
            float farPlaneDistance = FarPlaneDistance;

            // when distance is not set (0 or negative):
            // - guess the near plane distance based on farPlaneDistance
            // - if far plane distance is not set (or is not bigger than near plane distance) use a large far plane distance (10.000 or near plane distance + 1.000)
            if (nearPlaneDistance <=0)
            {
                if (farPlaneDistance > 50)
                    nearPlaneDistance = 0.125f;
                else
                    nearPlaneDistance = 0.01f;
            }

            if (farPlaneDistance <= 0 || nearPlaneDistance >= farPlaneDistance)
            {
                // farPlaneDistance is not set - set them to large values
                // But near plane distance is checked to not get some big values

                farPlaneDistance = 10_000f;

                if (nearPlaneDistance >= farPlaneDistance)
                    farPlaneDistance = nearPlaneDistance + 1_000;
            }

            if (IsHorizontalFieldOfView)
                CreatePerspectiveHorizontalFovRH(horizontalFov, aspectRatio, nearPlaneDistance, farPlaneDistance, out projectionMatrix);
            else
                projectionMatrix = Matrix4x4.CreatePerspectiveFieldOfView(horizontalFov, aspectRatio, nearPlaneDistance, farPlaneDistance);
        }
        else
        {
            // Orthographic camera
            float width, height;

            if (viewRotation == ViewRotationTypes.Rotate90Degrees || viewRotation == ViewRotationTypes.Rotate270Degrees)
            {
                width = ViewWidth / AspectRatio;
                height = ViewWidth;
            }
            else
            {
                width = ViewWidth;
                height = (float)(ViewWidth / AspectRatio);
            }

            projectionMatrix = Matrix4x4.CreateOrthographic(width, height, NearPlaneDistance, FarPlaneDistance);
        }


        // Set camera matrices is implemented in the Camera class
        SetCameraMatrices(in viewMatrix, in projectionMatrix);
    }


    /// <inheritdoc/>
    public override void SetCameraRotation(float newHeading, float newAttitude)
    {
        if (float.IsNaN(newHeading))
            newHeading = 0;

        if (float.IsNaN(newAttitude))
            newAttitude = 0;

        if (RotationCenterPosition.HasValue)
            RotateCamera(newHeading - Heading, newAttitude - Attitude);
        else
            base.SetCameraRotation(newHeading, newAttitude);
    }


    /// <inheritdoc/>
    public override void RotateCamera(float headingChange, float attitudeChange)
    {
        if (float.IsNaN(headingChange))
            headingChange = 0;

        if (float.IsNaN(attitudeChange))
            attitudeChange = 0;

        // When RotationCenterPosition is not set, then camera rotates around target position and just change heading and attitude
        var rotationCenterPosition = RotationCenterPosition;
        if (rotationCenterPosition is null)
        {
            base.RotateCamera(headingChange, attitudeChange);
            return;
        }

        var tempTargetPosition = TargetPosition;

        var cameraPosition = GetCameraPosition();

        // We can rotate around RotationCenterPosition by normalizing all vectors to RotationCenterPosition
        tempTargetPosition -= rotationCenterPosition.Value;
        cameraPosition -= rotationCenterPosition.Value;

        var upDir = Vector3.Normalize(GetUpDirection());

        var lookDir = Vector3.Normalize(tempTargetPosition - cameraPosition);
        var horizontalAngleDir = Vector3.Cross(lookDir, upDir);

        // In all our coordinates systems the up direction is 0, 1, 0
        // We prefer to use Scene's GetUpVector to get real value if someone changes the vector in the future
        var realUpDirection = SceneView?.Scene.GetUpVector() ?? new Vector3(0, 1, 0);

        var coordinateSystemType = SceneView?.Scene.GetCoordinateSystem() ?? default(CoordinateSystems);

        // Update cameraPosition and lookDir by applying the rotation
        var rotationMatrix = Matrix4x4.CreateFromAxisAngle(horizontalAngleDir, MathUtils.DegreesToRadians(attitudeChange)) * Matrix4x4.CreateFromAxisAngle(realUpDirection, MathUtils.DegreesToRadians(-headingChange));
        upDir = Vector3.TransformNormal(upDir, rotationMatrix);
        tempTargetPosition = Vector3.Transform(tempTargetPosition, rotationMatrix);
        cameraPosition = Vector3.Transform(cameraPosition, rotationMatrix);

        lookDir = tempTargetPosition - cameraPosition;

        lookDir = Vector3.Normalize(lookDir);

        cameraPosition += rotationCenterPosition.Value;
        var distance = (rotationCenterPosition.Value - cameraPosition).Length();
        tempTargetPosition = cameraPosition + lookDir * distance;


        CameraUtils.CalculateCameraAngles(lookDir, upDir, coordinateSystemType,
                                          out var newHeadingRadians,
                                          out var newAttitudeRadians,
                                          out var newBankRadians);


        // In perfectly top or bottom camera view heading can be NaN
        if (float.IsNaN(newHeadingRadians))
            newHeadingRadians = Heading;

        if (float.IsNaN(newAttitudeRadians))
            newAttitudeRadians = Attitude;

        if (float.IsNaN(newBankRadians))
            newBankRadians = Bank;

            

        Heading = newHeadingRadians;
        Attitude = newAttitudeRadians;
        Bank = newBankRadians;

        TargetPosition = tempTargetPosition;
        Distance = distance;
    }


    /// <summary>
    /// Fits an entire scene into view. 
    /// The scene is defined with the scene's RootNode (the parent for all the nodes in the scene). The resulting Distance is calculated from the bounding box of the content.
    /// When the TargetPosition is adjusted, the RotationCenterPosition is reset to null.
    /// </summary>
    /// <param name="fitIntoViewType">FitIntoViewType that specifies how the content is checked to fit into view.</param>
    /// <param name="adjustTargetPosition">If true then the TargetPosition is also changed to the center of the content.</param>
    /// <param name="adjustmentFactor">factor that multiplies the calculated Distance (or ViewWidth).
    /// Values from 0 to 1 bring the camera closer to the content, values larger than 1 move it farther away.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If False then FitIntoView method is executed only if sceneView has defined valid positive Width and Height properties.
    /// If True (default) then the fitting is deferred until the sceneView has Width and Height set to positive values and then the camera's Distance is updated.
    /// </param>
    /// <returns>true if success or false if the camera could not be updated yet (for example when waitUntilCameraIsValid is true and the view size is not yet valid)</returns>
    public bool FitIntoView(FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, float adjustmentFactor = 1.0f, bool waitUntilCameraIsValid = true)
    {
        return FitIntoView(animationDurationInMilliseconds: 0, easingFunction: null, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }


    /// <summary>
    /// Fits an entire scene into view while moving the camera to the optimal position. 
    /// The scene is defined with the scene's RootNode (the parent for all the nodes in the scene). The resulting Distance is calculated from the bounding box of the content.
    /// When the TargetPosition is adjusted, the RotationCenterPosition is reset to null.
    /// </summary>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds. If 0, then no animation is used and the Distance
    /// and TargetPosition are immediately set to the final values.</param>
    /// <param name="easingFunction">optional easing function that can be used to modify the animation - EasingFunctions class has some predefined functions (bouncing, quadratic, cubic functions, ...)</param>
    /// <param name="fitIntoViewType">FitIntoViewType that specifies how the content is checked to fit into view.</param>
    /// <param name="adjustTargetPosition">If true then the final TargetPosition is also changed to the center of the content.</param>
    /// <param name="adjustmentFactor">factor that multiplies the calculated Distance (or ViewWidth).
    /// Values from 0 to 1 bring the camera closer to the content, values larger than 1 move it farther away.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If False then FitIntoView method is executed only if sceneView has defined valid positive Width and Height properties.
    /// If True (default) then the fitting is deferred until the sceneView has Width and Height set to positive values and then the camera's Distance is updated.
    /// </param>
    /// <returns>true if success or false if the camera could not be updated yet (for example when waitUntilCameraIsValid is true and the view size is not yet valid)</returns>
    public bool FitIntoView(int animationDurationInMilliseconds,
                            Func<float, float>? easingFunction = null,
                            FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions,
                            bool adjustTargetPosition = true,
                            float adjustmentFactor = 1.0f,
                            bool waitUntilCameraIsValid = true)
    {
        if (SceneView is { Width: > 0, Height: > 0 } || !waitUntilCameraIsValid)
        {
            if (SceneView == null)
                return false;

            return FitIntoView(SceneView.Scene.RootNode, animationDurationInMilliseconds, easingFunction, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid: waitUntilCameraIsValid);
        }
        else
        {
            fitToViewActionWhenViewSizeIsValid = () => FitIntoView(animationDurationInMilliseconds, easingFunction, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid: false);
            return false;
        }
    }


    /// <summary>
    /// Fits an SceneNode into view. 
    /// The method automatically gets the SceneNode's bounds and calculates the new camera Distance to fit the object into view.
    /// When the TargetPosition is adjusted, the RotationCenterPosition is reset to null.
    /// </summary>
    /// <param name="sceneNode">SceneNode that defines the bounding box for the view fitting</param>
    /// <param name="fitIntoViewType">FitIntoViewType</param>
    /// <param name="adjustTargetPosition">If true then the TargetPosition is also changed to the center of the bounding box.</param>
    /// <param name="adjustmentFactor">factor that multiplies the calculated Distance (or ViewWidth).
    /// Values from 0 to 1 bring the camera closer to the object, values larger than 1 move it farther away.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If False then FitIntoView method is executed only if sceneView has defined valid positive Width and Height properties.
    /// If True (default) then the fitting is deferred until the sceneView has Width and Height set to positive values and then the camera's Distance is updated.
    /// </param>
    /// <returns>true if success or false if the camera could not be updated yet (for example when waitUntilCameraIsValid is true and the view size is not yet valid)</returns>
    public bool FitIntoView(SceneNode sceneNode, FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, float adjustmentFactor = 1.0f, bool waitUntilCameraIsValid = true)
    {
        return FitIntoView(sceneNode, animationDurationInMilliseconds: 0, easingFunction: null, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }

    /// <summary>
    /// Fits an SceneNode into view while moving the camera to the optimal position. 
    /// The method automatically gets the SceneNode's bounds and calculates the new camera Distance to fit the object into view.
    /// When the TargetPosition is adjusted, the RotationCenterPosition is reset to null.
    /// </summary>
    /// <param name="sceneNode">SceneNode that defines the bounding box for the view fitting</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds. If 0, then no animation is used and the Distance
    /// and TargetPosition are immediately set to the final values.</param>
    /// <param name="easingFunction">optional easing function that can be used to modify the animation - EasingFunctions class has some predefined functions (bouncing, quadratic, cubic functions, ...)</param>
    /// <param name="fitIntoViewType">FitIntoViewType</param>
    /// <param name="adjustTargetPosition">If true then the final TargetPosition is also changed to the center of the bounding box.</param>
    /// <param name="adjustmentFactor">factor that multiplies the calculated Distance (or ViewWidth).
    /// Values from 0 to 1 bring the camera closer to the object, values larger than 1 move it farther away.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If False then FitIntoView method is executed only if sceneView has defined valid positive Width and Height properties.
    /// If True (default) then the fitting is deferred until the sceneView has Width and Height set to positive values and then the camera's Distance is updated.
    /// </param>
    /// <returns>true if success or false if the camera could not be updated yet (for example when waitUntilCameraIsValid is true and the view size is not yet valid)</returns>
    public bool FitIntoView(SceneNode sceneNode,
                            int animationDurationInMilliseconds,
                            Func<float, float>? easingFunction = null,
                            FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions,
                            bool adjustTargetPosition = true,
                            float adjustmentFactor = 1.0f,
                            bool waitUntilCameraIsValid = true)
    {
        if (SceneView is { Width: > 0, Height: > 0 } || !waitUntilCameraIsValid)
        {
            var newViewWidthOrDistance = GetFitToViewDistance(null, sceneNode, fitIntoViewType, ProjectionType, TargetPosition, Distance, adjustTargetPosition, out var newTargetPosition);
            newViewWidthOrDistance *= adjustmentFactor;

            if (MathUtils.IsZero(newViewWidthOrDistance))
                return false;


            if (animationDurationInMilliseconds <= 0)
            {
                if (ProjectionType == ProjectionTypes.Orthographic)
                {
                    ViewWidth = newViewWidthOrDistance;

                    Distance = GetFitToViewDistance(null, sceneNode, FitIntoViewType.CheckBounds, ProjectionTypes.Perspective, TargetPosition, Distance, adjustTargetPosition: false, out _); // Distance can be much larger, but it still has to be large enough to see the most distant position on the large bounding box
                }
                else
                {
                    Distance = newViewWidthOrDistance;
                    ViewWidth = newViewWidthOrDistance;
                }

                if (adjustTargetPosition)
                {
                    TargetPosition = newTargetPosition;
                    RotationCenterPosition = null; // If we modified TargetPosition then we have to reset RotationCenterPosition
                }
            }
            else
            {
                float finalDistance = newViewWidthOrDistance;
                float finalViewWidth = newViewWidthOrDistance;

                CameraAnimateToTarget(finalDistance, finalViewWidth,
                                      finalTargetPosition: adjustTargetPosition ? newTargetPosition : null,
                                      animationDurationInMilliseconds,
                                      easingFunction);
            }

            return true;
        }
        else
        {
            fitToViewActionWhenViewSizeIsValid = () => FitIntoView(sceneNode, animationDurationInMilliseconds, easingFunction, fitIntoViewType, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid: false);
            return false;
        }
    }

    /// <summary>
    /// FitIntoView is used to fit a bounding box into view by modifying camera's Distance.
    /// </summary>
    /// <remarks>
    /// When the TargetPosition is adjusted, the RotationCenterPosition is reset to null.
    /// </remarks>
    /// <param name="boundingBox">Bounding box that is being fitted into view</param>
    /// <param name="adjustTargetPosition">If true then the TargetPosition is also changed to the center of the bounding box.</param>
    /// <param name="adjustmentFactor">factor that multiplies the calculated Distance (or ViewWidth).
    /// Values from 0 to 1 bring the camera closer to the bounding box, values larger than 1 move it farther away.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If False then FitIntoView method is executed only if sceneView has defined valid positive Width and Height properties.
    /// If True (default) then the fitting is deferred until the sceneView has Width and Height set to positive values and then the camera's Distance is updated.
    /// </param>
    /// <returns>true if success or false if could not update because waitUntilCameraIsValid is true</returns>
    public bool FitIntoView(BoundingBox boundingBox, bool adjustTargetPosition = true, float adjustmentFactor = 1.0f, bool waitUntilCameraIsValid = true)
    {
        return FitIntoView(boundingBox, animationDurationInMilliseconds: 0, easingFunction: null, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }


    /// <summary>
    /// FitIntoView is used to fit a bounding box into view by modifying camera's Distance while animating the camera's distance and targetPosition properties.
    /// </summary>
    /// <remarks>
    /// When the TargetPosition is adjusted, the RotationCenterPosition is reset to null.
    /// </remarks>
    /// <param name="boundingBox">Bounding box that is being fitted into view</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds. If 0, then no animation is used and the Distance
    /// and TargetPosition are immediately set to the final values.</param>
    /// <param name="easingFunction">optional easing function that can be used to modify the animation - EasingFunctions class has some predefined functions (bouncing, quadratic, cubic functions, ...)</param>
    /// <param name="adjustTargetPosition">If true then the final TargetPosition is also changed to the center of the bounding box.</param>
    /// <param name="adjustmentFactor">factor that multiplies the calculated Distance (or ViewWidth).
    /// Values from 0 to 1 bring the camera closer to the bounding box, values larger than 1 move it farther away.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If False then FitIntoView method is executed only if sceneView has defined valid positive Width and Height properties.
    /// If True (default) then the fitting is deferred until the sceneView has Width and Height set to positive values and then the camera's Distance is updated.
    /// </param>
    /// <returns>true if success or false if could not update because waitUntilCameraIsValid is true</returns>
    public bool FitIntoView(BoundingBox boundingBox,
                            int animationDurationInMilliseconds,
                            Func<float, float>? easingFunction = null,
                            bool adjustTargetPosition = true,
                            float adjustmentFactor = 1.0f,
                            bool waitUntilCameraIsValid = true)
    {
        boundingBoxCorners ??= new Vector3[8];

        boundingBox.GetCorners(boundingBoxCorners);

        return FitIntoView(boundingBoxCorners, animationDurationInMilliseconds, easingFunction, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }


    /// <summary>
    /// FitIntoView is used to fit the specified positions into view by modifying camera's Distance.
    /// </summary>
    /// <remarks>
    /// When the TargetPosition is adjusted, the RotationCenterPosition is reset to null.
    /// </remarks>
    /// <param name="positions">Positions that can be used to fit them into view</param>
    /// <param name="adjustTargetPosition">If true then the TargetPosition is also changed to the center of the positions.</param>
    /// <param name="adjustmentFactor">factor that multiplies the calculated Distance (or ViewWidth).
    /// Values from 0 to 1 bring the camera closer to the positions, values larger than 1 move it farther away.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If False then FitIntoView method is executed only if sceneView has defined valid positive Width and Height properties.
    /// If True (default) then the fitting is deferred until the sceneView has Width and Height set to positive values and then the camera's Distance is updated.
    /// </param>
    /// <returns>true if success or false if could not update because waitUntilCameraIsValid is true</returns>
    public bool FitIntoView(Vector3[] positions, bool adjustTargetPosition = true, float adjustmentFactor = 1.0f, bool waitUntilCameraIsValid = true)
    {
        return FitIntoView(positions, animationDurationInMilliseconds: 0, easingFunction: null, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid);
    }


    /// <summary>
    /// FitIntoView is used to fit the specified positions into view by modifying camera's Distance while animating the camera's distance and targetPosition properties.
    /// </summary>
    /// <remarks>
    /// When the TargetPosition is adjusted, the RotationCenterPosition is reset to null.
    /// </remarks>
    /// <param name="positions">Positions that can be used to fit them into view</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds. If 0, then no animation is used and the Distance
    /// and TargetPosition are immediately set to the final values.</param>
    /// <param name="easingFunction">optional easing function that can be used to modify the animation - EasingFunctions class has some predefined functions (bouncing, quadratic, cubic functions, ...)</param>
    /// <param name="adjustTargetPosition">If true then the final TargetPosition is also changed to the center of the positions.</param>
    /// <param name="adjustmentFactor">factor that multiplies the calculated Distance (or ViewWidth).
    /// Values from 0 to 1 bring the camera closer to the positions, values larger than 1 move it farther away.</param>
    /// <param name="waitUntilCameraIsValid">
    /// If False then FitIntoView method is executed only if sceneView has defined valid positive Width and Height properties.
    /// If True (default) then the fitting is deferred until the sceneView has Width and Height set to positive values and then the camera's Distance is updated.
    /// </param>
    /// <returns>true if success or false if could not update because waitUntilCameraIsValid is true</returns>
    public bool FitIntoView(Vector3[] positions,
                            int animationDurationInMilliseconds,
                            Func<float, float>? easingFunction = null,
                            bool adjustTargetPosition = true,
                            float adjustmentFactor = 1.0f,
                            bool waitUntilCameraIsValid = true)
    {
        if (SceneView is { Width: > 0, Height: > 0 } || !waitUntilCameraIsValid)
        {
            var oldTargetPosition = TargetPosition;
            var oldCameraDistance = Distance;

            var newViewWidthOrDistance = GetFitToViewDistance(positions, null, FitIntoViewType.CheckAllPositions, ProjectionType, oldTargetPosition, oldCameraDistance, adjustTargetPosition, out var newTargetPosition);
            newViewWidthOrDistance *= adjustmentFactor;

            if (MathUtils.IsZero(newViewWidthOrDistance))
                return false;


            var viewWidth = newViewWidthOrDistance;

            if (ProjectionType == ProjectionTypes.Orthographic)
            {
                newViewWidthOrDistance = GetFitToViewDistance(positions, null, FitIntoViewType.CheckAllPositions, ProjectionTypes.Perspective, oldTargetPosition, oldCameraDistance, adjustTargetPosition: false, out _);
            }

            if (animationDurationInMilliseconds <= 0)
            {
                ViewWidth = viewWidth;

                Distance = newViewWidthOrDistance;

                if (adjustTargetPosition)
                {
                    TargetPosition = newTargetPosition;
                    RotationCenterPosition = null; // If we modified TargetPosition then we have to reset RotationCenterPosition
                }
            }
            else
            {
                CameraAnimateToTarget(finalDistance: newViewWidthOrDistance, finalViewWidth: viewWidth,
                                      finalTargetPosition: adjustTargetPosition ? newTargetPosition : null,
                                      animationDurationInMilliseconds,
                                      easingFunction: easingFunction);
            }

            return true;
        }
        else
        {
            fitToViewActionWhenViewSizeIsValid = () => FitIntoView(positions, animationDurationInMilliseconds, easingFunction, adjustTargetPosition, adjustmentFactor, waitUntilCameraIsValid: false);
            return false;
        }
    }


    /// <summary>
    /// Gets the new camera's view distance (or view width for orthographic camera) to fit the specified SceneNode bounding box into view.
    /// </summary>
    /// <param name="sceneNode">SceneNode whose bounding box needs to fit into view</param>
    /// <param name="fitIntoViewType">FitIntoViewType</param>
    /// <param name="adjustTargetPosition">if true then the newTargetPosition value will be set to the center of the specified bounding box</param>
    /// <param name="newTargetPosition">out parameter will retrurn new camera target position. If adjustTargetPosition is false then the current targetPosition is returned.</param>
    /// <returns>new camera distance from target position</returns>
    public float GetFitIntoViewDistanceOrViewWidth(SceneNode sceneNode, FitIntoViewType fitIntoViewType, bool adjustTargetPosition, out Vector3 newTargetPosition)
    {
        return GetFitToViewDistance(null, sceneNode, fitIntoViewType, ProjectionType, TargetPosition, Distance, adjustTargetPosition, out newTargetPosition);
    }


    /// <summary>
    /// Gets the new camera's view distance (or view width for orthographic camera) to fit the specified positions into view.
    /// </summary>
    /// <param name="positions">positions that need to fit into view</param>
    /// <param name="fitIntoViewType">FitIntoViewType that specifies how the positions are checked to fit into view.</param>
    /// <param name="adjustTargetPosition">if true then the newTargetPosition value will be set to the center of the specified positions</param>
    /// <param name="newTargetPosition">out parameter will retrurn new camera target position. If adjustTargetPosition is false then the current targetPosition is returned.</param>
    /// <returns>new camera distance from target position</returns>
    public float GetFitIntoViewDistanceOrViewWidth(Vector3[] positions, FitIntoViewType fitIntoViewType, bool adjustTargetPosition, out Vector3 newTargetPosition)
    {
        return GetFitToViewDistance(positions, null, fitIntoViewType, ProjectionType, TargetPosition, Distance, adjustTargetPosition, out newTargetPosition);
    }


    private void CameraAnimateToTarget(float finalDistance,
                                       float finalViewWidth,
                                       Vector3? finalTargetPosition,
                                       int animationDurationInMilliseconds,
                                       Func<float, float>? easingFunction = null)
    {
        if (CameraAnimation.IsRunning)
            CameraAnimation.Stop();

        if (IsRotating)
            StopRotation();


        var cameraAnimation = new CameraAnimation(this);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Distance, 0, Distance, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Distance, animationDurationInMilliseconds, finalDistance, easingFunction);

        cameraAnimation.AddKeyframe(CameraAnimatedProperties.CameraWidth, 0, ViewWidth, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.CameraWidth, animationDurationInMilliseconds, finalViewWidth, easingFunction);


        if (finalTargetPosition.HasValue && TargetPosition != finalTargetPosition)
        {
            RotationCenterPosition = null;
            cameraAnimation.AddKeyframe(CameraAnimatedProperties.TargetPosition, 0, TargetPosition, easingFunction);
            cameraAnimation.AddKeyframe(CameraAnimatedProperties.TargetPosition, animationDurationInMilliseconds, finalTargetPosition.Value, easingFunction);
        }

        cameraAnimation.Start();
        CameraAnimation = cameraAnimation;
    }


    /// <summary>
    /// Animate changing camera's Heading and Attitude angles
    /// </summary>
    /// <param name="targetHeading">target Heading angle to animate to</param>
    /// <param name="targetAttitude">target Attitude angle to animate to</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds. If 0, then no animation is used and the Heading and Attitude are immediately set to the final values.</param>
    /// <param name="easingFunction">optional easing function that can be used to modify the animation - EasingFunctions class has some predefined functions (bouncing, quadratic, cubic functions, ...)</param>
    /// <param name="useShortestPath">when true then start and end angles are corrected so that the angle difference is is the range -180 to 180 to avoid camera spinning around multiple times because of the angle change.
    /// For example, if changing heading from 10 to 350 than end angle is corrected to -10 to have shorter distance.
    /// This can be disabled by setting this property to false.</param>
    public virtual void RotateTo(float targetHeading, float targetAttitude, int animationDurationInMilliseconds = 0, Func<float, float>? easingFunction = null, bool useShortestPath = true)
    {
        if (animationDurationInMilliseconds <= 0)
        {
            if (!float.IsNaN(targetHeading)) Heading = targetHeading;
            if (!float.IsNaN(targetAttitude)) Attitude = targetAttitude;
            return;
        }

        if (CameraAnimation.IsRunning)
            CameraAnimation.Stop();

        if (IsRotating)
            StopRotation();


        var startHeadingAngle = Heading;
        var startAttitudeAngle = Attitude;

        if (float.IsNaN(targetHeading))
            targetHeading = startHeadingAngle;
        if (float.IsNaN(targetAttitude))
            targetAttitude = startAttitudeAngle;

        if (useShortestPath)
        {
            startHeadingAngle = CameraUtils.GetClosestPathStartAngle(startHeadingAngle, targetHeading);
            startAttitudeAngle = CameraUtils.GetClosestPathStartAngle(startAttitudeAngle, targetAttitude);
        }

        var cameraAnimation = new CameraAnimation(this);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Heading, 0, startHeadingAngle, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Heading, animationDurationInMilliseconds, targetHeading, easingFunction);

        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Attitude, 0, startAttitudeAngle, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Attitude, animationDurationInMilliseconds, targetAttitude, easingFunction);

        cameraAnimation.Start();
        CameraAnimation = cameraAnimation;
    }


    /// <summary>
    /// Animate changing camera's Heading and Attitude angles
    /// </summary>
    /// <param name="changedHeading">heading change relative to current angle</param>
    /// <param name="changedAttitude">attitude change relative to current angle</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds. If 0, then no animation is used and the Heading and Attitude are immediately set to the final values.</param>
    /// <param name="easingFunction">optional easing function that can be used to modify the animation - EasingFunctions class has some predefined functions (bouncing, quadratic, cubic functions, ...)</param>
    public void RotateFor(float changedHeading, float changedAttitude, int animationDurationInMilliseconds = 0, Func<float, float>? easingFunction = null)
    {
        RotateTo(Heading + changedHeading, Attitude + changedAttitude, animationDurationInMilliseconds, easingFunction, useShortestPath: false);
    }


    /// <summary>
    /// Animate camera's TargetPosition from current value to final position.
    /// </summary>
    /// <param name="finalTargetPosition">final TargetPosition</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds. If 0, then no animation is used and the TargetPosition is immediately set to the final values.</param>
    /// <param name="easingFunction">optional easing function that can be used to modify the animation - EasingFunctions class has some predefined functions (bouncing, quadratic, cubic functions, ...)</param>
    public void MoveTargetPositionTo(Vector3 finalTargetPosition, int animationDurationInMilliseconds, Func<float, float>? easingFunction = null)
    {
        if (animationDurationInMilliseconds <= 0)
        {
            TargetPosition = finalTargetPosition;
            return;
        }

        if (CameraAnimation.IsRunning)
            CameraAnimation.Stop();

        if (IsRotating)
            StopRotation();


        var cameraAnimation = new CameraAnimation(this);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.TargetPosition, 0, TargetPosition, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.TargetPosition, animationDurationInMilliseconds, finalTargetPosition, easingFunction);

        cameraAnimation.Start();
        CameraAnimation = cameraAnimation;
    }


    /// <summary>
    /// Animate camera's TargetPosition by the specified targetPositionOffset.
    /// </summary>
    /// <param name="targetPositionOffset">change of TargetPosition</param>
    /// <param name="animationDurationInMilliseconds">animation duration in milliseconds. If 0, then no animation is used and the TargetPosition is immediately set to the final values.</param>
    /// <param name="easingFunction">optional easing function that can be used to modify the animation - EasingFunctions class has some predefined functions (bouncing, quadratic, cubic functions, ...)</param>
    public void MoveTargetPositionFor(Vector3 targetPositionOffset, int animationDurationInMilliseconds, Func<float, float>? easingFunction = null)
    {
        MoveTargetPositionTo(TargetPosition + targetPositionOffset, animationDurationInMilliseconds, easingFunction);
    }
}
