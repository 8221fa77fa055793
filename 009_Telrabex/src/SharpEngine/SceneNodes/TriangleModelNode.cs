using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// TriangleModelNode extends the ModelNode and adds additional properties that enable to easily create and update a triangle geometry.
/// </summary>
public class TriangleModelNode : ModelNode
{
    private Vector3 _p1;
    private Vector3 _p2;
    private Vector3 _p3;

    /// <summary>
    /// Texture coordinates default to zero, the same value used when a source mesh has none.
    /// </summary>
    private Vector2 _textureCoordinate1;
    private Vector2 _textureCoordinate2;
    private Vector2 _textureCoordinate3;

    private Vector3 _normal;
    private bool _isNormalSet;

    private float _offset;

    /// <summary>
    /// Gets or sets the first position part of the triangle geometry
    /// </summary>
    public Vector3 P1
    {
        get { return _p1; }
        set 
        { 
            // There is no equality guard, so every assignment rebuilds the vertices, even one with
            // the same value.
            _p1 = value; 
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the second position part of the triangle geometry
    /// </summary>
    public Vector3 P2
    {
        get { return _p2; }
        set 
        { 
            _p2 = value; 
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the third position part of the triangle geometry
    /// </summary>
    public Vector3 P3
    {
        get { return _p3; }
        set 
        { 
            _p3 = value; 
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// TextureCoordinate1
    /// </summary>
    public Vector2 TextureCoordinate1
    {
        get { return _textureCoordinate1; }
        set
        {
            _textureCoordinate1 = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// TextureCoordinate2
    /// </summary>
    public Vector2 TextureCoordinate2
    {
        get { return _textureCoordinate2; }
        set
        {
            _textureCoordinate2 = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// TextureCoordinate3
    /// </summary>
    public Vector2 TextureCoordinate3
    {
        get { return _textureCoordinate3; }
        set
        {
            _textureCoordinate3 = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets a custom normal. When not set, then the normal is calculated from triangle's points.
    /// </summary>
    public Vector3 Normal
    {
        get { return _normal; }
        set 
        { 
            _normal = value;
            // Nothing in this class resets _isNormalSet. After the first assignment, later point
            // changes keep this normal instead of recalculating it.
            _isNormalSet = true;

            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the length of offset in normal direction.
    /// </summary>
    public float Offset
    {
        get { return _offset; }
        set
        {
            // Offset moves all three points by normal * Offset. Example: normal (0,1,0) and Offset
            // 0.5 move (1,0,0) to (1,0.5,0). A custom normal that is not unit length scales the
            // shift by its length.
            _offset = value; 
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TriangleModelNode"/> class.
    /// </summary>
    public TriangleModelNode()
        : base(name: null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TriangleModelNode"/> class.
    /// </summary>
    /// <param name="name">name</param>
    public TriangleModelNode(string? name)
        : base(name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TriangleModelNode"/> class.
    /// </summary>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TriangleModelNode(Material material, string? name = null)
        : base(material, name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TriangleModelNode"/> class.
    /// </summary>
    /// <param name="p1">p1</param>
    /// <param name="p2">p2</param>
    /// <param name="p3">p3</param>
    /// <param name="name">name</param>
    public TriangleModelNode(Vector3 p1, Vector3 p2, Vector3 p3, string? name = null)
        : base(name)
    {
        _p1 = p1;
        _p2 = p2;
        _p3 = p3;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TriangleModelNode"/> class.
    /// </summary>
    /// <param name="p1">p1</param>
    /// <param name="p2">p2</param>
    /// <param name="p3">p3</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TriangleModelNode(Vector3 p1, Vector3 p2, Vector3 p3, Material material, string? name = null)
        : base(material, name)
    {
        _p1 = p1;
        _p2 = p2;
        _p3 = p3;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TriangleModelNode"/> class.
    /// </summary>
    /// <param name="p1">p1</param>
    /// <param name="p2">p2</param>
    /// <param name="p3">p3</param>
    /// <param name="textureCoordinate1">texture coordinate1</param>
    /// <param name="textureCoordinate2">texture coordinate2</param>
    /// <param name="textureCoordinate3">texture coordinate3</param>
    /// <param name="normal">normal</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    public TriangleModelNode(Vector3 p1, Vector3 p2, Vector3 p3, 
                             Vector2 textureCoordinate1, Vector2 textureCoordinate2, Vector2 textureCoordinate3, 
                             Vector3 normal, 
                             Material material, string? name = null)
        : base(material, name)
    {
        _p1 = p1;
        _p2 = p2;
        _p3 = p3;

        _textureCoordinate1 = textureCoordinate1;
        _textureCoordinate2 = textureCoordinate2;
        _textureCoordinate3 = textureCoordinate3;

        _normal = normal;
        _isNormalSet = true;
    }

    /// <summary>
    /// Method to create a new TriangleModelNode from the specified mesh. 
    /// </summary>
    /// <param name="mesh">input mesh</param>
    /// <param name="triangleIndex">triangle index in triangle indices list</param>
    /// <param name="material">material</param>
    /// <param name="name">name</param>
    /// <returns>TriangleModelNode</returns>
    /// <exception cref="System.ArgumentNullException"></exception>
    /// <exception cref="System.ArgumentException"></exception>
    public static TriangleModelNode CreateFromMesh(Mesh mesh, int triangleIndex, Material material, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(mesh, nameof(mesh));

        // Triangle k starts at element 3k, so triangleIndex 2 reads elements 6, 7 and 8. A
        // negative or too large index fails with the array's index exception, not
        // ArgumentException.
        var indexBegin = triangleIndex * 3;

        int i1;
        int i2;
        int i3;

        // Indices are looked up in this order: the TriangleIndices property, then the
        // TriangleIndices data channel, then none.
        if (mesh is ITriangleIndicesMesh triangleIndicesMesh && triangleIndicesMesh.TriangleIndices != null)
        {
            i1 = triangleIndicesMesh.TriangleIndices[indexBegin];
            i2 = triangleIndicesMesh.TriangleIndices[indexBegin + 1];
            i3 = triangleIndicesMesh.TriangleIndices[indexBegin + 2];
        }
        else
        {
            var triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);
            if (triangleIndices != null)
            {
                i1 = triangleIndices[indexBegin];
                i2 = triangleIndices[indexBegin + 1];
                i3 = triangleIndices[indexBegin + 2];
            }
            else
            {
                // Without indices the vertices are read as a plain triangle list, so triangle k
                // uses vertices 3k, 3k+1 and 3k+2.
                i1 = indexBegin;
                i2 = indexBegin + 1;
                i3 = indexBegin + 2;
            }
        }


        Vector3 p1, p2, p3;
        Vector2[]? textureCoordinates;
        Vector2 textureCoordinate1, textureCoordinate2, textureCoordinate3;

        // Texture coordinates come only from StandardMesh vertices or the TextureCoordinates
        // channel. A PositionsMesh always gives zero.
        if (mesh is StandardMesh standardMesh)
        {
            if (standardMesh.Vertices == null)
                throw new ArgumentException("Mesh vertices are not defined.");

            // Only positions and texture coordinates are copied. Any normals stored in the mesh
            // are ignored, and the normal is recomputed from the winding.
            p1 = standardMesh.Vertices[i1].Position;
            p2 = standardMesh.Vertices[i2].Position;
            p3 = standardMesh.Vertices[i3].Position;

            textureCoordinate1 = standardMesh.Vertices[i1].TextureCoordinate;
            textureCoordinate2 = standardMesh.Vertices[i2].TextureCoordinate;
            textureCoordinate3 = standardMesh.Vertices[i3].TextureCoordinate;
        }
        else if (mesh is PositionsMesh positionsMesh)
        {
            if (positionsMesh.Positions == null)
                throw new ArgumentException("Mesh Positions are not defined.");

            p1 = positionsMesh.Positions[i1];
            p2 = positionsMesh.Positions[i2];
            p3 = positionsMesh.Positions[i3];

            textureCoordinate1 = Vector2.Zero;
            textureCoordinate2 = Vector2.Zero;
            textureCoordinate3 = Vector2.Zero;
        }
        else
        {
            var positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
            if (positions == null)
                throw new ArgumentException("Cannot get positions from the specified mesh.");

            p1 = positions[i1];
            p2 = positions[i2];
            p3 = positions[i3];

            textureCoordinates = mesh.GetDataChannelArray<Vector2>(MeshDataChannelTypes.TextureCoordinates);
            if (textureCoordinates != null)
            {
                textureCoordinate1 = textureCoordinates[i1];
                textureCoordinate2 = textureCoordinates[i2];
                textureCoordinate3 = textureCoordinates[i3];
            }
            else
            {
                textureCoordinate1 = Vector2.Zero;
                textureCoordinate2 = Vector2.Zero;
                textureCoordinate3 = Vector2.Zero;
            }
        }

        // The computed normal is passed as an explicit normal, so the node keeps it fixed. Moving
        // P1, P2 or P3 later does not recompute it.
        var normal = CalculateNormal(p1, p2, p3);

        // Use the constructor that specifies also texture coordinates and normal values
        var triangleModelNode = new TriangleModelNode(p1, p2, p3, 
                                                        textureCoordinate1, textureCoordinate2, textureCoordinate3,
                                                        normal, 
                                                        material, name);

        return triangleModelNode;
    }


    /// <summary>
    /// Updates the position, texture coordinates and normal from values from the specified mesh object.
    /// </summary>
    /// <param name="mesh">input mesh</param>
    /// <param name="triangleIndex">triangle index in triangle indices list</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public void UpdateFromMesh(Mesh mesh, int triangleIndex)
    {
        // Reads the triangle in the same way as CreateFromMesh, so a change to either lookup must
        // be made in both methods.
        ArgumentNullException.ThrowIfNull(mesh, nameof(mesh));

        var indexBegin = triangleIndex * 3;

        int i1;
        int i2;
        int i3;

        if (mesh is ITriangleIndicesMesh triangleIndicesMesh && triangleIndicesMesh.TriangleIndices != null)
        {
            i1 = triangleIndicesMesh.TriangleIndices[indexBegin];
            i2 = triangleIndicesMesh.TriangleIndices[indexBegin + 1];
            i3 = triangleIndicesMesh.TriangleIndices[indexBegin + 2];
        }
        else
        {
            var triangleIndices = mesh.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);
            if (triangleIndices != null)
            {
                i1 = triangleIndices[indexBegin];
                i2 = triangleIndices[indexBegin + 1];
                i3 = triangleIndices[indexBegin + 2];
            }
            else
            {
                i1 = indexBegin;
                i2 = indexBegin + 1;
                i3 = indexBegin + 2;
            }
        }


        Vector3 p1, p2, p3;
        Vector2[]? textureCoordinates;
        Vector2 textureCoordinate1, textureCoordinate2, textureCoordinate3;

        if (mesh is StandardMesh standardMesh)
        {
            if (standardMesh.Vertices == null)
                throw new ArgumentException("Mesh vertices are not defined.");

            p1 = standardMesh.Vertices[i1].Position;
            p2 = standardMesh.Vertices[i2].Position;
            p3 = standardMesh.Vertices[i3].Position;

            textureCoordinate1 = standardMesh.Vertices[i1].TextureCoordinate;
            textureCoordinate2 = standardMesh.Vertices[i2].TextureCoordinate;
            textureCoordinate3 = standardMesh.Vertices[i3].TextureCoordinate;
        }
        else if (mesh is PositionsMesh positionsMesh)
        {
            if (positionsMesh.Positions == null)
                throw new ArgumentException("Mesh Positions are not defined.");

            p1 = positionsMesh.Positions[i1];
            p2 = positionsMesh.Positions[i2];
            p3 = positionsMesh.Positions[i3];

            textureCoordinate1 = Vector2.Zero;
            textureCoordinate2 = Vector2.Zero;
            textureCoordinate3 = Vector2.Zero;
        }
        else
        {
            var positions = mesh.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
            if (positions == null)
                throw new ArgumentException("Cannot get positions from the specified mesh.");

            p1 = positions[i1];
            p2 = positions[i2];
            p3 = positions[i3];

            textureCoordinates = mesh.GetDataChannelArray<Vector2>(MeshDataChannelTypes.TextureCoordinates);
            if (textureCoordinates != null)
            {
                textureCoordinate1 = textureCoordinates[i1];
                textureCoordinate2 = textureCoordinates[i2];
                textureCoordinate3 = textureCoordinates[i3];
            }
            else
            {
                textureCoordinate1 = Vector2.Zero;
                textureCoordinate2 = Vector2.Zero;
                textureCoordinate3 = Vector2.Zero;
            }
        }

        var normal = CalculateNormal(p1, p2, p3);

        // Call update values directly so MeshDirty dirty flag will be called only once
        _p1 = p1;
        _p2 = p2;
        _p3 = p3;

        _textureCoordinate1 = textureCoordinate1;
        _textureCoordinate2 = textureCoordinate2;
        _textureCoordinate3 = textureCoordinate3;

        _normal = normal;
        _isNormalSet = true;

        NotifyChange(SceneNodeDirtyFlags.MeshDirty);
    }


    /// <summary>
    /// CalculateNormal calculates the normal of a triangle defined by 3 points (normal calculation also depends on vertex order).
    /// </summary>
    /// <param name="p1">first position</param>
    /// <param name="p2">second position</param>
    /// <param name="p3">third position</param>
    /// <returns>normal of the triangle</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static Vector3 CalculateNormal(Vector3 p1, Vector3 p2, Vector3 p3)
    {
        // The result depends on the winding: swapping p2 and p3 flips the normal.
        return MathUtils.CalculateNormal(p1, p2, p3);
    }


    /// <summary>
    /// UpdateMesh is called by ModelNode when the Mesh should be created or updated.
    /// </summary>
    protected override void UpdateMesh()
    {
        PositionNormalTextureVertex[] standardMeshVertices;

        Vector3 normal; 
        
        if (_isNormalSet)
            normal = _normal;
        else
            normal = CalculateNormal(P1, P2, P3);


        Vector3 triangleP1, triangleP2, triangleP3;
        // An Offset of exactly zero skips the shift. A NaN Offset turns all three points into NaN.
        if (_offset != 0)
        {
            var offsetDelta = normal * _offset;
            triangleP1 = P1 + offsetDelta;
            triangleP2 = P2 + offsetDelta;
            triangleP3 = P3 + offsetDelta;
        }
        else
        {
            triangleP1 = P1;
            triangleP2 = P2;
            triangleP3 = P3;
        }
            

        var currentStandardMesh = GetMesh() as StandardMesh;
        // The mesh is created once. Later updates overwrite its vertices in place instead of
        // building a new mesh.
        if (currentStandardMesh == null || currentStandardMesh.Vertices == null)
        {
            standardMeshVertices = new PositionNormalTextureVertex[]
            {
                new PositionNormalTextureVertex(triangleP1, normal, TextureCoordinate1),
                new PositionNormalTextureVertex(triangleP2, normal, TextureCoordinate2),
                new PositionNormalTextureVertex(triangleP3, normal, TextureCoordinate3)
            };

            // Indices keep the P1, P2, P3 order, which is the same order the computed normal is
            // based on.
            int[] standardMeshIndices = [0, 1, 2];

            string? newMeshName = string.IsNullOrEmpty(Name) ? null : Name + "-mesh";
            currentStandardMesh = new StandardMesh(standardMeshVertices, standardMeshIndices, newMeshName);

            SetMesh(currentStandardMesh, isMeshCreatedHere: true, meshTransform: null, notifyChange: true, clearMeshDirtyFlag: true);
        }
        else
        {
            standardMeshVertices = currentStandardMesh.Vertices;

            standardMeshVertices[0] = new PositionNormalTextureVertex(triangleP1, normal, TextureCoordinate1);
            standardMeshVertices[1] = new PositionNormalTextureVertex(triangleP2, normal, TextureCoordinate2);
            standardMeshVertices[2] = new PositionNormalTextureVertex(triangleP3, normal, TextureCoordinate3);

            // Vertices were changed in place, so update the existing mesh
            currentStandardMesh.UpdateMesh();
        }
    }
}
