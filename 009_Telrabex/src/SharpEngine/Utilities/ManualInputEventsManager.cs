using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Utilities;

public class ManualInputEventsManager : IDisposable
{
	// Input event sources where the currently pressed point is over
	private InputEventsSource? pressedPointEventsSource;

	// ModelNode of the drag surface that was hit when dragging started
	private ModelNode? dragStartModelNode;

	// Index of the drag surface plane that was hit when dragging started (-1 when not dragging on a plane)
	private int dragSurfacePlaneIndex = -1;

	// When dragging a point is set to the hit test point in 3D space
	private Vector3 dragCurrentHitPoint; 
	// Dragging is detected when the pressed point moves more than DragPointerDistance pixels from the original position
	private Vector2 dragStartPoint;      // Pressed point position when the drag was started
	private Vector2 currentPointerPosition;   // last pointer position

	private PointerButtons pressedButtons;
	private DateTime lastMouseClickTime;
	private HitTestOptions? _excludeHitTestOptions;

	// Reusable event args objects to avoid creating new objects every time
	private EventSourceEventArgs _eventSourceEventArgsCache;
	private EventSourceHitEventArgs _eventSourceHitEventArgsCache;
	private EventSourceDragEventArgs _eventSourceDragEventArgsCache;
	private PointerWheelHitEventArgs _pointerWheelHitEventArgsCache;
	private PointerStateEventArgs _pointerStateEventArgsCache;
	private PointerWheelStateEventArgs _pointerWheelStateEventArgsCache;

	protected RayHitTestResult? lastRayHitResult;
	protected InputEventsSource? lastHitEventSource;
	protected SceneNode? lastHitSceneNode;

	protected List<InputEventsSource> eventsSources;
	protected List<SceneNode>? excludedSceneNodes;

	protected List<ModelNode>? dragSurfaceModelNodes;
	protected List<(Vector3 planeNormal, Vector3 pointOnPlane)>? dragSurfacePlanes;

	private readonly SceneView _sceneView;
	private bool _isSceneViewDisposingHandlerRegistered;

	private float _dragPointerDistance;
	private float _dragPointerDistanceSquared;
	private PointerButtons _dragPointerButtons = PointerButtons.Left;
	private double _doubleClickTimeout = 300;
	private bool _triggerEnterLeaveEventsOnEachSceneNodeChange = true;
	private bool _isEnabled = true;


	/// <summary>
	/// Get if this ManualInputEventsManager is currently dragging some object with event source (from the set of registered events sources).
	/// When dragging your code does not need to process pointer moved or pointer wheel changed events any more.
	/// </summary>
	public bool IsDragging => (dragStartModelNode != null) || (dragSurfacePlaneIndex >= 0);

	/// <summary>
	/// The SceneView associated with this ManualInputEventsManager
	/// </summary>
	public SceneView SceneView => _sceneView;

	/// <summary>
	/// Gets or sets the minimum distance the pointer needs to move while the pointer button is pressed to start dragging operation (in pixels). Default value is 5 pixels.
	/// </summary>
	public float DragPointerDistance
	{
		get => _dragPointerDistance;
		set
		{
			_dragPointerDistance = value;
			_dragPointerDistanceSquared = (float)(value * value);
		}
	}

	
	/// <summary>
	/// Gets or sets the pointer buttons that need to be pressed to start a drag operation.
	/// </summary>
	public PointerButtons DragPointerButtons
	{
		get => _dragPointerButtons;
		set => _dragPointerButtons = value;
	}

	/// <summary>
	/// Gets or sets the milliseconds within which two consecutive pointer pressed events are interpreted as a double click (default is 300 milliseconds).
	/// </summary>
	public double DoubleClickTimeout
	{
		get => _doubleClickTimeout;
		set => _doubleClickTimeout = value;
	}

	/// <summary>
	/// Gets or sets a bool value indicating whether PointerEnter and PointerLeave events are triggered only when mouse enters/leaves InputEventSource (false);
	/// or these events are triggered on every change of the SceneNode that is directly under the 2D pointer (true) - default value
	/// </summary>
	public bool TriggerEnterLeaveEventsOnEachSceneNodeChange
	{
		get => _triggerEnterLeaveEventsOnEachSceneNodeChange;
		set => _triggerEnterLeaveEventsOnEachSceneNodeChange = value;
	}

	/// <summary>
	/// Gets or sets a value indicating whether this <see cref="ManualInputEventsManager"/> is enabled.
	/// If false, this ManualInputEventsManager will not trigger any InputEventsSource events and will not update PointerState property.
	/// </summary>
	public bool IsEnabled
	{
		get => _isEnabled;
		set
		{
			_isEnabled = value;

			if (!_isEnabled)
			{
				if (this.IsDragging)
					CompleteDrag();
			}
		}
	}

	public event PointerStateEventHandler? PointerPressed;
	public event PointerStateEventHandler? PointerReleased;
	public event PointerStateEventHandler? PointerMoved;
	public event PointerStateEventHandler? PointerEntered;
	public event PointerStateEventHandler? PointerExited;
	public event PointerWheelStateEventHandler? PointerWheelChanged;


	/// <summary>
	/// Initializes a new instance of the <see cref="ManualInputEventsManager"/> class.
	/// </summary>
	/// <param name="sceneView">The scene view that is used to calculate the closest 3D hit point from the provided 2D mouse position.</param>
	/// <exception cref="System.ArgumentNullException"></exception>
	public ManualInputEventsManager(SceneView sceneView)
	{
		if (sceneView == null)
			throw new ArgumentNullException(nameof(sceneView));

		DragPointerDistance = 5; // to set the private variable too
		eventsSources = new List<InputEventsSource>();
		_sceneView = sceneView;
		sceneView.Disposing += SceneView_Disposing;
		_isSceneViewDisposingHandlerRegistered = true;
	}


	/// <summary>
	/// Capture mouse pointer
	/// <para>
	/// By capturing the pointer, all mouse move and mouse down/up events will be triggered also when the mouse is outside the visual component.
	/// Often this is used when the mouse is button pressed - all the mouse move events will be reported until the mouse up is triggered (even if the mouse pointer left the visual component in the mean time).
	/// </para>
	/// </summary>
	public virtual void CapturePointer()
	{
		// This method needs to be overriden in a derived class

		// For example in WPF we just call mousePressedControl.CaptureMouse()
	}

	/// <summary>
	/// Ends mouse pointer capture
	/// </summary>
	public virtual void EndPointerCapture()
	{
		// This method needs to be overriden in a derived class
		// For example in WPF we just call mousePressedControl.ReleaseMouseCapture()
	}

	#region ProcessPointer methods
	/// <summary>
	/// Normally, this method is called when PointerPressed event is triggered on the ParentVisualComponent.
	/// Use can also use this method to simulate clicks.
	/// </summary>
	/// <param name="pointerPosition">The pointer 2D position</param>
	/// <param name="pressedButtons">provides also information about the pointer buttons that are pressed</param>
	/// <returns>Returns true when the pointer press was processed; this base implementation returns false.</returns>
	public virtual bool ProcessPointerPressed(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		// We store all pressed and moved 2D position
		// to calculate whether ray or plane hit test needs to be executed
		// and also to set dragStartPoint when drag operation is detected.

		if (!IsEnabled)
			return false;

		currentPointerPosition = pointerPosition;
		this.pressedButtons = pressedButtons;

		OnPointerPressed(pointerPosition, pressedButtons);

		bool processed = false;

		dragStartPoint = pointerPosition;

		if (this.lastHitEventSource != null)
		{
			OnEventSourcePointerDown(this.lastHitEventSource);

			// Store where the pressed event happen to detect drag operation
			pressedPointEventsSource = lastHitEventSource;
		}

		return processed;
	}


	/// <summary>
	/// Normally, this method is called when PointerReleased event is triggered on the ParentVisualComponent.
	/// <para>Use can also use this method to simulate clicks.</para>
	/// </summary>
	/// <param name="pressedButtons">provides also information about the pointer buttons that are pressed</param>
	/// <returns>Returns true, when something relevant can happen as result of the mouse up.</returns>
	public virtual bool ProcessPointerReleased(PointerButtons pressedButtons)
	{
		// Note that in WPF there is MouseUp and PreviewMouseUp events.
		if (!IsEnabled)
			return false;

		var previousPressedButtons = this.pressedButtons;
		this.pressedButtons = pressedButtons;

		OnPointerReleased(currentPointerPosition, pressedButtons);

		bool processed = false;

		if (this.lastHitEventSource != null)
			OnEventSourcePointerUp(this.lastHitEventSource);

		if (IsDragging)
		{
			if (pressedButtons.HasFlag(DragPointerButtons))
			{
				processed = DoDrag();
			}
			else
			{
				CompleteDrag();
				processed = true;
			}
		}
		else if (this.lastHitEventSource != null && this.lastHitEventSource == pressedPointEventsSource) // click event (mouse down + mouse up on one object)
		{
			var isDoubleClick = false;

			if (this.lastHitEventSource.HasPointerDoubleClickedHandlers)
			{
				DateTime now = DateTime.Now;

				if (lastMouseClickTime == DateTime.MinValue) // first click
				{
					lastMouseClickTime = now;
				}
				else
				{
					isDoubleClick = (now - lastMouseClickTime).TotalMilliseconds <= DoubleClickTimeout;

					if (isDoubleClick)
						lastMouseClickTime = DateTime.MinValue; // to prevent triple click triggering double click event
					else
						lastMouseClickTime = now;
				}
			}

			if (isDoubleClick)
				OnEventSourcePointerDoubleClick(this.lastHitEventSource, previousPressedButtons);
			else
				OnEventSourcePointerClick(this.lastHitEventSource, previousPressedButtons);

			processed = true;
		}

		pressedPointEventsSource = null;

		return processed;
	}

	/// <summary>
	/// Normally, this method is called when PointerMoved event is triggered on the ParentVisualComponent.
	/// <para>Use can also use this method to simulate pointer mouse move.</para>
	/// </summary>
	/// <param name="pointerPosition">The pointer 2D position</param>
	/// <param name="pressedButtons">provides also information about the pointer buttons that are pressed</param>
	/// <returns>Returns true, when the click inside a parent visual component (and not just somewhere in a control).</returns>
	public virtual bool ProcessPointerMoved(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		// We cannot call 'GetHitObject' and store _hitResult here. This is called before the call of the GetHitObject
		// in the ParentVisualComponent.MouseDown or ParentVisualComponent.MouseUp, so we need to call the 'GetHitObject'
		// on every MouseMove which can be performance-hitting.

		if (!IsEnabled)
			return false;

		currentPointerPosition = pointerPosition;
		this.pressedButtons = pressedButtons;

		OnPointerMoved(pointerPosition, pressedButtons);

		return ProcessPointerPositionChanged(pointerPosition, pressedButtons, isMouseMove: true);
	}


	public virtual void ProcessPointerEntered(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		if (!IsEnabled)
			return;

		currentPointerPosition = pointerPosition;
		this.pressedButtons = pressedButtons;

		OnPointerEntered(pointerPosition, pressedButtons);
	}

	public virtual void ProcessPointerExited(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		if (!IsEnabled)
			return;

		OnPointerExited(pointerPosition, pressedButtons);

		if (lastHitEventSource != null)
		{
			OnEventSourcePointerLeave(lastHitEventSource);
			lastHitEventSource = null;
		}

		lastRayHitResult = null;
		lastHitSceneNode = null;
	}

	/// <summary>
	/// Normally, this method is called when PointerWheelChanged event is triggered on the ParentVisualComponent.
	/// <para>Use can also use this method to simulate pointer wheel change.</para>
	/// </summary>
	/// <param name="pointerPosition">The pointer 2D position</param>
	/// <param name="pressedButtons">provides also information about the pointer buttons that are pressed</param>
	/// <param name="mouseWheelDelta">Mouse wheel delte value - this value can be different from platform to platform. Usualy 120 to the positive direction or -120 to the negative direction.</param>
	/// <param name="isHorizontalWheel">true when the wheel is horizontal (and not vertical) wheel</param>
	/// <returns>Returns true, when the pointer position is over a registered input events source.</returns>
	public virtual bool ProcessPointerWheelChanged(Vector2 pointerPosition, PointerButtons pressedButtons, float mouseWheelDelta, bool isHorizontalWheel)
	{
		if (!IsEnabled)
			return false;

		OnPointerWheelChanged(pointerPosition, pressedButtons, mouseWheelDelta, isHorizontalWheel);

		if (lastHitEventSource == null)
			return false;

		currentPointerPosition = pointerPosition;
		this.pressedButtons = pressedButtons;

		OnEventSourceMouseWheel(lastHitEventSource, mouseWheelDelta, isHorizontalWheel);

		// pointer position did not change, but still call this to send PointerEnter and PointerLeave events if TriggerEnterLeaveEventsOnEachSceneNodeChange is true
		ProcessPointerPositionChanged(pointerPosition, pressedButtons, isMouseMove: false);
		
		return true; 
	}

	/// <summary>
	/// This methods is called from both, OnMouseMove and OnMouseWheelChanged.
	/// </summary>
	/// <param name="pointerPosition"></param>
	/// <param name="pressedButtons"></param>
	/// <param name="isMouseMove">true when ProcessPointerPositionChanged is called from ProcessPointerMoved; false when it is called from ProcessPointerWheelChanged.</param>
	/// <returns></returns>
	protected virtual bool ProcessPointerPositionChanged(Vector2 pointerPosition, PointerButtons pressedButtons, bool isMouseMove)
	{
		// We need to store the last hit source and mesh
		// It is used to execute ray hit test or plane hit test.

		// When mouse wheel is used, the InputEventSources hit (by mouse position) can change
		// so we need to store and remove the old object - if the old one was a different one.
		var previousHitEventSource = lastHitEventSource;
		var previousHitSceneNode = lastHitSceneNode;

		bool processed = false;

		if (IsDragging)
		{
			if (pressedButtons.HasFlag(DragPointerButtons))
			{
				processed = DoDrag();
			}
			else
			{
				CompleteDrag();
			}
		}

		if (!IsDragging)
		{
			UpdateLastHitObject(pointerPosition);

			if (pressedPointEventsSource != null && pressedPointEventsSource.HasPointerDragHandlers)
			{
				if ((dragSurfaceModelNodes != null || dragSurfacePlanes != null) &&
					IsPointerMoveLargeEnoughToStartDrag(this.dragStartPoint, this.currentPointerPosition))
				{
					// If dragging is supported by the pressed event source and a drag surface is defined, allow drag
					processed = DoDrag();
					return processed;
				}
			}

			if ((TriggerEnterLeaveEventsOnEachSceneNodeChange && previousHitSceneNode != lastHitSceneNode) ||
				(!TriggerEnterLeaveEventsOnEachSceneNodeChange && previousHitEventSource != lastHitEventSource))
			{
				// New object is hit (or no object)
				if (previousHitEventSource != null)
					OnEventSourcePointerLeave(previousHitEventSource);

				if (lastHitEventSource != null)
					OnEventSourcePointerEnter(lastHitEventSource);
			}
			else if (previousHitEventSource != null && isMouseMove)
			{
				// Same object is hit, but only send MouseMove when PointerPosition actually changed
				OnEventSourcePointerMove(previousHitEventSource);
			}
		}

		return processed;
	}

	#endregion

	/// <summary>
	/// Called from ProcessPointerMoved and ProcessPointerWheelChanged to check if currently IsDragging.
	/// </summary>
	/// <returns></returns>
	private bool DoDrag()
	{
		// Called while mouse is moved while pressedPointEventsSource is pressed

		// Before drag operation starts we test which part of the pressedPointEventsSource is under the pointer.
		// Then for each consequent mouse move, we check which point is under the pointer on one of the drag surfaces and we move the pressedPointEventsSource for the difference between
		// the original and the current point that are both on the surface.
		if (pressedPointEventsSource == null)
			return false;

		lastRayHitResult = null;

		var ray = this.SceneView.GetRayFromCamera(currentPointerPosition.X, currentPointerPosition.Y, adjustForDpiScale: true);
		if (!ray.IsValid)
			return false;

		int hitPlaneIndex = -1;

		if (dragSurfaceModelNodes != null)
		{
			// It is better to get all hits and select the closest one
			var scene = this.SceneView.Scene;

			RayHitTestResult? closestHitResult = null;

			foreach (var dragSurfaceModelNode in dragSurfaceModelNodes)
			{
				var hit = scene.HitTestSceneNode(ray, dragSurfaceModelNode, null);

				if (hit != null && (closestHitResult == null || closestHitResult.DistanceToRayOrigin > hit.DistanceToRayOrigin))
					closestHitResult = hit;
			}

			this.lastRayHitResult = closestHitResult;
		}

		// Note that we first check if we have a model

		if (dragSurfacePlanes != null && this.SceneView.Camera != null)
		{
			var cameraPosition = this.SceneView.Camera.GetCameraPosition();

			var closestHitPosition = Vector3.Zero;
			float closestDistanceSquared = float.MaxValue;

			for (var i = 0; i < dragSurfacePlanes.Count; i++)
			{
				var plane = dragSurfacePlanes[i];

				var planeNormal = plane.planeNormal;
				var pointOnPlane = plane.pointOnPlane;

				if (MathUtils.RayPlaneIntersection(in ray.Position, in ray.Direction, in pointOnPlane, in planeNormal, out var intersectionPoint))
				{
					var distanceSquared = (cameraPosition - intersectionPoint).Length();
					if (distanceSquared < closestDistanceSquared)
					{
						closestDistanceSquared = distanceSquared;
						closestHitPosition = intersectionPoint;
						hitPlaneIndex = i;
					}
				}
			}

			if (hitPlaneIndex != -1)
			{
				// If we did not get the hitResult from the model node, then set is from the plane hit test
				if (lastRayHitResult != null && lastRayHitResult.DistanceToRayOrigin > closestDistanceSquared)
				{
					// Reset hitResult if found plane is closer to ray origin
					lastRayHitResult = null;
				}

				if (lastRayHitResult == null)
				{
					// Create a new RayHitTestResult to provide hit position
					lastRayHitResult = new RayHitTestResult(closestHitPosition, closestDistanceSquared);
				}
			}
		}

		if (lastRayHitResult != null)
		{
			if (IsDragging)
				OnEventSourcePointerDrag(pressedPointEventsSource, lastRayHitResult.HitSceneNode as ModelNode, hitPlaneIndex);
			else
				OnEventSourceBeginPointerDrag(lastRayHitResult, hitPlaneIndex);

			return true; // We processed the drag
		}


		return false;
	}


	#region UpdateLastHitObject and excluded SceneNodes

	/// <summary>
	/// This method is called by the ProcessPointerPositionChanged to update the lastHitEventSource and lastHitSceneNode objects.
	/// <para>
	/// If the pointer hits a SceneNode that has a registered InputEventsSource, then the lastHitEventSource is updated to that InputEventsSource.
	/// If the hit test cannot find anything, then the lastRayHitResult, lastHitEventSource and lastHitSceneNode are set to null.
	/// If the found SceneNode does not have a registered InputEventsSource, then the lastHitEventSource and lastHitSceneNode are set to null.
	/// </para>
	/// <para>
	/// The RegisterExcludedSceneNodes method can be used to set a list of SceneNode objects that will be exluded from the hit test.
	/// This can be used to prevent hitting any elements (like other persistent dragged elements) during the hit test.
	/// </para>
	/// </summary>
	/// <param name="pointerPosition"></param>
	protected virtual void UpdateLastHitObject(Vector2 pointerPosition)
	{
		lastRayHitResult = null;

		if (eventsSources.Count == 0)
		{
			lastHitEventSource = null;
			lastHitSceneNode = null;

			return; // no need to try to hit test
		}

		RayHitTestResult? rayHitTestResult;

		if (excludedSceneNodes == null)
		{
			rayHitTestResult = this.SceneView.GetClosestHitObject(pointerPosition.X, pointerPosition.Y, adjustForDpiScale: true, null);
		}
		else
		{
			// Create hit test options to exclude certain (helper) SceneNodes from Hit Test

			if (_excludeHitTestOptions == null)
			{
				_excludeHitTestOptions = new HitTestOptions()
				{
					HitTestFilterCallback = HitTestFilterSceneNode
				};
			}

			rayHitTestResult = this.SceneView.GetClosestHitObject(pointerPosition.X, pointerPosition.Y, adjustForDpiScale: true, _excludeHitTestOptions);
		}

		if (rayHitTestResult == null)
		{
			lastHitEventSource = null;
			lastHitSceneNode = null;

			return;
		}

		
		var hitSceneNode = rayHitTestResult.HitSceneNode;

		lastRayHitResult = rayHitTestResult;

		if (lastHitSceneNode == hitSceneNode)
			return; // nothing changed

		if (hitSceneNode == null)
			return; // no scene node - nothing to do

		for (var i = 0; i < eventsSources.Count; i++)
		{
			var eventsSource = eventsSources[i];

			if (eventsSource.IsMySceneNode(hitSceneNode))
			{
				lastHitEventSource = eventsSource;
				lastHitSceneNode = hitSceneNode;
				
				return;
			}
		}

		lastHitEventSource = null;
		lastHitSceneNode = null;
	}

	HitTestOptions.HitTestFilterResult HitTestFilterSceneNode(SceneNode sceneNode)
	{
		if (excludedSceneNodes != null)
		{
			for (var i = 0; i < excludedSceneNodes.Count; i++)
			{
				var hitTestSceneNode = excludedSceneNodes[i];

				if (hitTestSceneNode == sceneNode)
					return HitTestOptions.HitTestFilterResult.ContinueSkipSelfAndChildren;
			}
		}

		return HitTestOptions.HitTestFilterResult.Continue;
	}

	/// <summary>
	/// This method can be used to force a hit test on current mouse position that can trigger PointerEnter and PointerLeave events.
	/// This can be useful when objects are manipulated and that would move below the fixed mouse position.
	/// </summary>
	public void UpdateHitObjects()
	{
		ProcessPointerPositionChanged(currentPointerPosition, pressedButtons, false);
	}

	#endregion

	#region RegisterEventsSource / RemoveEventsSource / ResetEventSources
	/// <summary>
	/// Registers an <see cref="InputEventsSource">InputEventsSource</see>.
	/// <para>
	/// NOTE: To be recognized by this input manager, this input events source object needs to be part
	/// of its parent visual component.
	/// </para>
	/// </summary>
	/// <param name="eventsSource">The input events source.</param>
	public void RegisterEventsSource(InputEventsSource eventsSource)
	{
		if (eventsSource == null)
			return;

		eventsSource.ManualEventsManager = this;
		eventsSources.Add(eventsSource);
	}

	/// <summary>
	/// Removes a specified <see cref="InputEventsSource">InputEventsSource</see>
	/// if it is registered to this instance of the input manager.
	/// </summary>
	/// <param name="eventsSource">The input events source.</param>
	public void RemoveEventsSource(InputEventsSource? eventsSource)
	{
		if (eventsSource == null)
			return;

		eventsSources.Remove(eventsSource);
	}

	/// <summary>
	/// Removes all registered <see cref="InputEventsSource">InputEventsSource</see> objects.
	/// </summary>
	public void ResetEventSources()
	{
		eventsSources.Clear();
		excludedSceneNodes = null;
	}

	#endregion

	#region Excluded SceneNodes

	/// <summary>
	/// Sets a list of SceneNode objects that will be exluded from the hit test. This can be used to prevent hitting any elements (like other persistent dragged elements) during the hit test.
	/// </summary>
	/// <param name="sceneNodes">Scene nodes to exclude from hit test</param>
	public void RegisterExcludedSceneNodes(params SceneNode[] sceneNodes)
	{
		foreach (var sceneNode in sceneNodes)
			RegisterExcludedSceneNode(sceneNode);
	}

	/// <summary>
	/// Sets a list of SceneNode objects that will be exluded from the hit test. This can be used to prevent hitting any elements (like other persistent dragged elements) during the hit test.
	/// </summary>
	/// <param name="sceneNodes">Scene nodes to exclude from hit test</param>
	public void RegisterExcludedSceneNodes(IList<SceneNode> sceneNodes)
	{
		foreach (var sceneNode in sceneNodes)
			RegisterExcludedSceneNode(sceneNode);
	}

	/// <summary>
	/// Registers a single SceneNode that needs to be exluded from the hit test. This can be used to prevent hitting any elements (like other persistent dragged elements) during the hit test.
	/// </summary>
	/// <param name="sceneNode">Scene node to exclude from hit test</param>
	public void RegisterExcludedSceneNode(SceneNode sceneNode)
	{
		if (excludedSceneNodes == null)
			excludedSceneNodes = new List<SceneNode>();

		if (!excludedSceneNodes.Contains(sceneNode))
			excludedSceneNodes.Add(sceneNode);
	}

	/// <summary>
	/// Removes excluded SceneNode that was previously registered to exclude it from hit test.
	/// </summary>
	/// <param name="sceneNode">Scene node to remove from excluded SceneNodes</param>
	public void RemoveExcludedSceneNode(SceneNode sceneNode)
	{
		if (excludedSceneNodes == null)
			return;

		var index = excludedSceneNodes.IndexOf(sceneNode);
		if (index != -1)
		{
			excludedSceneNodes.RemoveAt(index);

			if (excludedSceneNodes.Count == 0)
				excludedSceneNodes = null;
		}
	}

	/// <summary>
	/// Removes excluded SceneNode that was previously registered to exclude it from hit test.
	/// </summary>
	/// <param name="sceneNodes">Scene nodes to remove from excluded SceneNodes</param>
	public void RemoveExcludedSceneNodes(IList<SceneNode> sceneNodes)
	{
		foreach (var sceneNode in sceneNodes)
			this.RemoveExcludedSceneNode(sceneNode);
	}


	#endregion

	#region RegisterDragSurface (+ Remove...) methods

	/// <summary>
	/// Defines a drag surface that will be used to hit test drag movement.
	/// </summary>
	/// <param name="dragSurfaceModelNode"></param>
	public void RegisterDragSurface(ModelNode dragSurfaceModelNode)
	{
		if (this.dragSurfaceModelNodes == null)
			this.dragSurfaceModelNodes = new List<ModelNode>();

		if (!this.dragSurfaceModelNodes.Contains(dragSurfaceModelNode))
			this.dragSurfaceModelNodes.Add(dragSurfaceModelNode);
	}

	/// <summary>
	/// Defines multiple drag surface that will be used to hit test drag movement.
	/// </summary>
	/// <param name="dragSurfaceModelNodes"></param>
	public void RegisterDragSurface(params ModelNode[]? dragSurfaceModelNodes)
	{
		if (this.dragSurfaceModelNodes == null)
			this.dragSurfaceModelNodes = new List<ModelNode>();

		foreach (var dragSurfaceModelNode in dragSurfaceModelNodes)
		{
			if (!this.dragSurfaceModelNodes.Contains(dragSurfaceModelNode))
				this.dragSurfaceModelNodes.Add(dragSurfaceModelNode);
		}
	}

	/// <summary>
	/// Defines multiple drag surface that will be used to hit test drag movement.
	/// </summary>
	/// <param name="dragSurfaceModelNodes"></param>
	public void RegisterDragSurface(IList<ModelNode> dragSurfaceModelNodes)
	{
		if (this.dragSurfaceModelNodes == null)
			this.dragSurfaceModelNodes = new List<ModelNode>();

		foreach (var dragSurfaceModelNode in dragSurfaceModelNodes)
		{
			if (!this.dragSurfaceModelNodes.Contains(dragSurfaceModelNode))
				this.dragSurfaceModelNodes.Add(dragSurfaceModelNode);
		}
	}

	/// <summary>
	/// Removes drag surface.
	/// </summary>
	/// <param name="dragSurfaceModelNode"></param>
	public void RemoveDragSurface(ModelNode dragSurfaceModelNode)
	{
		if (this.dragSurfaceModelNodes == null)
			return;

		this.dragSurfaceModelNodes.Remove(dragSurfaceModelNode);

		if (this.dragSurfaceModelNodes.Count == 0)
			this.dragSurfaceModelNodes = null;
	}

	/// <summary>
	/// Removes drag surface.
	/// </summary>
	/// <param name="dragSurfaceModelNodes"></param>
	public void RemoveDragSurface(params ModelNode[]? dragSurfaceModelNodes)
	{
		if (this.dragSurfaceModelNodes == null)
			return;

		for (var i = dragSurfaceModelNodes.Length - 1; i >= 0; i--)
			this.dragSurfaceModelNodes.Remove(dragSurfaceModelNodes[i]);

		if (this.dragSurfaceModelNodes.Count == 0)
			this.dragSurfaceModelNodes = null;
	}

	/// <summary>
	/// Removes drag surface.
	/// </summary>
	/// <param name="dragSurfaceModelNodes"></param>
	public void RemoveDragSurface(IList<ModelNode> dragSurfaceModelNodes)
	{
		if (this.dragSurfaceModelNodes == null)
			return;

		for (var i = dragSurfaceModelNodes.Count - 1; i >= 0; i--)
			this.dragSurfaceModelNodes.Remove(dragSurfaceModelNodes[i]);

		if (this.dragSurfaceModelNodes.Count == 0)
			this.dragSurfaceModelNodes = null;
	}

	/// <summary>
	/// Defines a drag surface plane by its normal vector and a point on the plane.
	/// The defined plane is used to hit-test the mouse drag operation.
	/// </summary>
	/// <param name="planeNormal">The normal vector (e.g. face normal) of the plane that is used to hit test the pointer in dragging operation.</param>
	/// <param name="pointOnPlane">A point on the plane.</param>
	/// <returns>Returns an ID that can be used to remove the surface later.</returns>
	public int RegisterDragSurface(Vector3 planeNormal, Vector3 pointOnPlane)
	{
		if (this.dragSurfacePlanes == null)
			this.dragSurfacePlanes = new List<(Vector3 planeNormal, Vector3 pointOnPlane)>();
		
		this.dragSurfacePlanes.Add((planeNormal, pointOnPlane));

		return this.dragSurfacePlanes.Count - 1;
	}

	/// <summary>
	/// Removes the drag surface plane defined by the provided ID got from calling the RegisterDragSurface method.
	/// </summary>
	/// <param name="dragSurfacePlaneIndex">Index of the drag surface plane.</param>
	public void RemoveDragSurface(int dragSurfacePlaneIndex)
	{
		if (this.dragSurfacePlanes == null ||
			dragSurfacePlaneIndex < 0 || dragSurfacePlaneIndex >= dragSurfacePlanes.Count)
			return;

		this.dragSurfacePlanes.RemoveAt(dragSurfacePlaneIndex);

		if (this.dragSurfacePlanes.Count == 0)
			this.dragSurfacePlanes = null;
	}

	/// <summary>
	/// Removes all registered drag surfaces (drag surface models and surface planes.)
	/// </summary>
	public void RemoveAllDragSurfaces()
	{
		this.dragSurfaceModelNodes = null;
		this.dragSurfacePlanes = null;
	}

	#endregion

	#region lastHitEventSource helpers methods
	private void OnEventSourceBeginPointerDrag(RayHitTestResult hitResult, int hitDragSurfacePlaneIndex)
	{
		// When a drag surface plane was hit, there is no drag surface ModelNode
		ModelNode? surfaceModelNode;
		if (hitDragSurfacePlaneIndex == -1)
			surfaceModelNode = hitResult.HitSceneNode as ModelNode;
		else
			surfaceModelNode = null;

		dragStartModelNode = surfaceModelNode;

		dragSurfacePlaneIndex = hitDragSurfacePlaneIndex;

		// Store the exact 3D position where the input source was hit
		dragCurrentHitPoint = hitResult.HitPosition;

		OnEventSourcePointerBeginDrag(pressedPointEventsSource, surfaceModelNode, hitDragSurfacePlaneIndex);
	}


	private void CompleteDrag()
	{
		dragStartModelNode = null;
		dragSurfacePlaneIndex = -1;

		OnEventSourcePointerEndDrag(pressedPointEventsSource);
	}

	private bool IsPointerMoveLargeEnoughToStartDrag(Vector2 startPoint, Vector2 endPoint)
	{
		// Checks whether the pointer moved enough to start drag operation
		var distanceX = endPoint.X - startPoint.X;
		var distanceY = endPoint.Y - startPoint.Y;

		var distanceSquared = distanceX * distanceX + distanceY * distanceY;

		return distanceSquared > _dragPointerDistanceSquared;
	}

	protected void OnEventSourcePointerUp(InputEventsSource eventSource)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_eventSourceHitEventArgsCache == null)
			_eventSourceHitEventArgsCache = new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons);
		else
			_eventSourceHitEventArgsCache.UpdateHitResult(eventSource, lastRayHitResult, currentPointerPosition, pressedButtons);


		eventSource.OnPointerUp(_eventSourceHitEventArgsCache);
	}

	protected void OnEventSourcePointerDown(InputEventsSource eventSource)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_eventSourceHitEventArgsCache == null)
			_eventSourceHitEventArgsCache = new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons);
		else
			_eventSourceHitEventArgsCache.UpdateHitResult(eventSource, lastRayHitResult, currentPointerPosition, pressedButtons);

		eventSource.OnPointerPressed(_eventSourceHitEventArgsCache);
	}

	protected void OnEventSourcePointerClick(InputEventsSource eventSource, PointerButtons pressedButtons)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_eventSourceHitEventArgsCache == null)
			_eventSourceHitEventArgsCache = new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons);
		else
			_eventSourceHitEventArgsCache.UpdateHitResult(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons);

		eventSource.OnPointerClicked(new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, pressedButtons));
	}

	protected void OnEventSourcePointerDoubleClick(InputEventsSource eventSource, PointerButtons pressedButtons)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_eventSourceHitEventArgsCache == null)
			_eventSourceHitEventArgsCache = new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons);
		else
			_eventSourceHitEventArgsCache.UpdateHitResult(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons);

		eventSource.OnPointerDoubleClicked(new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, pressedButtons));
	}

	protected void OnEventSourcePointerBeginDrag(InputEventsSource eventSource, ModelNode? surfaceModelNode, int surfacePlaneIndex)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_eventSourceDragEventArgsCache == null)
			_eventSourceDragEventArgsCache = new EventSourceDragEventArgs(eventSource, lastRayHitResult, surfaceModelNode, surfacePlaneIndex, dragStartPoint, this.pressedButtons, dragStartPoint, dragCurrentHitPoint);
		else
			_eventSourceDragEventArgsCache.UpdateDragState(eventSource, lastRayHitResult, surfaceModelNode, surfacePlaneIndex, dragStartPoint, this.pressedButtons, dragStartPoint, dragCurrentHitPoint);

		eventSource.OnBeginPointerDrag(_eventSourceDragEventArgsCache);
	}

	protected void OnEventSourcePointerEndDrag(InputEventsSource eventSource)
	{
		if (eventSource == null)
			return;

		if (_eventSourceEventArgsCache == null)
			_eventSourceEventArgsCache = new EventSourceEventArgs(eventSource, currentPointerPosition, this.pressedButtons);
		else
			_eventSourceEventArgsCache.UpdateEventSource(eventSource, currentPointerPosition, this.pressedButtons);

		eventSource.OnEndPointerDrag(_eventSourceEventArgsCache);
	}

	private void OnEventSourcePointerDrag(InputEventsSource eventSource, ModelNode? surfaceModelNode, int dragSurfacePlaneIndex)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_eventSourceDragEventArgsCache == null)
			_eventSourceDragEventArgsCache = new EventSourceDragEventArgs(eventSource, lastRayHitResult, surfaceModelNode, dragSurfacePlaneIndex, currentPointerPosition, this.pressedButtons, dragStartPoint, dragCurrentHitPoint);
		else
			_eventSourceDragEventArgsCache.UpdateDragState(eventSource, lastRayHitResult, surfaceModelNode, dragSurfacePlaneIndex, currentPointerPosition, this.pressedButtons, dragStartPoint, dragCurrentHitPoint);

		eventSource.OnPointerDrag(_eventSourceDragEventArgsCache);
	}

	protected void OnEventSourcePointerEnter(InputEventsSource eventSource)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_eventSourceHitEventArgsCache == null)
			_eventSourceHitEventArgsCache = new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons);
		else
			_eventSourceHitEventArgsCache.UpdateHitResult(eventSource, lastRayHitResult, currentPointerPosition, pressedButtons);

		eventSource.OnPointerEntered(new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, pressedButtons));
	}

	protected void OnEventSourcePointerLeave(InputEventsSource eventSource)
	{
		if (eventSource == null)
			return;

		if (_eventSourceEventArgsCache == null)
			_eventSourceEventArgsCache = new EventSourceEventArgs(eventSource, currentPointerPosition, this.pressedButtons);
		else
			_eventSourceEventArgsCache.UpdateEventSource(eventSource, currentPointerPosition, this.pressedButtons);


		eventSource.OnPointerExited(_eventSourceEventArgsCache);
	}

	protected void OnEventSourcePointerMove(InputEventsSource eventSource)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_eventSourceHitEventArgsCache == null)
			_eventSourceHitEventArgsCache = new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons);
		else
			_eventSourceHitEventArgsCache.UpdateHitResult(eventSource, lastRayHitResult, currentPointerPosition, pressedButtons);


		eventSource.OnPointerMoved(new EventSourceHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, pressedButtons));
	}

	protected void OnEventSourceMouseWheel(InputEventsSource eventSource, float mouseWheelDelta, bool isHorizontalWheel)
	{
		if (eventSource == null || lastRayHitResult == null)
			return;

		if (_pointerWheelHitEventArgsCache == null)
			_pointerWheelHitEventArgsCache = new PointerWheelHitEventArgs(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons, mouseWheelDelta, isHorizontalWheel);
		else
			_pointerWheelHitEventArgsCache.Init(eventSource, lastRayHitResult, currentPointerPosition, this.pressedButtons, mouseWheelDelta, isHorizontalWheel);

		eventSource.OnPointerWheelChanged(_pointerWheelHitEventArgsCache);
	}

	#endregion


	#region OnPointerXXX methods


	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected void OnPointerPressed(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		if (PointerPressed == null)
			return;

		if (_pointerStateEventArgsCache == null)
			_pointerStateEventArgsCache = new PointerStateEventArgs(pointerPosition, pressedButtons);
		else
			_pointerStateEventArgsCache.Init(pointerPosition, pressedButtons);

		PointerPressed?.Invoke(this, _pointerStateEventArgsCache);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected void OnPointerReleased(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		if (PointerReleased == null)
			return;

		if (_pointerStateEventArgsCache == null)
			_pointerStateEventArgsCache = new PointerStateEventArgs(pointerPosition, pressedButtons);
		else
			_pointerStateEventArgsCache.Init(pointerPosition, pressedButtons);

		PointerReleased?.Invoke(this, _pointerStateEventArgsCache);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected void OnPointerMoved(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		if (PointerMoved == null)
			return;

		if (_pointerStateEventArgsCache == null)
			_pointerStateEventArgsCache = new PointerStateEventArgs(pointerPosition, pressedButtons);
		else
			_pointerStateEventArgsCache.Init(pointerPosition, pressedButtons);

		PointerMoved?.Invoke(this, _pointerStateEventArgsCache);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected void OnPointerEntered(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		if (PointerEntered == null)
			return;

		if (_pointerStateEventArgsCache == null)
			_pointerStateEventArgsCache = new PointerStateEventArgs(pointerPosition, pressedButtons);
		else
			_pointerStateEventArgsCache.Init(pointerPosition, pressedButtons);

		PointerEntered?.Invoke(this, _pointerStateEventArgsCache);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected void OnPointerExited(Vector2 pointerPosition, PointerButtons pressedButtons)
	{
		if (PointerExited == null)
			return;

		if (_pointerStateEventArgsCache == null)
			_pointerStateEventArgsCache = new PointerStateEventArgs(pointerPosition, pressedButtons);
		else
			_pointerStateEventArgsCache.Init(pointerPosition, pressedButtons);

		PointerExited?.Invoke(this, _pointerStateEventArgsCache);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected void OnPointerWheelChanged(Vector2 pointerPosition, PointerButtons pressedButtons, float wheelDelta, bool isHorizontalWheel)
	{
		if (PointerWheelChanged == null)
			return;

		if (_pointerWheelStateEventArgsCache == null)
			_pointerWheelStateEventArgsCache = new PointerWheelStateEventArgs(pointerPosition, pressedButtons, wheelDelta, isHorizontalWheel);
		else
			_pointerWheelStateEventArgsCache.Init(pointerPosition, pressedButtons, wheelDelta, isHorizontalWheel);

		PointerWheelChanged?.Invoke(this, _pointerWheelStateEventArgsCache);
	}

	#endregion


	/// <summary>
	/// Cleans all the references to the registered SceneViews and InputEventSource
	/// </summary>
	public virtual void Dispose()
	{
		ResetEventSources();
		RemoveAllDragSurfaces();

		if (_isSceneViewDisposingHandlerRegistered)
		{
			this.SceneView.Disposing -= SceneView_Disposing;
			_isSceneViewDisposingHandlerRegistered = false;
		}
	}

	private void SceneView_Disposing(object? sender, bool e)
	{
		Dispose();
	}

}
