using System.Collections.Generic;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>
/// One fix for a cookie cutter template. It carries the parameter set, the verification text,
/// the ask, and the envelope before and after the change.
/// </summary>
public sealed record CookieCutterFix(
    string Label,
    IReadOnlyDictionary<string, TemplateParameterValue> Set,
    string Verify,
    int Rest,
    CookieCutterFixAsk Ask,
    IReadOnlyList<double> EnvelopeBefore,
    IReadOnlyList<double> EnvelopeAfter);
