using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Telrabex.SharpEngine.Utilities;

public class Slicer
{
    private const float EPSILON = 1e-6f;

    // Collect positions list:
    private List<PositionNormalTextureVertex>? _frontPositionsList;
    private List<int>? _frontIndicesList;
    private List<PositionNormalTextureVertex>? _backPositionsList;
    private List<int>? _backIndicesList;

    private Dictionary<StandardMesh, (List<Vector3> Points, Transform? Transform)>? _slicedPointsDictionary;

    private readonly Dictionary<(int, int), Vector3> _edgeIntersectionsCache = new();

    private Plane _plane;

    private bool _isUpSet;
    private Vector3 _planeWidthVector;

    private bool _isWidhtSet;
    private Vector3 _planeUpVector;

    private bool _closeSlicedMeshes;
    private bool _hasBrokenIntersectionPolylines;

    public Plane Plane
    {
        get => _plane;
        set
        {
            if (_plane == value)
                return;

            _plane = Plane.Normalize(value);

            updatePlaneWithAndUpVectors();

            _slicedPointsDictionary?.Clear(); // clear collected points because cutting plane changed
        }
    }

    /// <summary>
    /// Gets or sets the direction vector in slicing plane's space that will be mapped to X axis (Left to Right). 
    /// <para>When only this vector is set, the up vector is calculated from the cutting plane's normal and this vector.</para>  
    /// </summary>
    public Vector3 PlaneWidthVector
    {
        get => _planeWidthVector;
        set
        {
            _isWidhtSet = true;

            if (_planeWidthVector == value)
                return;

            _planeWidthVector = value;

            updatePlaneWithAndUpVectors();
        }
    }

    /// <summary>
    /// Gets or sets the direction vector in slicing plane's space that will be mapped to Y. 
    /// <para>When only this vector is set, the width vector is calculated from the cutting plane's normal and this vector.</para>
    /// </summary>
    public Vector3 PlaneUpVector
    {
        get => _planeUpVector;
        set
        {
            _isUpSet = true;

            if (_planeUpVector == value)
                return;

            _planeUpVector = value;

            updatePlaneWithAndUpVectors();
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the slicer collects the points that are a result of slicing the mesh. 
    /// <para>If true then the <see cref="GetIntersectionPoints"/>, <see cref="GetProjectedIntersectionPoints"/> and <see cref="GetProjectedIntersectionPolylines"/> methods will return the collected points.</para> 
    /// </summary>
    public bool CollectIntersectionPoints
    {
        get => _collectIntersectionPoints;
        set
        {
            _collectIntersectionPoints = value;

            if (!value)
                _slicedPointsDictionary = null; // clear dictionary because CollectIntersectionPoints changed
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the slicer will try to fix the orientation of the points in the polylines so Clockwise and Counter-Clockwise polylines can be detected more reliably.
    /// <para>
    /// Because the intersection points line segments produced by cutting the mesh with the plane are not ordered, the slicer 
    /// needs to merge the line segments without the information to which mesh the line segments belong.
    /// To remedy that the slicer tries to analyze the points in 2D space to determine which points belongs together and produce ordered polylines.
    /// </para> 
    /// </summary>
    public bool FixPolylineOrientation
    {
        get => _fixPolylineOrientation;
        set => _fixPolylineOrientation = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the sliced mesh will be closed with the end caps - if this value is set to true,
    /// then doing the CSG on the collected sliced meshes should produce correct result.
    /// </summary>
    public bool CloseSlicedMeshes
    {
        get => _closeSlicedMeshes;
        set
        {
            if (_closeSlicedMeshes == value)
                return;

            _closeSlicedMeshes = value;

            // collecting points is needed for closing the slice meshes
            if (value)
                _collectIntersectionPoints = true;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the previous building of intersection polylines found a polyline that could not be closed.
    /// </summary>
    public bool HasBrokenIntersectionPolylines
    {
        get => _hasBrokenIntersectionPolylines;
        private set => _hasBrokenIntersectionPolylines = value;
    }

    /// <summary>
    /// Gets or sets the resolution precision in bits. The value must be between 0 and 31 (inclusive).
    /// Values less than 16 are not recommended as the chance for error is very high.
    /// <para>Default value is 18.</para>
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public int DuplicatePositionsPrecisionBitsCount
    {
        get => _duplicatePositionsPrecisionBitsCount;
        set
        {
            if (_duplicatePositionsPrecisionBitsCount == value)
                return;
            
            if (value < 0 || value > 31)
                throw new ArgumentOutOfRangeException();

            _duplicatePositionsPrecisionBitsCount = value;
            _duplicatePositionsLengthDiff = int.MaxValue >> (31 - value);
        }
    }

    private bool _collectIntersectionPoints = true;
    private bool _fixPolylineOrientation = true;
    private int _duplicatePositionsLengthDiff = 0x0003_FFFF;
    private int _duplicatePositionsPrecisionBitsCount = 18;

    /// <summary>
    /// Initializes a new instance of the <see cref="Slicer"/> class that has default Plane to Top (defined as Plane(0, 1, 0,0)).
    /// </summary>
    public Slicer()
    {
        _plane = new Plane(new Vector3(0, 1, 0), 0);
        updatePlaneWithAndUpVectors();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Slicer"/> class that has a plane set to the provided plane.
    /// </summary>
    /// <param name="plane">slicing cutting plane</param>
    public Slicer(Plane plane)
    {
        plane = Plane.Normalize(plane);
        _plane = plane;
        updatePlaneWithAndUpVectors();
    }

    /// <summary>
    /// Transform the cutting plane with the provided transformation matrix.
    /// </summary>
    /// <param name="transform">Transformation matrix</param>
    public void TransformPlane(Matrix4x4 transform)
    {
        _plane = Plane.Transform(_plane, transform);
        _plane = Plane.Normalize(_plane);

        updatePlaneWithAndUpVectors();
    }

    /// <summary>
    /// Slices the input triangle to <see cref="frontPositions"/> and <see cref="backPositions"/> list of points.
    /// <para>
    /// Cutting plane is defined in <see cref="Plane"/> property, to use a different plane, set the Plane property before calling this method.
    /// </para>
    /// <para>
    /// When the method returns one of the lists (or both) can be empty, because the slicing plane is outside the three points of the triangle.
    /// </para>
    /// </summary>
    /// <param name="p1">First point of the input triangle</param>
    /// <param name="p2">Second point of the input triangle</param>
    /// <param name="p3">Third point of the input triangle</param>
    /// <param name="frontPositions">List of points that the slicing method adds to to create the mesh on the Plane direction side</param>
    /// <param name="backPositions">List of points that the slicing method adds to to create the mesh on the opposite of the Plane direction side</param>
    /// <param name="triangulate">Set to true to triangulate the new sliced meshes. Default value is false and the positions are formed to triangle list.</param>
    /// <exception cref="ArgumentNullException"><paramref name="frontPositions"/> or <paramref name="backPositions"/> is null</exception>
    public void SliceTriangle(Vector3 p1, Vector3 p2, Vector3 p3, List<Vector3> frontPositions, List<Vector3> backPositions, bool triangulate = false)
    {
        ArgumentNullException.ThrowIfNull(frontPositions);
        ArgumentNullException.ThrowIfNull(backPositions);

        var polygonPositions = new List<Vector3>();
        polygonPositions.Add(p1);
        polygonPositions.Add(p2);
        polygonPositions.Add(p3);

        int frontPositionsCount = frontPositions.Count;
        int backPositionsCount = backPositions.Count;

        SlicePolygon(polygonPositions, frontPositions, backPositions);

        if (triangulate)
        {
            if (frontPositions.Count - frontPositionsCount > 3)
            {
                var triangulatedPositions = TriangulatePositions(frontPositions, frontPositionsCount);
                             
                frontPositions.Clear();
                frontPositions.AddRange(triangulatedPositions);
            }

            if (backPositions.Count - backPositionsCount > 3)
            {
                var triangulatedPositions = TriangulatePositions(backPositions, backPositionsCount);

                backPositions.Clear();
                backPositions.AddRange(triangulatedPositions);
            }
        }
    }    

    /// <summary>
    /// Slices the input polygon to <see cref="frontPositions"/> and <see cref="backPositions"/> list of points.
    /// <para>
    /// Cutting plane is defined in <see cref="Plane"/> property, to use a different plane, set the Plane property before calling this method.
    /// </para>
    /// <para>
    /// When the method returns one of the lists (or both) can be empty, because the slicing plane is outside the polygon.
    /// </para>
    /// </summary>
    /// <param name="polygonPositions">List of points of the input polygon</param>
    /// <param name="frontPositions">List of points that the slicing method adds to to create the mesh on the Plane direction side</param>
    /// <param name="backPositions">List of points that the slicing method adds to to create the mesh on the opposite of the Plane direction side</param>
    /// <exception cref="ArgumentNullException">if <paramref name="polygonPositions"/> is null.</exception>
    /// <exception cref="ArgumentException">if both <paramref name="frontPositions"/> and <paramref name="backPositions"/> are null.</exception>
    public void SlicePolygon(List<Vector3> polygonPositions, List<Vector3>? frontPositions, List<Vector3>? backPositions)
    {
        ArgumentNullException.ThrowIfNull(polygonPositions);

        if (frontPositions == null && backPositions == null)
            throw new ArgumentException(nameof(frontPositions) + " and " + nameof(backPositions) + " cannot both be null");


        const MathUtils.PlaneIntersectionType initialType = MathUtils.PlaneIntersectionType.Coplanar;
        MathUtils.PlaneIntersectionType intersectionType = initialType;
        var planeIntersectionsList = new List<MathUtils.PlaneIntersectionType>(3);

        var normal = Plane.Normal;

        int positionsLength = polygonPositions.Count;

        for (int i = 0; i < positionsLength; i++)
        {
            // calculate distance of point to split plane
            var distance = Vector3.Dot(normal, polygonPositions[i]) + Plane.D;

            // calculate plane-intersection flag for quick tests
            var planeIntersectionType = distance < -EPSILON ? MathUtils.PlaneIntersectionType.Back : (distance > EPSILON ? MathUtils.PlaneIntersectionType.Front : MathUtils.PlaneIntersectionType.Coplanar);

            intersectionType |= planeIntersectionType;

            // store plane-intersection result for latter reuse
            planeIntersectionsList.Add(planeIntersectionType);
        }

        // if triangle is on one side or lies completely on the splitting plane
        // add it to the corresponding list
        // otherwise split triangle at edges and store to front and back lists

        if (intersectionType == MathUtils.PlaneIntersectionType.Spanning)
        {
            for (int i = 0; i < positionsLength; i++)
            {
                int j = (i + 1) % positionsLength;

                // grab plane-intersection results
                var planeIntersectionType = planeIntersectionsList[i];
                var nextPlaneIntersectionType = planeIntersectionsList[j];

                // grab segment points
                var vertex = polygonPositions[i];
                var nextVertex = polygonPositions[j];

                // Add polygons based on the plane-intersection flag:

                // Add segment starting point to the front if it's not on the back of the plane
                // so we preserve the starting point and the direction of the segments.
                if (planeIntersectionType != MathUtils.PlaneIntersectionType.Back && frontPositions != null)
                    frontPositions.Add(vertex);

                // Add segment starting point to the back if it's not on the front (i.e. on the back or on the plane)
                // so we preserve the starting point and the direction of the segments.
                if (planeIntersectionType != MathUtils.PlaneIntersectionType.Front && backPositions != null)
                    backPositions.Add(vertex);

                // Calculate the intersection of the segment with the plane if one of the segment's points is not on the plane
                if ((planeIntersectionType | nextPlaneIntersectionType) == MathUtils.PlaneIntersectionType.Spanning)
                {
                    // Calculate segment direction:
                    var edgeIntersectVector = nextVertex - vertex;
                    ref var planeNormal = ref _plane.Normal;
                    var pointOnPlane = MathUtils.GetPointOnPlane(in _plane);

                    // Calculate required distance traveled along the line to the plane intersection point:
                    if (MathUtils.RayPlaneIntersection(in vertex, in edgeIntersectVector, in pointOnPlane, in planeNormal, out var intersectPoint))
                    {
                        // Add newly calculated splitting point to both lists
                        if (frontPositions != null)
                            frontPositions.Add(intersectPoint);
                                                    
                        if (backPositions != null)
                            backPositions.Add(intersectPoint);
                    }
                }
            }

            return;
        }

        List<Vector3>? resultList;

        if (intersectionType == MathUtils.PlaneIntersectionType.Front)
            resultList = frontPositions;
        else if (intersectionType == MathUtils.PlaneIntersectionType.Back)
            resultList = backPositions;
        else if (Vector3.Dot(normal, normal) > 0) // front only if normal is not zero
            resultList = frontPositions;
        else
            resultList = backPositions;
        
        if (resultList != null)
            resultList.AddRange(polygonPositions);
    }


    /// <summary>
    /// Slices a <see cref="SceneNode"/> with the cutting plane and returns the mesh on the positive side of the cutting plane.
    /// <para>
    /// Supported SceneNodes are <see cref="ModelNode"/> and <see cref="GroupNode"/>.
    /// </para>
    /// </summary>
    /// <param name="sceneNode">Scene node to be sliced</param>
    /// <param name="parentTransform">Optional parent transformation</param>
    /// <returns>Scene node generated from slice operation</returns>
    public SceneNode? SliceSceneNode(SceneNode? sceneNode, Transform? parentTransform = null)
    {
        initializeSlicedPointsDictionary();

        sliceSceneNode(sceneNode, parentTransform, false, out var frontSceneNode, out _);

        return frontSceneNode;
    }

    /// <summary>
    /// Slices a <see cref="SceneNode"/> with the cutting plane and returns both front and back meshes.
    /// <para>
    /// Supported SceneNodes are <see cref="ModelNode"/> and <see cref="GroupNode"/>.
    /// </para>
    /// </summary>
    /// <param name="sceneNode">Scene node to be sliced</param>
    /// <param name="frontSceneNode">Output parameter that will hold the scene node on the positive side of the cutting plane</param>
    /// <param name="backSceneNode">Output parameter that will hold the scene node on the negative side of the cutting plane</param>
    public void SliceSceneNode(SceneNode? sceneNode, out SceneNode? frontSceneNode, out SceneNode? backSceneNode)
    {
        initializeSlicedPointsDictionary();
        sliceSceneNode(sceneNode, null, true, out frontSceneNode, out backSceneNode);
    }

    /// <summary>
    /// Slices a <see cref="SceneNode"/> with the cutting plane and returns both front and back meshes.
    /// <para>
    /// Supported SceneNodes are <see cref="ModelNode"/> and <see cref="GroupNode"/>.
    /// </para>
    /// </summary>
    /// <param name="sceneNode">Scene node to be sliced</param>
    /// <param name="frontSceneNode">Output parameter that will hold the scene node on the positive side of the cutting plane</param>
    /// <param name="parentTransform">Optional parent transformation</param>
    /// <param name="backSceneNode">Output parameter that will hold the scene node on the negative side of the cutting plane</param>
    public void SliceSceneNode(SceneNode? sceneNode, Transform? parentTransform, out SceneNode? frontSceneNode, out SceneNode? backSceneNode)
    {
        initializeSlicedPointsDictionary();
        sliceSceneNode(sceneNode, parentTransform, true, out frontSceneNode, out backSceneNode);
    }

    /// <summary>
    /// Slices a GroupNode with the cutting plane and returns the mesh on the positive side of the cutting plane.
    /// </summary>
    /// <param name="groupNode">Group node to be sliced</param>
    /// <param name="parentTransform">Optional parent transformation</param>
    /// <returns>Group node generated from slice operation</returns>
    public GroupNode? SliceGroupNode(GroupNode? groupNode, Transform? parentTransform = null)
    {
        initializeSlicedPointsDictionary();
        SliceGroupNode(groupNode, parentTransform, false, out var frontGroupNode, out _);
        return frontGroupNode;
    }

    /// <summary>
    /// Slices a GroupNode with the cutting plane and returns both front and back meshes.
    /// </summary>
    /// <param name="groupNode">Group node to be sliced</param>
    /// <param name="frontGroupNode">Output parameter that will hold the group node on the positive side of the cutting plane</param>
    /// <param name="backGroupNode">Output parameter that will hold the group node on the negative side of the cutting plane</param>
    public void SliceGroupNode(GroupNode? groupNode, out GroupNode? frontGroupNode, out GroupNode? backGroupNode)
    {
        initializeSlicedPointsDictionary();
        SliceGroupNode(groupNode, null, true, out frontGroupNode, out backGroupNode);
    }

    /// <summary>
    /// Slices a GroupNode with the cutting plane and returns both front and back meshes.
    /// </summary>
    /// <param name="groupNode">Group node to be sliced</param>
    /// <param name="parentTransform">Optional parent transformation</param>
    /// <param name="frontGroupNode">Output parameter that will hold the group node on the positive side of the cutting plane</param>
    /// <param name="backGroupNode">Output parameter that will hold the group node on the negative side of the cutting plane</param>
    public void SliceGroupNode(GroupNode? groupNode, Transform? parentTransform, out GroupNode? frontGroupNode, out GroupNode? backGroupNode)
    {
        initializeSlicedPointsDictionary();
        SliceGroupNode(groupNode, parentTransform, true, out frontGroupNode, out backGroupNode);
    }

    private void SliceGroupNode(GroupNode? groupNode, Transform? parentTransform, bool createBackSideMesh, out GroupNode? resultFrontGroupNode, out GroupNode? resultBackGroupNode)
    {
        if (groupNode == null)
            throw new ArgumentNullException(nameof(groupNode));

        var groupNodeTransform = groupNode.Transform;

        string? frontNodeName, backNodeName;

        if (!string.IsNullOrEmpty(groupNode.Name))
        {
            frontNodeName = groupNode.Name + ":FrontMesh";
            backNodeName  = groupNode.Name + ":BackMesh";
        }
        else
        {
            frontNodeName = null;
            backNodeName  = null;
        }

        resultFrontGroupNode = new GroupNode(frontNodeName);
        resultFrontGroupNode.Transform = groupNodeTransform;

        if (createBackSideMesh)
        {
            resultBackGroupNode = new GroupNode(backNodeName);
            resultBackGroupNode.Transform = groupNodeTransform;
        }
        else
        {
            resultBackGroupNode = null;
        }

        // Apply group's transform to planeTransform to correctly transfer Transformation to child nodes
        Transform? totalTransform = parentTransform;

        if (groupNodeTransform is not null)
        {
            if (!groupNodeTransform.Value.IsIdentity)
            {
                if (totalTransform is null || totalTransform.Value.IsIdentity)
                {
                    totalTransform = groupNodeTransform;
                }
                else
                {
                    totalTransform = new MatrixTransform(groupNodeTransform.Value * totalTransform.Value);
                }
            }
        }

        foreach (var sceneNode in groupNode)
        {
            sliceSceneNode(sceneNode, totalTransform, createBackSideMesh, out var childFrontNode, out var childBackNode);

            if (childFrontNode is not null)
                resultFrontGroupNode.Add(childFrontNode);
            
            if (resultBackGroupNode is not null && childBackNode is not null)
                resultBackGroupNode.Add(childBackNode);
        }

        if (resultFrontGroupNode.Count == 0) // no child
            resultFrontGroupNode = null;

        if (resultBackGroupNode is not null && resultBackGroupNode.Count == 0) // no child
            resultBackGroupNode = null;
    }


    /// <summary>
    /// Slices a model node with the cutting plane and returns the mesh on the positive side of the cutting plane.
    /// </summary>
    /// <param name="modelNode">Model node to be sliced</param>
    /// <param name="parentTransform">Optional parent transformation</param>
    /// <returns>Mesh model node generated from slice operation</returns>
    public MeshModelNode? SliceModelNode(ModelNode? modelNode, Transform? parentTransform = null)
    {
        initializeSlicedPointsDictionary();

        SliceModelNode(modelNode, parentTransform, false, out MeshModelNode? frontModelNode, out _);
        return frontModelNode;
    }
    /// <summary>
    /// Slices a model node with the cutting plane and returns both front and back model nodes.
    /// </summary>
    /// <param name="modelNode">Model node to be sliced</param>
    /// <param name="frontModelNode">Output parameter that will hold the mesh model node on the positive side of the cutting plane</param>
    /// <param name="backModelNode">Output parameter that will hold the mesh model node on the opposite side of the cutting plane</param>
    public void SliceModelNode(ModelNode? modelNode, out MeshModelNode? frontModelNode, out MeshModelNode? backModelNode)
    {
        initializeSlicedPointsDictionary();
        SliceModelNode(modelNode, null, true, out frontModelNode, out backModelNode);
    }

    /// <summary>
    /// Slices a model node with the cutting plane and returns both front and back model nodes.
    /// </summary>
    /// <param name="modelNode">Model node to be sliced</param>
    /// <param name="parentTransform">Parent transformation to be applied</param>
    /// <param name="frontModelNode">Output parameter that will hold the mesh model node on the positive side of the cutting plane</param>
    /// <param name="backModelNode">Output parameter that will hold the mesh model node on the opposite side of the cutting plane</param>
    public void SliceModelNode(ModelNode? modelNode, Transform? parentTransform, out MeshModelNode? frontModelNode, out MeshModelNode? backModelNode)
    {
        initializeSlicedPointsDictionary();
        SliceModelNode(modelNode, parentTransform, true, out frontModelNode, out backModelNode);
    }

    private void SliceModelNode(ModelNode? modelNode, Transform? parentTransform, bool createBackSideMesh, out MeshModelNode? resultFrontModelNode, out MeshModelNode? resultBackModelNode)
    {
        if (modelNode is null)
            throw new ArgumentNullException(nameof(modelNode));

        var standardMesh = modelNode.GetMesh() as StandardMesh;
        
        if (standardMesh is null)
        {
            resultFrontModelNode = null;
            resultBackModelNode = null;
            return;
        }

        var totalTransform = TransformationUtils.GetTotalMeshTransform(modelNode, parentTransform);

        SliceMesh(standardMesh, totalTransform, createBackSideMesh, out var frontStandardMesh, out var backStandardMesh);

        if (frontStandardMesh is not null)
        {
            string? newModelName = !string.IsNullOrEmpty(modelNode.Name) ? modelNode.Name + ":FrontMesh" : null;

            resultFrontModelNode = new MeshModelNode(frontStandardMesh, modelNode.Material, newModelName);

            if (modelNode.BackMaterial is not null)
                resultFrontModelNode.BackMaterial = modelNode.BackMaterial;

            resultFrontModelNode.Transform = modelNode.Transform;
        }
        else
        {
            resultFrontModelNode = null;
        }

        if (createBackSideMesh && backStandardMesh is not null)
        {
            string? newModelName = !string.IsNullOrEmpty(modelNode.Name) ? modelNode.Name + ":BackMesh" : null;

            resultBackModelNode = new MeshModelNode(backStandardMesh, modelNode.Material, newModelName);

            if (modelNode.BackMaterial is not null)
                resultBackModelNode.BackMaterial = modelNode.BackMaterial;

            resultBackModelNode.Transform = modelNode.Transform;
        }
        else
        {
            resultBackModelNode = null;
        }
    }

    /// <summary>
    /// Slices the mesh with the cutting plane and returns the mesh on the positive side of the cutting plane.
    /// </summary>
    /// <param name="standardMesh">Mesh to be sliced</param>
    /// <param name="transform">Optional transform to be applied</param>
    /// <returns>The mesh on the positive side of the cutting plane</returns>
    public StandardMesh? SliceMesh(StandardMesh standardMesh, Transform? transform = null)
    {
        initializeSlicedPointsDictionary();

        SliceMesh(standardMesh, transform, false, out StandardMesh? frontStandardMesh, out _);
        return frontStandardMesh;
    }

    /// <summary>
    /// Slices the mesh with the cutting plane and returns both front and back meshes.
    /// </summary>
    /// <param name="standardMesh">Mesh to be sliced</param>
    /// <param name="frontStandardMesh">Output parameter that will hold the mesh on the positive side of the cutting plane</param>
    /// <param name="backStandardMesh">Output parameter that will hold the mesh on the opposite side of the cutting plane</param>
    public void SliceMesh(StandardMesh? standardMesh, out StandardMesh? frontStandardMesh, out StandardMesh? backStandardMesh)
    {
        initializeSlicedPointsDictionary();
        SliceMesh(standardMesh, null, true, out frontStandardMesh, out backStandardMesh);
    }

    /// <summary>
    /// Slices the mesh with the cutting plane and returns both front and back meshes.
    /// </summary>
    /// <param name="standardMesh">Mesh to be sliced</param>
    /// <param name="transform"></param>
    /// <param name="frontStandardMesh">Output parameter that will hold the mesh on the positive side of the cutting plane</param>
    /// <param name="backStandardMesh">Output parameter that will hold the mesh on the opposite side of the cutting plane</param>
    public void SliceMesh(StandardMesh? standardMesh, Transform? transform, out StandardMesh? frontStandardMesh, out StandardMesh? backStandardMesh)
    {
        initializeSlicedPointsDictionary();
        SliceMesh(standardMesh, transform, true, out frontStandardMesh, out backStandardMesh);
    }

    // Assumptions: mesh vertices are in the same space as the provided transform
    private void SliceMesh(StandardMesh? standardMesh, Transform? transform, bool createBackSideMesh, out StandardMesh? resultFrontStandardMesh, out StandardMesh? resultBackStandardMesh)
    {
        if (standardMesh is null || standardMesh.Vertices is null || standardMesh.Vertices.Length == 0 || standardMesh.TriangleIndices is null || standardMesh.TriangleIndices.Length == 0)
        {
            resultFrontStandardMesh = null;
            resultBackStandardMesh = null;
            return;
        }

        var vertices = standardMesh.Vertices;
        int verticesCount = vertices.Length;

        var triangleIndices = standardMesh.TriangleIndices;
        int totalTrianglesLength = triangleIndices.Length;

        if (totalTrianglesLength % 3 != 0)
            totalTrianglesLength = totalTrianglesLength / 3 * 3;  // drop additional values

        const float backDistance = -EPSILON;

        List<Vector3>? slicedPositions;

        if (CollectIntersectionPoints)
        {
            slicedPositions = new List<Vector3>();
            if (_slicedPointsDictionary != null)
                _slicedPointsDictionary[standardMesh] = (slicedPositions, transform); // a mesh shared by several models keeps the points of its last slice
        }
        else
        {
            slicedPositions = null;
        }

        bool hasTransform = transform is not null && !transform.Value.IsIdentity;
        Plane cuttingPlane;

        if (hasTransform)
        {
            if (Matrix4x4.Invert(transform!.Value, out var invertedMatrix))
            {
                cuttingPlane = Plane.Transform(Plane, invertedMatrix);
            }
            else
            {
                cuttingPlane = Plane; // transform is not invertible
            }
        }
        else
        {
            cuttingPlane = Plane;
        }

        var cuttingPlaneNormal = cuttingPlane.Normal;

        int[] verticesIntermediateIndices = new int[verticesCount];

        int frontSideChildIndices = 0;
        int backSideChildIndices = 0;

        var slicePlaneIntersectionType = MathUtils.PlaneIntersectionType.Coplanar;

        for (int i = 0; i < verticesCount; i++)
        {
            var vertexPosition = vertices[i].Position;

            int resultedIntermediateIndex;
            var distance = Vector3.Dot(cuttingPlaneNormal, vertexPosition) + cuttingPlane.D;

            if (distance < backDistance)
            {
                // back side:
                backSideChildIndices++;
                resultedIntermediateIndex = -backSideChildIndices;

                slicePlaneIntersectionType |= MathUtils.PlaneIntersectionType.Back;
            }
            else
            {
                // front side:
                frontSideChildIndices++;
                resultedIntermediateIndex = frontSideChildIndices;

                slicePlaneIntersectionType |= MathUtils.PlaneIntersectionType.Front;
            }

            verticesIntermediateIndices[i] = resultedIntermediateIndex;
        }

        if (slicePlaneIntersectionType == MathUtils.PlaneIntersectionType.Front || slicePlaneIntersectionType == MathUtils.PlaneIntersectionType.Coplanar)
        {
            // mesh is on the positive side of cutting plane
            resultFrontStandardMesh = standardMesh;
            resultBackStandardMesh = null;
            return;
        }
        else if (slicePlaneIntersectionType == MathUtils.PlaneIntersectionType.Back)
        {
            resultFrontStandardMesh = null;
            resultBackStandardMesh = createBackSideMesh ? standardMesh : null;
            return;
        }


        // calculate result meshes

        if (_frontPositionsList == null)
            _frontPositionsList = new List<PositionNormalTextureVertex>(verticesCount);
        else
            _frontPositionsList.Clear();

        if (_frontIndicesList == null)
            _frontIndicesList = new List<int>(totalTrianglesLength);
        else
            _frontIndicesList.Clear();

        if (_backPositionsList == null)
            _backPositionsList = new List<PositionNormalTextureVertex>(verticesCount);
        else
            _backPositionsList.Clear();

        if (_backIndicesList == null)
            _backIndicesList = new List<int>(totalTrianglesLength);
        else
            _backIndicesList.Clear();

        var frontPositionsList = this._frontPositionsList;
        var frontTriangleIndices = this._frontIndicesList;
        var backPositionsList = this._backPositionsList;
        var backTriangleIndices = this._backIndicesList;

        if (backPositionsList != null)
        {
            // Split the existing vertices into front and back lists
            for (int i = 0; i < verticesCount; i++)
            {
                var vertex = vertices[i];

                if (verticesIntermediateIndices[i] > 0)
                    frontPositionsList.Add(vertex);
                else
                    backPositionsList.Add(vertex);
            }
        }
        else
        {
            // Back positions are no needed
            for (int i = 0; i < verticesCount; i++)
            {
                if (verticesIntermediateIndices[i] > 0)
                    frontPositionsList.Add(vertices[i]);
            }
        }

        var edge = new int[3];


        // Loop through each triangle edge to add new vertices when the edges crosses the sliceing plane
        for (int triangleIndex = 0; triangleIndex < totalTrianglesLength; triangleIndex += 3)
        {
            int vortex0Index = triangleIndices[triangleIndex];
            int vortex1Index = triangleIndices[triangleIndex + 1];
            int vortex2Index = triangleIndices[triangleIndex + 2];

            // Speed optimization:
            // if all intermediate positions (intermediateIndices) are the same sign (-1 or 1), the triangle is not split and no new vertices are added
            int intermediate_i0 = verticesIntermediateIndices[vortex0Index];
            int intermediate_i1 = verticesIntermediateIndices[vortex1Index];
            int intermediate_i2 = verticesIntermediateIndices[vortex2Index];

            if (intermediate_i0 > 0 && intermediate_i1 > 0 && intermediate_i2 > 0) // all intermediates are 1 => whole triangle is in front of cutting plane
            {
                // No need to cut this triangle
                frontTriangleIndices.Add(intermediate_i0 - 1);
                frontTriangleIndices.Add(intermediate_i1 - 1);
                frontTriangleIndices.Add(intermediate_i2 - 1);
                continue;
            }

            if (intermediate_i0 < 0 && intermediate_i1 < 0 && intermediate_i2 < 0)  // all intermediates are -1 => whole mash is behind the cutting plane
            {
                // No need to cut this triangle
                backTriangleIndices.Add(-intermediate_i0 - 1);
                backTriangleIndices.Add(-intermediate_i1 - 1);
                backTriangleIndices.Add(-intermediate_i2 - 1);
                continue;
            }

            edge[0] = intermediate_i0;
            edge[1] = intermediate_i1;
            edge[2] = intermediate_i2;

            int frontEdgeCount = 0; // keep track of edges performwed with vertices in the front (zero-normal side) of plane
            int backEdgeCount = 0;  // keep track of edges performwed in the back

            // get each triangle index - 
            // for each pair of edge consisting of triangle0 -> triangle1 and triangle1 -> triangle2 and triangle2 -> triangle0
            for (int edgeIndex = 0; edgeIndex < 3; edgeIndex++)
            {
                int nextEdgeIndex = (edgeIndex + 1) % 3;

                // grab intermediate indices for edge
                var intermediateIndex = edge[edgeIndex];
                var nextIntermediateIndex = edge[nextEdgeIndex];

                if (intermediateIndex > 0) // vertex is in front of plane
                {
                    if (frontEdgeCount == 3)
                    {
                        int existingFrontIndicesLength = frontTriangleIndices.Count;
                        frontTriangleIndices.Add(frontTriangleIndices[existingFrontIndicesLength - 3]);
                        frontTriangleIndices.Add(frontTriangleIndices[existingFrontIndicesLength - 1]);
                    }

                    frontTriangleIndices.Add(intermediateIndex - 1);
                    frontEdgeCount++;
                }
                else // vertex is behing the plane
                {
                    if (backEdgeCount == 3)
                    {
                        int existingBackIndicesLength = backTriangleIndices.Count;
                        backTriangleIndices.Add(backTriangleIndices[existingBackIndicesLength - 3]);
                        backTriangleIndices.Add(backTriangleIndices[existingBackIndicesLength - 1]);
                    }

                    backTriangleIndices.Add(-intermediateIndex - 1);
                    backEdgeCount++;
                }


                // Calculate the intersection of the triangle with the cutting plane if one of the edge's points is not on the plane
                if (MathF.Sign(intermediateIndex) != MathF.Sign(nextIntermediateIndex))
                {
                    PositionNormalTextureVertex pos1;

                    if (intermediateIndex <= 0)
                        pos1 = backPositionsList![-intermediateIndex - 1];
                    else
                        pos1 = frontPositionsList[intermediateIndex - 1];

                    var pos2 = nextIntermediateIndex > 0
                                        ? frontPositionsList[nextIntermediateIndex - 1]
                                        : backPositionsList![-nextIntermediateIndex - 1];

                    // Calculate segment direction:
                    var pos1Position = pos1.Position;
                    var pos1PositionX = pos1Position.X;
                    var pos1PositionY = pos1Position.Y;
                    var pos1PositionZ = pos1Position.Z;

                    var pos2Position = pos2.Position;
                    var edgeDirection = pos2Position - pos1Position;
                    var edgeLength = edgeDirection.Length();
                    var normalizedEdgeDirection = edgeDirection / edgeLength;

                    // Calculate required distance traveled along the line to the plane intersection point:
                    var intersectDistance = (-cuttingPlane.D - Vector3.Dot(new Vector3(pos1PositionX, pos1PositionY, pos1PositionZ), cuttingPlane.Normal))
                                    / Vector3.Dot(normalizedEdgeDirection, cuttingPlaneNormal);

                    // To reuse calculated intersect points, check edgeIntersectionsCache.

                    (int minIntermediate, int maxIntermediate) edgeKey;

                    if (intermediateIndex < nextIntermediateIndex)
                        edgeKey = (intermediateIndex, nextIntermediateIndex);
                    else
                        edgeKey = (nextIntermediateIndex, intermediateIndex);


                    if (!_edgeIntersectionsCache.TryGetValue(edgeKey, out var intersectPosition))
                    {
                        if (intersectDistance < 0.00001f)
                        {
                            intersectPosition = pos1Position;
                        }
                        else if (intersectDistance > edgeLength - 0.00001f)
                        {
                            intersectPosition = pos2Position;
                        }
                        else
                        {
                            intersectPosition = pos1Position + (normalizedEdgeDirection * intersectDistance);
                        }

                        _edgeIntersectionsCache.Add(edgeKey, intersectPosition);
                    }


                    // fill in the slicedPositions dictionary that is already passed

                    slicedPositions?.Add(intersectPosition);


                    var pos1TextureCoordinate = pos1.TextureCoordinate;
                    var pos1TextureCoordinateX = pos1TextureCoordinate.X;
                    var pos1TextureCoordinateY = pos1TextureCoordinate.Y;

                    var pos2TextureCoordinate = pos2.TextureCoordinate;
                    var textureDirection = pos2TextureCoordinate - pos1TextureCoordinate;

                    float f = (intersectDistance / edgeLength);
                    var newTextureCoordinate = new Vector2(pos1TextureCoordinateX + (textureDirection.X * f), pos1TextureCoordinateY + (textureDirection.Y * f));

                    var pos1Normal = pos1.Normal;
                    var pos2Normal = pos2.Normal;

                    var newNormal = pos1Normal;

                    if (!MathUtils.IsSame(in newNormal, in pos2Normal))
                    {
                        var normalDirection = pos2Normal - pos1Normal;
                        newNormal = Vector3.Normalize(pos1Normal + normalDirection * f);
                    }

                    var newVertex = new PositionNormalTextureVertex(intersectPosition, newNormal, newTextureCoordinate);
                    frontPositionsList.Add(newVertex);

                    if (frontEdgeCount == 3)
                    {
                        int existingFrontIndicesLength = frontTriangleIndices.Count;
                        frontTriangleIndices.Add(frontTriangleIndices[existingFrontIndicesLength - 3]);
                        frontTriangleIndices.Add(frontTriangleIndices[existingFrontIndicesLength - 1]);
                    }

                    frontTriangleIndices.Add(frontPositionsList.Count - 1);
                    frontEdgeCount++;

                    if (createBackSideMesh)
                    {
                        backPositionsList!.Add(newVertex);

                        if (backEdgeCount == 3)
                        {
                            int existingBackIndicesLength = backTriangleIndices.Count;
                            backTriangleIndices.Add(backTriangleIndices[existingBackIndicesLength - 3]);
                            backTriangleIndices.Add(backTriangleIndices[existingBackIndicesLength - 1]);
                        }

                        backTriangleIndices.Add(backPositionsList.Count - 1);
                        backEdgeCount++;
                    }
                }
            }
        }

        int oldFrontPositionsListCount = frontPositionsList.Count;
        int oldFrontTriangleIndicesCount = frontTriangleIndices.Count;

        if (CloseSlicedMeshes)
        {
            // We need to temporary set the cutting plane to be in the same space as transformed front mesh
            var oldPlane = _plane;

            if (hasTransform)
            {
                _plane = cuttingPlane;
                updatePlaneWithAndUpVectors();
            }

            SliceMeshCloseMesh(standardMesh, false, frontPositionsList, frontTriangleIndices);

            if (hasTransform)
            {
                _plane = oldPlane;
                updatePlaneWithAndUpVectors();
            }
        }

        resultFrontStandardMesh = new StandardMesh(frontPositionsList.ToArray(), frontTriangleIndices.ToArray());

        if (createBackSideMesh)
        {
            // Copy created new vertices calculated for the front standard mesh for the back standard mesh because we can re-use them for closing back meshes
            if (CloseSlicedMeshes)
            {
                // Calculate number of newly created vertices
                int newVerticesCount = backPositionsList!.Count - oldFrontPositionsListCount;

                int trianglesCount;

                // Copy newly created positions from frontPositions and reverse the normal
                trianglesCount = frontPositionsList.Count;
                
                for (int i = oldFrontPositionsListCount; i < trianglesCount; i++)
                {
                    var newPosition = new PositionNormalTextureVertex(frontPositionsList[i].Position, -frontPositionsList[i].Normal, frontPositionsList[i].TextureCoordinate);
                    backPositionsList.Add(newPosition);
                }

                // Copy newly created indices from frontTriangleIndices
                trianglesCount = frontTriangleIndices.Count;
                trianglesCount -= trianglesCount % 3;

                for (int i = oldFrontTriangleIndicesCount; i < trianglesCount; i += 3)
                {
                    // We also need to switch the order of 2 trianlge indices because we reverse the normal
                    backTriangleIndices.Add(frontTriangleIndices[i] + newVerticesCount);
                    backTriangleIndices.Add(frontTriangleIndices[i + 2] + newVerticesCount);
                    backTriangleIndices.Add(frontTriangleIndices[i + 1] + newVerticesCount);
                }
            }

            resultBackStandardMesh = new StandardMesh(backPositionsList!.ToArray(), backTriangleIndices.ToArray());
        }
        else
        {
            resultBackStandardMesh = null;
        }

        frontPositionsList.Clear();
        frontTriangleIndices.Clear();

        backPositionsList?.Clear();
        backTriangleIndices?.Clear();

        _edgeIntersectionsCache.Clear();
    }

    /// <summary>
    /// Gets the intersection of a specific mesh with the cutting plane.
    /// <para>
    /// The method returns null when the mesh is not sliced (because CollectIntersectionPoints is set to false or SliceMesh method was not yet called)
    /// or when the cutting plane does not intersect the mesh.
    /// </para>
    /// </summary>
    /// <param name="mesh">
    /// Mesh for which the cutting intersection points will be returned.
    /// <para>If null, then dictionary must have Count == 1 (only one mesh is sliced).</para>
    /// </param>
    /// <param name="useMeshTransform">If true, then transforms the cutting plane's intersection points with the transformation associated with the sliced mesh.</param>
    /// <returns>List of Vector3 points of the cutting plane's intersection points or null if <paramref name="mesh"/> was not sliced.</returns>
    public List<Vector3>? GetIntersectionPoints(StandardMesh? mesh, bool useMeshTransform)
    {
        if (_slicedPointsDictionary == null)
            return null;

        List<Vector3>? points = null;
        Transform? transform = null;

        if (mesh == null)
        {
            if (_slicedPointsDictionary.Count == 1)
            {
                (points, transform) = _slicedPointsDictionary.Values.First();
            }
        }
        else if (_slicedPointsDictionary.TryGetValue(mesh, out var pointsInfo))
        {
            points = pointsInfo.Points;
            transform = pointsInfo.Transform;
        }

        if (useMeshTransform && transform != null && points != null)
        {
            int count = points.Count;
            var transformedPoints = new List<Vector3>(count);

            for (int i = 0; i < count; i++)
            {
                transformedPoints.Add(transform.TransformPosition(points[i]));
            }

            points = transformedPoints;
        }

        return points;
    }

    /// <summary>
    /// Gets the intersection of a specific mesh with the cutting plane projected on 2D plane.
    /// <para>
    /// The method returns null when the mesh is not sliced (because CollectIntersectionPoints is set to false or SliceMesh method was not yet called)
    /// or when the cutting plane does not intersect the mesh.
    /// </para>
    /// </summary>
    /// <param name="mesh">
    /// Mesh for which the cutting intersection points will be returned.
    /// <para>If null, then dictionary must have Count == 1 (only one mesh is sliced).</para>
    /// </param>
    /// <param name="useMeshTransform">If true, then transforms the cutting plane's intersection points with the transformation associated with the sliced mesh.</param>
    /// <param name="boundsMin">When the method returns contains a Vector2 of the minimum X and Y positions of the intersection points.</param>
    /// <param name="boundsMax">When the method returns contains a Vector2 of the maximum X and Y positions of the intersection points.</param>
    /// <returns>Vector2 list of the mesh intersection points or null if <paramref name="mesh"/> was not sliced.</returns>
    public Vector2[]? GetProjectedIntersectionPoints(StandardMesh? mesh, bool useMeshTransform, out Vector2 boundsMin, out Vector2 boundsMax)
    {
        var intersectionPoints = GetIntersectionPoints(mesh, useMeshTransform);

        if (intersectionPoints == null)
        {
            boundsMin = Vector2.Zero;
            boundsMax = Vector2.Zero;   
            return null;
        }

        return MeshUtils.Project3DPointsTo2DPlane(intersectionPoints, _plane.Normal, _planeUpVector, out boundsMin, out boundsMax);
    }

    /// <summary>
    /// Gets the intersection of a specific mesh with the cutting plane projected on 2D plane.
    /// <para>
    /// The method returns null when the mesh is not sliced (because CollectIntersectionPoints is set to false or SliceMesh method was not yet called)
    /// or when the cutting plane does not intersect the mesh.
    /// </para>
    /// </summary>
    /// <param name="mesh">
    /// Mesh for which the cutting intersection points will be returned.
    /// <para>If null, then dictionary must have Count == 1 (only one mesh is sliced).</para>
    /// </param>
    /// <param name="useMeshTransform">If true, then transforms the cutting plane's intersection points with the transformation associated with the sliced mesh.</param>
    /// <returns>Vector2 list of the mesh intersection points or null if <paramref name="mesh"/> was not sliced.</returns>
    public Vector2[]? GetProjectedIntersectionPoints(StandardMesh? mesh, bool useMeshTransform)
    {
        return GetProjectedIntersectionPoints(mesh, useMeshTransform, out _, out _);
    }

    /// <summary>
    /// Gets the intersection of a specific mesh with the cutting plane projected on 2D plane as collection of polylines.
    /// <para>
    /// The method returns null when the mesh is not sliced (because CollectIntersectionPoints is set to false or SliceMesh method was not yet called)
    /// or when the cutting plane does not intersect the mesh.
    /// </para>
    /// </summary>
    /// <param name="mesh">
    /// Mesh for which the cutting intersection points will be returned.
    /// <para>If null, then dictionary must have Count == 1 (only one mesh is sliced).</para>
    /// </param>
    /// <param name="useMeshTransform">If true, then transforms the cutting plane's intersection points with the transformation associated with the sliced mesh.</param>
    /// <returns>Vector2 polylines list of the mesh intersection points or null if <paramref name="mesh"/> was not sliced.</returns>
    public List<Vector2[]>? GetProjectedIntersectionPolylines(StandardMesh? mesh, bool useMeshTransform)
    {
        return GetProjectedIntersectionPolylines(mesh, useMeshTransform, out _, out _);
    }

    /// <summary>
    /// Gets the intersection of a specific mesh with the cutting plane projected on 2D plane as collection of polylines.
    /// <para>
    /// The method returns null when the mesh is not sliced (because CollectIntersectionPoints is set to false or SliceMesh method was not yet called)
    /// or when the cutting plane does not intersect the mesh.
    /// </para>
    /// </summary>
    /// <param name="mesh">
    /// Mesh for which the cutting intersection points will be returned.
    /// <para>If null, then dictionary must have Count == 1 (only one mesh is sliced).</para>
    /// </param>
    /// <param name="useMeshTransform">If true, then transforms the cutting plane's intersection points with the transformation associated with the sliced mesh.</param>
    /// <param name="boundsMin">When the method returns contains a Vector2 of the minimum X and Y positions of the intersection points.</param>
    /// <param name="boundsMax">When the method returns contains a Vector2 of the maximum X and Y positions of the intersection points.</param>
    /// <returns>Vector2 polylines list of the mesh intersection points or null if <paramref name="mesh"/> was not sliced.</returns>
    public List<Vector2[]>? GetProjectedIntersectionPolylines(StandardMesh? mesh, bool useMeshTransform, out Vector2 boundsMin, out Vector2 boundsMax)
    {
        var intersectionPoints = GetProjectedIntersectionPoints(mesh, useMeshTransform, out boundsMin, out boundsMax);

        buildIntersectionPolylines(intersectionPoints, out List<List<int>>? intersectionPolylinesOrderedIndices, out List<int>? remapArray);

        if (intersectionPolylinesOrderedIndices == null || remapArray == null || intersectionPolylinesOrderedIndices.Count == 0 || intersectionPoints == null)
            return null;

        var orderedIntersectionPolylines = buildOrderedIntersectionPolylines(intersectionPolylinesOrderedIndices, remapArray, intersectionPoints);

        return orderedIntersectionPolylines;
    }


    /// <summary>
    /// Returns a closed slice mesh. 
    /// <para>
    /// It triangulates the intersection (cut) polylines and forms a mesh that lies on the slicing plane.
    /// </para>
    /// </summary>
    /// <param name="mesh">
    /// Mesh for which the cutting intersection points will be returned.
    /// <para>If null, then dictionary must have Count == 1 (only one mesh is sliced).</para>
    /// </param>
    /// <param name="useMeshTransform">If true, then transforms the cutting plane's intersection points with the transformation associated with the sliced mesh.</param>
    /// <returns>Closed slice mesh or null if cutting plane does not slice the mesh.</returns>
    public StandardMesh? GetClosedSliceMesh(StandardMesh? mesh, bool useMeshTransform)
    {
        GetClosedTriangulatedSliceMesh(mesh, useMeshTransform, out var positions2D, out var triangleIndices);

        if (positions2D == null || triangleIndices == null)
            return null;

        var triangleIndicesArray = triangleIndices.ToArray();
        int verticesCount = positions2D.Count;

        var vertices = new PositionNormalTextureVertex[verticesCount];
        var upVector = _planeUpVector;

        var widthVector = _planeWidthVector;
        var planeOrigin = _plane.Normal * (-_plane.D);

        // Create 3D vertices: origin + width * x + up * y
        for (int i = 0; i < verticesCount; i++)
        {
            var position3D = planeOrigin + (widthVector * positions2D[i].X) + (upVector * positions2D[i].Y);
            vertices[i] = new PositionNormalTextureVertex(position: position3D, normal: Vector3.Zero, textureCoordinate: Vector2.Zero); // Will calculate normal later
        }

        MeshUtils.CalculateNormals(vertices, triangleIndicesArray);
        
        var newMesh = new StandardMesh(vertices, triangleIndicesArray);

        return newMesh;
    }

    private void SliceMeshCloseMesh(StandardMesh standardMesh, bool useMeshTransform, List<PositionNormalTextureVertex> frontPositionsList, List<int> frontTriangleIndices)
    {
        GetClosedTriangulatedSliceMesh(standardMesh, useMeshTransform, out var positions2D, out var triangleIndicesList);

        if (positions2D == null || triangleIndicesList == null)
            return;

        int verticesCount = positions2D.Count;

        int currentVerticesCount = frontPositionsList.Count;

        // Create 3D vertices: origin + width * x + up * y
        var widthVector = _planeWidthVector;
        var upVector = _planeUpVector;
        var normalizedNormal = Vector3.Normalize(_plane.Normal);
        var planeOrigin = normalizedNormal * (-_plane.D);
        normalizedNormal *= -1.0f; // normal for front position is pointing outwards

        // Copy the  calculated triangle indices to the frontTriangleIndices
        for (int i = 0; i < triangleIndicesList.Count; i++)
            frontTriangleIndices.Add(triangleIndicesList[i] + currentVerticesCount);

        // Create newly calculated cap positions to frontPositionsList
        for (int i = 0; i < verticesCount; i++)
        {
            var position3D = planeOrigin + (widthVector * positions2D[i].X) + (upVector * positions2D[i].Y);
            frontPositionsList.Add(new PositionNormalTextureVertex(position: position3D, normal: normalizedNormal, textureCoordinate: Vector2.Zero));
        }
    }

    private void GetClosedTriangulatedSliceMesh(StandardMesh? mesh, bool useMeshTransform, out List<Vector2>? positions2D, out List<int>? triangleIndices)
    {
        var projectedIntersectionPoints = GetProjectedIntersectionPoints(mesh, useMeshTransform);
        buildIntersectionPolylines(projectedIntersectionPoints, out List<List<int>>? intersectionPolylinesIndices, out List<int>? remapArray);

        if (intersectionPolylinesIndices == null || intersectionPolylinesIndices.Count == 0 || remapArray == null || projectedIntersectionPoints == null)
        {
            positions2D = null;
            triangleIndices = null;
            return;
        }

        // Triangulation only needs 2D points for slicing
        var polylines2D = buildOrderedIntersectionPolylines(intersectionPolylinesIndices, remapArray, projectedIntersectionPoints);
        var triangulator = new Triangulator(polylines2D, true, false);

        triangulator.Triangulate(out positions2D, out triangleIndices);
    }

    private static List<Vector2[]> buildOrderedIntersectionPolylines(List<List<int>> intersectionPolylinesIndices, List<int> remapArray, Vector2[] projectedIntersectionPoints)
    {
        // Reorder the loops according to originalProjectedPoints
        int totalLoops = intersectionPolylinesIndices.Count;
        var orderedIntersectionPoylines = new List<Vector2[]>(totalLoops);

        for (int i = 0; i < totalLoops; i++)
        {
            var loopIndices = intersectionPolylinesIndices[i];
            int pointsCount = loopIndices.Count;
            if (pointsCount == 0)
                continue;

            var points = new Vector2[pointsCount];
            orderedIntersectionPoylines.Add(points);

            for (int j = 0; j < pointsCount; j++)
            {
                int pointIndex = loopIndices[j];
                int originalIndex = remapArray[pointIndex];

                points[j] = projectedIntersectionPoints[originalIndex];
            }
        }

        return orderedIntersectionPoylines;
    }

    /// <summary>
    /// Connects the intersection line segments (each pair of input points forms one segment) into closed polylines.
    /// <para>
    /// Each returned polyline holds indices of unique points; remapArray maps each unique point index to the index in the input array.
    /// HasBrokenIntersectionPolylines is set to true when a polyline cannot be closed - such polyline is skipped.
    /// </para>
    /// </summary>
    private void buildIntersectionPolylines(Vector2[]? uniqueIntersectionPoints, out List<List<int>>? intersectionPolylines, out List<int>? remapArray)
    {
        HasBrokenIntersectionPolylines = false;
        if (uniqueIntersectionPoints == null || uniqueIntersectionPoints.Length < 3)
        {
            intersectionPolylines = null;
            remapArray = null;
            return;
        }

        int originalPointsCount = uniqueIntersectionPoints.Length;

        if (originalPointsCount % 2 != 0)
            originalPointsCount -= originalPointsCount % 2;

        // We need to find the order of the points
        // Create a graph of the original points
        // Build a graph connecting original indices
        // (Each pair in original list forms a line segment)
        var lineSegments = new List<(int, int)>(originalPointsCount / 2);

        // Use dictionary for point caching to remove duplicates
        // Need to create a precision dictionary as well to quantize floating point so each points can compare reliably
        remapArray = new List<int>(originalPointsCount); // remapArray keeps track of the indices of the intersectionLoops generated. They can be used to know how to transform the action to be performed on the intersectionLoops translated to the indices of the originalProjectedPoints
        
        var uniqueIntersectionPointsList = new List<Vector2>(originalPointsCount);
        var precisionPointDictionary = new Dictionary<PositionKey, int>(originalPointsCount);

        float minX, minY, maxX, maxY;
        minX = minY = float.MaxValue;
        maxX = maxY = float.MinValue;

        foreach (var point in uniqueIntersectionPoints)
        {
            var x = point.X;
            minX = MathF.Min(minX, x);
            maxX = MathF.Max(maxX, x);

            var y = point.Y;
            minY = MathF.Min(minY, y);
            maxY = MathF.Max(maxY, y);
        }

        // _duplicatePositionsLengthDiff points to 262143 when _duplicatePositionsPrecisionBitCount is 18
        float offsetX = (1.0f / (maxX - minX)) * _duplicatePositionsLengthDiff;
        float offsetY = (1.0f / (maxY - minY)) * _duplicatePositionsLengthDiff;

        var pair = new int[2];

        for (int i = 0; i < originalPointsCount; i += 2)
        {
            for (int j = 0; j < 2; j++)
            {
                var intersectionPoint = uniqueIntersectionPoints[i + j];

                // Quantize values into bits
                var xInt = (uint)((intersectionPoint.X - minX) * offsetX + 0.5f);
                var yInt = (uint)((intersectionPoint.Y - minY) * offsetY + 0.5f);

                var quantizedIntersectionPoint = new PositionKey(xInt, yInt);

                if (!precisionPointDictionary.TryGetValue(quantizedIntersectionPoint, out var index))
                {
                    index = uniqueIntersectionPointsList.Count; // Starting new index num
                    uniqueIntersectionPointsList.Add(intersectionPoint);
                    remapArray.Add(i + j);                      // Starting new remap index - this tells the new intersectionSegment index where it came from (originally which index in the point array)
                    precisionPointDictionary.Add(quantizedIntersectionPoint, index);
                }

                pair[j] = index;
            }

            var p1 = pair[0];
            var p2 = pair[1];

            if (p1 != p2)
            {
                lineSegments.Add((p1, p2));
            }
        }

        // Build adjacency: each point -> connected points
        var adjacency = new List<int>[uniqueIntersectionPointsList.Count];

        for (int i = 0; i < adjacency.Length; i++)
            adjacency[i] = new List<int>(2);

        foreach (var (p1, p2) in lineSegments)
        {
            adjacency[p1].Add(p2);
            adjacency[p2].Add(p1);
        }

        // Walk loops
        var used = new bool[lineSegments.Count];
        var edgeIndexDictionary = new Dictionary<(int, int), int>();

        // Initialize edgeIndexDictionary with normalized keys to avoid order dependence
        for (int i = 0; i < lineSegments.Count; i++)
        {
            var (p1, p2) = lineSegments[i];
            var key = (p1 < p2) ? (p1, p2) : (p2, p1);

            // If there are duplicates for whatever reason, the last one wins
            edgeIndexDictionary[key] = i;
        }

        intersectionPolylines = new List<List<int>>();

        for (int segIndex = 0; segIndex < lineSegments.Count; segIndex++)
        {
            if (used[segIndex])
                continue;

            var (firstIndex, secondIndex) = lineSegments[segIndex];
            
            int start = firstIndex;
            int prev = firstIndex;
            int curr = secondIndex;
            used[segIndex] = true;

            var locateLines = new List<int>() { start, curr }; // format of [line0, line1], [line_0_p2, line_1_p1],[line_1_p2, line_2_p1],[line_2_p2, line_3_p1]

            do
            {
                int nextPoint = -1;

                foreach (var neighbor in adjacency[curr])
                {
                    if (neighbor == prev)
                        continue;

                    (int minIndex, int maxIndex) edge = (curr < neighbor) ? (curr, neighbor) : (neighbor, curr);

                    if (edgeIndexDictionary.TryGetValue(edge, out var edgeIndex) && used[edgeIndex] == false)
                    {
                        nextPoint = neighbor;
                        used[edgeIndex] = true;
                        break;
                    }
                }

                if (nextPoint == -1)
                {
                    if (curr == locateLines[0])  // If it returns back to the start
                        break;                   // Stop this loop

                    // if the returned point is not part of the loop, that means there is no loop formed
                    // get the polygon intersection upto this point only
                    HasBrokenIntersectionPolylines = true;
                    break;
                }

                prev = curr;
                curr = nextPoint;

                locateLines.Add(curr);

            } while (curr != locateLines[0]);

            // Only accept closed loops
            if (locateLines.Count >= 4 && locateLines[0] == locateLines[locateLines.Count - 1])
            {
                if (signedArea(locateLines, uniqueIntersectionPointsList) < 0)
                    locateLines.Reverse();

                intersectionPolylines.Add(locateLines);
            }
        }

        if (FixPolylineOrientation)
        {
            // Orient all polygons clockwise
            if (intersectionPolylines.Count > 1)
            {
                for (int i = 0; i < intersectionPolylines.Count; i++)
                {
                    var polygon = intersectionPolylines[i];
                    var isHole = isPolygonNestedInLoop(polygon, intersectionPolylines, uniqueIntersectionPointsList);
                    var area = signedArea(polygon, uniqueIntersectionPointsList);

                    if (isHole)
                    {
                        // hole → outer must be CW
                        if (area > 0)
                            polygon.Reverse(); // CCW - reverse
                        else
                            continue; // Is CW - yay
                    }
                    else
                    {
                        // outer → outer must be CCW
                        if (area < 0)
                            polygon.Reverse(); // CW - reverse
                        else
                            continue; // Is CCW - yay;
                    }
                }
            }
            else if (intersectionPolylines.Count == 1) // When there is only 1 polyline for intsersection it should be clock-wise
            {
                var polygon = intersectionPolylines[0];
                var area = signedArea(polygon, uniqueIntersectionPointsList);
                if (area < 0)
                    polygon.Reverse(); // CW - reverse
            }
        }
    }
        
    private void initializeSlicedPointsDictionary()
    {
        if (CollectIntersectionPoints)
        {
            if (_slicedPointsDictionary == null)
                _slicedPointsDictionary = new Dictionary<StandardMesh, (List<Vector3> Points, Transform? Transform)>();
            else
                _slicedPointsDictionary.Clear();
        }
        else
        {
            _slicedPointsDictionary = null;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static List<Vector3> TriangulatePositions(List<Vector3> positions, int startIndex)
    {
        int polygonPositionsCount = positions.Count - startIndex;
        var triangulatedPositions = new List<Vector3>(startIndex + polygonPositionsCount * 3 / 2);

        // Preserve the positions that were in the list before the polygon
        for (int i = 0; i < startIndex; i++)
            triangulatedPositions.Add(positions[i]);

        // Create a triangle fan from the first polygon position
        var firstPosition = positions[startIndex];
        int lastIndex = positions.Count - 1;

        for (int i = startIndex + 1; i < lastIndex; i++)
        {
            triangulatedPositions.Add(firstPosition);
            triangulatedPositions.Add(positions[i]);
            triangulatedPositions.Add(positions[i + 1]);
        }

        return triangulatedPositions;
    }

    private void sliceSceneNode(SceneNode? sceneNode, Transform? parentTransform, bool createBackSideMesh, out SceneNode? resultFrontNode, out SceneNode? resultBackNode)
    {
        if (sceneNode is GroupNode groupNode)
        {
            SliceGroupNode(groupNode, parentTransform, createBackSideMesh, out GroupNode? resultFrontGroupNode, out GroupNode? resultBackGroupNode);

            resultFrontNode = resultFrontGroupNode;
            resultBackNode = resultBackGroupNode;
            return;
        }

        if (sceneNode is ModelNode modelNode)
        {
            SliceModelNode(modelNode, parentTransform, createBackSideMesh, out var resultFrontMeshModelNode, out var resultBackMeshModelNode);

            resultFrontNode = resultFrontMeshModelNode;
            resultBackNode = resultBackMeshModelNode;
            return;
        }

        resultFrontNode = null;
        resultBackNode = null;
    }

    private void updatePlaneWithAndUpVectors()
    {
        if (_isWidhtSet && _isUpSet)
            return;
        
        var planeNormal = Plane.Normal;

        if (_isWidhtSet) // If Width direction vector is explicitly set, calculate up direction vector
            _planeUpVector = Vector3.Cross(planeNormal, _planeWidthVector);
        else if (_isUpSet) // If Up direction vector is explicitly set, calculate width direction vector
            _planeWidthVector = Vector3.Cross(planeNormal, _planeUpVector);
        else // None of width and up direction vectors are explicitly set, so calculate both vectors by using CameraUtils.CalculateUpDirection as look direction
        {
            _planeUpVector = CameraUtils.CalculateUpDirection(planeNormal, new Vector3(0, 1, 0));
            _planeWidthVector = Vector3.Cross(planeNormal, _planeUpVector);
        }

    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static float signedArea(List<int> loop, List<Vector2> points)
    {
        double area = 0;
        int count = loop.Count;
        for (int i = 0; i < count; i++)
        {
            var p1 = points[loop[i]];
            var p2 = points[loop[(i + 1) % count]];
            area += p1.X * p2.Y - p2.X * p1.Y;
        }
        return (float)(0.5 * area);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static bool isPolygonNestedInLoop(List<int> polygon, List<List<int>> loops, List<Vector2> points, float epsilon = EPSILON)
    {
        if (polygon == null || polygon.Count == 0)
        {
            return false;
        }

        // Pick an arbitrary vertex from the polygon (e.g., the first one)
        var testPoint = points[polygon[0]];
        
        // Add a tiny horizontal offset to avoid hitting perfectly horizontal
        // edges of rings or vertices shared by two different polygons.
        testPoint = new Vector2(testPoint.X + epsilon, testPoint.Y);

        int intersectionCount = 0;

        foreach (var otherPolygon in loops)
        {
            if (otherPolygon == polygon)
                continue;

            int count = otherPolygon.Count;

            for (int i = 0; i < count; i++)
            {
                var edgePointStart = points[otherPolygon[i]];
                var edgePointEnd = points[otherPolygon[(i + 1) % count]];

                if (RayIntersectsEdge(testPoint, edgePointStart, edgePointEnd, epsilon))
                {
                    intersectionCount++;
                }
            }
        }

        // If the number of intersections is odd, the point is inside (a hole)
        return (intersectionCount & 1) == 1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static bool RayIntersectsEdge(Vector2 point, Vector2 edgeStart, Vector2 edgeEnd, float epsilon = EPSILON)
    {
        // Ensure edgeStart is the lower point of the edge
        if (edgeStart.Y > edgeEnd.Y)
        {
            (edgeStart, edgeEnd) = (edgeEnd, edgeStart);
        }

        // If the edge is horizontal, it doesn't intersect the horizontal ray properly
        if (Math.Abs(edgeStart.Y - edgeEnd.Y) < epsilon)
        {
            return false;
        }

        // Check if the point's Y is outside the edge's Y range
        if (point.Y < edgeStart.Y || point.Y >= edgeEnd.Y)
        {
            return false;
        }

        // Calculate the X intersection point of the edge with the ray's Y
        float t = (point.Y - edgeStart.Y) / (edgeEnd.Y - edgeStart.Y);
        return edgeStart.X + t * (edgeEnd.X - edgeStart.X) > point.X;
    }
}
