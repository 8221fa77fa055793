using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Meshes;

/// <summary>
/// GeometryMesh represents a mesh that contains Positions, Normals, TextureCoordinates and TriangleIndices
/// </summary>
public class GeometryMesh : StandardMesh
{
    /// <summary>
    /// Positions
    /// </summary>
    public Vector3[]? Positions
    {
        get => _positions;
        set
        {
            // This is a reference comparison, so changing elements of the same array does not
            // update anything. Call UpdateMesh after changing them in place.
            if (_positions == value)
                return;

            // This only stores the array and updates flags. Vertices and the bounding box are not
            // rebuilt until UpdateMesh runs.
            _positions = value;

            if (value != null)
            {
                AvailableDataChannels  |= MeshDataChannelTypes.Positions;
                // VertexCount follows the array length, and becomes 0 when positions are removed.
                VertexCount = (uint)value.Length;
            }
            else
            {
                AvailableDataChannels &= ~MeshDataChannelTypes.Positions;
                VertexCount = 0;
            }
        }
    }

    /// <summary>
    /// Normals
    /// </summary>
    public Vector3[]? Normals
    {
        get => _normals;
        set
        {
            if (_normals == value)
                return;

            _normals = value;

            if (value != null)
                AvailableDataChannels |= MeshDataChannelTypes.Normals;
            else
                AvailableDataChannels &= ~MeshDataChannelTypes.Normals;
        }
    }

    /// <summary>
    /// TextureCoordinates
    /// </summary>
    public Vector2[]? TextureCoordinates
    {
        get => _textureCoordinates;
        set
        {
            if (_textureCoordinates == value)
                return;

            _textureCoordinates = value;

            if (value != null)
                AvailableDataChannels |= MeshDataChannelTypes.TextureCoordinates;
            else
                AvailableDataChannels &= ~MeshDataChannelTypes.TextureCoordinates;
        }
    }


    /// <summary>
    /// Initializes a new <see cref="GeometryMesh"/>
    /// </summary>
    /// <param name="name">optional name to identify the mesh</param>
    public GeometryMesh(string? name = null) : base(name)
    {
        // Each consecutive group of three triangle indices is read as one triangle.
        PrimitiveTopology = PrimitiveTopology.TriangleList;
    }

    /// <summary>
    /// Initializes a new <see cref="GeometryMesh"/> with the specified vertex values
    /// </summary>
    /// <param name="positions">positions</param>
    /// <param name="normals">normals</param>
    /// <param name="textureCoordinates">texture Coordinates</param>
    /// <param name="triangleIndices">triangle indices</param>
    /// <param name="name">optional name to identify the mesh</param>
    public GeometryMesh(Vector3[] positions, Vector3[] normals, Vector2[] textureCoordinates, int[] triangleIndices, string? name = null) : this(name)
    {
        _positions = positions;
        _normals = normals;
        _textureCoordinates = textureCoordinates;

        SetVertexValues(triangleIndices, false);
    }
    
    /// <summary>
    /// Initializes a new <see cref="GeometryMesh"/> with the specified vertex values and bounding box
    /// </summary>
    /// <param name="positions">positions</param>
    /// <param name="normals">normals</param>
    /// <param name="textureCoordinates">texture Coordinates</param>
    /// <param name="triangleIndices">triangle indices</param>
    /// <param name="boundingBox">boundingBox</param>
    /// <param name="name">optional name to identify the mesh</param>
    public GeometryMesh(Vector3[] positions, Vector3[] normals, Vector2[] textureCoordinates, int[] triangleIndices, BoundingBox boundingBox, string? name = null) : this(name)
    {
        _positions = positions;
        _normals = normals;
        _textureCoordinates = textureCoordinates;

        SetVertexValues(triangleIndices, false);
        // This must come after SetVertexValues, which would otherwise overwrite the supplied box
        // with one computed from the positions.
        BoundingBox = boundingBox;
    }

    /// <summary>
    /// Initializes a new <see cref="GeometryMesh"/> with the specified vertex values (no texture coordinates)
    /// </summary>
    /// <param name="positions">positions</param>
    /// <param name="normals">normals</param>
    /// <param name="triangleIndices">triangle indices</param>
    /// <param name="name">optional name to identify the mesh</param>
    public GeometryMesh(Vector3[] positions, Vector3[] normals, int[] triangleIndices, string? name = null) : this(name)
    {
        _positions = positions;
        _normals = normals;

        SetVertexValues(triangleIndices, false);
    }

    /// <summary>
    /// Initializes a new <see cref="GeometryMesh"/> with the specified vertex values (no normals and texture coordinates)
    /// </summary>
    /// <param name="positions">positions</param>
    /// <param name="triangleIndices">triangle indices</param>
    /// <param name="automaticallyCalculateNormals">Automatically calculate normals if set to true</param>
    /// <param name="name">optional name to identify the mesh</param>
    public GeometryMesh(Vector3[] positions, int[] triangleIndices, bool automaticallyCalculateNormals = true, string? name = null) : this(name)
    {
        _positions = positions;

        SetVertexValues(triangleIndices, automaticallyCalculateNormals);
    }

    /// <summary>
    /// Initializes a new <see cref="GeometryMesh"/> with the specified vertex values (no normals)
    /// </summary>
    /// <param name="positions">positions</param>
    /// <param name="textureCoordinates">textureCoordinates</param>
    /// <param name="triangleIndices">triangle indices</param>
    /// <param name="automaticallyCalculateNormals">Automatically calculate normals if set to true</param>
    /// <param name="name">optional name to identify the mesh</param>
    public GeometryMesh(Vector3[] positions, Vector2[] textureCoordinates, int[] triangleIndices, bool automaticallyCalculateNormals = true, string? name = null) : this(name)
    {
        _positions = positions;
        _textureCoordinates = textureCoordinates;

        SetVertexValues(triangleIndices, automaticallyCalculateNormals);
    }


    /// <summary>
    /// Builds the vertex array, index data, bounding box and channel flags from the backing fields,
    /// which the constructors fill directly. Normals are calculated first so the new normals go
    /// into the vertex array.
    /// </summary>
    private void SetVertexValues(int[]? triangleIndices, bool automaticallyCalculateNormals)
    {
        if (automaticallyCalculateNormals)
        {
            CalculateNormals(triangleIndices);
        }

        PositionNormalTextureVertex[]? vertices;
        BoundingBox boundingBox;

        // With no positions there is no vertex data, so the bounding box is set to Undefined.
        if (_positions == null)
        {
            vertices = null;
            boundingBox = BoundingBox.Undefined;
        }
        else
        {
            // CreateArray will take care when _normals or _textureCoordinates are null
            vertices = PositionNormalTextureVertex.CreateArray(_positions, _normals, _textureCoordinates, out boundingBox);
        }

        // The bounding box is not worked out here; it is assigned below from the one CreateArray
        // returned, which saves a second pass over the positions.
        SetVertices(vertices, false, false, false);

        // Null indices leave the index data untouched and the TriangleIndices flag unset.
        if (triangleIndices != null)
            SetTriangleIndices(triangleIndices, false, false);

        BoundingBox = boundingBox;

        // Set AvailableDataChannels
        AvailableDataChannels = MeshDataChannelTypes.None;
        
        // The flags are rebuilt from scratch here. This covers flags changed by CalculateNormals
        // and the setters, which the constructors bypass.
        if (_positions != null)
            AvailableDataChannels |= MeshDataChannelTypes.VertexData | MeshDataChannelTypes.Positions;

        if (_normals != null)
            AvailableDataChannels |= MeshDataChannelTypes.Normals;
        
        if (_textureCoordinates != null)
            AvailableDataChannels |= MeshDataChannelTypes.TextureCoordinates;

        if (triangleIndices != null)
            AvailableDataChannels |= MeshDataChannelTypes.TriangleIndices;
    }

    /// <summary>
    /// UpdateNormals
    /// </summary>
    public void UpdateNormals()
    {
        // Recalculates normals (when Positions and TriangleIndices changes)
        CalculateNormals(TriangleIndices);
        UpdateMesh();
    }

    private void CalculateNormals(int[]? triangleIndices)
    {
        // Without positions, no normals can be derived, so existing normals are dropped rather
        // than left out of step with the positions.
        if (_positions == null || _positions.Length == 0)
        {
            _normals = null;
            AvailableDataChannels &= ~MeshDataChannelTypes.Normals;
            return;
        }

        // With triangle indices, normals come from the triangles. Otherwise the positions-only
        // overload is used.
        if (triangleIndices != null && triangleIndices.Length > 0)
            _normals = MeshUtils.CalculateNormals(_positions, triangleIndices, true);
        else
            _normals = MeshUtils.CalculateNormals(_positions, true);

        AvailableDataChannels |= MeshDataChannelTypes.Normals;
    }

    /// <summary>
    /// GetDataChannel returns a object that represents a data channel or null if the channel with channelType is not supported
    /// Overriden to add the gettingof Positions, Normals, TextureCoordinates and TriangleIndices data channels
    /// </summary>
    /// <param name="channelType">An flag values (see <see cref="MeshDataChannelTypes"/>) that specifies which data channel is requested</param>
    /// <returns>object that represents a data channel or null if the value with channelType value is not supported</returns>
    public override object? GetDataChannel(MeshDataChannelTypes channelType)
    {
        // Only a single exact flag value matches a case here. Any other value, including combined
        // flags, goes to the base class.
        switch (channelType)
        {
            case MeshDataChannelTypes.TriangleIndices:
                return TriangleIndices;

            case MeshDataChannelTypes.Positions:
                return Positions;

            case MeshDataChannelTypes.Normals:
                return Normals;

            case MeshDataChannelTypes.TextureCoordinates:
                return TextureCoordinates;

            case MeshDataChannelTypes.VertexData:
                return Vertices;

            default:
                return base.GetDataChannel(channelType);
        }
    }

    /// <summary>
    /// UpdateBoundingBox
    /// </summary>
    public override void UpdateBoundingBox()
    {
        // An empty array gives Undefined rather than a box made from no points.
        if (Positions != null && Positions.Length > 0)
            BoundingBox = BoundingBox.FromPoints(Positions);
        else
            BoundingBox = BoundingBox.Undefined;
    }


    /// <summary>
    /// OnUpdateMesh method recreates the instance data and updates the changed data on the graphics card.
    /// </summary>
    protected override void OnUpdateMesh(bool updateBoundingBox)
    {
        // Null or empty positions clear the vertex data. The Normals and TextureCoordinates flags
        // are still set when those arrays exist, so the flags keep reporting the stored arrays.
        if (Positions == null || Positions.Length == 0)
        {
            // If no Positions or empty array, then clear the vertex values

            SetVertices(newVertices: (PositionNormalTextureVertex[]?)null, updateVertexBuffer: false, updateBoundingBox: false, notifyMeshChange: false);

            if (Normals != null)
                AvailableDataChannels |= MeshDataChannelTypes.Normals;

            if (TextureCoordinates != null)
                AvailableDataChannels |= MeshDataChannelTypes.TextureCoordinates;

            // The bounding box is only reset when the caller asks for it; otherwise the previous
            // box is kept.
            if (updateBoundingBox)
                BoundingBox = BoundingBox.Undefined;
        }
        else
        {
            // Create Vertices from Position, Normals and TextureCoordinate arrays

            // CreateArray will take care when Normals or TextureCoordinates are null
            var vertices = PositionNormalTextureVertex.CreateArray(Positions, 
                                                                   Normals, 
                                                                   TextureCoordinates, 
                                                                   out var boundingBox);

            SetVertices(vertices, updateVertexBuffer: false, updateBoundingBox: false, notifyMeshChange: false);

            if (Normals == null)
                AvailableDataChannels &= ~MeshDataChannelTypes.Normals;

            if (TextureCoordinates == null)
                AvailableDataChannels &= ~MeshDataChannelTypes.TextureCoordinates;

            if (updateBoundingBox)
                BoundingBox = boundingBox;
        }

        // This is called last so the base class sees the vertex array and bounding box set above.
        base.OnUpdateMesh(updateBoundingBox);
    }

    /// <summary>
    /// The constructors assign these fields directly. That skips the setters' flag and VertexCount
    /// updates, which SetVertexValues then takes care of.
    /// </summary>
    private Vector3[]? _positions;
    private Vector3[]? _normals;
    private Vector2[]? _textureCoordinates;
}
