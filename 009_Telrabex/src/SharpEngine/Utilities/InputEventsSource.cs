using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// InputEventsSource can be used to register mouse or touch events. It can be attached to a GroupNode (can be used for any SceneNode) with AttachInputEventsSource method.
/// </summary>
public abstract class InputEventsSource
{
    /// <summary>
    /// Fixed at construction; Name has no setter, so it cannot change later. Null is kept as given.
    /// </summary>
    private readonly string? _name;
    private ManualInputEventsManager? _manualInputEventsManager;

    #region Events
    /// <summary>
    /// PointerPressed event is called when mouse button or a touch is down. This is MouseDown event for a mouse (see also DragXXX events that will be called after the mouse is moved down)
    /// </summary>
    public event EventSourceHitEventHandler? PointerPressed;

    /// <summary>
    /// PointerReleased event is called when mouse button or a touch is up. This is MouseUp event for a mouse.
    /// </summary>
    public event EventSourceHitEventHandler? PointerReleased;

    /// <summary>
    /// PointerClicked event is raised after PointerPressed and PointerReleased event if there was no mouse or touch move between pressed and release events.
    /// </summary>
    public event EventSourceHitEventHandler? PointerClicked;

    /// <summary>
    /// PointerDoubleClicked event is raised when PointerClicked event is raised twice in a predefined time.
    /// </summary>
    public event EventSourceHitEventHandler? PointerDoubleClicked;

    /// <summary>
    /// PointerWheelChanged event is called when mouse wheel is scrolled.
    /// </summary>
    public event PointerWheelHitEventHandler? PointerWheelChanged;

    /// <summary>
    /// Begin pointer drag will be called for the first move after PointerPressed event when mouse button or a touch is down. This is the first MouseMove after MouseDown event for a mouse.
    /// </summary>
    public event EventSourceDragHitEventHandler? BeginPointerDrag;

    /// <summary>
    /// EndPointerDrag is called after PointerReleased event
    /// </summary>
    public event EventSourceEventHandler? EndPointerDrag;

    /// <summary>
    /// PointerDrag is called every time a mouse or a touch is moved after mouse or touch is pressed down.
    /// This is the MouseMove after the MouseDown event. If the mouse is moved without any mouse or touch pressed down, then this event is not raised.
    /// </summary>
    public event EventSourceDragHitEventHandler? PointerDrag;

    /// <summary>
    /// PointerEntered event is called when the mouse or a touch is first moved over the HitObject.
    /// </summary>
    public event EventSourceHitEventHandler? PointerEntered;

    /// <summary>
    /// PointerExited event is called when the mouse or a touch was moved over the HitObject and then outside the object.
    /// </summary>
    public event EventSourceEventHandler? PointerExited;

    /// <summary>
    /// PointerMoved is called when mouse pointer or touch point is moved over the scene.
    /// </summary>
    public event EventSourceHitEventHandler? PointerMoved;
    #endregion
    
    /// <summary>
    /// Gets or sets the custom data (any object that is used by the entity that uses InputEventsSource (for example it can be used by UIElement or our ManipulationHelper)
    /// </summary>
    public object? CustomData { get; set; }

    /// <summary>
    /// InputEventsSource constructor
    /// </summary>
    /// <param name="name">name</param>
    internal InputEventsSource(string? name = null)
    {
        // Null means no name; no default is substituted.
        _name = name;
    }

    /// <summary>
    /// Gets an optional name of this InputEventsSource given in its constructor
    /// </summary>
    public string? Name { get { return _name; } }

    /// <summary>
    /// IsMySceneNode can be overridden in derived classes and it needs to return true if the hitSceneNode is specified as the sceneNode of the InputEventsSource class.
    /// </summary>
    /// <param name="hitSceneNode">hitSceneNode</param>
    /// <returns>true if the sceneNode is the scene node specified for this InputEventsSource</returns>
    public virtual bool IsMySceneNode(SceneNode? hitSceneNode)
    {
        // The base type claims no scene node, so it returns false for every node, including null.
        // A derived class that is tied to a scene node overrides this to return true for that
        // node.
        return false;
    }


    #region Internal InputEvents methods
    /// <summary>
    /// A field-like event is null when it has no subscribers, so these report whether any handler
    /// is attached. They turn false again once the last handler is removed.
    /// </summary>
    internal bool HasPointerDragHandlers { get { return PointerDrag != null; } }
    internal bool HasPointerClickedHandlers { get { return PointerClicked != null; } }
    internal bool HasPointerDoubleClickedHandlers { get { return PointerDoubleClicked != null; } }

    /// <summary>
    /// This is a plain stored reference with no validation. Any code in the assembly can replace it
    /// or set it to null, and nothing here reacts to the change.
    /// </summary>
    internal ManualInputEventsManager? ManualEventsManager
    {
        get => _manualInputEventsManager;
        set => _manualInputEventsManager = value;
    }

    /// <summary>
    /// OnPointerPressed is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance.
    /// </summary>
    /// <param name="e">pointer event args</param>
    protected internal void OnPointerPressed(EventSourceHitEventArgs e)
    {
        // Each On* method in this region raises its event only when at least one handler is
        // attached. It passes this source as the sender and the args unchanged, so with no
        // subscribers the call does nothing.
        if (PointerPressed != null)
            PointerPressed(this, e);
    }

    /// <summary>
    /// OnPointerUp is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance or when PointerClicked event listener is registered.
    /// </summary>
    /// <param name="e">pointer event args</param>
    protected internal void OnPointerUp(EventSourceHitEventArgs e)
    {
        // This raises PointerReleased even though the method is named OnPointerUp. There is no
        // OnPointerReleased method.
        if (PointerReleased != null)
            PointerReleased(this, e);
    }

    /// <summary>
    /// OnPointerClicked is called by InputEventsManager{THit} when PointerClicked event listener is registered.
    /// Note that PointerClicked is supported only for InputEventsSource (and not on scene node level because we need full Pressed-Released-Clicked event cycle).
    /// </summary>
    /// <param name="e">pointer event args</param>
    protected internal void OnPointerClicked(EventSourceHitEventArgs e)
    {
        // This does not check that a press and release came before it. Deciding that a click
        // happened is left to the caller.
        if (PointerClicked != null)
            PointerClicked(this, e);
    }

    /// <summary>
    /// OnPointerDoubleClicked is called by InputEventsManager{THit} when PointerDoubleClicked event listener is registered.
    /// Note that PointerDoubleClicked is supported only for InputEventsSource (and not on scene node level).
    /// </summary>
    /// <param name="e">pointer event args</param>
    protected internal void OnPointerDoubleClicked(EventSourceHitEventArgs e)
    {
        // The double-click timing is not measured here. The method only raises the event when the
        // caller reports a double-click.
        if (PointerDoubleClicked != null)
            PointerDoubleClicked(this, e);
    }

    /// <summary>
    /// OnPointerWheelChanged is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance.
    /// </summary>
    /// <param name="e">pointer wheel event args</param>
    protected internal void OnPointerWheelChanged(PointerWheelHitEventArgs e)
    {
        if (PointerWheelChanged != null)
            PointerWheelChanged(this, e);
    }

    /// <summary>
    /// OnPointerDrag is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance.
    /// </summary>
    /// <param name="e">pointer drag event args</param>
    protected internal void OnPointerDrag(EventSourceDragEventArgs e)
    {
        // Nothing here enforces that BeginPointerDrag came first. The caller must keep the begin,
        // drag and end order.
        if (PointerDrag != null)
            PointerDrag(this, e);
    }

    /// <summary>
    /// OnBeginPointerDrag is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance.
    /// </summary>
    /// <param name="e">pointer drag event args</param>
    protected internal void OnBeginPointerDrag(EventSourceDragEventArgs e)
    {
        if (BeginPointerDrag != null)
            BeginPointerDrag(this, e);
    }

    /// <summary>
    /// OnEndPointerDrag is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance.
    /// </summary>
    /// <param name="e">pointer event args</param>
    protected internal void OnEndPointerDrag(EventSourceEventArgs e)
    {
        if (EndPointerDrag != null)
            EndPointerDrag(this, e);
    }

    /// <summary>
    /// OnPointerEntered is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance.
    /// </summary>
    /// <param name="e">pointer event args</param>
    protected internal void OnPointerEntered(EventSourceHitEventArgs e)
    {
        if (PointerEntered != null)
            PointerEntered(this, e);
    }

    /// <summary>
    /// OnPointerExited is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance.
    /// </summary>
    /// <param name="e">pointer event args</param>
    protected internal void OnPointerExited(EventSourceEventArgs e)
    {
        if (PointerExited != null)
            PointerExited(this, e);
    }

    /// <summary>
    /// OnPointerMoved is called by InputEventsManager{THit} when AttachInputEventsSource(sceneNode) was called with this InputEventsSource instance.
    /// </summary>
    /// <param name="e">pointer event args</param>
    protected internal void OnPointerMoved(EventSourceHitEventArgs e)
    {
        if (PointerMoved != null)
            PointerMoved(this, e);
    }
    #endregion
}
