/*
 * Carries the resolved parameter values for generation, plus optional raw strings, text input,
 * asset store and rule, all fixed once built.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.CookieCutter;

/// <summary>Resolved user input for the generation step.</summary>
public sealed record CookieCutterInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null,
    CookieCutterTextInput? Text = null)
{
    public CookieCutterAssetStore? Store { get; init; }
    public int? Rule { get; init; }
}
