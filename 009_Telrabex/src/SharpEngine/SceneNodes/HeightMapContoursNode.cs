using System;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.SceneNodes;

//
// HeightMapContoursNode.cs
//
// This node draws contour lines as MultiLineNode on top of a HeightMapSurfaceNode.
// It can be used as a child node of a HeightMapSurfaceNode or added to the scene independently.
//

/// <summary>
/// A scene node that displays contour lines of a height map.
/// It can be bound to a <see cref="HeightMapSurfaceNode"/> (then HeightData, Size and CenterPosition are read from it).
/// It can also be created standalone by providing a center position, size, height data and the number of contour lines.
/// </summary>
public partial class HeightMapContoursNode : GroupNode
{
    /// <summary>
    /// Gets the default thickness of the minor contour lines.
    /// </summary>
    public static float DefaultMinorLineThickness = 1;

    /// <summary>
    /// Gets the default thickness of the major contour lines.
    /// </summary>
    /// <remarks>
    /// Initial value is 2.
    /// </remarks>
    public static float DefaultMajorLineThickness = 2;


    /// <summary>
    /// Gets the parent HeightMapSurfaceNode that this node belongs to or null
    /// if this nodes does not belong to HeightMapSurfaceNode
    /// </summary>
    public HeightMapSurfaceNode ParentSurfaceNode
    {
        // Set only by the constructors that take a surface node, and reset to null in Dispose.
        // While it is non-null, CenterPosition, Size and HeightData are read from it.
        get { return _parentSurfaceNode; }
        private set { _parentSurfaceNode = value; }
    }


    /// <summary>
    /// Gets or sets the center position of the underlying surface node.
    /// When a ParentSurfaceNode is set, the center position is read from the ParentSurfaceNode and cannot be changed on this node.
    /// </summary>
    public Vector3 CenterPosition
    {
        get
        {
            if (ParentSurfaceNode != null)
                return ParentSurfaceNode.CenterPosition;

            return _centerPosition;
        }
        set
        {
            // This compares with the local field, not with the parent's value. On a bound node,
            // any value that differs from the stored copy goes on to the check below and throws.
            if (_centerPosition == value)
                return;

            CheckIfCanChangePropertyWhenParentSurfaceNodeExists(nameof(CenterPosition));

            _centerPosition = value;

            CalculateBoundingBoxIfContourLinesExists();
            // The new position takes effect on the next OnUpdate, which rebuilds every contour
            // node.
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the size (width, height, depth) of the underlying surface node.
    /// When a ParentSurfaceNode is set, the size is read from the ParentSurfaceNode and cannot be changed on this node.
    /// </summary>
    public Vector3 Size
    {
        get
        {
            if (ParentSurfaceNode != null)
                return ParentSurfaceNode.Size;

            return _size;
        }
        set
        {
            if (_size == value)
                return;

            CheckIfCanChangePropertyWhenParentSurfaceNodeExists(nameof(Size));
            SceneNode.CheckIfPositiveOrZero(value, nameof(Size));

            _size = value;

            CalculateBoundingBoxIfContourLinesExists();
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the height map data (2D array of normalized heights between 0.0 and 1.0).
    /// When a ParentSurfaceNode is set, the height data is read from the ParentSurfaceNode and cannot be changed on this node.
    /// </summary>
    public float[,] HeightData
    {
        get
        {
            if (ParentSurfaceNode != null)
                return ParentSurfaceNode.HeightData;

            return _heightData;
        }
        set
        {
            // This is a reference comparison. Editing the current array in place and assigning it
            // again does not mark the mesh dirty, so no rebuild happens.
            if (_heightData == value)
                return;

            CheckIfCanChangePropertyWhenParentSurfaceNodeExists(nameof(HeightData));

            _heightData = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }


    /// <summary>
    /// Gets or sets if all contour lines should be combined (merged) into one MultiLineNode for minor and one for major lines.
    /// When false, each contour line is created as a separate MultiLineNode and its name contains the contour line height.
    /// </summary>
    public bool CombineContourLines
    {
        get { return _combineContourLines; }
        set
        {
            if (_combineContourLines == value)
                return;

            // This only affects the next rebuild; the existing child nodes keep their layout until
            // then.
            _combineContourLines = value;

            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the number of contour lines that will be automatically generated between the lowest and highest height points.
    /// To set a custom contour line heights, use the <see cref="ContourHeights"/> property.
    /// </summary>
    public int NumContourLines
    {
        get { return _numContourLines; }
        set
        {
            if (_numContourLines == value)
                return;

            // Ignored while ContourHeights is non-null. Levels are spread from the lowest to the
            // highest mesh Y inclusive, so 5 lines on a range of 0 to 8 give 0, 2, 4, 6 and 8.
            _numContourLines = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the custom contour line heights.
    /// If null then all heights are automatically calculated.
    /// </summary>
    public float[]? ContourHeights
    {
        get { return _contourHeights; }
        set
        {
            // This is a reference comparison, as for HeightData. During the rebuild the values are
            // used unchanged as mesh Y coordinates.
            if (_contourHeights == value)
                return;

            _contourHeights = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the offset from the surface used to generate contours (to prevent flickering if we generate contour very close to the surface)
    /// </summary>
    public float VerticalOffset
    {
        get { return _verticalOffset; }
        set
        {
            if (_verticalOffset == value)
                return;

            // The offset is added to the Y of every contour point when lines are generated, so a
            // change needs a rebuild.
            _verticalOffset = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the frequency (1 out of X contour lines) where a line is either a major or minor contour line.
    /// For example if 10 then every 10-th contour line is major. The rest are minor contour lines.
    /// The value 0 denotes that all contour lines are minor.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Note:
    /// When contour lines are not combined and the <see cref="GetCustomLineThicknessCallback"/> or the <see cref="GetCustomLineColorCallback"/> is provided,
    /// the thickness or color returned by the callback is used instead of the major or minor line thickness or color.
    /// </para>
    /// </remarks>
    public int MajorLinesFrequency
    {
        get { return _majorLinesFrequency; }
        set
        {
            if (_majorLinesFrequency == value)
                return;

            // Major lines are chosen by index in the level array: with 5, levels 0, 5, 10 and so
            // on are major. Any value of 0 or below makes all lines minor.
            _majorLinesFrequency = value;
            NotifyChange(SceneNodeDirtyFlags.MeshDirty);
        }
    }

    /// <summary>
    /// Gets or sets the minor contour lines thickness (default is 1).
    /// Changing the value updates the existing minor contour lines.
    /// </summary>
    public float MinorLineThickness
    {
        get { return _minorLineThickness; }
        set
        {
            if (_minorLineThickness == value)
                return;

            // There is no rebuild; the value is pushed straight to the existing minor nodes. In
            // uncombined mode this also replaces thickness that came from
            // GetCustomLineThicknessCallback.
            _minorLineThickness = value;

            // Update all existing minor line nodes.
            foreach (var minorLine in _minorLinesNodes)
                minorLine.LineThickness = value;
        }
    }

    /// <summary>
    /// Gets or sets the minor contour lines color.
    /// </summary>
    public Color4 MinorLineColor
    {
        get { return _minorLineColor; }
        set
        {
            if (_minorLineColor == value)
                return;

            // Pushed directly to the existing minor nodes, replacing colors that came from
            // GetCustomLineColorCallback.
            _minorLineColor = value;

            // Update all existing minor line nodes.
            foreach (var minorLine in _minorLinesNodes)
                minorLine.LineColor = value;
        }
    }

    /// <summary>
    /// Gets or sets the major contour lines thickness (default is 2).
    /// Changing the value updates the existing major contour lines.
    /// </summary>
    public float MajorLineThickness
    {
        get { return _majorLineThickness; }
        set
        {
            if (_majorLineThickness == value)
                return;

            // There is no rebuild; the value is pushed straight to the existing major nodes,
            // replacing any callback thickness.
            _majorLineThickness = value;

            // Update all existing major line nodes.
            foreach (var majorLine in _majorLinesNodes)
                majorLine.LineThickness = value;
        }
    }

    /// <summary>
    /// Gets or sets the major contour lines color.
    /// </summary>
    public Color4 MajorLineColor
    {
        get { return _majorLineColor; }
        set
        {
            if (_majorLineColor == value)
                return;

            // Pushed directly to the existing major nodes, replacing any callback color.
            _majorLineColor = value;

            // Update all existing major line nodes.
            foreach (var majorLine in _majorLinesNodes)
                majorLine.LineColor = value;
        }
    }

    /// <summary>
    /// Gets or sets a Func that allows custom implementation to get the contour line thickness for a specific height.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Note that this property is used only when CombineContourLines is false.
    /// </para>
    /// <para>
    /// The Func method gets the normalized contour line height as parameter and must return the thickness for the provided height.
    /// The return line thickness must be a value greater than 0.
    /// </para>
    /// <para>
    /// If no method is assigned to this property (it is null), line thickness is read from the <see cref="MajorLineThickness"/> and  <see cref="MinorLineThickness"/> properties.
    /// </para>
    /// </remarks>
    public Func<float, float>? GetCustomLineThicknessCallback
    {
        get { return _getCustomLineThicknessCallback; }
        // Assigning a callback does not mark the mesh dirty, so it is first used on the next
        // rebuild.
        set { _getCustomLineThicknessCallback = value; }
    }

    /// <summary>
    /// Gets or sets a Func that allows custom implementation to get the contour line color for a specific height.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Note that this property is used only when CombineContourLines is false.
    /// </para>
    /// <para>
    /// The Func method gets the normalized contour line height as parameter and must return the color for the provided height.
    /// </para>
    /// <para>
    /// If no method is assigned to this property (it is null), line color is read from the <see cref="MajorLineColor"/> and  <see cref="MinorLineColor"/> properties.
    /// </para>
    /// </remarks>
    public Func<float, Color4>? GetCustomLineColorCallback
    {
        get { return _getCustomLineColorCallback; }
        // As with the thickness callback, this is first used on the next rebuild.
        set { _getCustomLineColorCallback = value; }
    }
}
