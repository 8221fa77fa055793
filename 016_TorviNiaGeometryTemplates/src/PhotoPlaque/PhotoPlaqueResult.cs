/*
 * Data carriers for building a photo plaque: parsed inputs, generated parts keyed by role, a keyed
 * status table, and the result object that gathers them. A build fills the result's internally
 * settable members, while Issues, Status and Evidence are fixed containers filled in place.
 * Validity, notes, errors, signatures and validation issues are recomputed from stored state on
 * every read. Facts and CheckSummary pass the whole result to PhotoPlaqueStatusBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

/// <summary>
/// inputs parsed into typed values
/// </summary>
public sealed record PhotoPlaqueInputs(
    IReadOnlyDictionary<string, TemplateParameterValue> Values,
    IReadOnlyDictionary<string, string>? Raw = null,
    PhotoPlaqueSource? Source = null)
{
    /// <summary>
    /// Nullable here, while the result's own Rule is a plain int defaulting to 1.
    /// </summary>
    public int? Rule { get; init; }
    /// <summary>
    /// Defaults to true whenever an initializer leaves it out.
    /// </summary>
    public bool Sync { get; init; } = true;
}

/// <summary>
/// one generated part inside result
/// </summary>
public sealed class PhotoPlaqueResultPart
{
    public required string Role { get; init; }
    public required PhotoPlaqueMesh Mesh { get; init; }
    public required PhotoPlaqueMeshReport Report { get; init; }
    public required string Signature { get; init; }
    public double OffsetY { get; init; }
    public IReadOnlyList<PhotoPlaqueSupportPart> Parts { get; init; } = Array.Empty<PhotoPlaqueSupportPart>();
    public IReadOnlyList<PhotoPlaqueFootRect> Foot { get; init; } = Array.Empty<PhotoPlaqueFootRect>();
    /// <summary>
    /// Builds a new three-element array from the report's size tuple (Item1, Item2, Item3 in order)
    /// on each read, so writing into it changes nothing stored.
    /// </summary>
    public IReadOnlyList<double> Size => new[] { Report.Size.Item1, Report.Size.Item2, Report.Size.Item3 };
    public double Volume => Report.Volume;
}

/// <summary>
/// status
/// </summary>
public sealed class PhotoPlaqueStatus
{
    /// <summary>
    /// Nine keys; LineKeys below repeats the first seven in the same order and leaves out "mfg" and
    /// "real".
    /// </summary>
    public static readonly IReadOnlyList<string> Layers = new[]
    { "img", "map", "geom", "fit", "path", "sup", "ref", "mfg", "real" };
    public static readonly IReadOnlyList<string> LineKeys = new[]
    { "img", "map", "geom", "fit", "path", "sup", "ref" };
    /// <summary>
    /// All four tables compare keys ordinally, so lookups are case-sensitive; Has consults only
    /// Value, so a key stored only in Word, Why or Lim reports false.
    /// </summary>
    public Dictionary<string, string> Value { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Word { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Why { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Lim { get; } = new(StringComparer.Ordinal);
    public bool Has(string key) => Value.ContainsKey(key);
}

/// <summary>
/// complete result of building one picture holder.
/// </summary>
public sealed class PhotoPlaqueResult
{
    public required IReadOnlyDictionary<string, TemplateParameterValue> Values { get; init; }
    public IReadOnlyDictionary<string, string>? Raw { get; init; }
    public int Rule { get; init; } = 1;
    public PhotoPlaqueDevice Device { get; init; } = PhotoPlaqueDevice.Default;
    public PhotoPlaqueSource Source { get; init; } = PhotoPlaqueSource.Missing(null);
    public List<PhotoPlaqueIssue> Issues { get; } = new();
    /// <summary>
    /// False when Pending or Proxy is set, or when any issue's Level equals "error" exactly; with
    /// both flags false and a single issue at level "warn", the result is valid.
    /// </summary>
    public bool IsValid => !Pending && !Proxy && !Issues.Any(i => i.Level == "error");
    /// <summary>
    /// Notes and Errors use the same comparison, so each issue lands in exactly one of them and an
    /// "Error" spelled with a capital counts as a note.
    /// </summary>
    public IEnumerable<PhotoPlaqueIssue> Notes => Issues.Where(i => i.Level != "error");
    public IEnumerable<PhotoPlaqueIssue> Errors => Issues.Where(i => i.Level == "error");
    public bool GeometryFieldsBad { get; internal set; }
    public IReadOnlyList<string> ReferenceFieldsBad { get; internal set; } = Array.Empty<string>();
    public PhotoPlaqueModel? Dims { get; internal set; }
    public TorviNia.Core.Templates.PhotoPlaqueSignalField? Field { get; internal set; }
    public bool Pending { get; internal set; }
    public string? PendingWhy { get; internal set; }
    public bool Proxy { get; internal set; }
    public bool Drawable { get; internal set; }
    public IReadOnlyList<string> Members { get; internal set; } = Array.Empty<string>();
    public PhotoPlaqueAssembly? Assembly { get; internal set; }
    public PhotoPlaquePanelMesh? PanelMesh { get; internal set; }
    public PhotoPlaquePanelPieces? Pieces { get; internal set; }
    public PhotoPlaqueSupportBoxes? SupportBoxes { get; internal set; }
    /// <summary>
    /// Starts as an empty ordinal map, so Part returns null for every role until a build assigns
    /// parts.
    /// </summary>
    public IReadOnlyDictionary<string, PhotoPlaqueResultPart> Parts { get; internal set; } = new Dictionary<string, PhotoPlaqueResultPart>(StringComparer.Ordinal);
    /// <summary>
    /// Starts as three zeros, giving a three-element size before any geometry exists.
    /// </summary>
    public IReadOnlyList<double> EnvelopeSize { get; internal set; } = new double[3];
    public (double Min, double Max)? ZActual { get; internal set; }
    public (double Min, double Max)? ZAt { get; internal set; }
    public double? Thin { get; internal set; }
    public (int Rows, int Cols, long RopeWarnA)? Grid { get; internal set; }
    public (double Width, double Height)? Transformed { get; internal set; }
    public PhotoPlaqueBox? EnvelopeBox { get; internal set; }
    public bool Default90 { get; internal set; }
    public PhotoPlaqueFitResult? Fit { get; internal set; }
    public PhotoPlaquePathResult? Path { get; internal set; }
    public PhotoPlaqueRefsResult? Refs { get; internal set; }
    public PhotoPlaqueStatus Status { get; } = new();
    public Dictionary<string, PhotoPlaqueEvidence> Evidence { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Rebuilt on each read, copying every part's role and signature into a new ordinal map.
    /// </summary>
    public IReadOnlyDictionary<string, string> Signatures =>
        Parts.ToDictionary(p => p.Key, p => p.Value.Signature, StringComparer.Ordinal);
    public PhotoPlaqueResultPart? Part(string role) =>
        Parts.TryGetValue(role, out var part) ? part : null;

    /// <summary>
    /// Neither value is cached; each access runs the builder again against the current state.
    /// </summary>
    public PhotoPlaqueRecordFacts Facts => PhotoPlaqueStatusBuilder.Facts(this);
    public string CheckSummary => PhotoPlaqueStatusBuilder.CheckSummary(this);
    public IReadOnlyList<TemplateValidationIssue> Validation
    {
        get
        {
            var list = new List<TemplateValidationIssue>();
            // Only error-level issues are converted; notes are dropped, and an issue without a
            // Field gets the fixed field name "s.Wi".
            list.AddRange(Errors.Select(i => new TemplateValidationIssue(i.Field ?? "s.Wi", i.Code, i.Message)));
            return list;
        }
    }
}
