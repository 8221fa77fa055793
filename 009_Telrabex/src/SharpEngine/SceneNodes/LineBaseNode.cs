using System;
using System.Linq;
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Cameras;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// Base node for rendering lines. It is the base class for <see cref="LineNode"/> and other classes.
/// </summary>
public abstract class LineBaseNode : RenderedNode, IMaterialNode
{
    private static readonly string ClassName = typeof(LineBaseNode).FullName!;

    /// <summary>
    /// Gets or sets the default line thickness that is used when its thickness is not defined.
    /// </summary>
    public static float DefaultLineThickness = 1f;

    /// <summary>
    /// renderingItem draws the line itself. startLineCapData and endLineCapData hold the extra
    /// items that draw the caps in geometry-shader mode.
    /// </summary>
    protected RenderingItem? renderingItem;
    private Mesh? _mesh;

    protected Material? material;
    protected LineBaseMaterial? lineBaseMaterial;
    /// <summary>
    /// A value of -1 never matches a material version, so the next collect reapplies the material.
    /// </summary>
    protected int lastMaterialVersion;

    protected LineCapData? startLineCapData;
    protected LineCapData? endLineCapData;


    /// <summary>
    /// Gets or sets the line color.
    /// </summary>
    public Color4 LineColor
    {
        get
        {
            if (lineBaseMaterial != null)
                return lineBaseMaterial.LineColor;

            if (material is ILineMaterial lineMaterial)
                return lineMaterial.LineColor;

            if (material is StandardMaterial standardMaterial)
                return standardMaterial.DiffuseColor.ToColor4(standardMaterial.Opacity);

            return Color4.Black;
        }
        set
        {
            if (lineBaseMaterial != null)
            {
                if (lineBaseMaterial.LineColor == value)
                    return;

                lineBaseMaterial.LineColor = value;
            }
            else if (material is ILineMaterial lineMaterial)
            {
                if (lineMaterial.LineColor == value)
                    return;

                lineMaterial.LineColor = value;
            }
            else if (material is StandardMaterial standardMaterial)
            {
                // A StandardMaterial stores the colour as DiffuseColor and its alpha as Opacity.
                if (standardMaterial.DiffuseColor == value.ToColor3() && standardMaterial.Opacity == value.Alpha)
                    return;

                standardMaterial.DiffuseColor = value.ToColor3();
                standardMaterial.Opacity = value.Alpha;
            }

            NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
        }
    }

    /// <summary>
    /// Gets or sets the line thickness.
    /// </summary>
    public float LineThickness
    {
        get
        {
            if (lineBaseMaterial != null)
                return lineBaseMaterial.LineThickness;

            if (material is ILineMaterial lineMaterial)
                return lineMaterial.LineThickness;

            // NaN indicates that the material has no thickness setting.
            return float.NaN;
        }
        set
        {
            if (lineBaseMaterial != null)
            {
                if (lineBaseMaterial.LineThickness == value)
                    return;

                lineBaseMaterial.LineThickness = value;
            }
            else if (material is ILineMaterial lineMaterial)
            {
                if (lineMaterial.LineThickness == value)
                    return;

                lineMaterial.LineThickness = value;
            }

            NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
        }
    }

    /// <summary>
    /// Gets or sets the line cap for the start point of the line.
    /// This value is used for ThickLine rendering and ignored in all other cases (Lines, ScreenLines).
    /// </summary>
    public LineCap StartLineCap
    {
        get
        {
            if (material is ILineCapMaterial lineCapMaterial)
                return lineCapMaterial.StartLineCap;

            return LineCap.Flat;
        }
        set
        {
            // With a material that does not support caps, the value is dropped. There is no
            // equality check, so every set on a cap material raises a change.
            if (material is ILineCapMaterial lineCapMaterial)
            {
                lineCapMaterial.StartLineCap = value;
                NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            }
        }
    }

    /// <summary>
    /// Gets or sets the line cap for the end point of the line.
    /// This value is used for ThickLine rendering and ignored in all other cases (Lines, ScreenLines).
    /// </summary>
    public LineCap EndLineCap
    {
        get
        {
            if (material is ILineCapMaterial lineCapMaterial)
                return lineCapMaterial.EndLineCap;

            return LineCap.Flat;
        }
        set
        {
            if (material is ILineCapMaterial lineCapMaterial)
            {
                lineCapMaterial.EndLineCap = value;
                NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            }
        }
    }

    /// <summary>
    /// Gets or sets the offset to bias the depth values of the rendered lines.
    /// Negative value will bring the line closer to the camera, positive value will move the line further from the camera.
    /// </summary>
    public float DepthBias
    {
        get
        {
            if (material is ILineMaterial lineMaterial)
                return lineMaterial.DepthBias;

            return 0f;
        }
        set
        {
            // Only ILineMaterial carries a depth bias. For other materials, setting it has no
            // effect.
            if (material is ILineMaterial lineMaterial && (lineMaterial.DepthBias != value))
            {
                lineMaterial.DepthBias = value;
                NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            }
        }
    }

    /// <summary>
    /// Gets the material used for rendering.
    /// </summary>
    public Material? Material
    {
        get => material;

        protected init
        {
            if (ReferenceEquals(value, material))
                return;

            DisconnectMaterial(isMaterialDisposed: false);

            material = value;

            if (value != null)
            {
                CheckIfMaterialIsDisposed(value);

                // If scene is already set, initialize the new material
                if (Scene != null && !value.IsInitialized)
                    value.InitializeSceneResources(Scene);

                // When Material is changed, force material update in next UpdateBeforeRender
                lastMaterialVersion = -1;
            }

            // lineBaseMaterial is null for any material that is not a LineMaterial. The property
            // getters then fall back to the ILineMaterial and StandardMaterial checks.
            lineBaseMaterial = value as LineMaterial;

            NotifyChange(SceneNodeDirtyFlags.MaterialChanged);
        }
    }


    protected LineBaseNode(string? name = null) : base(name)
    {
        Material = new LineMaterial(Color3.Black, lineThickness: 1f, name: CreateMaterialName(name));
        // This must come after the Material assignment. The init accessor calls
        // DisconnectMaterial, which clears disposeMaterial, so setting it earlier would be lost.
        // Only constructors that create their own material set it, so a material passed in by the
        // caller stays the caller's to dispose.
        disposeMaterial = true;
    }

    protected LineBaseNode(Material material, string? name = null) : base(name)
    {
        if (material == null)
            throw new ArgumentNullException(nameof(material));

        Material = material;
    }

    protected LineBaseNode(Color4 lineColor, float lineThickness, string? name = null) : base(name)
    {
        Material = new LineMaterial(lineColor, lineThickness: lineThickness, name: CreateMaterialName(name));
        disposeMaterial = true;
    }

    protected LineBaseNode(Color3 lineColor, float lineThickness, string? name = null) : base(name)
    {
        Material = new LineMaterial(lineColor.ToColor4(), lineThickness: lineThickness, name: CreateMaterialName(name));
        disposeMaterial = true;
    }

    private static string? CreateMaterialName(string? nodeName)
    {
        if (nodeName == null)
            return null;

        return nodeName + "-LineMaterial";
    }

    public Mesh? GetMesh()
    {
        return _mesh;
    }

    protected void SetMesh(Mesh? mesh, bool notifyChange = true, bool clearMeshDirtyFlag = false)
    {
        // Passing the current mesh again returns early, so it is not disposed by the
        // DisconnectMesh call below.
        if (ReferenceEquals(mesh, _mesh))
            return;

        DisconnectMesh(disposeMesh, disposeLineCapData: true);

        _mesh = mesh;

        if (mesh != null)
        {
            CheckIfMeshIsDisposed(mesh);

            // If scene is already set, initialize the new mesh
            if (Scene != null && !mesh.IsInitialized)
                mesh.InitializeSceneResources(Scene);

            if (renderingItem != null)
                UpdateRenderingItemMesh(renderingItem, mesh);

            // The node takes ownership of every non-null mesh given here. This must follow
            // DisconnectMesh, which resets disposeMesh to false.
            disposeMesh = true;
        }
        else
        {
            disposeMesh = false;
        }


        if (notifyChange)
            NotifyChange(SceneNodeDirtyFlags.MeshChanged);

        if (clearMeshDirtyFlag)
            ClearMeshDirtyFlag();

        UpdateLocalBoundingBox();
    }

    public override Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true)
    {
        if (_mesh == null)
            return Vector3.Zero;

        var centerPosition = _mesh.BoundingBox.GetCenterPosition();

        if (applyTransformation && Transform != null && !Transform.IsIdentity)
            centerPosition = Vector3.Transform(centerPosition, Transform.Value);

        return centerPosition;
    }


    private float _minLineArrowLength;
    public void SetMinLineArrowLength(float minLineArrowLength)
    {
        _minLineArrowLength = minLineArrowLength;
        // The flag makes RenderCustomItem use this value instead of the LineNode defaults.
        stateFlags |= SceneNodeStateFlags.HasCustomMinLineArrowLength;
    }

    private float _maxLineArrowLength;

    public void SetMaxLineArrowLength(float maxLineArrowLength)
    {
        _maxLineArrowLength = maxLineArrowLength;
        stateFlags |= SceneNodeStateFlags.HasCustomMaxLineArrowLength;
    }


    protected override void OnInitializeSceneResources(Scene scene, VulkanDevice gpuDevice)
    {
        // When using multiple Scene we might switch the scene before all resources are initialized
        // In such case we need to initialize the resources here
        if (_mesh is { IsInitialized: false })
            _mesh.InitializeSceneResources(scene);

        if (Material is { IsInitialized: false })
            Material.InitializeSceneResources(scene);

        base.OnInitializeSceneResources(scene, gpuDevice);
    }

    protected override void OnUpdate()
    {
        // A material change takes precedence. The disposed-material check runs only on updates
        // without MaterialChanged.
        if ((DirtyFlags & SceneNodeDirtyFlags.MaterialChanged) != 0)
        {
            InitializeMaterial();
        }
        else if (Scene != null && Scene.DirtyFlags.HasFlag(SceneDirtyFlags.MaterialDisposed) && Material is { IsDisposed: true })
        {
            DisposeDiagnostics.ReportMaterialDisposal(this, Material, false, true, ClassName);

            // Passing false avoids disposing a material that is already disposed.
            DisconnectMaterial(isMaterialDisposed: false); // Material IsDisposed
        }

        if (Scene != null && Scene.DirtyFlags.HasFlag(SceneDirtyFlags.MeshDisposed) && _mesh is { IsDisposed: true })
        {
            DisposeDiagnostics.ReportMeshDisposal(this, _mesh, true, ClassName);

            DisconnectMesh(disposeMesh: false, disposeLineCapData: true); // mesh instance is already dispose. There is no need to call _mesh.Dispose() again
        }

        base.OnUpdate();
    }

    protected override void OnIsVisibleChanged(bool newIsVisible)
    {
        if (renderingItem != null)
            renderingItem.IsVisible = newIsVisible;

        if (startLineCapData is { RenderingItem: not null })
            startLineCapData.RenderingItem.IsVisible = newIsVisible;

        if (endLineCapData is { RenderingItem: not null })
            endLineCapData.RenderingItem.IsVisible = newIsVisible;

        base.OnIsVisibleChanged(newIsVisible);
    }

    protected override void OnWorldMatrixChanged()
    {
        Scene?.UpdateSceneNodeWorldMatrixData(this); // Let the Scene know that the world matrix has changed

        if (renderingItem != null)
        {
            // Each item keeps its own copy of the matrix slot, so all three items need updating or
            // they would draw with a stale world matrix.
            renderingItem.MatrixIndex = MatrixIndex;
            renderingItem.MatricesDescriptorSets = DescriptorSets;
        }

        if (startLineCapData is { RenderingItem: not null })
        {
            startLineCapData.RenderingItem.MatrixIndex = MatrixIndex;
            startLineCapData.RenderingItem.MatricesDescriptorSets = DescriptorSets;
        }

        if (endLineCapData is { RenderingItem: not null })
        {
            endLineCapData.RenderingItem.MatrixIndex = MatrixIndex;
            endLineCapData.RenderingItem.MatricesDescriptorSets = DescriptorSets;
        }

        base.OnWorldMatrixChanged();
    }

    protected override void UpdateLocalBoundingBox()
    {
        BoundingBox newLocalBoundingBox;

        if (_mesh == null)
        {
            newLocalBoundingBox = BoundingBox.Undefined;
        }
        else
        {
            newLocalBoundingBox = _mesh.BoundingBox;

            // The local box includes the node Transform. An undefined box is left as it is.
            if (Transform != null && !Transform.IsIdentity && !newLocalBoundingBox.IsUndefined)
                newLocalBoundingBox.Transform(Transform.Value);
        }

        // A change is raised only when the box actually differs.
        if (newLocalBoundingBox != localBoundingBox)
        {
            localBoundingBox = newLocalBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }

        base.UpdateLocalBoundingBox();
    }

    protected override void UpdateWorldBoundingBox()
    {
        // The base call runs first so WorldBoundingBox is current before it is copied. The cap
        // items share the line's bounds.
        base.UpdateWorldBoundingBox();

        if (renderingItem != null)
            renderingItem.WorldBoundingBox = WorldBoundingBox;

        if (startLineCapData is { RenderingItem: not null })
            startLineCapData.RenderingItem.WorldBoundingBox = WorldBoundingBox;

        if (endLineCapData is { RenderingItem: not null })
            endLineCapData.RenderingItem.WorldBoundingBox = WorldBoundingBox;
    }

    private void InitializeMaterial()
    {
        // Called when MaterialChanged is raised - check if we need to initialize new material
        if (Material != null)
        {
            if (!Material.IsInitialized)
            {
                if (Scene != null) // If Scene == null, material will be initialized later when Scene will be set
                    Material.InitializeSceneResources(Scene);
            }
            else
            {
                // An already initialized material may be shared with another Scene, so Update is
                // called to raise its Updated event for this node as well.
                Material.Update(); // Call Update to raise material.Updated event if the material has already update - this is needed for multi Scene usage
            }
        }
    }


    /// <summary>
    /// CollectRenderingItems collects the rendering items (<see cref="RenderingItem"/>) of this node
    /// and adds each of them to its rendering layer.
    /// </summary>
    /// <param name="renderingContext"></param>
    public override void CollectRenderingItems(RenderingContext renderingContext)
    {
        if (Scene == null)
            return;

        if (material != null)
        {
            // When material, mesh or scene effect sample count have changed, we need to change the rendering layer
            bool needsUpdateRenderingItem = material.Version != lastMaterialVersion; // force full update of the rendering item
            // Caps are drawn only in geometry-shader mode. That path returns early, so the
            // cap-disposal calls at the end of this block run only when the material has no caps
            // or another rasterization mode is in use.
            if (material is LineBaseMaterial lineStyleMaterial && lineStyleMaterial.hasCaps && renderingContext.Scene.LineRasterizationMode == LineRasterizationModes.GeometryShader)
            {
                UpdateThickLineStripRenderingItems(renderingContext, lineStyleMaterial);
                return;
            }

            if (this.renderingItem == null)
            {
                this.renderingItem = CreateRenderingItem();
                if (this.renderingItem != null)
                {
                    UpdateRenderingItemMesh(this.renderingItem, this._mesh); // This is needed mainly when InitializeRenderingItem was used to create this.renderingItem in change mesh is called later
                    needsUpdateRenderingItem = true;
                }
            }

            if (this.renderingItem != null)
            {
                bool effectSampleCountChanged = renderingContext.SceneViewDirtyFlags.HasFlag(SceneViewDirtyFlags.EffectSampleCountChanged);
                if (needsUpdateRenderingItem || effectSampleCountChanged)
                    UpdateRenderingItemMaterial(renderingContext, material);

                AddRenderingItem(this.renderingItem, material);
            }

            // In the non-cap path, leftover cap items and cap meshes from an earlier frame are
            // released on every collect.
            DisposeStartLineCapData();
            DisposeEndLineCapData();
        }
        else
        {
            DisposeRenderingItems();
        }
    }

    private void AddRenderingItem(RenderingItem renderingItemToAdd, Material renderingMaterial)
    {
        var renderingLayer = GetRenderingLayer(renderingMaterial, _mesh);
        if (renderingLayer != null)
            renderingLayer.Add(renderingItemToAdd, renderingMaterial.Effect);
    }

    private unsafe void UpdateThickLineStripRenderingItems(RenderingContext renderingContext, LineBaseMaterial lineStyleMaterial)
    {
        var lineCapEffect = lineStyleMaterial.Scene?.EffectsManager.GetDefault<ThickLineCapEffect>();
        // Without the default ThickLineCapEffect, nothing from this node is added to any layer
        // this frame.
        if (lineCapEffect == null)
            return;

        bool hasMaterialChanged = lineStyleMaterial.Version != lastMaterialVersion;
        bool effectSampleCountChanged = renderingContext.SceneViewDirtyFlags.HasFlag(SceneViewDirtyFlags.EffectSampleCountChanged);
        bool needsUpdateRenderingItem = false;

        // The main line item exists only for line-strip topologies. For other topologies it goes
        // back to the pool, while the cap items below are still drawn.
        if (_mesh is { PrimitiveTopology: PrimitiveTopology.LineStrip or PrimitiveTopology.LineStripWithAdjacency })
        {
            if (this.renderingItem == null)
            {
                this.renderingItem = CreateRenderingItem();
                if (this.renderingItem != null)
                {
                    UpdateRenderingItemMesh(this.renderingItem, this._mesh);
                    needsUpdateRenderingItem = true;
                }
            }

            if (this.renderingItem != null && this.material != null)
            {
                // needsUpdateRenderingItem is shared with the cap blocks below. A newly created
                // main item or start-cap item therefore also forces the material to be reapplied
                // to the later cap items.
                if (needsUpdateRenderingItem || hasMaterialChanged || effectSampleCountChanged)
                    UpdateRenderingItemMaterial(renderingContext, this.material);

                AddRenderingItem(this.renderingItem, this.material);
            }
        }
        else
        {
            if (this.renderingItem != null)
            {
                this.renderingItem.ReturnObject();
                this.renderingItem = null;
            }
        }


        if (lineStyleMaterial.startCapRasterizer != null)
        {
            if(startLineCapData == null)
                startLineCapData = new LineCapData(lineStyleMaterial.startCapRasterizer.cap);

            var startRenderingItem = startLineCapData.RenderingItem;
            if (startRenderingItem == null)
            {
                startRenderingItem = CreateRenderingItem();
                if (startRenderingItem != null)
                    startRenderingItem.CustomRenderAction = RenderCustomItem;

                startLineCapData.RenderingItem = startRenderingItem;

                needsUpdateRenderingItem = true;
            }

            if (startRenderingItem != null)
            {
                // Tag is refreshed on every collect because the material's cap rasterizer can be
                // replaced between frames.
                startRenderingItem.Tag = lineStyleMaterial.startCapRasterizer; // Set Tag so that RenderCustomItem can get the LineCapMaterial

                // A cap uses its own CustomMesh when one is set and shares the line mesh
                // otherwise.
                UpdateRenderingItemMesh(startRenderingItem, startLineCapData.CustomMesh ?? _mesh);

                var lineCapMaterial = lineStyleMaterial.startCapRasterizer;
                if (needsUpdateRenderingItem || hasMaterialChanged || effectSampleCountChanged)
                {
                    startRenderingItem.MaterialIndex = lineCapMaterial.MaterialIndex;
                    lineCapEffect.ApplyRenderingItemMaterial(startRenderingItem, lineCapMaterial, renderingContext); // This will update EffectTechnique and StateSortValue
                }

                AddRenderingItem(startRenderingItem, lineCapMaterial);
            }
        }
        else
        {
            DisposeStartLineCapData();
        }

        if (lineStyleMaterial.endCapRasterizer != null)
        {
            if (endLineCapData == null)
                endLineCapData = new LineCapData(lineStyleMaterial.endCapRasterizer.cap);

            var endRenderingItem = endLineCapData.RenderingItem;
            if (endRenderingItem == null)
            {
                endRenderingItem = CreateRenderingItem();
                if (endRenderingItem != null)
                    endRenderingItem.CustomRenderAction = RenderCustomItem;

                endLineCapData.RenderingItem = endRenderingItem!;

                needsUpdateRenderingItem = true;
            }

            if (endRenderingItem != null)
            {
                endRenderingItem.Tag = lineStyleMaterial.endCapRasterizer; // Set Tag so that RenderCustomItem can get the LineCapMaterial

                UpdateRenderingItemMesh(endRenderingItem, endLineCapData.CustomMesh ?? _mesh);

                var lineCapMaterial = lineStyleMaterial.endCapRasterizer;
                if (needsUpdateRenderingItem || hasMaterialChanged || effectSampleCountChanged)
                {
                    endRenderingItem.MaterialIndex = lineCapMaterial.MaterialIndex;
                    lineCapEffect.ApplyRenderingItemMaterial(endRenderingItem, lineCapMaterial, renderingContext); // This will update EffectTechnique and StateSortValue
                }

                AddRenderingItem(endRenderingItem, lineCapMaterial);
            }
        }
        else
        {
            DisposeEndLineCapData();
        }
    }


    /// <summary>
    /// Custom render action that pushes the line arrow lengths and draws the line cap.
    /// </summary>
    /// <param name="renderingContext"></param>
    /// <param name="commandBuffer"></param>
    /// <param name="renderingItem"></param>
    private unsafe void RenderCustomItem(RenderingContext renderingContext, CommandBuffer commandBuffer, RenderingItem renderingItem)
    {
        var vkCore = renderingContext.GpuDevice.Vk;

        float lineArrowLenght;
        float maxLineArrowLenght;

        var lineNode = renderingItem.ParentSceneNode as LineBaseNode;

        if (lineNode != null)
        {
            if (lineNode.stateFlags.HasFlag(SceneNodeStateFlags.HasCustomMinLineArrowLength))
                lineArrowLenght = _minLineArrowLength;
            else
                lineArrowLenght = lineNode.GetMesh()?.PrimitiveTopology is PrimitiveTopology.LineStrip or PrimitiveTopology.LineStripWithAdjacency
                                  ? LineNode.MinLineStripArrowLength
                                  : LineNode.MinLineListArrowLength;

            bool limitMaxLength;
            float maxLengthFactor;

            if (renderingItem.Tag is LineCapMaterial lineCapMaterial)
            {
                // Only end caps get a maximum length. A start cap takes the else branch below and
                // is sent float.MaxValue.
                limitMaxLength = lineCapMaterial.isEndCap;
                maxLengthFactor = lineCapMaterial.offset;
            }
            else
            {
                limitMaxLength = true;
                maxLengthFactor = 1f;
            }

            if (limitMaxLength)
            {
                if (lineNode.stateFlags.HasFlag(SceneNodeStateFlags.HasCustomMaxLineArrowLength))
                    maxLineArrowLenght = _maxLineArrowLength;
                else
                    maxLineArrowLenght = LineNode.MaxLineArrowLength;

                // The maximum is scaled by the cap's offset. For example, a maximum of 10 with an
                // offset of 0.5 pushes 5.
                maxLineArrowLenght *= maxLengthFactor;
            }
            else
            {
                // No max size - pass float.MaxValue
                maxLineArrowLenght = float.MaxValue;
            }
        }
        else
        {
            // A parent that is not a LineBaseNode falls back to the line-list minimum and the
            // unscaled maximum.
            lineArrowLenght = LineNode.MinLineListArrowLength;
            maxLineArrowLenght = LineNode.MaxLineArrowLength;
        }

        var effectTechnique = renderingItem.EffectTechnique;
        // An item whose effect has not yet set a technique draws nothing this frame.
        if (effectTechnique != null)
        {
            // The minimum arrow length is doubled before it is pushed, while the maximum is passed
            // unchanged.
            var pushConstants = new ArrowPushConstants(renderingItem.MaterialIndex, lineArrowLenght * 2, maxLineArrowLenght);
            // ArrowPushConstants is three 4-byte fields, 12 bytes in all, written at byte offset 4
            // of the geometry-stage push-constant range. The first four bytes of that range are
            // left as they are, and the field order must match what the shader reads.
            vkCore.CmdPushConstants(commandBuffer,
                                    effectTechnique.PipelineLayout,
                                    ShaderStageFlags.Geometry,
                                    offset: 4,
                                    size: 12,
                                    &pushConstants);

            // This is a non-indexed draw: only VertexCount and VertexOffset are used, and the
            // index buffer is ignored.
            vkCore.CmdDraw(commandBuffer, renderingItem.VertexCount, instanceCount: 1, firstVertex: (uint)renderingItem.VertexOffset, firstInstance: renderingItem.FirstInstance);
        }
    }


    /// <summary>
    /// Create new RenderingItem that is configured with this node setting
    /// </summary>
    /// <returns></returns>
    protected RenderingItem? CreateRenderingItem()
    {
        // Callers must handle null: the item is only created when a scene, a mesh with a live
        // vertex buffer, and a material are all present.
        if (Scene == null || _mesh == null || material == null)
            return null;

        if (_mesh.VertexBuffer == null)
        {
            // Vertex buffer can be disposed (for example after the scene is disposed)
            return null;
        }

        // CreateFromPool returns RenderingItem from a pool - the instance is completely reset and can be used here
        var newRenderingItem = RenderingItem.CreateFromPool(this);

        // Visibility, bounds and matrix data are copied only at creation. The OnIsVisibleChanged,
        // OnWorldMatrixChanged and UpdateWorldBoundingBox overrides keep them current afterwards.
        newRenderingItem.WorldBoundingBox = WorldBoundingBox;
        newRenderingItem.IsVisible = IsVisible;

        newRenderingItem.MatricesDescriptorSets = DescriptorSets;
        newRenderingItem.MatrixIndex = MatrixIndex;

        return newRenderingItem;
    }

    /// <summary>
    /// UpdateRenderingItemMesh is called when the Mesh is changed.
    /// </summary>
    /// <param name="renderingItemToUpdate"></param>
    /// <param name="mesh"></param>
    protected void UpdateRenderingItemMesh(RenderingItem renderingItemToUpdate, Mesh? mesh)
    {
        if (mesh != null)
        {
            renderingItemToUpdate.VertexBuffer = mesh.VertexBuffer?.Buffer ?? Buffer.Null;
            renderingItemToUpdate.IndexBuffer = mesh.IndexBuffer?.Buffer ?? Buffer.Null;
            renderingItemToUpdate.IndexBufferType = mesh.IndexBufferType;
            renderingItemToUpdate.InstanceCount = 1; // in all derived classes the mesh is rendered without instancing
            renderingItemToUpdate.VertexCount = mesh.VertexCount;
            renderingItemToUpdate.IndexCount = mesh.IndexCount;
            renderingItemToUpdate.VertexBufferDescription = mesh.VertexBufferDescription;
            renderingItemToUpdate.PrimitiveTopology = mesh.PrimitiveTopology;
        }
        else
        {
            // With zero counts the item draws nothing until a mesh is assigned again.
            renderingItemToUpdate.VertexBuffer = Buffer.Null;
            renderingItemToUpdate.IndexBuffer = Buffer.Null;
            renderingItemToUpdate.VertexCount = 0;
            renderingItemToUpdate.IndexCount = 0;
            renderingItemToUpdate.InstanceCount = 0;
        }
    }

    private void UpdateRenderingItemMaterial(RenderingContext renderingContext, Material newMaterial)
    {
        // This method is called from CollectRenderingItems

        if (renderingItem == null || Scene == null)
        {
            // Only the main renderingItem field is updated here. Cap items get their material
            // directly through ThickLineCapEffect.
            Log.Warn?.Write(ClassName, this.Id, "material or renderingItem or Scene is null in UpdateRenderingItemMaterial");
            return;
        }

        // Get MaterialIndex or use renderingContext.EffectsManager to get default effect
        var materialIndex = newMaterial.MaterialIndex;
        // When the material has no effect of its own, the thick-line effect is used.
        var effect = newMaterial.Effect ?? renderingContext.EffectsManager.Get<ThickLineEffect>(nameof(ThickLineEffect));

        if (materialIndex == -1 && effect != null) // on the first call, -1 is passed to material.MaterialIndex by default + it effect is loaded asynchronously
        {
            effect.InitializeMaterial(newMaterial); // We call InitializeMaterial from here so that we can force new material and new RenderingItem if needed
            materialIndex = newMaterial.MaterialIndex; // Update materialIndex because it was initialized in the above method
        }


        renderingItem.MaterialIndex = materialIndex;
        if (effect != null)
            effect.ApplyRenderingItemMaterial(renderingItem, newMaterial, renderingContext); // This will update renderingItem.MaterialDescriptorSets, renderingItem.EffectTechnique and renderingItem.StateSortValue


        // Material version is increased when material is changed
        lastMaterialVersion = newMaterial.Version;
    }


    public override void GetOverviewText(StringBuilder sb, bool showWorldBoundingBox = true, bool showLocalBoundingBox = false, bool showMeshInfo = true,
                                         bool showMaterialInfo = true, bool showMatrixIndex = true, bool showTransform = true, bool showDirtyFlags = true,
                                         bool showLastFrameDirtyFlags = false, bool showGpuHandles = false)
    {
        base.GetOverviewText(sb, showWorldBoundingBox, showLocalBoundingBox, showMeshInfo, showMaterialInfo, showMatrixIndex, showTransform,
                             showDirtyFlags: false, // do not add showDirtyFlags to base - add it later, because we add text with comma at end
                             showLastFrameDirtyFlags: false, // do not add showLastFrameDirtyFlags to base - add it later, because we add text with comma at end
                             showGpuHandles: showGpuHandles);

        if (showMeshInfo && _mesh != null)
        {
            sb.Append("  Mesh: ");
            _mesh.GetOverviewText(sb, showCounts: true, showBondingBox: true, showPrimitiveTopology: true, showGpuHandles: showGpuHandles, showFlags: true);
        }

        if (showMaterialInfo)
            sb.AppendFormat("  Material: {0} ", (Material != null) ? Material.ToString() : "<null>");

        if (showDirtyFlags)
            sb.Append("  Flags: ").Append(DirtyFlags).Append(' ');

        if (showLastFrameDirtyFlags)
            sb.Append("  LastFrameFlags: ").Append(PreviousDirtyFlags);
    }


    internal protected void DisposeStartLineCapData()
    {
        if (startLineCapData == null)
            return;

        if (startLineCapData.CustomMesh != null)
            startLineCapData.CustomMesh.Dispose();

        if (startLineCapData.RenderingItem != null)
            (startLineCapData.RenderingItem as IUsePool)!.ReturnObject();

        startLineCapData = null;
    }

    internal protected void DisposeEndLineCapData()
    {
        if (endLineCapData == null)
            return;

        if (endLineCapData.CustomMesh != null)
            endLineCapData.CustomMesh.Dispose();

        if (endLineCapData.RenderingItem != null)
            (endLineCapData.RenderingItem as IUsePool)!.ReturnObject();

        endLineCapData = null;
    }

    public override void DisposeRenderingItems()
    {
        // Returning the main item also resets lastMaterialVersion, so a replacement item gets its
        // material applied.
        if (renderingItem != null)
        {
            (renderingItem as IUsePool)!.ReturnObject();
            renderingItem = null; // New rendering item will be asked from the pool in the next CollectRenderingItems

            lastMaterialVersion = -1; // force material update and rendering item update in next CollectRenderingItems
        }

        // Cap items are returned to the pool, but their LineCapData and CustomMesh are kept.
        if (startLineCapData is { RenderingItem: not null })
        {
            (startLineCapData.RenderingItem as IUsePool)!.ReturnObject();
            startLineCapData.RenderingItem = null;
        }

        if (endLineCapData is { RenderingItem: not null })
        {
            (endLineCapData.RenderingItem as IUsePool)!.ReturnObject();
            endLineCapData.RenderingItem = null;
        }
    }

    protected void DisconnectMaterial(bool isMaterialDisposed)
    {
        // Called when setting a new Material
        var oldMaterial = this.material;

        // always update fields so the next assignment will not continue disconnecting
        if (oldMaterial != null)
        {
            // isMaterialDisposed requests disposal. A material that is already disposed or being
            // disposed is skipped.
            if (isMaterialDisposed && !(oldMaterial.IsDisposed || oldMaterial.IsDisposing))
                oldMaterial.Dispose();

            material = null;

            // reset fields so the new material can be used
            if (renderingItem != null)
            {
                // The material state on each item is cleared so no item keeps drawing with the old
                // material's descriptor sets or technique.
                renderingItem.EffectTechnique = null;
                renderingItem.StateSortValue = 0;
                renderingItem.MaterialDescriptorSets = null;
                renderingItem.MaterialIndex = 0;
            }

            if (startLineCapData != null)
            {
                var startRenderingItem = startLineCapData.RenderingItem;
                if (startRenderingItem != null)
                {
                    startRenderingItem.EffectTechnique = null;
                    startRenderingItem.MaterialDescriptorSets = null;
                    startRenderingItem.MaterialIndex = 0;
                    startRenderingItem.StateSortValue = 0;
                }
            }

            if (endLineCapData != null)
            {
                var endLineCapItem = endLineCapData.RenderingItem;
                if (endLineCapItem != null)
                {
                    endLineCapItem.EffectTechnique = null;
                    endLineCapItem.MaterialDescriptorSets = null;
                    endLineCapItem.MaterialIndex = 0;
                    endLineCapItem.StateSortValue = 0;
                }
            }
        }

        // This is cleared even when there was no material, so a later material is not disposed
        // unless a constructor or DisposeWithMaterial sets the flag again.
        disposeMaterial = false;
    }

    protected void DisconnectMesh(bool disposeMesh, bool disposeLineCapData = true)
    {
        // Called when setting a new Mesh
        var oldMesh = this._mesh;

        // always update fields so the next assignment will not continue disconnecting
        if (oldMesh != null)
        {
            if (disposeMesh)
            {
                // Cap custom meshes are disposed only together with the line mesh, and only when
                // disposeLineCapData is true.
                if (!(oldMesh.IsDisposed || oldMesh.IsDisposing || oldMesh.IsSceneCached)) // SceneCached meshes are only disposed when the Scene is disposed
                    oldMesh.Dispose();

                if (disposeLineCapData)
                {
                    // In this basic LineNode we can only have startLineCap and endLineCap for LineRasterizationModes.GeometryShader
                    // LineRasterizationModes.GeometryShader uses much simpler logic and will usually generate just 1 rendering item
                    // When GeometryShader rasterization is used, we can just dispose startLineCapData and endLineCapData because they are only added when GeometryShader is used.

                    if (startLineCapData is { CustomMesh: not null })
                    {
                        startLineCapData.CustomMesh.Dispose();
                        startLineCapData.CustomMesh = null;
                    }

                    if (endLineCapData is { CustomMesh: not null })
                    {
                        endLineCapData.CustomMesh.Dispose();
                        endLineCapData.CustomMesh = null;
                    }
                }
            }

            _mesh = null;

            // reset fields so the new mesh can be used
            if (renderingItem != null)
                UpdateRenderingItemMesh(renderingItem, mesh: null);

            // Because _mesh is now null, this sets the local bounds to undefined.
            UpdateLocalBoundingBox(); // Update here to temporary set LocalBounds to undefined
        }

        this.disposeMesh = false; // disconnectOldMesh is always used if the mesh is changed
    }


    /// <summary>
    /// Dispose all SceneNodes and their resources.
    /// </summary>
    /// <param name="disposing"></param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Items are returned to the pool before the material and mesh are disconnected.
                if (Scene != null) // dispose RenderingItems only if we are not disposing whole Scene (all RenderingItems will be cleared by RenderingLayers.Clear)
                    DisposeRenderingItems();

                // When this Node is removed from Scene, then we see if Material or Mesh needs to be disposed
                DisconnectMaterial(disposeMaterial); // disposeMaterial is set to true when material is set in constructor
                DisconnectMesh(disposeMesh); // disposeMesh is set to true when mesh is set in constructor
            }
            catch
            {
                // ignored
            }
        }

        base.Dispose(disposing);
    }


    /// <summary>
    /// Dispose LineNode and the Material.
    /// </summary>
    public void DisposeWithMaterial()
    {
        // This also disposes a material passed in by the caller, which a plain Dispose leaves
        // alone.
        this.disposeMaterial = true;

        Dispose();
    }


    private struct ArrowPushConstants
    {
        public int MaterialIndex;
        public float MinArrowLength;
        public float MaxArrowLength;

        public ArrowPushConstants(int materialIndex, float minArrowLength, float maxArrowLength)
        {
            MaterialIndex = materialIndex;
            MinArrowLength = minArrowLength;
            MaxArrowLength = maxArrowLength;
        }
    }

    // Used for storing custom mesh and RenderingItem for line caps
    protected class LineCapData
    {
        public LineCap LineCap;
        public RenderingItem RenderingItem;

        /// <summary>
        /// A CustomMesh is owned by the cap data and is disposed together with it.
        /// </summary>
        public Mesh? CustomMesh;

        public LineCapData(LineCap lineCap)
        {
            LineCap = lineCap;
        }
    }
}
