using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Cameras;

/// <summary>
/// Defines a camera that can automatically calculate the near and far plane distances.
/// </summary>
public interface IAutomaticNearFarPlaneCamera
{
    /// <summary>
    /// Gets or sets a value indicating whether the near plane distance is automatically calculated.
    /// </summary>
    bool IsAutomaticNearPlaneDistanceCalculation { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the far plane distance is automatically calculated.
    /// </summary>
    bool IsAutomaticFarPlaneDistanceCalculation { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the CameraChanged event is raised when the plane distances are automatically calculated.
    /// </summary>
    bool IsCameraChangedRaisedOnAutomaticPlaneDistanceCalculation { get; set; }

    /// <summary>
    /// Sets the near and far plane distances.
    /// </summary>
    void SetPlaneDistances(float nearPlaneDistance, float farPlaneDistance, bool isAutomaticallyCalculated);

    /// <summary>
    /// Gets or sets the factor that adjusts the automatically calculated plane distances.
    /// </summary>
    float AutomaticPlaneDistanceCalculationAdjustmentFactor { get; set; }

    /// <summary>
    /// Gets or sets the minimal near plane distance.
    /// </summary>
    float MinNearPlaneDistance { get; set; }

    /// <summary>
    /// Gets or sets the maximal far plane distance.
    /// </summary>
    float MaxFarPlaneDistance { get; set; }
}

/// <summary>
/// Base camera contract. Version changes whenever the camera changes, so consumers can compare a
/// stored Version instead of subscribing to CameraChanged.
/// </summary>
public interface ICamera
{
    /// <summary>
    /// Gets the name of the camera.
    /// </summary>
    string? Name { get; }

    /// <summary>
    /// Gets or sets the SceneView that uses this camera.
    /// </summary>
    SceneView? SceneView { get; set; }

    /// <summary>
    /// Gets or sets the projection type of the camera.
    /// </summary>
    ProjectionTypes ProjectionType { get; set; }

    /// <summary>
    /// Gets or sets the aspect ratio.
    /// </summary>
    float AspectRatio { get; set; }

    /// <summary>
    /// Gets or sets the near plane distance.
    /// </summary>
    float NearPlaneDistance { get; set; }

    /// <summary>
    /// Gets or sets the far plane distance.
    /// </summary>
    float FarPlaneDistance { get; set; }

    /// <summary>
    /// Gets the version of the camera that is changed when the camera is changed.
    /// </summary>
    int Version { get; }

    /// <summary>
    /// Occurs when the camera is changed.
    /// </summary>
    event EventHandler? CameraChanged;

    /// <summary>
    /// Gets current camera position in world space.
    /// </summary>
    /// <returns>camera position</returns>
    public Vector3 GetCameraPosition();

    /// <summary>
    /// Gets camera look direction vector.
    /// </summary>
    /// <returns>camera look direction</returns>
    public Vector3 GetLookDirection();

    /// <summary>
    /// Gets camera up direction vector.
    /// </summary>
    /// <returns>camera up direction</returns>
    public Vector3 GetUpDirection();

    /// <summary>
    /// GetCameraMatrices calculates view (and projection) matrices and returns them in ValueTuple.
    /// <para>
    /// If the camera needs to be updated (for example, camera position changed) and updateIfDirty is set to false, then the returned matrices will be the same as in last call to GetCameraMatrices method.
    /// </para>
    /// </summary>
    /// <param name="updateIfDirty">When set to <c>true</c> the matrices will be updated if the camera changed since last call to GetCameraMatrices. When set to <c>false</c> the returned matrices may be out-of-date.</param>
    /// <returns>ValueTouple in form (ViewMatrix, ProjectionMatrix)</returns>
    public (Matrix4x4 ViewMatrix, Matrix4x4 ProjectionMatrix) GetCameraMatrices(bool updateIfDirty = true);

    /// <summary>
    /// A method that returns camera's plane normal, width and height vectors.
    /// </summary>
    /// <param name="planeNormalVector">normal vector of the camera plane</param>
    /// <param name="widthVector">width vector of the camera plane</param>
    /// <param name="heightVector">height vector of the camera plane</param>
    public void GetCameraPlaneOrientation(out Vector3 planeNormalVector, out Vector3 widthVector, out Vector3 heightVector);


    /// <summary>
    /// GetViewProjectionMatrix method returns view projection matrix that is defined as (view * projection).
    /// </summary>
    /// <param name="updateIfDirty">When set to <c>true</c> the matrices will be updated if the camera changed since last call to GetCameraMatrices. When set to <c>false</c> the returned matrices may be out-of-date.</param>
    /// <returns>View + Projection matrix</returns>
    public Matrix4x4 GetViewProjectionMatrix(bool updateIfDirty = true);

    /// <summary>
    /// Updates the camera.
    /// </summary>
    void Update(bool forceMatrixUpdate = false, bool triggerCameraChangedEvent = false);

    /// <summary>
    /// Updates the camera animations.
    /// </summary>
    void UpdateAnimations();

    /// <summary>
    /// Rotates the camera by the specified heading and attitude changes.
    /// </summary>
    void RotateCamera(float headingChange, float attitudeChange);

    /// <summary>
    /// Serializes the camera to a json string.
    /// </summary>
    [RequiresUnreferencedCode("SerializeToJson is incompatible with trimming because it uses Reflection")]
    string SerializeToJson();
}

/// <summary>
/// Defines a camera with CameraPosition.
/// </summary>
public interface ICameraPositionCamera
{
    /// <summary>
    /// Gets or sets the camera position.
    /// </summary>
    Vector3 CameraPosition { get; set; }
}

/// <summary>
/// Defines a camera with a camera light.
/// </summary>
public interface ICameraWithLight : ICamera
{
    /// <summary>
    /// Gets the camera light.
    /// </summary>
    CameraLight? CameraLight { get; }

    /// <summary>
    /// Gets or sets when the camera light is shown.
    /// </summary>
    ShowCameraLightType ShowCameraLight { get; set; }
}

/// <summary>
/// Defines a camera with Distance.
/// </summary>
public interface IDistanceCamera
{
    /// <summary>
    /// Gets or sets the distance of the camera.
    /// </summary>
    float Distance { get; set; }
}

/// <summary>
/// Defines a camera that can fit objects into view.
/// </summary>
public interface IFitIntoViewCamera
{
    /// <summary>
    /// Immediate overloads. The forms without a target and the SceneNode forms choose between
    /// bounds and positions through FitIntoViewType. The BoundingBox and Vector3[] forms do not
    /// take it, because their input is already what gets fitted. Each form returns a bool, so
    /// callers should check whether fitting succeeded.
    /// </summary>
    bool FitIntoView(FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, float adjustmentFactor = 1f, bool waitUntilCameraIsValid = true);
    bool FitIntoView(SceneNode sceneNode, FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, float adjustmentFactor = 1f, bool waitUntilCameraIsValid = true);
    bool FitIntoView(BoundingBox boundingBox, bool adjustTargetPosition = true, float adjustmentFactor = 1f, bool waitUntilCameraIsValid = true);
    bool FitIntoView(Vector3[] positions, bool adjustTargetPosition = true, float adjustmentFactor = 1f, bool waitUntilCameraIsValid = true);
    /// <summary>
    /// Animated counterparts of the overloads above, with the same defaults. The duration is given
    /// in milliseconds.
    /// </summary>
    bool FitIntoView(int animationDurationInMilliseconds, Func<float, float>? easingFunction = null, FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, float adjustmentFactor = 1f, bool waitUntilCameraIsValid = true);
    bool FitIntoView(SceneNode sceneNode, int animationDurationInMilliseconds, Func<float, float>? easingFunction = null, FitIntoViewType fitIntoViewType = FitIntoViewType.CheckAllPositions, bool adjustTargetPosition = true, float adjustmentFactor = 1f, bool waitUntilCameraIsValid = true);
    bool FitIntoView(BoundingBox boundingBox, int animationDurationInMilliseconds, Func<float, float>? easingFunction = null, bool adjustTargetPosition = true, float adjustmentFactor = 1f, bool waitUntilCameraIsValid = true);
    bool FitIntoView(Vector3[] positions, int animationDurationInMilliseconds, Func<float, float>? easingFunction = null, bool adjustTargetPosition = true, float adjustmentFactor = 1f, bool waitUntilCameraIsValid = true);

    /// <summary>
    /// Returns one float that is either a distance or a view width, matching
    /// IDistanceCamera.Distance and IOrthographicCamera.ViewWidth. newTargetPosition is an out
    /// parameter, so it is always assigned.
    /// </summary>
    float GetFitIntoViewDistanceOrViewWidth(SceneNode sceneNode, FitIntoViewType fitIntoViewType, bool adjustTargetPosition, out Vector3 newTargetPosition);
    float GetFitIntoViewDistanceOrViewWidth(Vector3[] positions, FitIntoViewType fitIntoViewType, bool adjustTargetPosition, out Vector3 newTargetPosition);
}

/// <summary>
/// Defines a free camera.
/// </summary>
public interface IFreeCamera : ITargetPositionCamera, ICameraPositionCamera
{
    /// <summary>
    /// Gets or sets the up direction.
    /// </summary>
    Vector3 UpDirection { get; set; }

    /// <summary>
    /// Gets or sets the optional axis around which the camera is rotated.
    /// </summary>
    Vector3? RotationUpAxis { get; set; }
}

/// <summary>
/// Defines an orthographic camera.
/// </summary>
public interface IOrthographicCamera
{
    /// <summary>
    /// Gets or sets the width of the view.
    /// </summary>
    float ViewWidth { get; set; }
}

/// <summary>
/// Defines a perspective camera.
/// </summary>
public interface IPerspectiveCamera
{
    /// <summary>
    /// Gets or sets the field of view.
    /// </summary>
    float FieldOfView { get; set; }
}

/// <summary>
/// Defines a camera that can be rotated continuously.
/// </summary>
public interface IRotatingCamera
{
    /// <summary>
    /// Gets a value indicating whether the camera is rotating.
    /// </summary>
    bool IsRotating { get; }

    /// <summary>
    /// The rates are per second, so a headingChangeInSecond of 30 changes the heading by 15 over
    /// half a second. attitudeChangeInSecond defaults to 0.
    /// </summary>
    void StartRotation(float headingChangeInSecond, float attitudeChangeInSecond = 0f);
    /// <summary>
    /// This overload reaches the given rates using accelerationSpeed and the optional easing
    /// function.
    /// </summary>
    void StartRotation(float headingChangeInSecond, float attitudeChangeInSecond, float accelerationSpeed, Func<float, float>? easingFunction);

    /// <summary>
    /// The parameterless form takes no deceleration settings. The other overload winds down using
    /// decelerationSpeed and the easing function.
    /// </summary>
    void StopRotation();
    void StopRotation(float decelerationSpeed, Func<float, float>? easingFunction);
}

/// <summary>
/// Defines a camera with RotationCenterPosition.
/// </summary>
public interface IRotationCenterPositionCamera
{
    /// <summary>
    /// Gets or sets the optional position around which the camera is rotated.
    /// </summary>
    Vector3? RotationCenterPosition { get; set; }
}

/// <summary>
/// Defines a camera that is defined by heading, attitude and bank angles.
/// </summary>
public interface ISphericalCamera : ICamera
{
    /// <summary>
    /// Gets or sets the heading.
    /// </summary>
    float Heading { get; set; }

    /// <summary>
    /// Gets or sets the attitude.
    /// </summary>
    float Attitude { get; set; }

    /// <summary>
    /// Gets or sets the bank.
    /// </summary>
    float Bank { get; set; }
}

/// <summary>
/// Defines a camera with TargetPosition.
/// </summary>
public interface ITargetPositionCamera
{
    /// <summary>
    /// Gets or sets the target position.
    /// </summary>
    Vector3 TargetPosition { get; set; }
}

/// <summary>
/// Defines the type of projection used by cameras.
/// </summary>
public enum ProjectionTypes
{
    /// <summary>
    /// Perspective projection has near objects appear bigger, far objects appear smaller. This simulates how we see the real world.
    /// </summary>
    Perspective,

    /// <summary>
    /// Orthographic projection has objects parallel to the camera show with equal size no matter how far its position is from the camera.
    /// </summary>
    Orthographic
}
