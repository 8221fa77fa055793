/*
 * Carries the command buffer, source image view and size, render pass and render area that a
 * post-process step works with, together with the general rendering context.
 */
using Telrabex.SharpEngine.Core;
using Telrabex.Vulkan;

namespace Telrabex.SharpEngine.Common;

public class PostProcessRenderingContext
{
    public RenderingContext RenderingContext { get; set; }
    public CommandBuffer PostProcessCommandBuffer { get; set; }
    public ImageView SourceImageView { get; set; }
    public IntSize SourceImageSize { get; set; }
    public GpuRenderPass GpuRenderPass { get; set; }
    public Rect2D RenderArea { get; set; }
}
