using System;
using System.Numerics;

using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Animation;

namespace Telrabex.SharpEngine.Cameras;

/// <summary>
/// FirstPersonCamera uses CameraPosition with Heading, Attitude and Bank properties to produce camera's Matrix.
/// FirstPersonCamera also implements methods to move the camera and to animate camera's position and rotation.
/// </summary>
public class FirstPersonCamera : SphericalCamera, ICameraPositionCamera
{
    /// <summary>
    /// Gets or sets the position of the camera.
    /// </summary>
    public Vector3 CameraPosition
    {
        get { return _cameraPosition; }
        set 
        {
            if (_cameraPosition == value)
                return;

            _cameraPosition = value;
            OnCameraChanged();
        }
    }
    private Vector3 _cameraPosition = Vector3.Zero;

    private Vector3 _lookDirection;
    private Vector3 _upDirection;

    /// <summary>
    /// Initializes a new instance of the <see cref="FirstPersonCamera"/> class.
    /// </summary>
    /// <param name="name">The name of the camera.</param>
    public FirstPersonCamera(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// Update method calculates the view matrix. It is called automatically.
    /// </summary>
    /// <param name="forceMatrixUpdate">Forced recalculation of the matrix</param>
    /// <param name="triggerCameraChangedEvent">True to trigger CameraChanged event when the camera's matrix has changed</param>
    public override void Update(bool forceMatrixUpdate = false, bool triggerCameraChangedEvent = false)
    {
        if (isMatrixDirty || forceMatrixUpdate)
            CreateMatrices();

        base.Update(forceMatrixUpdate, triggerCameraChangedEvent);
    }

    /// <summary>
    /// Returns camera's current position.
    /// </summary>
    /// <returns>Returns Vector3</returns>
    public override Vector3 GetCameraPosition()
    {
        return _cameraPosition;
    }

    /// <summary>
    /// Returns camera's current look direction.
    /// </summary>
    /// <returns>Vector3</returns>
    public override Vector3 GetLookDirection()
    {
        if (isMatrixDirty)
            CreateMatrices();

        return _lookDirection;
    }

    /// <summary>
    /// Returns camera's current up direction.
    /// </summary>
    /// <returns>Vector3</returns>
    public override Vector3 GetUpDirection()
    {
        if (isMatrixDirty)
            CreateMatrices();

        return _upDirection;
    }

    private void CreateMatrices()
    {
        float headingInRadians = MathUtils.DegreesToRadians(this.Heading);
        float attitudeInRadians = MathUtils.DegreesToRadians(this.Attitude);

        Vector3 lookDirection;
        Vector3 upDirection;

        bool IsRightHandedCoordinateSystem;

        if (SceneView == null || SceneView.Scene.IsDefaultCoordinateSystem)
        {
            var (sh, ch) = MathF.SinCos(headingInRadians);
            var (sa, ca) = MathF.SinCos(-attitudeInRadians);

            // Should begin with the default forward vector (0, 0, -1)
            lookDirection = new Vector3(ca * sh, -sa, -ch * ca);

            // Up vector should initially (0, 1, 0)
            upDirection = new Vector3(sh * sa, ca, -sa * ch);
            upDirection = Vector3.Normalize(upDirection);

            if (!MathUtils.IsZero(this.Bank))
            {
                // When also Bank is used, then first take the default upDirection
                var bankMatrix = Matrix4x4.CreateFromQuaternion(Quaternion.CreateFromAxisAngle(lookDirection, MathUtils.DegreesToRadians(this.Bank)));

                upDirection = Vector3.TransformNormal(upDirection, bankMatrix);
            }

            IsRightHandedCoordinateSystem = true;
        }
        else
        {
            var cameraMatrix = Matrix4x4.CreateFromYawPitchRoll(-headingInRadians, attitudeInRadians, MathUtils.DegreesToRadians(-this.Bank));

            var coordinateSystemInvertedTransform = SceneView?.Scene.GetCoordinateSystemInvertedTransform();
            if (coordinateSystemInvertedTransform != null)
                cameraMatrix *= coordinateSystemInvertedTransform.Value;

            // Should begin with the forward vector (0, 0, -1)
            lookDirection = Vector3.TransformNormal(new Vector3(0, 0, -1), cameraMatrix);

            // Up vector should initially (0, 1, 0)
            upDirection = Vector3.TransformNormal(new Vector3(0, 1, 0), cameraMatrix);

            IsRightHandedCoordinateSystem = SceneView.Scene.IsRightHandedCoordinateSystem;
        }

        _lookDirection = Vector3.Normalize(lookDirection);
        _upDirection = Vector3.Normalize(upDirection);

        var goalPosition = CameraPosition + _lookDirection;

        Matrix4x4 viewMatrix = Matrix4x4.CreateLookAt(this.CameraPosition, goalPosition, _upDirection);

        if (!IsRightHandedCoordinateSystem)
        {
            // When the coordinate system is left handed, we need to Invert the X axis.
            // This will "convert" the coordinate system to the right handed system.
            viewMatrix.M11 = -viewMatrix.M11;
            viewMatrix.M21 = -viewMatrix.M21;
            viewMatrix.M31 = -viewMatrix.M31;
            viewMatrix.M41 = -viewMatrix.M41;
        }

        var viewRotation = SceneView?.ViewRotation ?? ViewRotationTypes.NoRotation;
        if (viewRotation != ViewRotationTypes.NoRotation)
        {
            var rotationInDegrees = (float)viewRotation;

            var rotationMatrix = Matrix4x4.CreateFromAxisAngle(new Vector3(0, 0, -1), MathUtils.DegreesToRadians(rotationInDegrees));
            viewMatrix *= rotationMatrix;
        }

        Matrix4x4 projectionMatrix;

        if (this.ProjectionType == ProjectionTypes.Perspective)
        {
            float aspectRatio = this.AspectRatio;

            // When we have a perspective projection, we calculate matrix in code
            var fieldOfViewInRadians = MathUtils.DegreesToRadians(this.FieldOfView);

            if (viewRotation == ViewRotationTypes.Rotate90Degrees || viewRotation == ViewRotationTypes.Rotate270Degrees)
            {
                fieldOfViewInRadians = 2.0f * MathF.Atan(MathF.Tan(fieldOfViewInRadians / 2) / AspectRatio);
                aspectRatio = 1.0f / aspectRatio;
            }

            float nearPlaneDistance = this.NearPlaneDistance;
            float farPlaneDistance = this.FarPlaneDistance;

            if (nearPlaneDistance < 0)
            {
                if (this.FarPlaneDistance > 50)
                    nearPlaneDistance = 0.125f;
                else
                    nearPlaneDistance = 0.01f;
            }

            if (farPlaneDistance <= 0 || nearPlaneDistance >= farPlaneDistance)
            {
                farPlaneDistance = 10000;

                if (nearPlaneDistance >= farPlaneDistance)
                    farPlaneDistance = nearPlaneDistance + 1000;
            }

            if (this.IsHorizontalFieldOfView)
                Camera.CreatePerspectiveHorizontalFovRH(fieldOfViewInRadians, aspectRatio, nearPlaneDistance, farPlaneDistance, out projectionMatrix);
            else
                projectionMatrix = Matrix4x4.CreatePerspectiveFieldOfView(fieldOfViewInRadians, aspectRatio, nearPlaneDistance, farPlaneDistance);
        }
        else // Orthographic projection
        {
            // When we have an orthographic projection, we use Matrix4x4.CreateOrthographic
            float viewWidth;
            float viewHeight;

            // When ViewRotation == Rotate90Degrees the the camera's image is rotated counter clockwise.
            // In this case the width is defined by ViewHeight and the height by ViewWidth
            // Same applies when ViewRotation == Rotate270Degrees
            if (viewRotation == ViewRotationTypes.Rotate90Degrees || viewRotation == ViewRotationTypes.Rotate270Degrees)
            {
                viewWidth = this.ViewWidth / this.AspectRatio;
                viewHeight = this.ViewWidth;
            }
            else
            {
                viewWidth = this.ViewWidth;
                viewHeight = this.ViewWidth / this.AspectRatio;
            }

            projectionMatrix = Matrix4x4.CreateOrthographic(viewWidth, viewHeight, this.NearPlaneDistance, this.FarPlaneDistance);
        }

        SetCameraMatrices(in viewMatrix, in projectionMatrix);
    }

    /// <summary>
    /// Moves the camera forward by specified distance.
    /// </summary>
    /// <param name="distance">Distance to move the camera</param>
    public void MoveForward(float distance)
    {
        StrafeCamera(0, 0, distance);
    }

    /// <summary>
    /// Moves the camera backward by specified distance.
    /// <para>This methods is the same as calling MoveForward(-distance)</para>
    /// </summary>
    /// <param name="distance">Distance to move the camera</param>
    public void MoveBackward(float distance)
    {
        StrafeCamera(0, 0, -distance);
    }

    /// <summary>
    /// Moves the camera right by the specified distance.
    /// </summary>
    /// <param name="distance">Distance to move the camera</param>
    public void MoveRight(float distance)
    {
        StrafeCamera(distance, 0, 0);
    }

    /// <summary>
    /// Moves the camera left by the specified distance.
    /// <para>This methods is the same as calling MoveRight(-distance).</para>
    /// </summary>
    /// <param name="distance">Distance to move the camera</param>
    public void MoveLeft(float distance)
    {
        StrafeCamera(-distance, 0, 0);
    }

    /// <summary>
    /// Moves the camera up by the specified distance.
    /// </summary>
    /// <param name="distance">Distance to move the camera</param>
    public void MoveUp(float distance)
    {
        StrafeCamera(0, distance, 0);
    }

    /// <summary>
    /// Moves the camera down by the specified distance.
    /// <para>This methods is the same as calling MoveUp(-distance).</para>
    /// </summary>
    /// <param name="distance">Distance to move the camera</param>
    public void MoveDown(float distance)
    {
        StrafeCamera(0, -distance, 0);
    }


    /// <summary>
    /// Moves camera from current position by provided amount to the left/right (dx), up/down (dy), and forward/backward (dz).
    /// </summary>
    /// <param name="dx">Delta X value - if positive, then camera moves right, if negative, then camera moves left.</param>
    /// <param name="dy">Delta Y value - if positive, then camera moves up, if negative, then camera moves down.</param>
    /// <param name="dz">Delta Z value - if positive, then camera moves forward, if negative, then camera moves backward.</param>
    protected virtual void StrafeCamera(float dx, float dy, float dz)
    {
        var moveVector = CameraUtils.StrafeCamera(dx, dy, dz, this);
        MoveCamera(moveVector);
    }


    /// <summary>
    /// MoveCamera method moves camera by provided direction vector.
    /// </summary>
    /// <param name="moveVector">Move vector</param>
    public void MoveCamera(Vector3 moveVector)
    {
        CameraPosition += moveVector;
    }



    /// <summary>
    /// Turn camera to provided look direction.
    /// </summary>
    /// <param name="direction">Direction to which camera needs to turn</param>
    public void TurnToDirection(Vector3 direction)
    {
        var upDirection = GetUpDirection();

        var sceneCoordinateSystem = SceneView?.Scene.GetCoordinateSystem() ?? CoordinateSystems.YUpRightHanded;

        CameraUtils.CalculateCameraAngles(direction, upDirection, sceneCoordinateSystem, out var newHeading, out var newAttitude, out _);

        this.Heading = newHeading;
        this.Attitude = newAttitude;
    }

    /// <summary>
    /// Turn camera to provided look position.
    /// </summary>
    /// <param name="position">Position at which the camera needs to point in new orientation</param>
    public void TurnToPosition(Vector3 position)
    {
        var direction = position - this.CameraPosition;

        TurnToDirection(direction);
    }


    /// <summary>
    /// Rotate camera by specified target heading and attitude. By specifying animation duration in milliseconds, the rotation will be animated.
    /// </summary>
    /// <param name="targetHeading">Target heading in degrees</param>
    /// <param name="targetAttitude">Target attitude in degrees</param>
    /// <param name="animationDurationInMilliseconds">Animation duration in milliseconds; 0 or less sets the angles immediately</param>
    /// <param name="easingFunction">Optional easing function</param>
    /// <param name="useShortestPath">True to rotate along the shortest path</param>
    public virtual void RotateTo(float targetHeading, float targetAttitude, int animationDurationInMilliseconds = 0, Func<float, float>? easingFunction = null, bool useShortestPath = true)
    {
        if (animationDurationInMilliseconds <= 0)
        {
            // Without animation - just set to target Heading and Attitude (NaN keeps the current angle)
            if (!float.IsNaN(targetHeading)) this.Heading = targetHeading;
            if (!float.IsNaN(targetAttitude)) this.Attitude = targetAttitude;
            return;
        }

        // Stop any running animation
        if (CameraAnimation.IsRunning) CameraAnimation.Stop();
        if (IsRotating) StopRotation();


        var startHeading = Heading;
        var startAttitude = Attitude;

        if (float.IsNaN(targetHeading)) targetHeading = startHeading;
        if (float.IsNaN(targetAttitude)) targetAttitude = startAttitude;

        if (useShortestPath)
        {
            startHeading = CameraUtils.GetClosestPathStartAngle(startHeading, targetHeading);
            startAttitude = CameraUtils.GetClosestPathStartAngle(startAttitude, targetAttitude);
        }


        var cameraAnimation = new CameraAnimation(this);

        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Heading, 0, startHeading, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Heading, animationDurationInMilliseconds, targetHeading, easingFunction);

        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Attitude, 0, startAttitude, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.Attitude, animationDurationInMilliseconds, targetAttitude, easingFunction);


        cameraAnimation.Start();
        this.CameraAnimation = cameraAnimation;
    }


    /// <summary>
    /// Rotate camera by specified heading and attitude offset. By specifying animation duration in milliseconds, the rotation will be animated.
    /// </summary>
    /// <param name="changedHeading">Heading offset in degrees</param>
    /// <param name="changedAttitude">Attitude offset in degrees</param>
    /// <param name="animationDurationInMilliseconds">Animation duration in milliseconds; 0 or less rotates immediately</param>
    /// <param name="easingFunction">Optional easing function</param>
    public void RotateFor(float changedHeading, float changedAttitude, int animationDurationInMilliseconds = 0, Func<float, float>? easingFunction = null)
    {
        RotateTo(this.Heading + changedHeading, this.Attitude + changedAttitude, animationDurationInMilliseconds, easingFunction, useShortestPath: false);
    }

    /// <summary>
    /// Move camera to provided finalCameraPosition. By specifying animation duration in milliseconds, the movement will be animated.
    /// </summary>
    /// <param name="finalCameraPosition">Final camera position</param>
    /// <param name="animationDurationInMilliseconds">Animation duration in milliseconds; 0 or less moves immediately</param>
    /// <param name="easingFunction">Optional easing function</param>
    public void MoveTo(Vector3 finalCameraPosition, int animationDurationInMilliseconds, Func<float, float>? easingFunction = null)
    {
        if (animationDurationInMilliseconds <= 0)
        {
            // Without animation - just set to finalCameraPosition
            this.CameraPosition = finalCameraPosition;
            return;
        }

        // Stop any running animation
        if (CameraAnimation.IsRunning) CameraAnimation.Stop();
        if (IsRotating) StopRotation();


        var currentCameraPosition = this.CameraPosition;

        var cameraAnimation = new CameraAnimation(this);

        cameraAnimation.AddKeyframe(CameraAnimatedProperties.CameraPosition, 0, currentCameraPosition, easingFunction);
        cameraAnimation.AddKeyframe(CameraAnimatedProperties.CameraPosition, animationDurationInMilliseconds, finalCameraPosition, easingFunction);


        cameraAnimation.Start();
        this.CameraAnimation = cameraAnimation;
    }


    /// <summary>
    /// Move camera by provided cameraPositionOffset vector. By specifying animation duration in milliseconds, the movement will be animated.
    /// </summary>
    /// <param name="cameraPositionOffset">Offset added to the current camera position</param>
    /// <param name="animationDurationInMilliseconds">Animation duration in milliseconds; 0 or less moves immediately</param>
    /// <param name="easingFunction">Optional easing function</param>
    public void MoveFor(Vector3 cameraPositionOffset, int animationDurationInMilliseconds, Func<float, float>? easingFunction = null)
    {
        MoveTo(this.CameraPosition + cameraPositionOffset, animationDurationInMilliseconds, easingFunction);
    }
}
