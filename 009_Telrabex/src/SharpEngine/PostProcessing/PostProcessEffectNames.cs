namespace Telrabex.SharpEngine.PostProcessing;

/// <summary>Name of the effect behind the simple fragment-shader post processes.</summary>
internal static class SimpleFragmentShaderPostProcessEffect
{
    public const string EffectName = "SimpleFragmentShaderPostProcessEffect";
}

/// <summary>Name of the effect behind <see cref="ColorOverlayPostProcess"/>.</summary>
internal static class ColorOverlayPostProcessEffect
{
    public const string EffectName = "ColorOverlayPostProcessEffect";
}

/// <summary>Name prefix of the effects behind <see cref="DownSamplePostProcess"/> (the filter size is appended).</summary>
internal static class DownSamplePostProcessEffect
{
    public const string EffectNamePrefix = "DownSamplePostProcessEffect_";
}
