/*
 * Turns a mouse drag into a rotation angle in degrees about the handle's axis, drawn as a tube
 * mesh. Push casts a camera ray through the mouse onto a plane that passes through the handle's
 * world origin and has the world-space axis as its normal, and stores the unit direction from that
 * origin to the hit point. Map repeats the hit test and measures the signed angle from that stored
 * direction. Push must run before Map, since Map reads the start direction and the world axis that
 * Push sets. Highlighting swaps the mesh material, and Reset ends the drag.
 */
using System.Numerics;

using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;

/// <summary>
/// Handle that converts mouse movement into a rotation angle (in degrees) around its axis.
/// </summary>
internal class RotationHandle : IPointMapper
{
    /// <summary>
    /// Supplies the SceneView that Get3DPosition uses to build camera rays.
    /// </summary>
    private readonly ManualInputEventsManager _manualInputEventsManager;

    /// <summary>
    /// Local-space axis; Map reads its components to decide which rotation component receives the
    /// angle.
    /// </summary>
    public readonly Vector3 axis;

    private Vector3 _startDirection;
    /// <summary>
    /// World-space axis set only in Push; both Get3DPosition and Map use it as the plane normal, so
    /// it stays fixed for the whole drag.
    /// </summary>
    private Vector3 _rotationAxis3D;
    private StandardTransform _rotateTransform;

    private readonly StandardMaterial _defaultMaterial;
    private readonly MeshModelNode _rotationModel;

    private bool _isDragging;
    private bool _isHighlighted;
    private Color3 _color;

    private bool _isEnabled = true;
    private Material _highlightMaterial = StandardMaterials.Yellow;


    public MeshModelNode MeshNode => _rotationModel;

    public bool IsDragging
    {
        get => _isDragging;
        private set => _isDragging = value;
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    public bool IsHighlighted
    {
        get => _isHighlighted;
        set
        {
            // Changes are ignored while the handle is disabled, and repeated values are ignored.
            if (_isHighlighted == value || !IsEnabled)
                return;

            // While dragging, clearing the highlight keeps the highlight material; Reset restores
            // the default material afterwards.
            if (value)
                MeshNode.Material = _highlightMaterial;
            else if (!IsDragging)
                MeshNode.Material = _defaultMaterial;

            _isHighlighted = value;
        }
    }

    public Color3 Color
    {
        get => _color;
        set
        {
            _color = value;
            _defaultMaterial.DiffuseColor = value;
        }
    }

    public Material HighlightMaterial
    {
        get => _highlightMaterial;
        set
        {
            _highlightMaterial = value;
            if (IsHighlighted)
                MeshNode.Material = value;
        }
    }


    public RotationHandle(ManualInputEventsManager manualInputEventsManager, Vector3 rotationAxis,
                          float innerRadius, float outerRadius, float height, int segments, Color3 color, string? name = null)
    {
       if (manualInputEventsManager == null)
          throw new ArgumentNullException(nameof(manualInputEventsManager));
        
        _manualInputEventsManager = manualInputEventsManager;
        axis = rotationAxis;
        _color = color;

        // The tube is centered on the local origin, which is why the world translation is used as
        // the pivot.
        var tubeMesh = MeshFactory.CreateTubeMesh(new Vector3(0,0,0), rotationAxis, outerRadius, innerRadius, height, segments);

        _defaultMaterial = new StandardMaterial(color);
        _rotationModel = new MeshModelNode(tubeMesh, _defaultMaterial, name);
    }


    public void SetTransform(StandardTransform rotateTransform)
    {
        _rotateTransform = rotateTransform;
    }

    public void Push(Vector2 mousePosition)
    {
        Vector3 position;
        // M41, M42 and M43 hold the translation row of a Matrix4x4, which is the handle origin in
        // world space.
        if (!MeshNode.IsWorldMatrixIdentity)
        {
            position = new Vector3(MeshNode.WorldMatrix.M41, MeshNode.WorldMatrix.M42, MeshNode.WorldMatrix.M43);
            _rotationAxis3D = Vector3.TransformNormal(axis, MeshNode.WorldMatrix);
        }
        else
        {
            position = new Vector3(0, 0, 0);
            _rotationAxis3D = axis;
        }

        // If the ray misses the plane, for example when it runs parallel to it, IsDragging stays
        // false and no start direction is recorded.
        if (!Get3DPosition(mousePosition, position, out var mouseClickPositionIn3D))
            return;
     
        _startDirection = mouseClickPositionIn3D - position;
        // normalize it
        _startDirection = Vector3.Normalize(_startDirection);

        IsDragging = true;
    }

    public void Reset()
    {
        IsDragging = false;

        if (!IsHighlighted)
            MeshNode.Material = _defaultMaterial;
    }

    public Vector3 Map(Vector2 mousePosition)
    {
        Vector3 position;
        if (!MeshNode.IsWorldMatrixIdentity)
            position = new Vector3(MeshNode.WorldMatrix.M41, MeshNode.WorldMatrix.M42, MeshNode.WorldMatrix.M43);
        else
            position = new Vector3(0, 0, 0);

        // Returns a zero rotation when the ray cannot hit the plane.
        if (!Get3DPosition(mousePosition, position, out var mousePositionIn3D))
            return Vector3.Zero;

       
        var direction = Vector3.Normalize(mousePositionIn3D - position);
        // Clamping keeps Acos from returning NaN when rounding pushes the dot product just past
        // ±1; the result lies between 0 and π.
        var angle = MathF.Acos(Math.Clamp(Vector3.Dot(direction, _startDirection), -1f, 1f));

        // The cross product projected on the axis gives the sign. For axis (0,0,1), a start
        // direction of (1,0,0) and a current direction of (0,1,0), the cross product is (0,0,-1)
        // and the dot product is -1, so the angle stays at +90 degrees.
        if (Vector3.Dot(Vector3.Cross(direction, _startDirection), _rotationAxis3D) > 0)
            angle = -angle;

        angle *= 57.295776f; // radians to degrees


        Vector3 rotateVector;
        // When one axis component exceeds 0.5 in magnitude, the angle goes into only that
        // component; for a diagonal axis, the axis is scaled by the angle instead.
        if (Math.Abs(axis.X) > 0.5)
            rotateVector = new Vector3(angle, 0, 0);
        else if (Math.Abs(axis.Y) > 0.5)
            rotateVector = new Vector3(0, angle, 0);
        else if (Math.Abs(axis.Z) > 0.5)
            rotateVector = new Vector3(0, 0, angle);
        else
            rotateVector = axis * angle;

        return rotateVector;
    }


    /// <summary>
    /// Method that is used to calculate the position in 3D on the plane that goes through the provided position and has the handle's axis in world space as its normal.
    /// The method uses SceneView.GetRayFromCamera to get a ray from the provided mouse position and then calls MathUtils.RayPlaneIntersection to get the position.
    /// </summary>
    /// <param name="positionIn2D">mouse position in 2D</param>
    /// <param name="position">3D position on the plane</param>
    /// <param name="positionIn3D">intersection of the ray and the plane</param>
    /// <returns>true if the position was calculated or false if there was some error</returns>
    private bool Get3DPosition(Vector2 positionIn2D, Vector3 position, out Vector3 positionIn3D)
    {
        var ray = _manualInputEventsManager.SceneView.GetRayFromCamera(positionIn2D.X, positionIn2D.Y, true);

        return MathUtils.RayPlaneIntersection(in ray.Position, in ray.Direction, in position, in _rotationAxis3D, out positionIn3D);
    }
}
