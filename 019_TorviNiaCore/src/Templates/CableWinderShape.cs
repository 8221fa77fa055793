/*
 * Holds the state of a cable winder shape: a style, numeric dimensions, a vertex loop, named edge
 * sites and a list of issues. Only Style is fixed at construction, so code that builds the shape
 * fills the numbers, Loop, Sites and Issues in place.
 */
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public sealed record CableWinderVertex(CadVector2 P, double R, string Feature, string? Site = null) {
	/// <summary>
	/// Defaults to positive infinity, so a vertex built without this value carries no finite bound.
	/// </summary>
	public double Lim { get; init; } = double.PositiveInfinity;

	public string? Cell { get; init; }
}

public sealed record CableWinderSite(string Id, CadVector2 P0, CadVector2 P1, double Length,
	CadVector2 Direction, CadVector2 Inward, CadVector2 Mid, CadVector2 Axis, string Feature);

public sealed record CableWinderShapeIssue(string Code, string Field, string Message, IReadOnlyList<string>? Also = null);

public sealed class CableWinderShape {
	public required string Style { get; init; }
	/// <summary>
	/// Recomputed on every read; any style that IsFlat does not accept, including unknown ones,
	/// reports as spool.
	/// </summary>
	public string Kind => CableWinderTemplateDefinition.IsFlat(Style) ? "flat" : "spool";
	public List<CableWinderShapeIssue> Issues { get; } = new();
	public double T { get; set; }
	public double[] Envelope { get; set; } = new double[3];
	public string Order { get; set; } = "XY";
	public List<CableWinderVertex>? Loop { get; set; }
	public double A2 { get; set; }
	public double E2 { get; set; }
	public double W2 { get; set; }
	public double Xi { get; set; }
	public double Rw { get; set; }
	public double Rr { get; set; }
	public double Le { get; set; }
	public double L { get; set; }
	public double We { get; set; }
	public double Ww { get; set; }
	public double B2 { get; set; }
	public double Nh { get; set; }
	public double Nd { get; set; }
	public double Rf { get; set; }
	public double Lb { get; set; }
	public double Wd { get; set; }
	public double H2 { get; set; }
	public double Rt { get; set; }
	public double Lr { get; set; }
	public double Ls { get; set; }
	public double Wa { get; set; }
	public double FlangeR { get; set; }
	public double DrumR { get; set; }
	public double Win { get; set; }
	public double Tf { get; set; }
	public double FlangeRound { get; set; }
	/// <summary>
	/// Ordinal keys are case-sensitive, so ids that differ only in case are separate entries.
	/// </summary>
	public Dictionary<string, CableWinderSite> Sites { get; } = new(StringComparer.Ordinal);

	/// <summary>
	/// Builds a new list on each read, or an empty one when Loop is null, so later edits to Loop do
	/// not show in a list already taken.
	/// </summary>
	public IReadOnlyList<CadVector2> LoopPoints => Loop is null ? [] : [.. Loop.Select(v => v.P)];
}
