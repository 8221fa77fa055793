/*
 * Builds and maintains a tree of skeleton nodes. Each node holds a local matrix, and its world
 * matrix is its local matrix times the parent's world matrix. Each bone-carrying node's
 * constructor adds one to the bone count of every ancestor. The constructor does not add the node
 * to the parent's Children list. The nodes render nothing, and they can print their subtree as
 * indented text for debugging.
 */
using System.Numerics;
using System.Text;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Animation;

public class SkeletonNode : SceneNode
{
    private readonly SkeletonNode? _parentSkeletonNode;
    private readonly int _boneIndex;
    private readonly List<SkeletonNode> _children;

    /// <summary>
    /// Number of descendants whose bone index is zero or more, raised by each such descendant's
    /// constructor.
    /// </summary>
    private int _childBonesCount;

    /// <summary>
    /// Cached result that changes only when UpdateFinalMatrix runs, so a parent must be updated
    /// before its children.
    /// </summary>
    public Matrix4x4 CurrentWorldMatrix;

    public Matrix4x4 CurrentNodeMatrix => Transform?.Value ?? Matrix4x4.Identity;
    public SkeletonNode? ParentSkeletonNode => _parentSkeletonNode;
    
    public int BoneIndex => _boneIndex;

    public List<SkeletonNode> Children => _children;

    public int ChildBonesCount
    {
        get => _childBonesCount;
        private set => _childBonesCount = value;
    }

    public bool HasBone => BoneIndex >= 0;

    public SkeletonNode(string name, in Matrix4x4 originalNodeMatrix, int boneIndex, SkeletonNode? parentNode)
    : base(name)
    {
        _parentSkeletonNode = parentNode;
        _boneIndex = boneIndex;

        Transform = new MatrixTransform(originalNodeMatrix);

        // Children are not updated here because _children is still null at this point and would
        // throw in the foreach.
        UpdateFinalMatrix(updateChildren: false);

        _children = new List<SkeletonNode>();

        // For example, a bone created under node A, where A's parent is the root, raises the count
        // on both A and the root by one.
        if (boneIndex >= 0)
        {
            var currentNode = parentNode;
            while (currentNode != null)
            {
                currentNode.ChildBonesCount++;
                currentNode = currentNode.ParentSkeletonNode;
            }
        }
    }

    public void UpdateFinalMatrix(bool updateChildren = true)
    {
        // System.Numerics uses row vectors, so the local matrix comes first and the parent's world
        // matrix is applied after it.
        if (ParentSkeletonNode != null)
            CurrentWorldMatrix = CurrentNodeMatrix * ParentSkeletonNode.CurrentWorldMatrix;
        else
            CurrentWorldMatrix = CurrentNodeMatrix;

        if (updateChildren)
        {
            // Recurses depth-first, so each child reads a parent world matrix that is already
            // refreshed.
            foreach (var child in Children)
                child.UpdateFinalMatrix(updateChildren);
        }
    }

    /// <summary>
    /// Left empty, so skeleton nodes add no rendering items.
    /// </summary>
    public override void CollectRenderingItems(RenderingContext renderingContext)
    {
    }

    public void DumpHierarchy(bool dumpMatrices = false)
    {
        DebugLog.WriteLine(GetHierarchyText(dumpMatrices));
    }

    public string GetHierarchyText(bool dumpMatrices = false)
    {
        var sb = new StringBuilder();
        DumpHierarchyInternal(sb, indent: 0, dumpMatrices);

        return sb.ToString();
    }

    private void DumpHierarchyInternal(StringBuilder sb, int indent, bool dumpMatrices = false)
    {
        var indentText = new string(' ', indent);
        sb.Append(indentText).Append("--").Append(Name).Append(" --").AppendFormat("ChildBonesCount: {0}", ChildBonesCount);
        if (!HasBone)
            sb.Append(" NoBone");

        sb.AppendLine();

        if (dumpMatrices)
        {
            indentText += "    ";
            // ")(" marks the row breaks so that, below the root, each row after the first can be
            // prefixed with the indent.
            var matrixText = this.CurrentNodeMatrix.GetFormattedMatrixText(indentText: "", newlineText:")(", numberOfDecimals: 2);
            if (indent > 0)
                matrixText = indentText + matrixText.Replace(")(", ")(" + indentText);

            sb.Append(indentText).AppendLine("Matrix(").AppendLine(matrixText);
        }

        foreach (var child in Children)
            child.DumpHierarchyInternal(sb, indent + 8, dumpMatrices);
    }

    public override void GetOverviewText(StringBuilder sb, bool showWorldBoundingBox = true, bool showLocalBoundingBox = false, bool showMeshInfo = true, bool showMaterialInfo = true, bool showMatrixIndex = true, bool showTransform = true, bool showDirtyFlags = true, bool showLastFrameDirtyFlags = false, bool showGpuHandles = false)
    {
        // Use custom GetOverviewText
        if (!string.IsNullOrEmpty(Name))
            sb.AppendFormat("{0} (Id: {1}) Name: {2}", this.GetType().Name, Id, Name);
        else
            sb.AppendFormat("{0} (Id: {1})", this.GetType().Name, Id);
    }
}
