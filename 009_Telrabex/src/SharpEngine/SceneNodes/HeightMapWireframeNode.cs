using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Defined a scene node that represent a wireframe on a height map.
/// <para>
/// The height map is defined by the <see cref="HeightData"/> two-dimensional array and
/// <see cref="CenterPosition"/> and <see cref="Size"/> that are defined just like for the <see cref="HeightMapSurfaceNode"/>.
/// </para>
/// </summary>
public class HeightMapWireframeNode : LineBaseNode
{
    /// <summary>
    /// Point buffer for the line mesh. It is kept between updates and reallocated only when the
    /// needed point count changes.
    /// </summary>
    private Vector3[]? _wireframePoints;

    private HeightMapSurfaceNode? _parentSurfaceNode;

    /// <summary>
    /// Gets or sets the parent <see cref="HeightMapSurfaceNode"/>
    /// </summary>
    public HeightMapSurfaceNode? ParentSurfaceNode
    {
        get => _parentSurfaceNode;
        private set => _parentSurfaceNode = value;
    }

    private Vector3    _centerPosition = new Vector3(0, 0, 0);

    /// <summary>
    /// The center position of the height map (relative to the <see cref="SceneNode.Transform"/>).
    /// </summary>
    public Vector3 CenterPosition
    {
        // With a parent, the parent's value is returned and the local field is ignored.
        get => _parentSurfaceNode != null ? _parentSurfaceNode.CenterPosition : _centerPosition;
        set
        {
            // The comparison is against the local field and runs before CheckIfCanSetValue.
            // Assigning a value equal to the stored field returns without throwing even when a
            // parent is set.
            if (_centerPosition == value)
                return;

            CheckIfCanSetValue(nameof(CenterPosition));

            _centerPosition = value;
            UpdateLocalBoundingBox();
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private Vector3 _size = new Vector3(1, 1, 1);

    /// <summary>
    /// The size of the height map along X, Y and Z axis.
    /// </summary>
    public Vector3 Size
    {
        get => _parentSurfaceNode != null ? _parentSurfaceNode.Size : _size;
        set
        {
            if (_size == value)
                return;

            CheckIfCanSetValue(nameof(Size));

            CheckIfPositiveOrZero(value, nameof(Size));

            _size = value;
            UpdateLocalBoundingBox();
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    private float[,]? _heightData;

    /// <summary>
    /// A two-dimensional array that defines the shape of the height map.
    /// The first index of the array goes along the X axis and the second index goes along the Z axis;
    /// the values define the heights along the Y axis.
    /// </summary>
    public float[,]? HeightData
    {
        get => _parentSurfaceNode != null ? _parentSurfaceNode.HeightData : _heightData;
        set
        {
            if (_heightData == value)
                return;

            CheckIfCanSetValue(nameof(HeightData));

            _heightData = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Added to every height in the same units as Size. It also widens the bounding box.
    /// </summary>
    private float _wireframeOffset = 0.001f;

    /// <summary>
    /// Gets or sets the wireframe offset relative to the height map.
    /// </summary>
    public float WireframeOffset
    {
        get => _wireframeOffset;
        set
        {
            if (_wireframeOffset == value)
                return;

            _wireframeOffset = value;
            UpdateLocalBoundingBox();
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Every Nth row along Z is drawn as a line along X, and 1 draws every row. The value is used
    /// as a loop step and as a divisor.
    /// </summary>
    private int _horizontalLineFrequency = 1;
    /// <summary>
    /// Gets or sets the horizontal line frequency.Set this property to higher value if you want to draw wireframe with lower
    /// resolution then provided by HeightData.
    /// The default value is 1.
    /// </summary>
    public int HorizontalLineFrequency
    {
        get => _horizontalLineFrequency;
        set
        {
            if (_horizontalLineFrequency == value)
                return;

            CheckIfNonZeroPositive((float)value, nameof(HorizontalLineFrequency));

            _horizontalLineFrequency = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Every Nth column along X is drawn as a line along Z.
    /// </summary>
    private int _verticalLineFrequency = 1;
    /// <summary>
    /// Gets or sets the vertical line frequency.Set this property to higher value if you want to draw wireframe with lower
    /// resolution then provided by HeightData.
    /// The default value is 1.
    /// </summary>
    public int VerticalLineFrequency
    {
        get => _verticalLineFrequency;
        set
        {
            if (_verticalLineFrequency == value)
                return;

            CheckIfNonZeroPositive((float)value, nameof(VerticalLineFrequency));

            _verticalLineFrequency = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapWireframeNode"/> class with specified name.
    /// </summary>
    /// <param name="name">Name of the node (optional).</param>
    public HeightMapWireframeNode(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapWireframeNode"/> class.
    /// </summary>
    /// <param name="parentSurfaceNode">
    /// The <see cref="HeightMapSurfaceNode"/> for which the wireframe will be shown.
    /// </param>
    /// <param name="name">Name of the node (optional).</param>
    public HeightMapWireframeNode(HeightMapSurfaceNode parentSurfaceNode, string? name = null)
        : base(name ?? (string.IsNullOrEmpty(parentSurfaceNode.Name) ? null : parentSurfaceNode.Name + "-wireframe"))
    {
        // From here on the getters read the parent, and setting CenterPosition, Size or HeightData
        // throws.
        ParentSurfaceNode = parentSurfaceNode;
        // Registration makes the parent call UpdateWireframeMesh when its center, size or height
        // data change. Dispose unregisters.
        parentSurfaceNode.AddDependentNode(this);

        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapWireframeNode"/> class.
    /// </summary>
    /// <param name="parentSurfaceNode">
    /// The <see cref="HeightMapSurfaceNode"/> for which the wireframe will be shown.
    /// </param>
    /// <param name="horizontalLineFrequency">Specifies the horizontal line frequency.Set this value to higher value if you want to draw wireframe with lower resolution then provided by HeightData.</param>
    /// <param name="verticalLineFrequency">Specifies the vertical line frequency.Set this value to higher value if you want to draw wireframe with lower resolution then provided by HeightData.</param>
    /// <param name="wireframeOffset">Specifies the wireframe offset relative to the height map.</param>
    /// <param name="name">Name of the node (optional).</param>
    public HeightMapWireframeNode(HeightMapSurfaceNode parentSurfaceNode, int horizontalLineFrequency = 1, int verticalLineFrequency = 1, float wireframeOffset = 0.001f, string? name = null)
        : this(parentSurfaceNode.CenterPosition, parentSurfaceNode.Size, parentSurfaceNode.HeightData, horizontalLineFrequency, verticalLineFrequency, wireframeOffset, name ?? (string.IsNullOrEmpty(parentSurfaceNode.Name) ? null : parentSurfaceNode.Name + "-wireframe"))
    {
        // this() copies the parent's values into local fields, but once the parent is set the
        // getters return the parent's values instead.
        ParentSurfaceNode = parentSurfaceNode;
        parentSurfaceNode.AddDependentNode(this);

        UpdateLocalBoundingBox();
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapWireframeNode"/> class.
    /// </summary>
    /// <param name="centerPosition">The center position of the height map (relative to the <see cref="SceneNode.Transform"/>).</param>
    /// <param name="size">The size of the height map along X, Y and Z axis.</param>
    /// <param name="heightData">A two-dimensional array that defines the shape of the height map (<see cref="HeightData"/>).</param>
    /// <param name="horizontalLineFrequency">Specifies the horizontal line frequency.Set this value to higher value if you want to draw wireframe with lower resolution then provided by HeightData.</param>
    /// <param name="verticalLineFrequency">Specifies the vertical line frequency.Set this value to higher value if you want to draw wireframe with lower resolution then provided by HeightData.</param>
    /// <param name="wireframeOffset">Specifies the wireframe offset relative to the height map.</param>
    /// <param name="name">Name of the node (optional).</param>
    public HeightMapWireframeNode(Vector3 centerPosition,
                                  Vector3 size,
                                  float[,]? heightData = null,
                                  int horizontalLineFrequency = 1,
                                  int verticalLineFrequency = 1,
                                  float wireframeOffset = 0.001f,
                                  string? name = null)
        : base(name)
    {
        CheckIfNonZeroPositive((float)horizontalLineFrequency, nameof(horizontalLineFrequency));
        CheckIfNonZeroPositive((float)verticalLineFrequency, nameof(verticalLineFrequency));

        _centerPosition        = centerPosition;
        _size                  = size;
        _heightData            = heightData;
        _horizontalLineFrequency = horizontalLineFrequency;
        _verticalLineFrequency = verticalLineFrequency;
        _wireframeOffset       = wireframeOffset;

        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Called so that derived scene node class can update the data.
    /// </summary>
    protected override void OnUpdate()
    {
        // Rebuilds on this node's own MeshDirty flag. Changes of a parent reach this node through
        // UpdateWireframeMesh.
        if ((DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0)
            UpdateWireframeMesh();
    }

    /// <summary>
    /// Called by <see cref="HeightMapSurfaceNode"/> when the data for this <see cref="HeightMapWireframeNode"/> is changed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal void UpdateWireframeMesh()
    {
        var isReset = false;

        // Read once through the getters, so the parent's values are used when a parent is set.
        var heightData = HeightData;
        var centerPosition = CenterPosition;
        var size = Size;

        if (heightData == null)
        {
            // Create wireframe for a plane

            if (_wireframePoints == null || _wireframePoints.Length != 8)
            {
                _wireframePoints = new Vector3[8];
                isReset = true;
            }

            // 0: Bottom left
            // 1: Bottom right
            // 2: Repeat point 1
            // 3: Top right
            // 4: Repeat point 3
            // 5: Top left
            // 6: Repeat point 5
            // 7: Repeat point 0

            var xMove = size.X * 0.5f * new Vector3(1, 0, 0);
            var zMove = size.Z * 0.5f * new Vector3(0, 0, 1);

            _wireframePoints[0] = centerPosition - xMove - zMove; // Bottom left
            _wireframePoints[1] = centerPosition + xMove - zMove; // Bottom right
            _wireframePoints[2] = _wireframePoints[1];
            _wireframePoints[3] = centerPosition + xMove + zMove; // Top right
            _wireframePoints[4] = _wireframePoints[3];
            _wireframePoints[5] = centerPosition - xMove + zMove; // Top left
            _wireframePoints[6] = _wireframePoints[5];
            _wireframePoints[7] = _wireframePoints[0];
        }
        else
        {
            var xLineLength = heightData.GetLength(0);
            var zLineLength = heightData.GetLength(1);

            // Each drawn row has xLineLength - 1 segments and each drawn column zLineLength - 1,
            // two points per segment. For a 3 x 3 grid with both frequencies 1: 3 * 2 * 2 + 3 * 2
            // * 2 = 24 points. With both set to 2: 2 * 2 * 2 + 2 * 2 * 2 = 16.
            var neededPointsCount = (int)Math.Ceiling((float)zLineLength / _horizontalLineFrequency) * (xLineLength - 1) * 2 + (int)Math.Ceiling((float)xLineLength / _verticalLineFrequency) * (zLineLength - 1) * 2;

            if (_wireframePoints == null || _wireframePoints.Length != neededPointsCount)
            {
                _wireframePoints = new Vector3[neededPointsCount];
                isReset = true;
            }

            var xLineDist = size.X / (xLineLength - 1);
            var zLineDist = size.Z / (zLineLength - 1);

            var xValue = centerPosition.X - 0.5f * size.X;

            var height = size.Y;
            // Same height mapping as the surface mesh, raised by the wireframe offset so the lines
            // sit just above the surface.
            var zMinimum = centerPosition.Y - 0.5f * size.Y + _wireframeOffset;

            // Create wireframe points at specified line frequency
            var wirePoints = new Vector3[xLineLength, zLineLength];

            // All grid points are computed once, then sampled by both the row and the column
            // loops.
            for (var xIndex = 0; xIndex < xLineLength; xIndex++)
            {
                var zValue = centerPosition.Z - 0.5f * size.Z;

                for (var zIndex = 0; zIndex < zLineLength; zIndex++)
                {
                    var yValue = heightData[xIndex, zIndex] * height + zMinimum;

                    wirePoints[xIndex, zIndex] = new Vector3(xValue, yValue, zValue);
                    zValue += zLineDist;
                }

                xValue += xLineDist;
            }

            // Set all wireframe points
            var wireframePointIndex = 0;

            // Inner points are written twice because in a LineList each one ends one segment and
            // starts the next.
            for (var zIndex = 0; zIndex < zLineLength; zIndex += _horizontalLineFrequency)
            {
                _wireframePoints[wireframePointIndex++] = wirePoints[0, zIndex];

                for (var xIndex = 1; xIndex < xLineLength - 1; xIndex++)
                {
                    _wireframePoints[wireframePointIndex++] = wirePoints[xIndex, zIndex];
                    _wireframePoints[wireframePointIndex++] = wirePoints[xIndex, zIndex];
                }

                _wireframePoints[wireframePointIndex++] = wirePoints[xLineLength - 1, zIndex];
            }

            for (var xIndex = 0; xIndex < xLineLength; xIndex += _verticalLineFrequency)
            {
                _wireframePoints[wireframePointIndex++] = wirePoints[xIndex, 0];

                for (var zIndex = 1; zIndex < zLineLength - 1; zIndex++)
                {
                    _wireframePoints[wireframePointIndex++] = wirePoints[xIndex, zIndex];
                    _wireframePoints[wireframePointIndex++] = wirePoints[xIndex, zIndex];
                }

                _wireframePoints[wireframePointIndex++] = wirePoints[xIndex, zLineLength - 1];
            }
        }

        var boundingBox = new BoundingBox(new Vector3(centerPosition.X - 0.5f * size.X, centerPosition.Y - 0.5f * size.Y, centerPosition.Z - 0.5f * size.Z),
                                          new Vector3(centerPosition.X + 0.5f * size.X, centerPosition.Y + 0.5f * size.Y + _wireframeOffset, centerPosition.Z + 0.5f * size.Z));

        var mesh = GetMesh();
        // A new mesh is created only when none exists or the point array was reallocated.
        // Otherwise the existing mesh is updated with the new bounding box.
        if (mesh == null || isReset)
        {
            var meshName = string.IsNullOrEmpty(Name) ? "HeightMapWireframeNode-mesh" : Name + "-mesh";
            mesh = new PositionsMesh(_wireframePoints!, PrimitiveTopology.LineList, boundingBox: boundingBox, name: meshName);

            SetMesh(mesh);
        }
        else if (mesh.IsInitialized)
        {
            mesh.UpdateMesh(boundingBox);
            NotifyChange(SceneNodeDirtyFlags.MeshChanged);
        }

        // Clears MeshDirty so OnUpdate does not rebuild again for the same change.
        ClearMeshDirtyFlag();
    }


    /// <summary>
    /// Updates the local bounding box of this wireframe (including the <see cref="WireframeOffset"/>).
    /// </summary>
    protected override void UpdateLocalBoundingBox()
    {
        // Center is raised by half the offset and size by the full offset. With offset 0.001 the
        // top moves up by 0.001 and the bottom stays.
        var newLocalBoundingBox = HeightMapSurfaceNode.CalculateBoundingBox(GetMesh(), Transform, CenterPosition + new Vector3(0, _wireframeOffset * 0.5f, 0), Size + new Vector3(0, _wireframeOffset, 0));
        if (localBoundingBox != newLocalBoundingBox)
        {
            localBoundingBox = newLocalBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }
    }


    private void CheckIfCanSetValue(string propertyName)
    {
        if (ParentSurfaceNode != null)
        {
            // We cannot set the center position, size or height data, when HeightMapWireframeNode is created with providing a HeightMapSurfaceNode
            throw new InvalidOperationException($"Cannot change {propertyName} because the {nameof(HeightMapWireframeNode)} was created by providing parent {nameof(HeightMapSurfaceNode)}. Change the value of {propertyName} on the parent {nameof(HeightMapSurfaceNode)} instead.");
        }
    }


    /// <summary>
    /// Releases used resources by this object
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        // Unregisters from the parent so the parent no longer calls into this disposed node.
        if (disposing && ParentSurfaceNode != null)
        {
            ParentSurfaceNode.RemoveDependentNode(this);
            ParentSurfaceNode = null;
        }

        base.Dispose(disposing);
    }
}
