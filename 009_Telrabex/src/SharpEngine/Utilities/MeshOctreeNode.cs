using System;
using System.Collections.Generic;
using System.Numerics;
using Telrabex.SharpEngine.Common;

namespace Telrabex.SharpEngine.Utilities
{
    /// <summary>
    /// MeshOctreeNode object hold information about child nodes and triangle indices in the one node of the MeshOctree.
    /// </summary>
    public class MeshOctreeNode
    {
        /// <summary>
        /// Gets the reference to the MeshOctree object.
        /// </summary>
        public readonly MeshOctree ParentMashOctree;

        /// <summary>
        /// Gets the node level (0 for root node).
        /// </summary>
        public readonly int NodeLevel;

        /// <summary>
        /// Gets or sets the node bounding box.
        /// </summary>
        public BoundingBox NodeBoundingBox;

        /// <summary>
        /// Gets or sets the bounding box of triangles that are in the node or child nodes. This bounding box can be smaller than NodeBoundingBox.
        /// </summary>
        public BoundingBox ActualBoundingBox;

        /// <summary>
        /// Gets or sets a value indicating whether the current node or any child node has any triangle indices.
        /// </summary>
        public bool HasChildTriangles;

        /// <summary>
        /// Gets or sets the child nodes (can be null).
        /// </summary>
        public List<MeshOctreeNode> ChildNodes;

        /// <summary>
        /// Gets or sets the indices of the triangles that intersect the current node bounding box.
        /// </summary>
        public List<int> TriangleIndexes;

        /// <summary>
        /// Initializes a new instance of the MeshOctreeNode class.
        /// </summary>
        /// <param name="parentMeshOctree">reference to the MeshOctree object</param>
        /// <param name="nodeLevel">node level (0 for top node)</param>
        /// <param name="boundingBox">bounding box of the current node</param>
        public MeshOctreeNode(MeshOctree parentMeshOctree, int nodeLevel, BoundingBox boundingBox)
        {
            this.ParentMashOctree = parentMeshOctree;
            this.NodeLevel = nodeLevel;
            this.NodeBoundingBox = boundingBox;
        }


        /// <summary>
        /// Performs a hit test for the specified ray against the current node and its child nodes.
        /// </summary>
        /// <param name="ray">The ray to test for intersection.</param>
        /// <param name="hitTestContext">The hit test context containing parameters and options for the test.</param>
        /// <param name="zeroTolerance">Tolerance value for floating-point comparisons (default: 0.0000001f).</param>
        /// <returns>
        /// A RayHitTestResult containing the closest intersected triangle if any intersections occur; 
        /// otherwise, null.
        /// </returns>
        /// <remarks>
        /// This method recursively checks the current node and its children for ray-triangle intersections.
        /// The hit test respects the context's HitTestOptions (e.g., GetOnlyFrontFacingTriangles).
        /// </remarks>
        public RayHitTestResult HitTest(ref Ray ray, HitTestContext hitTestContext, float zeroTolerance = 0.0000001f)
        {
            RayHitTestResult hitResult;

            float distanceToNode;

            if (!ray.RayIntersectsBox(ref ActualBoundingBox, out distanceToNode))
                return null;

            if (ParentMashOctree.VertexArray != null)
                hitResult = HitTestVertexArray(ray, hitTestContext, 0, isHitTestAll: false, zeroTolerance);
            else
                hitResult = HitTestPositionArray(ray, hitTestContext, triangleArrayOffset: 0, isHitTestAll: false, zeroTolerance);


            if (ChildNodes != null)
            {
                float closestDistanceToRayOrigin = hitResult != null ? hitResult.DistanceToRayOrigin : float.MaxValue;

                for (var i = 0; i < ChildNodes.Count; i++)
                {
                    RayHitTestResult childHitResult = ChildNodes[i].HitTest(ref ray, hitTestContext, zeroTolerance);
                    if (childHitResult != null && childHitResult.DistanceToRayOrigin < closestDistanceToRayOrigin)
                    {
                        hitResult = childHitResult;
                        closestDistanceToRayOrigin = childHitResult.DistanceToRayOrigin;
                    }
                }
            }

            return hitResult;
        }

        /// <summary>
        /// Performs a hit test for the specified ray against the current node and its child nodes and returns all the hit test results
        /// </summary>
        /// <param name="ray">The ray to test for intersection.</param>
        /// <param name="hitTestContext">The hit test context containing parameters and options for the test.</param>
        /// <param name="hitResults">list that will be filled with all hit results</param>
        /// <param name="zeroTolerance">Tolerance value for floating-point comparisons (default: 0.0000001f).</param>
        /// <remarks>
        /// This method recursively checks the current node and its children for ray-triangle intersections.
        /// The hit test respects the context's HitTestOptions (e.g., GetOnlyFrontFacingTriangles).
        /// </remarks>
        public void GetAllHitResults(ref Telrabex.SharpEngine.Common.Ray ray, HitTestContext hitTestContext, List<RayHitTestResult> hitResults, float zeroTolerance = 0.0000001f)
        {
            if (hitResults == null)
                throw new ArgumentNullException(nameof(hitResults));

            float distanceToNode;

            if (!ray.RayIntersectsBox(ref ActualBoundingBox, out distanceToNode))
                return;

            RayHitTestResult hitResult;
            int triangleArrayOffset = 0;

            do
            {
                if (ParentMashOctree.VertexArray != null)
                    hitResult = HitTestVertexArray(ray, hitTestContext, triangleArrayOffset, isHitTestAll: true, zeroTolerance);
                else
                    hitResult = HitTestPositionArray(ray, hitTestContext, triangleArrayOffset, isHitTestAll: true, zeroTolerance);

                if (hitResult != null)
                {
                    if (hitResults.Count > 0 && hitResult.TriangleIndex == triangleArrayOffset - 1 && triangleArrayOffset > 0)
                        // Prevent returning the same hit result twice
                        break;

                    triangleArrayOffset = hitResult.TriangleIndex + 1;

                    if (TriangleIndexes != null)
                        // HitTest method do not take care of TriangleIndexes, so we have to take care of it here
                        hitResult.TriangleIndex = TriangleIndexes[hitResult.TriangleIndex];

                    hitResults.Add(hitResult);
                }
            } while (hitResult != null);

            if (ChildNodes != null)
            {
                for (var i = 0; i < ChildNodes.Count; i++)
                {
                    ChildNodes[i].GetAllHitResults(ref ray, hitTestContext, hitResults, zeroTolerance);
                }
            }
        }

        RayHitTestResult HitTestVertexArray(Ray ray, HitTestContext hitTestContext, int triangleArrayOffset, bool isHitTestAll, float zeroTolerance = 0.0000001f)
        {
            var triangleIndexesCount = this.TriangleIndexes?.Count ?? -1;
            if (triangleIndexesCount == 0 || triangleArrayOffset >= triangleIndexesCount)
                return null;


            var closestDistanceToRayOrigin = float.MaxValue;
            int closestTriangleLocalIndex = -1;
            var isBackFacing = false;
            var onlyFrontFacingTriangles = hitTestContext.HitTestOptions.GetOnlyFrontFacingTriangles;


            RayHitTestResult hitResult = null;


            var verticesIndices = this.ParentMashOctree.IndexArray;
            var vertexBufferArray = this.ParentMashOctree.VertexArray;

            if (verticesIndices == null || vertexBufferArray == null)
                return null;

            var rayDirection = ray.Direction;

            var rayDirectionX = rayDirection.X;
            var rayDirectionY = rayDirection.Y;
            var rayDirectionZ = rayDirection.Z;

            var verticesCount = vertexBufferArray.Length;


            for (var i = triangleArrayOffset; i < triangleIndexesCount; i++)
            {
                var triangleIndex = this.TriangleIndexes[i];

                var position = triangleIndex * 3;

                var verticesIndex0 = verticesIndices[position];
                var verticesIndex1 = verticesIndices[position + 1];
                var verticesIndex2 = verticesIndices[position + 2];

                if (verticesIndex0 >= verticesCount || verticesIndex1 >= verticesCount || verticesIndex2 >= verticesCount)
                    continue;

                var trianglePosition0 = vertexBufferArray[verticesIndex0].Position;
                var trianglePosition1 = vertexBufferArray[verticesIndex1].Position;
                var trianglePosition2 = vertexBufferArray[verticesIndex2].Position;

                var position0X = trianglePosition0.X;
                var position0Y = trianglePosition0.Y;
                var position0Z = trianglePosition0.Z;

                var position1X = trianglePosition1.X;
                var position1Y = trianglePosition1.Y;
                var position1Z = trianglePosition1.Z;

                var position2X = trianglePosition2.X;
                var position2Y = trianglePosition2.Y;
                var position2Z = trianglePosition2.Z;


                var e1x = position1X - position0X;
                var e1y = position1Y - position0Y;
                var e1z = position1Z - position0Z;

                var e2x = position2X - position0X;
                var e2y = position2Y - position0Y;
                var e2z = position2Z - position0Z;

                var h1 = (rayDirectionY * e2z) - (rayDirectionZ * e2y);
                var h2 = (rayDirectionZ * e2x) - (rayDirectionX * e2z);
                var h3 = (rayDirectionX * e2y) - (rayDirectionY * e2x);


                var a = (e1x * h1) + (e1y * h2) + (e1z * h3);

                if (Math.Abs(a) < zeroTolerance) // The ray is parallel to this triangle
                    continue;

                var f = 1.0f / a;
                var sx = ray.Position.X - position0X;
                var sy = ray.Position.Y - position0Y;
                var sz = ray.Position.Z - position0Z;

                var u = ((sx * h1) + (sy * h2) + (sz * h3)) * f;

                if (u is < 0.0f or > 1.0f)
                    // The intersection lies outside of the triangle.
                    continue;

                var q1 = (sy * e1z) - (sz * e1y);
                var q2 = (sz * e1x) - (sx * e1z);
                var q3 = (sx * e1y) - (sy * e1x);
                var v = ((rayDirectionX * q1) + (rayDirectionY * q2) + (rayDirectionZ * q3)) * f;

                if (v is < 0.0f || (u + v) > 1.0f)
                    // The intersection lies outside of the triangle.
                    continue;

                // now calculate distance to triangle intersection point
                // this formula is valid because the ray.Direction is normalize
                var distanceToRayOrigin = (q1 * e2x + q2 * e2y + q3 * e2z) * f;

                if (distanceToRayOrigin <= 0.0f)
                    // The triangle is behind Ray origin.
                    continue;

                // Continue if the current intersection is not closer
                if (distanceToRayOrigin >= closestDistanceToRayOrigin && !isHitTestAll)
                    continue;


                // Now calculate normal 
                var e3x = position0X - position1X;
                var e3y = position0Y - position1Y;
                var e3z = position0Z - position1Z;

                var e4x = position0X - position2X;
                var e4y = position0Y - position2Y;
                var e4z = position0Z - position2Z;

                var normalX = (e3y * e4z) - (e3z * e4y);
                var normalY = (e3z * e4x) - (e3x * e4z);
                var normalZ = (e3x * e4y) - (e3y * e4x);

                var dotProduct = normalX * rayDirectionX + normalY * rayDirectionY + normalZ * rayDirectionZ;

                var isFrontFacing = !(dotProduct > 0.0f);

                if (onlyFrontFacingTriangles && !isFrontFacing)
                    continue;

                // We could stop after finding the first hit here, but there might be other successful hits that are "slightly closer". 
                // When getting all the hits (isHitTestAll = true), we stop at the first hit and the caller continues from the next triangle.
                isBackFacing = !isFrontFacing;
                closestDistanceToRayOrigin = distanceToRayOrigin;
                closestTriangleLocalIndex = i;

                if (isHitTestAll)
                    break;
            }

            if (closestTriangleLocalIndex != -1)
            {
                // There was some hit
                hitResult = new RayHitTestResult(ray.Position + ray.Direction * closestDistanceToRayOrigin, sceneNode: null, closestDistanceToRayOrigin)
                {
                    IsBackFacing = isBackFacing,
                };

                if (isHitTestAll || this.TriangleIndexes == null)
                    hitResult.TriangleIndex = closestTriangleLocalIndex;
                else
                    hitResult.TriangleIndex = this.TriangleIndexes[closestTriangleLocalIndex];
            }

            return hitResult;
        }


        RayHitTestResult HitTestPositionArray(Ray ray, HitTestContext hitTestContext, int triangleArrayOffset, bool isHitTestAll, float zeroTolerance = 0.0000001f)
        {
            var triangleIndexesCount = this.TriangleIndexes?.Count ?? -1;
            
            if (triangleIndexesCount == 0 || triangleArrayOffset >= triangleIndexesCount)
                return null;


            var closestDistanceToRayOrigin = float.MaxValue;
            int closestTriangleArrayIndex = -1;
            var isBackFacing = false;
            var onlyFrontFacingTriangles = hitTestContext.HitTestOptions.GetOnlyFrontFacingTriangles;


            RayHitTestResult hitResult = null;


            var verticesIndices = this.ParentMashOctree.IndexArray;
            var positionArray = ParentMashOctree.PositionArray;

            if (verticesIndices == null || positionArray == null)
                return null;

            var rayDirection = ray.Direction;

            var rayDirectionX = rayDirection.X;
            var rayDirectionY = rayDirection.Y;
            var rayDirectionZ = rayDirection.Z;

            var verticesCount = positionArray.Length;


            for (var i = triangleArrayOffset; i < triangleIndexesCount; i++)
            {
                var triangleIndex = this.TriangleIndexes[i];

                var position = triangleIndex * 3;

                var verticesIndex0 = verticesIndices[position];
                var verticesIndex1 = verticesIndices[position + 1];
                var verticesIndex2 = verticesIndices[position + 2];

                if (verticesIndex0 >= verticesCount || verticesIndex1 >= verticesCount || verticesIndex2 >= verticesCount)
                    continue;

                var positions0 = positionArray[verticesIndex0];
                var positions1 = positionArray[verticesIndex1];
                var positions2 = positionArray[verticesIndex2];


                var position0X = positions0.X;
                var position0Y = positions0.Y;
                var position0Z = positions0.Z;

                var position1X = positions1.X;
                var position1Y = positions1.Y;
                var position1Z = positions1.Z;

                var position2X = positions2.X;
                var position2Y = positions2.Y;
                var position2Z = positions2.Z;


                var e1x = position1X - position0X;
                var e1y = position1Y - position0Y;
                var e1z = position1Z - position0Z;

                var e2x = position2X - position0X;
                var e2y = position2Y - position0Y;
                var e2z = position2Z - position0Z;

                var h1 = (rayDirectionY * e2z) - (rayDirectionZ * e2y);
                var h2 = (rayDirectionZ * e2x) - (rayDirectionX * e2z);
                var h3 = (rayDirectionX * e2y) - (rayDirectionY * e2x);


                var a = (e1x * h1) + (e1y * h2) + (e1z * h3);

                if (Math.Abs(a) < zeroTolerance) // The ray is parallel to this triangle
                    continue;

                var f = 1.0f / a;
                var sx = ray.Position.X - position0X;
                var sy = ray.Position.Y - position0Y;
                var sz = ray.Position.Z - position0Z;

                var u = ((sx * h1) + (sy * h2) + (sz * h3)) * f;

                if (u is < 0.0f or > 1.0f)
                    // The intersection lies outside of the triangle.
                    continue;

                var q1 = (sy * e1z) - (sz * e1y);
                var q2 = (sz * e1x) - (sx * e1z);
                var q3 = (sx * e1y) - (sy * e1x);
                var v = ((rayDirectionX * q1) + (rayDirectionY * q2) + (rayDirectionZ * q3)) * f;

                if (v < 0.0f || (u + v) > 1.0f)
                    // The intersection lies outside of the triangle.
                    continue;


                // now calculate distance to triangle intersection point
                // this formula is valid because the ray.Direction is normalize
                var distanceToRayOrigin = (q1 * e2x + q2 * e2y + q3 * e2z) * f;

                if (distanceToRayOrigin <= 0.0f)
                    // The triangle is behind Ray origin.
                    continue;

                // Continue if the current intersection is not closer
                if (distanceToRayOrigin >= closestDistanceToRayOrigin && !isHitTestAll)
                    continue;


                // Now calculate normal 
                var e3x = position0X - position1X;
                var e3y = position0Y - position1Y;
                var e3z = position0Z - position1Z;

                var e4x = position0X - position2X;
                var e4y = position0Y - position2Y;
                var e4z = position0Z - position2Z;

                var normalX = (e3y * e4z) - (e3z * e4y);
                var normalY = (e3z * e4x) - (e3x * e4z);
                var normalZ = (e3x * e4y) - (e3y * e4x);

                var dotProduct = normalX * rayDirectionX + normalY * rayDirectionY + normalZ * rayDirectionZ;

                var isFrontFacing = !(dotProduct > 0.0f);

                if (onlyFrontFacingTriangles && !isFrontFacing)
                    continue;

                // We could stop after finding the first hit here, but there might be other successful hits that are "slightly closer". 
                // When getting all the hits (isHitTestAll = true), we stop at the first hit and the caller continues from the next triangle.
                isBackFacing = !isFrontFacing;
                closestDistanceToRayOrigin = distanceToRayOrigin;
                closestTriangleArrayIndex = i;

                if (isHitTestAll)
                    break;
            }

            if (closestTriangleArrayIndex != -1)
            {
                // There was some hit
                hitResult = new RayHitTestResult(ray.Position + ray.Direction * closestDistanceToRayOrigin, 
                                                 sceneNode: null, 
                                                 closestDistanceToRayOrigin)
                {
                    IsBackFacing = isBackFacing,
                };

                if (isHitTestAll || this.TriangleIndexes == null)
                    hitResult.TriangleIndex = closestTriangleArrayIndex;
                else
                    hitResult.TriangleIndex = this.TriangleIndexes[closestTriangleArrayIndex];
            }

            return hitResult;
        }


        /// <summary>
        /// Adds a triangle to hierarchical node structure (which performs recursively).
        /// </summary>
        /// <param name="triangleIndex">Triangle index</param>
        /// <param name="triangleBoundingBox">Bounding box of the triangle.</param>
        public void AddTriangle(int triangleIndex, ref BoundingBox triangleBoundingBox)
        {
            float minX = triangleBoundingBox.Minimum.X,
                  minY = triangleBoundingBox.Minimum.Y,
                  minZ = triangleBoundingBox.Minimum.Z;
            float maxX = triangleBoundingBox.Maximum.X,
                  maxY = triangleBoundingBox.Maximum.Y,
                  maxZ = triangleBoundingBox.Maximum.Z;

            if (!HasChildTriangles)
            {
                HasChildTriangles = true;
                ActualBoundingBox = triangleBoundingBox;
            }
            else
            {
                float actMinX = ActualBoundingBox.Minimum.X,
                      actMinY = ActualBoundingBox.Minimum.Y,
                      actMinZ = ActualBoundingBox.Minimum.Z;
                ActualBoundingBox.Minimum = new Vector3(actMinX < minX ? actMinX : minX,
                                                        actMinY < minY ? actMinY : minY,
                                                        actMinZ < minZ ? actMinZ : minZ);

                float actMaxX = ActualBoundingBox.Maximum.X,
                      actMaxY = ActualBoundingBox.Maximum.Y,
                      actMaxZ = ActualBoundingBox.Maximum.Z;
                ActualBoundingBox.Maximum = new Vector3(actMaxX > maxX ? actMaxX : maxX,
                                                        actMaxY > maxY ? actMaxY : maxY,
                                                        actMaxZ > maxZ ? actMaxZ : maxZ);
            }

            if (this.NodeLevel != ParentMashOctree.MaxNodeLevel)
            {
                if (ChildNodes == null)
                    CreateChildNodeBoundingBoxes();

                if (ChildNodes != null)
                {
                    var childNodesCount = this.ChildNodes.Count;
                    for (var i = 0; i < childNodesCount; i++)
                    {
                        if (ChildNodes[i].NodeBoundingBox.Minimum.X <= minX &&
                            ChildNodes[i].NodeBoundingBox.Maximum.X >= maxX &&
                            ChildNodes[i].NodeBoundingBox.Minimum.Y <= minY &&
                            ChildNodes[i].NodeBoundingBox.Maximum.Y >= maxY &&
                            ChildNodes[i].NodeBoundingBox.Minimum.Z <= minZ &&
                            ChildNodes[i].NodeBoundingBox.Maximum.Z >= maxZ)
                        {
                            ChildNodes[i].AddTriangle(triangleIndex, ref triangleBoundingBox);
                            return;
                        }
                    }
                }
            }


            if (TriangleIndexes == null)
                TriangleIndexes = new List<int>();

            TriangleIndexes.Add(triangleIndex);
        }


        /// <summary>
        /// Optimize the structure by removing empty MashOctree nodes.
        /// </summary>
        /// <param name="removeEmptyChildNodes">
        /// When true then child nodes that do not have any triangle (in the node itself or in its children) are removed.
        /// </param>
        /// <param name="moveSingleChildToParent">
        /// When true then when a node has only one child node, the child's triangles are added to the parent
        /// and the child's bounding box and child nodes replace the parent's ones.
        /// </param>
        public void Optimize(bool removeEmptyChildNodes = true, bool moveSingleChildToParent = true)
        {
            if (this.ChildNodes == null)
                return;

            for (int i = 0; i < ChildNodes.Count; i++)
                ChildNodes[i].Optimize(removeEmptyChildNodes, moveSingleChildToParent);


            if (removeEmptyChildNodes)
            {
                // Go from last to first to prevent unnecessarily copy of the rest of the list
                for (int i = ChildNodes.Count - 1; i >= 0; i--)
                {
                    if (!ChildNodes[i].HasChildTriangles)
                        ChildNodes.RemoveAt(i);
                }
            }

            if (moveSingleChildToParent && ChildNodes.Count == 1)
            {
                var childNodeTriangleIndexes = ChildNodes[0].TriangleIndexes;

                if (this.TriangleIndexes == null)
                    this.TriangleIndexes = childNodeTriangleIndexes;
                else if (childNodeTriangleIndexes != null)
                    this.TriangleIndexes.AddRange(childNodeTriangleIndexes);

                this.NodeBoundingBox = ChildNodes[0].NodeBoundingBox;

                this.ChildNodes = ChildNodes[0].ChildNodes;
            }
            else if (ChildNodes.Count == 0)
            {
                this.ChildNodes = null;
            }
        }

        void CreateChildNodeBoundingBoxes()
        {
            if (this.NodeLevel >= ParentMashOctree.MaxNodeLevel)
            {
                ChildNodes = null;
                return;
            }

            ChildNodes = new List<MeshOctreeNode>(8);

            var quarterSize = (NodeBoundingBox.Maximum - NodeBoundingBox.Minimum) / 2;
            float expandChildBoundingBoxes = ParentMashOctree.ExpandChildBoundingBoxes;

            for (var minXMul = 0; minXMul <= 1; minXMul++)
            {
                for (var minYMul = 0; minYMul <= 1; minYMul++)
                {
                    for (var minZMul = 0; minZMul <= 1; minZMul++)
                    {
                        var limitMinNodeBox = NodeBoundingBox.Minimum + new Vector3(minXMul * quarterSize.X, minYMul * quarterSize.Y, minZMul * quarterSize.Z);
                        var limitMaxNodeBox = limitMinNodeBox + quarterSize;

                        limitMinNodeBox = limitMinNodeBox - quarterSize * expandChildBoundingBoxes;
                        limitMaxNodeBox = limitMaxNodeBox + quarterSize * expandChildBoundingBoxes;

                        limitMinNodeBox = Vector3.Max(limitMinNodeBox, NodeBoundingBox.Minimum);
                        limitMaxNodeBox = Vector3.Min(limitMaxNodeBox, NodeBoundingBox.Maximum);

                        var subNodeBox = new Telrabex.SharpEngine.Common.BoundingBox(limitMinNodeBox, limitMaxNodeBox);

                        var childNode = new MeshOctreeNode(this.ParentMashOctree, NodeLevel + 1, subNodeBox);
                        ChildNodes.Add(childNode);
                    }
                }
            }
        }

        /// <summary>
        /// Cycle through all the nodes and return the count of nodes at the specified level
        /// </summary>
        /// <param name="node">root node in case a child node where we start collecting calls</param>
        /// <param name="targetNodeLevel">desired node level</param>
        /// <param name="countChildNodes">When true and when there are nodes below the specified level, then the nodes count is collected recursively from the node's child nodes.</param>
        /// <param name="nodesCount">reference - returns the number of nodes in the specified node level</param>
        public static void CollectNodesCountInLevel(MeshOctreeNode node, int targetNodeLevel, bool countChildNodes, ref int nodesCount)
        {
            if (node.NodeLevel == targetNodeLevel)
            {
                nodesCount += 1;
                return;
            }

            if (countChildNodes && node.NodeLevel < targetNodeLevel && node.ChildNodes != null)
            {
                foreach (var childNode in node.ChildNodes)
                {
                    CollectNodesCountInLevel(childNode, targetNodeLevel, countChildNodes: true, ref nodesCount);
                }
            }
        }

        /// <summary>
        /// Cycle through all the nodes and collect bounding boxes at the specified level and fill the boundingBoxes list
        /// </summary>
        /// <param name="node">root node in case a child node where we start collecting calls</param>
        /// <param name="targetNodeLevel">desired node level</param>
        /// <param name="getActualBoundingBox">when true then actual bounding box will be returned instead of the node bounding box</param>
        /// <param name="collectOnlyNodesWithTriangles">
        /// When true then only the nodes where there is some triangle (in the node or some of its child nodes)
        /// is added to the returned list</param>
        /// <param name="boundingBoxes">list to fill with bounding boxes</param>
        public static void CollectBoundingBoxesInLevel(MeshOctreeNode node, int targetNodeLevel, bool getActualBoundingBox, bool collectOnlyNodesWithTriangles, List<BoundingBox> boundingBoxes)
        {
            if (node.NodeLevel == targetNodeLevel)
            {
                if (!collectOnlyNodesWithTriangles || node.HasChildTriangles)
                {
                    if (getActualBoundingBox)
                        boundingBoxes.Add(node.ActualBoundingBox);
                    else
                        boundingBoxes.Add(node.NodeBoundingBox);
                }

                return;
            }

            if (node.NodeLevel < targetNodeLevel && node.ChildNodes != null)
            {
                foreach (var childNode in node.ChildNodes)
                {
                    CollectBoundingBoxesInLevel(childNode, targetNodeLevel, getActualBoundingBox, collectOnlyNodesWithTriangles, boundingBoxes);
                }
            }
        }

        /// <summary>
        /// Cycle through all the nodes and collect triangles count at the specified level and fill the trianglesCount list
        /// </summary>
        /// <param name="node">root node in case a child node where we start collecting calls</param>
        /// <param name="targetNodeLevel">desired node level</param>
        /// <param name="trianglesCount">reference - returns the number of triangles in each of the nodes in the specified node level</param>
        public static void CollectNodesTrianglesCountInLevel(MeshOctreeNode node, int targetNodeLevel, List<int> trianglesCount)
        {
            if (node.NodeLevel == targetNodeLevel)
            {
                if (node.TriangleIndexes != null)
                    trianglesCount.Add(node.TriangleIndexes.Count);
                else
                    trianglesCount.Add(0);

                return;
            }

            if (node.NodeLevel < targetNodeLevel && node.ChildNodes != null)
            {
                foreach (var childNode in node.ChildNodes)
                {
                    CollectNodesTrianglesCountInLevel(childNode, targetNodeLevel, trianglesCount);
                }
            }
        }


        /// <summary>
        /// Cycle through all tree nodes and collect the trianlesCount from all nodes.
        /// </summary>
        /// <param name="node">Node where node is added to the trianglesCount and the processing continues to child nodes</param>
        /// <param name="countChildNodes">True to continue with processing child nodes. When false, then counting ends for this node.</param>
        /// <param name="trianglesCount">reference - returns the number of triangles in each of the nodes below the specified node</param>
        public static void GetTrianglesCountInLevel(MeshOctreeNode node, bool countChildNodes, ref int trianglesCount)
        {
            if (node.TriangleIndexes != null)
                trianglesCount += node.TriangleIndexes.Count;

            if (countChildNodes && node.ChildNodes != null)
            {
                foreach (var childNode in node.ChildNodes)
                {
                    GetTrianglesCountInLevel(childNode, countChildNodes: true, ref trianglesCount);
                }
            }
        }
    }
}
