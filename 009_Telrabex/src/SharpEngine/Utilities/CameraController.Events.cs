using System;
using System.Numerics;
using Telrabex.SharpEngine.Cameras;

namespace Telrabex.SharpEngine.Utilities;

public abstract partial class CameraController
{
    /// <summary>
    /// Delegate for custom calculation of the heading and attitude (of spherical camera) changes
    /// <para>
    /// This is used as the custom logic for camera rotation smoothing
    /// </para>
    /// </summary>
    /// <param name="targetHeading">targetHeading (the change of heading that the user has requested)</param>
    /// <param name="targetAttitude">targetAttitude (the change of attitude that the user has requested)</param>
    /// <param name="elapsedTime">elapsed time from last processing</param>
    /// <param name="newHeading">newHeading created by smoothing logic (the value returned from this method). This is output parameter</param>
    /// <param name="newAttitude">newAttitude created by smoothing logic (the value returned from this method). This is output parameter.</param>
    public delegate void CameraRotationSmoothingDelegate(float targetHeading, float targetAttitude, float elapsedTime, ref float newHeading, ref float newAttitude);

    /// <summary>
    /// Delegate for custom calculation of the camera position changes
    /// <para>
    /// This is used as the custom logic for camera movement smoothing
    /// </para>
    /// </summary>
    /// <param name="targetPointerMoveVector">remaining pointer movement that the user has requested</param>
    /// <param name="elapsedTime">elapsed time from last processing</param>
    /// <param name="newPointerMoveVector">pointer movement created by smoothing logic. This is output parameter</param>
    public delegate void CameraMovementSmoothingDelegate(Vector2 targetPointerMoveVector, float elapsedTime, ref Vector2 newPointerMoveVector);


    /// <summary>
    /// Delegate for custom calculation of the camera zoom changes
    /// <para>
    /// This is used as the custom logic for camera zoom smoothing
    /// </para>
    /// </summary>
    /// <param name="targetDistance">targetDistance (the target distance of the camera towards the rotation center position that the user has requested)</param>
    /// <param name="targetCameraWidth">targetCameraWidth (the target width of the camera that the user has requested)</param>
    /// <param name="elapsedTime">elapsed time from last processing</param>
    /// <param name="newDistance">newDistance created by smoothing logic (the value returned from this method). This is output parameter</param>
    /// <param name="newCameraWidth">newCameraWidth created by smoothing logic (the value returned from this method). This is output parameter.</param>
    public delegate void CameraZoomSmoothingDelegate(float targetDistance, float targetCameraWidth, float elapsedTime, ref float newDistance, ref float newCameraWidth);
}
