using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using Buffer = Telrabex.Vulkan.Buffer;

namespace Telrabex.SharpEngine.Core;

/// <summary>
/// An object that can be returned to the pool it was taken from.
/// </summary>
public interface IUsePool
{
    /// <summary>Returns this object to its pool.</summary>
    void ReturnObject();
}

/// <summary>
/// RenderingItem holds everything that is needed to render one draw call: buffers, counts, descriptor sets and the effect technique.
/// RenderingItems are pooled by the Scene (<see cref="Scene.RenderingItemsPool"/>): get them with <see cref="CreateFromPool"/> and release them with <see cref="ReturnObject"/>.
/// </summary>
public class RenderingItem : IUsePool
{
    private Scene? _pooledScene;

    public SceneNode? ParentSceneNode;
    public object? Tag;

    public RenderingItemFlags Flags;
    public EffectTechnique? EffectTechnique;
    public uint StateSortValue;

    public BoundingBox WorldBoundingBox;
    public bool IsVisible = true;

    public Buffer VertexBuffer;
    public Buffer[]? AdditionalVertexBuffers;
    public VertexBufferDescription? VertexBufferDescription;
    public Buffer IndexBuffer;
    public IndexType IndexBufferType = IndexType.Uint32;
    public PrimitiveTopology PrimitiveTopology = PrimitiveTopology.TriangleList;

    public uint VertexCount;
    public uint IndexCount;
    public uint InstanceCount = 1;
    public uint FirstIndex;
    public int VertexOffset;
    public uint FirstInstance;

    public int MatrixIndex;
    public int MaterialIndex;
    public DescriptorSet[]? MatricesDescriptorSets;
    public DescriptorSet[]? MaterialDescriptorSets;

    public byte[]? PushConstantsBytes;

    /// <summary>
    /// When set, this action is called to render the item instead of the standard rendering of the effect technique.
    /// </summary>
    public Action<RenderingContext, CommandBuffer, RenderingItem>? CustomRenderAction;

    /// <summary>
    /// Gets a RenderingItem from the pool of the scene of the sceneNode and sets its ParentSceneNode and EffectTechnique.
    /// </summary>
    /// <summary>Gets true when the IsBackFaceMaterial flag is set (the back face material is rendered).</summary>
    public bool IsBackFaceMaterial => (Flags & RenderingItemFlags.IsBackFaceMaterial) != 0;

    public static RenderingItem CreateFromPool(SceneNode sceneNode, EffectTechnique? effectTechnique = null)
    {
        var scene = sceneNode.Scene;
        var renderingItem = scene != null ? scene.RenderingItemsPool.GetObject() : new RenderingItem();
        renderingItem._pooledScene = scene;
        renderingItem.ParentSceneNode = sceneNode;
        renderingItem.EffectTechnique = effectTechnique;
        return renderingItem;
    }

    /// <summary>
    /// Gets a RenderingItem from the pool of the scene for a SpriteBatch; the SpriteBatch is stored in the Tag.
    /// </summary>
    public static RenderingItem CreateFromSpriteBatch(SpriteBatch spriteBatch, Scene scene)
    {
        var renderingItem = scene.RenderingItemsPool.GetObject();
        renderingItem._pooledScene = scene;
        renderingItem.Tag = spriteBatch;
        return renderingItem;
    }

    /// <summary>
    /// Resets all the fields of the renderingItem (used by the pool when an item is returned).
    /// </summary>
    public static void ResetItem(RenderingItem renderingItem)
    {
        new RenderingItem().CloneTo(renderingItem);
        renderingItem._pooledScene = null;
    }

    /// <summary>
    /// Copies all values of this RenderingItem to the target RenderingItem.
    /// </summary>
    public void CloneTo(RenderingItem target)
    {
        target.ParentSceneNode = ParentSceneNode;
        target.Tag = Tag;
        target.Flags = Flags;
        target.EffectTechnique = EffectTechnique;
        target.StateSortValue = StateSortValue;
        target.WorldBoundingBox = WorldBoundingBox;
        target.IsVisible = IsVisible;
        target.VertexBuffer = VertexBuffer;
        target.AdditionalVertexBuffers = AdditionalVertexBuffers;
        target.VertexBufferDescription = VertexBufferDescription;
        target.IndexBuffer = IndexBuffer;
        target.IndexBufferType = IndexBufferType;
        target.PrimitiveTopology = PrimitiveTopology;
        target.VertexCount = VertexCount;
        target.IndexCount = IndexCount;
        target.InstanceCount = InstanceCount;
        target.FirstIndex = FirstIndex;
        target.VertexOffset = VertexOffset;
        target.FirstInstance = FirstInstance;
        target.MatrixIndex = MatrixIndex;
        target.MaterialIndex = MaterialIndex;
        target.MatricesDescriptorSets = MatricesDescriptorSets;
        target.MaterialDescriptorSets = MaterialDescriptorSets;
        target.PushConstantsBytes = PushConstantsBytes;
        target.CustomRenderAction = CustomRenderAction;
    }

    /// <summary>
    /// Returns this RenderingItem to the pool of the Scene it was taken from.
    /// </summary>
    public void ReturnObject()
    {
        var scene = _pooledScene;
        if (scene != null)
            scene.RenderingItemsPool.ReturnObject(this);
    }

    public override string ToString() => $"RenderingItem {ParentSceneNode?.Name} ({EffectTechnique?.Name}) VertexCount: {VertexCount}, IndexCount: {IndexCount}, InstanceCount: {InstanceCount}";
}
