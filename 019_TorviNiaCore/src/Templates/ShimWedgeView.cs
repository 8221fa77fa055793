using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Models;
namespace TorviNia.Core.Templates;
/// <summary>
/// One numbered dimension and the points that define it, in list order.
/// </summary>
public sealed record ShimWedgeDimension(int Dim, IReadOnlyList<CadVector2> Points);
/// <summary>What a replaced value changes here — including the empty answer, so one call is all the card pays.</summary>
public sealed record ShimWedgeBasisChange(
    bool Ok, IReadOnlyDictionary<string, TemplateParameterValue> Changes,
    string Code, IReadOnlyList<string> Args,
    bool ChangesGeometry = false, bool Converts = false, bool InvalidFrom = false,
    IReadOnlyList<(string Code, IReadOnlyList<string> Args)> Extra = null)
{
    /// <summary>One message or none, whichever came — the shape every two-step verb was rebuilding inline.</summary>
    public string Message => Code.Length != 0
        ? ShimWedgeParameterResolver.Phrase(Code, Args.ToArray<object>()) : "";
}
/// <summary>
/// Preview of switching style From→To without committing it; before/after fields let the card show
/// envelope, shape and groove-count differences side by side.
/// </summary>
public sealed record ShimWedgeStyleChange(
    IReadOnlyDictionary<string, TemplateParameterValue> Draft,
    string From, string To, string BaseFrom, string BaseTo,
    bool ResultValid,
    double[] EnvelopeBefore, double[] EnvelopeAfter,
    string ShapeBefore, string ShapeAfter,
    int GroovesBefore, int GroovesAfter,
    IReadOnlyList<TemplateValidationIssue> FirstIssues,
    IReadOnlyList<string> DormantPending)
{
    /// <summary>
    /// Height changes only when the switch crosses between wedge and non-wedge, judged on each
    /// style with its own base.
    /// </summary>
    public bool HeightChanges =>
        ShimWedgeTemplateDefinition.IsWedge(From, BaseFrom) != ShimWedgeTemplateDefinition.IsWedge(To, BaseTo);
    /// <summary>
    /// Only S03 carries a groove, so staying on S03 neither enters nor leaves it.
    /// </summary>
    public bool EntersGroove => To == "S03" && From != "S03";
    public bool LeavesGroove => From == "S03" && To != "S03";
}
