/*
 * Holds the outcome of evaluating a bearing housing template: the inputs and spec it was built
 * from, check rows, per-role solids and envelopes, contact, hardware, path and tool results, and
 * the issues found. Most properties are init-only, while Status, FitFingerprint, InternalError and
 * PoseFingerprints have internal setters so code in the same assembly can fill them in after
 * construction. Values, Raw, Chain and RequiredMembers read straight through to Inputs and Spec,
 * which are required for that reason. The per-role helpers look results up by role key and return
 * null or default when a role has no entry.
 */
namespace TorviNia.Geometry.Templates.BearingHousing;

using TorviNia.Core.Models;
using TorviNia.Core.Templates;

public sealed class BearingHousingEvaluation
{
    public required BearingHousingInputs Inputs { get; init; }
    public IReadOnlyDictionary<string, TemplateParameterValue> Values => Inputs.Values;
    public IReadOnlyDictionary<string, string> Raw => Spec.Raw;
    public required BearingHousingSpec Spec { get; init; }
    public BearingHousingChain Chain => Spec.Chain;
    public int Rule { get; init; }
    /// <summary>
    /// Defaults to true, so an evaluation counts the rule as known unless the initializer sets this
    /// to false.
    /// </summary>
    public bool RuleKnown { get; init; } = true;
    public IReadOnlyList<BearingHousingCheckRow> Checks { get; init; } = Array.Empty<BearingHousingCheckRow>();
    public IReadOnlyList<BearingHousingCheckRow> SizeRows { get; init; } = Array.Empty<BearingHousingCheckRow>();
    public IReadOnlyList<string> RequiredMembers => Spec.Members;
    public IReadOnlyList<string> Members { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, BearingHousingMemberCells> Cells { get; init; } =
        new Dictionary<string, BearingHousingMemberCells>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, BearingHousingSolidResult> Solids { get; init; } =
        new Dictionary<string, BearingHousingSolidResult>(StringComparer.Ordinal);
    public IReadOnlyList<BearingHousingMemberEnvelope> MemberEnvelopes { get; init; } = Array.Empty<BearingHousingMemberEnvelope>();
    /// <summary>
    /// True when either the inputs or the raw spec is a fixture.
    /// </summary>
    public bool Fixture => Inputs.HasTestHooks || Spec.IsFixture;
    public IReadOnlyList<BearingHousingContactResult> Contact { get; init; } = Array.Empty<BearingHousingContactResult>();
    public bool Drawable { get; init; }
    /// <summary>The facts its records were judged by (member signatures, no errors); None when not drawable.</summary>
    public BearingHousingRecordFacts RecordFacts { get; init; } = BearingHousingRecordFacts.None;
    public BearingHousingProductEnvelope? Product { get; init; }
    public IReadOnlyList<BearingHousingHardwareItem> Hardware { get; init; } = Array.Empty<BearingHousingHardwareItem>();
    public IReadOnlyList<BearingHousingPathRow> Path { get; init; } = Array.Empty<BearingHousingPathRow>();
    public bool PathChecked { get; init; }
    public IReadOnlyList<BearingHousingToolResult> Tools { get; init; } = Array.Empty<BearingHousingToolResult>();
    public required BearingHousingJ03Result J03 { get; init; }
    public IReadOnlyDictionary<string, BearingHousingEvidence> Records { get; init; } =
        new Dictionary<string, BearingHousingEvidence>(StringComparer.Ordinal);
    public IReadOnlyList<BearingHousingIssue> Issues { get; init; } = Array.Empty<BearingHousingIssue>();
    /// <summary>
    /// Starts as Empty until internal code assigns a status.
    /// </summary>
    public BearingHousingStatus Status { get; internal set; } = BearingHousingStatus.Empty;
    public string FitFingerprint { get; internal set; }
    public string InternalError { get; internal set; }
    /// <summary>Pose fingerprint per role.</summary>
    public IReadOnlyDictionary<string, string> PoseFingerprints { get; internal set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Only error issues make this false; warnings do not, and an empty issue list counts as valid.
    /// </summary>
    public bool IsValid => !Issues.Any(i => i.IsError);
    public bool CanComplete => IsValid && Drawable;
    /// <summary>
    /// Same value as CanComplete, so a valid and drawable evaluation can also output.
    /// </summary>
    public bool CanOutput => CanComplete;
    public IEnumerable<BearingHousingIssue> Errors => Issues.Where(i => i.IsError);
    public IEnumerable<BearingHousingIssue> Warnings => Issues.Where(i => i.IsWarning);
    /// <summary>
    /// Takes every issue that is not an error, so warnings also appear here.
    /// </summary>
    public IEnumerable<BearingHousingIssue> Notes => Issues.Where(i => !i.IsError);
    /// <summary>
    /// Rebuilt on each read, leaving out any solid whose signature is empty.
    /// </summary>
    public IReadOnlyDictionary<string, string> Signatures =>
        Solids.Where(p => p.Value.Signature.Length > 0)
              .ToDictionary(p => p.Key, p => p.Value.Signature, StringComparer.Ordinal);
    /// <summary>
    /// Null when no product envelope was set.
    /// </summary>
    public IReadOnlyList<double> EnvelopeSize => Product?.Size;
    /// <summary>
    /// Returns null when the role has no solid; the default dictionary matches role keys ordinally,
    /// so case must match.
    /// </summary>
    public BearingHousingSolidResult Part(string role) => Solids.TryGetValue(role, out BearingHousingSolidResult s) ? s : null;
    public CadMeshData Mesh(string role) => Part(role)?.Mesh;
    public BearingHousingMemberEnvelope MemberEnvelope(string role) =>
        MemberEnvelopes.FirstOrDefault(m => m.Role == role);
    public double? Volume(string role)
    {
        BearingHousingSolidResult part = Part(role);
        // Null for an unknown role or for an analytic volume that is NaN or infinite.
        return part is null || !double.IsFinite(part.AnalyticVolume) ? null : part.AnalyticVolume;
    }
    public double? MeshVolume(string role)
    {
        CadMeshData mesh = Part(role)?.Mesh;
        // Gives the part's Volume only when its mesh has at least one vertex, and null otherwise.
        return mesh?.Vertices is { Length: > 0 } ? Part(role).Volume : null;
    }
    public double Derived(string key) => BearingHousingTemplateDefinition.DerivedValue(Chain, key);
    public IReadOnlyList<BearingHousingCheckRow> CheckRows(string id)
    {
        // Searches Checks first and then SizeRows, keeping that order; an unmatched id gives an
        // empty list.
        return [.. Checks.Concat(SizeRows).Where(r => r.Id == id)];
    }
    public string RoleName(string role) => BearingHousingTemplateDefinition.RoleName(role, Spec.Structure);
}
