/*
 * Holds the result of checking a split collar: its inputs and spec, optional geometry, envelope,
 * fastener, shaft-fit and path results, and a list of issues. Most members are read-only views
 * that forward to these parts and fall back to empty collections or null when a part is absent.
 * Gating is layered: Ok looks only at error issues, CanComplete also needs Drawable, and CanOutput
 * also needs no output-gate issue. The fingerprint, internal error, fixture flag and status have
 * internal setters, so code in the same assembly can fill them in after construction.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.SplitCollar;

/// <summary>
/// 分割カラーの検証結果。
/// </summary>
public sealed class SplitCollarEvaluation
{
    public required SplitCollarInputs Inputs { get; init; }
    /// <summary>
    /// Values and Raw forward to Inputs and Spec, which are required and so are set at
    /// initialization.
    /// </summary>
    public IReadOnlyDictionary<string, TemplateParameterValue> Values => Inputs.Values;
    public IReadOnlyDictionary<string, string> Raw => Spec.Raw;
    public required SplitCollarSpec Spec { get; init; }
    public SplitCollarChain Chain => Spec.Chain;

    public int Rule { get; init; }
    public bool RuleKnown { get; init; } = true;
    /// <summary>E03 を適用しているか。</summary>
    public bool IsE03 { get; init; } = true;

    public SplitCollarGeometry? Geometry { get; init; }
    /// <summary>各立体。幾何がなければ空。</summary>
    public IReadOnlyList<SplitCollarSolidResult> Solids =>
        Geometry?.Solids ?? System.Array.Empty<SplitCollarSolidResult>();
    /// <summary>描く立体があるか。</summary>
    public bool Drawable { get; init; }
    /// <summary>
    /// Builds a new list on every read, and stays empty while Drawable is false even if the
    /// geometry has solids.
    /// </summary>
    public IReadOnlyList<string> Members =>
        Drawable ? new List<string>(Solids.Select(s => s.Role)) : System.Array.Empty<string>();

    public SplitCollarCongruence? Congruence { get; init; }

    public SplitCollarReadbackResult? Readback => Geometry?.Readback;
    public SplitCollarReadbackVerdict ReadbackVerdict => Geometry?.Combined;

    public SplitCollarEnvelopeResult? Envelope { get; init; }
    public IReadOnlyList<SplitCollarEnvelopeComponent> Components =>
        Envelope?.Components ?? System.Array.Empty<SplitCollarEnvelopeComponent>();
    /// <summary>外側寸法箱。</summary>
    public HandStampBox3? ProductBox => Envelope?.ProductBox;
    /// <summary>
    /// Null when either the envelope or its product box is missing.
    /// </summary>
    public IReadOnlyList<double>? EnvelopeSize => Envelope?.ProductBox?.Size;

    /// <summary>止め具チェック。</summary>
    public SplitCollarFastenerChecks? Fasteners { get; init; }
    public SplitCollarShaftFit? ShaftFit { get; init; }

    /// <summary>取付経路の判定。</summary>
    public SplitCollarPathResult? Path { get; init; }
    /// <summary>
    /// Falls back to None when no path result is present.
    /// </summary>
    public SplitCollarPathExecution PathExecution =>
        Path?.Execution ?? SplitCollarPathExecution.None;

    /// <summary>取付の必要条件。</summary>
    public IReadOnlyList<SplitCollarInstallNeed> InstallNeeds { get; init; } =
        System.Array.Empty<SplitCollarInstallNeed>();
    /// <summary>
    /// An empty list gives false here, whereas All on its own would return true for no items.
    /// </summary>
    public bool InstallNeedsOk => InstallNeeds.Count > 0 && InstallNeeds.All(n => n.Ok);

    public string? AssemblyFingerprint { get; internal set; }
    public string? InternalError { get; internal set; }
    public bool Fixture { get; internal set; }

    /// <summary>エラーがないか。</summary>
    public bool Ok => !Issues.Any(i => i.IsError);
    /// <summary>3D・包絡・3 面図・止め具の表示に進めるか。</summary>
    public bool CanComplete => Ok && Drawable;

    /// <summary>出力ゲートの理由。</summary>
    public IReadOnlyList<SplitCollarIssue> OutputGate =>
        new List<SplitCollarIssue>(Issues.Where(i => i.OutputGate));
    /// <summary>
    /// Example: a drawable result whose only issue is a warning marked as an output gate has Ok and
    /// CanComplete true but CanOutput false.
    /// </summary>
    public bool CanOutput => CanComplete && OutputGate.Count == 0;

    public IEnumerable<SplitCollarIssue> Errors => Issues.Where(i => i.IsError);
    public IEnumerable<SplitCollarIssue> Warnings => Issues.Where(i => i.IsWarning);
    /// <summary>
    /// Keeps every issue that is not an error, so warnings appear here as well as in Warnings.
    /// </summary>
    public IEnumerable<SplitCollarIssue> Notes => Issues.Where(i => !i.IsError);
    public IReadOnlyList<SplitCollarIssue> Issues { get; init; } = System.Array.Empty<SplitCollarIssue>();

    public IReadOnlyList<SplitCollarCheckRow> Checks { get; init; } =
        System.Array.Empty<SplitCollarCheckRow>();
    public IReadOnlyList<SplitCollarRelationRow> Relations { get; init; } =
        System.Array.Empty<SplitCollarRelationRow>();

    /// <summary>
    /// Keys are compared ordinally by default.
    /// </summary>
    public IReadOnlyDictionary<string, SplitCollarEvidence> Records { get; init; } =
        new Dictionary<string, SplitCollarEvidence>(StringComparer.Ordinal);
    /// <summary>役割ごとの署名。描画できなければ空。</summary>
    public IReadOnlyDictionary<string, string> Signatures =>
        Drawable
            ? Solids.Where(s => s.Signature.Length > 0).ToDictionary(
                s => s.Role, s => s.Signature, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);

    public SplitCollarStatus Status { get; internal set; } = SplitCollarStatus.Empty;
    /// <summary>
    /// Passes null for all three arguments of Status.Line.
    /// </summary>
    public string StatusLine => Status.Line(null, null, null);

    /// <summary>
    /// Returns the first solid with a matching role, or null if there is none; unlike Mesh below,
    /// it ignores Drawable.
    /// </summary>
    public SplitCollarSolidResult? Solid(string role) =>
        Solids.FirstOrDefault(s => s.Role == role);
    public CadMeshData? Mesh(string role) => Drawable ? Solid(role)?.Mesh : null;
    /// <summary>
    /// Null both when no envelope is present and when no member has the role.
    /// </summary>
    public SplitCollarMemberEnvelope? MemberEnvelope(string role) =>
        Envelope?.Members.FirstOrDefault(m => m.Role == role);
    public SplitCollarPoseEnvelope? PoseEnvelope(string role) =>
        Envelope?.Poses.FirstOrDefault(m => m.Role == role);

    /// <summary>連鎖から派生した数値。</summary>
    public double Derived(string key) => SplitCollarTemplateDefinition.DerivedValue(Chain, key);
    /// <summary>
    /// CheckRow returns the first row with the id, while IssuesOf copies every issue with the code
    /// into a new list.
    /// </summary>
    public SplitCollarCheckRow? CheckRow(string id) => Checks.FirstOrDefault(r => r.Id == id);
    public IReadOnlyList<SplitCollarIssue> IssuesOf(string code) =>
        new List<SplitCollarIssue>(Issues.Where(i => i.Code == code));

    /// <summary>
    /// SplitCollarStatusBuilder recomputes this from the whole evaluation on each read.
    /// </summary>
    public string InstallResult => SplitCollarStatusBuilder.InstallResult(this);
}
