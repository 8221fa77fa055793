using Telrabex.SharpEngine.Effects;
using Telrabex.SharpEngine.Resources;

namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>
/// BlackAndWhitePostProcess is a post process that makes the rendered image gray (convert the color image to black and white).
/// </summary>
public class BlackAndWhitePostProcess : SimpleFragmentShaderPostProcess
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BlackAndWhitePostProcess"/> class.
    /// </summary>
    public BlackAndWhitePostProcess() : base(SimpleFragmentShaderPostProcessEffect.EffectName, StandardFragmentResources.rs000001226)
    {
    }
}
