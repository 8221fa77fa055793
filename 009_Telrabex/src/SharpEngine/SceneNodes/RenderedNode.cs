using System.Numerics;
using System.Runtime.CompilerServices;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.RenderingLayers;
using Telrabex.SharpEngine.Utilities;
using Telrabex.SharpEngine.Vulkan;

namespace Telrabex.SharpEngine.SceneNodes;

/// <summary>
/// RenderedNode represents a SceneNode that can have material and mesh information.
/// The class is abstract and used as base class for ModelNode, for custom scene object implementations and to create scene object in Telrabex.SharpEngine.Extensions NuGet package that depends on Telrabex.SharpEngine.
/// </summary>
public abstract class RenderedNode : SceneNode
{
    protected bool disposeMesh;
    protected bool disposeMaterial;

    private RenderingLayer? customRenderingLayer;

    /// <summary>
    /// Gets or sets the custom rendering layer. When assigned, this layer is used by renderer to render the scene.
    /// If set to null, the node will be added to the renderer based on the node's mesh and material.
    /// </summary>
    public RenderingLayer? CustomRenderingLayer
    {
        get => customRenderingLayer;
        set
        {
            // Reference comparison, so assigning the same layer instance again raises neither the
            // hook nor a change notification.
            if (ReferenceEquals(customRenderingLayer, value))
                return;

            var oldRenderingLayer = customRenderingLayer;

            customRenderingLayer = value;

            // The field already holds the new layer when the hook runs, and the hook runs before
            // the change is notified.
            OnCustomRenderingLayerChanged(oldRenderingLayer, value);

            NotifyChange(SceneNodeDirtyFlags.RenderingLayerChanged);
        }
    }

    protected RenderedNode(string? name = null)
        : base(name)
    {
    }

    /// <summary>
    /// This method is called when CustomRenderingLayer is changed and can be used to override the setter behavior in derived classes.
    /// </summary>
    /// <remarks>
    /// This method is called before the <c>NotifyChange(SceneNodeDirtyFlags.RenderingLayerChanged)</c> is called.
    /// </remarks>
    /// <param name="oldRenderingLayer">Old rendering layer</param>
    /// <param name="newRenderingLayer">New rendering layer</param>
    protected virtual void OnCustomRenderingLayerChanged(RenderingLayer? oldRenderingLayer, RenderingLayer? newRenderingLayer)
    {
    }

    /// <summary>
    /// This method is called when SceneNode needs to reassign the rendering layer.
    /// Default implementation checks CustomRenderingLayer, the material of any ITransparentMaterial and uses meshTriangleIndicesCountRequiredForComplexGeometry and linePositionsCountRequiredForComplexGeometry to return LargeMeshesRenderingLayer.
    /// You can override this method to override the default behavior to define what rendering layer should be set on any change.
    /// For example, the derived class can have additional properties that should also be checked when creating new rendering layer.
    /// </summary>
    /// <param name="material"></param>
    /// <param name="mesh"></param>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    protected virtual RenderingLayer? GetRenderingLayer(Material? material, Mesh? mesh)
    {
        // A node outside a scene has no scene layers to choose from.
        if (this.Scene is null)
            return null;

        RenderingLayer? renderingLayer;

        // A custom layer takes precedence over anything the material or mesh would select.
        if (CustomRenderingLayer != null)
        {
            renderingLayer = CustomRenderingLayer;
        }
        else if (material is not null)
        {
            renderingLayer = null;
            
            // Transparency is checked before the effect type, so a transparent material always
            // uses the transparent layer whatever the mesh size.
            if (material is ITransparentMaterial { HasTransparency: true })
            {
                renderingLayer = this.Scene.TransparentRenderingLayer;
            }
            else
            {
                var effectType = material.Effect?.GetType();

                // Exact type comparison, so an effect derived from StandardEffect or
                // ThickLineEffect falls through to the last branch.
                if (effectType == typeof(StandardEffect))
                {
                    if (mesh != null && mesh.IndexCount >= EngineRuntimeOptions.MeshTriangleIndicesCountRequiredForComplexGeometry)
                        renderingLayer = this.Scene.ComplexGeometryRenderingLayer;
                    else
                        renderingLayer = this.Scene.StandardGeometryRenderingLayer;
                }
                else if (effectType == typeof(ThickLineEffect))
                {
                    // Lines are measured by vertex count, whereas triangle meshes are measured by
                    // index count.
                    if (mesh != null && mesh.VertexCount >= EngineRuntimeOptions.LinePositionsCountRequiredForComplexGeometry)
                        renderingLayer = this.Scene.ComplexGeometryRenderingLayer;
                    else
                        renderingLayer = this.Scene.LineGeometryRenderingLayer;
                }
                else
                {
                    if (mesh != null && mesh.IndexCount >= EngineRuntimeOptions.MeshTriangleIndicesCountRequiredForComplexGeometry)
                        renderingLayer = this.Scene.ComplexGeometryRenderingLayer;

                    if (renderingLayer is null)
                        renderingLayer = this.Scene.OtherGeometryRenderingLayer;
                }
            }
        }
        else
        {
            // Without a material no layer is chosen, even when a mesh is present.
            renderingLayer = null;
        }

        return renderingLayer;
    }

    /// <summary>
    /// Call GetCenterPosition of the Mesh and project the mesh's center position with the LocalToWorldTransformation.
    /// If there is no Mesh, position of this node is returned. If there is no parent node, the node's LocalMatrix --> LocalToWorldMatrix is used instead of the parent's chain-matrix.
    /// </summary>
    /// <param name="applyTransformation">If true (default) this node's transformation will be applied to the center position.</param>
    /// <returns></returns>
    public abstract Vector3 GetCenterPosition(bool applyTransformation = true, bool updateIfDirty = true);
}
