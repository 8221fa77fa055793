#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.SceneNodes;

public partial class HeightMapContoursNode
{
    /// <summary>
    /// Null for standalone nodes and after Dispose.
    /// </summary>
    private HeightMapSurfaceNode? _parentSurfaceNode;

    // Private fields of the parent surface node (so that this node can be standalone)
    private Vector3 _centerPosition = new Vector3(0, 0, 0);
    private Vector3 _size = new Vector3(1, 1, 1);
    /// <summary>
    /// The local fields are only read while ParentSurfaceNode is null.
    /// </summary>
    private float[,] _heightData = null; // init with null - value will come from HeightMapSurfaceNode

    // Property backing fields
    private bool _combineContourLines;
    private int _numContourLines = 10;
    private float[]? _contourHeights;
    private float _verticalOffset = 0.001f;
    private int _majorLinesFrequency = 0;

    /// <summary>
    /// Copied from the static defaults when the node is constructed, so later changes to those
    /// statics do not affect existing nodes.
    /// </summary>
    private float _minorLineThickness = DefaultMinorLineThickness;
    private Color4 _minorLineColor = Colors.Black;

    private float _majorLineThickness = DefaultMajorLineThickness;
    private Color4 _majorLineColor = Colors.Black;

    private Func<float, float>? _getCustomLineThicknessCallback;
    private Func<float, Color4>? _getCustomLineColorCallback;

    // Private fields
    private List<MultiLineNode> _majorLinesNodes = new List<MultiLineNode>();
    private List<MultiLineNode> _minorLinesNodes = new List<MultiLineNode>();
    /// <summary>
    /// Keyed by normalized height. It is created on the first uncombined rebuild and only cleared
    /// after that.
    /// </summary>
    private Dictionary<float, MultiLineNode>? _contoursMultiLineNodes;

    /// <summary>
    /// Null means lines keep their surface heights; a value here is reapplied after every rebuild.
    /// </summary>
    private float? _flatteningHeightValue;

    // Cached data generated from HeightData
    private Vector3[]? _cachedPositions;
    /// <summary>
    /// These are filled only when the grid is generated from HeightData; mesh data read from a
    /// parent surface is not cached.
    /// </summary>
    private int[]? _cachedTriangleIndices;
    private float _cachedMinY;
    private float _cachedMaxY;

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapContoursNode"/> class.<br />
    /// Use the constructors that receive a parentSurfaceNode to create contour lines to a scene.
    /// </summary>
    /// <param name="name">The name of the node.</param>
    public HeightMapContoursNode(string? name = null)
        : base(name)
    {
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapContoursNode"/> class.<br />
    /// Used to render contour lines on top of a HeightMapSurfaceNode.
    /// </summary>
    /// <param name="parentSurfaceNode">The parent HeightMapSurfaceNode to use contour lines for.</param>
    /// <param name="name">The name of the contour lines node (or null for automatic name creation).</param>
    public HeightMapContoursNode(HeightMapSurfaceNode parentSurfaceNode, string? name = null)
        : base(name ?? (string.IsNullOrEmpty(parentSurfaceNode.Name) ? null : parentSurfaceNode.Name + "-contour"))
    {
        ParentSurfaceNode = parentSurfaceNode;

        // Register this node as a dependent node of the parent surface node
        parentSurfaceNode.AddDependentNode(this);

        // No children exist yet, so this uses the box of the parent's whole height map.
        CalculateBoundingBoxIfContourLinesExists();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapContoursNode"/> class.<br />
    /// Used to render contour lines on top of a HeightMapSurfaceNode.
    /// </summary>
    /// <param name="parentSurfaceNode">The parent HeightMapSurfaceNode to use contour lines for.</param>
    /// <param name="numContourLines">The number of contour lines to automatically generate.</param>
    /// <param name="majorLinesFrequency">The frequency (1 in X contours is marked as major contour line).</param>
    /// <param name="verticalOffset">The vertical offset of the lines from the terrain's mesh surface (use something like 0.001 to prevent flickering).</param>
    /// <param name="combineContourLines">If set to true all line contours are combined into a single line contour MultiLineNode.</param>
    /// <param name="name">The name of the contour lines node (or null for automatic name creation).</param>
    public HeightMapContoursNode(HeightMapSurfaceNode parentSurfaceNode, int numContourLines = 10, int majorLinesFrequency = 0, float verticalOffset = (float)0.001, bool combineContourLines = false, string? name = null)
        : this(parentSurfaceNode.CenterPosition, parentSurfaceNode.Size, parentSurfaceNode.HeightData, numContourLines, majorLinesFrequency, verticalOffset, combineContourLines, name ?? (string.IsNullOrEmpty(parentSurfaceNode.Name) ? null : parentSurfaceNode.Name + "-contour"))
    {
        // The chained constructor has already copied the parent's values into the local fields.
        // From here the getters read the parent directly, and the setters for those properties
        // throw.
        ParentSurfaceNode = parentSurfaceNode;

        // Register this node as a dependent node of the parent surface node
        parentSurfaceNode.AddDependentNode(this);

        CalculateBoundingBoxIfContourLinesExists();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapContoursNode"/> class.<br />
    /// Used to render contour lines on top of a HeightMapSurfaceNode.
    /// </summary>
    /// <param name="parentSurfaceNode">The parent HeightMapSurfaceNode to use contour lines for.</param>
    /// <param name="contourHeights">The custom contour line heights.</param>
    /// <param name="majorLinesFrequency">The frequency (1 in X contours is marked as major contour line).</param>
    /// <param name="verticalOffset">The vertical offset of the lines from the terrain's mesh surface (use something like 0.001 to prevent flickering).</param>
    /// <param name="combineContourLines">If set to true all line contours are combined into a single line contour MultiLineNode.</param>
    /// <param name="name">The name of the contour lines node (or null for automatic name creation).</param>
    public HeightMapContoursNode(HeightMapSurfaceNode parentSurfaceNode, float[] contourHeights, int majorLinesFrequency = 0, float verticalOffset = (float)0.001, bool combineContourLines = false, string? name = null)
        : this(parentSurfaceNode.CenterPosition, parentSurfaceNode.Size, parentSurfaceNode.HeightData, contourHeights, majorLinesFrequency, verticalOffset, combineContourLines, name ?? (string.IsNullOrEmpty(parentSurfaceNode.Name) ? null : parentSurfaceNode.Name + "-contour"))
    {
        ParentSurfaceNode = parentSurfaceNode;

        // Register this node as a dependent node of the parent surface node
        parentSurfaceNode.AddDependentNode(this);

        CalculateBoundingBoxIfContourLinesExists();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapContoursNode"/> class.<br />
    /// Used to create standalone contours for a height map (without parent <see cref="HeightMapSurfaceNode"/> node).<br />
    /// To create contour lines of a <see cref="HeightMapSurfaceNode"/>, use the <see cref="HeightMapContoursNode(HeightMapSurfaceNode, int, int, float, bool, string?)"/> constructor instead.
    /// </summary>
    /// <param name="centerPosition">The center position</param>
    /// <param name="size">The size of the heightmap surface</param>
    /// <param name="heightData">The height data.</param>
    /// <param name="numContourLines">The number of contour lines to automatically generate.</param>
    /// <param name="majorLinesFrequency">The frequency (1 in X contours is marked as major contour line).</param>
    /// <param name="verticalOffset">The vertical offset of the lines from the terrain's mesh surface (use something like 0.001 to prevent flickering).</param>
    /// <param name="combineContourLines">If set to true all line contours are combined into a single line contour MultiLineNode.</param>
    /// <param name="name">The name of the contour lines node.</param>
    public HeightMapContoursNode(Vector3 centerPosition, Vector3 size, float[,] heightData, int numContourLines = 10, int majorLinesFrequency = 0, float verticalOffset = (float)0.001, bool combineContourLines = false, string? name = null)
        : base(name)
    {
        _centerPosition = centerPosition;
        _size = size;
        _heightData = heightData;
        _numContourLines = numContourLines;
        _majorLinesFrequency = majorLinesFrequency;
        _verticalOffset = verticalOffset;
        _combineContourLines = combineContourLines;

        // No children exist yet, so this uses the box of the whole height map.
        CalculateBoundingBoxIfContourLinesExists();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HeightMapContoursNode"/> class.<br />
    /// Used to create standalone contours for a height map (without parent <see cref="HeightMapSurfaceNode"/> node).<br />
    /// To create contour lines of a <see cref="HeightMapSurfaceNode"/>, use the <see cref="HeightMapContoursNode(HeightMapSurfaceNode, float[], int, float, bool, string?)"/> constructor instead.
    /// </summary>
    /// <param name="centerPosition">The center position</param>
    /// <param name="size">The size of the heightmap surface</param>
    /// <param name="heightData">The height data.</param>
    /// <param name="contourHeights">The custom contour line heights.</param>
    /// <param name="majorLinesFrequency">The frequency (1 in X contours is marked as major contour line).</param>
    /// <param name="verticalOffset">The vertical offset of the lines from the terrain's mesh surface (use something like 0.001 to prevent flickering).</param>
    /// <param name="combineContourLines">If set to true all line contours are combined into a single line contour MultiLineNode.</param>
    /// <param name="name">The name of the contour lines node.</param>
    public HeightMapContoursNode(Vector3 centerPosition, Vector3 size, float[,] heightData, float[] contourHeights, int majorLinesFrequency = 0, float verticalOffset = (float)0.001, bool combineContourLines = false, string? name = null)
        : base(name)
    {
        _centerPosition = centerPosition;
        _size = size;
        _heightData = heightData;
        _contourHeights = contourHeights;
        _majorLinesFrequency = majorLinesFrequency;
        _verticalOffset = verticalOffset;
        _combineContourLines = combineContourLines;

        CalculateBoundingBoxIfContourLinesExists();
    }


    /// <summary>
    /// OnUpdate is called every time before the node is rendered
    /// </summary>
    protected override void OnUpdate()
    {
        // The rebuild runs only after a MeshDirty change; RebuildContours clears the flag when it
        // ends.
        if ((DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0)
        {
            // Cached data is no longer valid.
            _cachedPositions = null;
            _cachedTriangleIndices = null;

            // This must follow the cache reset so the grid is regenerated from the current
            // HeightData, Size and CenterPosition.
            RebuildContours();
        }
    }


    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal void RebuildContours()
    {
        // Without height data, all contour nodes and lookups are dropped and the children are
        // removed.
        if (HeightData == null)
        {
            _minorLinesNodes.Clear();
            _majorLinesNodes.Clear();
            _contoursMultiLineNodes?.Clear();

            // Children are unlocked only around Clear and locked again before returning.
            if (Count > 0)
            {
                UnlockChildren();
                Clear();
                LockChildren();
            }

            return;
        }


        Vector3[]? positions;
        PositionNormalTextureVertex[]? vertices;
        int[]? triangleIndices;
        float minY, maxY;

        GetPositionsAndTriangleIndices(out positions, out vertices, out triangleIndices, out minY, out maxY);

        float[] contourLineHeights;
        if (_contourHeights == null)
        {
            // Create a contour lines - they are in scene (absolute) units and NOT normalized heights (from 0 to 1)
            if (minY != maxY)
            {
                // Levels are evenly spaced from minY to maxY inclusive: minY 0, maxY 10 and 6
                // lines give 0, 2, 4, 6, 8 and 10.
                contourLineHeights = new float[_numContourLines];
                float step = (maxY - minY) / (_numContourLines - 1);

                for (int i = 0; i < _numContourLines; i++)
                {
                    contourLineHeights[i] = minY + (i * step);
                }
            }
            else
            {
                // For flat terrain there is a single level at that height.
                contourLineHeights = new float[1];
                contourLineHeights[0] = minY;
            }
        }
        else
        {
            // Custom heights are used as given, as absolute mesh Y values. Their order decides
            // which ones become major.
            contourLineHeights = _contourHeights;
        }


        List<Vector3>[]? contourLines;

        if (vertices != null && triangleIndices != null)
            contourLines = CreateContourLines(vertices, triangleIndices, contourLineHeights, _verticalOffset);
        else if (positions != null && triangleIndices != null)
            contourLines = CreateContourLines(positions, triangleIndices, contourLineHeights, _verticalOffset);
        else
            contourLines = null;


        // Old children and lookups are removed only after the new lines are computed. This happens
        // even when contourLines is null, which leaves the node empty.
        UnlockChildren();

        Clear();

        _minorLinesNodes.Clear();
        _majorLinesNodes.Clear();
        _contoursMultiLineNodes?.Clear();

        if (contourLines != null)
        {
            if (_combineContourLines)
            {
                List<Vector3> minorVectorsList = new List<Vector3>();
                List<Vector3> majorVectorsList = new List<Vector3>();

                for (int h = 0; h < contourLineHeights.Length; h++)
                {
                    var currentContourVectors = contourLines[h];

                    if (currentContourVectors != null)
                    {
                        // With a positive frequency, index 0 is always major.
                        if (_majorLinesFrequency > 0 && (h % _majorLinesFrequency) == 0) // major line
                            majorVectorsList.AddRange(currentContourVectors);
                        else
                            minorVectorsList.AddRange(currentContourVectors);
                    }
                }

                // A node is created only when it would have segments, so GetMinorLinesNode may
                // return null.
                if (minorVectorsList.Count > 0)
                {
                    var minorLineNodes = new MultiLineNode(minorVectorsList.ToArray(), isLineStrip: false, name: "MinorContourLinesNode")
                    {
                        LineThickness = _minorLineThickness,
                        LineColor = _minorLineColor,
                    };
                    Add(minorLineNodes);
                    _minorLinesNodes.Add(minorLineNodes);
                }

                if (majorVectorsList.Count > 0)
                { 
                    var majorLineNodes = new MultiLineNode(majorVectorsList.ToArray(), isLineStrip: false, name: "MajorContourLinesNode")
                    {
                        LineThickness = _majorLineThickness,
                        LineColor = _majorLineColor,
                    };
                    Add(majorLineNodes);
                    _majorLinesNodes.Add(majorLineNodes);
                }
            }
            else
            {
                if (_contoursMultiLineNodes == null)
                    _contoursMultiLineNodes = new Dictionary<float, MultiLineNode>();

                // The height is converted back to 0 to 1 for the callbacks, the node name and the
                // lookup key.
                float minMeshY = CenterPosition.Y - Size.Y * 0.5f;

                for (int h = 0; h < contourLineHeights.Length; h++)
                {
                    float absoluteHeight = contourLineHeights[h];
                    var currentContourVectors = contourLines[h];
                    if (currentContourVectors != null)
                    {
                        // Example: centre Y 0, Size.Y 100 and level 25 give (25 + 50) / 100 =
                        // 0.75.
                        float normalizedHeight = (absoluteHeight - minMeshY) / Size.Y;
                        bool isMajorLine = _majorLinesFrequency > 0 && (h % _majorLinesFrequency) == 0; // major line


                        float lineThickness;
                        Color4 lineColor;

                        // A callback takes precedence over the major/minor values. isMajorLine
                        // still decides which list the node joins, so the thickness and color
                        // setters later overwrite callback values.
                        if (GetCustomLineThicknessCallback != null)
                        {
                            lineThickness = GetCustomLineThicknessCallback(normalizedHeight);
                        }
                        else
                        {
                            lineThickness = isMajorLine
                                ? _majorLineThickness
                                : _minorLineThickness;
                        }

                        if (GetCustomLineColorCallback != null)
                        {
                            lineColor = GetCustomLineColorCallback(normalizedHeight);
                        }
                        else
                        {
                            lineColor = isMajorLine 
                                ? _majorLineColor 
                                : _minorLineColor;
                        }

                        var contourLineNode = new MultiLineNode(currentContourVectors.ToArray(), isLineStrip: false, name: $"Contour line #{h}: {normalizedHeight:F2}")
                        {
                            LineThickness = lineThickness,
                            LineColor     = lineColor,
                        };
                        Add(contourLineNode);
                        // Two levels with the same normalized height share one key. The later node
                        // replaces the earlier one in the lookup, but both stay children.
                        _contoursMultiLineNodes[normalizedHeight] = contourLineNode;
                        if (isMajorLine)
                            _majorLinesNodes.Add(contourLineNode);
                        else
                            _minorLinesNodes.Add(contourLineNode);
                    }
                }
            }

            // This runs after all nodes exist so it can overwrite their positions. FlattenContours
            // does not rebuild for a non-NaN value, so there is no recursion.
            if (_flatteningHeightValue.HasValue)
                FlattenContours(_flatteningHeightValue.Value); // Reapply flattening (used if this is a regeneration)
        }

        LockChildren();
        // Clearing the flag stops OnUpdate from rebuilding again and lets the bounding box come
        // from the new children.
        ClearMeshDirtyFlag();
    }

    private void GetPositionsAndTriangleIndices(out Vector3[]? positions, out PositionNormalTextureVertex[]? vertices, out int[]? triangleIndices, out float minY, out float maxY)
    {
        // A cache hit returns plain positions and no vertices.
        if (_cachedPositions != null && _cachedTriangleIndices != null)
        {
            positions = _cachedPositions;
            vertices = null;
            triangleIndices = _cachedTriangleIndices;

            minY = _cachedMinY;
            maxY = _cachedMaxY;

            return;
        }

        positions = null;
        vertices = null;
        triangleIndices = null;

        // These stay at infinity when no positions are found.
        minY = float.PositiveInfinity;
        maxY = float.NegativeInfinity;


        if (ParentSurfaceNode != null)
        {
            var meshNode = ParentSurfaceNode.GetMesh();
            if (meshNode == null) // if update was not done yet 
            {
                // The parent generates its mesh in Update, so it is forced here before the mesh is
                // read.
                ParentSurfaceNode.Update(); // mesh is generated in update

                meshNode = ParentSurfaceNode.GetMesh();
            }

            // A StandardMesh exposes vertices directly; other meshes are read through their
            // position and index channels.
            var standardMesh = meshNode as StandardMesh;
            if (standardMesh != null)
            {
                vertices         = standardMesh.Vertices;
                triangleIndices  = standardMesh.TriangleIndices;

                if (vertices != null)
                {
                    foreach (var v in vertices)
                    {
                        var y = v.Position.Y;
                        minY  = MathF.Min(minY, y);
                        maxY  = MathF.Max(maxY, y);
                    }
                }
            }
            else if (meshNode != null)
            {
                positions = meshNode.GetDataChannelArray<Vector3>(MeshDataChannelTypes.Positions);
                triangleIndices = meshNode.GetDataChannelArray<int>(MeshDataChannelTypes.TriangleIndices);

                if (positions != null)
                {
                    foreach (var v in positions)
                    {
                        var y = v.Y;
                        minY = MathF.Min(minY, y);
                        maxY = MathF.Max(maxY, y);
                    }
                }
            }
        }

        // This is the fallback for standalone nodes, or for a parent mesh without positions or
        // indices.
        if ((positions == null && vertices == null) || triangleIndices == null)
        {
            if (HeightData != null)
            {
                // When the mesh data cannot be read from a HeightMapSurfaceNode, then generate data from node's HeightData property
                GetVerticesForHeightMap(CenterPosition, Size, HeightData, out positions, out triangleIndices, out minY, out maxY);

                // Kept until the next MeshDirty update resets the cache.
                _cachedPositions = positions;
                _cachedTriangleIndices = triangleIndices;
                _cachedMinY = minY;
                _cachedMaxY = maxY;
            }
        }
    }

    /// <summary>
    /// UpdateLocalBoundingBox is called if the local bounding box is marked as dirty and is automatically called by the LocalBoundingBox property.
    /// Derived classes that need to update local bounding box, need to override this method and recalculate the value for local bounding box
    /// </summary>
    protected override void UpdateLocalBoundingBox()
    {
        CalculateBoundingBoxIfContourLinesExists();
    }

    private void CalculateBoundingBoxIfContourLinesExists()
    {
        // We have children and they are up to date - use the bounding box of the children
        if (Count > 0 && !DirtyFlags.HasFlag(SceneNodeDirtyFlags.MeshDirty))
        {
            // Children are current only while MeshDirty is clear, and then their combined box is
            // used.
            base.UpdateLocalBoundingBox();
            return;
        }


        // Otherwise the box of the whole height map is used, so it covers the lines even before
        // they are generated.
        var transform = Transform;
        var centerPosition = CenterPosition;
        var size = Size;
        var localBoundingBox = HeightMapSurfaceNode.CalculateBoundingBox(null, transform, in centerPosition, in size);

        // Notify only on a real change, to avoid redundant bounding box change events.
        if (this.localBoundingBox != localBoundingBox)
        {
            this.localBoundingBox = localBoundingBox;
            NotifyChange(SceneNodeDirtyFlags.LocalBoundingBoxChanged);
        }
    }

    private void CheckIfCanChangePropertyWhenParentSurfaceNodeExists(string propertyName)
    {
        if (ParentSurfaceNode != null)
            throw new InvalidOperationException("Cannot change " + propertyName + " because the " + nameof(HeightMapContoursNode) + " was created by providing parent " + nameof(HeightMapSurfaceNode) + ". Change the value of " + propertyName + " on the parent " + nameof(HeightMapSurfaceNode) + " instead.");
    }
}
