using System;
using System.Numerics;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.SceneNodes;
using Telrabex.SharpEngine.Transformations;

namespace Telrabex.SharpEngine.Utilities;

public static class ModelUtils
{
    /// <summary>
    /// MakeTwoSidedMaterial is a simple convenient method that makes a ModelNode render as a two-sided material
    /// (both front and back faces are rendered).
    /// When we set only the BackMaterial property of a ModelNode with a Mesh that has front-facing triangles,
    /// then only the back face will be rendered (the front face is not rendered).
    /// To render both the front and the back faces, we can set Material and BackMaterial properties
    /// to the same Material instance or we can use this MakeTwoSidedMaterial method that also works in some more cases.
    /// </summary>
    /// <remarks>
    /// When recursively searching child node also GroupShaderNodeEffect is checked.
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    public static void MakeTwoSidedMaterial(SceneNode sceneNode)
    {
        if (sceneNode is ModelNode modelNode)
        {
            if (modelNode.Material != null && modelNode.BackMaterial == null)
            {
                modelNode.BackMaterial = modelNode.Material;
            }
            else if (modelNode.BackMaterial != null && modelNode.Material == null)
            {
                modelNode.Material = modelNode.BackMaterial;
            }
        }
        else if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild<ModelNode>(child =>
            {
                if (child.Material != null && child.BackMaterial == null)
                {
                    child.BackMaterial = child.Material;
                }
                else if (child.BackMaterial != null && child.Material == null)
                {
                    child.Material = child.BackMaterial;
                }
            });
        }
    }

    /// <summary>
    /// Sets the AlphaClipThreshold in all used materials to the specified value.
    /// </summary>
    /// <remarks>
    /// The method searches all the child scene nodes if sceneNode is a GroupNode instance (recursively).
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    /// <param name="alphaClipThreshold">Sets the AlphaClipThreshold in all used materials to the specified value.</param>
    public static void SetAlphaClipThreshold(SceneNode sceneNode, float alphaClipThreshold)
    {
        if (sceneNode is ModelNode modelNode)
        {
            if (modelNode.Material is IDiffuseTextureMaterial material)
                material.AlphaClipThreshold = alphaClipThreshold;

            if (modelNode.BackMaterial is IDiffuseTextureMaterial backMaterial)
                backMaterial.AlphaClipThreshold = alphaClipThreshold;
        }
        else if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild<ModelNode>(child =>
            {
                if (child.Material is IDiffuseTextureMaterial material)
                    material.AlphaClipThreshold = alphaClipThreshold;

                if (child.BackMaterial is IDiffuseTextureMaterial material2)
                    material2.AlphaClipThreshold = alphaClipThreshold;
            });
        }
    }

    /// <summary>
    /// Changes the Material (and optionally BackMaterial) of the specified ModelNode or the child nodes (recursively).
    /// </summary>
    /// <remarks>
    /// The method searches all the child scene nodes if sceneNode is a GroupNode instance (recursively).
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    /// <param name="newMaterial">New Material that replaces the previous used Material</param>
    /// <param name="newBackMaterial">New BackMaterial that replaces the previous used Material (if newBackMaterial is null, then BackMaterial is set to null)</param>
    public static void ChangeMaterial(SceneNode sceneNode, Material newMaterial, Material newBackMaterial)
    {
        if (sceneNode is ModelNode modelNode)
        {
            modelNode.Material     = newMaterial;
            modelNode.BackMaterial = newBackMaterial;
        }
        else if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild<ModelNode>(child =>
            {
                child.Material     = newMaterial;
                child.BackMaterial = newBackMaterial;
            });
        }
    }

    /// <summary>
    /// Changes the Material of the specified ModelNode or the child nodes (recursively).
    /// </summary>
    /// <remarks>
    /// The method searches all the child scene nodes if sceneNode is a GroupNode instance (recursively).
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    /// <param name="newMaterial">New Material that replaces the previous used Material</param>
    public static void ChangeMaterial(SceneNode sceneNode, Material newMaterial)
    {
        if (sceneNode is ModelNode modelNode)
        {
            modelNode.Material = newMaterial;
        }
        else if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild<ModelNode>(child =>
            {
                child.Material = newMaterial;
            });
        }
    }

    /// <summary>
    /// Changes the BackMaterial of the specified ModelNode or the child nodes (recursively).
    /// </summary>
    /// <remarks>
    /// The method searches all the child scene nodes if sceneNode is a GroupNode instance (recursively).
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    /// <param name="newBackMaterial">New BackMaterial that replaces the previous used Material (if newBackMaterial is null, then BackMaterial is set to null)</param>
    public static void ChangeBackMaterial(SceneNode sceneNode, Material newBackMaterial)
    {
        if (sceneNode is ModelNode modelNode)
        {
            modelNode.BackMaterial = newBackMaterial;
        }
        else if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild<ModelNode>(child =>
            {
                child.BackMaterial = newBackMaterial;
            });
        }
    }

    /// <summary>
    /// Replaces the specified material in Material or BackMaterial with the new materials in the ModelNode or the child nodes (recursively).
    /// </summary>
    /// <remarks>
    /// The method searches all the child scene nodes if sceneNode is a GroupNode instance (recursively).
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    /// <param name="materialToFind">Material that should be replaced with the new material</param>
    /// <param name="newMaterial">New Material that will be set instead of the specified material</param>
    /// <param name="isBackMaterial">True when materialToFind is used as BackMaterial or false when it is used as front Material.</param>
    public static void ReplaceMaterial(SceneNode sceneNode, Material materialToFind, Material newMaterial, bool isBackMaterial = false)
    {
        if (sceneNode is ModelNode modelNode)
        {
            if (isBackMaterial)
            {
                if (ReferenceEquals(modelNode.BackMaterial, materialToFind))
                    modelNode.BackMaterial = newMaterial;
            }
            else
            {
                if (ReferenceEquals(modelNode.Material, materialToFind))
                    modelNode.Material = newMaterial;
            }
        }
        else if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild<ModelNode>(child =>
            {
                if (isBackMaterial)
                {
                    if (ReferenceEquals(child.BackMaterial, materialToFind))
                        child.BackMaterial = newMaterial;
                }
                else
                {
                    if (ReferenceEquals(child.Material, materialToFind))
                        child.Material = newMaterial;
                }
            });
        }
    }

    /// <summary>
    /// Sets the Opacity property of all materials to the specified value.
    /// </summary>
    /// <remarks>
    /// The method searches all the child scene nodes if sceneNode is a GroupNode instance (recursively).
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    /// <param name="newOpacityValue">New opacity value, between 0 and 1 that will be set for all used materials.</param>
    public static void SetMaterialOpacity(SceneNode sceneNode, float newOpacityValue)
    {
        if (sceneNode is ModelNode modelNode)
        {
            if (modelNode.BackMaterial is StandardMaterial backStandardMaterial)
            {
                // Note that we cannot use an instance of a shared StandardMaterial but a clone of the StandardMaterial

                backStandardMaterial.Opacity = newOpacityValue;

                if (newOpacityValue < 1.0f)
                    backStandardMaterial.HasTransparency = true;
            }

            if (modelNode.Material is StandardMaterial standardMaterial)
            {
                // Note that we cannot use an instance of a shared StandardMaterial but a clone of the StandardMaterial

                standardMaterial.Opacity = newOpacityValue;

                if (newOpacityValue < 1.0f)
                    standardMaterial.HasTransparency = true;
            }
        }
        else if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild<ModelNode>(child =>
            {
                if (child.BackMaterial is StandardMaterial backStandardMaterial)
                {
                    // Note that we cannot use an instance of a shared StandardMaterial but a clone of the StandardMaterial

                    backStandardMaterial.Opacity = newOpacityValue;

                    if (newOpacityValue < 1.0f)
                        backStandardMaterial.HasTransparency = true;
                }

                if (child.Material is StandardMaterial standardMaterial)
                {
                    // Note that we cannot use an instance of a shared StandardMaterial but a clone of the StandardMaterial

                    standardMaterial.Opacity = newOpacityValue;

                    if (newOpacityValue < 1.0f)
                        standardMaterial.HasTransparency = true;
                }
            });
        }
    }

    /// <summary>
    /// Counts all model positions from the 3D scene node.
    /// </summary>
    /// <remarks>
    /// The method searches all the child scene nodes if sceneNode is a GroupNode instance (recursively).
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    /// <returns>Count of all model positions</returns>
    public static int CountAllPositions(SceneNode sceneNode)
    {
        if (sceneNode is ModelNode modelNode)
        {
            var mesh = modelNode.GetMesh();

            if (mesh != null)
                return (int)mesh.VertexCount;
        }
        else if (sceneNode is MultiLineBaseNode multiLine)
        {
            var positions = multiLine.GetPositions();
            if (positions != null)
                return positions.Length;
        }
        else if (sceneNode is LineBaseNode line)
        {
            if (line.GetMesh() is PositionsMesh positionsMesh)
                return positionsMesh.Positions?.Length ?? 0;
        }
        else if (sceneNode is GroupNode groupNode)
        {
            var totalLength = 0;

            foreach (var node in groupNode)
            {
                totalLength += CountAllPositions(node);
            }

            return totalLength;
        }
        
        return 0;
    }
    
    /// <summary>
    /// Counts all triangles from the 3D scene node.
    /// </summary>
    /// <remarks>
    /// The method searches all the child scene nodes if sceneNode is a GroupNode instance (recursively).
    /// </remarks>
    /// <param name="sceneNode">SceneNode to process. If a GroupNode is passed, then recursively search the entire scene node graph (including GroupNode and GroupShaderNodeEffect).</param>
    /// <returns>Count of all triangles</returns>
    public static int CountAllTriangles(SceneNode sceneNode)
    {
        if (sceneNode is ModelNode modelNode)
        {
            var mesh = modelNode.GetMesh();

            if (mesh != null)
                return (int)mesh.IndexCount / 3;
        }
        else if (sceneNode is GroupNode groupNode)
        {
            var totalLength = 0;

            foreach (var node in groupNode)
            {
                totalLength += CountAllTriangles(node);
            }

            return totalLength;
        }
        
        return 0;
    }

    /// <summary>
    /// PositionAndScaleSceneNode method changes the specified SceneNode's Transform so the scene node is translated and scaled
    /// so it will be displayed at the specified position and will have the specified size.
    /// </summary>
    /// <remarks>
    /// The method uses the bounding box of the SceneNode to get the necessary size information.
    /// The transformation takes current transformation of the sceneNode (if any) into account if preserveCurrentTransformation is true.
    /// </remarks>
    /// <param name="sceneNode">sceneNode</param>
    /// <param name="position">destination position in the scene</param>
    /// <param name="positionType">type of the position</param>
    /// <param name="finalSize">new size in final 3D scene</param>
    /// <param name="preserveAspectRatio">When set the true, the size is changed proportionally (we can pass a single value instead of a size in the finalSize - all 3 dimensions are the same).</param>
    /// <param name="preserveCurrentTransformation">Set to true if the current transformation from the scene node should be preserved (default value is true)</param>
    /// <param name="createStandardTransform">Set to true to create StandardTransform, set to false to create TransformGroup with a TranslateTransform and ScaleTransform (default value is true)</param>
    public static void PositionAndScaleSceneNode(SceneNode sceneNode, Vector3 position, PositionTypes positionType, Vector3 finalSize, bool preserveAspectRatio = true, bool preserveCurrentTransformation = true, bool createStandardTransform = true)
    {
        if (sceneNode == null)
            throw new ArgumentNullException(nameof(sceneNode));

        if (!preserveCurrentTransformation)
            sceneNode.Transform = null;

        if (sceneNode == null)
            throw new ArgumentNullException(nameof(sceneNode));

        var sceneNodeBounds = sceneNode.GetLocalBoundingBox(true);
        if (sceneNodeBounds is { IsUndefined: true } or { IsZeroSize: true })
        {
            sceneNode.Update();

            sceneNodeBounds = sceneNode.GetLocalBoundingBox();
            if (sceneNodeBounds is { IsUndefined: true } or { IsZeroSize: true })
                return;
        }

        var (modelTranslationVector, modelScale) = GetPositionAndScaleTransform(sceneNodeBounds, position, positionType, finalSize, preserveAspectRatio);

        var scaleTransform = new ScaleTransform(modelScale);
        var translateTransform = new TranslateTransform(modelTranslationVector);

        if (preserveCurrentTransformation && sceneNode.Transform != null)
        {
            var currentTransformMatrix = sceneNode.Transform.Value;
            if (!currentTransformMatrix.IsIdentity)
            {
                // First scale and then translate

                TransformationUtils.AddTransformation(sceneNode, scaleTransform);
                TransformationUtils.AddTransformation(sceneNode, translateTransform);

                return;
            }
        }

        if (createStandardTransform)
        {
            sceneNode.Transform = new StandardTransform(modelTranslationVector.X, modelTranslationVector.Y, modelTranslationVector.Z)
            {
                ScaleX = modelScale.X,
                ScaleY = modelScale.Y,
                ScaleZ = modelScale.Z
            };
        }
        else
        {
            var transformGroup = new TransformGroup();

            // First scale and then translate
            transformGroup.Add(scaleTransform);
            transformGroup.Add(translateTransform);

            sceneNode.Transform = transformGroup;
        }
    }

    /// <summary>
    /// GetPositionAndScaleTransform method calculate the translate and scale values so the model represented by the specified bounding box
    /// is translated and scaled so it will be displayed at the specified position and will have the specified size.
    /// </summary>
    /// <param name="boundingBox">bounding box of the model (position of the bounding box content does not need to be at 0,0,0 - it can be anywhere in the 3D scene)</param>
    /// <param name="position">destination position in the scene</param>
    /// <param name="positionType">type of the position</param>
    /// <param name="finalSize">new size in final 3D scene</param>
    /// <param name="preserveAspectRatio">When set the true, the size is changed proportionally (we can pass a single value instead of a size in the finalSize - all 3 dimensions are the same).</param>
    /// <returns>calculated transformation</returns>
    public static (Vector3, Vector3) GetPositionAndScaleTransform(BoundingBox boundingBox, Vector3 position, PositionTypes positionType, Vector3 finalSize, bool preserveAspectRatio = true)
    {
        var scaleX = finalSize.X / boundingBox.SizeX;
        var scaleY = finalSize.Y / boundingBox.SizeY;
        var scaleZ = finalSize.Z / boundingBox.SizeZ;

        if (preserveAspectRatio)
        {
            var minScale = Math.Min(scaleX, Math.Min(scaleY, scaleZ));
            scaleX = minScale;
            scaleY = minScale;
            scaleZ = minScale;
        }

        var scaleTransform = new ScaleTransform(scaleX, scaleY, scaleZ);

        boundingBox.Transform(scaleTransform); // NOTE: We change the bounding box to described the transformed size

        var translationVector = GetModelTranslationVector(boundingBox, position, positionType);

        return (new Vector3(translationVector.X, translationVector.Y, translationVector.Z), new Vector3(scaleX, scaleY, scaleZ));
    }

    /// <summary>
    /// PositionSceneNode method changes the specified SceneNode's Transform so the scene node is translated
    /// so it will be displayed at the specified position (without scaling the model).
    /// </summary>
    /// <remarks>
    /// The method uses the bounding box of the sceneNode to get the necessary size information.
    /// The transformation takes current transformation of the sceneNode (if any) into account if preserveCurrentTransformation is true.
    /// </remarks>
    /// <param name="sceneNode">SceneNode to position</param>
    /// <param name="position">destination position in the scene</param>
    /// <param name="positionType">type of the position</param>
    /// <param name="preserveCurrentTransformation">Set to true if the current transformation from the scene node should be preserved (default value is true)</param>
    public static void PositionSceneNode(SceneNode sceneNode, Vector3 position, PositionTypes positionType, bool preserveCurrentTransformation = true)
    {
        if (sceneNode == null)
            throw new ArgumentNullException(nameof(sceneNode));

        var sceneNodeBounds = sceneNode.GetLocalBoundingBox(true);

        if (sceneNodeBounds is { IsUndefined: true } or { IsZeroSize: true })
        {
            sceneNode.Update();

            sceneNodeBounds = sceneNode.GetLocalBoundingBox();
            if (sceneNodeBounds is { IsUndefined: true } or { IsZeroSize: true })
                return;
        }

        var translationVector = GetModelTranslationVector(sceneNodeBounds, position, positionType); // Use bounding box to get measures

        var translateTransform = new TranslateTransform(translationVector.X, translationVector.Y, translationVector.Z);

        if (preserveCurrentTransformation && sceneNode.Transform != null)
        {
            if (!sceneNode.Transform.Value.IsIdentity)
            {
                TransformationUtils.AddTransformation(sceneNode, translateTransform);
                return;
            }
        }

        sceneNode.Transform = translateTransform;
    }

    /// <summary>
    /// Returns a translation vector that needs to be added to models to make the model position at the specified position.
    /// </summary>
    /// <param name="modelBounds">BoundingBox that contains model's bounds</param>
    /// <param name="targetPosition">target position where model's position type should be placed</param>
    /// <param name="targetPositionType">specifies how models position is calculated from it's bounding box</param>
    /// <returns>Translation vector that needs to be added to models transformation to place the model at the speicfied position and type</returns>
    public static Vector3 GetModelTranslationVector(BoundingBox modelBounds, Vector3 targetPosition, PositionTypes targetPositionType)
    {
        var modelSizeXOver2 = modelBounds.SizeX * 0.5f;
        var modelSizeYOver2 = modelBounds.SizeY * 0.5f;
        var modelSizeZOver2 = modelBounds.SizeZ * 0.5f;

        var boundsCenterX = modelBounds.Minimum.X + modelSizeXOver2;
        var boundsCenterY = modelBounds.Minimum.Y + modelSizeYOver2;
        var boundsCenterZ = modelBounds.Minimum.Z + modelSizeZOver2;

        // First calculate the translation so the model's center will be at the target position
        var translationX = targetPosition.X - boundsCenterX;
        var translationY = targetPosition.Y - boundsCenterY;
        var translationZ = targetPosition.Z - boundsCenterZ;

        if ((targetPositionType & PositionTypes.Left) != 0) // Position x is on left side of the model
            translationX += modelSizeXOver2;

        if ((targetPositionType & PositionTypes.Right) != 0) // Position x is on right side of the model
            translationX -= modelSizeXOver2;

        if ((targetPositionType & PositionTypes.Top) != 0) // Position y is on top side of the model
            translationY -= modelSizeYOver2;

        if ((targetPositionType & PositionTypes.Bottom) != 0) // Position y is on bottom side of the model
            translationY += modelSizeYOver2;

        if ((targetPositionType & PositionTypes.Front) != 0) // Position z is on front side of the model
            translationZ -= modelSizeZOver2;

        if ((targetPositionType & PositionTypes.Back) != 0) // Position z is on back side of the model
            translationZ += modelSizeZOver2;
        
        return new Vector3(translationX, translationY, translationZ);
    }
    
    /// <summary>
    /// Set CustomRenderingLayer on the sceneNode and all child nodes when the parameter is a GroupNode (recursive).
    /// </summary>
    /// <param name="sceneNode">Scene node that is set. If GroupNode, then all child nodes are also set (recursive).</param>
    /// <param name="customRenderingLayer">CustomRenderingLayer instance that will be used for rendering the scene node or the child scene nodes.</param>
    public static void SetCustomRenderingLayer(SceneNode sceneNode, RenderingLayer customRenderingLayer)
    {
        if (sceneNode is RenderedNode renderedNode)
        {
            renderedNode.CustomRenderingLayer = customRenderingLayer;
        }
        else if (sceneNode is GroupNode groupNode)
        {
            groupNode.ForEachChild<RenderedNode>(child =>
            {
                child.CustomRenderingLayer = customRenderingLayer;
            });
        }
    }

    /// <summary>
    /// Slices the specified sceneNode with a plane and returns the positive and negative sides of the sceneNode.
    /// </summary>
    /// <param name="plane">Plane instance that is used to split the 3D scene node.</param>
    /// <param name="sceneNode">SceneNode that should be sliced into positive and negative parts.</param>
    /// <returns>New positive and a negative scene node instances</returns>
    [Obsolete("SliceXYZ methods from ModelUtils is obsolete. Please use the new Slicer class that works faster and provides more options.")]
    public static (SceneNode positive, SceneNode negative) SliceSceneNode(Plane plane, SceneNode sceneNode)
    {
        return SliceSceneNode(plane, sceneNode, parentTransform: null);
    }

    /// <summary>
    /// Slices the specified sceneNode with a plane and returns the positive and negative sides of the sceneNode.
    /// </summary>
    /// <param name="plane">Plane instance that is used to split the 3D scene node.</param>
    /// <param name="sceneNode">SceneNode that should be sliced into positive and negative parts.</param>
    /// <param name="parentTransform">The original transform from the root scene node.
    /// Set BakeTransformIntoGeometry to return new models where the 3 dimensional geometry is changed and no longer requires a transformation.
    /// The sceneNode's transformations are always added to the positive and negative result nodes.
    /// If sceneNode has parent and it is not included in the slice method, then you need to add parent' transform to the parentTransform.
    /// </param>
    /// <returns>New positive and a negative scene node instances</returns>
    [Obsolete("SliceXYZ methods from ModelUtils is obsolete. Please use the new Slicer class that works faster and provides more options.")]
    public static (SceneNode positive, SceneNode negative) SliceSceneNode(Plane plane, SceneNode sceneNode, Transform parentTransform)
    {
        if (sceneNode == null)
            throw new ArgumentNullException(nameof(sceneNode));

        SceneNode? positiveNode, negativeNode;


        if (sceneNode is GroupNode sceneNodeGroup)
        {
            var (positiveGroup, negativeGroup) = SliceGroupNode(plane, sceneNodeGroup, parentTransform);

            positiveNode = positiveGroup;
            negativeNode = negativeGroup;
        }
        else if (sceneNode is ModelNode sceneNodeModel)
        {
            var (positiveModel, negativeModel) = SliceModelNode(plane, sceneNodeModel, parentTransform);

            positiveNode = positiveModel;
            negativeNode = negativeModel;
        }
        else
        {
            positiveNode = null;
            negativeNode = null;
        }

        return (positiveNode, negativeNode);
    }

    /// <summary>
    /// Slices the specified groupNode with a plane and returns the positive and negative sides of the groupNode.
    /// </summary>
    /// <param name="plane">Plane instance that is used to split the 3D scene node.</param>
    /// <param name="groupNode">GroupNode that should be sliced into positive and negative parts.</param>
    /// <returns>New positive GroupNode that is positioned on the plane's positive side
    /// and negative GroupNode instance that is positioned on the plane's negative side.</returns>
    [Obsolete("SliceXYZ methods from ModelUtils is obsolete. Please use the new Slicer class that works faster and provides more options.")]
    public static (GroupNode? positive, GroupNode? negative) SliceGroupNode(Plane plane, GroupNode groupNode)
    {
        return SliceGroupNode(plane, groupNode, parentTransform: null);
    }

    /// <summary>
    /// Slices the specified groupNode with a plane and returns the positive and negative sides of the groupNode.
    /// </summary>
    /// <param name="plane">Plane instance that is used to split the 3D scene node.</param>
    /// <param name="groupNode">GroupNode that should be sliced into positive and negative parts.</param>
    /// <param name="parentTransform">The original transform from the root scene node.
    /// Set BakeTransformIntoGeometry to return new models where the 3 dimensional geometry is changed and no longer requires a transformation.
    /// The sceneNode's transformations are always added to the positive and negative result nodes.</param>
    /// <returns>New positive GroupNode that is positioned on the plane's positive side
    /// and negative GroupNode instance that is positioned on the plane's negative side.</returns>
    [Obsolete("SliceXYZ methods from ModelUtils is obsolete. Please use the new Slicer class that works faster and provides more options.")]
    public static (GroupNode? positive, GroupNode? negative) SliceGroupNode(Plane plane, GroupNode groupNode, Transform parentTransform)
    {
        if (groupNode == null)
            throw new ArgumentNullException(nameof(groupNode));

        var originalTransform = groupNode.Transform;

        // First create a new groupNode that will contain all the positive parts of sceneNode
        var newGroupRight = new GroupNode();
        newGroupRight.Transform = originalTransform;

        // Then create a new groupNode that will contain all the negative parts of sceneNode
        var newGroupLeft = new GroupNode();
        newGroupLeft.Transform = originalTransform;

        var newParentTransform = parentTransform;
        if (originalTransform != null && !originalTransform.Value.IsIdentity)
        {
            if (newParentTransform == null || newParentTransform.Value.IsIdentity) 
                newParentTransform = originalTransform;
            else
                newParentTransform = new MatrixTransform(originalTransform.Value * newParentTransform.Value);
        }

        // Then loop through all child elements and split them into the two groups
        foreach (var childSceneNode in groupNode)
        {
            (var childPositive, var childNegative) = SliceSceneNode(plane, childSceneNode, newParentTransform);

            if (childPositive != null)
                newGroupRight.Add(childPositive);

            if (newGroupLeft != null && childNegative != null)
                newGroupLeft.Add(childNegative);
        }

        if (newGroupRight.Count == 0)
            newGroupRight = null;

        if (newGroupLeft != null && newGroupLeft.Count == 0)
            newGroupLeft = null; // No negative objects

        return (newGroupRight, newGroupLeft);
    }

    /// <summary>
    /// Slices the specified ModelNode with a plane and return a MeshModelNode instances
    /// that are positioned on the plane's positive and negative side.
    /// </summary>
    /// <param name="plane">Plane instance that is used to split the 3D scene node.</param>
    /// <param name="modelNode">ModelNode that should be sliced into positive and negative parts.</param>
    /// <returns>New positive MeshModelNode that is positioned on the plane's positive side
    /// and negative MeshModelNode instance that is positioned on the plane's negative side.</returns>
    [Obsolete("SliceXYZ methods from ModelUtils is obsolete. Please use the new Slicer class that works faster and provides more options.")]
    public static (MeshModelNode? positiveModel, MeshModelNode? negativeModel) SliceModelNode(Plane plane, ModelNode modelNode)
    {
        return SliceModelNode(plane, modelNode, parentTransform: null);
    }

    /// <summary>
    /// Slices the specified ModelNode with a plane and return a MeshModelNode instances
    /// that are positioned on the plane's positive and negative side.
    /// </summary>
    /// <param name="plane">Plane instance that is used to split the 3D scene node.</param>
    /// <param name="modelNode">ModelNode that should be sliced into positive and negative parts.</param>
    /// <param name="parentTransform">The original transform from the root scene node.
    /// Set BakeTransformIntoGeometry to return new models where the 3 dimensional geometry is changed and no longer requires a transformation.
    /// The sceneNode's transformations are always added to the positive and negative result nodes.
    /// If sceneNode has parent and it is not included in the slice method, then you need to add parent' transform to the parentTransform.</param>
    /// <returns>New positive MeshModelNode that is positioned on the plane's positive side
    /// and negative MeshModelNode instance that is positioned on the plane's negative side.</returns>
    [Obsolete("SliceXYZ methods from ModelUtils is obsolete. Please use the new Slicer class that works faster and provides more options.")]
    public static (MeshModelNode? positiveModel, MeshModelNode? negativeModel) SliceModelNode(Plane plane, ModelNode modelNode, Transform parentTransform)
    {
        if (modelNode == null)
            throw new ArgumentNullException(nameof(modelNode));

        // Get the original mesh
        if (modelNode.GetMesh() is not StandardMesh mesh)
            return (null, null);

        Transform? combinedParentAndMeshTransform = parentTransform;

        var meshTransform = modelNode.GetMeshTransform(); // Get the mesh's transform
        if (meshTransform != null)
        {
            if (combinedParentAndMeshTransform == null || combinedParentAndMeshTransform.Value.IsIdentity)
                combinedParentAndMeshTransform = meshTransform;
            else
                combinedParentAndMeshTransform = new MatrixTransform(meshTransform.Value * combinedParentAndMeshTransform.Value);
        }

        // First calculate the transformation matrix to add to the final nodes - this contains the modelNode.Transform and parent' transforms

        Transform? modelTransform = modelNode.Transform;
        if (modelTransform != null && !modelTransform.Value.IsIdentity)
        {
            if (combinedParentAndMeshTransform == null || combinedParentAndMeshTransform.Value.IsIdentity)
                combinedParentAndMeshTransform = modelTransform;
            else
                combinedParentAndMeshTransform = new MatrixTransform(modelTransform.Value * combinedParentAndMeshTransform.Value);

            if (meshTransform != null) // we need to add meshTransform
                modelTransform = new MatrixTransform(meshTransform.Value * modelTransform.Value);
        }
        else if (meshTransform != null) // Use mesh's transform
        {
            modelTransform = meshTransform;
        }

        var (positiveMesh, negativeMesh) = MeshUtils.SliceMesh(plane, mesh, combinedParentAndMeshTransform);

        MeshModelNode? positiveModelNode;
        if (positiveMesh != null)
        {
            positiveModelNode = new MeshModelNode(positiveMesh, modelNode.Material);

            // Apply the same materials
            if (modelNode.BackMaterial != null)
                positiveModelNode.BackMaterial = modelNode.BackMaterial;

            positiveModelNode.Transform = modelTransform;
        }
        else
        {
            positiveModelNode = null;
        }

        MeshModelNode? negativeModelNode;
        if (negativeMesh != null)
        {
            negativeModelNode = new MeshModelNode(negativeMesh, modelNode.Material);

            // Apply the same materials
            if (modelNode.BackMaterial != null)
                negativeModelNode.BackMaterial = modelNode.BackMaterial;

            negativeModelNode.Transform = modelTransform;
        }
        else
        {
            negativeModelNode = null;
        }

        return (positiveModelNode, negativeModelNode);
    }
}
