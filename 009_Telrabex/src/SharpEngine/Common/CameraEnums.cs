namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Defines CameraZoomMode used in ZoomToPointer, Camera Controllers and ZoomMouse method
/// </summary>
public enum CameraZoomMode
{
    /// <summary>
    /// ViewCenter indicates that the camera is zoomed in the center of the camera's view
    /// (center of the area defined by camera's Width and Height).
    /// </summary>
    ViewCenter,

    /// <summary>
    /// CameraRotationCenterPosition indicates that the camera is zoomed relative to the rotation center point.
    /// </summary>
    CameraRotationCenterPosition,

    /// <summary>
    /// PointerPosition indicates that the camera is zoomed in the pointer position.
    /// </summary>
    PointerPosition,

    /// <summary>
    /// MousePosition indicates that the camera is zoomed in the mouse position.
    /// </summary>
    [Obsolete("MousePosition is obsolete. Use PointerPosition instead.")]
    MousePosition = PointerPosition,
}

/// <summary>
/// Defines additional options for FitIntoView methods.
/// </summary>
public enum FitIntoViewType
{
    /// <summary>
    /// Using CheckBound option is faster because the object's bound is used to calculate the needed distance.
    /// <para>
    /// This option causes that the calculated distance is a little bigger as needed because
    /// bounding box of an object is always a little bigger then the actual object.
    /// </para>
    /// </summary>
    CheckBounds,
    
    /// <summary>
    /// By specifying the CheckAllPositions option the FitIntoView methods will search all positions of the sceneNode
    /// and find the real distance so there will be no unused empty space.
    /// <para>
    /// NOTE that this can take some time (depending on the number of positions of the sceneNode).
    /// </para>
    /// </summary>
    CheckAllPositions
}
