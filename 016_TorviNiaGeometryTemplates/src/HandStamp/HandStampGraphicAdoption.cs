using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>
/// The station's adoption result. On failure it carries NO items and its own diagnostics
/// (<see cref="Ok"/> is the shape discriminator).
/// </summary>
/// <param name="Ok"><c>true</c> when <see cref="Items"/> were placed.</param>
/// <param name="Key">The adopted graphic's key.</param>
/// <param name="Namespace">The graphic's own <c>lib:&lt;key&gt;@1</c> identity.</param>
/// <param name="Items">The placed (and, when there is an allowed region, fitted) items; empty on failure.</param>
/// <param name="Scale">The fit scale; 0 on failure.</param>
/// <param name="Tolerance">The import tolerance the items were (or were to be) read at.</param>
/// <param name="Fitted"><c>true</c> when the scale reflects an allowed-region fit.</param>
/// <param name="Diagnostics">Every finding; never thrown.</param>
public sealed record HandStampGraphicAdoption(
    bool Ok, string Key, string Namespace,
    IReadOnlyList<CookieCutterItem> Items, double Scale, double Tolerance, bool Fitted,
    IReadOnlyList<HandStampDiagnostic> Diagnostics);
