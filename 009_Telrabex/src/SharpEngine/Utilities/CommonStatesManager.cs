using System;
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Utilities;

/// <summary>
/// CommonStatesManager contains definitions of many common states used to set the graphics pipeline states.
/// </summary>
public class CommonStatesManager
{
    /// <summary>
    /// PipelineRasterizationStateCreateInfo that will hide counter-clockwise faces.
    /// </summary>
    public static PipelineRasterizationStateCreateInfo CullCounterClockwise => GetRasterizationStateCreateInfo(CullModeFlags.Back, FrontFace.Clockwise, PolygonMode.Fill, false);

    /// <summary>
    /// PipelineRasterizationStateCreateInfo that will hide clockwise faces.
    /// </summary>
    public static PipelineRasterizationStateCreateInfo CullClockwise => GetRasterizationStateCreateInfo(CullModeFlags.Back, FrontFace.CounterClockwise, PolygonMode.Fill, false);

    /// <summary>
    /// PipelineRasterizationStateCreateInfo that will show clockwise and counter-clockwise faces.
    /// </summary>
    public static PipelineRasterizationStateCreateInfo CullNone => GetRasterizationStateCreateInfo(CullModeFlags.None, FrontFace.CounterClockwise, PolygonMode.Fill, false);

    /// <summary>
    /// PipelineRasterizationStateCreateInfo that will show clockwise and counter-clockwise faces in wireframe mode.
    /// </summary>
    public static PipelineRasterizationStateCreateInfo WireframeCullNone => GetRasterizationStateCreateInfo(CullModeFlags.None, FrontFace.CounterClockwise, PolygonMode.Line, false);

    /// <summary>
    /// Returns PipelineRasterizationStateCreateInfo that is based on the specified values.
    /// </summary>
    /// <param name="cullMode">CullModeFlags value.</param>
    /// <param name="frontFace">FrontFace value.</param>
    /// <param name="polygonMode">PolygonMode value. The default is Fill.</param>
    /// <param name="depthClampEnable">Set to true to clamp the depth of the fragment so that to near or far clip plane is not used.</param>
    public static PipelineRasterizationStateCreateInfo GetRasterizationStateCreateInfo(CullModeFlags cullMode, FrontFace frontFace, PolygonMode polygonMode = PolygonMode.Fill, bool depthClampEnable = false)
    {
        // Each property above calls this on every access, so each caller gets a new value and
        // changing it leaves later reads unaffected. DepthClampEnable set to true is only valid
        // when the device has the depthClamp feature enabled. PolygonMode.Line, used by
        // WireframeCullNone, needs the fillModeNonSolid feature. With CullModeFlags.Back, a
        // Clockwise front face culls counter-clockwise triangles, and a CounterClockwise front
        // face culls clockwise ones.
        var result = new PipelineRasterizationStateCreateInfo
        {
            SType = StructureType.PipelineRasterizationStateCreateInfo,
            DepthClampEnable = depthClampEnable,
            PolygonMode = polygonMode,
            CullMode = cullMode,
            FrontFace = frontFace,
            LineWidth = 1, // for non-line states, lineWidth must be 1.0f
        };


        return result;
    }


    // InputAssemblyState

    /// <summary>
    /// PipelineInputAssemblyStateCreateInfo for TriangleList topology.
    /// </summary>
    public static PipelineInputAssemblyStateCreateInfo TriangleListInputAssemblyState => GetInputAssemblyStateCreateInfo(PrimitiveTopology.TriangleList);

    /// <summary>
    /// PipelineInputAssemblyStateCreateInfo for TriangleStrip topology.
    /// </summary>
    public static PipelineInputAssemblyStateCreateInfo TriangleStripInputAssemblyState => GetInputAssemblyStateCreateInfo(PrimitiveTopology.TriangleStrip);

    /// <summary>
    /// PipelineInputAssemblyStateCreateInfo for LineList topology.
    /// </summary>
    public static PipelineInputAssemblyStateCreateInfo LineListInputAssemblyState => GetInputAssemblyStateCreateInfo(PrimitiveTopology.LineList);

    /// <summary>
    /// PipelineInputAssemblyStateCreateInfo for LineStrip topology.
    /// </summary>
    public static PipelineInputAssemblyStateCreateInfo LineStripInputAssemblyState => GetInputAssemblyStateCreateInfo(PrimitiveTopology.LineStrip);


    /// <summary>
    /// Returns PipelineInputAssemblyStateCreateInfo for the specified primitiveTopology.
    /// </summary>
    /// <param name="primitiveTopology">primitive topology</param>
    /// <returns>PipelineInputAssemblyStateCreateInfo</returns>
    public static PipelineInputAssemblyStateCreateInfo GetInputAssemblyStateCreateInfo(PrimitiveTopology primitiveTopology)
    {
        // Only SType and Topology are set, and every other member keeps its default. For N
        // triangles, TriangleList needs 3N vertices and TriangleStrip needs N + 2.
        var result = new PipelineInputAssemblyStateCreateInfo
        {
            SType = StructureType.PipelineInputAssemblyStateCreateInfo,
            Topology = primitiveTopology
        };

        return result;
    }


    // PipelineColorBlendAttachmentState

    /// <summary>
    /// PipelineColorBlendAttachmentState configured for opaque piplines for 8 bits per color pixel attachments.
    /// </summary>
    public static PipelineColorBlendAttachmentState OpaqueAttachmentState => GetColorBlendAttachmentState(BlendFactor.One, BlendFactor.Zero);

    /// <summary>
    /// PipelineColorBlendAttachmentState configured for premultiplied alpha blend state for 8 bits per color pixel attachments.
    /// </summary>
    public static PipelineColorBlendAttachmentState PremultipliedAlphaBlendAttachmentState => GetColorBlendAttachmentState(BlendFactor.One, BlendFactor.OneMinusSrcAlpha);

    /// <summary>
    /// Color uses straight alpha: src * srcAlpha + dst * (1 - srcAlpha). Alpha adds both sides at
    /// factor One, so src alpha 0.25 over dst alpha 1 gives 1.25, which an 8-bit normalized
    /// attachment stores as 1. Attachment states have no SType member, unlike the create-info
    /// structures here.
    /// </summary>
    public static PipelineColorBlendAttachmentState NonPremultipliedAlphaBlendAttachmentState => new PipelineColorBlendAttachmentState()
    {
        BlendEnable = true,
        ColorBlendOp = BlendOp.Add,     // ColorBlendFunction in DX, see https://learn.microsoft.com/en-us/windows/win32/api/d3d11/ne-d3d11-d3d11_blend_op
        DstColorBlendFactor = BlendFactor.OneMinusSrcAlpha, // ColorDestinationBlend in DX, https://learn.microsoft.com/en-us/windows/win32/direct3d11/d3d10-graphics-programming-guide-output-merger-stage-blending
        SrcColorBlendFactor = BlendFactor.SrcAlpha, //ColorSourceBlend in DX
        SrcAlphaBlendFactor = BlendFactor.One, //AlphaSourceBlend in DX
        DstAlphaBlendFactor = BlendFactor.One,  //AlphaDestinationBlend in DX
        AlphaBlendOp = BlendOp.Add,     // AlphaBlendFunction in DX, see https://learn.microsoft.com/en-us/windows/win32/direct3d11/d3d10-graphics-programming-guide-resources-blend-state
        ColorWriteMask = ColorComponentFlags.R |
                         ColorComponentFlags.G |
                         ColorComponentFlags.B |
                         ColorComponentFlags.A
    };

    /// <summary>
    /// Returns PipelineColorBlendAttachmentState with the specified sourceBlend and destinationBlend blend factors for 8 bits per color pixel attachments.
    /// </summary>
    /// <param name="sourceBlend">source blend factor</param>
    /// <param name="destinationBlend">destination blend factor</param>
    /// <returns>PipelineColorBlendAttachmentState</returns>
    public static PipelineColorBlendAttachmentState GetColorBlendAttachmentState(BlendFactor sourceBlend, BlendFactor destinationBlend)
    {
        // Blending is off only for the One/Zero pair, since src * 1 + dst * 0 already writes the
        // source unchanged, and OpaqueAttachmentState relies on this. The alpha factors stay
        // One/One whatever the arguments, so the alpha result is srcAlpha + dstAlpha. For example,
        // premultiplied src (0.5, 0, 0, 0.5) over dst (0, 0, 1, 1) gives color (0.5, 0, 0.5).
        var result = new PipelineColorBlendAttachmentState()
        {
            BlendEnable = (sourceBlend != BlendFactor.One || destinationBlend != BlendFactor.Zero),
            ColorBlendOp = BlendOp.Add,
            SrcColorBlendFactor = sourceBlend,
            DstColorBlendFactor = destinationBlend,
            SrcAlphaBlendFactor = BlendFactor.One,
            DstAlphaBlendFactor = BlendFactor.One,
            AlphaBlendOp = BlendOp.Add,
            ColorWriteMask = ColorComponentFlags.R |
                             ColorComponentFlags.G |
                             ColorComponentFlags.B |
                             ColorComponentFlags.A
        };

        return result;
    }


    // DepthStencilState

    /// <summary>
    /// PipelineDepthStencilStateCreateInfo that has DepthRead and DepthWrite enabled and CompareOp compare functions is set to LessOrEqual.
    /// </summary>
    public static PipelineDepthStencilStateCreateInfo DepthReadWrite => GetDepthStencilStateCreateInfo(true, true);

    /// <summary>
    /// PipelineDepthStencilStateCreateInfo that has DepthRead and DepthWrite disabled and CompareOp compare functions is set to LessOrEqual.
    /// </summary>
    public static PipelineDepthStencilStateCreateInfo DepthNone => GetDepthStencilStateCreateInfo(false, false);

    /// <summary>
    /// PipelineDepthStencilStateCreateInfo that has DepthRead enabled, DepthWrite is disabled and CompareOp compare functions is set to LessOrEqual.
    /// </summary>
    public static PipelineDepthStencilStateCreateInfo DepthRead => GetDepthStencilStateCreateInfo(true, false);

    /// <summary>
    /// PipelineDepthStencilStateCreateInfo that has DepthRead set to true, DepthWrite set to false and CompareOp set to Greater.
    /// Geometry will only be rendered when it is hidden behind some other geometry.
    /// </summary>
    public static PipelineDepthStencilStateCreateInfo RenderOnlyHiddenObjects => new PipelineDepthStencilStateCreateInfo()
    {
        SType = StructureType.PipelineDepthStencilStateCreateInfo,
        DepthTestEnable = true,
        DepthWriteEnable = false, // does not have any effect in this case (at least not in Telrabex.SharpEngine implementation)
        DepthCompareOp = CompareOp.Greater,
        DepthBoundsTestEnable = false,
        Back = new StencilOpState
        {
            FailOp = StencilOp.Keep,
            PassOp = StencilOp.Keep,
            CompareOp = CompareOp.Always,
        },
        Front = new StencilOpState
        {
            FailOp = StencilOp.Keep,
            PassOp = StencilOp.Keep,
            CompareOp = CompareOp.Always,
        },
        StencilTestEnable = false
    };

    /// <summary>
    /// Returns PipelineDepthStencilStateCreateInfo that has the specified depth states
    /// </summary>
    /// <param name="enableDepthTest">Set to true to enable depth testing (the same as DepthRead)</param>
    /// <param name="enableDepthWrite">Set to true to enable writing to depth</param>
    public static PipelineDepthStencilStateCreateInfo GetDepthStencilStateCreateInfo(bool enableDepthTest = true, bool enableDepthWrite = true)
    {
        // With enableDepthTest false, Vulkan writes no depth either, so (false, true) behaves like
        // DepthNone. LessOrEqual lets a fragment at exactly the stored depth pass, so the same
        // geometry drawn in a later pass is not rejected. The stencil op states have no effect
        // while StencilTestEnable is false.
        var result = new PipelineDepthStencilStateCreateInfo
        {
            SType = StructureType.PipelineDepthStencilStateCreateInfo,
            DepthTestEnable = enableDepthTest,
            DepthWriteEnable = enableDepthWrite,
            DepthCompareOp = CompareOp.LessOrEqual, // which values are accepted
            DepthBoundsTestEnable = false, // This option is usually disabled. Depth bound testing allows the graphics card to discard fragments that fall outside of the specified depth range. 
            Back = new StencilOpState
            {
                FailOp = StencilOp.Keep,
                PassOp = StencilOp.Keep,
                CompareOp = CompareOp.Always,
            },
            Front = new StencilOpState
            {
                FailOp = StencilOp.Keep,
                PassOp = StencilOp.Keep,
                CompareOp = CompareOp.Always,
            },
            StencilTestEnable = false // only for very advanced scenarios
        };


        return result;
    }


    // TessellationState

    /// <summary>
    /// PipelineTessellationStateCreateInfo that does not do any tessellation - PatchControlPoints is set to 0
    /// </summary>
    public static PipelineTessellationStateCreateInfo NoTessellation => new PipelineTessellationStateCreateInfo
    {
        SType = StructureType.PipelineTessellationStateCreateInfo,
        Flags = 0,
        PatchControlPoints = 0
    };
}
