using System;
using System.Numerics;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Telrabex.SharpEngine.AvaloniaUI;

/// <summary>
/// PointerCameraController
/// </summary>
public class PointerCameraController : Utilities.ManualPointerCameraController
{
    private IInputElement? _eventsSourceElement;

    private IInputElement? _registeredEventsSourceElement;

    private SharpEngineSceneView? _sharpEngineSceneView;

    /// <summary>
    /// Gets or sets events source element.
    /// The default events source element is the element where the SharpEngineSceneView is set to. But sometimes, we need a different element.
    /// For example, if the SharpEngineSceneView is set to a generic ContentControl, then we need to set the EventsSourceElement to the inner control in the ControlTemplate (like Border).
    /// </summary>
    public IInputElement? EventsSourceElement
    {
        get { return _eventsSourceElement; }
        set
        {
            // Reassigning the same element is a no-op, which keeps subscriptions from being
            // duplicated.
            if (_eventsSourceElement == value)
                return;
            
            if (_eventsSourceElement != null)
                RemoveEvents(); // Unsubscribe from the previously set ElementElement

            // The new value is stored before validation, so when the exception below is thrown,
            // the field keeps the rejected element even though no events were subscribed.
            _eventsSourceElement = value;
            
            if (value != null)
            {
                if (value is not Avalonia.Visual)
                    throw new ArgumentException("EventsSourceElement must be derived from Avalonia.Visual");

                SetupEvents();
            }
        }
    }

    /// <summary>
    /// Gets or sets SharpEngineSceneView
    /// </summary>
    public SharpEngineSceneView? SharpEngineSceneView
    {
        get { return _sharpEngineSceneView; }
        set
        {
            if (_sharpEngineSceneView == value)
                return;

            // A source that was defaulted to the old scene view is detached. A source the caller
            // set explicitly is kept.
            if (EventsSourceElement == _sharpEngineSceneView) // EventsSourceElement is set to the previous SharpEngineSceneView - so remove it
                EventsSourceElement = null;

            _sharpEngineSceneView = value;

            if (value != null)
                base.SceneView = value.SceneView;
            else
                base.SceneView = null;

            // When no other source is set, the scene view itself becomes the source. That
            // assignment throws if the scene view is not a Visual.
            if (EventsSourceElement == null && value != null)
                EventsSourceElement = value; // by default use the SharpEngineSceneView as the EventsSourceElement
        }
    }

    /// <summary>
    /// Initializes a new PointerCameraController.
    /// </summary>
    public PointerCameraController()
    {
    }

    /// <summary>
    /// Initializes a new PointerCameraController.
    /// </summary>
    /// <param name="sharpEngineSceneView">SharpEngineSceneView</param>
    /// <param name="eventsSourceElement">eventsSourceElement</param>
    public PointerCameraController(SharpEngineSceneView sharpEngineSceneView, IInputElement? eventsSourceElement = null)
    {
        // The explicit element is set before SharpEngineSceneView, so the default assignment in
        // that setter does not override it.
        if (eventsSourceElement != null)
            EventsSourceElement = eventsSourceElement; // sharpEngineSceneView could be also derived from UIElement (like SharpEngineSceneView), but we may want to use a different element for source of events; for example if we wrap SharpEngineSceneView into another control with In ControlTemplate.

        // Setting the property also assigns base.SceneView and may subscribe the scene view as the
        // event source.
        SharpEngineSceneView = sharpEngineSceneView;
    }

    /// <summary>
    /// Initializes a new PointerCameraController.
    /// </summary>
    /// <param name="sceneView">SceneView</param>
    /// <param name="eventsSourceElement">eventsSourceElement</param>
    public PointerCameraController(SceneView sceneView, IInputElement eventsSourceElement)
        : base(sceneView)
    {
        EventsSourceElement = eventsSourceElement;
    }

    #region SetupMouseEvents and events
    private void SetupEvents()
    {
        // The same guards as in InputEventsManager apply: there is no subscription for null, and
        // no second subscription to an element that is already attached.
        if (_eventsSourceElement == null || _eventsSourceElement == _registeredEventsSourceElement)
            return;

        RemoveEvents(); // Remove from previously registered events

        _eventsSourceElement.PointerPressed += EventsSourceElement_PointerPressed;
        _eventsSourceElement.PointerReleased += EventsSourceElement_PointerReleased;
        _eventsSourceElement.PointerMoved += EventsSourceElement_PointerMoved;
        _eventsSourceElement.PointerWheelChanged += EventsSourceElement_PointerWheelChanged;

        _registeredEventsSourceElement = _eventsSourceElement;
    }

    private void RemoveEvents() // We need to subscribe and unsubscribe from mouse events - so that we do not prevent the object to be garbage collected
    {
        if (_registeredEventsSourceElement == null)
            return;

        _registeredEventsSourceElement.PointerPressed -= EventsSourceElement_PointerPressed;
        _registeredEventsSourceElement.PointerReleased -= EventsSourceElement_PointerReleased;
        _registeredEventsSourceElement.PointerMoved -= EventsSourceElement_PointerMoved;
        _registeredEventsSourceElement.PointerWheelChanged -= EventsSourceElement_PointerWheelChanged;

        _registeredEventsSourceElement = null;
    }


    private void EventsSourceElement_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (Camera == null)
            return;

        var keyboardModifiers = GetKeyboardModifiers(e.KeyModifiers); // This must be called before e.GetCurrentPoint

        GetPositionAndPointerButtons(e, out var positionX, out var positionY, out var pointerButtons);
        
        // Handled reflects whether the controller used the press, which stops the event from
        // routing further in that case.
        e.Handled = ProcessPointerPressed(new Vector2(positionX, positionY), pointerButtons, keyboardModifiers);
    }

    private void EventsSourceElement_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (Camera == null)
            return;

        var keyboardModifiers = GetKeyboardModifiers(e.KeyModifiers); // This must be called before e.GetCurrentPoint

        GetPositionAndPointerButtons(e, out var positionX, out var positionY, out var pointerButton);
        
        e.Handled = ProcessPointerReleased(pointerButton, keyboardModifiers);
    }

    private void EventsSourceElement_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (Camera == null || _eventsSourceElement == null)
            return;

        var keyboardModifiers = GetKeyboardModifiers(e.KeyModifiers); // This must be called before e.GetCurrentPoint
        GetPositionAndPointerButtons(e, out var positionX, out var positionY, out var pointerButtons);
        e.Handled = ProcessPointerMoved(new Vector2(positionX, positionY), pointerButtons, keyboardModifiers);
    }

    private void EventsSourceElement_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (Camera == null)
            return;
        
        GetPositionAndPointerButtons(e, out var positionX, out var positionY, out var pointerButtons);
        // Only the vertical wheel delta is used here, so horizontal scrolling is ignored by the
        // camera.
        e.Handled = ProcessPointerWheelChanged(new Vector2(positionX, positionY), (float)e.Delta.Y);
    }


    /// <summary>
    /// Each Avalonia flag maps to its engine counterpart, and Meta becomes the engine's OS
    /// modifier. All other flags are dropped.
    /// </summary>
    private Common.KeyboardModifiers GetKeyboardModifiers(Avalonia.Input.KeyModifiers keyboardModifiers)
    {
        var sharpEngineModifiers = Common.KeyboardModifiers.None;

        if ((keyboardModifiers & Avalonia.Input.KeyModifiers.Alt) != 0)
            sharpEngineModifiers |= Common.KeyboardModifiers.AltKey;
        
        if ((keyboardModifiers & Avalonia.Input.KeyModifiers.Control) != 0)
            sharpEngineModifiers |= Common.KeyboardModifiers.ControlKey;
        
        if ((keyboardModifiers & Avalonia.Input.KeyModifiers.Shift) != 0)
            sharpEngineModifiers |= Common.KeyboardModifiers.ShiftKey;
        
        if ((keyboardModifiers & Avalonia.Input.KeyModifiers.Meta) != 0)
            sharpEngineModifiers |= Common.KeyboardModifiers.SuperKey;

        return sharpEngineModifiers;
    }
    
    private void GetPositionAndPointerButtons(PointerEventArgs e, out float x, out float y, out Common.PointerButtons pointerButton)
    {
        GetVisualPointerState((_eventsSourceElement as Avalonia.Visual), e, out x, out y, out pointerButton);
    }

    internal static void GetVisualPointerState(Avalonia.Visual? eventsSourceVisual, PointerEventArgs e, out float x, out float y, out Common.PointerButtons pointerButton)
    {
        if (eventsSourceVisual == null)
        {
            x = 0;
            y = 0;
            pointerButton = Common.PointerButtons.None;
            return;
        }

        // The position is taken relative to the source visual, so its coordinates start at the
        // top-left of that element.
        var eventPoint = e.GetCurrentPoint(eventsSourceVisual);

        x = (float)eventPoint.Position.X;
        y = (float)eventPoint.Position.Y;

        // Buttons are combined as flags, so a chord such as Left plus Right is reported as both.
        pointerButton = Common.PointerButtons.None;

        if (eventPoint.Properties.IsLeftButtonPressed)
            pointerButton |= Common.PointerButtons.Left;

        if (eventPoint.Properties.IsMiddleButtonPressed)
            pointerButton |= Common.PointerButtons.Middle;

        if (eventPoint.Properties.IsRightButtonPressed)
            pointerButton |= Common.PointerButtons.Right;
        
        if (eventPoint.Properties.IsXButton1Pressed)
            pointerButton |= Common.PointerButtons.XButton1;
        
        if (eventPoint.Properties.IsXButton2Pressed)
            pointerButton |= Common.PointerButtons.XButton2;
    }
    #endregion
}
