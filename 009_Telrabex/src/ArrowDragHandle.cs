/*
 * Builds a drag handle that turns 2D pointer motion into a 3D offset along one arrow direction. It
 * either builds its own arrow mesh or wraps a given ModelNode. Push records the pointer and zeroes
 * the running offset. Each Map then projects the arrow's start and tip to the screen, measures
 * pointer motion along that screen direction, converts pixels to world units, and adds the result
 * to the offset. Reset ends the drag, and the highlight and drag flags together decide which
 * material the model shows.
 */
using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

internal class ArrowDragHandle : IPointMapper {
	private readonly ManualInputEventsManager _eventsManager;

	private readonly ArrowModelNode _arrowModelNode;

	/// <summary>
	/// Unit direction of the arrow on screen, recomputed by EnsureArrowData2D on every Map call.
	/// </summary>
	private Vector2 _arrowRayPosToPointerPosDirection2D;
	/// <summary>
	/// Projected arrow length in pixels, clamped to at least 1 because Map divides by it.
	/// </summary>
	private float _worldUnitsToPixelsMultiplier;

	/// <summary>
	/// Pointer position from the previous Push or Map; Map measures only the movement since then.
	/// </summary>
	private Vector2 _startPointPos2D;
	/// <summary>
	/// Running 3D offset that Map returns; Push sets it back to zero.
	/// </summary>
	private Vector3 _startPosition;

	private Material _arrowMaterial;
	private StandardTransform _worldTransform;
	private readonly Vector3 _arrowDirection;
	private readonly ModelNode _hitTestModelNode;

	private bool _isDragging;
	private Color3 _color;
	private float _length;

	public Vector3 ArrowDirection {
		get { return _arrowDirection; }
	}

	public ModelNode Model {
		get { return _hitTestModelNode; }
	}


	public bool IsEnabled {
		get { return _isEnabled; }
		set { _isEnabled = value; }
	}

	public bool IsHighlighted {
		get { return _isMouseOver; }

		set {
			// Unchanged values are ignored, and a disabled handle keeps both its flag and its
			// material.
			if (_isMouseOver == value || !IsEnabled)
				return;

			if (value) 
				Model.Material = _highVisibleMaterial;
			else if (!IsDragging)
				Model.Material = _arrowMaterial;

			_isMouseOver = value;
		}
	}

	public bool IsDragging {
		get { return _isDragging; }

		private set { _isDragging = value; }
	}


	public Color3 Color {
		get { return _color; }

		set {
			_color = value;

			// Only a StandardMaterial is recolored, so a wrapped model with another material type
			// keeps its look.
			if (_arrowMaterial is StandardMaterial standardMaterial)
				standardMaterial.DiffuseColor = value;
		}
	}
				
	public float Length {
		get { return _length; }
		set {
			// Only the first constructor sets _arrowModelNode, so on a wrapped model the geometry
			// setters throw.
			if (_arrowModelNode == null)
				throw new InvalidOperationException("CustomArrow3D was not created by this constructor");

			_length = value;
			// The tip is direction times length from the origin, so direction (0,1,0) and value 2
			// put it at (0,2,0).
			_arrowModelNode.EndPosition = _arrowDirection * value;
		}
	}

	public float ShaftRadius {
		get { return _arrowModelNode?.Radius ?? 0; }
		set {
			if (_arrowModelNode == null)
				throw new InvalidOperationException("CustomArrow3D was not created by this constructor");

			_arrowModelNode.Radius = value;
		}
	}

	public float HeadRadius {
		get { return _arrowModelNode?.ArrowRadius ?? 0; }
		set {
			if (_arrowModelNode == null)
				throw new InvalidOperationException("CustomArrow3D was not created by this constructor");

			_arrowModelNode.ArrowRadius = value;
		}
	}


	private bool _isEnabled = true;

	private bool _isMouseOver;

	private Material _highVisibleMaterial = StandardMaterials.Yellow;

	public Material HighlightMaterial {
		get { return _highVisibleMaterial; }

		set {
			_highVisibleMaterial = value;

			// When the handle is currently highlighted, the new material is applied at once.
			if (IsHighlighted)
				Model.Material = value;
		}
	}

	public ArrowDragHandle(ManualInputEventsManager eventsManager, Vector3 arrowDirection, float length, float radius, float arrowheadRadius, Color3 color, string name = null)
	{
		if (eventsManager == null)
			throw new ArgumentNullException(nameof(eventsManager));
                                    
		_eventsManager = eventsManager;

		_color = color;
		_length = length;

		_arrowMaterial = new StandardMaterial(color);

		_arrowModelNode = new ArrowModelNode(new Vector3(0, 0, 0), arrowDirection * length, radius, arrowheadRadius, arrowAngle: 45, segments: 8, generateTextureCoordinates: false, material: _arrowMaterial, name: name);

		_hitTestModelNode = _arrowModelNode;
		_arrowDirection = arrowDirection;
	}

	public ArrowDragHandle(ManualInputEventsManager eventsManager, ModelNode modelNode, Vector3 arrowDirection)
	{
		if (eventsManager == null)
			throw new ArgumentNullException(nameof(eventsManager));
		if (modelNode == null)
			throw new ArgumentNullException(nameof(modelNode));

		_eventsManager = eventsManager;
		_arrowDirection = arrowDirection;

		_arrowMaterial = modelNode.Material;
		_hitTestModelNode = modelNode;
		// Length is the bounding box size along the direction; size (2,5,1) with direction (0,1,0)
		// gives 5. Abs keeps the value positive for negative directions.
		_length = Math.Abs(Vector3.Dot(modelNode.GetMeshBoundingBox().GetSize(), arrowDirection));
	}
				
				
	public void SetTransform(StandardTransform worldTransform)
	{
		_worldTransform = worldTransform;
	}


	public void Push(Vector2 pointerPosition)
	{
		// The offset restarts at each press, so Map reports the displacement since Push rather
		// than an absolute position.
		_startPosition = new Vector3(0, 0, 0);
		_startPointPos2D = pointerPosition;

		IsDragging = true;
	}

	/// <summary>
	/// Called to stop dragging
	/// </summary>
	public void Reset()
	{
		IsDragging = false;

		// A pointer that is still hovering keeps the highlight material.
		if (!IsHighlighted)
			Model.Material = _arrowMaterial;
	}


	public Vector3 Map(Vector2 pointerPosition)
	{
		// If either arrow end cannot be projected, Map returns a zero vector and keeps its stored
		// state.
		if (!EnsureArrowData2D())
			return Vector3.Zero;

		// Now we take the distance moved on 2D plane and project it to moveVector from original 3D point
		// First we calculate the distance between the original screen position and new position multiplied by the moveVectorLength

		float mouseMoveLength = Vector2.Dot( (pointerPosition - _startPointPos2D), _arrowRayPosToPointerPosDirection2D) * Length / _worldUnitsToPixelsMultiplier;

		// Then we calculate the moveVector into the corrent direction and multiply it by the distance on the screen
		Vector3 moveVector = _arrowDirection;

		if (_worldTransform != null)
			moveVector = _worldTransform.TransformNormal(moveVector); // get normal in world direction (normal will be normalized)

		// Pointer movement is projected onto the screen arrow and scaled by Length over pixels.
		// For example, a 2-unit arrow spanning 100 px with a 50 px move along it gives 1 unit;
		// perpendicular motion adds nothing.
		var additionalMove = moveVector * mouseMoveLength;

		_startPosition += additionalMove;
		// Storing the new pointer makes the next call incremental while the offsets keep adding up
		// in _startPosition.
		_startPointPos2D = pointerPosition;

		return _startPosition;
	}

	private bool EnsureArrowData2D()
	{
		var sceneView = _eventsManager.SceneView;

		Vector2 arrowStart2D;
		Vector2 arrowEnd2D;

		// The start point is the matrix translation row, and the tip is the local tip position
		// transformed by the full matrix.
		if (!Model.IsWorldMatrixIdentity)
		{
			Matrix4x4 modelWorldMatrix = Model.WorldMatrix;

			var arrowStart3D = new Vector3(modelWorldMatrix.M41, modelWorldMatrix.M42, modelWorldMatrix.M43);
			var arrowEnd3D = Vector3.Transform(_arrowDirection * Length, modelWorldMatrix);

			arrowStart2D = sceneView.Point3DTo2D(arrowStart3D);
			arrowEnd2D = sceneView.Point3DTo2D(arrowEnd3D);
		}
		else
		{
			var arrowStart3D = new Vector3(0, 0, 0);
			var arrowEnd3D = _arrowDirection * Length;

			arrowStart2D = sceneView.Point3DTo2D(arrowStart3D);
			arrowEnd2D = sceneView.Point3DTo2D(arrowEnd3D);
		}

		if (float.IsNaN(arrowStart2D.X) || float.IsNaN(arrowEnd2D.X))
			return false;

		// Calculate the distance between 3D start and end position in 2D - this will be the length N pixels (2D measure)
		var arrowDirection2D = arrowEnd2D - arrowStart2D;

		float arrow2DLength = arrowDirection2D.Length();

		// normalize the direction
		_arrowRayPosToPointerPosDirection2D = arrowDirection2D / arrow2DLength;
		_worldUnitsToPixelsMultiplier = Math.Max(1, arrow2DLength); // we are using Length / worldUnitsToPixelsMultiplier that is Length / pixels => units / pixels
																	// so we must make sure that worldUnitsToPixelsMultiplier is never 0

		return true;
	}
}
