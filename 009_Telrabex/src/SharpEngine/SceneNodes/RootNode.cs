/*
 * Forms the fixed top of a scene node tree: the node starts visible, any parent change raises an
 * exception through its own ParentChanged handler, and its overview text always leaves out local
 * bounding box, mesh, material and matrix-index details. Disposing it throws while its Scene
 * exists and is not disposing.
 */
using System.Text;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// RootNode is the root of the scene node tree.
/// </summary>
public sealed class RootNode : GroupNode
{
    internal RootNode(Scene? scene)
        : base("RootNode")
    {
        IsParentVisible = true;
        IsVisible = true;

        ParentChanged += RootNode_ParentChanged;

        // Scene resources are created here only when a GPU device already exists; a null scene or
        // device skips this step.
        if (scene?.GpuDevice != null)
            InitializeSceneResources(scene);
    }

    private void RootNode_ParentChanged(object? sender, EventArgs eventArgs)
    {
        throw new InvalidOperationException("Changing parent of RootNode is not allowed");
    }

    public override void GetOverviewText(StringBuilder sb, bool showWorldBoundingBox = true, bool showLocalBoundingBox = false, bool showMeshInfo = true, bool showMaterialInfo = true, bool showMatrixIndex = true, bool showTransform = true, bool showDirtyFlags = true, bool showLastFrameDirtyFlags = false, bool showGpuHandles = false)
    {
        base.GetOverviewText(sb, showWorldBoundingBox, showLocalBoundingBox: false, showMeshInfo: false, showMaterialInfo: false, showMatrixIndex: false, showTransform: showTransform, showDirtyFlags, showLastFrameDirtyFlags, showGpuHandles);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposal is allowed when there is no Scene or when the Scene is already disposing
            // itself.
            if (Scene is not null && !Scene.IsDisposing)
                throw new InvalidOperationException("It is not allowed to dispose the RootNode without disposing the Scene object! Allowed options are: call RootNode.DisposeAllChildren or RootNodeDisposeChildren; dispose the Scene with RootNode; disconnect each RootNode's child and dispose it.");
        }

        base.Dispose(disposing);
    }
}
