/*
 * Returns ray hits on an octree mesh one at a time, nearest first. On a fresh query it collects
 * every hit from the octree root into a reused list, sorts the list by distance to the ray origin
 * and returns the nearest hit, remembering the ray, a clone of the hit options and the scene hash
 * code. A later call with the same ray, equal options and the same scene hash, whose start index
 * is one past the last returned triangle index, is answered from the cached list without querying
 * the octree again.
 */
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities;

public class OctreeHitHelper
{
    public MeshOctree Octree { get; private set; }

    private List<RayHitTestResult> possibleHitTriangles;
    /// <summary>
    /// Triangle index of the hit returned last; a caller continues the sequence by passing this
    /// value plus one as startTriangleIndex.
    /// </summary>
    private int swapStartTriangleIndex;
    private Ray lastTestedRay;
    private HitTestOptions lastHitTestOptions; 
    private int lastScenenHashCode;


    public OctreeHitHelper(MeshOctree octree)
    {
        Octree = octree;
    }
    
    public RayHitTestResult? GetNextHitTestResult(ref Ray localRay, HitTestContext hitTestContext, int startTriangleIndex)
    {
        if (possibleHitTriangles != null && possibleHitTriangles.Count > 0 && (swapStartTriangleIndex + 1) == startTriangleIndex
                    && lastTestedRay == localRay && lastHitTestOptions != null && lastHitTestOptions.Equals(hitTestContext.HitTestOptions) && hitTestContext.Scene.GetHashCode() == lastScenenHashCode)
        {
            // We get the next hit test result
            RayHitTestResult? nextResult = null;

            for (var i = 0; i < possibleHitTriangles.Count; i++)
            {
                var hitResult = possibleHitTriangles[i];

                // Finds the cached hit on triangle startTriangleIndex - 1 and returns the entry
                // after it, or null when that hit is the farthest. Example: cached order [7, 3,
                // 9], last returned 3, start 4 gives the hit on 9.
                if ((hitResult.TriangleIndex + 1) == startTriangleIndex)
                {
                    if ((i + 1) < possibleHitTriangles.Count)
                    {
                        nextResult = possibleHitTriangles[i + 1];
                        swapStartTriangleIndex = nextResult.TriangleIndex;
                    }

                    break;
                }
            }

            return nextResult;
        }
        else
        {
            // The list is reused across queries, so any earlier cached hits are discarded here.
            if (possibleHitTriangles == null)
                possibleHitTriangles = new List<RayHitTestResult>();
            else
                possibleHitTriangles.Clear();

            Octree.RootNode.GetAllHitResults(ref localRay, hitTestContext, possibleHitTriangles, 1e-07f);
            if (possibleHitTriangles != null && possibleHitTriangles.Count > 0)
            {
                if (possibleHitTriangles.Count > 1)
                    possibleHitTriangles.Sort((a, b) => a.DistanceToRayOrigin.CompareTo(b.DistanceToRayOrigin));

                RayHitTestResult? nextResult = possibleHitTriangles[0];
                swapStartTriangleIndex = nextResult.TriangleIndex; 
                lastTestedRay = localRay;
                lastHitTestOptions = hitTestContext.HitTestOptions.Clone();   // hitTestOptions can be reused - clone it
                lastScenenHashCode = hitTestContext.Scene.GetHashCode();
                return nextResult;
            }
            else
            {
                return null;
            }
        }
    }
}
