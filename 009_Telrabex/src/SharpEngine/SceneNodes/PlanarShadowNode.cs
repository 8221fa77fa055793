using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using System.Numerics;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// PlanarShadowNode renders the OriginalGroupNode to the plane. Planar shadows are often used as simple shadows but they could also be used for planar reflections.
/// <para>
/// To update the shadow, you need to change the Plane and add LightDirection or Position of a light to ApplyDirectionalLight or ApplyPointLight methods.
/// After that the shadow will be updated. If you wish to manually calculate the shadow matrix (for example, to get the shadow that is a projection in the direction
/// of the specified point) you can pass this matrix to ApplyShadowMatrix.
/// </para>
/// <para>
/// You can also use the PlanarShadowNode to simply display the OriginalGroupNode from another direction (if you change the Plane).
/// </para>
/// </summary>
public class PlanarShadowNode : GroupNode
{
    /// <summary>
    /// The node whose ModelNodes are projected; each one with a mesh gets one shadow MeshModelNode
    /// child here.
    /// </summary>
    private GroupNode _originalGroupNode;
    private Plane _plane;
    private Material _shadowMaterial;

    /// <summary>
    /// Shared by every shadow child whose source has no transform of its own. ApplyShadowMatrix
    /// writes the shadow matrix into it, so one SetMatrix call moves all those children at once.
    /// The constructor gives it the default shadow matrix.
    /// </summary>
    private MatrixTransform _identityTransform = new MatrixTransform();
    private Matrix4x4 _shadowMatrix;

    /// <summary>
    /// Maps each source node to its shadow node so UpdateTransformations can update existing
    /// children in place. Dictionary.Add throws on a duplicate key, so this must be emptied
    /// whenever the children are rebuilt.
    /// </summary>
    private Dictionary<SceneNode, MeshModelNode> _originalNodesToPlanarShadowNodesMap = new();

    /// <summary>
    /// Gets the original group node.
    /// </summary>
    public GroupNode OriginalGroupNode
    {
        get => _originalGroupNode;
        private set => _originalGroupNode = value;
    }

    /// <summary>
    /// Gets or sets the plane.
    /// </summary>
    public Plane Plane
    {
        get => _plane;
        set => _plane = value;
    }

    /// <summary>
    /// Gets or sets the shadow material.
    /// <para>
    /// Default is SolidColorMaterial.DimGray.
    /// </para>
    /// </summary>
    public Material ShadowMaterial
    {
        get => _shadowMaterial;
        set
        {
            _shadowMaterial = value;
            // Also swaps the material on shadow children that already exist; children created
            // later take _shadowMaterial in CopyChildNodeAction.
            ModelUtils.ChangeMaterial(this, value);
        }
    }

    /// <summary>
    /// PlanarShadowNode constructor
    /// </summary>
    /// <param name="originalGroupNode">original group node</param>
    /// <param name="name">optional name for this node</param>
    public PlanarShadowNode(GroupNode originalGroupNode, string? name = null)
        : this(plane: new Plane(normal: new Vector3(0, 1, 0), d: 0), originalGroupNode: originalGroupNode, name: name)
    {
    }

    /// <summary>
    /// PlanarShadowNode constructor
    /// </summary>
    /// <param name="plane">shadow plane (optional, default is horizontal plane</param>
    /// <param name="originalGroupNode">original group node</param>
    /// <param name="name">optional name for this node</param>
    public PlanarShadowNode(Plane plane, GroupNode originalGroupNode, string? name = null)
        : base(name ?? "PlanarShadowNode")
    {
        ArgumentNullException.ThrowIfNull(originalGroupNode, nameof(originalGroupNode));

        Plane = plane;
        OriginalGroupNode = originalGroupNode;
        _shadowMaterial = new SolidColorMaterial(Colors.DimGray);

        // The default matrix projects along the plane normal, so the models are flattened straight
        // onto the plane. A later change of Plane does not rebuild this matrix until a light or
        // matrix is applied.
        _shadowMatrix = MathUtils.GetDirectionalLightShadowMatrix(in plane.Normal, in plane);   // in constructor we created the transformation with a direction light
        _identityTransform.SetMatrix(_shadowMatrix);
    }

    /// <summary>
    /// Sets the Plane property by using a plane model (PlaneModelNode)
    /// </summary>
    /// <param name="planeModelNode">plane model</param>
    /// <param name="offset">optional offset that is added in Normal direction (default is 0)</param>
    public void SetPlane(PlaneModelNode planeModelNode, float offset)
    {
        // Normalized so that d below is the true signed distance from the origin.
        var normal = Vector3.Normalize(planeModelNode.Normal);
        // Use the center postion of a plane
        var position = planeModelNode.GetCenterPosition() + (normal * offset);

        // Plane equation n·p + d = 0 through the offset center: normal (0,1,0), center (5,3,0) and
        // offset 0.5 give position (5,3.5,0) and d = -3.5.
        var d = -(normal.X * position.X + normal.Y * position.Y + normal.Z * position.Z);
        // Only stores the plane; the shadow moves once ApplyDirectionalLight, ApplyPointLight or
        // ApplyShadowMatrix is called.
        Plane = new Plane(normal.X, normal.Y, normal.Z, d);
    }

    /// <summary>
    /// Method that is automatically called before Initialize is called.
    /// <para>
    /// This method creates the shadow MeshModeNodes and adds them to this SceneNode by calling Add method.
    /// </para>
    /// <para>
    /// ApplyDirectionalLight or ApplyPointLight can then be called to update the shadow (the shadows Transform is updated to create the planar shadow).
    /// </para>
    /// </summary>
    /// <param name="scene">Scene that this node will be attached to</param>
    /// <param name="gpuDevice">VulkanDevice that is used to create GPU resources</param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // Shadow children draw the source meshes, so both nodes must use one GPU device. An
        // OriginalGroupNode that is not yet in a scene passes this check.
        if (OriginalGroupNode.Scene != null && OriginalGroupNode.Scene.GpuDevice != gpuDevice)
            throw new InvalidOperationException("Cannot use the OriginalGroupNode because it uses a different GpuDevice that is used by this PlanarShadowNode");

        // Children are built only once here. A later content change of OriginalGroupNode needs an
        // explicit UpdateGroupNode call.
        if (Count == 0)
        {
            // It is important that the sub nodes are created here. 
            // This is important if UpdateGroupNode is called separately (that can happen when the content of OriginalGroupNode changes).
            UpdateGroupNode();
        }

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// Method that is overridden for the PlanarShadowNode to copy all needed MeshModelNodes form the OriginalGroupNode.
    /// <para>
    /// This method is automatically called when this node is initialized; call it manually when the content of OriginalGroupNode changes.
    /// </para>
    /// </summary>
    public void UpdateGroupNode()
    {
        // UpdateGroupNode can be called after this node was already initialized (initialized by calling Scene or GroupNode EnsureSceneResources)
        // If this node is already initialized, we need to make sure that all sub-nodes are unlocked before we can start to call any Add/Remove methods.
        UnlockChildren();

        // We will remove all SceneNodes and create them again because we need to update the RenderingItems
        Clear();
        // Cleared together with the children, or stale keys would make the Add in
        // CopyChildNodeAction throw.
        _originalNodesToPlanarShadowNodesMap.Clear();

        // When copying the transformation, we need to store the current LocalBoundingBox
        var originalLocalBoundingBox = localBoundingBox;

        localBoundingBox = BoundingBox.Undefined;  // we need to set it to Undefined so that AddBoundingBox works correctly

        // Each callback grows localBoundingBox from Undefined by one mesh.
        OriginalGroupNode.ForEachChild(CopyChildNodeAction);

        // Relocked after the rebuild. The UnlockChildren call above is what allows Clear and Add
        // on an already initialized node.
        LockChildren();

        if (Transform != null && !Transform.IsIdentity)
        {
            localBoundingBox.Transform(Transform);
        }

        // Listeners are notified only when the box really changed.
        if (localBoundingBox != originalLocalBoundingBox)
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
    }

    /// <summary>
    /// Recomputes the shadow transforms and the bounding box and keeps the existing children.
    /// Sources added since the last UpdateGroupNode have no map entry, so they get no shadow here.
    /// </summary>
    public void UpdateTransformations()
    {
        // When copying the transformation, we need to store the current LocalBoundingBox
        var originalLocalBoundingBox = localBoundingBox;

        localBoundingBox = BoundingBox.Undefined;  // we need to set it to Undefined so that AddBoundingBox works correctly

        // We no longer have to remove all my child nodes with Clear() if only the transformations changed
        OriginalGroupNode.ForEachChild(UpdateChildTransformationsAction);

        if (Transform != null && !Transform.IsIdentity)
        {
            localBoundingBox.Transform(Transform);
        }

        if (localBoundingBox != originalLocalBoundingBox)
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private Matrix4x4 GetOriginalSceneNodeTransformMatrix(SceneNode sceneNode)
    {
        if (sceneNode is ModelNode modelNode)
        {
            // The mesh transform must be included. PlaneModelNode, for example, sizes and places
            // its shared plane mesh through it; without it the shadow would use the shared mesh's
            // raw geometry.
            var meshTransform = modelNode.GetMeshTransform();
            if (meshTransform != null && !meshTransform.IsIdentity)
            {
                // System.Numerics uses row vectors, so A * B applies A first and then B.
                if (sceneNode.Transform != null && !sceneNode.Transform.IsIdentity)
                    return meshTransform.Value * sceneNode.Transform.Value; // Note that the order is important - call MeshTransform before calling Transformation
                else
                    return meshTransform.Value;
            }
        }

        if (sceneNode.Transform != null && !sceneNode.Transform.IsIdentity)
            return sceneNode.Transform.Value;
        else
            return Matrix4x4.Identity;
    }

    /// <summary>
    /// Sets the Plane based on a directional light (plane is calculated by using a shadow matrix from OriginalGroupNode planar shadow) and apply that matrix by calling ApplyShadowMatrix.
    /// <para>
    /// You will also need to set the Scene camera to an orthographic camera that looks in the -directionalLightDirection.
    /// </para>
    /// </summary>
    /// <param name="directionalLightDirection">direction of the directional light (in world coordinates)</param>
    /// <param name="updateTransformations"></param>
    public void ApplyDirectionalLight(Vector3 directionalLightDirection, bool updateTransformations = true)
    {
        // The matrix receives the negated direction, which points towards the light. The
        // constructor likewise passes the plane normal.
        directionalLightDirection = Vector3.Normalize(directionalLightDirection);
        var shadowMatrix = MathUtils.GetDirectionalLightShadowMatrix(-directionalLightDirection, in _plane);

        ApplyShadowMatrix(shadowMatrix, updateTransformations);
    }

    /// <summary>
    /// Sets the Plane based on a point light (plane is calculated by using a shadow matrix from OriginalGroupNode planar shadow) and apply that matrix by calling ApplyShadowMatrix.
    /// </summary>
    /// <param name="pointLightPosition">position of the point light (in world coordinates)</param>
    /// <param name="updateTransformations"></param>
    public void ApplyPointLight(Vector3 pointLightPosition, bool updateTransformations = true)
    {
        var shadowMatrix = MathUtils.GetPointLightShadowMatrix(in pointLightPosition, in _plane);

        ApplyShadowMatrix(shadowMatrix, updateTransformations);
    }

    /// <summary>
    /// Used internally to set the shadow matrix by calling light methods (ApplyDirectionalLight, ApplyPointLight) or can be used to manually set the shadow matrix.
    /// </summary>
    /// <param name="shadowMatrix"></param>
    /// <param name="updateTransformations"></param>
    public void ApplyShadowMatrix(Matrix4x4 shadowMatrix, bool updateTransformations = true)
    {
        // This updates every child that shares _identityTransform. Children with their own
        // transform are updated in UpdateTransformations.
        _identityTransform.SetMatrix(shadowMatrix);

        _shadowMatrix = shadowMatrix;

        // We do not call UpdateGroupNode because we use transformations to shadow the source mesh (and no need to remove all my sub nodes)
        UpdateTransformations();
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateLocalBoundingBox(Mesh mesh, Transform? transform)
    {
        // All eight corners are transformed because a projection can move any corner to the
        // extreme. Transforming only min and max would not bound the projected mesh.
        Span<Vector3> boundingBoxCorners = stackalloc Vector3[8];
        mesh.BoundingBox.GetCorners(boundingBoxCorners);

        var matr = transform.Value;

        float localBoundingBoxMinX, localBoundingBoxMinY, localBoundingBoxMinZ;
        float localBoundingBoxMaxX, localBoundingBoxMaxY, localBoundingBoxMaxZ;

        // After a reset the box starts at the first transformed corner, so the min/max below never
        // mix in the Undefined values.
        if (localBoundingBox.IsUndefined)
        {
            // The non-affine transform is needed because a point-light shadow matrix is a
            // projective, not affine, matrix.
            var transformedCorner = MathUtils.TransformNonAffine(in boundingBoxCorners[0], in matr);
            localBoundingBox = new BoundingBox(transformedCorner, transformedCorner);
        }

        localBoundingBoxMinX = localBoundingBox.Minimum.X;
        localBoundingBoxMinY = localBoundingBox.Minimum.Y;
        localBoundingBoxMinZ = localBoundingBox.Minimum.Z;

        localBoundingBoxMaxX = localBoundingBox.Maximum.X;
        localBoundingBoxMaxY = localBoundingBox.Maximum.Y;
        localBoundingBoxMaxZ = localBoundingBox.Maximum.Z;

        for (int j = 0; j < 8; ++j)
        {
            var transformedCorner = MathUtils.TransformNonAffine(in boundingBoxCorners[j], in matr);

            var boundingBoxTransformMinX = transformedCorner.X;
            var boundingBoxTransformMinY = transformedCorner.Y;
            var boundingBoxTransformMinZ = transformedCorner.Z;

            localBoundingBoxMinX = localBoundingBoxMinX < boundingBoxTransformMinX ? localBoundingBoxMinX : boundingBoxTransformMinX;
            localBoundingBoxMaxX = localBoundingBoxMaxX > boundingBoxTransformMinX ? localBoundingBoxMaxX : boundingBoxTransformMinX;
            localBoundingBoxMinY = localBoundingBoxMinY < boundingBoxTransformMinY ? localBoundingBoxMinY : boundingBoxTransformMinY;
            localBoundingBoxMaxY = localBoundingBoxMaxY > boundingBoxTransformMinY ? localBoundingBoxMaxY : boundingBoxTransformMinY;
            localBoundingBoxMinZ = localBoundingBoxMinZ < boundingBoxTransformMinZ ? localBoundingBoxMinZ : boundingBoxTransformMinZ;
            localBoundingBoxMaxZ = localBoundingBoxMaxZ > boundingBoxTransformMinZ ? localBoundingBoxMaxZ : boundingBoxTransformMinZ;
        }

        localBoundingBox = new BoundingBox(
            new Vector3(localBoundingBoxMinX, localBoundingBoxMinY, localBoundingBoxMinZ),
            new Vector3(localBoundingBoxMaxX, localBoundingBoxMaxY, localBoundingBoxMaxZ)
        );
    }

    /// <summary>
    /// Override of the UpdateLocalBoundingBox method that updates this.LocalBoundingBox when the original scene node has changed
    /// (mesh, meshTransform or transform).
    /// <para>
    /// Note that this method also does nothing because the LocalBoundingBox in PlanarShadowNode is manually updated in UpdateGroupNode and UpdateTransformations methods.
    /// </para>
    /// </summary>
    protected override void UpdateLocalBoundingBox()
    {
        // No need to update the LocalBoundingBox here because everything is recalculated in UpdateGroupNode and UpdateTransformations methods.
    }

    /// <summary>
    /// Changes the Disposed property to true and frees all used resources.
    /// </summary>
    /// <param name="disposing">when false, this method does nothing</param>
    protected override void Dispose(bool disposing)
    {
        if (IsDisposing)
        {
            _originalNodesToPlanarShadowNodesMap.Clear();
        }

        base.Dispose(disposing);
    }

    private void CopyChildNodeAction(SceneNode childNode, Matrix4x4 groupNodeMatrix)
    {
        // Only ModelNodes with a mesh get a shadow; other node types are skipped.
        if (childNode is not ModelNode modelNode) // Other types of SceneNodes are ignored
            return;

        var mesh = modelNode.GetMesh();
        if (mesh == null)
            return;

        var childTransformMatrix = GetOriginalSceneNodeTransformMatrix(childNode);
        // Row-vector order: a vertex goes through the child's own matrix, then groupNodeMatrix,
        // and below through the shadow matrix.
        childTransformMatrix *= groupNodeMatrix; // combine with transforms if OriginalGroupNode is in a GroupNode

        // Example: a source named "Box" gives "Box_Shadow"; an unnamed source gives an unnamed
        // shadow.
        var meshName = childNode.Name != null ? childNode.Name + "_Shadow" : null;

        Transform transform;
        // An untransformed source shares _identityTransform, so later ApplyShadowMatrix calls move
        // it without a per-child update.
        if (childTransformMatrix.IsIdentity)
            transform = _identityTransform;
        else
        {
            // We directly include the childTransformMatrix
            transform = new MatrixTransform(childTransformMatrix * _shadowMatrix);
        }

        var meshModelNode = new MeshModelNode(mesh, _shadowMaterial, meshName)
        {
            Transform = transform
        };

        Add(meshModelNode);
        // Throws if childNode is already a key, which is why UpdateGroupNode clears the map first.
        _originalNodesToPlanarShadowNodesMap.Add(childNode, meshModelNode);

        // Call UpdateLocalBoundingBox for the main this.LocalBoundingBox to be updated.
        UpdateLocalBoundingBox(mesh, transform);
    }

    private void UpdateChildTransformationsAction(SceneNode childNode, Matrix4x4 groupNodeMatrix)
    {
        // Sources added after the last UpdateGroupNode are skipped. A removed source keeps its
        // shadow child until UpdateGroupNode runs.
        if (!_originalNodesToPlanarShadowNodesMap.TryGetValue(childNode, out var meshModelNode))
            return;

        var childTransformMatrix = GetOriginalSceneNodeTransformMatrix(childNode);
        childTransformMatrix *= groupNodeMatrix; // combine with transforms if OriginalGroupNode is in a GroupNode

        // Transformation should be the shadow matrix multiplied by the original object transformation.
        // And if the transformation is identity (no transformation of the original object), we only need to apply the shadow transformation 
        if (childTransformMatrix.IsIdentity)
        {
            // The shared instance already holds the current shadow matrix; it only has to be
            // assigned when the child still has its own transform.
            if (!ReferenceEquals(meshModelNode.Transform, _identityTransform))
                meshModelNode.Transform = _identityTransform; // if inequal, update the Transform of the child node
        }
        else
        {
            var transformMatrix = childTransformMatrix * _shadowMatrix;

            // A child that goes from identity to a real transform needs a new MatrixTransform.
            // Calling SetMatrix on the shared instance would move every untransformed child.
            if (ReferenceEquals(meshModelNode.Transform, _identityTransform))
                meshModelNode.Transform = new MatrixTransform(transformMatrix);
            else if (meshModelNode.Transform is MatrixTransform transform)
                transform.SetMatrix(transformMatrix); // if the child already uses MatrixTransform, then simply update the values
            else
                meshModelNode.Transform = new MatrixTransform(transformMatrix);
        }

        // Call UpdateLocalBoundingBox for the main this.LocalBoundingBox to be updated.
        UpdateLocalBoundingBox(meshModelNode.Mesh!, meshModelNode.Transform);
    }
}
