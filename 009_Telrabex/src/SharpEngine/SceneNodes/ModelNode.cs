using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// ModelNode represents visual (rendered) scene node that is defined by <see cref="Mesh"/> and <see cref="Materials.Material"/>.
/// </summary>
public abstract class ModelNode : RenderedNode, IRayHitTestedObject, IMaterialNode, IBackMaterialNode
{
    // ModelNode holds 2 RenderingItem objects - one for frontMaterial and one for backMaterial.
    // frontRenderingItem can be null when there is no Material specified,
    // backRenderingItem is null if there is no BackMaterial or when Material is two-sided

    /// <summary>
    /// Gets the front (Material) RenderingItem.
    /// </summary>
    protected RenderingItem? frontRenderingItem;

    /// <summary>
    /// Gets the back (BackMaterial) RenderingItem.
    /// When this object contains typical Material (not a two-sided one), then the BackRenderingItem will be null.
    /// </summary>
    protected RenderingItem? backRenderingItem;

    /// <summary>
    /// Gets or sets a value indicating whether the material texture(s) should be disposed when disposing the material.
    /// Default is false.
    /// </summary>
    protected bool disposeTexture;

    private Mesh? useMesh;
    private Transform? meshTransform;
    private int saveFrontMaterialVersion;
    private int saveBackMaterialVersion;
    private int saveMeshVersion;
    private Material? frontMaterial;
    private Material? backMaterial;

    /// <summary>
    /// Gets or sets the Material of the ModelNode. <see cref="Materials.Material"/> defines how the model is rendered.
    /// </summary>
    /// <value>The material.</value>
    public Material? Material
    {
        get { return frontMaterial; }
        set
        {
            if (ReferenceEquals(value, frontMaterial))
                return;

            // The old material is detached, never disposed, when it is replaced. This also clears
            // its data from frontRenderingItem and resets frontMaterial and the saved version.
            DisconnectMaterial(disposeMaterial: false, disposeTexture: false, setNoMaterialDescriptorSetsFlag: false);

            frontMaterial = value;

            if (value is not null)
            {
                CheckIfDisposed();

                if (value.IsDisposed)
                {
                    // The field is cleared before throwing so the node is not left holding a
                    // disposed material.
                    frontMaterial = null;
                    throw new ObjectDisposedException(value.ToString());
                }

                if (Scene is not null && !value.IsInitialized)
                    value.InitializeSceneResources(Scene);

                // -1 makes the next CollectRenderingItems see a version mismatch and reapply the
                // material to the existing RenderingItem (assuming Material.Version is never -1).
                saveFrontMaterialVersion = -1; // to force updating RenderingItem or UboDescriptorSet
            }


            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }
    }

    /// <summary>
    /// Gets or sets the back face Material of the ModelNode. <see cref="Materials.Material"/> defines how the back faces of the model is rendered.
    /// </summary>
    /// <value>The back material.</value>
    public Material? BackMaterial
    {
        get { return backMaterial; }
        set
        {
            if (ReferenceEquals(value, backMaterial))
                return;

            // The old back material is detached, never disposed, when it is replaced, and its data
            // is cleared from backRenderingItem.
            DisconnectBackMaterial(disposeMaterial: false, disposeTexture: false, setNoMaterialDescriptorSetsFlag: false);

            backMaterial = value;

            if (value is not null)
            {
                CheckIfDisposed();

                if (value.IsDisposed)
                {
                    // The field is cleared before throwing so the node is not left holding a
                    // disposed material.
                    backMaterial = null;
                    throw new ObjectDisposedException(value.ToString());
                }

                if (Scene is not null && !value.IsInitialized)
                    value.InitializeSceneResources(Scene);

                // -1 forces the next CollectRenderingItems to reapply the back material.
                saveBackMaterialVersion = -1; // to force updating RenderingItem or UboDescriptorSet
            }


            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ModelNode"/> class.
    /// </summary>
    /// <param name="name">The name.</param>
    public ModelNode(string? name = null) : base(name)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ModelNode" /> class.
    /// </summary>
    /// <param name="material">The material.</param>
    /// <param name="name">The name.</param>
    /// <exception cref="System.ArgumentNullException">material</exception>
    public ModelNode(Material material, string? name = null) : base(name)
    {
        // Null is rejected here; the parameterless constructor is the way to create a node without
        // a material.
        if (material is null)
            throw new ArgumentNullException("material");

        Material = material;
    }


    /// <summary>
    /// This method should be overridden when creating a custom type derived from NodeBase.
    /// </summary>
    /// <param name="scene"></param>
    /// <param name="gpuDevice"></param>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // The mesh is initialized before the materials, and mesh data channels are processed only
        // after both, so materials see an initialized mesh. The base call comes last.
        bool hasCustomMeshDataChannels = false;

        if (useMesh is not null)
        {
            if (!useMesh.IsInitialized)
                useMesh.InitializeSceneResources(scene);

            hasCustomMeshDataChannels = useMesh.HasCustomMeshDataChannels;
        }

        if (Material is not null && !Material.IsInitialized)
            Material.InitializeSceneResources(scene);

        if (BackMaterial is not null && !BackMaterial.IsInitialized)
            BackMaterial.InitializeSceneResources(scene);

        if (hasCustomMeshDataChannels)
        {
            if (Material is not null)
                Material.ProcessMeshDataChannels(useMesh);

            if (BackMaterial is not null)
                BackMaterial.ProcessMeshDataChannels(useMesh);
        }

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    /// <summary>
    /// OnUpdate method is called by the framework when the DirtyFlags is not zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void OnUpdate()
    {
        // The dirty flags are read once; the checks below use the flags as they were on entry.
        var thisDirtyFlags = DirtyFlags;
        var sceneDirtyFlags = Scene?.DirtyFlags ?? SceneDirtyFlags.None;

        // A disposed mesh is detached before UpdateMesh runs, so UpdateMesh never sees it.
        // NoVertexBuffer marks the existing items as having nothing to draw.
        if (sceneDirtyFlags.HasFlag(SceneDirtyFlags.MeshDisposed))
        {
            if (useMesh is not null && useMesh.IsDisposed)
            {
                DisposeDiagnostics.ReportMeshDisposal(this, useMesh, true, DebugCategory);
                DisconnectMesh(disposeMesh: false, setNoVertexBufferFlag: true);
            }
        }

        if ((thisDirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0)
            UpdateMesh();

        // Disposed materials are detached before UpdateMaterial, so Update is never called on a
        // disposed material.
        if (sceneDirtyFlags.HasFlag(SceneDirtyFlags.MaterialDisposed))
        {
            if (Material is not null && Material.IsDisposed)
            {
                DisposeDiagnostics.ReportMaterialDisposal(this, Material, false, true, DebugCategory);
                DisconnectMaterial(false, false, setNoMaterialDescriptorSetsFlag: true);
            }

            if (BackMaterial is not null && BackMaterial.IsDisposed)
            {
                DisposeDiagnostics.ReportMaterialDisposal(this, BackMaterial, true, true, DebugCategory);
                DisconnectBackMaterial(false, false, setNoMaterialDescriptorSetsFlag: true);
            }
        }


        if ((thisDirtyFlags & SceneNodeDirtyFlags.MaterialChanged) != 0)
            UpdateMaterial();

        base.OnUpdate();
    }

    /// <summary>
    /// Gets the mesh for this ModelNode
    /// </summary>
    /// <returns>Mesh</returns>
    public Mesh? GetMesh()
    {
        return useMesh;
    }

    /// <summary>
    /// Protected method that can be used when setting up a custom ModelNode but the setup of the mesh is deferred after the constructor.
    /// </summary>
    /// <param name="mesh">Mesh</param>
    /// <param name="isMeshCreatedHere">
    /// if true and the mesh is disposed together with this ModelNode (in the Dispose method)
    /// </param>
    /// <param name="meshTransform">Optional Transform that will be applied to the Mesh (before the Transformation of this ModelNode).</param>
    /// <param name="notifyChange">if true then NotifyChange(ModelNodeChange.MeshChanged) is automatically called.</param>
    /// <param name="clearMeshDirtyFlag">if true then ClearMeshDirtyFlag() method is automatically called.</param>
    protected internal void SetMesh(Mesh? mesh, bool isMeshCreatedHere = false, Transform? meshTransform = null, bool notifyChange = true, bool clearMeshDirtyFlag = false)
    {
        bool hasMeshChanged = mesh != useMesh;

        if (hasMeshChanged)
        {
            // The previous mesh is disposed only if this node owns it (disposeMesh from the
            // earlier SetMesh). DisconnectMesh raises MeshChanged by itself when a mesh was set,
            // even when notifyChange is false.
            DisconnectMesh(this.disposeMesh, setNoVertexBufferFlag: false);

            useMesh = mesh;

            if (mesh is not null)
            {
                CheckIfDisposed();

                if (mesh.IsDisposed)
                {
                    // useMesh is cleared before throwing so the node does not keep a disposed
                    // mesh.
                    long disposedMeshId = mesh.Id;
                    useMesh = null;

                    string objectString = $"mesh id: {disposedMeshId} '{mesh.Name ?? ""}'";
                    throw new ObjectDisposedException(objectString, $"Cannot call SetMesh with a disposed mesh (id: {disposedMeshId} '{mesh.Name ?? ""}').");
                }

                if (Scene is not null && !mesh.IsInitialized)
                    mesh.InitializeResources(Scene, false);

                // Custom data channels must be processed after the mesh is initialized and before
                // items take its buffers.
                if (mesh.HasCustomMeshDataChannels)
                {
                    if (Material is not null)
                        Material.ProcessMeshDataChannels(useMesh);

                    if (BackMaterial is not null)
                        BackMaterial.ProcessMeshDataChannels(useMesh);
                }

                if (frontRenderingItem is not null)
                    UpdateRenderingItemMesh(frontRenderingItem);

                if (backRenderingItem is not null)
                    UpdateRenderingItemMesh(backRenderingItem);

                // Saving the version here stops the next CollectRenderingItems from pushing the
                // same mesh data to the items again.
                saveMeshVersion = mesh.Version;

                // Ownership flag: decides whether DisconnectMesh and Dispose will dispose this
                // mesh.
                this.disposeMesh = isMeshCreatedHere;
            }
            else
            {
                this.disposeMesh = false;
            }
        }

        // Compared with !=, so an equal transform passed again raises no TransformChanged.
        bool hasMeshTransformChanged = meshTransform != this.meshTransform;
        if (hasMeshTransformChanged)
            this.meshTransform = meshTransform;

        if (notifyChange)
        {
            SceneNodeDirtyFlags changeFlags = SceneNodeDirtyFlags.None;

            if (hasMeshChanged)
                changeFlags |= SceneNodeDirtyFlags.MeshChanged;

            if (hasMeshTransformChanged)
                changeFlags |= SceneNodeDirtyFlags.TransformChanged;

            if (changeFlags != SceneNodeDirtyFlags.None)
                NotifyChange(changeFlags);
        }

        if (clearMeshDirtyFlag)
            ClearMeshDirtyFlag();

        // Runs on every call, even when neither the mesh nor the transform changed.
        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// ClearMesh method clears the mesh previously defined with SetMesh method call.
    /// </summary>
    /// <param name="notifyChange">if true then NotifyChange(ModelNodeChange.MeshChanged) is automatically called.</param>
    /// <param name="clearMeshDirtyFlag">if true then ClearMeshDirtyFlag() method is automatically called.</param>
    protected void ClearMesh(bool notifyChange = true, bool clearMeshDirtyFlag = false)
    {
        SetMesh(null, isMeshCreatedHere: false, meshTransform: null, notifyChange: notifyChange, clearMeshDirtyFlag: clearMeshDirtyFlag);
    }

    /// <summary>
    /// Protected method that can be used when setting up a custom ModelNode where this method is called automatically
    /// when the Mesh DirtyFlags is not Undefined.
    /// </summary>
    /// <remarks>
    /// This method can also be called by custom <see cref="ModelNode"/> objects that define meshes.
    /// </remarks>
    protected virtual void UpdateMesh()
    {
    }

    /// <summary>
    /// Verifies whether the mesh version is different than saved one
    /// </summary>
    /// <remarks>
    /// This method can be called inside the <see cref="ModelNode.UpdateMesh"/> method
    /// to prevent setting a new mesh if it is not changed.
    /// </remarks>
    /// <returns>True if the useMesh.Version number does not match saved version</returns>
    protected bool IsMeshVersionChanged()
    {
        // False when there is no mesh, so UpdateMesh overrides can use it as a "rebuild needed"
        // test only for an existing mesh.
        return useMesh is not null && useMesh.Version != saveMeshVersion;
    }



    /// <summary>
    /// GetMeshTransform method returns a Transform object that defines the local Mesh transformation or null if no such transformation is defined.
    /// </summary>
    /// <seealso cref="Transform"/>
    /// <returns>Transform</returns>
    public Transform? GetMeshTransform()
    {
        return meshTransform;
    }

    /// <summary>
    /// SetMeshTransform protected method can be used by custom ModelNode objects to define a predefined mesh transformation.
    /// This transformation is applied to the mesh (before other ModelNode transformations).
    /// </summary>
    /// <param name="newMeshTransform"></param>
    protected void SetMeshTransform(Transform newMeshTransform)
    {
        // Only a different instance counts as a change; mutating the current Transform in place
        // does not pass through here.
        if (!ReferenceEquals(meshTransform, newMeshTransform))
        {
            meshTransform = newMeshTransform;

            NotifyChange(SceneNodeDirtyFlags.TransformChanged);

            // reset flags IsWorldMatrixIdentity (because we have changed the mesh transformation)
            stateFlags &= ~(SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity |
                                    SceneNodeStateFlags.IsWorldMatrixAffine3D | SceneNodeStateFlags.IsWorldMatrixAffine3DKnown);
        }
    }

    /// <summary>
    /// SetMeshTransform protected method can be used by custom ModelNode objects to define a predefined mesh transformation.
    /// This transformation is applied to the mesh (before other ModelNode transformations).
    /// </summary>
    /// <param name="meshTransformMatrix"></param>
    protected void SetMeshTransform(in Matrix4x4 meshTransformMatrix)
    {
        // When meshTransform is a MatrixTransform, then reuse it
        if (meshTransform is MatrixTransform existingMatrixTransform)
        {
            // The existing MatrixTransform is updated in place instead of being replaced.
            // TransformChanged is raised even when the matrix is unchanged.
            existingMatrixTransform.SetMatrixAndCheckForIdentity(meshTransformMatrix);
        }
        else
        {
            var matrixTransform = new MatrixTransform(meshTransformMatrix);
            meshTransform = matrixTransform;
        }

        NotifyChange(SceneNodeDirtyFlags.TransformChanged);

        // reset flags IsWorldMatrixIdentity (because we have changed the mesh transformation)
        stateFlags &= ~(SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity |
                               SceneNodeStateFlags.IsWorldMatrixAffine3D | SceneNodeStateFlags.IsWorldMatrixAffine3DKnown);
    }


    /// <summary>
    /// Gets the local bounding box for this ModelNode.
    /// This bounding box is different than the mesh bounding box because the Transform is also taken into accont.
    /// </summary>
    /// <param name="updateIfDirty"></param>
    /// <returns>BoundingBox</returns>
    public override BoundingBox GetLocalBoundingBox(bool updateIfDirty = true)
    {
        // Without a Scene only the box is refreshed from the mesh; UpdateMesh is not called.
        if (updateIfDirty && (DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0) // mesh is dirty
        {
            if (Scene is not null)
                UpdateMesh();
            else
                UpdateLocalBoundingBox(); // in this case the BoundingBox is setup from the mesh.BoundingBox (without the use of Transform)
        }

        return localBoundingBox;
    }

    /// <summary>
    /// Gets the Mesh BoundingBox - combined value for Mesh.BoundingBox and meshTransform
    /// </summary>
    /// <returns></returns>
    public BoundingBox GetMeshBoundingBox(bool updateIfDirty = true)
    {
        if (updateIfDirty && (DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0) // mesh is dirty
            UpdateMesh();

        if (useMesh is null)
            return BoundingBox.Undefined;

        var meshBoundingBox = useMesh.BoundingBox;

        if (meshTransform is not null)
            meshBoundingBox.Transform(meshTransform);

        return meshBoundingBox;
    }


    /// <summary>
    /// Gets the center of the mesh bounding box.
    /// </summary>
    /// <param name="applyTransformation"></param>
    /// <param name="updateIfDirty"></param>
    /// <returns>Vector3</returns>
    public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
    {
        if (updateIfDirty && (DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0) // mesh is dirty
            UpdateMesh();

        // Zero is returned when there is no mesh, not an undefined value.
        if (useMesh is null)
            return Vector3.Zero;

        // The mesh transform is applied inside GetMeshBoundingBox; only this node's Transform is
        // added here, never the parents'. Example: box center (1,0,0) with a Transform translating
        // by (0,2,0) gives (1,2,0).
        var meshBoundingBox = GetMeshBoundingBox(updateIfDirty: true);

        Vector3 centerPosition = meshBoundingBox.GetCenterPosition();

        if (applyTransformation && Transform != null && !Transform.IsIdentity)
            centerPosition = Vector3.Transform(centerPosition, Transform.transformMatrix);

        return centerPosition;
    }

    /// <summary>
    /// World matrix = meshTransform, then Transform, then the parent's WorldMatrix. With
    /// System.Numerics row vectors, Multiply(a, b) applies a first, so the mesh transform acts
    /// innermost.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void UpdateWorldMatrix()
    {
        // Special implemetation that considers meshTransform

        if (meshTransform is null || meshTransform.IsIdentity)
        {
            base.UpdateWorldMatrix();
            return;
        }

        Matrix4x4 thisLocalToWorldMatrix;

        if (Transform is null || Transform.IsIdentity)
            thisLocalToWorldMatrix = meshTransform.transformMatrix;
        else
            thisLocalToWorldMatrix = Matrix4x4.Multiply(meshTransform.transformMatrix, Transform.transformMatrix);

        if (Parent is null || Parent.IsWorldMatrixIdentity)
            WorldMatrix = thisLocalToWorldMatrix;
        else
            WorldMatrix = Matrix4x4.Multiply(thisLocalToWorldMatrix, Parent.WorldMatrix);


        // The identity flags are recomputed here because SetMeshTransform cleared them.
        if (WorldMatrix.IsIdentity)
        {
            stateFlags |= SceneNodeStateFlags.IsWorldMatrixIdentityKnown | SceneNodeStateFlags.IsWorldMatrixIdentity;
        }
        else
        {
            stateFlags = (stateFlags & ~SceneNodeStateFlags.IsWorldMatrixIdentity) |
                         SceneNodeStateFlags.IsWorldMatrixIdentityKnown;
        }


        NotifyChange(SceneNodeDirtyFlags.WorldMatrixChanged);
    }

    /// <summary>
    /// Called when IsVisible has changed
    /// </summary>
    /// <param name="newIsVisible"></param>
    protected override void OnIsVisibleChanged(bool newIsVisible)
    {
        if (frontRenderingItem is not null)
            frontRenderingItem.IsVisible = newIsVisible;

        if (backRenderingItem is not null)
            backRenderingItem.IsVisible = newIsVisible;

        base.OnIsVisibleChanged(newIsVisible);
    }

    /// <summary>
    /// Protected virtual method that is called after the WorldMatrix was changed - when the DirtyFlags was not None in the UpdateRenderingData method.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void OnWorldMatrixChanged()
    {
        // Update also World matrix data that is held by Scene node data
        Scene?.UpdateSceneNodeWorldMatrixData(this);

        // Items copy MatrixIndex and DescriptorSets because UpdateSceneNodeWorldMatrixData can
        // change the slot the node uses.
        if (frontRenderingItem is not null)
        {
            frontRenderingItem.MatrixIndex = MatrixIndex;
            frontRenderingItem.MatricesDescriptorSets = DescriptorSets;
        }

        if (backRenderingItem is not null)
        {
            backRenderingItem.MatrixIndex = MatrixIndex;
            backRenderingItem.MatricesDescriptorSets = DescriptorSets;
        }

        base.OnWorldMatrixChanged();
    }

    /// <summary>
    /// Protected virtual method that is called before an bounding box is used in the rendering process.
    /// <para>
    /// This method should change the value of the local bounding box.
    /// </para>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void UpdateLocalBoundingBox()
    {
        BoundingBox meshBoundingBox;

        if (useMesh is null)
            meshBoundingBox = BoundingBox.Undefined;
        else
            meshBoundingBox = useMesh.BoundingBox;

        UseMeshBoundingBox(meshBoundingBox);

        base.UpdateLocalBoundingBox();
    }

    protected void UseMeshBoundingBox(BoundingBox meshBoundingBox)
    {
        var newLocalBoundingBox = meshBoundingBox;

        if (meshBoundingBox.IsUndefined)
        {
            newLocalBoundingBox = BoundingBox.Undefined;
        }
        else
        {
            newLocalBoundingBox = meshBoundingBox;

            // The order matches UpdateWorldMatrix (meshTransform then Transform) but without the
            // parent, so the box stays in the parent's space.
            Matrix4x4 combinedTransform;

            if (!(Transform is null || Transform.IsIdentity))
            {
                if (meshTransform is null || meshTransform.IsIdentity)
                    combinedTransform = Transform.transformMatrix;
                else
                    combinedTransform = Matrix4x4.Multiply(meshTransform.transformMatrix, Transform.transformMatrix);
            }
            else
            {
                if (meshTransform is null || meshTransform.IsIdentity)
                    combinedTransform = Matrix4x4.Identity;
                else
                    combinedTransform = meshTransform.transformMatrix;
            }

            newLocalBoundingBox.Transform(in combinedTransform);
        }

        // LocalBoundingBoxChanged is raised only on a real change, so repeated calls with the same
        // mesh cause no extra updates.
        if (newLocalBoundingBox != localBoundingBox)
        {
            localBoundingBox = newLocalBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }
    }

    /// <summary>
    /// Protected virtual method that is called before an bounding box is used in the rendering process.
    /// <para>
    /// This method should change the value of WorldBoundingBox property.
    /// </para>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected override void UpdateWorldBoundingBox()
    {
        // The base runs first so WorldBoundingBox is current before it is copied to the items.
        base.UpdateWorldBoundingBox();

        if (frontRenderingItem is not null)
            frontRenderingItem.WorldBoundingBox = this.WorldBoundingBox;

        if (backRenderingItem is not null)
            backRenderingItem.WorldBoundingBox = this.WorldBoundingBox;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateMaterial()
    {
        if (Material is not null)
        {
            // Material must be initialized
            if (!Material.IsInitialized)
            {
                // Without a Scene the material stays uninitialized until a later update.
                if (Scene is not null)
                    Material.InitializeSceneResources(Scene);
            }
            else
            {
                Material.Update();
            }
        }

        // A material shared by both slots is updated only once.
        if (BackMaterial is not null && !ReferenceEquals(BackMaterial, Material))
        {
            // Material must be initialized
            if (!BackMaterial.IsInitialized)
            {
                if (Scene is not null)
                    BackMaterial.InitializeSceneResources(Scene);
            }
            else
            {
                BackMaterial.Update();
            }
        }
    }

    /// <summary>
    /// Collects rendering data needed to render this node. Override to add node specific rendering data.
    /// </summary>
    /// <param name="renderingContext"></param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override void CollectRenderingItems(RenderingContext renderingContext)
    {
        if (Scene == null)
            return;

        var sceneDirtyFlags = renderingContext.SceneDirtyFlags;
        var sceneViewDirtyFlags = renderingContext.SceneViewDirtyFlags;

        // Any effect or shadow setting change forces the material to be reapplied even when the
        // material version is unchanged.
        bool effectsChanged = sceneDirtyFlags.HasFlag(SceneDirtyFlags.EffectsChanged) |
                              sceneDirtyFlags.HasFlag(SceneDirtyFlags.ShadowSettingsChanged) |
                              sceneViewDirtyFlags.HasFlag(SceneViewDirtyFlags.EffectSampleCountChanged);

        bool useMeshChanged;
        bool materialChanged;

        // saveMeshVersion is updated here even when no RenderingItem exists yet. That is enough
        // because CreateRenderingItem copies the current mesh data itself.
        if (useMesh != null)
        {
            var meshVersion = useMesh.Version;
            useMeshChanged = meshVersion != saveMeshVersion;
            saveMeshVersion = meshVersion;
        }
        else
        {
            useMeshChanged = false; // when mesh is null, then we process it in the same way when the mesh is not changed
        }


        // front - standard material
        if (frontMaterial != null)
        {
            materialChanged = frontMaterial.Version != saveFrontMaterialVersion;

            // A freshly created item already has its mesh data from CreateRenderingItem, so only
            // the material still has to be applied; forcing materialChanged does that.
            if (frontRenderingItem == null)
            {
                frontRenderingItem = CreateRenderingItem(useFront: true);
                materialChanged = true; // to call UpdateRenderingItemMaterial below
            }
            else if (useMeshChanged)
            {
                UpdateRenderingItemMesh(frontRenderingItem);
            }

            // CreateRenderingItem returns null when the mesh has no VertexBuffer or there is no
            // Scene. The field then stays null and creation is retried on the next call.
            if (frontRenderingItem != null && (materialChanged || effectsChanged))
                UpdateRenderingItemMaterial(useFront: true, renderingContext);
        }
        else
        {
            // Don't render any item for front material (when only back material is defined)
            if (frontRenderingItem != null)
            {
                frontRenderingItem.ReturnObject();
                frontRenderingItem = null;
            }
        }


        // back - extension for two-sided material
        if (backMaterial != null)
        {
            // A back item is skipped only when both slots hold the same instance and that material
            // reports itself two-sided; the same instance without two-sidedness still gets a
            // separate item flagged IsBackFaceMaterial.
            if (!ReferenceEquals(frontMaterial, backMaterial) || (frontMaterial as ITwoSidedMaterial)?.IsTwoSided != true)
            {
                // materialChanged is reused from the front pass and is recomputed here against the
                // back version.
                materialChanged = backMaterial.Version != saveBackMaterialVersion;

                if (backRenderingItem == null)
                {
                    backRenderingItem = CreateRenderingItem(useFront: false);
                    materialChanged = true; // to call UpdateRenderingItemMaterial below
                }
                else if (useMeshChanged)
                {
                    UpdateRenderingItemMesh(backRenderingItem);
                }

                if (backRenderingItem != null && (materialChanged || effectsChanged))
                    UpdateRenderingItemMaterial(useFront: false, renderingContext);
            }
            else
            {
                // No rendering item for back material when the front material is two-sided material
                if (backRenderingItem != null)
                {
                    backRenderingItem.ReturnObject();
                    backRenderingItem = null;
                }
            }
        }
        else
        {
            // Don't render any item for back material
            if (backRenderingItem != null)
            {
                backRenderingItem.ReturnObject();
                backRenderingItem = null;
            }
        }


        // The back item is queued before the front one. When both slots hold the same material,
        // the front item goes into the same layer right after it, and the second GetRenderingLayer
        // call is skipped.
        bool alsoProcessFrontRenderingItem = true;
        // add to RenderingLayer(s) - first back RenderingItem (if exists)
        if (backRenderingItem != null)
        {
            RenderingLayer? renderingContextLayer = GetRenderingLayer(backMaterial, useMesh);
            if (renderingContextLayer != null)
            {
                renderingContextLayer.Add(backRenderingItem, backMaterial?.Effect);

                if (frontRenderingItem != null && ReferenceEquals(backMaterial, frontMaterial))
                {
                    renderingContextLayer.Add(frontRenderingItem, frontMaterial?.Effect);
                    alsoProcessFrontRenderingItem = false;
                }
            }
        }

        // front (standard) material
        if (frontRenderingItem != null && alsoProcessFrontRenderingItem)
        {
            var layer = GetRenderingLayer(frontMaterial, useMesh);
            if (layer != null)
                layer.Add(frontRenderingItem, frontMaterial?.Effect);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal RenderingItem? CreateRenderingItem(bool useFront)
    {
        var material = useFront ? frontMaterial : backMaterial;
        // Returns null unless there is a Scene, a mesh with a VertexBuffer, and a material for the
        // requested side.
        if (Scene is null || useMesh is null || material is null || useMesh.VertexBuffer is null)
            return null;

        // Pooled object; it is released with ReturnObject, never disposed directly.
        var createdObject = RenderingItem.CreateFromPool(this);

        createdObject.WorldBoundingBox = WorldBoundingBox;
        createdObject.IsVisible = IsVisible;

        // When there is no world matrix data yet, the Scene is asked to create it. If it is still
        // missing, the item is returned anyway with null descriptor sets and a warning is logged.
        if (DescriptorSets is null)
        {
            Scene.UpdateSceneNodeWorldMatrixData(this);
            if (DescriptorSets is null)
                Log.Warn?.Write(DebugCategory, Id, "Cannot set MatricesDescriptorSets for " + ToString());
        }

        createdObject.MatricesDescriptorSets = DescriptorSets;
        createdObject.MatrixIndex = MatrixIndex;

        UpdateRenderingItemMesh(createdObject);

        if (!useFront)
            createdObject.Flags |= RenderingItemFlags.IsBackFaceMaterial;

        return createdObject;
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected void UpdateRenderingItemMesh(RenderingItem renderingItem)
    {
        if (useMesh is not null)
        {
            // Missing buffers become Buffer.Null instead of null handles.
            renderingItem.VertexBuffer = useMesh.VertexBuffer?.Buffer ?? Telrabex.Vulkan.Buffer.Null;
            renderingItem.IndexBuffer = useMesh.IndexBuffer?.Buffer ?? Telrabex.Vulkan.Buffer.Null;
            renderingItem.IndexBufferType = useMesh.IndexBufferType;
            renderingItem.InstanceCount = 1;
            renderingItem.VertexCount = useMesh.VertexCount;
            renderingItem.IndexCount = useMesh.IndexCount;
            renderingItem.FirstIndex = useMesh.IndexOffset;

            renderingItem.VertexBufferDescription = useMesh.VertexBufferDescription;
            renderingItem.PrimitiveTopology = useMesh.PrimitiveTopology;

            // NoVertexBuffer is cleared only when a mesh exists; the null branch leaves the flag
            // as it is, and DisconnectMesh sets it when requested.
            renderingItem.Flags &= ~RenderingItemFlags.NoVertexBuffer;
        }
        else
        {
            renderingItem.VertexBuffer = Telrabex.Vulkan.Buffer.Null;
            renderingItem.IndexBuffer = Telrabex.Vulkan.Buffer.Null;
            renderingItem.VertexBufferDescription = null;
            renderingItem.VertexCount = 0;
            renderingItem.IndexCount = 0;
            renderingItem.InstanceCount = 0;
            renderingItem.FirstIndex = 0;
        }
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void UpdateRenderingItemMaterial(bool useFront, RenderingContext renderingContext)
    {
        Material? material;
        RenderingItem? renderingItem;

        if (useFront)
        {
            renderingItem = frontRenderingItem;
            material = frontMaterial;
        }
        else
        {
            renderingItem = backRenderingItem;
            material = backMaterial;
        }

        // On failure the saved version is set to -1 so the material is applied again on a later
        // CollectRenderingItems.
        if (material is null || renderingItem is null || Scene is null)
        {
            Log.Warn?.Write(DebugCategory, Id, "material or renderingItem or Scene is null in UpdateRenderingItemMaterial");
            if (useFront)
                saveFrontMaterialVersion = -1;
            else
                saveBackMaterialVersion = -1;

            return;
        }

        // clear RenderingItemUsage.HasShadow flag to properly check if this RenderingItem has any possible commandLists with shadows set
        renderingItem.Flags &= ~RenderingItemFlags.HasSetupEffectShadow;


        renderingItem.MaterialIndex = material.MaterialIndex;

        // reset AdditionalVertexBuffers to prevent problems when changing a custom material to other
        // (and custom material added new VertexBuffers that it no longer uses)
        renderingItem.AdditionalVertexBuffers = null;


        // A material without an Effect is drawn with the standard effect.
        var useEffect = material.Effect ?? renderingContext.EffectsManager.GetStandardEffect();

        useEffect.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);

        // The version is saved only after a successful apply, so a failed apply is retried.
        if (useFront)
            saveFrontMaterialVersion = material.Version;
        else
            saveBackMaterialVersion = material.Version;
    }


    #region IRayHitTestedObject

    /// <summary>
    /// GetClosestHitResult method checks if the specified localRay hits this object.
    /// This method checks if ray hits any of the visible meshes collected in the CollectRenderingItems method.
    /// The list of visual objects that will be tested for hit can be accessed from the HitTestContext.
    /// </summary>
    /// <param name="localRay">
    /// Ray to check and that is in the local coordinates of the object. This means that the ray is transformed by using the inverse of all the parent transformations.
    /// </param>
    /// <param name="hitTestContext"></param>
    /// <returns>RayHitTestResult or null if the ray does not hit this object.</returns>
    public RayHitTestResult? GetClosestHitResult(ref Ray localRay, HitTestContext hitTestContext)
    {
        if (!IsVisible || !IsHitTestVisible)
            return null;

        // Hit testing is delegated to the mesh; a mesh that does not implement
        // IRayHitTestedObject, or a null mesh, never reports a hit.
        if (useMesh is not IRayHitTestedObject thisRayHitTestedMesh)
            return null;

        // First check if the localRay hits this object
        // We pass the localRay (that is transformed by the inverse of all the parent object transformations (Transform.Inverse, Parent2.Transform.Inverse, Parent1.Transform.Inverse)) 
        // to the ModelNode where it will be additionally transformed by the inverse of this object's Transform (Transform.Inverse) by the IRayHitTestedObject methods.

        RayHitTestResult? hitResult = thisRayHitTestedMesh.GetClosestHitResult(ref localRay, hitTestContext);

        // The result is set to point at this node, not the mesh, so callers get the scene node
        // that was hit.
        if (hitResult is not null)
            hitResult.HitSceneNode = this;

        return hitResult;
    }
    
    /// <summary>
    /// GetNextHitResult method checks if the ray is hits this object (with a greater length than the length of the specified previousHitResult.
    /// It is used to find if there are multiple hits where the previousHitResult is the previously found hit for the same ray.
    /// </summary>
    /// <remarks>
    /// <para>
    /// For details see the GetClosestHitResult method.
    /// </para>
    /// <para>
    /// To find out how SceneNode objects can be tested for collision with ray or bounding frustum check the 4th Hit Testing tutorial.
    /// </para>
    /// </remarks>
    /// <param name="localRay">Ray to check and that is in the local coordinates of the object.
    /// This means that the ray is transformed by using the inverse of all the parent transformations.</param>
    /// <param name="hitTestContext"></param>
    /// <param name="previousHitResult">Previous hit result</param>
    /// <returns>RayHitTestResult or null if the ray does not hit this object or there are no other hits.</returns>
    public RayHitTestResult? GetNextHitResult(ref Ray localRay, HitTestContext hitTestContext, RayHitTestResult previousHitResult)
    {
        if (!IsVisible || !IsHitTestVisible)
            return null;

        if (useMesh is not IRayHitTestedObject thisRayHitTestedMesh)
            return null;

        // First check if the localRay hits this object
        // We pass the localRay (that is transformed by the inverse of all the parent object transformations (Transform.Inverse, Parent2.Transform.Inverse, Parent1.Transform.Inverse)) 
        // to the ModelNode where it will be additionally transformed by the inverse of this object's Transform (Transform.Inverse) by the IRayHitTestedObject methods.

        RayHitTestResult? hitResult = thisRayHitTestedMesh.GetNextHitResult(ref localRay, hitTestContext, previousHitResult);

        // The result is set to point at this node, not the mesh.
        if (hitResult is not null)
            hitResult.HitSceneNode = this;

        return hitResult;
    }

    #endregion

    #region GetOverviewText

    /// <summary>
    /// Returns a multi-line string with overview information about this object including WorldBoundingBox, LocalBoundingBox, Mesh, Material, and Transform.
    /// </summary>
    /// <param name="sb">StringBuilder to which the overview information will be appended</param>
    /// <param name="showWorldBoundingBox"></param>
    /// <param name="showLocalBoundingBox"></param>
    /// <param name="showMeshInfo"></param>
    /// <param name="showMaterialInfo"></param>
    /// <param name="showMatrixIndex"></param>
    /// <param name="showTransform"></param>
    /// <param name="showDirtyFlags"></param>
    /// <param name="showLastFrameDirtyFlags"></param>
    /// <param name="showGpuHandles"></param>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public override void GetOverviewText(StringBuilder sb,
        bool showWorldBoundingBox = true,
        bool showLocalBoundingBox = false,
        bool showMeshInfo = true,
        bool showMaterialInfo = true,
        bool showMatrixIndex = true,
        bool showTransform = true,
        bool showDirtyFlags = true,
        bool showLastFrameDirtyFlags = false,
        bool showGpuHandles = false)
    {
        // Dirty flags are suppressed in the base call so they are written once, below, after the
        // base state flags.
        base.GetOverviewText(sb,
            showWorldBoundingBox: showWorldBoundingBox,
            showLocalBoundingBox: showLocalBoundingBox,
            showMeshInfo: showMeshInfo,
            showMaterialInfo: showMaterialInfo,
            showTransform: showTransform,
            showMatrixIndex: showTransform, // we will show meshTransform and custom transform (and the custom transform for ModelNode will use the MatrixIndex)
            showDirtyFlags: false, 
            showLastFrameDirtyFlags: false,
            showGpuHandles: showGpuHandles);


        if (showMeshInfo)
        {
            sb.Append("  Mesh: ");
            if (useMesh is not null)
                useMesh.GetOverviewText(sb, showCounts: true, showBondingBox: true, showPrimitiveTopology: true, showGpuHandles: showGpuHandles, showFlags: true);
            else
                sb.Append("<null> ");
        }


        if (showMaterialInfo)
        {
            sb.Append("  Material: ");
            if (Material is not null)
                Material.GetDetailsText(sb, showDirtyFlags: false, showVersion: false, showGpuHandles: showGpuHandles);
            else
                sb.Append("<null>");

            sb.Append(' ');

            if (BackMaterial != null)
            {
                sb.Append("  BackMaterial: ");
                if (BackMaterial is not null)
                    BackMaterial.GetDetailsText(sb, showDirtyFlags: false, showVersion: false, showGpuHandles: showGpuHandles);
                else
                    sb.Append("<null>");

                sb.Append(' ');
            }
        }


        if (showTransform)
        {
            if (meshTransform is not null && !meshTransform.IsIdentity)
                sb.Append("  MeshTransform: ").Append(meshTransform);
        }

        if (showDirtyFlags)
        {
            // Add this node dirty flag after the base class (because the base class also adds state flags)
            sb.Append("  DirtyFlags: ").Append(DirtyFlags).Append(' ');
        }

        if (showLastFrameDirtyFlags)
        {
            // base class does not add last frame dirty flags
            // we will add them here
            sb.Append("  LastFrameFlags: ").Append(PreviousDirtyFlags);
        }
    }

    #endregion

    #region Dump

    /// <summary>
    /// Writes formatted info about this object to the console.
    /// To create a string instead of writing to the console see GetOverviewText method.
    /// </summary>
    /// <param name="showMeshInfo"></param>
    /// <param name="showWorldBoundingBox"></param>
    /// <param name="showLocalBoundingBox"></param>
    /// <param name="showMaterialInfo"></param>
    /// <param name="showMatrixIndex"></param>
    /// <param name="showTransform"></param>
    /// <param name="showDirtyFlags"></param>
    /// <param name="showLastFrameDirtyFlags"></param>
    public void Dump(bool showWorldBoundingBox = true, 
        bool showLocalBoundingBox = false,
        bool showMeshInfo = true,
        bool showMaterialInfo = true,
        bool showMatrixIndex = true,
        bool showTransform = true,
        bool showDirtyFlags = true,
        bool showLastFrameDirtyFlags = false)
    {
        var sb = new StringBuilder();
        // showGpuHandles is not passed, so Dump never prints GPU handles.
        GetOverviewText(sb, 
            showWorldBoundingBox: showWorldBoundingBox, 
            showLocalBoundingBox: showLocalBoundingBox, 
            showMeshInfo: showMeshInfo, 
            showMaterialInfo: showMaterialInfo, 
            showMatrixIndex: showMatrixIndex, 
            showTransform: showTransform, 
            showDirtyFlags: showDirtyFlags, 
            showLastFrameDirtyFlags: showLastFrameDirtyFlags);

        DebugLog.WriteLine(sb.ToString());
    }

    /// <summary>
    /// Writes formatted info about the mesh of this object to the console.
    /// </summary>
    /// <param name="showOverview"></param>
    /// <param name="showVertices"></param>
    /// <param name="showTriangleIndices"></param>
    /// <param name="showTriangles"></param>
    /// <param name="maxVerticesCount"></param>
    /// <param name="maxTriangleIndicesCount"></param>
    /// <param name="maxTrianglesCount"></param>
    public void DumpMesh(bool showOverview = true, 
        bool showVertices = true, 
        bool showTriangleIndices = true, 
        bool showTriangles = true, 
        int maxVerticesCount = 100,
        int maxTriangleIndicesCount = 300,
        int maxTrianglesCount = 100)
    {
        var mesh = GetMesh();
        if (mesh is null)
        {
            DebugLog.WriteLine("mesh is null");
            return;
        }

        if (showOverview)
            mesh.DumpOverview();

        mesh.DumpDetails(showVertices: showVertices, showTriangleIndices: showTriangleIndices, showTriangles: showTriangles, maxVerticesCount: maxVerticesCount, maxTriangleIndicesCount: maxTriangleIndicesCount, maxTrianglesCount: maxTrianglesCount);
    }

    #endregion

    /// <summary>
    /// Both pooled items are returned, and the saved versions are set to -1 so items created later
    /// get their material applied again.
    /// </summary>
    public override void DisposeRenderingItems()
    {
        if (backRenderingItem != null)
        {
            backRenderingItem.ReturnObject();
            backRenderingItem = null;
            saveBackMaterialVersion = -1;
        }

        if (frontRenderingItem != null)
        {
            frontRenderingItem.ReturnObject();
            frontRenderingItem = null;
            saveFrontMaterialVersion = -1;
        }
    }

    #region Helper methods
    protected void DisconnectMesh(bool disposeMesh, bool setNoVertexBufferFlag)
    {
        var hasMesh = this.useMesh;
        if (hasMesh != null)
        {
            // Meshes cached by the scene, or already being disposed, are never disposed here.
            if (disposeMesh && !hasMesh.IsDisposed && !hasMesh.IsDisposing && !hasMesh.IsSceneCached)
                hasMesh.Dispose();

            // useMesh is cleared before the items are updated so they receive the empty-mesh
            // values.
            useMesh = null;

            if (frontRenderingItem != null)
            {
                UpdateRenderingItemMesh(frontRenderingItem);

                if (setNoVertexBufferFlag)
                    frontRenderingItem.Flags |= RenderingItemFlags.NoVertexBuffer;
            }

            if (backRenderingItem != null)
            {
                UpdateRenderingItemMesh(backRenderingItem);

                if (setNoVertexBufferFlag)
                    backRenderingItem.Flags |= RenderingItemFlags.NoVertexBuffer;
            }

            // Ownership is cleared so a later disconnect or Dispose does not dispose the mesh
            // again.
            this.disposeMesh = false; // this.VertexBuffer was disposed (if this.DisposeVertexBuffer was set to true)
            NotifyChange(SceneNodeDirtyFlags.MeshChanged);
        }
    }

    protected void DisconnectMaterial(bool disposeMaterial, bool disposeTexture, bool setNoMaterialDescriptorSetsFlag)
    {
        var hasMaterial = this.frontMaterial;
        if (hasMaterial == null)
            return;

        DisconnectMaterialFromRenderingItem(hasMaterial, frontRenderingItem, disposeMaterial, disposeTexture, setNoMaterialDescriptorSetsFlag);

        frontMaterial = null;
        // -1 forces the material to be applied again if one is assigned later.
        saveFrontMaterialVersion = -1;
    }

    protected void DisconnectBackMaterial(bool disposeMaterial, bool disposeTexture, bool setNoMaterialDescriptorSetsFlag)
    {
        var hasBackMaterial = this.backMaterial;
        if (hasBackMaterial == null)
            return;

        DisconnectMaterialFromRenderingItem(hasBackMaterial, backRenderingItem, disposeMaterial, disposeTexture, setNoMaterialDescriptorSetsFlag);

        backMaterial = null;
        saveBackMaterialVersion = -1;
    }

    private void DisconnectMaterialFromRenderingItem(Material material, RenderingItem? renderingItem, bool disposeMaterial, bool disposeTexture, bool setNoMaterialDescriptorSetsFlag)
    {
        // The material is disposed only when requested and not already disposed or disposing.
        if (disposeMaterial && !material.IsDisposed && !material.IsDisposing)
        {
            if (disposeTexture)
            {
                // First check if the material is a diffuse texture material (if yes, we need to dispose the texture resources separately)
                GpuImage? diffuseTexture;

                // A StandardMaterial has its DiffuseTexture cleared before the texture is
                // disposed, so it no longer refers to it. Other IDiffuseTextureMaterial types keep
                // the reference.
                if (material is StandardMaterial stdMaterial)
                {
                    diffuseTexture = stdMaterial.DiffuseTexture;
                    stdMaterial.DiffuseTexture = null;
                }
                else if (material is IDiffuseTextureMaterial diffuseTextureMaterial)
                {
                    diffuseTexture = diffuseTextureMaterial.DiffuseTexture;
                }
                else
                {
                    diffuseTexture = null;
                }

                // NOTE:
                // It can happen that we call this method (DisposeMaterial) twice - first when we change this ModelNode's material
                // and then again when a model is disposed. This means that we would dispose textures twice.
                // To prevent possible problem we first check if diffuseTexture.IsGpuDeviceCached is true and only dispose them if they are not cached.
                // Although this will not really prevent possible double disposal (when they are not cached)

                if (diffuseTexture != null && !diffuseTexture.IsGpuDeviceCached && !diffuseTexture.IsSceneCached)
                    diffuseTexture.Dispose();
            }

            // NOTE:
            // It can happen that we call this method (DisposeMaterial) twice - first when we change this ModelNode's material
            // and then again when a model is disposed. This means that we would dispose a material twice (by calling Dispose twice)
            // but this is now prevented by checking the material.IsDisposed property.
            material.Dispose();
        }

        // MaterialChanged is raised even when the material is only detached and not disposed.
        NotifyChange(SceneNodeDirtyFlags.MaterialChanged);

        if (renderingItem is not null)
        {
            // The item's material data is reset so it stops referring to the old material's
            // descriptor sets and technique.
            renderingItem.StateSortValue = 0;
            renderingItem.MaterialIndex = 0;
            renderingItem.EffectTechnique = null;

            renderingItem.MaterialDescriptorSets = null;

            // NoMaterialDescriptorSets marks the item as having no material bound; it is set only
            // when the material was disposed while in use.
            if (setNoMaterialDescriptorSetsFlag)
            {
                renderingItem.Flags |= RenderingItemFlags.NoMaterialDescriptorSets;
            }
        }
    }

    #endregion

    /// <summary>
    /// Category used for log output (full name of the ModelNode type).
    /// </summary>
    private static readonly string DebugCategory = typeof(ModelNode).FullName!;

    /// <summary>
    /// Overrided Dispose method that calls the base Dispose method and, if disposeMaterial was set to true, also Material.Dispose and BackMaterial.Dispose
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Exceptions are swallowed so base.Dispose always runs.
            try
            {
                // Items are returned to the pool before materials and the mesh are detached. When
                // there is no Scene, items are left in place.
                if (Scene != null)
                    DisposeRenderingItems();

                DisconnectMaterial(disposeMaterial, disposeTexture, setNoMaterialDescriptorSetsFlag: false);
                DisconnectBackMaterial(disposeMaterial, disposeTexture, setNoMaterialDescriptorSetsFlag: false);
                DisconnectMesh(disposeMesh, setNoVertexBufferFlag: false);
            }
            catch
            {
                // Ignore all exceptions in this method
            }
        }

        base.Dispose(disposing);
    }



    /// <summary>
    /// DisposeWithMaterial method sets the disposeMaterial and disposeMaterialTexture properties to true and then disposes the this ModelNode (Dispose() method call).
    /// </summary>
    /// <param name="disposeTexture"></param>
    public void DisposeWithMaterial(bool disposeTexture = true)
    {
        // The ownership flags are set before Dispose, which reads them when detaching the
        // materials.
        disposeMaterial = true;
        this.disposeTexture = disposeTexture;
        Dispose();
    }
}
