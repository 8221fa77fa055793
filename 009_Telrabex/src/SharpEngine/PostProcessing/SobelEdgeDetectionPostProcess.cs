/*
 * Detects the edges of objects in the rendered image with the Sobel edge detection fragment
 * shader, passing its settings to the shader as push constants. Each property setter stores its
 * new value and flags the scene view with PostProcessChanged. When SceneView is null, the value is
 * stored and nothing is notified. When the pipeline is bound, CustomBindAction packs all five
 * settings into 14 floats, the count that GetFragmentPushConstantsSize reports.
 */
using System.Numerics;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Common;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// A subclass of <see cref="SimpleFragmentShaderPostProcess"/> that uses the SobelEdgeDetection.glsl shader
/// to render the edges of objects in the rendered image.
/// </summary>
public class SobelEdgeDetectionPostProcess : SimpleFragmentShaderPostProcess
{
    private Vector4 _colorFactors = new Vector4(0.25f, 0.25f, 0.25f, 0.25f);
    private Color4 _edgeColor = Color4.Black;
    private Color4 _nonEdgeColor = Color4.White;
    private float _edgeThreshold = 0.05f;
    private bool _addEdgeToCurrentColor = false;

    public Vector4 ColorFactors
    {
        get { return _colorFactors; }
        set
        {
            // An equal value returns early, so setting the same value again raises no change
            // notification; the other setters follow the same pattern.
            if (_colorFactors == value)
                return;

            _colorFactors = value;
            SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }

    public Color4 EdgeColor
    {
        get { return _edgeColor; }
        set
        {
            if (_edgeColor == value)
                return;

            _edgeColor = value;
            SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }

    public Color4 NonEdgeColor
    {
        get { return _nonEdgeColor; }
        set
        {
            if (_nonEdgeColor == value)
                return;

            _nonEdgeColor = value;
            SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }

    public float EdgeThreshold
    {
        get { return _edgeThreshold; }
        set
        {
            if (_edgeThreshold == value)
                return;

            _edgeThreshold = value;
            SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }

    public bool AddEdgeToCurrentColor
    {
        get { return _addEdgeToCurrentColor; }
        set
        {
            if (_addEdgeToCurrentColor == value)
                return;

            _addEdgeToCurrentColor = value;
            SceneView?.NotifyChange(SceneViewDirtyFlags.PostProcessChanged);
        }
    }

    /// <summary>
    /// Passes the shader resource and the display name; the entry point stays at the default main.
    /// </summary>
    public SobelEdgeDetectionPostProcess() : base("Telrabex.SharpEngine/SobelEdgeDetection.glsl", "SobelEdgeDetectionPostProcess")
    {
    }

    /// <summary>
    /// 14 floats of 4 bytes each give 56 bytes, which must equal the size pushed in
    /// CustomBindAction.
    /// </summary>
    protected override int GetFragmentPushConstantsSize()
    {
        // 14 floats/uints
        return 14 * sizeof(float);
    }

    protected unsafe override void CustomBindAction(RenderingContext renderingContext, CommandBuffer commandBuffer, PipelineLayout pipelineLayout)
    {
        // Layout: indices 0-3 hold the color factors, 4-7 the edge color RGBA, 8-11 the non-edge
        // color RGBA, 12 the threshold and 13 the add-edge flag; this order must match the
        // shader's push constant block.
        var pushConstants = stackalloc float[14];

        pushConstants[0] = _colorFactors.X;
        pushConstants[1] = _colorFactors.Y;
        pushConstants[2] = _colorFactors.Z;
        pushConstants[3] = _colorFactors.W;

        pushConstants[4] = _edgeColor.Red;
        pushConstants[5] = _edgeColor.Green;
        pushConstants[6] = _edgeColor.Blue;
        pushConstants[7] = _edgeColor.Alpha;

        pushConstants[8]  = _nonEdgeColor.Red;
        pushConstants[9]  = _nonEdgeColor.Green;
        pushConstants[10] = _nonEdgeColor.Blue;
        pushConstants[11] = _nonEdgeColor.Alpha;

        pushConstants[12] = _edgeThreshold;
        
        // Stored as a float, so the shader receives 1.0 or 0.0.
        pushConstants[13] = _addEdgeToCurrentColor ? 1 : 0; // bool expressed as 1 or 0
        
        // Pushes the 56 bytes at offset 0 to the fragment stage only, so the pipeline layout must
        // declare a fragment push constant range that covers them.
        renderingContext.GpuDevice.Vk.CmdPushConstants(commandBuffer, pipelineLayout, ShaderStageFlags.Fragment, 0, (uint)(14 * sizeof(float)), pushConstants);
    }
}
