using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.EmbossTool;

/// <summary>
/// Result of evaluating an emboss tool: parameter values, issues (via <see cref="Errors"/>/<see cref="Notes"/>),
/// <see cref="Members"/>, attached <see cref="Part"/>/<see cref="Mesh"/> objects, per-part identity
/// (<see cref="Signature"/>/<see cref="Facts"/>), envelopes (<see cref="OutputEnvelope"/>) and <see cref="Evidence"/>.
/// </summary>
public sealed class EmbossToolEvaluation
{
    /// <summary>Rule set pinned in the record.</summary>
    public int Rule { get; init; } = 1;

    /// <summary>
    /// Values, Spec, Raw, Device and InputKey are fixed at initialization; Raw has no default and
    /// may be null.
    /// </summary>
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }
    public required EmbossToolSpec Spec { get; init; }
    public IReadOnlyDictionary<string, string> Raw { get; init; }
    public EmbossToolDevice Device { get; init; } = EmbossToolDevice.Default;
    public string InputKey { get; init; } = "";

    /// <summary>
    /// Issues is mutable while the rest is set at init or internally, so validity can change as
    /// issues are appended.
    /// </summary>
    public List<EmbossToolIssue> Issues { get; } = [];
    /// <summary>Envelope not yet valid; the evaluation is not valid while set.</summary>
    public bool Pending { get; internal set; }
    /// <summary>Output soundness; the evaluation is not valid unless set.</summary>
    public bool Drawable { get; internal set; }
    /// <summary>Injected diagnostic state.</summary>
    public bool DiagnosticOnly { get; internal set; }
    /// <summary>Generated model.</summary>
    public EmbossToolModel? Model { get; internal set; }

    /// <summary>Axis-aligned envelope size from pose-applied outputs.</summary>
    public IReadOnlyList<double> EnvelopeSize { get; internal set; } = [0, 0, 0];

    /// <summary>Model extent on board axes before pose.</summary>
    public EmbossToolBounds? EnvelopeBox { get; internal set; }
    public bool Default90 { get; internal set; }
    /// <summary>Polygon edge count.</summary>
    public int Edges { get; internal set; }
    /// <summary>
    /// These stay null until generation sets them; PathAt returns null while Relations is null.
    /// </summary>
    public EmbossToolDims? Dims { get; internal set; }
    public EmbossToolAssemblyResult? Assembly { get; internal set; }
    public EmbossToolSpinBlocks? Spin { get; internal set; }
    public EmbossToolRelationResult? Relations { get; internal set; }

    /// <summary>
    /// Role keys compare ordinally, so Part, Mesh and Signature lookups are case-sensitive; a
    /// missing role yields null rather than throwing.
    /// </summary>
    public IReadOnlyDictionary<string, EmbossToolMember> Parts { get; internal set; } =
        new Dictionary<string, EmbossToolMember>(StringComparer.Ordinal);
    public IReadOnlyList<string> Members { get; internal set; } = [];
    public EmbossToolStatus Status { get; } = new();

    public EmbossToolMember? Part(string role) => Parts.GetValueOrDefault(role);
    public CadMeshData? Mesh(string role) => Part(role)?.Mesh;
    /// <summary>Canonical per-part identity (<see cref="EmbossToolMember.Signature"/>).</summary>
    public string? Signature(string role) => Part(role)?.Signature;

    /// <summary>Sum of member volumes.</summary>
    public double Volume => Parts.Values.Sum(p => p.Volume);

    /// <summary>Storage facts from the member registry.</summary>
    public TorviNia.Core.Templates.EmbossToolRecordFacts Facts =>
        new(Parts.ToDictionary(p => p.Key, p => p.Value.Signature,
                StringComparer.Ordinal), IsValid);

    /// <summary>
    /// Keys compare ordinally, so lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, TorviNia.Core.Templates.EmbossToolEvidence> Evidence { get; } = new(StringComparer.Ordinal);

    /// <summary>Machine codes (<c>level:code</c>) for fast assertion.</summary>
    public IReadOnlyList<string> Codes =>
    [
        .. Issues.Select(i => $"{i.Level[0]}:{i.Code}")
    ];

    /// <summary>Errors in <c>TemplateValidationIssue</c> format.</summary>
    public IReadOnlyList<TemplateValidationIssue> Validation =>
    [
        .. Errors.Select(i => new TemplateValidationIssue(
            i.Field ?? (Spec.IsRoller ? "r.R0" : "o.W"), i.NativeCode, i.Message))
    ];
    /// <summary>
    /// Valid only when the envelope is no longer pending, the output is drawable and no issue is an
    /// error; notes never block validity.
    /// </summary>
    public bool IsValid => !Pending && Drawable && !Issues.Any(i => i.IsError);
    /// <summary>For the host layer: complete = <see cref="IsValid"/>.</summary>
    public bool CanComplete => IsValid;
    /// <summary>
    /// Errors and Notes split Issues by IsError, so every issue lands in exactly one of the two.
    /// </summary>
    public IEnumerable<EmbossToolIssue> Errors => Issues.Where(i => i.IsError);
    public IEnumerable<EmbossToolIssue> Notes => Issues.Where(i => !i.IsError);

    /// <summary>
    /// Returns the first issue with the code, or null; later duplicates are ignored.
    /// </summary>
    public EmbossToolIssue? Issue(string code) => Issues.FirstOrDefault(i => i.Code == code);

    /// <summary>Envelope of a part for the given pose. See <see cref="EmbossToolOutput.Envelope"/>.</summary>
    public IReadOnlyList<double> OutputEnvelope(string role, string? pose = null, double? rotationDegrees = null)
        => EmbossToolOutput.Envelope(this, role, pose, rotationDegrees);

    /// <summary>Readout at path distance <paramref name="s"/>. <c>null</c> without relations.</summary>
    public EmbossToolPathReading? PathAt(double s) => Relations is { } r ? EmbossToolReadout.PathAt(r, s) : null;
    /// <summary>
    /// PathAt may return null here, so the readout text must handle a missing reading.
    /// </summary>
    public string PathAtText(double s, bool brief = false) => EmbossToolReadout.PathAtText(PathAt(s), brief);
    /// <summary>Output press description.</summary>
    public string ProcText()
    {
        // With no relations the press text comes from the plain "press" status layer; otherwise
        // the layer is chosen from the relations.
        var r = Relations;
        return r is null
            ? Status.Text("press")
            : EmbossToolReadout.ProcText(r, Status.Text(EmbossToolReadout.ProcLayer(r)));
    }
}
