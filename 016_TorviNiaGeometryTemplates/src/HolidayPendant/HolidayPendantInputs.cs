using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// <summary>
/// Inputs for building a holiday pendant: the parsed parameter values, the raw parameter strings,
/// the SVG source supplied by the host, the optional text input and an optional mould fixture.
/// </summary>
public sealed record HolidayPendantInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null,
    string? SvgSource = null,
    HolidayPendantTextInput? Text = null,
    HolidayPendantFixture? Fixture = null);
