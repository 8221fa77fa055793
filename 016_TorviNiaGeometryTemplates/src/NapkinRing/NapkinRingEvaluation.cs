using System.Collections.Concurrent;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.NapkinRing;

/// <summary>
/// One outcome of the napkin-ring evaluation. <see cref="IsValid"/> holds when the body was drawn,
/// nothing is pending and no issue is an error. Deliberately not <c>record</c>.
/// </summary>
public sealed class NapkinRingEvaluation
{
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }
    public required NapkinRingSpec Spec { get; init; }
    public IReadOnlyDictionary<string, string>? Raw { get; init; }

    /// <summary>The resolved geometry rule recorded on this evaluation.</summary>
    public int Rule { get; init; } = 1;

    /// <summary>The device this evaluation was made for.</summary>
    public NapkinRingDevice Device { get; init; } = NapkinRingDevice.Default;

    /// <summary>The cache key of the inputs this evaluation was made from.</summary>
    public string InputKey { get; init; } = "";

    /// <summary>The drawn outcome is in hand (the model built), whatever its verdict.</summary>
    public bool Drawable { get; internal set; }

    /// <summary>Drawn but diagnostic only.</summary>
    public bool DiagnosticOnly { get; internal set; }

    /// <summary>Consequences only, in the order the stages produced them.</summary>
    public List<NapkinRingIssue> Issues { get; } = new();

    /// <summary>The held members. Empty together with <see cref="Drawable"/>.</summary>
    public IReadOnlyList<string> Members { get; internal set; } = Array.Empty<string>();

    /// <summary>The evaluator's status of the current model.</summary>
    public NapkinRingStatus Status { get; } = new();

    /// <summary>Per-kind completeness, recomputed at every return.</summary>
    public Dictionary<string, NapkinRingEvidence> Evidence { get; } = new(StringComparer.Ordinal);

    /// <summary>True when the body is drawn, nothing is pending and no issue is an error.</summary>
    public bool IsValid => !Pending && Drawable && !Issues.Any(i => i.IsError);

    /// <summary>
    /// Both currently require nothing beyond IsValid.
    /// </summary>
    public bool CanComplete => IsValid;
    public bool CanOutput => IsValid;

    public IEnumerable<NapkinRingIssue> Errors => Issues.Where(i => i.IsError);
    public IEnumerable<NapkinRingIssue> Warnings => Issues.Where(i => i.IsWarning);
    /// <summary>
    /// Notes means everything that is not an error, so it includes the warnings.
    /// </summary>
    public IEnumerable<NapkinRingIssue> Notes => Issues.Where(i => !i.IsError);

    /// <summary>True while the glyph source is still pending. Never stored in the cache.</summary>
    public bool Pending { get; internal set; }

    /// <summary>
    /// Set even when no body was drawn, so Dims can exist while Mesh and Signature are null.
    /// </summary>
    public NapkinRingModel? Model { get; internal set; }
    public NapkinRingSolidResult? Body { get; internal set; }

    /// <summary>The finished body's HandStamp box. Null when nothing drawn.</summary>
    public HandStampBox3? EnvelopeBox { get; internal set; }

    /// <summary>The finished body's size; zeros when nothing drawn.</summary>
    public IReadOnlyList<double> EnvelopeSize { get; internal set; } = [0d, 0d, 0d];

    /// <summary>Carried over from the model's default-90 state.</summary>
    public bool Default90 { get; internal set; }

    /// <summary>The edge count of the built model.</summary>
    public int Edges { get; internal set; }

    /// <summary>The relation chain's result on the drawn body's cut path. Null when nothing evaluated.</summary>
    public NapkinRingRelationResult? Relations { get; internal set; }

    /// <summary>The model's dimensions — null when no model was built.</summary>
    public NapkinRingDims? Dims => Model?.Dims;

    /// <summary>The body's mesh, or null when nothing drawn.</summary>
    public CadMeshData? Mesh => Body?.Mesh;

    /// <summary>
    /// Null whenever Body is null, so Facts then carries a null signature.
    /// </summary>
    public string? Signature => Body?.Signature;

    /// <summary>The enclosed volume of the body in mm³; 0 while there is no body.</summary>
    public double Volume => Body?.Volume ?? 0;

    /// <summary>The facts a caller records beside the <see cref="Signature"/>.</summary>
    public NapkinRingRecordFacts Facts => new(Signature, IsValid);

    /// <summary>Issue → code strings for tests / logging adapters.</summary>
    public IReadOnlyList<string> Codes
    {
        get
        {
            var list = new List<string>();
            // Each code is prefixed with the first character of its level. For example, an error
            // level with code "edgeBudget" gives "e:edgeBudget".
            list.AddRange(Issues.Select(i => $"{i.Level[0]}:{i.Code}"));
            return list;
        }
    }

    /// <summary>The errors as validation issues, keyed by their field or the ring's main dimension.</summary>
    public IReadOnlyList<TemplateValidationIssue> Validation
    {
        get
        {
            var list = new List<TemplateValidationIssue>();
            // An error without a field is keyed "h.A" for an elliptical ring and "h.D" otherwise.
            list.AddRange(Errors.Select(i => new TemplateValidationIssue(i.Field ?? (Spec.IsEllipse ? "h.A" : "h.D"), i.NativeCode, i.Message)));
            return list;
        }
    }

    /// <summary>The first issue carrying <paramref name="code"/>, or null.</summary>
    public NapkinRingIssue? Issue(string code) => Issues.FirstOrDefault(i => i.Code == code);

    /// <summary>The output envelope of the body for the given pose and rotation.</summary>
    public IReadOnlyList<double> OutputEnvelope(string? pose = null, double? rotationDegrees = null) => NapkinRingOutput.Envelope(this, pose, rotationDegrees);

    /// <summary>Whether this outcome's object box fits the device's machine envelope.</summary>
    public bool FitsDevice(NapkinRingDevice? device = null, string? pose = null, double? rotationDegrees = null) => NapkinRingOutput.FitsDevice(this, device, pose, rotationDegrees);

    /// <summary>Whether this evaluation may be offered to a machine: valid and within the envelope.</summary>
    public bool CanSendTo(NapkinRingDevice? device = null) => IsValid && FitsDevice(device);

    /// <summary>The relation evaluation's reading at arc position <paramref name="s"/>, or null when no
    /// chain result is held.</summary>
    public NapkinRingPathReading? PathAt(double s)
    {
        // Relations is read into a local once so the null test and the call use the same value.
        var relations = Relations;
        return relations is null ? null : NapkinRingReadout.PathAt(relations, s);
    }

    /// <summary>The reading's text form, or null when no chain result is held.</summary>
    public string? PathAtText(double s, bool brief = false) => NapkinRingReadout.PathAtText(PathAt(s), brief);

    /// <summary>The geometry sentence, or the not-evaluated sentence when no chain result is held.</summary>
    public string ProcText()
    {
        // Relations is read into a local once here for the same reason.
        var relations = Relations;
        // With no chain result, the status text for "path" stands in for the geometry sentence.
        return relations is null ? Status.Text("path") : NapkinRingReadout.ProcText(relations);
    }

    /// <summary>The output summary for this evaluation as supplied.</summary>
    public string OutputSummary(string? pose = null, double? rotationDegrees = null, NapkinRingDevice? device = null, bool slice = false) => NapkinRingOutput.Summary(this, pose, rotationDegrees, device, slice);
}
