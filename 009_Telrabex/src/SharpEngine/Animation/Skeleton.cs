/*
 * Keeps a skeleton as both a flat list of skeleton nodes and a root node whose Children form a
 * tree. Traversal with ForEachSkeletonNode walks the tree from the root, while name lookup and
 * scene resource initialization walk the flat list instead.
 */
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.Animation;
public class Skeleton : InitializedSceneComponent
{
    private readonly List<SkeletonNode> _skeletonNodes;
    private          SkeletonNode       _rootSkeletonNode;
    public List<SkeletonNode> SkeletonNodes => _skeletonNodes;
    public SkeletonNode RootSkeletonNode { get => _rootSkeletonNode; protected set => _rootSkeletonNode = value; }

    public Skeleton(string name) : base(name)
    {
        _skeletonNodes = new List<SkeletonNode>();
    }

    /// <summary>
    /// ForEachSkeletonNode enumerates all skeleton nodes of this skeleton and calls the specified 'skeletonNodeAction' for each skeleton node.
    /// </summary>
    public void ForEachSkeletonNode(Action<SkeletonNode> skeletonNodeAction)
    {
        // Without a root no action is called, even when SkeletonNodes holds entries.
        if (RootSkeletonNode == null)
            return;

        ProcessSkeletonNodes(RootSkeletonNode, skeletonNodeAction);
    }

    /// <summary>
    /// Depth-first pre-order: each node's action runs before its children's, and children are
    /// visited in Children order; recursion depth equals tree depth.
    /// </summary>
    private void ProcessSkeletonNodes(SkeletonNode skeletonNode, Action<SkeletonNode> skeletonNodeAction)
    {
        skeletonNodeAction(skeletonNode);

        foreach (var child in skeletonNode.Children)
            ProcessSkeletonNodes(child, skeletonNodeAction);
    }

    public virtual bool HasBone(string boneName)
    {
        var skeletonNode = GetSkeletonNode(boneName);
        return skeletonNode != null;
    }
    /// <summary>
    /// Linear, case-sensitive ordinal search of the flat list; on duplicate names the first match
    /// wins, and null means no match.
    /// </summary>
    public virtual SkeletonNode? GetSkeletonNode(string boneName)
    {
        foreach (var skeletonNode in SkeletonNodes)
        {
            if (skeletonNode.Name.Equals(boneName, StringComparison.Ordinal))
                return skeletonNode;
        }

        return null;
    }

    /// <summary>
    /// The gpuDevice argument is not used; each listed node gets only the scene.
    /// </summary>
    protected override void OnInitializeSceneResources(Scene scene, SharpEngine.Vulkan.VulkanDevice gpuDevice)
    {
        foreach (var skeletonNode in SkeletonNodes)
        {
            skeletonNode.InitializeSceneResources(scene);
        }
    }

    public void Dump(bool dumpMatrices = false)
    {
        DebugLog.WriteLine(GetHierarchyText(dumpMatrices));
    }
    public string GetHierarchyText(bool dumpMatrices = false)
    {
        // An empty string is returned when no root is set.
        if (RootSkeletonNode == null)
            return "";

        return RootSkeletonNode.GetHierarchyText(dumpMatrices);
    }

    protected override void Dispose(bool disposing)
    {
    }
}
