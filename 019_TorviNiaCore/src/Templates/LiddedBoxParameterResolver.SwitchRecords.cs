/*
 * Declares data records: coded switch lines with arguments, a switch pairing parameter values with
 * those lines, circles given by centre and radius, and support points.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class LiddedBoxParameterResolver
{
}

public sealed record LiddedBoxSwitchLine(string Code, IReadOnlyList<string> Args);

/// <summary>
/// The last three members default to null when a caller omits them.
/// </summary>
public sealed record LiddedBoxSwitch(
    Dictionary<string, TemplateParameterValue> Values,
    IReadOnlyList<LiddedBoxSwitchLine> Lines,
    IReadOnlyList<string>? NeedsShape = null,
    IReadOnlyList<string>? NeedsLid = null,
    string? Blocked = null);

public readonly record struct LiddedBoxCircle(double Cx, double Cy, double R);

public readonly record struct LiddedBoxSupport(bool Inside, double Area, CadVector2 At);
