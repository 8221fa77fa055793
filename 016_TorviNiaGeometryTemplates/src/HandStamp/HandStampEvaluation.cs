/*
 * Holds the outcome of evaluating one hand-stamp parameter set: the input values and spec, flags
 * and geometry that the evaluator sets through internal setters, the body solid and an optional
 * handle solid, envelope data, and a list of issues. Most facts are recomputed on each read from
 * this state. Validity comes from the flags and error issues, signatures, mesh and volume come
 * from the two solids, and codes and validation rows come from Issues. Output envelopes are
 * delegated to HandStampOutput with this instance.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorviNia.Geometry.Templates.HandStamp;

/// <summary>One evaluation of a hand-stamp parameter set; exposes the read-only
/// facts the UI and the orchestrator need.</summary>
public sealed class HandStampEvaluation
{
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }
    public required HandStampSpec Spec { get; init; }
    public IReadOnlyDictionary<string, string> Raw { get; init; }
    /// <summary>
    /// Valid only once evaluation is no longer pending, the geometry is drawable and no issue is an
    /// error; non-error notes never block validity or completion.
    /// </summary>
    public bool IsValid => !Pending && Drawable && !Issues.Any(i => i.IsError);
    public bool CanComplete => IsValid;
    public IEnumerable<HandStampIssue> Errors => Issues.Where(i => i.IsError);
    public IEnumerable<HandStampIssue> Notes => Issues.Where(i => !i.IsError);

    // --- facts the orchestrator + UI read ---
    public bool Pending { get; internal set; }
    public bool Drawable { get; internal set; }
    public bool DiagnosticOnly { get; internal set; }
    public HandStampModel? Model { get; internal set; }
    public Dictionary<string, HandStampEvidence> Evidence { get; } =
        new(StringComparer.Ordinal);
    public int Rule { get; init; } = 3;
    public HandStampDevice Device { get; init; } = HandStampDevice.Default;
    public HandStampSolidResult? Solid { get; internal set; }
    public HandStampSolidResult? HandleSolid { get; internal set; }
    /// <summary>
    /// Joined is true whenever a handle solid exists, which is also exactly when Part("handle")
    /// returns non-null.
    /// </summary>
    public bool Joined => HandleSolid is not null;
    public CadVector3 HandleOffset { get; internal set; }
    /// <summary>
    /// Only the handle role is offset; the body and any other role get a zero offset.
    /// </summary>
    public CadVector3 MemberOffset(string role) =>
        role == "handle" ? HandleOffset : CadVector3.Zero;
    /// <summary>The separately-booleaned solid of one member role (null for an
    /// absent or unknown role, e.g. an unjoined handle).</summary>
    public HandStampSolidResult? Part(string role) => role switch
    {
        "body" => Solid, "handle" => HandleSolid, _ => null,
    };
    public CadMeshData? MemberMesh(string role) => Part(role)?.Mesh;
    public HandStampBox3? EnvelopeBox { get; internal set; }
    public IReadOnlyList<string> Members { get; internal set; } = Array.Empty<string>();
    public IReadOnlyList<double> EnvelopeSize { get; internal set; } = new[] { 0d, 0d, 0d };
    public bool Default90 { get; internal set; }
    public int Edges { get; internal set; }
    public HandStampDims? Dims { get; internal set; }
    public CadMeshData? Mesh => Solid?.Mesh;
    public HandStampRelationResult? Relations { get; internal set; }
    public HandStampStatus Status { get; } = new();
    public string? Signature => Solid?.Signature;
    public string? HandleSignature => HandleSolid?.Signature;
    /// <summary>Every drawn member's signature, keyed by role.</summary>
    public IReadOnlyDictionary<string, string?> Signatures =>
        Members.ToDictionary(r => r, r => Part(r)?.Signature, StringComparer.Ordinal);
    /// <summary>
    /// A missing solid counts as zero, so a body of 12.5 with no handle gives 12.5.
    /// </summary>
    public double Volume => (Solid?.Volume ?? 0d) + (HandleSolid?.Volume ?? 0d);
    public string InputKey { get; init; } = "";
    /// <summary>
    /// Builds a new snapshot on every read, so it reflects the signatures and validity at that
    /// moment.
    /// </summary>
    public HandStampRecordFacts Facts => new(Signature, IsValid)
    { HandleSignature = HandleSignature };

    public List<HandStampIssue> Issues { get; } = new();
    /// <summary>
    /// Each code is prefixed with the first character of its level and a colon.
    /// </summary>
    public IReadOnlyList<string> Codes => Issues
        .Select(i => $"{i.Level[0]}:{i.Code}").ToList();
    /// <summary>
    /// Only error issues become validation rows; an issue without a field is reported under "o.W".
    /// </summary>
    public IReadOnlyList<TemplateValidationIssue> Validation =>
        Errors.Select(i => new TemplateValidationIssue(
            i.Field ?? "o.W", i.NativeCode, i.Message)).ToList();
    public HandStampIssue? Issue(string code) => Issues.FirstOrDefault(i => i.Code == code);
    public IReadOnlyList<double>? OutputEnvelope(string? pose = null,
        double? rotationDegrees = null) =>
        HandStampOutput.Envelope(this, pose, rotationDegrees);
}
