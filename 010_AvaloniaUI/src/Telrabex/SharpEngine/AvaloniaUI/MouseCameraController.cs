/*
 * Keeps the older class name usable by passing each constructor straight to
 * PointerCameraController, while the Obsolete attribute makes the compiler warn callers.
 */
using System;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Telrabex.SharpEngine.AvaloniaUI;

/// <summary>
/// MouseCameraController
/// </summary>
[Obsolete("MouseCameraController is obsolete. Please use PointerCameraController instead.")]
public class MouseCameraController : PointerCameraController
{
    /// <summary>
    /// No pointer events are subscribed until SharpEngineSceneView or EventsSourceElement is
    /// assigned.
    /// </summary>
    public MouseCameraController()
    {
    }

    /// <summary>
    /// Without an eventsSourceElement, the scene view itself becomes the events source.
    /// </summary>
    public MouseCameraController(SharpEngineSceneView sharpEngineSceneView, IInputElement? eventsSourceElement = null)
        : base(sharpEngineSceneView, eventsSourceElement)
    {
    }

    /// <summary>
    /// A non-null eventsSourceElement that is not an Avalonia.Visual throws ArgumentException.
    /// </summary>
    public MouseCameraController(SceneView sceneView, IInputElement eventsSourceElement)
        : base(sceneView, eventsSourceElement)
    {
    }
}
