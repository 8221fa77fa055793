using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Animation;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Lights;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;
using Telrabex.Vulkan;
using Device = Telrabex.Vulkan.Device;

namespace Telrabex.SharpEngine;

/// <summary>
/// Scene class represents a 3D scene.
/// <para/>
/// The content of the scene is built from SceneNode objects in a hierarchical structure where there is a single RootNode object at the root of the tree.
/// <para/>
/// A Scene can be visible in one or multiple SceneView objects at the same time.
/// They can share all the resources like 3D models, materials, textures...
/// </summary>
/// <seealso cref="Telrabex.SharpEngine.SceneNodes.SceneNode" />
/// <seealso cref="Telrabex.SharpEngine.SceneNodes.RootNode" />
public partial class Scene : ComponentBase, ICacheProvider, IDisposable
{
    /// <summary>
    /// Default CoordinateSystem.
    /// </summary>
    public const CoordinateSystems DefaultCoordinateSystem = CoordinateSystems.YUpRightHanded;

    /// <summary>
    /// Size of the push constants used by the standard vertex shader.
    /// </summary>
    public const int StandardVertexShaderPushConstantsSize = 4;

    /// <summary>
    /// Size of the push constants used by the standard fragment shader.
    /// </summary>
    public const int StandardFragmentShaderPushConstantsSize = 4;

    #region Internal methods / fields (we do not want to expose this to user, but Scene and other classes need access to this method)

    /// <summary>
    /// Gets value that defines which dirty flags will trigger a call to SceneNode.Update method when performing SceneNode.UpdateIfRequired method.
    /// </summary>
    public SceneDirtyFlags RequireSceneNodeUpdateDirtyFlags;

    /// <summary>
    /// Gets value that defines which dirty flags will trigger a call to RecordCommandBuffers method BEFORE checking if there is a pipeline change and before recording command buffers.
    /// </summary>
    public SceneDirtyFlags RequireCommandBuffersRecodingDirtyFlags;

    /// <summary>
    /// Gets value that defines which dirty flags will trigger a re-creation of RenderingLayers.
    /// </summary>
    public SceneDirtyFlags RequireRenderingLayersCreationDirtyFlags;

    /// <summary>
    /// Gets value that defines which dirty flags will trigger calling SceneNode.DisposeRenderingItems method
    /// </summary>
    public SceneDirtyFlags RequireDisposeAllRenderingItemsFlags;

    /// <summary>
    /// Gets value that defines which dirty flags will trigger a call to SceneNode.Update method when performing hit-testing.
    /// </summary>
    public SceneDirtyFlags RequireUpdateBeforeHitTestingFlags;

    private void InitializeDirtyFlags()
    {
        // Create RenderingLayers (call CreateRenderingLayers if required - after the mesh was changed and when pipeline was recreated) 
        RequireRenderingLayersCreationDirtyFlags = SceneDirtyFlags.MaterialChanged |
                                                   SceneDirtyFlags.MaterialComplexChange |
                                                   SceneDirtyFlags.EffectsChanged |
                                                   SceneDirtyFlags.MeshChanged |
                                                   SceneDirtyFlags.SceneNodesCountChanged |
                                                   SceneDirtyFlags.RenderingLayersChanged |
                                                   SceneDirtyFlags.SpritesChanged |
                                                   SceneDirtyFlags.MeshDisposed |
                                                   SceneDirtyFlags.CoordinateSystemChanged |
                                                   SceneDirtyFlags.MaterialDisposed |
                                                   SceneDirtyFlags.PipelineRecreated |
                                                   SceneDirtyFlags.EffectTechniquesRecreated |
                                                   SceneDirtyFlags.ShadowSettingsChanged |
                                                   SceneDirtyFlags.OtherChange;
        
        // Destroy SceneNode.RenderingItems of SceneNodes
        RequireDisposeAllRenderingItemsFlags = SceneDirtyFlags.CoordinateSystemChanged |
                                               SceneDirtyFlags.PipelineRecreated |
                                               SceneDirtyFlags.EffectTechniquesRecreated;

        RequireUpdateBeforeHitTestingFlags = SceneDirtyFlags.SceneNodesWorldMatrixChanged |
                                             SceneDirtyFlags.SceneNodesMatrixIndexChanged |
                                             SceneDirtyFlags.MeshDataChanged |
                                             SceneDirtyFlags.MeshChanged |
                                             SceneDirtyFlags.SceneNodesCountChanged |
                                             SceneDirtyFlags.SceneBoundingBoxChanged;



        // RequireCommandBuffersRecodingDirtyFlags must contains all flags from:
        // - RequireRenderingLayersCreationDirtyFlags
        // - RequireDisposeAllRenderingItemsFlags
        RequireCommandBuffersRecodingDirtyFlags = SceneDirtyFlags.MaterialChanged |
                                                  SceneDirtyFlags.SceneNodesMatrixIndexChanged |
                                                  SceneDirtyFlags.MeshDataChanged |
                                                  SceneDirtyFlags.SceneNodesVisibilityChanged |
                                                  SceneDirtyFlags.OtherSceneNodesPropertiesChanged |
                                                  SceneDirtyFlags.LightsCountChanged |
                                                  SceneDirtyFlags.RenderingLayerSorted |
                                                  SceneDirtyFlags.RenderingLayersRecreated |
                                                  RequireRenderingLayersCreationDirtyFlags | 
                                                  RequireDisposeAllRenderingItemsFlags;

        RequireSceneNodeUpdateDirtyFlags = SceneDirtyFlags.MaterialIndexChanged |
                                           SceneDirtyFlags.SceneNodesWorldMatrixChanged |
                                           RequireCommandBuffersRecodingDirtyFlags |
                                           RequireRenderingLayersCreationDirtyFlags;
    }

    #endregion

    private readonly RootNode rootNode;
    private SceneDirtyFlags dirtyFlags;
    private readonly ObjectPool<RenderingItem> renderingItemsPool;
    int maxLightsCount = 64; 

    private readonly ObservableCollection<ILight> lights;
    private int lightsCount;
    private readonly int nativeThreadId;
    private readonly Dictionary<string, object> cachedObjects = new Dictionary<string, object>();

    private Stack<WeakReference<SceneNode>> WeakNodePool = new Stack<WeakReference<SceneNode>>(128);
    private Stack<WeakReference<Material>> recycledMaterials = new Stack<WeakReference<Material>>(128);

    private HitTestContext cachedHitTestContext;


    private CoordinateSystems coordinateSystem;
    private Vector3 upVector = new Vector3(0, 1, 0);
    private Vector3 intoTheScreenVector = new Vector3(0, 0, -1);
    private MatrixTransform? coordinateSystemTransform;
    private MatrixTransform? coordinateSystemInvertedTransform;
    private List<SceneView> sceneViews = new List<SceneView>();
    private bool isUpdating;

    internal SceneNodeDirtyFlags sceneNodeDirtyFlags;
    private List<WeakReference<SceneNode>> SceneNodeRefs = new List<WeakReference<SceneNode>>();
    private List<WeakReference<Material>> materialReferences = new List<WeakReference<Material>>();

    private readonly List<WeakReference<IAnimation>> AnimationRefs = new List<WeakReference<IAnimation>>();
    private readonly List<AnimatedSkeletonMesh> AnimatedSkeletonMeshes = new List<AnimatedSkeletonMesh>();

    private EffectsManager effectsManager;
    private DisposeToken effectsManagerDisposeToken;
    private IAnimation[]? AnimationBuffer;

    private HitTestOptions defaultHitTestOptions;

    private List<RenderingLayer> renderingLayerList;
    private ReadOnlyCollection<RenderingLayer> renderingLayersReadOnly;

    private RenderingLayer backgroundLayer;
    private RenderingLayer complexGeometryLayer;
    private RenderingLayer lineGeometryLayer;
    private MaterialSortedRenderingLayer otherGeometryLayer;
    private MaterialSortedRenderingLayer standardGeometryLayer;
    private RenderingLayer foregroundLayer;
    private CameraDistanceSortedRenderingLayer transparentLayer;
    private RenderingLayer overlayLayer;
    private RenderingLayer backgroundSpritesLayer;
    private RenderingLayer overlaySpritesLayer;

    internal List<SpriteBatch> spriteBatches = new List<SpriteBatch>();

    private VulkanDevice? gpuDevice;
    private Device device;

    internal int MaxSwapChainImagesCount;
    private int imageCount;
    private int currentInFlightFrameIndex;
    private int frameDataVersion;
    private int pendingFrameCount;
    private int[]? imageIndices;
    private List<Fence>[]? fences;
    private CommandBuffer[]? commandBuffers;
    private bool[]? commandBufferDirtyFlags;
    private bool isFrameRendering;

    private DescriptorPool descriptorPool;
    private LightData[]? frameResources;
    private GpuBuffer[]? uniformBuffers;
    private bool[]? uniformBuffersDirty;
    private GpuBuffer[]? lightsBuffers;
    private VulkanDescriptorSetFactory? descriptorSetFactory;
    private DisposeToken descriptorSetDisposeToken;

    private bool isSoftShadowsUsed;
    private SoftShadowRenderingProvider? shadowRenderingProvider;

    /// <summary>
    /// DescriptorSetLayout for the scene data.
    /// </summary>
    public DescriptorSetLayout SceneDescriptorSetLayout;

    /// <summary>
    /// DescriptorSetLayout for the data of all lights.
    /// </summary>
    public DescriptorSetLayout AllLightsDescriptorSetLayout;

    /// <summary>
    /// DescriptorSetLayout for all world matrices.
    /// </summary>
    public DescriptorSetLayout AllWorldMatricesDescriptorSetLayout;

    /// <summary>
    /// DescriptorSets for the data of all lights.
    /// </summary>
    public DescriptorSet[]? AllLightsDescriptorSets;

    private DescriptorSet[]? descriptorSets;

    private GpuDynamicMemoryBlockPool<Matrix4x4>? matrixBlockPool;
    private DisposeToken matrixBlockPoolToken;

    internal MeshBufferValidator sceneContext;
    private LineRasterizationModes lineRasterizationMode = LineRasterizationModes.GeometryShader;
    internal ThickLineComponent? renderingState;
    internal GeometryShaderLineCapRasterizer? lineCapRasterizer;
    internal LineStyleRenderer? materialSorter;

    private PipelineColorBlendAttachmentState defaultBlendState = CommonStatesManager.OpaqueAttachmentState;
    private PipelineDepthStencilStateCreateInfo defaultOpaqueDepthStencilState = CommonStatesManager.DepthReadWrite;
    private PipelineDepthStencilStateCreateInfo defaultTransparentDepthStencilState = CommonStatesManager.DepthRead;
    private PipelineRasterizationStateCreateInfo cullClockwiseState = CommonStatesManager.CullClockwise;

    /// <summary>
    /// Gets RootNode that is the top parent of all SceneNodes and is the first SceneNode in Scene.Update method.
    /// </summary>
    public RootNode RootNode  => rootNode;

    /// <summary>
    /// Gets or sets all the current scene DirtyFlags.
    /// </summary>
    public SceneDirtyFlags DirtyFlags
    {
        get => dirtyFlags;
        private set => dirtyFlags = value;
    }

    /// <summary>
    /// Gets the object that hold all the pooled RenderingItem.
    /// </summary>
    public ObjectPool<RenderingItem> RenderingItemsPool  => renderingItemsPool;

    /// <summary>
    /// Gets an observable collection where some calculations are done when collection is changed.
    /// </summary>
    public ObservableCollection<ILight> Lights => lights;

    /// <summary>
    /// Gets or sets the maximum supported number of lights in a scene.
    /// <para/>
    /// The default value is 64.
    /// <para/>
    /// NOTE:
    /// All the lights are sent to gpu that has constant memory size so using bigger number would require more resources.
    /// </summary>
    public int MaxLightsCount
    {
        get => maxLightsCount;
        set => maxLightsCount = value;
    }

    /// <summary>
    /// Gets the number of lights that are affecting the current scene.
    /// </summary>
    public int LightsCount
    {
        get => lightsCount;
        private set => lightsCount = value;
    }

    /// <summary>
    /// Gets a value that is true if more than one SceneView were attached to this scene.
    /// </summary>
    public bool HasMultipleSceneViews
    {
        get
        {
            lock (sceneViews)
                return sceneViews.Count > 1;
        }
    }
    
    /// <summary>
    /// Gets the EffectsManager for the Scene
    /// <para/>
    /// EffectsManager provides either <see cref="ShaderEffect"/> Shaders or more complex multi pass effects like <see cref="IGeometricEffect"/> or <see cref="IPostEffect"/> effects.
    /// </summary>
    public EffectsManager EffectsManager
    {
        get => effectsManager;
        private set => effectsManager = value;
    }


    /// <summary>
    /// HitTestOptions is obsolete and is just a link to the DefaultHitTestOptions property. Use DefaultHitTestOptions property to get or set default hit-testing options or use customHitTestOptions parameter in FindHits, HitTest... methods.
    /// </summary>
    [Obsolete("HitTestOptions is obsolete and is just a link to the new DefaultHitTestOptions property. Use DefaultHitTestOptions instead or use customHitTestOptions parameter when calling hit test method.")]
    public HitTestOptions HitTestOptions => DefaultHitTestOptions;

    /// <summary>
    /// Gets the default hit-testing options that are used by the FindHits and FindClosestHit methods
    /// </summary>
    public HitTestOptions DefaultHitTestOptions
    {
        get => defaultHitTestOptions;
        private set => defaultHitTestOptions = value;
    }


    /// <summary>
    /// Gets the read-only collection of rendering layers.
    /// </summary>
    public ReadOnlyCollection<RenderingLayer> RenderingLayers
    {
        get => renderingLayersReadOnly;
        private set => renderingLayersReadOnly = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render background objects.
    /// <para/>
    /// A skybox is rendered in this layer by default.
    /// </summary>
    public RenderingLayer BackgroundRenderingLayer
    {
        get => backgroundLayer;
        private set => backgroundLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render complex geometry objects with surface materials.
    /// <para/>
    /// This RenderingLayer is sorted to reduce the number of Material changes.
    /// </summary>
    public RenderingLayer ComplexGeometryRenderingLayer
    {
        get => complexGeometryLayer;
        private set => complexGeometryLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render line objects with LineMaterial.
    /// </summary>
    public RenderingLayer LineGeometryRenderingLayer
    {
        get => lineGeometryLayer;
        private set => lineGeometryLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render points and other geometry objects.
    /// <para/>
    /// This RenderingLayer is sorted to reduce the number of Material changes.
    /// </summary>
    public MaterialSortedRenderingLayer OtherGeometryRenderingLayer
    {
        get => otherGeometryLayer;
        private set => otherGeometryLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render standard surface material objects.
    /// <para/>
    /// This RenderingLayer is sorted to reduce the number of Material changes.
    /// </summary>
    public MaterialSortedRenderingLayer StandardGeometryRenderingLayer
    {
        get => standardGeometryLayer;
        private set => standardGeometryLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render foreground objects.
    /// </summary>
    public RenderingLayer ForegroundRenderingLayer
    {
        get => foregroundLayer;
        private set => foregroundLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer of transparent objects.
    /// <para/>
    /// This RenderingLayer is sorted to correctly display semi-transparent objects.
    /// </summary>
    public CameraDistanceSortedRenderingLayer TransparentRenderingLayer
    {
        get => transparentLayer;
        private set => transparentLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render overlay objects.
    /// </summary>
    public RenderingLayer OverlayRenderingLayer
    {
        get => overlayLayer;
        private set => overlayLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render background sprites.
    /// </summary>
    public RenderingLayer BackgroundSpritesRenderingLayer
    {
        get => backgroundSpritesLayer;
        private set => backgroundSpritesLayer = value;
    }

    /// <summary>
    /// Gets the RenderingLayer that is used to render overlay sprites.
    /// </summary>
    public RenderingLayer OverlaySpritesRenderingLayer
    {
        get => overlaySpritesLayer;
        private set => overlaySpritesLayer = value;
    }

    /// <summary>
    /// Gets or sets a boolean value that defines if SceneNode.IsVisible should also be updated (and inherited) for SceneNodes that are part of a hidden GroupNode.
    /// <para/>
    /// The default value is true.
    /// </summary>
    public bool UpdateHiddenGroupNodes
    {
        get => updateHiddenGroupNodesEnabled;
        set => updateHiddenGroupNodesEnabled = value;
    }
    private bool updateHiddenGroupNodesEnabled = true;

    /// <summary>
    /// Gets or sets a boolean value that defines if material sorting should be performed.
    /// <para/>
    /// The default value is true.
    /// </summary>
    public bool IsMaterialSortingEnabled
    {
        get => materialSortingEnabled;
        set
        {
            materialSortingEnabled = value;

            var isChanged = SetMaterialSorting(value);
            if (value && isChanged)
                NotifyChange(SceneDirtyFlags.OtherChange); // trigger re-creation of render commands
        }
    }
    private bool materialSortingEnabled = true;

    /// <summary>
    /// Gets or sets a boolean value that defines if transparency sorting should be performed.
    /// <para/>
    /// The default value is true.
    /// </summary>
    public bool IsTransparencySortingEnabled
    {
        get => transparencySortingEnabled;
        set
        {
            transparencySortingEnabled = value;

            var isChanged = SetTransparencySorting(value);
            if (value && isChanged)
                NotifyChange(SceneDirtyFlags.OtherChange); // trigger re-creation of render commands
        }
    }
    private bool transparencySortingEnabled = true;

    /// <summary>
    /// Gets the SceneNode with the specified name; all levels of the scene hierarchy are searched.
    /// </summary>
    /// <param name="name">name of the SceneNode</param>
    public SceneNode? this[string name] => RootNode.GetChild(name, int.MaxValue);

    /// <summary>
    /// Initializes a new <see cref="Scene"/> object.
    /// </summary>
    /// <param name="name">Name for the current Scene. Name is useful for debugging.</param>
    public Scene(string? name = null) : base(name)
    {
        nativeThreadId = Environment.CurrentManagedThreadId;

        sceneContext = new MeshBufferValidator(this);

        rootNode = new RootNode(this);

        DefaultHitTestOptions = new HitTestOptions();

        renderingLayerList = new List<RenderingLayer>();
        RenderingLayers = new ReadOnlyCollection<RenderingLayer>(renderingLayerList);


        renderingItemsPool = new ObjectPool<RenderingItem>(initialCapacity: 256, resetObjectAction: RenderingItem.ResetItem, resetOnReturn: true);


        lights = new ObservableCollection<ILight>();
        lights.CollectionChanged += OnLightsCollectionChanged;

        // Build-in effects
        (effectsManager, effectsManagerDisposeToken) = EffectsManager.Create(scene: this, name: $"{(Name ?? "")}EffectsManager");
        
        InitializeDirtyFlags();

        DirtyFlags = SceneDirtyFlags.All;  // SceneDirtyFlags.All

        CreateRenderingLayers();
    }

    /// <summary>
    /// Callback that will be called when scene is initialized.
    /// </summary>
    public event EventHandler? SceneInitialized;

    /// <summary>
    /// Notify that a value in the Scene has changed.
    /// If this method is not called some renderings may be wrong.
    /// </summary>
    /// <param name="changeType">information about the changed value</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void NotifyChange(SceneDirtyFlags changeType)
    {
        DirtyFlags |= changeType;
    }

    /// <summary>
    /// Reset DirtyFlags and the scene node dirty flags to None.
    /// <para/>
    /// This method needs to be called after Scene.Update method was called.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void ResetDirtyFlags()
    {
        DirtyFlags = SceneDirtyFlags.None;
        sceneNodeDirtyFlags = SceneNodeDirtyFlags.None;
    }

    /// <summary>
    /// Defines the coordinate system that will be used in this Scene.
    /// </summary>
    /// <param name="coordinateSystem">CoordinateSystems enumeration</param>
    public void SetCoordinateSystem(CoordinateSystems coordinateSystem)
    {
        if (coordinateSystem == this.coordinateSystem)
            return;

        upVector = CameraUtils.GetUpVector(coordinateSystem);
        intoTheScreenVector = CameraUtils.GetIntoTheScreenVector(coordinateSystem);

        if (coordinateSystem == CoordinateSystems.YUpRightHanded)
        {
            coordinateSystemTransform     = null;
            coordinateSystemInvertedTransform = null;
        }
        else
        {
            var coordinateSystemTransformMatrix = CameraUtils.GetCoordinateSystemTransformMatrix(coordinateSystem);
            coordinateSystemTransform = new MatrixTransform(coordinateSystemTransformMatrix);

            coordinateSystemTransform.Changed += ThrowOnMatrixChanged;

            var invertedCoordinateSystemTransformMatrix = CameraUtils.GetCoordinateSystemInvertedTransformMatrix(coordinateSystem);
            coordinateSystemInvertedTransform = new MatrixTransform(invertedCoordinateSystemTransformMatrix);

            coordinateSystemInvertedTransform.Changed += ThrowOnMatrixChanged;
        }

        this.coordinateSystem = coordinateSystem;

        NotifyChange(SceneDirtyFlags.CoordinateSystemChanged);

        // When setting new coordinate system the projection matrix must be recreate correctly to support the used coordinate system
        lock (sceneViews)
        {
            foreach (var sceneView in sceneViews)
                sceneView.Camera?.Update(true, true);
        }
    }

    /// <summary>
    /// Gets the coordinate system that is used in this scene.
    /// <para/>
    /// By default this will be CoordinateSystems.YUpRightHanded.
    /// </summary>
    /// <returns>The coordinate system that is used to create the geometry.</returns>
    public CoordinateSystems GetCoordinateSystem()
    {
        return coordinateSystem;
    }

    /// <summary>
    /// Returns true if current coordinate system is the default coordinate system (YUpRightHanded).
    /// </summary>
    public bool IsDefaultCoordinateSystem => coordinateSystem == CoordinateSystems.YUpRightHanded;

    /// <summary>
    /// Returns true if current coordinate system is right-handed.  
    /// </summary>
    public bool IsRightHandedCoordinateSystem
        => coordinateSystem is CoordinateSystems.YUpRightHanded or CoordinateSystems.ZUpRightHanded;

    /// <summary>
    /// Gets the coordinate system transform including the inner CoordinateSystems.DefaultCoordinateSystem transformation.
    /// </summary>
    /// <returns>MatrixTransform that is transformation from the default coordinate system to defined custom coordinate system.</returns>
    public MatrixTransform? GetCoordinateSystemTransform()
    {
        return coordinateSystemTransform;
    }


    /// <summary>
    /// Gets the transformation from the custom coordinate system to the default coordinate system (includes the inverted inner CoordinateSystems.DefaultCoordinateSystem transformation).
    /// </summary>
    /// <returns>MatrixTransform that is transformation from the custom coordinate system to the default coordinate system.</returns>
    public MatrixTransform? GetCoordinateSystemInvertedTransform()
    {
        return coordinateSystemInvertedTransform;
    }

    /// <summary>
    /// Gets a vector that defines the normal for the UP direction in the current CoordinateSystem of the current SceneView
    /// </summary>
    /// <returns></returns>
    public Vector3 GetUpVector()
    {
        return upVector;
    }

    /// <summary>
    /// Gets a vector that defines the right direction in the current CoordinateSystem of the current SceneView
    /// </summary>
    /// <returns></returns>
    public Vector3 GetRightDirectionVector()
    {
        return new Vector3(1, 0, 0);
    }

    /// <summary>
    /// Gets a vector that defines the vector pointing into the screen in the current CoordinateSystem of the current SceneView
    /// </summary>
    /// <returns></returns>
    public Vector3 GetIntoTheScreenVector()
    {
        return intoTheScreenVector;
    }

    private static void ThrowOnMatrixChanged(object? sender, EventArgs e)
    {
        throw new InvalidOperationException("Cannot modify CoordinateSystemTransform object. Make sure you only call SetCoordinateSystem method to set the coordinate system.");
    }
}
