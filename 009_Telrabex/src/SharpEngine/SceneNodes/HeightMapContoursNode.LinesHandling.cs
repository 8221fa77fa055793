#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.SceneNodes;

public partial class HeightMapContoursNode
{
    /// <summary>
    /// Flattens all generated contour lines to a single height value (horizontal plane).
    /// The existing line node Positions are updated in place — the scene is NOT cleared and re-rendered.
    /// Applies to both combined and individual contour lines.
    /// When Single.NaN is passed, flattening is disabled and the contour lines are regenerated.
    /// </summary>
    /// <param name="fixedHeightValue">The fixed height value to use for all positions (i.e. Y coordinate). If it is Single.NaN then flattening is disabled</param>
    public void FlattenContours(float fixedHeightValue)
    {
        // The stored height is cleared before the rebuild, otherwise RebuildContours would flatten
        // the fresh lines again.
        if (float.IsNaN(fixedHeightValue))
        {
            _flatteningHeightValue = null;
            RebuildContours();
            return;
        }

        foreach (var lineNode in _majorLinesNodes)
        {
            // Y values are overwritten in the array that Positions returns. The surface heights
            // are lost, so only a rebuild brings them back. If no lines exist yet, only the stored
            // height below takes effect, on the next rebuild.
            var originalPositions = lineNode.Positions;
            if (originalPositions != null)
            {
                for (int i = 0; i < originalPositions.Length; i++)
                    originalPositions[i] = new Vector3(originalPositions[i].X, fixedHeightValue, originalPositions[i].Z);
            }
        }

        foreach (var lineNode in _minorLinesNodes)
        {
            var originalPositions = lineNode.Positions;
            if (originalPositions != null)
            {
                for (int i = 0; i < originalPositions.Length; i++)
                    originalPositions[i] = new Vector3(originalPositions[i].X, fixedHeightValue, originalPositions[i].Z);
            }
        }

        // Remember fixed height-value so that a re-render (e.g. after changing Size or HeightData) re-applies it.
        _flatteningHeightValue = fixedHeightValue;
    }

    /// <summary>
    /// Gets the MultiLineNode with major contour lines.
    /// When CombineContourLines is set to true before the contour lines were generated, this is the single node that contains all major contour lines;
    /// otherwise this is the first major contour line node.
    /// Major contour lines are available only when MajorLinesFrequency  > 0.
    /// </summary>
    /// <returns>the MultiLineNode with major contour lines or null if such node does not exist</returns>
    public MultiLineNode? GetMajorLinesNode()
    {
        if (_majorLinesNodes.Count == 0)
            return null;

        // In uncombined mode nodes are added in level order, so this is the lowest-index major
        // level that produced a segment.
        return _majorLinesNodes[0];
    }

    /// <summary>
    /// Gets the MultiLineNode with minor contour lines.
    /// When CombineContourLines is set to true before the contour lines were generated, this is the single node that contains all minor contour lines;
    /// otherwise this is the first minor contour line node.
    /// </summary>
    /// <returns>the MultiLineNode with minor contour lines or null if such node does not exist</returns>
    public MultiLineNode? GetMinorLinesNode()
    {
        if (_minorLinesNodes.Count == 0)
            return null;

        return _minorLinesNodes[0];
    }

    /// <summary>
    /// Gets all available contour line normalized heights. Works only if CombineContourLines is set to false.
    /// </summary>
    /// <returns>all available height values or null if CombineContourLines is set to true</returns>
    public List<float>? GetAvailableLineHeights()
    {
        // _contoursMultiLineNodes stays null until the first uncombined rebuild.
        if (_combineContourLines || _contoursMultiLineNodes == null)
            return null;

        // Returns a sorted copy, so changing it does not affect the stored nodes.
        var sortedHeights = _contoursMultiLineNodes.Keys.ToList();
        sortedHeights.Sort();

        return sortedHeights;
    }

    /// <summary>
    /// Gets the MultiLineNode with contour line at specified normalized line height value. Works only if CombineContourLines is set to false.
    /// Line heights are normalized values from 0 to 1.
    /// </summary>
    /// <returns>the MultiLineNode with specified contour line or null if such height does not exist or if CombineContourLines is set to true</returns>
    public MultiLineNode? GetLineNode(float height)
    {
        if (_combineContourLines || _contoursMultiLineNodes == null)
            return null;

        // Keys are the normalized heights computed in RebuildContours. The lookup needs an exact
        // float match, so pass values taken from GetAvailableLineHeights.
        _contoursMultiLineNodes.TryGetValue(height, out MultiLineNode? lineNode);
        return lineNode;
    }
}
