/*
 * Record of one item's proposed change; Text renders its numbers as the fix.lineThin.ask phrase.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.Stencil;
public sealed record StencilFixAsk(
        string ItemId, double From, double? To, double? Global,
        double? SourceWidth, double AreaBefore, double AreaAfter,
        double? VolumeBefore, double? VolumeAfter)
{
    /// <summary>
    /// Target falls back from To to Global, then NaN; missing volumes become NaN; source width
    /// defaults to From.
    /// </summary>
    public string Text => StencilParameterResolver.Phrase("fix.lineThin.ask",
        StencilParameterResolver.R(From), StencilParameterResolver.R(To ?? Global ?? double.NaN),
        StencilParameterResolver.R(AreaBefore), StencilParameterResolver.R(AreaAfter),
        StencilParameterResolver.R(VolumeBefore ?? double.NaN), StencilParameterResolver.R(VolumeAfter ?? double.NaN),
        StencilParameterResolver.R(SourceWidth ?? From));
}
