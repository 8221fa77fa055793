/*
 * Holds one resolved snapshot of a bookmark form, combining the input values and spec with state
 * filled in during evaluation through internal setters: pending and drawable flags, the model, the
 * solid body, relations and issues. Validity, signature, volume and the derived read-outs are all
 * computed on read from that state, so they follow any later change to it. The output and readout
 * methods pass this object, or its relations, to BookmarkOutput and BookmarkReadout and return
 * their results.
 */
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HandStamp;

namespace TorviNia.Geometry.Templates.Bookmark;

/// <summary>
/// One resolved snapshot of the bookmark form. Consumers (gates, payload,
/// output) read the same object.
/// </summary>
public sealed class BookmarkEvaluation
{
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }

    public required BookmarkSpec Spec { get; init; }

    public IReadOnlyDictionary<string, string>? Raw { get; init; }

    public string InputKey { get; init; } = "";

    public List<BookmarkIssue> Issues { get; } = new();

    /// <summary>
    /// Valid means three things at once: not pending, drawable, and no error-level issue. Warnings
    /// alone do not block it, and CanComplete and CanOutput return the same value.
    /// </summary>
    public bool IsValid => !Pending && Drawable && !Issues.Any(i => i.IsError);

    public bool CanComplete => IsValid;

    public bool CanOutput => IsValid;

    public IEnumerable<BookmarkIssue> Errors => Issues.Where(i => i.IsError);

    public IEnumerable<BookmarkIssue> Warnings => Issues.Where(i => i.IsWarning);

    /// <summary>
    /// Notes takes every non-error issue, so warnings appear both here and in Warnings.
    /// </summary>
    public IEnumerable<BookmarkIssue> Notes => Issues.Where(i => !i.IsError);

    public int Rule { get; init; } = 1;

    public bool Pending { get; internal set; }

    public bool Drawable { get; internal set; }

    public bool DiagnosticOnly { get; internal set; }

    public BookmarkModel? Model { get; internal set; }

    public BookmarkSolidResult? Body { get; internal set; }

    public BookmarkDims? Dims => Model?.Dims;

    public IReadOnlyList<string> Members { get; internal set; } = Array.Empty<string>();

    public IReadOnlyList<double> EnvelopeSize { get; internal set; } = [0d, 0d, 0d];

    public HandStampBox3 EnvelopeBox { get; internal set; }

    public bool Default90 { get; internal set; }

    public BookmarkDevice Device { get; init; } = BookmarkDevice.Default;

    public BookmarkStatus Status { get; } = new();

    public int Edges { get; internal set; }

    public BookmarkRelationResult? Relations { get; internal set; }

    public CadMeshData? Mesh => Body?.Mesh;

    /// <summary>
    /// A body whose Valid flag is false gives a null signature, and Facts carries that null along
    /// with IsValid.
    /// </summary>
    public string? Signature => Body is { Valid: true } ? Body.Signature : null;

    /// <summary>
    /// Volume falls back to 0 when there is no body, while Derived.Material stays null until the
    /// model is drawable.
    /// </summary>
    public double Volume => Body?.Volume ?? 0d;

    public BookmarkRecordFacts Facts => new(Signature, IsValid);

    public BookmarkDerived Derived
    {
        // Each read builds a new record. Envelope and material are withheld unless Drawable, but
        // the dimensions pass through whenever a model exists.
        get
        {
            var dims = Dims;
            return new BookmarkDerived
            {
                Envelope = Drawable ? EnvelopeSize : null,
                Material = Drawable ? Body?.Volume : null,
                Yj = dims?.Yj,
                Y0 = dims?.Y0,
                A = dims?.A,
                Yu = dims?.Yu,
                Yl = dims?.Yl,
                Tip = dims?.Tip,
                Free = dims?.Free,
                Neck = dims?.Neck,
                Residual = dims?.Residual,
                ActualHeight = dims?.ActualHeight,
                Cover = Relations?.CoverThickness,
            };
        }
    }

    /// <summary>
    /// Each code is prefixed with the first character of its level. For example, level "error" with
    /// code "X1" gives "e:X1".
    /// </summary>
    public IReadOnlyList<string> Codes =>
        [.. Issues.Select(i => i.Level[..1] + ":" + i.Code)];

    /// <summary>
    /// Only errors are included, and an issue without a field is attributed to "b.L".
    /// </summary>
    public IReadOnlyList<TemplateValidationIssue> Validation =>
        [.. Errors.Select(i => new TemplateValidationIssue(i.Field ?? "b.L", i.NativeCode, i.Message))];

    public Dictionary<string, BookmarkEvidence> Evidence { get; } = new(StringComparer.Ordinal);

    public BookmarkIssue? Issue(string code) => Issues.FirstOrDefault(i => i.Code == code);

    // ---- output shortcuts: they read this object and never edit it ----

    public IReadOnlyList<double> OutputEnvelope(string? pose = null, double? rotationDegrees = null) =>
        BookmarkOutput.Envelope(this, pose, rotationDegrees);

    public bool FitsDevice(BookmarkDevice? device = null, string? pose = null, double? rotationDegrees = null) =>
        BookmarkOutput.FitsDevice(this, device, pose, rotationDegrees);

    public bool CanSendTo(BookmarkDevice? device = null) =>
        IsValid && FitsDevice(device);

    public BookmarkPathReading? PathAt(double s) =>
        Relations is null ? null : BookmarkReadout.PathAt(Relations, s);

    public string PathAtText(double s, bool brief = false) =>
        BookmarkReadout.PathAtText(PathAt(s), brief);

    /// <summary>
    /// Without relations, the text comes from the status entry for "path" instead of the path
    /// readout.
    /// </summary>
    public string ProcText() =>
        Relations is null ? Status.Text("path") : BookmarkReadout.ProcText(Relations);

    public string OutputSummary(string? pose = null, double? rotationDegrees = null,
        BookmarkDevice? device = null, bool slice = false) =>
        BookmarkOutput.Summary(this, pose, rotationDegrees, device, slice);
}
