/*
 * Immutable records carry pendant-template check results and inputs. An issue holds its message
 * plus optional position, radius, subject and area. A device knows its build volume and whether a
 * size fits. Glyph problems and text outlines are grouped into one text input.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.HolidayPendant;

public sealed record HolidayPendantIssue(
    string Level,
    string Proto,
    string Code,
    string Message,
    string Field,
    string Tab,
    string Group,
    string Dependency = "",
    string? Proc = null,
    bool Dormant = false,
    bool Fixture = false)
{
    public (double X, double Y)? At { get; init; }
    public double? Radius { get; init; }
    public string? Subject { get; init; }
    public double? Area { get; init; }

    public string Head => HolidayPendantParameterResolver.Head(Message);
}

public sealed record HolidayPendantDevice(string Name, double X, double Y, double Z)
{
    public static HolidayPendantDevice Default { get; } = new(
        HolidayPendantParameterResolver.Phrase(
            "device.name",
            new object[] { "100", "100", "100" }),
        100,
        100,
        100);

    /// <summary>
    /// The "R" format round-trips each double, so devices differing only in a tiny fraction still
    /// get distinct keys.
    /// </summary>
    public string Key => $"{Name}|{X:R}|{Y:R}|{Z:R}";

    /// <summary>
    /// Needs at least three entries. Height must fit Z, and the footprint may fit either way round,
    /// within 1e-9. Example: size (120, 80, 50) on X=100, Y=150, Z=100 fails unrotated but passes
    /// swapped.
    /// </summary>
    public bool Fits(IReadOnlyList<double> size)
        => size.Count >= 3
           && size[2] <= Z + 1e-9
           && ((size[0] <= X + 1e-9 && size[1] <= Y + 1e-9)
               || (size[0] <= Y + 1e-9 && size[1] <= X + 1e-9));
}

public sealed record HolidayPendantGlyphProblem(string Character, string Kind, string? Class = null, string? Detail = null);

public sealed record HolidayPendantTextInput(
    TemplateTextOutline Main,
    IReadOnlyList<TemplateTextOutline> References,
    IReadOnlyList<HolidayPendantGlyphProblem> Problems,
    bool FromSnapshot,
    string FontName);
