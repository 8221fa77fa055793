/*
 * Builds a move gizmo of three arrow handles and three plane handles under one group node, and
 * moves that node as the pointer drags a handle. Pointer events from the input manager drive the
 * state: hovering hit-tests the handles and highlights the closest one, a press with exactly the
 * move buttons starts a drag, and each move maps the pointer through the selected handle to a move
 * vector. Handlers of ModelMoved may change that vector or block the move before the group is
 * translated to the drag start plus the vector. A change of buttons ends the drag.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

public class ModelMover : IDisposable
{
	private readonly ManualInputEventsManager _inputEventsManager;

	private ArrowDragHandle _xAxisHandle;

	private ArrowDragHandle _yAxisHandle;

	private ArrowDragHandle _zAxisHandle;

	private PlaneDragHandle _xPlaneHandle;

	private PlaneDragHandle _yPlaneHandle;

	private PlaneDragHandle _zPlaneHandle;

	private ArrowDragHandle[] _axisHandles;

	private PlaneDragHandle[] _planeHandles;

	/// <summary>
	/// Translation and rotation of the whole gizmo group; Position reads and writes its
	/// translation.
	/// </summary>
	private StandardTransform _transform;

	/// <summary>
	/// Rotation passed to each handle, or null while all three rotation angles are zero.
	/// </summary>
	private StandardTransform _rotationTransform;

	/// <summary>
	/// Group translation captured when a drag starts; every move during that drag is applied
	/// relative to it, not to the previous move.
	/// </summary>
	private Vector3 _startPosition;

	/// <summary>
	/// One instance is reused for every ModelMoved event, so handlers should not keep it after they
	/// return.
	/// </summary>
	private ModelMovedEventArgs _modelMovedEventArgs = new ModelMovedEventArgs(Vector3.Zero);

	/// <summary>
	/// The next four fields cache the last projected screen rectangle, together with the inputs it
	/// was computed from.
	/// </summary>
	private BoundingBox _lastWorldBoundingBox;

	private int _lastCameraVersion;

	private IntSize _lastViewSize;

	private Vector2 _screenBoundsMin;

	private Vector2 _screenBoundsMax;

	/// <summary>
	/// Handle under the pointer, or null; it stays fixed during a drag because selection is only
	/// updated while not moving.
	/// </summary>
	private IPointMapper _selectedHandle;

	private bool _isMoving;

	private Vector3 _moveVector;

	private readonly Vector3 _xAxisVector;

	private readonly Vector3 _yAxisVector;

	private readonly Vector3 _zAxisVector;

	private bool _isAutomaticallyMoved = true;

	private GroupNode _modelMoverGroupNode;

	private PointerButtons _moveButtons = PointerButtons.Left;

	private EventHandler _modelMoveStarted;

	private ModelMovedEventHandler _modelMoved;

	private EventHandler _modelMoveEnded;

	private CoordinateAxesEventHandler _axesSelected;

	private CoordinateAxesEventHandler _axesDeselected;

	private bool _showMovablePlanes = true;

	private bool _isEnabled = true;

	private RenderingLayer _customRenderingLayer;

	public Vector3 MoveVector
	{
		get
		{
			return _moveVector;
		}
		private set
		{
			_moveVector = value;
		}
	}

	public Vector3 XAxisVector
	{
		get
		{
			return _xAxisVector;
		}
	}

	public Vector3 YAxisVector
	{
		get
		{
			return _yAxisVector;
		}
	}

	public Vector3 ZAxisVector
	{
		get
		{
			return _zAxisVector;
		}
	}

	public bool IsAutomaticallyMoved
	{
		get
		{
			return _isAutomaticallyMoved;
		}
		set
		{
			_isAutomaticallyMoved = value;
		}
	}

	public GroupNode ModelMoverGroupNode
	{
		get
		{
			return _modelMoverGroupNode;
		}
		private set
		{
			_modelMoverGroupNode = value;
		}
	}

	public PointerButtons MoveButtons
	{
		get
		{
			return _moveButtons;
		}
		set
		{
			_moveButtons = value;
		}
	}

	public Vector3 Position
	{
		get
		{
			return _transform.GetTranslateVector();
		}
		set
		{
			_transform.SetTranslate(value);
		}
	}

	public Color3 XAxisColor
	{
		get
		{
			return _xAxisHandle.Color;
		}
		set
		{
			// Each axis color also colors the plane handle whose direction it is assigned to in
			// the constructor.
			_xAxisHandle.Color = value;
			_xPlaneHandle.Color = value;
		}
	}

	public Color3 YAxisColor
	{
		get
		{
			return _yAxisHandle.Color;
		}
		set
		{
			_yAxisHandle.Color = value;
			_yPlaneHandle.Color = value;
		}
	}

	public Color3 ZAxisColor
	{
		get
		{
			return _zAxisHandle.Color;
		}
		set
		{
			_zAxisHandle.Color = value;
			_zPlaneHandle.Color = value;
		}
	}

	public bool IsXAxisShown
	{
		get
		{
			return _xAxisHandle.Model.Visibility == SceneNodeVisibility.Visible;
		}
		set
		{
			// Returning early on an unchanged value skips the plane recalculation.
			if (value == IsXAxisShown)
			{
				return;
			}
			SceneNodeVisibility visibility = (value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden);
			_xAxisHandle.Model.Visibility = visibility;
			// A hidden arrow is also disabled, so HitTestHandles skips it.
			_xAxisHandle.IsEnabled = value;
			// While planes are turned off they are all hidden already; ShowMovablePlanes
			// recalculates them when planes are turned back on.
			if (_showMovablePlanes)
			{
				UpdatePlanesVisibility();
			}
		}
	}

	public bool IsYAxisShown
	{
		get
		{
			return _yAxisHandle.Model.Visibility == SceneNodeVisibility.Visible;
		}
		set
		{
			if (value == IsYAxisShown)
			{
				return;
			}
			SceneNodeVisibility visibility = (value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden);
			_yAxisHandle.Model.Visibility = visibility;
			_yAxisHandle.IsEnabled = value;
			if (_showMovablePlanes)
			{
				UpdatePlanesVisibility();
			}
		}
	}

	public bool IsZAxisShown
	{
		get
		{
			return _zAxisHandle.Model.Visibility == SceneNodeVisibility.Visible;
		}
		set
		{
			if (value == IsZAxisShown)
			{
				return;
			}
			SceneNodeVisibility visibility = (value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden);
			_zAxisHandle.Model.Visibility = visibility;
			_zAxisHandle.IsEnabled = value;
			if (_showMovablePlanes)
			{
				UpdatePlanesVisibility();
			}
		}
	}

	public Material SelectedMaterial
	{
		get
		{
			return _xAxisHandle.HighlightMaterial;
		}
		set
		{
			// Sets one shared highlight material on all six handles; the getter reads it back from
			// the X arrow only.
			_xAxisHandle.HighlightMaterial = value;
			_yAxisHandle.HighlightMaterial = value;
			_zAxisHandle.HighlightMaterial = value;
			_xPlaneHandle.HighlightMaterial = value;
			_yPlaneHandle.HighlightMaterial = value;
			_zPlaneHandle.HighlightMaterial = value;
		}
	}

	public bool ShowMovablePlanes
	{
		get
		{
			return _showMovablePlanes;
		}
		set
		{
			if (value != _showMovablePlanes)
			{
				_showMovablePlanes = value;
				// Each plane is shown only when planes are on and both axes it spans are shown.
				UpdatePlanesVisibility();
			}
		}
	}

	public bool IsEnabled
	{
		get
		{
			return _isEnabled;
		}
		set
		{
			if (value == _isEnabled)
			{
				return;
			}
			// Disabling mid-drag ends the drag first; the NaN position makes EndMoving clear the
			// selection instead of hit-testing again.
			if (!value && _isMoving)
			{
				// EndMoving runs while _isEnabled is still true, so it re-enables the handles; the
				// loops below then set them to the new value.
				EndMoving(new Vector2(float.NaN, float.NaN));
			}
			ArrowDragHandle[] array = _axisHandles;
			foreach (ArrowDragHandle arrowHandle in array)
			{
				arrowHandle.IsEnabled = value;
			}
			PlaneDragHandle[] array2 = _planeHandles;
			foreach (PlaneDragHandle planeHandle in array2)
			{
				planeHandle.IsEnabled = value;
			}
			ModelMoverGroupNode.Visibility = (value ? SceneNodeVisibility.Visible : SceneNodeVisibility.Hidden);
			_isEnabled = value;
		}
	}

	public RenderingLayer CustomRenderingLayer
	{
		get
		{
			return _customRenderingLayer;
		}
		set
		{
			if (_customRenderingLayer != value)
			{
				// The same layer is also used as the overlay layer when HitTestHandles tests the
				// handles.
				ModelUtils.SetCustomRenderingLayer(ModelMoverGroupNode, value);
				_customRenderingLayer = value;
			}
		}
	}

	public event EventHandler ModelMoveStarted
	{
		add
		{
			// Each accessor retries Interlocked.CompareExchange until no other thread changed the
			// delegate between the read and the swap, so concurrent subscriptions are not lost.
			EventHandler eventHandler = _modelMoveStarted;
			EventHandler eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _modelMoveStarted, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler eventHandler = _modelMoveStarted;
			EventHandler eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _modelMoveStarted, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event ModelMovedEventHandler ModelMoved
	{
		add
		{
			ModelMovedEventHandler modelMovedEventHandler = _modelMoved;
			ModelMovedEventHandler modelMovedEventHandler2;
			do
			{
				modelMovedEventHandler2 = modelMovedEventHandler;
				ModelMovedEventHandler value2 = (ModelMovedEventHandler)Delegate.Combine(modelMovedEventHandler2, value);
				modelMovedEventHandler = Interlocked.CompareExchange(ref _modelMoved, value2, modelMovedEventHandler2);
			}
			while (modelMovedEventHandler != modelMovedEventHandler2);
		}
		remove
		{
			ModelMovedEventHandler modelMovedEventHandler = _modelMoved;
			ModelMovedEventHandler modelMovedEventHandler2;
			do
			{
				modelMovedEventHandler2 = modelMovedEventHandler;
				ModelMovedEventHandler value2 = (ModelMovedEventHandler)Delegate.Remove(modelMovedEventHandler2, value);
				modelMovedEventHandler = Interlocked.CompareExchange(ref _modelMoved, value2, modelMovedEventHandler2);
			}
			while (modelMovedEventHandler != modelMovedEventHandler2);
		}
	}

	public event EventHandler ModelMoveEnded
	{
		add
		{
			EventHandler eventHandler = _modelMoveEnded;
			EventHandler eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _modelMoveEnded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler eventHandler = _modelMoveEnded;
			EventHandler eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref _modelMoveEnded, value2, eventHandler2);
			}
			while (eventHandler != eventHandler2);
		}
	}

	public event CoordinateAxesEventHandler AxesSelected
	{
		add
		{
			CoordinateAxesEventHandler coordinateAxesEventHandler = _axesSelected;
			CoordinateAxesEventHandler coordinateAxesEventHandler2;
			do
			{
				coordinateAxesEventHandler2 = coordinateAxesEventHandler;
				CoordinateAxesEventHandler value2 = (CoordinateAxesEventHandler)Delegate.Combine(coordinateAxesEventHandler2, value);
				coordinateAxesEventHandler = Interlocked.CompareExchange(ref _axesSelected, value2, coordinateAxesEventHandler2);
			}
			while (coordinateAxesEventHandler != coordinateAxesEventHandler2);
		}
		remove
		{
			CoordinateAxesEventHandler coordinateAxesEventHandler = _axesSelected;
			CoordinateAxesEventHandler coordinateAxesEventHandler2;
			do
			{
				coordinateAxesEventHandler2 = coordinateAxesEventHandler;
				CoordinateAxesEventHandler value2 = (CoordinateAxesEventHandler)Delegate.Remove(coordinateAxesEventHandler2, value);
				coordinateAxesEventHandler = Interlocked.CompareExchange(ref _axesSelected, value2, coordinateAxesEventHandler2);
			}
			while (coordinateAxesEventHandler != coordinateAxesEventHandler2);
		}
	}

	public event CoordinateAxesEventHandler AxesDeselected
	{
		add
		{
			CoordinateAxesEventHandler coordinateAxesEventHandler = _axesDeselected;
			CoordinateAxesEventHandler coordinateAxesEventHandler2;
			do
			{
				coordinateAxesEventHandler2 = coordinateAxesEventHandler;
				CoordinateAxesEventHandler value2 = (CoordinateAxesEventHandler)Delegate.Combine(coordinateAxesEventHandler2, value);
				coordinateAxesEventHandler = Interlocked.CompareExchange(ref _axesDeselected, value2, coordinateAxesEventHandler2);
			}
			while (coordinateAxesEventHandler != coordinateAxesEventHandler2);
		}
		remove
		{
			CoordinateAxesEventHandler coordinateAxesEventHandler = _axesDeselected;
			CoordinateAxesEventHandler coordinateAxesEventHandler2;
			do
			{
				coordinateAxesEventHandler2 = coordinateAxesEventHandler;
				CoordinateAxesEventHandler value2 = (CoordinateAxesEventHandler)Delegate.Remove(coordinateAxesEventHandler2, value);
				coordinateAxesEventHandler = Interlocked.CompareExchange(ref _axesDeselected, value2, coordinateAxesEventHandler2);
			}
			while (coordinateAxesEventHandler != coordinateAxesEventHandler2);
		}
	}

	public ModelMover(ManualInputEventsManager inputEventsManager)
		: this(inputEventsManager, DefaultXAxis, DefaultYAxis, DefaultZAxis)
	{
	}

	public ModelMover(ManualInputEventsManager inputEventsManager, Vector3 xAxisVector, Vector3 yAxisVector, Vector3 zAxisVector, float axisLength = 50f, float axisRadius = 2f, float axisArrowRadius = 6f)
	{
		if (inputEventsManager == null)
		{
			throw new ArgumentNullException("inputEventsManager");
		}
		_inputEventsManager = inputEventsManager;
		// The three directions are normalized. A zero vector yields NaN components.
		_xAxisVector = Vector3.Normalize(xAxisVector);
		_yAxisVector = Vector3.Normalize(yAxisVector);
		_zAxisVector = Vector3.Normalize(zAxisVector);
		_transform = new StandardTransform();
		ModelMoverGroupNode = new GroupNode("ModelMoverGroupNode")
		{
			Transform = _transform
		};
		_xAxisHandle = new ArrowDragHandle(_inputEventsManager, XAxisVector, axisLength, axisRadius, axisArrowRadius, Colors.Red, "MovableXAxis");
		_yAxisHandle = new ArrowDragHandle(_inputEventsManager, YAxisVector, axisLength, axisRadius, axisArrowRadius, Colors.Green, "MovableYAxis");
		_zAxisHandle = new ArrowDragHandle(_inputEventsManager, ZAxisVector, axisLength, axisRadius, axisArrowRadius, Colors.Blue, "MovableZAxis");
		_axisHandles = new ArrowDragHandle[3] { _xAxisHandle, _yAxisHandle, _zAxisHandle };
		ArrowDragHandle[] array = _axisHandles;
		foreach (ArrowDragHandle arrowHandle in array)
		{
			// SelectedMaterial reads the X arrow's highlight material, so this loop copies that
			// one material to every arrow.
			arrowHandle.HighlightMaterial = SelectedMaterial;
			ModelMoverGroupNode.Add(arrowHandle.Model);
		}
		// With the default length of 50 and radius of 2, each plane is 50 / 3 ≈ 16.67 units wide
		// with a corner extent of 2 / 2 = 1.
		float xyzPlaneSize = GetPlaneSize(axisLength);
		float planesCornerExtent = GetPlaneCornerExtent(axisRadius);
		// Each plane is built from the directions of the other two arrows and takes the color of
		// the remaining axis; for example, the X plane spans the Y and Z directions and is colored
		// like the X arrow.
		_xPlaneHandle = new PlaneDragHandle(_inputEventsManager, _yAxisHandle.ArrowDirection, _zAxisHandle.ArrowDirection, xyzPlaneSize, planesCornerExtent, XAxisColor, "MovableXYPlane");
		_yPlaneHandle = new PlaneDragHandle(_inputEventsManager, _xAxisHandle.ArrowDirection, _zAxisHandle.ArrowDirection, xyzPlaneSize, planesCornerExtent, YAxisColor, "MovableXZPlane");
		_zPlaneHandle = new PlaneDragHandle(_inputEventsManager, _xAxisHandle.ArrowDirection, _yAxisHandle.ArrowDirection, xyzPlaneSize, planesCornerExtent, ZAxisColor, "MovableYZPlane");
		_planeHandles = new PlaneDragHandle[3] { _xPlaneHandle, _yPlaneHandle, _zPlaneHandle };
		PlaneDragHandle[] array2 = _planeHandles;
		foreach (PlaneDragHandle planeHandle in array2)
		{
			planeHandle.HighlightMaterial = SelectedMaterial;
			ModelMoverGroupNode.Add(planeHandle.Group);
		}
		// Pointer events are listened to from construction until Dispose.
		SubscribeEvents();
	}

	public void SetRotation(float xRotate = 0f, float yRotate = 0f, float zRotate = 0f)
	{
		// The rotation is applied both to the group transform and to a separate transform handed
		// to each handle.
		_transform.SetRotate(xRotate, yRotate, zRotate);
		// All-zero angles pass null to every handle instead of an identity rotation.
		if (xRotate == 0f && yRotate == 0f && zRotate == 0f)
		{
			_rotationTransform = null;
		}
		else
		{
			if (_rotationTransform == null)
			{
				_rotationTransform = new StandardTransform();
			}
			_rotationTransform.SetRotate(xRotate, yRotate, zRotate);
		}
		_xAxisHandle.SetTransform(_rotationTransform);
		_yAxisHandle.SetTransform(_rotationTransform);
		_zAxisHandle.SetTransform(_rotationTransform);
		_xPlaneHandle.SetTransform(_rotationTransform);
		_yPlaneHandle.SetTransform(_rotationTransform);
		_zPlaneHandle.SetTransform(_rotationTransform);
	}

	private void SubscribeEvents()
	{
		_inputEventsManager.PointerPressed += OnPointerPressed;
		_inputEventsManager.PointerReleased += OnPointerReleased;
		_inputEventsManager.PointerMoved += OnPointerMoved;
	}

	private void UnsubscribeEvents()
	{
		_inputEventsManager.PointerPressed -= OnPointerPressed;
		_inputEventsManager.PointerReleased -= OnPointerReleased;
		_inputEventsManager.PointerMoved -= OnPointerMoved;
	}

	private void OnPointerPressed(object sender, PointerStateEventArgs e)
	{
		// A press only acts on a handle that a previous pointer move selected by hovering.
		if (IsEnabled && _selectedHandle != null)
		{
			Vector2 pointerPosition = e.PointerPosition;
			// The buttons must equal MoveButtons exactly; for example, pressing Left while Right
			// is held does not start a Left drag, but ends any drag in progress.
			if (e.PressedButtons != MoveButtons)
			{
				EndMoving(pointerPosition);
			}
			else
			{
				StartMoving(pointerPosition);
			}
		}
	}

	private void OnPointerReleased(object sender, PointerStateEventArgs e)
	{
		// A release ends the drag once the buttons still held no longer equal MoveButtons.
		if (IsEnabled && _isMoving && _selectedHandle != null && e.PressedButtons != MoveButtons)
		{
			EndMoving(e.PointerPosition);
		}
	}

	private void OnPointerMoved(object sender, PointerStateEventArgs e)
	{
		if (!IsEnabled)
		{
			return;
		}
		Vector2 pointerPosition = e.PointerPosition;
		if (_isMoving && _selectedHandle != null)
		{
			if (e.PressedButtons != MoveButtons)
			{
				EndMoving(pointerPosition);
				return;
			}
			// The handle maps the pointer to a move vector measured from the point where Push was
			// called at drag start.
			Vector3 vector = _selectedHandle.Map(pointerPosition);
			MoveVector = vector;
			OnModelMoved(in vector);
			// Reads back the vector after the handlers ran, because a handler may have replaced it
			// in the shared event args.
			MoveVector = _modelMovedEventArgs.MoveVector;
			if (IsAutomaticallyMoved && !_modelMovedEventArgs.PreventMove)
			{
				// For example, a drag starting at (10, 0, 0) that maps to (5, 0, 0) places the
				// group at (15, 0, 0); values written to Position during a drag are overwritten by
				// the next move.
				_transform.SetTranslate(_startPosition + MoveVector);
			}
		}
		else
		{
			// Outside a drag, pointer moves only update hover selection and highlighting.
			UpdateSelection(pointerPosition);
		}
	}

	private void StartMoving(Vector2 pointerPosition)
	{
		if (_selectedHandle != null)
		{
			// Push records the press on the handle, which Map uses as its reference for the rest
			// of the drag.
			_selectedHandle.Push(pointerPosition);
			_startPosition = _transform.GetTranslateVector();
			ArrowDragHandle[] array = _axisHandles;
			foreach (ArrowDragHandle arrowHandle in array)
			{
				// Only the dragged handle stays enabled, so other handles cannot be hit or
				// highlighted until the drag ends.
				if (!arrowHandle.IsDragging)
				{
					arrowHandle.IsEnabled = false;
				}
			}
			PlaneDragHandle[] array2 = _planeHandles;
			foreach (PlaneDragHandle planeHandle in array2)
			{
				if (!planeHandle.IsDragging)
				{
					planeHandle.IsEnabled = false;
				}
			}
			_isMoving = true;
			OnModelMoveStarted();
		}
	}

	private void EndMoving(Vector2 currentPointerPosition)
	{
		if (_selectedHandle != null)
		{
			_selectedHandle.Reset();
			_isMoving = false;
			// The handles are re-enabled only when the mover itself is enabled.
			if (IsEnabled)
			{
				ArrowDragHandle[] array = _axisHandles;
				foreach (ArrowDragHandle arrowHandle in array)
				{
					arrowHandle.IsEnabled = true;
				}
				PlaneDragHandle[] array2 = _planeHandles;
				foreach (PlaneDragHandle planeHandle in array2)
				{
					planeHandle.IsEnabled = true;
				}
			}
			OnModelMoveEnded();
			// A NaN X marks a call with no real pointer position; the selection is then cleared
			// instead of hit-tested.
			if (!float.IsNaN(currentPointerPosition.X))
			{
				UpdateSelection(currentPointerPosition);
			}
			else
			{
				DeselectCurrentHandle();
			}
		}
	}

	private void UpdateSelection(Vector2 pointerPosition)
	{
		IPointMapper selectableModel = null;
		// The cheap screen-rectangle test comes first, so the ray hit tests run only when the
		// pointer is over the gizmo's projected bounds; if the bounds cannot be computed, the
		// selection is cleared.
		if (UpdateScreenBounds() && pointerPosition.X >= _screenBoundsMin.X && pointerPosition.Y >= _screenBoundsMin.Y && pointerPosition.X <= _screenBoundsMax.X && pointerPosition.Y <= _screenBoundsMax.Y)
		{
			selectableModel = HitTestHandles(pointerPosition);
		}
		// Events and highlighting change only when the handle under the pointer changes, not on
		// every move over the same handle.
		if (_selectedHandle != selectableModel)
		{
			DeselectCurrentHandle();
			_selectedHandle = selectableModel;
			if (selectableModel != null)
			{
				// Checking for subscribers first skips working out the axes when nobody listens.
				if (_axesSelected != null)
				{
					CoordinateAxes coordinateAxes = GetCoordinateAxes(selectableModel);
					if (coordinateAxes != CoordinateAxes.None)
					{
						OnAxesSelected(coordinateAxes);
					}
				}
				selectableModel.IsHighlighted = true;
			}
		}
	}

	private void DeselectCurrentHandle()
	{
		if (_selectedHandle != null)
		{
			if (_axesDeselected != null)
			{
				// An arrow yields its single axis, a plane the union of its two axes; an unmatched
				// direction yields None, in which case no event is raised.
				CoordinateAxes coordinateAxes = GetCoordinateAxes(_selectedHandle);
				if (coordinateAxes != CoordinateAxes.None)
				{
					OnAxesDeselected(coordinateAxes);
				}
			}
			_selectedHandle.IsHighlighted = false;
			_selectedHandle = null;
		}
	}

	private CoordinateAxes GetCoordinateAxes(IPointMapper selectableModel)
	{
		if (selectableModel is ArrowDragHandle arrowHandle)
		{
			return MathUtils.GetCoordinateAxes(arrowHandle.ArrowDirection);
		}
		if (selectableModel is PlaneDragHandle planeHandle)
		{
			return MathUtils.GetCoordinateAxes(planeHandle.AxisU) | MathUtils.GetCoordinateAxes(planeHandle.AxisV);
		}
		return CoordinateAxes.None;
	}

	private IPointMapper HitTestHandles(Vector2 pointerPosition)
	{
		// An invalid ray, for example when no camera ray can be built for the pointer, means no
		// handle is selected.
		Ray rayFromCamera = _inputEventsManager.SceneView.GetRayFromCamera(pointerPosition.X, pointerPosition.Y, true);
		if (!rayFromCamera.IsValid)
		{
			return null;
		}
		Scene scene = _inputEventsManager.SceneView.Scene;
		HitTestOptions hitTestOptions = new HitTestOptions();
		if (CustomRenderingLayer != null)
		{
			hitTestOptions.OverlayRenderingLayer = CustomRenderingLayer;
		}
		RayHitTestResult rayHitTestResult = null;
		IPointMapper result = null;
		ArrowDragHandle[] array = _axisHandles;
		foreach (ArrowDragHandle arrowHandle in array)
		{
			if (!arrowHandle.IsEnabled)
			{
				continue;
			}
			RayHitTestResult closestHitObject = scene.GetClosestHitObject(rayFromCamera, arrowHandle.Model, hitTestOptions);
			// The comparison is strict, so on equal distances the handle tested first wins, and
			// arrows are tested before planes.
			if (closestHitObject != null && (rayHitTestResult == null || rayHitTestResult.DistanceToRayOrigin > closestHitObject.DistanceToRayOrigin))
			{
				rayHitTestResult = closestHitObject;
				result = arrowHandle;
			}
		}
		PlaneDragHandle[] array2 = _planeHandles;
		foreach (PlaneDragHandle planeHandle in array2)
		{
			if (!planeHandle.IsEnabled)
			{
				continue;
			}
			RayHitTestResult closestHitObject2 = scene.GetClosestHitObject(rayFromCamera, planeHandle.Group, hitTestOptions);
			if (closestHitObject2 != null && (rayHitTestResult == null || rayHitTestResult.DistanceToRayOrigin > closestHitObject2.DistanceToRayOrigin))
			{
				rayHitTestResult = closestHitObject2;
				result = planeHandle;
			}
		}
		return result;
	}

	private bool UpdateScreenBounds()
	{
		SceneView sceneView = _inputEventsManager.SceneView;
		if (!sceneView.IsInitialized || sceneView.Camera == null)
		{
			return false;
		}
		BoundingBox worldBoundingBox = ModelMoverGroupNode.WorldBoundingBox;
		// The cached bounds are reused while the camera version, view size and the group's world
		// bounding box are all unchanged.
		if (sceneView.Camera.Version == _lastCameraVersion && sceneView.Width == _lastViewSize.Width && sceneView.Height == _lastViewSize.Height && worldBoundingBox == _lastWorldBoundingBox)
		{
			return true;
		}
		var (vector, vector2) = sceneView.BoundingBox3DTo2D(worldBoundingBox, true);
		// A NaN corner from the projection returns false without updating the cache, so the next
		// call projects again.
		if (float.IsNaN(vector.X) || float.IsNaN(vector2.X))
		{
			return false;
		}
		_screenBoundsMin = vector;
		_screenBoundsMax = vector2;
		_lastCameraVersion = sceneView.Camera.Version;
		_lastViewSize = new IntSize(sceneView.Width, sceneView.Height);
		_lastWorldBoundingBox = worldBoundingBox;
		return true;
	}

	private void UpdatePlanesVisibility()
	{
		// A plane needs both of its spanning axes shown; hiding the Y axis, for example, hides
		// both the X and Z planes.
		if (_showMovablePlanes && IsYAxisShown && IsZAxisShown)
		{
			_xPlaneHandle.Group.Visibility = SceneNodeVisibility.Visible;
			_xPlaneHandle.IsEnabled = true;
		}
		else
		{
			_xPlaneHandle.Group.Visibility = SceneNodeVisibility.Hidden;
			_xPlaneHandle.IsEnabled = false;
		}
		if (_showMovablePlanes && IsXAxisShown && IsZAxisShown)
		{
			_yPlaneHandle.Group.Visibility = SceneNodeVisibility.Visible;
			_yPlaneHandle.IsEnabled = true;
		}
		else
		{
			_yPlaneHandle.Group.Visibility = SceneNodeVisibility.Hidden;
			_yPlaneHandle.IsEnabled = false;
		}
		if (_showMovablePlanes && IsXAxisShown && IsYAxisShown)
		{
			_zPlaneHandle.Group.Visibility = SceneNodeVisibility.Visible;
			_zPlaneHandle.IsEnabled = true;
		}
		else
		{
			_zPlaneHandle.Group.Visibility = SceneNodeVisibility.Hidden;
			_zPlaneHandle.IsEnabled = false;
		}
	}

	private static float GetPlaneSize(float axisLength)
	{
		return axisLength / 3f;
	}

	private static float GetPlaneCornerExtent(float axisRadius)
	{
		return axisRadius / 2f;
	}

	protected void OnModelMoveStarted()
	{
		_modelMoveStarted?.Invoke(this, EventArgs.Empty);
	}

	protected void OnModelMoved(in Vector3 moveVector)
	{
		// PreventMove is reset before each event, so a handler's veto applies to that move only.
		_modelMovedEventArgs.PreventMove = false;
		_modelMovedEventArgs.MoveVector = moveVector;
		_modelMoved?.Invoke(this, _modelMovedEventArgs);
	}

	protected void OnModelMoveEnded()
	{
		_modelMoveEnded?.Invoke(this, EventArgs.Empty);
	}

	protected void OnAxesSelected(CoordinateAxes selectedAxis)
	{
		_axesSelected?.Invoke(this, new CoordinateAxesEventArgs(selectedAxis));
	}

	protected void OnAxesDeselected(CoordinateAxes deselectedAxis)
	{
		_axesDeselected?.Invoke(this, new CoordinateAxesEventArgs(deselectedAxis));
	}

	public void Dispose()
	{
		// Unsubscribing first stops pointer events from reaching handles that are about to be
		// disposed.
		UnsubscribeEvents();
		// The meshes, materials and textures of all handles are disposed with the group, including
		// the shared highlight material.
		ModelMoverGroupNode.DisposeWithAllChildren(disposeMeshes: true, disposeMaterials: true, disposeTextures: true);
		// Writing the field directly skips the IsEnabled setter, which would touch the handles and
		// group node just disposed.
		_isEnabled = false;
	}

	/// <summary>
	/// These static fields can be reassigned, and the short constructor reads them each time it
	/// runs.
	/// </summary>
	public static Vector3 DefaultXAxis = new Vector3(1f, 0f, 0f);

	public static Vector3 DefaultYAxis = new Vector3(0f, 1f, 0f);

	public static Vector3 DefaultZAxis = new Vector3(0f, 0f, 1f);

	public delegate void ModelMovedEventHandler(object sender, ModelMovedEventArgs e);
}
