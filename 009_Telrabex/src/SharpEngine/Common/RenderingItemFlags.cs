namespace Telrabex.SharpEngine.Common;

/// <summary>
/// Defines rendering item flags.
/// </summary>
/// <remarks>
/// The flags can be set by many classes to provide more control to the rendering flow.
/// </remarks>
[Flags]
public enum RenderingItemFlags
{
    /// <summary>
    /// No change - no flags are set
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Indicates whether the object is hidden (should not be rendered).
    /// </summary>
    IsHidden = 1 << 0,
    
    /// <summary>
    /// Indicates whether object's back face Material should be used instead of the Material.
    /// </summary>
    IsBackFaceMaterial = 1 << 1, // use BackFaceMaterial instead of Material

    /// <summary>
    /// Indicates that the effect has already set up the shadow rendering for this item.
    /// </summary>
    HasSetupEffectShadow = 1 << 2,

    /// <summary>
    /// Indicates that the default material descriptor sets are used instead of the item's own.
    /// </summary>
    UseDefaultMaterialDescriptorSets = 1 << 3,
    
    /// <summary>
    /// Indicates that the object's DrawCall contain its own Effect with its own PipelineLayout - the current PipelineLayout is not used (used by CanvasEffects)
    /// </summary>
    NonStandardPipelineLayout = 1 << 4, // 16

    /// <summary>
    /// Indicates that the object's DrawCall does not use Matrices descriptor sets - the matrices DescriptorSets does not need to be set up
    /// </summary>
    NoMatricesDescriptorSets = 1 << 5, // 32

    /// <summary>
    /// Indicates that the object's DrawCall does not use Material descriptor sets - the material DescriptorSets does not need to be set up
    /// </summary>
    NoMaterialDescriptorSets = 1 << 6, // 64

    /// <summary>
    /// Indicates that the object's DrawCall does not use any vertex buffer.
    /// </summary>
    NoVertexBuffer = 1 << 7, // 128
}
