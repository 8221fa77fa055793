using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Utilities;
using Telrabex.Vulkan;
using System;
using System.Runtime.CompilerServices;
using System.Numerics;

namespace Telrabex.SharpEngine.SceneNodes
{
    /// <summary>
    /// PolyLineBaseNode is a base class for all polyLineNodes
    /// </summary>
    public abstract class PolyLineBaseNode : MultiLineBaseNode
    {
        /// <summary>
        /// IsLineStrip property always returns true for PolyLineNode.
        /// To change the rendering to line list (when joined is changed to false), use MultiLineNode.
        /// </summary>
        public bool IsLineStrip => true;

        /// <summary>
        /// LineStripWithAdjacency layout: one adjacency position before and one after the line
        /// positions, plus one more for a closed line whose ends differ. Reused while the count
        /// stays the same.
        /// </summary>
        protected Vector3[]? positionsWithAdjacency;

        /// <summary>
        /// When set, OnUpdate forces both caps to Flat.
        /// </summary>
        protected bool isClosed;

        /// <summary>
        /// Gets or sets a MiterLimit, which defines the maximum extend of a miter join: if it extend this limit,
        /// then the miter is clipped. You can set this value between 1 and PolyLineMaterial.MaxMiterLimit.
        /// This property has effect only when joined property is set to true.
        /// </summary>
        public float MiterLimit
        {
            get
            {
                // A poly-line material's value wins; the field is only the fallback for other
                // materials.
                if (material is IPolyLineMaterial polyLineMaterial)
                    return polyLineMaterial.MiterLimit;

                return _miterLimit;
            }
            set
            {
                if (value == _miterLimit)
                    return;

                if (material is IPolyLineMaterial polyLineMaterial)
                    polyLineMaterial.MiterLimit = value;

                _miterLimit = value;

                NotifyChange(SceneNodeDirtyFlags.MaterialPropertiesChanged);
            }
        }

        private float _miterLimit = PolyLineMaterial.DefaultMiterLimit;

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="name"></param>
        protected PolyLineBaseNode(string? name = null)
            : base(isLineStrip: true, material: new PolyLineMaterial(Color4.Black, 1f), name: name)
        {
            // The material created here belongs to this node. Constructors that take a caller's
            // material do not set this flag.
            disposeMaterial = true;
        }

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="lineColor">Line color</param>
        /// <param name="lineThickness">Line thickness in pixels</param>
        /// <param name="name"></param>
        protected PolyLineBaseNode(Color3 lineColor, float lineThickness, string? name = null)
            : base(isLineStrip: true, material: new PolyLineMaterial(lineColor, lineThickness), name: name)
        {
            disposeMaterial = true;
        }

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="lineColor">Line color</param>
        /// <param name="lineThickness">Line thickness in pixels</param>
        /// <param name="name"></param>
        protected PolyLineBaseNode(Color4 lineColor, float lineThickness, string? name = null)
            : base(isLineStrip: true, material: new PolyLineMaterial(lineColor, lineThickness), name: name)
        {
            disposeMaterial = true;
        }

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="positions">array of 3D positions</param>
        /// <param name="lineColor">Line color</param>
        /// <param name="lineThickness">Line thickness in pixels</param>
        /// <param name="name"></param>
        protected PolyLineBaseNode(Vector3[] positions, Color3 lineColor, float lineThickness, string? name = null)
            : base(positions, isLineStrip: true, material: new PolyLineMaterial(lineColor, lineThickness), name: name)
        {
            disposeMaterial = true;
        }

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="material">PolyLineMaterial to use for line drawing</param>
        /// <param name="name"></param>
        protected PolyLineBaseNode(IPolyLineMaterial material, string? name = null)
            : base(isLineStrip: true, material: (Material)material, name: name)
        {
        }

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="positions">array of 3D positions</param>
        /// <param name="material">PolyLineMaterial to use for line drawing</param>
        /// <param name="name"></param>
        protected PolyLineBaseNode(Vector3[] positions, IPolyLineMaterial material, string? name = null) 
            : base(positions, isLineStrip: true, material: (Material)material, name: name)
        {
        }

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="positions">array of 3D positions</param>
        /// <param name="lineColor">Line color</param>
        /// <param name="lineThickness">Line thickness in pixels</param>
        /// <param name="name"></param>
        protected PolyLineBaseNode(Vector3[] positions, Color4 lineColor, float lineThickness, string? name = null)
            : base(positions, isLineStrip: true, material: new PolyLineMaterial(lineColor, lineThickness), name: name)
        {
            disposeMaterial = true;
        }

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="positions">array of 3D positions</param>
        /// <param name="positionsBoundingBox">positions bounding box</param>
        /// <param name="lineColor">Line color</param>
        /// <param name="lineThickness">Line thickness in pixels</param>
        /// <param name="name"></param>
        protected PolyLineBaseNode(Vector3[] positions, BoundingBox positionsBoundingBox, Color4 lineColor, float lineThickness, string? name = null)
            : base(positions, isLineStrip: true, positionsBoundingBox: positionsBoundingBox, material: new PolyLineMaterial(lineColor, lineThickness), name: name)
        {
            disposeMaterial = true;
        }

        /// <summary>
        /// PolyLineBaseNode constructor
        /// </summary>
        /// <param name="positions">array of 3D positions</param>
        /// <param name="positionsBoundingBox">positions bounding box</param>
        /// <param name="material">PolyLineMaterial to use for line drawing</param>
        /// <param name="name"></param>
        protected PolyLineBaseNode(Vector3[] positions, BoundingBox positionsBoundingBox, IPolyLineMaterial material, string? name = null)
            : base(positions, isLineStrip: true, positionsBoundingBox: positionsBoundingBox, material: (Material)material, name: name)
        {
        }

        /// <summary>
        /// Method that is automatically called before the rendering of the object starts (after Update method is called)
        /// </summary>
        protected override void OnUpdate()
        {
            // A closed line has no ends, so caps are forced to Flat and their cap data is dropped.
            if (isClosed)
            {
                // The StartLineCap and EndLineCap properties are set to Flat - so no end caps are created
                if (StartLineCap != LineCap.Flat || EndLineCap != LineCap.Flat)
                {
                    StartLineCap = LineCap.Flat;
                    startLineCapData = null;
                    EndLineCap = LineCap.Flat;
                    endLineCapData = null;
                }
            }

            if ((DirtyFlags & SceneNodeDirtyFlags.MeshDirty) != 0)
            {
                UpdatePositionsWithAdjacency();
            }
            else if (Scene != null && Scene.DirtyFlags.HasFlag(SceneDirtyFlags.MaterialComplexChange))
            {
                // Without a mesh change, caps are rebuilt only on a complex material change and
                // only when settings and data disagree. That means a non-Flat cap with no data, or
                // a Flat cap that still has data.
                if ((StartLineCap == LineCap.Flat && startLineCapData != null) ||
                    (StartLineCap != LineCap.Flat && startLineCapData == null) ||
                    (EndLineCap == LineCap.Flat && endLineCapData != null) ||
                    (EndLineCap != LineCap.Flat && endLineCapData == null))
                {
                    // StartLineCap or EndLineCap was changed - we need to call UpdatePositionsWithAdjacency to recreate the line cap meshes
                    UpdatePositionsWithAdjacency();
                }
            }
        }

        /// <summary>
        /// Method that is used internally to update positionsWithAdjacency
        /// </summary>
        protected void UpdatePositionsWithAdjacency()
        {
            // Consecutive duplicates within 1e-08 are removed first because a zero-length segment
            // has no direction for joins or for the extensions below.
            var positions = MeshUtils.RemoveDuplicateFollowingPositions(GetPositions(), 1e-08f);

            // Fewer than 2 distinct positions form no segment, so the mesh and the adjacency array
            // are cleared.
            if (positions == null || positions.Length < 2)
            {
                positionsWithAdjacency = null;
                UpdateMesh(null, PrimitiveTopology.LineStripWithAdjacency);
                return;
            }

            // Outside geometry shader mode a plain LineStrip without adjacency is used. A closed
            // line repeats its first position, so A,B,C becomes A,B,C,A. A node without a Scene
            // takes the adjacency path below.
            if (this.Scene != null && this.Scene.LineRasterizationMode != LineRasterizationModes.GeometryShader)
            {
                // When not using geometry shader (and aproximation with rectangles),
                // we need to close the line it the IsClosed is true as we cannot use PrimitiveTopology.LineStripWithAdjacency
                // and also no need to add Flat caps
                if (isClosed && !MathUtils.IsSame(in positions[0], in positions[positions.Length - 1]))
                {
                    // Close the polyline - copy positions and set the first position as the last position
                    var tmpPositions = new Vector3[positions.Length + 1];
                    Array.Copy(positions, 0, tmpPositions, 0, positions.Length);
                    tmpPositions[tmpPositions.Length - 1] = positions[0];

                    positions = tmpPositions;
                }

                UpdateMesh(positions, PrimitiveTopology.LineStrip);
                return;
            }

            int nrOfPositions = positions.Length;

            bool isClosedLineStrip;
            int newPositionsCount;

            // Example with 4 positions: 6 slots, or 7 when the line is closed and its first and
            // last positions differ.
            if (isClosed && !MathUtils.IsSame(in positions[0], in positions[positions.Length - 1]))
            {
                newPositionsCount = nrOfPositions + 3;
                isClosedLineStrip = true; // this is line strip that is mathematically closed.
                //This means that the first and the last positions are the same – P(n-1) = P0.
                //To use this mode, there must be at least two vertices in the strip_with_adjacency.
            }
            else
            {
                newPositionsCount = nrOfPositions + 2;
                isClosedLineStrip = false; // this is not automatically closed line strip - this is line list that has closing segment added manually
            }

            // The array is reallocated only when the size changes.
            if (positionsWithAdjacency == null || positionsWithAdjacency.Length != newPositionsCount)
                positionsWithAdjacency = new Vector3[newPositionsCount];

            // Line positions start at index 1; slot 0 and the trailing slots are filled below.
            Array.Copy(positions, 0, positionsWithAdjacency, 1, nrOfPositions);


            // Caps are built only when a Scene in geometry shader mode is known. Otherwise both
            // ends get straight extensions.
            bool usesLineCaps = StartLineCap != LineCap.Flat || EndLineCap != LineCap.Flat;

            if (isClosed)
            {
                // When using caps then positionsWithAdjacency is not only a strip with extra positions for adjacency, but we also add pairs for the start and end cap
                // So in this case positionsWithAdjacency are one strip with adjacency positions and two lines with two positions for each line cap

                if (isClosedLineStrip)
                {
                    // If closed in mathematical way (is first position is the same as the last position)
                    positionsWithAdjacency[newPositionsCount - 2] = positions[0]; // duplicate the first position - it will be used as adjacency position
                    // For A,B,C,D this gives D,A,B,C,D,A,B: the strip ends with the closing
                    // segment D-A, and D and B are the neighbours at the two ends.
                    positionsWithAdjacency[0] = positions[positions.Length - 1];   // duplicate the last position - it will be used as adjacency position
                }
                else
                {
                    // If not closed in mathematical way, then the evaluation shader will just not use any adjacency positions for this segment
                    // But there must be at least four positions overall
                    positionsWithAdjacency[0] = positions[positions.Length - 2];
                }

                // For an already closed A,B,C,A the array is C,A,B,C,A,B. In both closed cases the
                // last slot holds the second position, so the join at A is computed like any
                // other.
                positionsWithAdjacency[newPositionsCount - 1] = positions[1]; // duplicate the second position - it will be used as adjacency position
            }
            else if (!usesLineCaps || this.Scene == null || this.Scene.LineRasterizationMode != LineRasterizationModes.GeometryShader)
            {
                // If the polyline is not closed and do not use line caps, then we create the first and the last position by using position difference
                // (the first and the last segments are extended by their own length)

                positionsWithAdjacency[0] = new Vector3(
                    2f * positions[0].X - positions[1].X,
                    2f * positions[0].Y - positions[1].Y,
                    2f * positions[0].Z - positions[1].Z);

                // Mirror of the second-to-last position through the last one: last (3,0,0) and
                // second-to-last (2,0,0) give (4,0,0), a straight continuation for the end join.
                positionsWithAdjacency[newPositionsCount - 1] = new Vector3(
                    2f * positions[nrOfPositions - 1].X - positions[nrOfPositions - 2].X,
                    2f * positions[nrOfPositions - 1].Y - positions[nrOfPositions - 2].Y,
                    2f * positions[nrOfPositions - 1].Z - positions[nrOfPositions - 2].Z);
            }
            else
            {
                // Create start and end caps by using points that are 50% outside the line:
                //      P0            Pss                   Pee          Pn
                // |    +-------------+---------------------+------------+  |
                //      Start Cap mesh                      End Cap mesh

                var localBoundingBox = GetPositionsBoundingBox();

                // Create start cap
                if (StartLineCap != LineCap.Flat)
                {
                    var p0 = positions[0];
                    var p1 = positions[1];
                    // pss is the midpoint of the first segment: P0 (0,0,0) and P1 (2,0,0) give
                    // (1,0,0). The strip now starts at pss with P0 as its adjacency position, and
                    // the cap mesh draws P0 to pss.
                    var pss = new Vector3(0.5f * (p0.X + p1.X), 0.5f * (p0.Y + p1.Y), 0.5f * (p0.Z + p1.Z));

                    positionsWithAdjacency[0] = p0;
                    positionsWithAdjacency[1] = pss;

                    // With both caps present, the start cap mesh spans the whole first segment;
                    // the strip still starts at the midpoint.
                    if (EndLineCap != LineCap.Flat)
                    {
                        // When we will create a closed cap, only one position is needed and we can use p1 for this
                        pss = p1;
                    }

                    // Create custom mesh that is used for Start cap
                    var startCapLinePositions = new Vector3[] { p0, pss };
                    var meshName = string.IsNullOrEmpty(Name) ? null : Name + "-startCapMesh";
                    // The cap mesh gets the bounding box of all line positions, not only of its
                    // own two points.
                    var mesh = new PositionsMesh(startCapLinePositions, PrimitiveTopology.LineList, localBoundingBox, meshName);

                    if (this.Scene != null)
                        mesh.InitializeSceneResources(this.Scene);
                    
                    // Cap data is created once and reused; only CustomMesh is replaced, and the
                    // old mesh is disposed when it was initialized.
                    if (startLineCapData == null)
                    {
                        startLineCapData = new LineBaseNode.LineCapData(StartLineCap);
                    }
                    else if (startLineCapData.CustomMesh != null && startLineCapData.CustomMesh.IsInitialized)
                    {
                        // We need to free the old mesh if it is initialized
                        startLineCapData.CustomMesh.Dispose();
                    }

                    startLineCapData.CustomMesh = mesh;

                    // The cap rasterizer's miter limit is fixed at 2, regardless of MiterLimit.
                    if (material is LineBaseMaterial lineMaterial && lineMaterial.startCapRasterizer != null)
                    {
                        // Cap meshes use miter limit of 2
                        lineMaterial.startCapRasterizer.MiterLimit = 2;
                    }

                    // An existing rendering item is pointed at the new cap mesh.
                    if (startLineCapData.RenderingItem != null)
                        UpdateRenderingItemMesh(startLineCapData.RenderingItem, mesh);
                }
                else
                {
                    // Extend the first segment by its own length
                    positionsWithAdjacency[0] = new Vector3(
                        2f * positions[0].X - positions[1].X,
                        2f * positions[0].Y - positions[1].Y,
                        2f * positions[0].Z - positions[1].Z);
                }

                // Create end cap
                if (EndLineCap != LineCap.Flat)
                {
                    var ps2 = positions[nrOfPositions - 2];
                    var ps1 = positions[nrOfPositions - 1];
                    // psE is the midpoint of the last segment. It replaces the last strip
                    // position, and the original last position becomes the trailing adjacency
                    // slot.
                    var psE = new Vector3(0.5f * (ps2.X + ps1.X), 0.5f * (ps2.Y + ps1.Y), 0.5f * (ps2.Z + ps1.Z));

                    positionsWithAdjacency[newPositionsCount - 2] = psE;
                    positionsWithAdjacency[newPositionsCount - 1] = ps1;

                    // With both caps present, the end cap mesh spans the whole last segment.
                    if (StartLineCap != LineCap.Flat)
                    {
                        // When we will create a closed cap, only one position is needed and we can use ps2 for this
                        psE = ps2;
                    }

                    // Create custom mesh that is used for End cap
                    var endCapLinePositions = new Vector3[] { psE, ps1 };
                    var meshName = string.IsNullOrEmpty(Name) ? null : Name + "-endCapMesh";
                    var mesh = new PositionsMesh(endCapLinePositions, PrimitiveTopology.LineList, localBoundingBox, meshName);

                    if (this.Scene != null)
                        mesh.InitializeSceneResources(this.Scene);

                    if (endLineCapData == null)
                    {
                        endLineCapData = new LineBaseNode.LineCapData(EndLineCap);
                    }
                    else if (endLineCapData.CustomMesh != null && endLineCapData.CustomMesh.IsInitialized)
                    {
                        // We need to free the old mesh if it is initialized
                        endLineCapData.CustomMesh.Dispose();
                    }

                    endLineCapData.CustomMesh = mesh;

                    if (material is LineBaseMaterial lineMaterial && lineMaterial.endCapRasterizer != null)
                    {
                        // Cap meshes use miter limit of 2
                        lineMaterial.endCapRasterizer.MiterLimit = 2; 
                    }

                    if (endLineCapData.RenderingItem != null)
                        UpdateRenderingItemMesh(endLineCapData.RenderingItem, mesh);
                }
                else
                {
                    // Extend the last segment by its own length
                    positionsWithAdjacency[newPositionsCount - 1] = new Vector3(
                        2f * positions[nrOfPositions - 1].X - positions[nrOfPositions - 2].X,
                        2f * positions[nrOfPositions - 1].Y - positions[nrOfPositions - 2].Y,
                        2f * positions[nrOfPositions - 1].Z - positions[nrOfPositions - 2].Z);
                }
            }

            // Topology stays LineStripWithAdjacency even when caps took over the end slots; the
            // cap meshes are separate LineList meshes.
            UpdateMesh(positionsWithAdjacency, PrimitiveTopology.LineStripWithAdjacency);
        }
    }
}
