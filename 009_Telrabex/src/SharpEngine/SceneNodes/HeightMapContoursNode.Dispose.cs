using System.Reflection.PortableExecutable;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.SceneNodes;

namespace Telrabex.SharpEngine.SceneNodes;

public partial class HeightMapContoursNode
{
    /// <summary>
    /// Releases the resources used by this node.
    /// </summary>
    /// <param name="disposing">Pass true when disposed from Dispose method and false when disposed from finalizer</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (ParentSurfaceNode != null)
            {
                // Unregistering removes this node from the parent's dependents. Clearing the
                // reference makes the getters fall back to the local fields.
                ParentSurfaceNode.RemoveDependentNode(this);
                ParentSurfaceNode = null;
            }
        }

        if (disposing)
        {
            _majorLinesNodes.Clear();
            _minorLinesNodes.Clear();
            _contoursMultiLineNodes = null;

            // Cleanup data cache
            _cachedPositions = null;
            _cachedTriangleIndices = null;
        }

        base.Dispose(disposing);
    }
}
