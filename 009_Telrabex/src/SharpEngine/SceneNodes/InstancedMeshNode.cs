#nullable enable
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// InstancedMeshNode defines a scene node that draws multiple instances of the same mesh using instancing.
/// All instances of the mesh are defined by the <see cref="WorldColorInstanceData"/> array.
/// </summary>
public class InstancedMeshNode : RenderedNode, IInstancedNode, IRayHitTestedObject
{
    private static readonly string ClassName = typeof(InstancedMeshNode).FullName!;

    private Mesh _mesh;
    private GpuBuffer? _instancesDataBuffer;
    private WorldColorInstanceData[]? _instancesData;
    private BoundingBox _instancesDataBoundingBox;
    private bool _isMaterialInstanceDataBufferDirty;

    /// <summary>
    /// Starts dirty so the first ray test builds the box cache.
    /// </summary>
    private bool _isLocalTransformDirty = true;
    private List<InstanceHit>? _sortedIntersectedItems;
    /// <summary>
    /// Per-instance boxes in node-local space. Slot i belongs to instance _startInstanceIndex + i.
    /// </summary>
    private BoundingBox[]? _localIntersectionBoundingBoxes;

    /// <summary>
    /// Rendering item that is used to render this node.
    /// </summary>
    protected RenderingItem? renderingItem;

    /// <summary>
    /// Material that is used to render the instances.
    /// </summary>
    protected StandardMaterial? material;

    private int _startInstanceIndex;
    private int _instancesCount;
    private bool _isBackFaceMaterial;
    private bool _isSolidColorMaterial;
    private bool _useAlphaBlend;
    private bool _isPreMultipliedAlphaColor;
    private bool _isUpdatingBounds = true;


    /// <summary>
    /// Gets a value indicating whether the <see cref="SingleObjectColor"/> will be used when rendering or if the vertex color from the instance is used.
    /// </summary>
    public bool IsUsingSingleObjectColor { get; private set; } = false;



    /// <summary>
    /// Gets or sets the mesh that is instanced.
    /// </summary>
    /// <value>The mesh.</value>
    /// <exception cref="System.ObjectDisposedException">The provided mesh is already disposed.</exception>
    public Mesh? Mesh
    {
        get => _mesh;
        set => SetMesh(value);
    }

    /// <summary>
    /// Gets or sets the first instance index that will be drawn. Set this properties only when rendering should start at some other instance than 0.
    /// </summary>
    public int StartInstanceIndex
    {
        get => _startInstanceIndex;
        set
        {
            if (_startInstanceIndex == value)
                return;

            _startInstanceIndex = value;
            _isLocalTransformDirty = true;
            // Changing the drawn range recomputes the bounds for the new range.
            UpdateRenderingItemInstances(invalidateBounds: true);
        }
    }

    /// <summary>
    /// Gets or sets the instances count that will be drawn. Set this properties only when rendering should stop before the end of the instances data array.
    /// </summary>
    public int InstancesCount
    {
        get => _instancesCount;
        set
        {
            if (_instancesCount == value)
                return;

            _instancesCount = value;
            UpdateRenderingItemInstances(invalidateBounds: true);
        }
    }

    /// <summary>
    /// Gets or sets a value that defines whether to render back-faces of triangles (true) or front-faces of triangles (false).
    /// </summary>
    public bool IsBackFaceMaterial
    {
        get => _isBackFaceMaterial;
        set
        {
            if (_isBackFaceMaterial == value)
                return;

            _isBackFaceMaterial = value;

            if (renderingItem != null)
            {
                // Updates the live item. New items get the flag in CreateRenderingItem.
                if (value)
                    renderingItem.Flags |= RenderingItemFlags.IsBackFaceMaterial;
                else
                    renderingItem.Flags &= (~RenderingItemFlags.IsBackFaceMaterial);
            }

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the rendering of the Material ignores the lighting (if set to true) or if the rendering colors are affected by lights (if set to false).
    /// </summary>
    public bool IsSolidColorMaterial
    {
        get => _isSolidColorMaterial;
        set
        {
            if (_isSolidColorMaterial == value)
                return;

            _isSolidColorMaterial = value;
            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);

            // OnUpdate passes the solid-color setting to the effect.
            _isMaterialInstanceDataBufferDirty = true;
        }
    }

    /// <summary>
    /// Gets or sets a value that enables blending (with colors on the background).
    /// </summary>
    public bool UseAlphaBlend
    {
        get => _useAlphaBlend;
        set
        {
            if (_useAlphaBlend == value)
                return;

            _useAlphaBlend = value;

            // A later UseSingleObjectColor overrides HasTransparency based on the color alpha.
            if (material != null)
                material.HasTransparency = value;

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the specified color of single object is premultiplied alpha format.
    /// </summary>
    public bool IsPreMultipliedAlphaColor
    {
        get => _isPreMultipliedAlphaColor;
        set
        {
            if (_isPreMultipliedAlphaColor == value)
                return;

            _isPreMultipliedAlphaColor = value;

            if (material != null)
                material.IsPreMultipliedAlphaColor = value;

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the node should update its bounds when updating instances data (true) or calling <see cref="UpdateInstancesData"/> method or if the bounding box will be set later (false).
    /// <para>
    /// Default value is true.
    /// </para>
    /// </summary>
    public bool IsUpdatingBounds
    {
        get => _isUpdatingBounds;
        // When false, bounds come only from the overloads that take a BoundingBox.
        set => _isUpdatingBounds = value;
    }

    #region Constructors
    /// <overloads>
    /// <summary>
    /// Initializes a new instance of the <see cref="InstancedMeshNode"/> class.
    /// </summary>
    /// </overloads>
    /// <summary>
    /// Initializes a new instance of the <see cref="InstancedMeshNode"/> class.
    /// </summary>
    public InstancedMeshNode()
        : this(name: null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InstancedMeshNode"/> class.
    /// </summary>
    /// <param name="name">human readable name that is used for identifying this instance</param>
    public InstancedMeshNode(string? name)
        : base(name)
    {
        Setup();
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="InstancedMeshNode"/> class.
    /// </summary>
    /// <param name="mesh">Mesh</param>
    /// <param name="name">human readable name that is used for identifying this instance</param>
    public InstancedMeshNode(Mesh mesh, string? name = null)
        : base(name)
    {
        _mesh = mesh;
        Setup();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InstancedMeshNode"/> class.
    /// </summary>
    /// <param name="mesh">Mesh</param>
    /// <param name="instancesData">Instances data</param>
    /// <param name="name">human readable name that is used for identifying this instance</param>
    public InstancedMeshNode(Mesh mesh, WorldColorInstanceData[] instancesData, string? name = null)
        : base(name)
    {
        _mesh = mesh;
        _instancesData = instancesData;
        // The whole array is drawn until the range is changed.
        _instancesCount = instancesData.Length;
        Setup();
    }

    /// <summary>
    /// Base setup method called from constructor to define initial values.
    /// </summary>
    private void Setup()
    {
        material = StandardMaterials.White;
        _instancesDataBoundingBox = BoundingBox.Undefined;
    }
    #endregion


    #region SetMeshInternal
    private void SetMesh(Mesh? mesh)
    {
        if (mesh == _mesh)
        {
            // No change
            return;
        }

        // Replacing the mesh never disposes the old one. The node disposes its mesh only in
        // Dispose.
        RemoveCurrentMesh(disposeMesh: false);


        // The field is declared non-nullable but holds null when no mesh is set.
        _mesh = mesh!;

        if (mesh != null)
        {
            CheckIfMeshIsDisposed(mesh);

            // If the node is not in a scene yet, OnInitializeSceneResources initializes the mesh
            // later.
            if (Scene != null && !mesh.IsInitialized)
                mesh.InitializeSceneResources(Scene);

            if (renderingItem != null)
                UpdateRenderingItemMesh();
        }

        NotifyChange(SceneNodeDirtyFlags.MeshChanged);
        _instancesDataBoundingBox = BoundingBox.Undefined; // Mesh changed - update bounding box
        // The new mesh has different bounds, so the instance bounds are recomputed.
        CalculateSetInstancesDataBoundingBox(force: true, calculateFinalBoundingBox: true);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Sets the instances data, creates the instances buffer and updates the bounding box.
    /// </summary>
    /// <param name="instancesData"></param>
    public void SetInstancesData(WorldColorInstanceData[] instancesData)
    {
        _instancesData = instancesData;
        // A new array always resets the drawn range to the whole array.
        _startInstanceIndex = 0;
        _instancesCount = instancesData.Length;

        UpdateInstancesData();
    }

    /// <summary>
    /// Call this method to define the instances data and update the bounding box of the mesh node.
    /// <para>
    /// Using this method is faster then after calling SetInstancesData to set localBoundingBox because and InvalidateBounds will cause the bounding box to be recalculated.
    /// </para>
    /// </summary>
    /// <param name="instancesData">Instances data</param>
    /// <param name="boundingBox">Bounding box</param>
    public void SetInstancesData(WorldColorInstanceData[] instancesData, BoundingBox boundingBox)
    {
        _instancesData = instancesData;
        _startInstanceIndex = 0;
        _instancesCount = instancesData.Length;

        UpdateInstancesData(updateBoundingBox: false);

        // Set after UpdateInstancesData(updateBoundingBox: false) so nothing recomputes over it.
        // UpdateLocalBoundingBox keeps it because the box is not undefined.
        _instancesDataBoundingBox = boundingBox;

        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Returns the <see cref="WorldColorInstanceData"/> array that was set with the <see cref="SetInstancesData(WorldColorInstanceData[])"/> method
    /// </summary>
    /// <returns>WorldColorInstanceData array</returns>
    public WorldColorInstanceData[]? GetWorldColorInstancesData()
    {
        return _instancesData;
    }

    /// <summary>
    /// Call this method after partial or complete changing of <see cref="WorldColorInstanceData"/> array that was set with the <see cref="SetInstancesData(WorldColorInstanceData[])"/> method.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when instances data was not set by calling <see cref="SetInstancesData(WorldColorInstanceData[])"/>.</exception>
    public void UpdateInstancesData(bool updateBoundingBox = true)
    {
        if (_instancesData == null)
            throw new System.InvalidOperationException("Cannot call UpdateInstancesData because instances data was not set by calling SetInstancesData method.");


        UpdateInstancesBufferForRendering();

        if (renderingItem != null && _instancesDataBuffer != null)
        {
            // Slot 0 of the item's additional vertex buffers always holds the instance buffer. The
            // existing array is reused when present.
            if (renderingItem.AdditionalVertexBuffers != null && renderingItem.AdditionalVertexBuffers.Length > 0)
                renderingItem.AdditionalVertexBuffers[0] = _instancesDataBuffer.Buffer;
            else
                renderingItem.AdditionalVertexBuffers = new Telrabex.Vulkan.Buffer[] { _instancesDataBuffer.Buffer };

            // The range is revalidated because the new array may be shorter than the previous one.
            UpdateRenderingItemInstances(invalidateBounds: false);
        }


        // Clearing to Undefined is what makes the recalculation below take effect.
        if (updateBoundingBox)
        {
            _instancesDataBoundingBox = BoundingBox.Undefined;
            CalculateSetInstancesDataBoundingBox(force: true, calculateFinalBoundingBox: true);
        }
    }

    /// <summary>
    /// Call this method after partial changing of <see cref="WorldColorInstanceData"/> array that was set with the <see cref="SetInstancesData(WorldColorInstanceData[])"/> method.
    /// </summary>
    /// <param name="boundingBox">Bounding box</param>
    public void UpdateInstancesData(BoundingBox boundingBox)
    {
        UpdateInstancesData(updateBoundingBox: false);

        _instancesDataBoundingBox = boundingBox;
        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Defines the range of instances that will be drawn in the next rendering pass.
    /// <para>
    /// Use this method only when the instances data is already set by calling SetInstancesData method and we need to draw only a subset of instances
    /// without changing the source instances data..
    /// </para>
    /// </summary>
    /// <param name="startInstanceIndex">Start instance index</param>
    /// <param name="instancesCount">Instances count</param>
    public void SetInstancesRange(int startInstanceIndex, int instancesCount, BoundingBox boundingBox)
    {
        _startInstanceIndex = startInstanceIndex;
        _instancesCount = instancesCount;
        _isLocalTransformDirty = true;
        UpdateRenderingItemInstances(invalidateBounds: false);

        // The supplied box replaces the computed one because invalidateBounds is false above. It
        // should cover only instances start..start+count-1.
        _instancesDataBoundingBox = boundingBox; // Set the bounding box only for range of instances that will be displayed
        UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Sets the <see cref="SingleObjectColor"/> to drawing instances (IsUsingSingleObjectColor property is set to true).
    /// </summary>
    /// <param name="objectColor">Object color</param>
    public void UseSingleObjectColor(Color4 objectColor)
    {
        if (material != null)
        {
            // Alpha >= 1 counts as opaque. A non-premultiplied color (1, 0.5, 0, 0.5) becomes
            // DiffuseColor (0.5, 0.25, 0) with Opacity 0.5 and transparency on.
            float alpha = objectColor.Alpha;
            var isOneAlpha = alpha >= 1.0f;

            if (_isPreMultipliedAlphaColor || isOneAlpha)
            {
                // If _isPreMultipliedAlphaColor is true, the specified objectColor is already premultiplied and we can just set the DiffuseColor to RGB component
                material.DiffuseColor = objectColor.ToColor3();
            }
            else
            {
                // _isPreMultipliedAlphaColor  is not true - mutiply color with alpha (to get correct output when HasTransparency is true)
                material.DiffuseColor = new Color3(objectColor.Red * alpha, objectColor.Green * alpha, objectColor.Blue * alpha);
            }

            material.Opacity = alpha;
            material.HasTransparency = !isOneAlpha; // If alpha is one - no transparency is required
            // DiffuseColor is premultiplied on both branches, so the flag is always true here
            // whatever _isPreMultipliedAlphaColor says.
            material.IsPreMultipliedAlphaColor = true;
        }

        IsUsingSingleObjectColor = true;

        NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        // OnUpdate pushes the single-color choice to the effect.
        _isMaterialInstanceDataBufferDirty = true;
    }


    /// <summary>
    /// Uses the vertex colors in instance object that were set by using SetInstancesData method to color the instances (IsUsingSingleObjectColor property is set to false).
    /// </summary>
    public void UseInstanceObjectColor()
    {
        // Returns early when instance colors are already in use, so the material is not reset
        // again.
        if (!IsUsingSingleObjectColor)
            return;

        IsUsingSingleObjectColor = false;

        if (material != null)
        {
            // Neutral white at full opacity leaves the per-instance colors unchanged. Transparency
            // falls back to UseAlphaBlend.
            material.DiffuseColor = Color3.White;
            material.Opacity = 1.0f;
            material.HasTransparency = _useAlphaBlend;
            material.IsPreMultipliedAlphaColor = _isPreMultipliedAlphaColor;

            _isMaterialInstanceDataBufferDirty = true;
        }

        NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
    }
    #endregion

    #region UpdateInstancesDataBuffer
    private void UpdateInstancesBufferForRendering()
    {
        // The old buffer is always released first, so every update re-creates the whole buffer,
        // even after a partial change of the array.
        DisposeInstanceBuffer();

        // An empty array, or no scene or GPU device yet, leaves the node without an instance
        // buffer. OnInitializeSceneResources retries once the scene is available.
        if (_instancesData == null || _instancesData.Length == 0 || Scene == null || Scene.GpuDevice == null)
            return;

        // Later edits to the array reach the GPU only through UpdateInstancesData, which rebuilds
        // this buffer.
        _instancesDataBuffer = Scene.GpuDevice.CreateBuffer(_instancesData,
            BufferUsageFlags.VertexBuffer,
            isDeviceLocal: true,
            canUseBatchStagingDataUpload: true,
            name: Name + "_InstanceData");

        // Instance World matrices may have changed, so the cached ray-test boxes must be rebuilt.
        _isLocalTransformDirty = true;
        NotifyChange(SceneNodeDirtyFlags.MeshVertexBufferDataChanged);
    }
    #endregion

    #region Overriden methods

    // Thread safe method
    /// <exception cref="System.ObjectDisposedException">Thrown when method is called on a disposed object for which the IsDisposed returns true.</exception>
    /// <exception cref="System.InvalidOperationException">Thrown when scene or GPU resource create inside this method requires calling this method not from a render thread.</exception>
    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        if (_mesh != null && !_mesh.IsInitialized)
            _mesh.InitializeSceneResources(scene);

        if (material != null && !material.IsInitialized)
        {
            material.InitializeSceneResources(scene);

            // Material instance data is written here once. Later changes are pushed from OnUpdate
            // through _isMaterialInstanceDataBufferDirty.
            if (material.Effect is StandardEffect standardEffect)
                standardEffect.SetMaterialInstanceData(material, _isSolidColorMaterial, IsUsingSingleObjectColor);
        }

        // Covers instance data that was set before the node was added to a scene.
        if (_instancesDataBuffer == null)
            UpdateInstancesBufferForRendering();

        base.OnInitializeSceneResources(scene, gpuDevice);
    }



    /// <summary>
    /// Collects the rendering item for this scene node and adds it to the rendering layer.
    /// </summary>
    /// <param name="renderingContext">Rendering context</param>
    public override void CollectRenderingItems(RenderingContext renderingContext)
    {
        if (renderingItem != null)
        {
            // The rendering item is rebuilt on every collection and the old one is returned to its
            // pool, so no item state survives between collections.
            renderingItem.ReturnObject(); // Instances creation data changed - create a new rendering item
            renderingItem = null;
        }

        CreateRenderingItem();

        if (renderingItem == null)
            return; // This may be a mesh node without any instances created


        UpdateRenderingItemMaterial(material, renderingContext);

        var renderingLayer = GetRenderingLayer(material, _mesh);

        if (renderingLayer != null && renderingItem != null)
            renderingLayer.Add(renderingItem, material?.Effect);
    }

    /// <inheritdoc />
    protected override void OnUpdate()
    {
        // Deferred to the update pass so several property changes cause one effect update.
        if (_isMaterialInstanceDataBufferDirty)
        {
            if (material != null)
            {
                if (material.Effect is StandardEffect standardEffect)
                    standardEffect.SetMaterialInstanceData(material, _isSolidColorMaterial, IsUsingSingleObjectColor);
            }

            _isMaterialInstanceDataBufferDirty = false;
        }


        // The mesh was disposed elsewhere while this node still uses it. The node reports it and
        // detaches the mesh so it is no longer drawn.
        if (Scene != null && Scene.DirtyFlags.HasFlag(SceneDirtyFlags.MeshDisposed) && Mesh != null && Mesh.IsDisposed)
        {
            // The mesh was disposed while it is still used by this node
            DisposeDiagnostics.ReportMeshDisposal(this, Mesh, true, ClassName);
            // The mesh is already disposed, so it is only detached here.
            RemoveCurrentMesh(disposeMesh: false);
        }

        base.OnUpdate();
    }

    private void CreateRenderingItem()
    {
        // Without a scene, mesh or material no item is created, and CollectRenderingItems then
        // adds nothing.
        if (Scene == null || _mesh == null || material == null)
            return;

        var vertexBuffer = _mesh.VertexBuffer;
        if (vertexBuffer == null)
        {
            // Mesh is not yet initialized
            return;
        }


        renderingItem = RenderingItem.CreateFromPool(this, null);
        renderingItem.WorldBoundingBox = WorldBoundingBox;
        renderingItem.IsVisible = IsVisible;
        renderingItem.MatricesDescriptorSets = DescriptorSets;
        renderingItem.MatrixIndex = MatrixIndex;
        

        // Without an instance buffer the item gets no instance vertex buffer and its instance
        // range is not set here.
        if (_instancesDataBuffer != null)
        {
            renderingItem.AdditionalVertexBuffers = new Telrabex.Vulkan.Buffer[1];
            renderingItem.AdditionalVertexBuffers[0] = _instancesDataBuffer.Buffer;
            
            UpdateRenderingItemInstances(invalidateBounds: false);
        }

        UpdateRenderingItemMesh();


        // The back-face flag must be re-applied because every collection creates a fresh item.
        if (IsBackFaceMaterial)
            renderingItem.Flags |= RenderingItemFlags.IsBackFaceMaterial;
    }

    /// <summary>
    /// Updates the mesh related properties of the rendering item when the mesh changes
    /// </summary>
    protected void UpdateRenderingItemMesh()
    {
        if (renderingItem == null)
            return;

        if (_mesh != null)
        {
            // Buffer.Null stands in for buffers that are not created yet.
            renderingItem.VertexBuffer = _mesh.VertexBuffer?.Buffer ?? Telrabex.Vulkan.Buffer.Null;
            renderingItem.IndexBuffer  = _mesh.IndexBuffer?.Buffer  ?? Telrabex.Vulkan.Buffer.Null;
            renderingItem.IndexBufferType = _mesh.IndexBufferType;
            
            renderingItem.VertexCount  = _mesh.VertexCount;
            renderingItem.IndexCount   = _mesh.IndexCount;
            renderingItem.VertexBufferDescription = _mesh.VertexBufferDescription;
            renderingItem.PrimitiveTopology = _mesh.PrimitiveTopology;
        }
        else
        {
            renderingItem.VertexBuffer = Telrabex.Vulkan.Buffer.Null;
            renderingItem.IndexBuffer  = Telrabex.Vulkan.Buffer.Null;
            renderingItem.VertexCount  = 0;
            renderingItem.IndexCount   = 0;
            renderingItem.InstanceCount = 0;
        }
    }

    /// <inheritdoc />
    public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
    {
        if (_instancesDataBoundingBox.IsUndefined && updateIfDirty)
            CalculateSetInstancesDataBoundingBox();

        if (_instancesDataBoundingBox.IsUndefined)
            return Vector3.Zero; // No data in the mesh

        var localPosition = _instancesDataBoundingBox.GetCenterPosition();

        if (applyTransformation && Transform != null && !Transform.IsIdentity)
            localPosition = Vector3.Transform(localPosition, Transform.Value);

        return localPosition;
    }

    /// <summary>
    /// Pushes the clamped range to the rendering item without changing the fields. A range beyond
    /// the array is kept as set, so it takes effect if a longer array is set later.
    /// </summary>
    private void UpdateRenderingItemInstances(bool invalidateBounds)
    {
        if (renderingItem != null)
        {
            // Note: we copy _startInstanceIndex and _instancesCount to local variables so that the validation does not change the fields

            var clampedStartInstanceIndex = _startInstanceIndex;
            var clampedInstancesCount = _instancesCount;
            ValidateInstancesData(ref clampedStartInstanceIndex, ref clampedInstancesCount);


            // The uint casts hold because validation never returns negative values. The item is
            // only touched when the drawn range changes.
            if (renderingItem.FirstInstance != (uint)clampedStartInstanceIndex || renderingItem.InstanceCount != (uint)clampedInstancesCount)
            {
                renderingItem.FirstInstance = (uint)clampedStartInstanceIndex;
                renderingItem.InstanceCount = (uint)clampedInstancesCount;

                // Note:
                // Instances buffer was not changed - only the start or the instance count to render
            }
        }

        // Instance bounds cover only the drawn range. The box is set to Undefined first because
        // CalculateSetInstancesDataBoundingBox recomputes only an undefined box.
        if (invalidateBounds)
        {
            _instancesDataBoundingBox = BoundingBox.Undefined;
            NotifyChange(SceneNodeDirtyFlags.MeshVertexBufferDataChanged);
            CalculateSetInstancesDataBoundingBox(force: true, calculateFinalBoundingBox: true);
        } 
    }

    /// <summary>
    /// UpdateRenderingItemMaterial method updates RenderingItem material related properties (like NormalTexture and DiffuseTexture descriptor sets and MaterialIndex property).
    /// <para>
    /// This method is usually called only once after the material is set.
    /// </para>
    /// </summary>
    /// <param name="material">the material that is used to render a mesh object</param>
    /// <param name="renderingContext">rendering context</param>
    private void UpdateRenderingItemMaterial(Telrabex.SharpEngine.Materials.Material? material, RenderingContext renderingContext)
    {
        if (material == null || renderingItem == null || Scene == null)
        {
            Log.Warn?.Write(ClassName, Id, "material or renderingItem or Scene is null in UpdateRenderingItemMaterial");
            return;
        }

        renderingItem.MaterialIndex = material.MaterialIndex;

        // A material without its own effect is drawn with the standard effect.
        var effect = material.Effect ?? renderingContext.EffectsManager.GetStandardEffect();

        effect.ApplyRenderingItemMaterial(renderingItem, material, renderingContext);
    }

    /// <inheritdoc />
    protected override Telrabex.SharpEngine.RenderingLayers.RenderingLayer? GetRenderingLayer(Telrabex.SharpEngine.Materials.Material? material, Mesh? mesh)
    {
        if (Scene == null)
            return null; // Not added to the Scene yet

        Telrabex.SharpEngine.RenderingLayers.RenderingLayer renderingLayer;
        // A custom layer always wins. Otherwise transparent materials go to the transparent layer
        // and everything else goes to the complex geometry layer.
        if (CustomRenderingLayer != null)
        {
            renderingLayer = CustomRenderingLayer;
        }
        else if (material is Telrabex.SharpEngine.Materials.ITransparentMaterial transparentMaterial && transparentMaterial.HasTransparency)
        {
            renderingLayer = Scene.TransparentRenderingLayer;
        }
        else
        {
            renderingLayer = Scene.ComplexGeometryRenderingLayer;
        }

        return renderingLayer;
    }

    /// <inheritdoc />
    protected override void OnWorldMatrixChanged()
    {
        // Matrix index and descriptor sets can change when the world matrix data is updated, so
        // the live item is refreshed as well.
        Scene?.UpdateSceneNodeWorldMatrixData(this);

        if (renderingItem != null)
        {
            renderingItem.MatrixIndex = MatrixIndex;
            renderingItem.MatricesDescriptorSets = DescriptorSets;
        }

        base.OnWorldMatrixChanged();
    }

    /// <summary>
    /// Computes the current mesh node object's bounding box. Returned values is in local (model) space.
    /// </summary>
    /// <param name="updateIfDirty">
    /// When this parameter is set to true then the returned bounding box is always up to date;
    /// When set to false then world bounding box is updated only if it was previously calculated (and this can save the update time).
    /// </param>
    /// <returns>
    /// <see cref="BoundingBox" />
    /// </returns>
    public override BoundingBox GetLocalBoundingBox(bool updateIfDirty = true)
    {
        if (updateIfDirty)
        {
            // Recomputes when either box is undefined or the transform changed. A range set by
            // SetInstancesRange keeps its supplied box.
            if (localBoundingBox.IsUndefined || _instancesDataBoundingBox.IsUndefined || (DirtyFlags & SceneNodeDirtyFlags.TransformChanged) != 0)
                UpdateLocalBoundingBox();
        }

        return localBoundingBox;
    }

    /// <summary>
    /// Helper method to set diffuse texture from a GpuImage object.
    /// <para>
    /// This method also sets CommonSamplerType to Mirror. This is commonly expected behaviour when applying own textures.
    /// </para>
    /// <para>
    /// Note that setting texture will change the mesh material. If you do not want to affect its material, first freeze it or clone it.
    /// </para>
    /// </summary>
    /// <param name="diffuseTexture"> Diffuse texture GpuImage object </param>
    /// <param name="diffuseTextureSamplerType"> Diffuse texture sampler type - default is CommonSamplerTypes.Mirror </param>
    /// <param name="alphaClipThreshold">The alpha clip threshold (default is 0.5)</param>
    public void SetDiffuseTexture(GpuImage? diffuseTexture, CommonSamplerTypes diffuseTextureSamplerType = CommonSamplerTypes.Mirror, float alphaClipThreshold = 0.5f)
    {
        SetDiffuseTexture(diffuseTexture, Color3.White, diffuseTextureSamplerType, alphaClipThreshold);
    }

    /// <summary>
    /// Helper method to set diffuse texture from a GpuImage object.
    /// <para>
    /// Note that setting texture will change the mesh material. If you do not want to affect its material, first freeze it or clone it.
    /// </para>
    /// </summary>
    /// <param name="diffuseTexture"> Diffuse texture GpuImage object </param>
    /// <param name="diffuseTextureSampler"> Diffuse texture GpuSampler object </param>
    /// <param name="alphaClipThreshold">The alpha clip threshold (default is 0.5)</param>
    public void SetDiffuseTexture(GpuImage? diffuseTexture, GpuSampler diffuseTextureSampler, float alphaClipThreshold = 0.5f)
    {
        SetDiffuseTexture(diffuseTexture, Color3.White, diffuseTextureSampler, alphaClipThreshold);
    }

    /// <summary>
    /// Helper method to set diffuse texture from a GpuImage object.
    /// <para>
    /// This method also sets CommonSamplerType to Mirror and sets the diffuse material color to the specified colorMask. This is commonly expected behaviour when applying own textures.
    /// </para>
    /// <para>
    /// Note that setting texture will change the mesh material. If you do not want to affect its material, first freeze it or clone it.
    /// </para>
    /// </summary>
    /// <param name="diffuseTexture"> Diffuse texture GpuImage object </param>
    /// <param name="colorMask"> Diffuse color mask </param>
    /// <param name="diffuseTextureSamplerType"> Diffuse texture sampler type - default is CommonSamplerTypes.Mirror </param>
    /// <param name="alphaClipThreshold">The alpha clip threshold (default is 0.5)</param>
    public void SetDiffuseTexture(GpuImage? diffuseTexture, Color3 colorMask, CommonSamplerTypes diffuseTextureSamplerType = CommonSamplerTypes.Mirror, float alphaClipThreshold = 0.5f)
    {
        if (material == null)
            return;

        material.DiffuseTexture = diffuseTexture;
        if (diffuseTexture != null)
        {
            material.DiffuseColor = colorMask;
            material.DiffuseTextureSamplerType = diffuseTextureSamplerType;
            material.AlphaClipThreshold = alphaClipThreshold;

            // HasTransparency is only ever turned on here. Clearing the texture or using an opaque
            // texture does not turn it off.
            if (diffuseTexture.HasTransparentPixels)
                material.HasTransparency = true;
        }
    }

    /// <summary>
    /// Helper method to set diffuse texture from a GpuImage object.
    /// <para>
    /// This method also sets the diffuse material color to the specified colorMask. This is commonly expected behaviour when applying own textures.
    /// </para>
    /// <para>
    /// Note that setting texture will change the mesh material. If you do not want to affect its material, first freeze it or clone it.
    /// </para>
    /// </summary>
    /// <param name="diffuseTexture"> Diffuse texture GpuImage object </param>
    /// <param name="diffuseTextureSampler"> Diffuse texture GpuSampler object </param>
    /// <param name="colorMask"> Diffuse color mask </param>
    /// <param name="alphaClipThreshold">The alpha clip threshold (default is 0.5)</param>
    public void SetDiffuseTexture(GpuImage? diffuseTexture, Color3 colorMask, GpuSampler diffuseTextureSampler, float alphaClipThreshold = 0.5f)
    {
        if (material == null)
            return;

        material.DiffuseTexture = diffuseTexture;
        if (diffuseTexture != null)
        {
            material.DiffuseColor = colorMask;
            material.AlphaClipThreshold = alphaClipThreshold;
            material.SetDiffuseTextureSampler(diffuseTextureSampler);

            if (diffuseTexture.HasTransparentPixels)
                material.HasTransparency = true;
        }
    }
    #endregion

    #region UpdateLocalBoundingBox
    /// <summary>
    /// Recalculates the local bounding box from the bounding box of the instances data and the Transform.
    /// </summary>
    protected override void UpdateLocalBoundingBox()
    {
        // Called without calculateFinalBoundingBox, so it cannot re-enter this method.
        CalculateSetInstancesDataBoundingBox();

        var newBoundingBox = _instancesDataBoundingBox;

        if (!newBoundingBox.IsUndefined)
        {
            var transformation = this.Transform;
            // Instance bounds are in the node's model space. The node Transform is applied on top
            // to give the local bounding box.
            if (transformation != null && !transformation.IsIdentity)
                newBoundingBox.Transform(transformation.Value); // This node has a transformation, so apply it to the bounding box
        }

        // LocalBoundingBoxChanged is raised only on a real change, to avoid needless dirty
        // propagation.
        if (newBoundingBox != localBoundingBox)
        {
            localBoundingBox = newBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }

        base.UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Recalculates the bounding box defined by setting the Instances collection (<see cref="_instancesData"/> field).
    /// Comparison with <see cref="Transform"/> and re-calculation of the <see cref="BoundingBox"/> is done in the
    /// <see cref="UpdateLocalBoundingBox"/>.
    /// </summary>
    /// <param name="force">Forces an update and discards caching logic</param>
    /// <param name="calculateFinalBoundingBox">Forces a calculation of the final <see cref="BoundingBox"/></param>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private void CalculateSetInstancesDataBoundingBox(bool force = false, bool calculateFinalBoundingBox = false)
    {
        // When _isUpdatingBounds is false, the instance bounds stay at whatever box was last
        // supplied, or Undefined.
        if (_instancesData == null || _mesh == null || !_isUpdatingBounds)
            return;

        // Optimizations:
        // Don't calculate bounds if:
        // Bounds are up-to-date
        // Instances aren't set yet
        // We don't force bounds calculation
        // TransformChanged dirty flag is set
        if (!force && !_instancesDataBoundingBox.IsUndefined && DirtyFlags.HasFlag(SceneNodeDirtyFlags.TransformChanged))
            return;

        // A mesh without bounds leaves the instance bounds as they are, so local bounds stay
        // undefined until a box can be computed.
        var meshBoundingBox = _mesh.BoundingBox;
        if (meshBoundingBox.IsUndefined)
            return;

        // This is the only place the instance bounds are recomputed. Callers that need fresh
        // bounds set _instancesDataBoundingBox to Undefined first.
        if (_instancesDataBoundingBox.IsUndefined)
        {
            var startInstanceIndex = _startInstanceIndex;
            var instancesCount = _instancesCount;
            ValidateInstancesData(ref startInstanceIndex, ref instancesCount);

            // The union of the mesh box transformed by each instance World matrix in the validated
            // range.
            _instancesDataBoundingBox = WorldColorInstanceData.GetInstancesDataBounds(_instancesData, meshBoundingBox, startInstanceIndex, instancesCount);
        }

        // UpdateLocalBoundingBox calls back into this method with calculateFinalBoundingBox false,
        // so the recursion stops after one level.
        if (calculateFinalBoundingBox)
            UpdateLocalBoundingBox();
    }

    /// <summary>
    /// Prevent looping over array out of bounds: ensure StartInstance >= 0 && InstanceCount >= 0 && StartInstance:(StartInstance + InstanceCount) <= _instancesData.Length.
    /// </summary>
    /// <param name="startInstanceIndex"></param>
    /// <param name="instancesCount"></param>
    private void ValidateInstancesData(ref int startInstanceIndex, ref int instancesCount)
    {
        // Clamps a range so that start >= 0, count >= 0 and start + count <= length. With length
        // 10: start 8 and count 5 gives count 2. Start 12 gives start 0 and count 0. Start 10
        // gives count 0.
        if (startInstanceIndex < 0)
            startInstanceIndex = 0;

        if (instancesCount < 0)
            instancesCount = 0;

        // Without instance data only the sign is clamped, so both values are still never negative.
        if (_instancesData == null)
            return;

        if (startInstanceIndex > _instancesData.Length)
        {
            startInstanceIndex = 0;
            instancesCount = 0;
        }
        
        // Note that instanceCount can be 0 - this is the case when instances are not shown
        if (startInstanceIndex + instancesCount > _instancesData.Length)
            instancesCount = _instancesData.Length - startInstanceIndex; // Use only the last remaining part
    }

    #endregion

    #region IRayHitTestedObject interface implementation
    /// <summary>
    /// Gets the closest hit result for the hit test operation between mesh node and ray.
    /// <para>
    /// hitTestContext can specify some options - for example to get information about UV of hit position
    /// </para>
    /// </summary>
    /// <param name="localRay">Ray in local coordinates of this scene node</param>
    /// <param name="hitTestContext">HitTestContext</param>
    /// <returns>
    /// <c>null</c> if there is no hit; otherwise closest RayHitTestResult
    /// </returns>
    /// <remarks>
    /// Note that returned RayHitTestResult model space position and HitTestContext positions (like UV and tangents) are in local coordinates.
    /// The values are not transformed into space of a containing scene node.
    /// </remarks>
    public RayHitTestResult? GetClosestHitResult(ref Ray localRay, HitTestContext hitTestContext)
    {
        return GetNextHitResult(ref localRay, hitTestContext, previousHitResult: null, useNext: false);
    }

    /// <summary>
    /// Gets the next hit result on the ray.
    /// <para>
    /// hitTestContext can specify some options - for example to get information about UV of hit position
    /// </para>
    /// </summary>
    /// <param name="localRay">Ray in local coordinates of this scene node</param>
    /// <param name="hitTestContext">HitTestContext</param>
    /// <param name="previousHitResult">Previous hit result</param>
    /// <returns>Hit result or null if no more hits are found</returns>
    public RayHitTestResult? GetNextHitResult(ref Ray localRay, HitTestContext hitTestContext, RayHitTestResult? previousHitResult)
    {
        return GetNextHitResult(ref localRay, hitTestContext, previousHitResult, useNext: true);
    }

    private RayHitTestResult? GetNextHitResult(ref Ray localRay, HitTestContext hitTestContext, RayHitTestResult? previousHitResult, bool useNext)
    {
        // Hidden or non hit-testable nodes, and nodes without instance data, never report hits.
        if (!IsVisible || !IsHitTestVisible || _instancesData == null)
            return null;

        var rayHitTestObject = _mesh as IRayHitTestedObject;
        if (rayHitTestObject == null)
            return null; // mesh cannot be checked for ray hit

        var getOnlyFrontFacingTriangles = hitTestContext.HitTestOptions.GetOnlyFrontFacingTriangles;

        if (IsBackFaceMaterial && getOnlyFrontFacingTriangles)
            return null; // front-face triangles are skipped, but we are interested in back-face triangles only -> no hit


        var meshBoundingBox = _mesh!.BoundingBox;

        if (meshBoundingBox.IsUndefined)
            return null;


        // Check if ray intersects bounding boxes of instances.
        // The _sortedIntersectedItems list is sorted by the distance from the ray origin to the intersected bounding box.
        // When previousHitResult is a RayInstancedHitTestResult, the list from the previous call is reused.
        var rayInstancedHitTestResult = previousHitResult as RayInstancedHitTestResult;
        // The list is rebuilt only for a fresh query. When previousHitResult came from this node,
        // the list from the earlier call is reused, so the same ray must be passed again.
        if (rayInstancedHitTestResult == null)
            GetIntersectionItemsForRay(ref localRay);
        
        // Check if we calculated _sortedIntersectedItems
        if (_sortedIntersectedItems == null)
            return null;

        // No instance box is crossed by the ray, so no mesh test is needed.
        var intersectionCount = _sortedIntersectedItems.Count;
        if (intersectionCount == 0)
            return null; // none of the instance bounding boxes intersected the ray

        int startIndex;
        if (rayInstancedHitTestResult == null)
        {
            startIndex = 0;
        }
        else
        {
            // Find item with rayInstancedHitTestResult.HitInstanceIndex
            
            startIndex = -1;
            
            // Resumes at the instance of the previous hit rather than after it. The mesh can then
            // return further hits inside that same instance before farther instances are tried.
            for (int i = 0; i < intersectionCount; i++)
            {
                if (_sortedIntersectedItems[i].InstanceIndex == rayInstancedHitTestResult.HitInstanceIndex)
                {
                    startIndex = i;
                    break;
                }
            }

            // The previous instance is not in the current list, so there is no position to
            // continue from.
            if (startIndex == -1)
                return null; // HitInstanceIndex was not found in the list of intersected items
        }

        // Starts at 0 for a new query, or at the previous hit's instance when continuing.
        for (var i = startIndex; i < intersectionCount; i++)
        {
            var instanceIndex = _sortedIntersectedItems[i].InstanceIndex;
            var worldTransformation = _instancesData[instanceIndex].World;

            // A singular World matrix, for example one with zero scale, cannot be inverted. That
            // instance is skipped and can never be hit.
            if (!Matrix4x4.Invert(worldTransformation, out var invertedWorldTransformationMatrix))
                continue;
            
            var transformedRay = localRay; // We do not transform the ray but we transform the object with its instance data
            // The ray is moved into the mesh's own space, so the mesh hit test runs unchanged for
            // every instance.
            transformedRay.Transform(invertedWorldTransformationMatrix);


            // Important: when checking an instance that is not the instance of the previous hit, the previous hit result must not be passed to the mesh
            if (rayInstancedHitTestResult != null && rayInstancedHitTestResult.HitInstanceIndex != instanceIndex)
                previousHitResult = null;


            RayHitTestResult? hitResult;
            // Closest queries ask each instance for its closest hit. Next queries pass
            // previousHitResult only while it belongs to the same instance.
            if (useNext)
                hitResult = rayHitTestObject.GetNextHitResult(ref transformedRay, hitTestContext, previousHitResult);
            else
                hitResult = rayHitTestObject.GetClosestHitResult(ref transformedRay, hitTestContext);

            if (hitResult == null)
                continue;


            // The hit is reported for this node, not for the shared mesh.
            hitResult.HitSceneNode = this;

            // Update the position to world coordinates
            hitResult.HitPosition = Vector3.Transform(hitResult.HitPosition, worldTransformation);
            // The distance is recomputed after HitPosition was mapped back to node-local space.
            // The mesh measured it in its own space, so a scale of 2 turns a mesh distance of 1
            // into 2.
            hitResult.DistanceToRayOrigin = (localRay.Position - hitResult.HitPosition).Length();

            // Wrapping the result with the instance index lets the next GetNextHitResult call find
            // where to resume.
            return new RayInstancedHitTestResult(hitResult, instanceIndex);
        }


        return null;
    }

    private void GetIntersectionItemsForRay(ref Ray localRay)
    {
        if (_sortedIntersectedItems == null)
            _sortedIntersectedItems = new List<InstanceHit>();
        else
            _sortedIntersectedItems.Clear();

        if (_instancesData == null || _mesh == null)
            return;

        var meshBoundingBox = _mesh.BoundingBox;
        if (meshBoundingBox.IsUndefined)
            return;

        // The per-instance boxes depend only on the mesh bounds and each instance's World matrix.
        // They are rebuilt when the instance buffer was rebuilt, on the first test, or when the
        // count no longer matches the cache length. Otherwise the cached boxes are reused and only
        // the ray is tested again.
        var startInstanceIndex = _startInstanceIndex;
        var instancesCount = _instancesCount;
        ValidateInstancesData(ref startInstanceIndex, ref instancesCount);

        if (_isLocalTransformDirty || _localIntersectionBoundingBoxes == null || _localIntersectionBoundingBoxes.Length != instancesCount)
        {
            // _isLocalTransformDirty or first time check or _instancesDataCount changed - optimize bounding box calculation
            if (_localIntersectionBoundingBoxes == null || _localIntersectionBoundingBoxes.Length < instancesCount)
                _localIntersectionBoundingBoxes = new BoundingBox[instancesCount];

            for (var i = 0; i < instancesCount; i++)
            {
                // Cache slot i holds the instance at array index _startInstanceIndex + i.
                // InstanceHit stores the array index, so later lookups into _instancesData need no
                // offset.
                var instanceIndex = i + startInstanceIndex;

                // The mesh box is moved by the instance World matrix into node-local space. The
                // ray is already in that space.
                meshBoundingBox.Transform(in _instancesData[instanceIndex].World, out var localInstancedBoundingBox);

                _localIntersectionBoundingBoxes[i] = localInstancedBoundingBox;

                var hasIntersection = localRay.RayIntersectsBox(ref localInstancedBoundingBox, out var distance);
                if (!hasIntersection)
                    continue;

                _sortedIntersectedItems.Add(new InstanceHit(instanceIndex, distance));
            }

            _isLocalTransformDirty = false;
        }
        else
        {
            for (var i = 0; i < instancesCount; i++)
        {
                // Uses the boxes from the last rebuild. The hit index is again offset by
                // _startInstanceIndex so it matches the rebuild branch.
                var hasIntersection = localRay.RayIntersectsBox(ref _localIntersectionBoundingBoxes[i], out var distance);
            if (!hasIntersection)
                    continue;

                _sortedIntersectedItems.Add(new InstanceHit(i + startInstanceIndex, distance));
            }
        }

        // Entry distance to each instance box, nearest first. The hit loop tries instances in this
        // order and returns the first one whose mesh reports a hit.
        if (_sortedIntersectedItems.Count > 1)
            _sortedIntersectedItems.Sort((a, b) => a.Distance.CompareTo(b.Distance)); // Sort items list ascending by distance from ray origin
    }

    #region Dispose
    private void DisposeInstanceBuffer()
    {
        // Save _instanceDataBuffer to localInstanceDataBuffer and set _instanceDataBuffer to null in single operation - this ensures Update thread that the internal is not disposed
        var localInstanceDataBuffer = _instancesDataBuffer;
        if (localInstanceDataBuffer != null)
        {
            // The field is cleared before Dispose so the buffer is never reachable through the
            // node while it is being disposed.
            _instancesDataBuffer = null;

            if (renderingItem != null)
            {
                // Remove the instances buffer from rendering item - rendering item is always Instancing
                if (renderingItem.AdditionalVertexBuffers != null && renderingItem.AdditionalVertexBuffers.Length > 0)
                    renderingItem.AdditionalVertexBuffers[0] = Telrabex.Vulkan.Buffer.Null;
            }

            localInstanceDataBuffer.Dispose();
        }
    }

    private void RemoveCurrentMesh(bool disposeMesh)
    {
        var mesh = _mesh;
        if (mesh != null)
        {
            // Cached, already disposing or already disposed meshes are left alone.
            if (disposeMesh && !mesh.IsDisposed && !mesh.IsDisposing && !mesh.IsSceneCached)
                mesh.Dispose();

            _mesh = null!;
            if (renderingItem != null)
                UpdateRenderingItemMesh();
        }
    }

    /// <summary>
    /// Clean up scene resources and free GPU buffers
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cleanup exceptions are swallowed so base.Dispose always runs.
            try
            {
                DisposeInstanceBuffer();


                RemoveCurrentMesh(disposeMesh: true);


                if (material != null)
                {
                    material.Dispose(); // Dispose material is thread safe
                    material = null;
                }

                _localIntersectionBoundingBoxes = null;
                _sortedIntersectedItems = null;
            }
            catch
            {
            }
        }

        base.Dispose(disposing);
    }
    #endregion
    #endregion

    #region InstanceHit - internal class
    /// <summary>
    /// InstanceIndex is the index into _instancesData. Distance is the ray's entry distance into
    /// that instance's box.
    /// </summary>
    private class InstanceHit
    {
        public int InstanceIndex;
        public float Distance;

        public InstanceHit(int instanceIndex, float distance)
        {
            InstanceIndex = instanceIndex;
            Distance = distance;
        }
    }
    #endregion
}
