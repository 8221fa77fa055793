using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

/// <summary>
/// What «Изменить фасон» will do to a finished draft, before it is done
/// (РТМ §2.4 step 1.3) — the conversational answer to «what will change?»:
/// the same detector-backed add/retire/keep partition as
/// <see cref="SoapDishParameterResolver.Restyle"/>, but read off the
/// CURRENT values toward a proposed style, while nothing is lost yet:
/// which groups come in or go out, what stays whole because the style
/// wants it, the part of the envelope that moves, and whether the result
/// will check out.
/// </summary>
public sealed record SoapDishStyleChange(
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    string From,
    string To,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Retired,
    IReadOnlyList<string> Kept,
    IReadOnlyList<string> DormantGroups,
    bool ResultValid,
    double[]? EnvelopeBefore,
    double[]? EnvelopeAfter,
    IReadOnlyList<TemplateValidationIssue> FirstIssues);

/// <summary>
/// Partial basis drafts for switchable soap-dish ring layers, with the
/// outcome code and its arguments phrased as a message.
/// </summary>
public sealed record SoapDishBasisChange(
    bool Ok,
    IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    string Code,
    IReadOnlyList<string> Args)
{
    /// <summary>
    /// An empty Code means no outcome to report, so the message is empty and Phrase is never
    /// called; any other code is phrased with its arguments in order.
    /// </summary>
    public string Message => Code.Length == 0
        ? ""
        : SoapDishParameterResolver.Phrase(Code, Args.ToArray());
}

/// <summary>
/// Two members of a ring crowding each other; <see cref="Side"/> tells
/// which ring the crowding belongs to.
/// </summary>
public sealed record SoapDishRingGap(char Side, double A, double B);

/// <summary>
/// One filled region of a ring: an outer boundary plus any number of holes cut out of it, each hole
/// its own list of points.
/// </summary>
public sealed record SoapDishRingPolygon(
    IReadOnlyList<CadVector2> Outer,
    IReadOnlyList<IReadOnlyList<CadVector2>> Holes);

/// <summary>
/// A ring's shape twice over: as polygons with holes, and as loose point arrays in Pieces, kept
/// side by side in one record.
/// </summary>
public sealed record SoapDishRing(
    IReadOnlyList<SoapDishRingPolygon> Polygons,
    IReadOnlyList<CadVector2[]> Pieces);

/// <summary>
/// The ring a part was built from: half width <see cref="Hw"/>, half depth <see cref="Hd"/>,
/// corner radius <see cref="R"/>, wall thickness <see cref="T"/> and the gaps left open in it.
/// </summary>
public sealed record SoapDishRingSpec(double Hw, double Hd, double R, double T, IReadOnlyList<SoapDishRingGap> Gaps);
