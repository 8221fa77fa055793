using TorviNia.Core.Templates;
using static TorviNia.Core.Templates.HandStampParameterResolver;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// A non-blocking operation-line fix offer. <see cref="Set"/> holds the proposed parameter values;
/// the envelopes before and after are fact-only evidence for later audit.
/// </summary>
public sealed record HandStampFix(
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Set,
    string Verify,
    int Rest,
    HandStampFixAsk Ask,
    IReadOnlyList<double> EnvelopeBefore,
    IReadOnlyList<double> EnvelopeAfter);

/// <summary>
/// Facts for a single line width fix. Magnitudes stay raw facts; localization happens only
/// when <see cref="Text"/> requests the stable line phrase.
/// </summary>
public sealed record HandStampFixAsk(
    string ItemId, double From, double? To, double? Global, double? SourceWidth,
    double AreaBefore, double AreaAfter, double? VolumeBefore, double? VolumeAfter)
{
    /// <summary>
    /// Falls back from To to Global, and from SourceWidth to From, so the phrase always gets a
    /// value for each slot. A missing target, volume before or volume after reaches the phrase as
    /// NaN after rounding to three places, not as an empty slot.
    /// </summary>
    public string Text => Phrase(
        "fix.lineThin.ask",
        R(From, 3), R(To ?? Global ?? double.NaN, 3), R(AreaBefore, 3), R(AreaAfter, 3),
        R(VolumeBefore ?? double.NaN, 3), R(VolumeAfter ?? double.NaN, 3), R(SourceWidth ?? From, 3));
}
