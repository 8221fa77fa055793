/*
 * Immutable records group view data: brief text flagged for danger, a row bar spanning T0 to T1,
 * and glyphs with string-keyed outlines.
 */
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

internal sealed record NapkinRingBriefText(string Head, string Body, string Full, bool Danger);

internal readonly record struct NapkinRingBar(string Row, int Index, int Layer, double T0, double T1, bool Point);

internal sealed record NapkinRingTextBundle(HandStampTextGlyphs Name, IReadOnlyDictionary<string, TemplateTextOutline> Outlines);
