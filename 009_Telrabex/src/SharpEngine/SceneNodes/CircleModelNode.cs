using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;


/// <summary>
/// CircleModelNode represents a (filled) 3D circle with optional inner radius.
/// It is created by using SharpEngine.
/// </summary>
/// <remarks>
/// <para>
/// The position of the circle can be specified with <see cref="CenterPosition"/>.
/// The surface direction (where the circle is visible from) is specified with <see cref="Normal"/>.
/// </para>
/// <para>
/// To create standard rectangle between two points (in XZ plane) use <see cref="CreateRectangle(System.Numerics.Vector3, System.Numerics.Vector2, float)"/>.
/// </para>
/// </remarks>
public class CircleModelNode : ModelNode
{
    /// <summary>
    /// The defaults give a circle facing +Z whose texture up is +Y, used until Normal and
    /// UpDirection are set.
    /// </summary>
    private Vector3 _normal = Vector3.UnitZ;
    private Vector3 _upDirection = Vector3.UnitY;
    private Vector3 _centerPosition;
    private float _startAngle;
    private float _heightScaleFactor = 1f;
    private float _radius;
    private float _innerRadius;
    private int _segments = 30;
    private CircleTextureMappingTypes _textureMappingType;

    /// <summary>
    /// Gets or sets the center position of the circle
    /// </summary>
    /// <remarks>Use <see cref="Normal"/> to define the surface direction and <see cref="UpDirection"/> to define the up-direction (for circle texture mapping)</remarks>
    public Vector3 CenterPosition
    {
        get { return _centerPosition; }
        set
        {
            // Assigning the value already held returns early, so it raises no change notification
            // and causes no mesh rebuild.
            if (value == _centerPosition)
                return;
            
            _centerPosition = value;
            // This only marks the mesh dirty. The geometry is rebuilt in UpdateMesh, not in this
            // setter, so several property changes in a row can share one rebuild.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the normal of the circle
    /// </summary>
    /// <remarks>Normal defines the direction of the surface.</remarks>
    public Vector3 Normal
    {
        get { return _normal; }
        set
        {
            if (value == _normal)
                return;

            _normal = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the up direction of the circle
    /// </summary>
    /// <remarks>Up-direction is used for calculating the texture mapping with the <see cref="TextureMappingType"/> value</remarks>
    public Vector3 UpDirection
    {
        get { return _upDirection; }
        set
        {
            if (value == _upDirection)
                return;

            _upDirection = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the circle start angle (0 to 360)
    /// </summary>
    /// <remarks><see cref="StartAngle"/> can be used to define the start angle of the circle. It is usually used to rotate square so it fits better the texture.</remarks>
    public float StartAngle 
    { 
        get { return _startAngle; }
        set
        {
            // Float angles are compared with MathUtils.IsSame here, unlike Radius and InnerRadius,
            // which use exact ==.
            if (MathUtils.IsSame(value, _startAngle))
                return;

            _startAngle = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the height scale factor
    /// </summary>
    /// <remarks>HeightScaleFactor scales circle height. Setting it to value 1 creates circle where width and height are same, while values greater than 1 make it taller (like ellipse) and values smaller than 1 make it shorter.</remarks>
    public float HeightScaleFactor 
    { 
        get { return _heightScaleFactor; }
        set
        {
            // HeightScaleFactor is compared with MathUtils.IsSame, like StartAngle.
            if (MathUtils.IsSame(value, _heightScaleFactor))
                return;
            
            _heightScaleFactor = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the circle radius
    /// </summary>
    public float Radius 
    {
        get { return _radius; }
        set
        {
            if (value == _radius)
                return;

            _radius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the circle inner radius (use 0 for circle without hole)
    /// </summary>
    public float InnerRadius 
    { 
        get { return _innerRadius; }
        set
        {
            if (value == _innerRadius)
                return;

            _innerRadius = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the circle sides count (minimum 3)
    /// </summary>
    public int Segments 
    { 
        get { return _segments; }
        set
        {
            if (value == _segments)
                return;

            // The minimum of 3 is checked before the field is written. The check is skipped when
            // the value equals the current one.
            CheckIfNotSmallerThan(value, 3, "Segments");
            _segments = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the circle texture mapping type
    /// </summary>
    /// <remarks>
    /// <para>
    /// If <see cref="CircleTextureMappingTypes.Uniform"/> is used, the texture is mapped uniformly to the whole circle surface.
    /// If <see cref="CircleTextureMappingTypes.Polar"/> is used, the texture is mapped in the shape of circle.
    /// </para>
    /// <para>
    /// Use <see cref="UpDirection"/> to specify the direction of up-vector (for correctly mapping the texture on the surface).
    /// </para>
    /// </remarks>
    public CircleTextureMappingTypes TextureMappingType 
    { 
        get { return _textureMappingType; }
        set
        {
            if (value == _textureMappingType)
                return;

            _textureMappingType = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// Constructor
    /// </summary>
    public CircleModelNode() : base((string?)null)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">optional name</param>
    public CircleModelNode(string name) : base(name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="material">model material</param>
    /// <param name="name">optional name</param>
    public CircleModelNode(Material material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="centerPosition">position of the circle center</param>
    /// <param name="normal">normal of the circle</param>
    /// <param name="upDirection">up direction of the circle</param>
    /// <param name="radius">circle radius</param>
    /// <param name="segments">circle sides count (minimum 3)</param>
    /// <param name="name">optional name</param>
    public CircleModelNode(Vector3 centerPosition, Vector3 normal, Vector3 upDirection, float radius, int segments = 30, string? name = null) 
        : base(name)
    {
        _centerPosition = centerPosition;
        _normal = normal;
        _upDirection = upDirection;
        _radius = radius;
        _segments = segments;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="centerPosition">position of the circle center</param>
    /// <param name="normal">normal of the circle</param>
    /// <param name="upDirection">up direction of the circle</param>
    /// <param name="radius">circle radius</param>
    /// <param name="segments">circle sides count (minimum 3)</param>
    /// <param name="material">model material</param>
    /// <param name="name">optional name</param>
    public CircleModelNode(Vector3 centerPosition, Vector3 normal, Vector3 upDirection, float radius, int segments, Material material, string? name = null) 
        : base(material, name)
    {
        _centerPosition = centerPosition;
        _normal = normal;
        _upDirection = upDirection;
        _radius = radius;
        _segments = segments;
    }


    /// <summary>
    /// Recreate circle to a rectangle (in XZ plane) defined with a center position and size (width and height).
    /// </summary>
    /// <remarks>
    /// If <paramref name="innerSizeFactor"/> is greater than 0, the size of inner size is multiplied by inner size factor.
    /// <paramref name="innerSizeFactor"/> should be in the range (0, 1), when value 1 would mean that the inner rectangle would be same as outer and value 0 would mean no inner rectangle.
    /// </remarks>
    /// <param name="centerPosition">rectangle center position</param>
    /// <param name="size">rectangle width and height</param>
    /// <param name="innerSizeFactor">when greater than zero (and less than 1), inner rectangle is created with size multiplied by this value</param>
    public void CreateRectangle(Vector3 centerPosition, Vector2 size, float innerSizeFactor = 0)
    {
        _centerPosition = centerPosition;

        // To create square from circle we need to first create a circle with radius equal to square diagonal radius (this is done with multiplying the size by SQRT 2). We can then set StartAngle to 45 degrees to get a circle whose size is equal to square.
        _radius = size.X * MathF.Sqrt(2) * 0.5f;

        // Only a factor strictly between 0 and 1 makes a hole. A factor of 0, 1, a negative value
        // or anything above 1 gives a solid rectangle.
        if (innerSizeFactor > 0f && innerSizeFactor < 1f)
            _innerRadius = _radius * innerSizeFactor;
        else
            _innerRadius = 0;

        // Height comes from scaling the circle, so the result is size.Y / size.X. A zero width
        // makes this division infinite, or NaN when the height is also zero.
        _heightScaleFactor = size.Y / size.X;
        // Four segments starting at 45 degrees put the vertices on the corners instead of on the
        // edge midpoints.
        _segments = 4;
        _startAngle = 45;
        
        // The fields are written directly rather than through the setters. The whole reshape
        // raises one notification, and the Segments check is bypassed.
        NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        Update();
    }

    /// <summary>
    /// Recreate this circle model node to be like a rectangle in the specified position.
    /// </summary>
    /// <param name="position">position of center, left-bottom or similar</param>
    /// <param name="positionType">defines where <paramref name="position"/> defines center, left-bottom or similar</param>
    /// <param name="size">rectangle size (width and height)</param>
    /// <param name="innerSizeFactor">when greater than zero (and less than 1), inner rectangle is created with size multiplied by this value</param>
    /// <param name="widthDirection">rectangle width direction (default is x-axis)</param>
    /// <param name="heightDirection">rectangle height direction (default is y-axis)</param>
    public void CreateRectangle(Vector3 position, PositionTypes positionType, Vector2 size, float innerSizeFactor, Vector3 widthDirection, Vector3 heightDirection)
    {
        // This converts the anchor given by positionType (for example left-bottom) into the center
        // that the other overload expects.
        var centerPosition = MathUtils.GetCenterPosition(position, positionType, widthDirection, heightDirection, size);
        
        // Worked example: width +X and height +Y give a normal of +Z. Parallel directions give a
        // zero cross product, which normalizes to NaN. UpdateMesh then clears the mesh through its
        // finiteness check.
        _normal = Vector3.Normalize(Vector3.Cross(widthDirection, heightDirection));
        // The texture up direction follows the rectangle height direction, so the texture is not
        // rotated relative to the rectangle.
        _upDirection = heightDirection;
        
        // Normal and up are set before this call, so the mesh built from it uses the new
        // orientation.
        CreateRectangle(centerPosition, size, innerSizeFactor);
    }

    /// <inheritdoc />
    protected override void UpdateMesh()
    {
        // Only the vectors are tested. A non-finite center, normal or up direction produces an
        // empty mesh instead of a call into MeshFactory.
        if (!MathUtils.IsFinite(_centerPosition) || !MathUtils.IsFinite(_normal) || !MathUtils.IsFinite(_upDirection))
        {
            ClearMesh(notifyChange: true);
            return;
        }

        StandardMesh circleMesh;
        // A node named "Disk" produces a mesh named "Disk-mesh". A null or empty Name leaves the
        // mesh unnamed.
        var basicMeshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";

        // Any positive inner radius selects the ring overload, which takes the inner radius before
        // the outer one. Zero or a negative value gives a full disk.
        if (_innerRadius > 0)
            circleMesh = MeshFactory.CreateCircleMesh(_centerPosition, _normal, _upDirection, _innerRadius, _radius, _segments, _textureMappingType, _startAngle, _heightScaleFactor, name: basicMeshName);
        else
            circleMesh = MeshFactory.CreateCircleMesh(_centerPosition, _normal, _upDirection, _radius, _segments, _textureMappingType, _startAngle, _heightScaleFactor, name: basicMeshName);


        // The mesh is kept in both local and GPU memory.
        SetMesh(circleMesh,
            isMeshCreatedHere: true,
            meshTransform: null,
            notifyChange: true,
            clearMeshDirtyFlag: true);
    }
}
