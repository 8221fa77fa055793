using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Transformations;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Meshes;

/// <summary>
/// BooleanMesh represents complex mesh that can be used to allow use of boolean operations (subtract, intersect and union) between multiple meshes
/// <para>
/// Typically this class is used with large static and less detailed models that are then cut or union with other models.
/// After BooleanMesh is modified, call method GetMesh to calculate the GeometryMesh that can then be used in a SceneNode that is rendered.
/// </para>
/// <para>
/// Code sample:
/// </para>
/// <para>
/// <code>
/// // Create the BooleanMesh from the Bunny StandardMesh
/// var booleanMesh = new BooleanMesh(Telrabex.SharpEngine.Utilities.BasicMeshes.Bunny);
/// 
/// // Clone the bunny mesh two times and move each of them to left and to right.
/// // The right bunny we assign a RedColor and for the left one we assign a GrayColor.
/// StandardMesh rightBunnyMesh = MeshFactory.CreateFromStandardMesh(BasicMeshes.Bunny, 
///                                                                  new PositionTransform(new Vector3(0, 0.3f, 0)), 
///                                                                  vertexChannels: VertexBufferChannels.PositionNormalColor, 
///                                                                  color: Colors.Red);
/// 
/// StandardMesh leftBunnyMesh = MeshFactory.CreateFromStandardMesh(BasicMeshes.Bunny, 
///                                                                 new PositionTransform(new Vector3(0, -0.3f, 0)), 
///                                                                 vertexChannels: VertexBufferChannels.PositionNormalColor, 
///                                                                 color: Colors.Gray);
/// 
/// // Subtract left bunny from the booleanMesh
/// booleanMesh.Subtract(leftBunnyMesh);
/// // Union the right bunny to the booleanMesh
/// booleanMesh.Union(rightBunnyMesh);
/// 
/// // Get GeometryMesh with the calculated result
/// GeometryMesh newGeometryMesh = booleanMesh.GetMesh();
/// 
/// // Add new GeometryModel3D to the scene
/// var materials = new Materials.StandardMaterial(Colors.White);
/// var geometryModel = new GeometryModel3D(newGeometryMesh, materials);
/// 
/// _scene.RootNode.Add(geometryModel);
/// </code>
/// </para>
/// </summary>
public class BooleanMesh
{
    private CsgTree _booleanMeshInternal;

    private bool _needsRecalculation;
    private StandardMesh? _calculatedMesh;

    public BooleanMesh(StandardMesh originalMesh, Transform? meshTransform = null)
    {
        if (originalMesh == null)
            throw new ArgumentNullException(nameof(originalMesh));

        if (meshTransform is not null)
        {
            if (!meshTransform.Value.IsIdentity)
                originalMesh = MeshUtils.TransformMesh(originalMesh, meshTransform, false);
        }

        var pooOutput = MeshBooleanOperations.ToPolygons(originalMesh);

        _booleanMeshInternal = new CsgTree(pooOutput);
        _booleanMeshInternal.RecalculateBspTreeIfNeeded();

        _needsRecalculation = true;
    }


    /// <summary>
    /// Converts the BooleanMesh to StandardMesh that can be used in the GeometryMesh
    /// </summary>
    /// <returns>StandardMesh object</returns>
    public StandardMesh GetMesh()
    {
        StandardMesh result;
        
        if (_needsRecalculation || _calculatedMesh is null)
        {
            result = MeshBooleanOperations.BuildMesh(_booleanMeshInternal.Polygons);
            _calculatedMesh = result;

            _needsRecalculation = false;
        }
        else
        {
            result = _calculatedMesh;
        }


        return result;
    }

    /// <summary>
    /// Subtract another BooleanMesh from this one
    /// </summary>
    /// <param name="booleanMesh">BooleanMesh</param>
    public void Subtract(BooleanMesh booleanMesh, bool generateInnerTriangles = true)
    {
        _booleanMeshInternal = _booleanMeshInternal.Subtract(booleanMesh._booleanMeshInternal, generateInnerTriangles);
        _needsRecalculation = true;
    }

    /// <summary>
    /// Subtract another StandardMesh from this one
    /// </summary>
    /// <param name="mesh">StandardMesh</param>
    /// <param name="meshTransform">Optional transform that is applied to StandardMesh</param>
    public void Subtract(StandardMesh mesh, Transform? meshTransform = null, bool generateInnerTriangles = true)
    {
        if (meshTransform is not null)
        {
            if (!meshTransform.Value.IsIdentity)
                mesh = MeshUtils.TransformMesh(mesh, meshTransform, false);
        }


        var pooOutput = MeshBooleanOperations.ToPolygons(mesh);
        var m = new CsgTree(pooOutput);

        _booleanMeshInternal = _booleanMeshInternal.Subtract(m, generateInnerTriangles);
        _needsRecalculation = true;
    }

    /// <summary>
    /// Union another BooleanMesh to this one
    /// </summary>
    /// <param name="booleanMesh">BooleanMesh</param>
    public void Union(BooleanMesh booleanMesh)
    {
        _booleanMeshInternal = _booleanMeshInternal.Union(booleanMesh._booleanMeshInternal);
        _needsRecalculation = true;
    }

    /// <summary>
    /// Union another StandardMesh to this one
    /// </summary>
    /// <param name="mesh">StandardMesh</param>
    /// <param name="meshTransform">Optional transform that is applied to StandardMesh</param>
    public void Union(StandardMesh mesh, Transform? meshTransform = null)
    {
        if (meshTransform is not null)
        {
            if (!meshTransform.Value.IsIdentity)
                mesh = MeshUtils.TransformMesh(mesh, meshTransform, false);
        }


        var pooOutput = MeshBooleanOperations.ToPolygons(mesh);
        var m = new CsgTree(pooOutput);

        _booleanMeshInternal = _booleanMeshInternal.Union(m);
        _needsRecalculation = true;
    }

    /// <summary>
    /// Intersect another BooleanMesh with this one
    /// </summary>
    /// <param name="booleanMesh">BooleanMesh</param>
    public void Intersect(BooleanMesh booleanMesh)
    {
        _booleanMeshInternal = _booleanMeshInternal.Intersect(booleanMesh._booleanMeshInternal);
        _needsRecalculation = true;
    }

    /// <summary>
    /// Intersect StandardMesh with this one
    /// </summary>
    /// <param name="mesh">StandardMesh</param>
    /// <param name="meshTransform">Optional transform that is applied to StandardMesh</param>
    public void Intersect(StandardMesh mesh, Transform? meshTransform = null)
    {
        if (meshTransform is not null)
        {
            if (!meshTransform.Value.IsIdentity)
                mesh = MeshUtils.TransformMesh(mesh, meshTransform, false);
        }


        var pooOutput = MeshBooleanOperations.ToPolygons(mesh);
        var m = new CsgTree(pooOutput);


        _booleanMeshInternal = _booleanMeshInternal.Intersect(m);
        _needsRecalculation = true;
    }
}
