using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

internal class PlaneDragHandle : IPointMapper {
	private readonly ManualInputEventsManager _eventsManager;

	// Used to detect hits
	private readonly PlaneModelNode _hitTestDiscModelNode;
	private readonly MeshModelNode _rodModelNode;
	private readonly StandardMaterial _rodMaterial;
	private readonly StandardMaterial _hitTestDiscMaterial;

	private Vector3 _lastIntersection;

	private StandardTransform _worldTransform;

	private readonly GroupNode _hitTestGroupNode;

	/// <summary>
	/// GroupNode that contains both nodes
	/// </summary>
	public GroupNode Group
	{
		get { return _hitTestGroupNode; }
	}

	private Vector3 _axisU;

	/// <summary>
	/// Gets the normalized first axis of the plane
	/// </summary>
	public Vector3 AxisU
	{
		get { return _axisU; }
		private set { _axisU = value; }
	}

	private Vector3 _axisV;

	/// <summary>
	/// Gets the normalized second axis of the plane
	/// </summary>
	public Vector3 AxisV
	{
		get { return _axisV; }
		private set { _axisV = value; }
	}

	private Vector3 _normal;

	/// <summary>
	/// Gets the normal of the plane (cross product of AxisU and AxisV)
	/// </summary>
	public Vector3 Normal
	{
		get { return _normal; }
		private set { _normal = value; }
	}


	// The number of segments for the rod
	public int TubeSegments = 6;

	private bool _isEnabled = true;

	/// <summary>
	/// Gets or sets a value that indicates if the user can drag that bar.
	/// </summary>
	public bool IsEnabled
	{
		get { return _isEnabled; }
		set { _isEnabled = value; }
	}


	private bool _isMouseOver;

	/// <summary>
	/// Gets or sets a value that indicates if the mouse pointer is currently over the bar.
	/// If yes, the bar is painted with the HighlightMaterial.
	/// If not, the plane and the rod are painted with their own materials.
	/// </summary>
	public bool IsHighlighted
	{
		get { return _isMouseOver; }
		set
		{
			if (_isMouseOver == value || !IsEnabled)
				return;

			if (value) 
				// set high visiblity material to both
				SetMaterials(_highVisibleMaterial);
			else if (!IsDragging) 
				SetMaterials(null);

			_isMouseOver = value;
		}
	}


	private bool _isDragging;

	/// <summary>
	/// Gets a value that indicates if the bar is currently dragged.
	/// </summary>
	public bool IsDragging
	{
		get { return _isDragging; }
		private set { _isDragging = value; }
	}


	private Color3 _color;

	/// <summary>
	/// Gets or sets the color of the rod (line) of this bar
	/// </summary>
	public Color3 Color
	{
		get { return _color; }
		set
		{
			_color = value;

			_rodMaterial.DiffuseColor = value;
		}
	}

	private readonly float _length;

	/// <summary>
	/// Gets the length of the rod
	/// </summary>
	public float Length
	{
		get { return _length; }
	}

	private readonly float _tubeRadius;

	/// <summary>
	/// Gets the thickness of the rod
	/// </summary>
	public float TubeRadius
	{
		get { return _tubeRadius; }
	}


	private float _rodOpacity = 0.5f;

	/// <summary>
	/// Gets or sets the opacity of the plane
	/// 
	/// Default value is 0.5
	/// </summary>
	public float Opacity
	{
		get { return _rodOpacity; }
		set
		{
			_rodOpacity = value;
			_hitTestDiscMaterial.Opacity = value;
		}
	}


	private Material _highVisibleMaterial = StandardMaterials.Yellow;

	/// <summary>
	/// Gets or sets the Material that is used to paint this bar when mouse is over it.
	/// The default value is YellowMaterial
	/// </summary>
	public Material HighlightMaterial
	{
		get { return _highVisibleMaterial; }
		set
		{
			_highVisibleMaterial = value;

			if (IsHighlighted)
			{
				_hitTestDiscModelNode.Material = value;
				_rodModelNode.Material = value;
			}
		}
	}

	public PlaneDragHandle(
		ManualInputEventsManager eventsManager,
		Vector3 axisU,
		Vector3 axisV,
		float length,
		float tubeRadius,
		Color3 color,
		string name = null)
	{
		ArgumentNullException.ThrowIfNull(eventsManager);
		_eventsManager = eventsManager;

		_color = color;
		_length = length;
		_tubeRadius = tubeRadius;

		axisU = Vector3.Normalize(axisU);
		axisV = Vector3.Normalize(axisV);

		AxisU = axisU;
		AxisV = axisV;

		var normal = Vector3.Cross(axisU, axisV);

		Normal = normal;

		if (name == null)
			name = "RotationBar";

		var rodMesh0 = MeshFactory.CreateTubeLineMesh(
			startPosition: new Vector3(axisU.X * length, axisU.Y * length, axisU.Z * length),
			endPosition: new Vector3((axisU.X + axisV.X) * length, (axisU.Y + axisV.Y) * length, (axisU.Z + axisV.Z) * length),
			radius: tubeRadius, segments: TubeSegments, generateTextureCoordinates: false, isStartPositionClosed: true, isEndPositionClosed: true);

		var rodMesh1 = MeshFactory.CreateTubeLineMesh(
			startPosition: new Vector3(axisV.X * length, axisV.Y * length, axisV.Z * length),
			endPosition: new Vector3((axisU.X + axisV.X) * length, (axisU.Y + axisV.Y) * length, (axisU.Z + axisV.Z) * length),
			radius: tubeRadius, segments: TubeSegments, generateTextureCoordinates: false, isStartPositionClosed: true, isEndPositionClosed: true);
		
		var rodMesh2 = MeshUtils.CombineMeshes(rodMesh0, rodMesh1);

		_rodMaterial = new StandardMaterial(color);
		_rodModelNode = new MeshModelNode(rodMesh2, _rodMaterial, name + ".rod");

		_hitTestDiscMaterial = new StandardMaterial(color) { Opacity = Opacity };

		float halfPlaneSize = Length / 2f;

		_hitTestDiscModelNode = new PlaneModelNode(new Vector3((axisU.X + axisV.X) * halfPlaneSize, (axisU.Y + axisV.Y) * halfPlaneSize, (axisU.Z + axisV.Z) * halfPlaneSize),
													new Vector2(Length, Length),
													normal,
													axisV,
													name + ".disc")
		{
			UseSharedPlaneMesh = false
		};
		_hitTestDiscModelNode.Material = _hitTestDiscMaterial;
		_hitTestDiscModelNode.BackMaterial = _hitTestDiscMaterial;

		_hitTestGroupNode = new GroupNode(name);
		Group.Add(_rodModelNode);
		Group.Add(_hitTestDiscModelNode);
	}

	public void SetTransform(StandardTransform worldTransform)
	{
		_worldTransform = worldTransform;
	}

	public void Push(Vector2 pointerPosition)
	{
		if (!GetIntersectionWithDisc(pointerPosition, out _lastIntersection))
			return;

		IsDragging = true;
	}

	/// <summary>
	/// Called to stop dragging
	/// </summary>
	public void Reset()
	{
		IsDragging = false;

		if (!IsHighlighted) 
			SetMaterials(null); // set default materials based on the part
	}

	public Vector3 Map(Vector2 pointerPosition)
	{
		if (!GetIntersectionWithDisc(pointerPosition, out var intersectionPoint))
			return Vector3.Zero;

		Vector3 addVector = intersectionPoint - _lastIntersection;

		return addVector;
	}

	private bool GetIntersectionWithDisc(Vector2 pointerPosition, out Vector3 intersectionPoint)
	{
		Ray cameraRay = _eventsManager.SceneView.GetRayFromCamera(pointerPosition.X, pointerPosition.Y, true);

		Vector3 planePosition;
		if (!_hitTestDiscModelNode.IsWorldMatrixIdentity)
			planePosition = new Vector3(_hitTestDiscModelNode.WorldMatrix.M41, _hitTestDiscModelNode.WorldMatrix.M42, _hitTestDiscModelNode.WorldMatrix.M43);
		else
			planePosition = new Vector3();

		Vector3 localPlaneNormal = Normal; // to make it not readonly
		if (_worldTransform != null)
			localPlaneNormal = _worldTransform.TransformNormal(localPlaneNormal);

		return MathUtils.RayPlaneIntersection(cameraRay.Position, cameraRay.Direction,
											  planePosition, localPlaneNormal,
											  out intersectionPoint);
	}

	/// <summary>
	/// Sets both hit test materials to provided material or to different materials if material is null
	/// </summary>
	/// <param name="material">Material or null</param>
	private void SetMaterials(Material material)
	{
		if (material != null)
		{
			_hitTestDiscModelNode.Material = material;
			_hitTestDiscModelNode.BackMaterial = material;
			_rodModelNode.Material = material;
		}
		else
		{
			_hitTestDiscModelNode.Material = _hitTestDiscMaterial;
			_hitTestDiscModelNode.BackMaterial = _hitTestDiscMaterial;
			_rodModelNode.Material = _rodMaterial;
		}
	}
}
