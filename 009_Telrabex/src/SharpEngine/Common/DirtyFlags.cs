namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Defines what has changed on a SceneNode since it was last updated.
/// </summary>
[Flags]
public enum SceneNodeDirtyFlags : uint
{
    None = 0,
    TransformChanged = 1 << 0,
    WorldMatrixChanged = 1 << 1,
    ParentWorldMatrixChanged = 1 << 2,
    LocalBoundingBoxChanged = 1 << 3,
    WorldBoundingBoxChanged = 1 << 4,
    ChildBoundingBoxChanged = 1 << 5,
    ChildAdded = 1 << 6,
    ChildRemoved = 1 << 7,
    ParentChanged = 1 << 8,
    IsVisibleChanged = 1 << 9,
    MaterialChanged = 1 << 10,
    MaterialPropertiesChanged = 1 << 11,
    MeshChanged = 1 << 12,
    MeshVertexBufferDataChanged = 1 << 13,
    MeshIndexBufferDataChanged = 1 << 14,
    /// <summary>The properties that define the mesh have changed and the mesh must be created again.</summary>
    MeshDirty = 1 << 15,
    RenderingLayerChanged = 1 << 16,
    SceneGeneralChanged = 1 << 17,
    SceneRemoved = 1 << 18,
    OtherChange = 1 << 19,
    /// <summary>The dirty flags are reset only after all scene nodes were updated.</summary>
    ResetDirtyAfterAllUpdates = 1u << 31,
    All = 0x7FFFFFFF
}

/// <summary>
/// Defines what has changed in a Scene since the last rendered frame.
/// </summary>
[Flags]
public enum SceneDirtyFlags : ulong
{
    None = 0,
    CameraChanged = 1UL << 0,
    CameraPropertiesChanged = 1UL << 1,
    CoordinateSystemChanged = 1UL << 2,
    EffectTechniquesRecreated = 1UL << 3,
    EffectsChanged = 1UL << 4,
    LightPropertiesChanged = 1UL << 5,
    LightsCountChanged = 1UL << 6,
    MaterialBufferChanged = 1UL << 7,
    MaterialChanged = 1UL << 8,
    MaterialComplexChange = 1UL << 9,
    MaterialDisposed = 1UL << 10,
    MaterialIndexChanged = 1UL << 11,
    MeshChanged = 1UL << 12,
    MeshDataChanged = 1UL << 13,
    MeshDisposed = 1UL << 14,
    OtherChange = 1UL << 15,
    OtherSceneNodesPropertiesChanged = 1UL << 16,
    PipelineRecreated = 1UL << 17,
    RecalculateBoundingBox = 1UL << 18,
    RenderingLayerSorted = 1UL << 19,
    RenderingLayersChanged = 1UL << 20,
    RenderingLayersRecreated = 1UL << 21,
    SceneBoundingBoxChanged = 1UL << 22,
    SceneNodesCountChanged = 1UL << 23,
    SceneNodesMatrixIndexChanged = 1UL << 24,
    SceneNodesVisibilityChanged = 1UL << 25,
    SceneNodesWorldMatrixChanged = 1UL << 26,
    ShadowSettingsChanged = 1UL << 27,
    SortOrderDirty = 1UL << 28,
    SpriteTextureChanged = 1UL << 29,
    SpritesChanged = 1UL << 30,
    All = (1UL << 31) - 1
}

/// <summary>
/// Defines what has changed in a SceneView since the last rendered frame.
/// </summary>
[Flags]
public enum SceneViewDirtyFlags : uint
{
    None = 0,
    AntialiasingChanged = 1 << 0,
    BackBuffersRecreated = 1 << 1,
    BackgroundChanged = 1 << 2,
    BackgroundColorChanged = 1 << 3,
    CameraChanged = 1 << 4,
    EffectSampleCountChanged = 1 << 5,
    ObjectsFilterChanged = 1 << 6,
    PostProcessChanged = 1 << 7,
    RenderingStepsChanged = 1 << 8,
    SceneRendering = 1 << 9,
    SpriteTextureChanged = 1 << 10,
    SpritesChanged = 1 << 11,
    TargetBufferChanged = 1 << 12,
    ViewSizeChanged = 1 << 13,
    All = (1u << 14) - 1
}
