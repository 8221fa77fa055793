using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PictureFrame;

/// <summary>
/// One resolved source group (<c>pm</c> / <c>sv</c> / <c>hw</c> / <c>ws</c>).
/// <c>Ok</c> is the group’s presence verdict (<see cref="PictureFrameParameterResolver.SourceOk"/>).
/// Under an ok source some members may still be individually absent (their field
/// is in error) — those are in <c>Missing</c> and read as <c>null</c>.
/// </summary>
public sealed class PictureFrameRefGroup
{
    public required bool Use { get; init; }
    public required string Source { get; init; }
    public required bool Ok { get; init; }

    public required IReadOnlyDictionary<string, double?> Values { get; init; }
    public required IReadOnlyList<string> Missing { get; init; }

    /// <summary>Size deviation — <c>pm</c>/<c>ws</c> only; disabled group or field error ⇒ 0.</summary>
    public double Dev { get; init; }

    public double? this[string key] => Values.GetValueOrDefault(key);

    /// <summary>Every named member present.</summary>
    public bool All => Ok && Missing.Count == 0;
}

public sealed record PictureFrameDeskBump(bool Use, double? H, double? Y0, double? Y1)
{
    /// <summary><c>Use</c> and every dimension present, with <c>Y1</c> above <c>Y0</c>.</summary>
    public bool Ok => Use && H is { } h && Y0 is { } d0 && Y1 is { } d1 && d1 > d0 + PictureFrameReferences.Eps;
}

public sealed record PictureFrameCentre(bool Use, string Source, bool Ok, double Y, double Z);

/// <summary>
/// The effective reference set, resolved from the raw template values, with
/// fields in error treated as absent.
/// </summary>
public sealed class PictureFrameReferences
{
    /// <summary>Numeric slack / degeneracy gate.</summary>
    public const double Eps = 1e-7;

    public required PictureFrameRefGroup Pm { get; init; }
    public required PictureFrameRefGroup Sv { get; init; }
    public required PictureFrameRefGroup Hw { get; init; }
    public required PictureFrameRefGroup Ws { get; init; }
    public required bool Wall { get; init; }
    public required PictureFrameDeskBump Desk { get; init; }
    public required PictureFrameCentre Centre { get; init; }

    public static PictureFrameReferences From(
        IReadOnlyDictionary<string, TemplateParameterValue> p,
        IReadOnlySet<string> fieldErrors)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(fieldErrors);
        var c = PictureFrameParameterResolver.CentreKnown(p) && Known("cg.y") && Known("cg.z");

        PictureFrameRefGroup G(string g, params string[] keys) =>
            new()
            {
                Use = PictureFrameParameterResolver.On(p, $"{g}.use"),
                Source = p.GetValueOrDefault($"{g}.src") is TemplateEnumValue e ? e.Value : "unrec",
                Ok = PictureFrameParameterResolver.SourceOk(p, g),
                Values = keys.ToDictionary(k => k, k => Known($"{g}.{k}") && PictureFrameParameterResolver.SourceOk(p, g) ? PictureFrameParameterResolver.N(p, $"{g}.{k}") : (double?)null, StringComparer.Ordinal),
                Missing = PictureFrameParameterResolver.SourceOk(p, g) ? keys.Where(k => !Known($"{g}.{k}")).ToArray() : keys,
                Dev = g is "pm" or "ws" && PictureFrameParameterResolver.On(p, $"{g}.use") && Known($"{g}.e") ? PictureFrameParameterResolver.N(p, $"{g}.e") : 0,
            };
        double? Num(string k) => Known(k) ? PictureFrameParameterResolver.N(p, k) : null;
        return new()
        {
            Pm = G("pm", "w", "h", "t"),
            Sv = G("sv", "w", "h", "t"),
            Hw = G("hw", "sd", "hD", "hH", "L", "nA", "nE", "nM", "td"),
            Ws = G("ws", "sd", "hD", "hH", "Lu", "sx"),
            Wall = p.GetValueOrDefault("wall.use") is not TemplateBooleanValue { Value: false },
            Desk = new PictureFrameDeskBump(PictureFrameParameterResolver.On(p, "dk.use"), Num("dk.h"), Num(""), Num("")),
            Centre = new PictureFrameCentre(PictureFrameParameterResolver.On(p, "cg.use"), p.GetValueOrDefault("cg.src") is TemplateEnumValue s ? s.Value : "unrec", c, c ? PictureFrameParameterResolver.N(p, "cg.y") : 0, c ? PictureFrameParameterResolver.N(p, "cg.z") : 0),
        };

        bool Known(string k)
            => PictureFrameParameterResolver.Known(p, k) && !fieldErrors.Contains(k);
    }
}
