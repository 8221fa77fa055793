/*
 * Holds the state of one pattern coaster build. Values are required at initialisation, alongside
 * other settings, while most result properties have internal setters and so are filled in by code
 * in the same assembly after construction. Issues collect during that work, and only entries at
 * level "error" decide validity and feed validation output. CheckSummary and Facts are recomputed
 * by PatternCoasterStatusBuilder from this model on every read. A separate status object keeps
 * four ordinal-keyed string tables and fixed layer lists.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PatternCoaster;

public sealed class PatternCoasterModel
{
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }
    public IReadOnlyDictionary<string, string> Raw { get; init; }
    public PatternCoasterFixture Fixture { get; init; }
    public int Rule { get; init; } = 1;
    public PatternCoasterDevice Device { get; init; } = PatternCoasterDevice.Default;
    /// <summary>
    /// The property is get-only, but the list itself is mutable, so issues are added to this one
    /// instance.
    /// </summary>
    public List<PatternCoasterIssue> Issues { get; } = new();
    /// <summary>
    /// Validity depends only on Level matching "error" exactly, case-sensitive, so an empty issue
    /// list counts as valid.
    /// </summary>
    public bool IsValid => !Issues.Any(i => i.Level == "error");
    public IEnumerable<PatternCoasterIssue> Errors => Issues.Where(i => i.Level == "error");
    /// <summary>
    /// Every non-error level lands here, so Errors and Notes together split Issues with no overlap.
    /// </summary>
    public IEnumerable<PatternCoasterIssue> Notes => Issues.Where(i => i.Level != "error");
    public IReadOnlyList<TemplateValidationIssue> Validation
    {
        get
        {
            // A new list is built on each read, and notes are left out of it.
            var result = new List<TemplateValidationIssue>();
            // An error without a Field is reported under "b.D" instead of a null field name.
            result.AddRange(Errors.Select(i => new TemplateValidationIssue(i.Field ?? "b.D", i.Code, i.Message)));
            return result;
        }
    }
    /// <summary>
    /// Nothing is cached: each read calls the builder again, so the result follows later changes to
    /// the model.
    /// </summary>
    public string CheckSummary => PatternCoasterStatusBuilder.CheckSummary(this);
    public PatternCoasterRecordFacts Facts => PatternCoasterStatusBuilder.Facts(this, SvgSource);
    public bool GeometryFieldsBad { get; internal set; }
    public IReadOnlyList<string> ReferenceFieldsBad { get; internal set; } = Array.Empty<string>();
    public bool Drawable { get; internal set; }
    public PatternCoasterBody? Body { get; internal set; }
    public bool Border { get; internal set; }
    public double HostZ { get; internal set; }
    public double E { get; internal set; }
    public double Hh { get; internal set; }
    public (double X, double Y)? DotsMid { get; internal set; }
    public PatternCoasterSvgInfo? Svg { get; internal set; }
    public PatternCoasterFloor? Floor { get; internal set; }
    public double? RimLow { get; internal set; }
    public PatternCoasterRimCut? RimCut { get; internal set; }
    public string RimState { get; internal set; }
    /// <summary>
    /// Members holds only "body", so Member returns "body" for that role and null for any other
    /// string.
    /// </summary>
    public IReadOnlyList<string> Members { get; } = new[] { "body" };
    public string? Member(string role) => Members.Contains(role) ? role : null;
    /// <summary>
    /// Full has no storage of its own and always reads the current ZMax.
    /// </summary>
    public double Full => ZMax;
    public double ZMax { get; internal set; }
    public int Links { get; internal set; }
    public string Mode { get; internal set; } = "none";
    public IReadOnlyList<PatternCoasterItem> Items { get; internal set; } = Array.Empty<PatternCoasterItem>();
    public IReadOnlyList<PatternCoasterHostCheck> HostChecks { get; internal set; } = Array.Empty<PatternCoasterHostCheck>();
    public IReadOnlyList<PatternCoasterSlab> Slabs { get; internal set; } = Array.Empty<PatternCoasterSlab>();
    public IReadOnlyList<PatternCoasterComponent> Components { get; internal set; } = Array.Empty<PatternCoasterComponent>();
    /// <summary>
    /// Both size lists start as three zeros until a result is assigned.
    /// </summary>
    public IReadOnlyList<double> EnvelopeSize { get; internal set; } = new[] { 0.0, 0.0, 0.0 };
    public IReadOnlyList<double> OutputSize { get; internal set; } = new[] { 0.0, 0.0, 0.0 };
    public PlanterSolid? Solid { get; internal set; }
    public CadMeshData? Mesh { get; internal set; }
    public Templates.HolidayPendant.HolidayPendantMeshCheck? MeshCheck { get; internal set; }
    public string? Signature { get; internal set; }
    public string? SvgSource { get; init; }
    /// <summary>
    /// Placement starts as the identity pose, so it is not null before being set.
    /// </summary>
    public CadRigidPose Placement { get; internal set; } = CadRigidPose.Identity;
    public (CadVector3 Min, CadVector3 Max) MeshEnvelope { get; internal set; }
    public bool EnvelopeExact { get; internal set; }
    public bool Default90 { get; internal set; }
    public PatternCoasterStatus Status { get; } = new();
    public Dictionary<string, PatternCoasterEvidence> Evidence { get; } = new(StringComparer.Ordinal);
    public PatternCoasterCupResult? Cup { get; internal set; }
}

public sealed class PatternCoasterStatus
{
    /// <summary>
    /// All four tables compare keys ordinally, so "geom" and "Geom" are separate entries.
    /// </summary>
    public Dictionary<string, string> Value { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Word { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Why { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Lim { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Has checks only Value, so a key present only in Word, Why or Lim reports false.
    /// </summary>
    public bool Has(string key) => Value.ContainsKey(key);
    /// <summary>
    /// Both lists are static and shared by every status instance.
    /// </summary>
    public static IReadOnlyList<string> Layers { get; } = new[] { "geom", "struct", "fit", "sup", "path", "mfg", "real" };
    /// <summary>
    /// LineKeys is the first five entries of Layers, leaving out "mfg" and "real".
    /// </summary>
    public static IReadOnlyList<string> LineKeys { get; } = new[] { "geom", "struct", "fit", "sup", "path" };
}
