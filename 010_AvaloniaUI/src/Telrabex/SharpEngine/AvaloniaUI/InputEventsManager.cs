using System;
using System.Numerics;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Telrabex.SharpEngine.AvaloniaUI;

/// <summary>
/// InputEventsManager can be used to define events source element and handle subscribing to pointer events on Avalonia elements
/// </summary>
public class InputEventsManager : Utilities.ManualInputEventsManager
{
    /// <summary>
    /// This field holds the element whose events are currently subscribed. It is null when nothing
    /// is attached, and RemoveEvents unsubscribes from exactly this element.
    /// </summary>
    private IInputElement? _registeredEventsSourceElement;

    private readonly IInputElement? _eventsSourceElement;

    private readonly Common.ISharpEngineSceneView? _sharpEngineSceneView;

    /// <summary>
    /// Gets events source element
    /// </summary>
    public IInputElement EventsSourceElement
    {
        // This getter can still return null when the scene view is not an IInputElement and no
        // element was passed in.
        get { return _eventsSourceElement!; } // the value is set in the constructor
    }

    /// <summary>
    /// Gets the SharpEngineSceneView that was passed in the constructor
    /// </summary>
    public Common.ISharpEngineSceneView? SharpEngineSceneView
    {
        get { return _sharpEngineSceneView; }
    }


    /// <summary>
    /// Initializes a new InputEventsManager.
    /// </summary>
    /// <param name="sharpEngineSceneView">SharpEngineSceneView</param>
    /// <param name="eventsSourceElement">eventsSourceElement</param>
    public InputEventsManager(Common.ISharpEngineSceneView sharpEngineSceneView, IInputElement? eventsSourceElement = null)
        : base(sharpEngineSceneView.SceneView)
    {
        // An explicit element takes priority. Otherwise the scene view itself is used, but only if
        // it implements IInputElement.
        if (eventsSourceElement != null)
            _eventsSourceElement = eventsSourceElement; // sharpEngineSceneView could be also derived from UIElement (like SharpEngineSceneView), but we may want to use a different element for source of events; for example we may use some inner Border element in a control template to listen to the mouse events.
        else
            _eventsSourceElement = sharpEngineSceneView as IInputElement;

        _sharpEngineSceneView = sharpEngineSceneView;

        // Subscribing last means the handlers only ever see fully initialized fields.
        SetupEvents();
    }

    /// <summary>
    /// Initializes a new InputEventsManager.
    /// </summary>
    /// <param name="sceneView">SceneView</param>
    /// <param name="eventsSourceElement">eventsSourceElement</param>
    public InputEventsManager(SceneView sceneView, IInputElement eventsSourceElement)
        : base(sceneView)
    {
        // This overload has no ISharpEngineSceneView, so SharpEngineSceneView stays null.
        _eventsSourceElement = eventsSourceElement;

        SetupEvents();
    }

  
    /// <summary>
    /// Unsubscribes from the pointer events and disposes the InputEventsManager
    /// </summary>
    public override void Dispose()
    {
        // The base class does not remove events subscribed on other objects - we have to do it here
        RemoveEvents();

        base.Dispose();
    }

    #region SetupMouseEvents and events
    private void SetupEvents()
    {
        // The guard skips a null source and avoids subscribing twice to the same element, since a
        // second subscription would deliver every event twice.
        if (EventsSourceElement == null || EventsSourceElement == _registeredEventsSourceElement)
            return;

        // Any earlier subscription is dropped first, so at most one element is ever attached.
        RemoveEvents(); // Remove from previously registered events

        EventsSourceElement.PointerPressed += EventsSourceElement_PointerPressed;
        EventsSourceElement.PointerReleased += EventsSourceElement_PointerReleased;
        EventsSourceElement.PointerMoved += EventsSourceElement_PointerMoved;
        EventsSourceElement.PointerWheelChanged += EventsSourceElement_PointerWheelChanged;
        EventsSourceElement.PointerEntered += EventsSourceElement_PointerEntered;
        EventsSourceElement.PointerExited += EventsSourceElement_PointerExited;

        _registeredEventsSourceElement = EventsSourceElement;
    }

    private void RemoveEvents() // We need to subscribe and unsubscribe from mouse events - so that we do not prevent the object to be garbage collected
    {
        if (_registeredEventsSourceElement == null)
            return;

        _registeredEventsSourceElement.PointerPressed -= EventsSourceElement_PointerPressed;
        _registeredEventsSourceElement.PointerReleased -= EventsSourceElement_PointerReleased;
        _registeredEventsSourceElement.PointerMoved -= EventsSourceElement_PointerMoved;
        _registeredEventsSourceElement.PointerWheelChanged -= EventsSourceElement_PointerWheelChanged;
        _registeredEventsSourceElement.PointerEntered -= EventsSourceElement_PointerEntered;
        _registeredEventsSourceElement.PointerExited -= EventsSourceElement_PointerExited;

        _registeredEventsSourceElement = null;
    }


    private void EventsSourceElement_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!IsEnabled)
            return;

        // The button state is read after the press, so it already includes the pressed button.
        GetPositionAndPointerButtons(e, out var position, out var y, out var pointerButton);
        ProcessPointerPressed(new Vector2(position, y), pointerButton);
    }

    private void EventsSourceElement_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!IsEnabled)
            return;

        // Only the button state is forwarded on release, and the position is ignored.
        GetPositionAndPointerButtons(e, out var position, out var y, out var pointerButton);
        ProcessPointerReleased(pointerButton);
    }

    private void EventsSourceElement_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!IsEnabled)
            return;

        GetPositionAndPointerButtons(e, out var position, out var y, out var pointerButton);
        ProcessPointerMoved(new Vector2(position, y), pointerButton);
    }

    private void EventsSourceElement_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (!IsEnabled)
            return;

        // Whichever axis has the larger magnitude wins. On a tie the vertical axis is chosen,
        // because the comparison is strict.
        var isHorizontal = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y);
        var wheelDelta = isHorizontal ? (float)e.Delta.X : (float)e.Delta.Y;

        GetPositionAndPointerButtons(e, out var position, out var y, out var pointerButtons);
        ProcessPointerWheelChanged(new Vector2(position, y), pointerButtons, mouseWheelDelta: wheelDelta, isHorizontalWheel: isHorizontal);
    }

    private void EventsSourceElement_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (!IsEnabled)
            return;

        GetPositionAndPointerButtons(e, out var position, out var y, out var pointerButton);
        ProcessPointerEntered(new Vector2(position, y), pointerButton);
    }

    private void EventsSourceElement_PointerExited(object? sender, PointerEventArgs e)
    {
        if (!IsEnabled)
            return;
        
        GetPositionAndPointerButtons(e, out var position, out var y, out var pointerButton);
        ProcessPointerExited(new Vector2(position, y), pointerButton);
    }

    private void GetPositionAndPointerButtons(PointerEventArgs e, out float x, out float y, out Common.PointerButtons pointerButton)
    {
        // A source element that is not a Visual comes through as null, and in that case position
        // (0,0) and no buttons are reported.
        PointerCameraController.GetVisualPointerState((EventsSourceElement as Avalonia.Visual), e, out x, out y, out pointerButton);
    }

    #endregion
}
