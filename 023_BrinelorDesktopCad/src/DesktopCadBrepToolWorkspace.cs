/*
 * Holds a surface-modelling program as source JSON together with its last evaluated result, and
 * runs the tools that first create that program in an empty workspace. A workspace opens in one of
 * two ways. OpenNewAsync starts from a placeholder source bound to a project and item, with no
 * result. OpenAsync validates and evaluates an existing program. Both route evaluation through one
 * delegate, which calls a full evaluation when no previous source is given and a rebuild
 * otherwise. Creation steps compile a new source, evaluate it, check cancellation and validate the
 * result, and only then replace _source and _result, so a failed step leaves the workspace as it
 * was.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Geometry;
using Brinelor.Desktop.Cad;
using Telrabex.SharpEngine.Common;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed partial class DesktopCadBrepToolWorkspace
{
    public const int MaximumQueryCandidates = 12;
    private DesktopCadBrepCreationAuthority? _creation;
    private readonly Func<string, string, CancellationToken, Task<DesktopCadBrepResult>> _evaluate;
    private Func<string, DesktopCadBrepSelection, IReadOnlyList<string>, CancellationToken, Task<DesktopCadBrepContinuityReport>>? _inspectContinuity;
    private DesktopCadBrepLocalRegionState? _localRegion;
    private IDesktopCadBrepEvaluator? _regionEvaluator;
    private DesktopCadBrepLocalTrimState? _localTrim;
    private Func<DesktopCadBrepToolCheckpoint, Task>? _persist;
    private bool _persistenceFaulted;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed ordinally by a call identifier, each entry pairs a request hash with its receipt;
    /// AttemptedCalls reports the entry count.
    /// </summary>
    private readonly Dictionary<string, (string RequestHash, DesktopCadBrepToolReceipt Receipt)> _calls = new(StringComparer.Ordinal);
    /// <summary>
    /// Stored selections, each with its source string and keys; a created revision clears them all
    /// because the source they were taken from is replaced.
    /// </summary>
    private readonly Dictionary<string, (string Source, string[] Keys)> _selections = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at v45 and gates which tools and creation kinds are accepted, as in
    /// CanReviseCreatedProgram and the create_solid kind guards.
    /// </summary>
    private string _catalogVersion = "desktop-brep-tools-v45";
    private IReadOnlyList<DesktopCadBrepResult> _itemSetResults = [];
    private Guid _workspaceId = Guid.NewGuid();
    private IReadOnlyList<DesktopCadBrepSurfaceAsset> _surfaceAssets = [];
    /// <summary>
    /// Rejects empty project or item ids, then starts from the placeholder source with _result
    /// null, so IsEmpty is true until a creation tool succeeds.
    /// </summary>
    private DesktopCadBrepToolWorkspace(DesktopCadBrepCreationAuthority authority, Func<string, string, CancellationToken, Task<DesktopCadBrepResult>> evaluate)
    { ValidateAuthority(authority); _creation = authority; _source = EmptySource(authority); _evaluate = evaluate; }
    /// <summary>
    /// In item-set mode, emptiness means no item results; otherwise it means no evaluated result
    /// yet.
    /// </summary>
    public bool IsEmpty { get { return IsItemSet ? _itemSetResults.Count == 0 : _result is null; } }
    public DesktopCadBrepCreationAuthority CreationAuthority { get { return _creation!; } }
    /// <summary>
    /// Revision needs catalog v43 to v45, a single-item creation authority, an evaluated
    /// non-item-set result, and no local region or local trim state in progress.
    /// </summary>
    public bool CanReviseCreatedProgram { get { return CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" && _creation is not null && !_creation.IndependentItems && !IsEmpty && !IsItemSet && _localRegion is null && _localTrim is null; } }
    /// <summary>
    /// Availability is checked before the workspace exists, so an unavailable evaluator fails the
    /// call without creating anything.
    /// </summary>
    public static async Task<DesktopCadBrepToolWorkspace> OpenNewAsync(IDesktopCadBrepEvaluator evaluator, Guid project, Guid item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(evaluator);
        await evaluator.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        // A null previous source selects a full evaluation; any other value selects a rebuild from
        // that previous source. Initial creation passes null and revision passes the current
        // source.
        var workspace = OpenNewCore(project, item, (next, previous, token) => previous is null ? evaluator.EvaluateAsync(next, token) : evaluator.RebuildAsync(next, previous, token));
        workspace._inspectContinuity = evaluator.InspectContinuityAsync;
        workspace._regionEvaluator = evaluator;
        return workspace;
    }
    internal static DesktopCadBrepToolWorkspace OpenNewCore(Guid project, Guid item, Func<string, string, CancellationToken, Task<DesktopCadBrepResult>> evaluate) => new(new DesktopCadBrepCreationAuthority(project, item, false), evaluate);

    /// <summary>
    /// While the workspace is empty, this accepts only the two creation tools and the list tools.
    /// revise_created_program is accepted only when CanReviseCreatedProgram holds. Any other tool
    /// throws BREP_INITIAL_SOLID_REQUIRED.
    /// </summary>
    private async Task<object?> DispatchCreationAsync(DesktopCadBrepToolRequest request, CancellationToken token)
    {
        if (request.Tool == "revise_created_program")
        {
            if (!CanReviseCreatedProgram) throw new InvalidOperationException("BREP_CREATED_REVISION_NOT_AUTHORIZED");
            var args = Arguments<InitialSurfaceProgram>(request);
            string source;
            // Compile data errors keep their own message in the arguments exception; JSON errors
            // are reported with the generic BREP_TOOL_ARGUMENTS code. Both carry the tool's
            // argument schema.
            try { source = DesktopCadBrepSurfaceProgram.CompileCreatedRevision(_creation!.Project, _creation.Item, _workspaceId, args.Definition, _surfaceAssets, _source, CatalogVersion); }
            catch (InvalidDataException exc) { throw new DesktopCadBrepArgumentsException(ArgumentSchema(request.Tool, CatalogVersion), exc, exc.Message); }
            catch (JsonException exc) { throw new DesktopCadBrepArgumentsException(ArgumentSchema(request.Tool, CatalogVersion), exc, "BREP_TOOL_ARGUMENTS"); }
            // The current source is passed as previous, so this takes the rebuild path.
            // Cancellation is checked after the await and the result is validated before any field
            // changes, so a cancelled or invalid rebuild keeps the old source and result.
            var result = await _evaluate(source, _source, token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); ValidateResult(source, _source, result);
            _source = source; _result = result; _selections.Clear(); return new { output = ReadProgram(source).Output, target = "solid", sourceFingerprint = SourceFingerprint, changed = true, replaced = true, created = true };
        }
        if (request.Tool == "create_surface_program")
        {
            // Applies only before anything exists: a non-empty workspace, or one opened from an
            // existing source with no creation authority, is refused.
            if (!IsEmpty || _creation is null) throw new InvalidOperationException("BREP_INITIAL_CREATION_ONLY");
            var args = Arguments<InitialSurfaceProgram>(request);
            var source = CompileAuthorProgram(request, _creation.Project, _creation.Item, args.Definition);
            // The null previous source selects full evaluation, since no prior program exists to
            // rebuild from.
            var result = await _evaluate(source, null!, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested(); ValidateResult(source, null, result);
            _source = source; _result = result;
            return new { output = ReadProgram(source).Output, target = "solid", sourceFingerprint = SourceFingerprint, nodes = ReadProgram(source).Nodes.Select(static n => new { id = n.Id, kind = n.Kind }).ToArray(), created = true };
        }
        if (request.Tool == "create_solid")
        {
            if (!IsEmpty || _creation is null) throw new InvalidOperationException("BREP_INITIAL_CREATION_ONLY");
            var args = Arguments<InitialSolid>(request);
            // Guarded kinds need a recent enough catalog. When a guard fails, the switch falls
            // through to the default arm and throws. For example, "boundaryPatch" under v16 fails
            // its guard, which starts at v17, and so throws BREP_INITIAL_KIND_UNSUPPORTED.
            var kind = args.Kind switch
            {
                "box" => DesktopCadBrepPrimitiveKind.Box,
                "cylinder" => DesktopCadBrepPrimitiveKind.Cylinder,
                "guidedRectangle" => DesktopCadBrepPrimitiveKind.GuidedRectangle,
                "bezierPlate" => DesktopCadBrepPrimitiveKind.BezierPlate,
                "nurbsPlate" => DesktopCadBrepPrimitiveKind.NurbsPlate,
                "boundaryPatch" when CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36" or "desktop-brep-tools-v35" or "desktop-brep-tools-v34" or "desktop-brep-tools-v33" or "desktop-brep-tools-v32" or "desktop-brep-tools-v31" or "desktop-brep-tools-v30" or "desktop-brep-tools-v29" or "desktop-brep-tools-v28" or "desktop-brep-tools-v27" or "desktop-brep-tools-v26" or "desktop-brep-tools-v25" or "desktop-brep-tools-v24" or "desktop-brep-tools-v23" or "desktop-brep-tools-v22" or "desktop-brep-tools-v21" or "desktop-brep-tools-v20" or "desktop-brep-tools-v19" or "desktop-brep-tools-v18" or "desktop-brep-tools-v17" => DesktopCadBrepPrimitiveKind.BoundaryPatch,
                "arcRectangleSweep" => DesktopCadBrepPrimitiveKind.ArcRectangleSweep,
                "variableArcRectangleSweep" when CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36" => DesktopCadBrepPrimitiveKind.VariableArcRectangleSweep,
                "spatialSketchLoft" when CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" => DesktopCadBrepPrimitiveKind.SpatialSketchLoft,
                "spatialGuidedSketchLoft" when CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" => DesktopCadBrepPrimitiveKind.SpatialGuidedSketchLoft,
                "pathRectangleSweep" when CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36" or "desktop-brep-tools-v35" or "desktop-brep-tools-v34" or "desktop-brep-tools-v33" or "desktop-brep-tools-v32" or "desktop-brep-tools-v31" or "desktop-brep-tools-v30" or "desktop-brep-tools-v29" or "desktop-brep-tools-v28" or "desktop-brep-tools-v27" or "desktop-brep-tools-v26" or "desktop-brep-tools-v25" or "desktop-brep-tools-v24" or "desktop-brep-tools-v23" or "desktop-brep-tools-v22" or "desktop-brep-tools-v21" or "desktop-brep-tools-v20" or "desktop-brep-tools-v19" => DesktopCadBrepPrimitiveKind.PathRectangleSweep,
                "sketchExtrusion" => DesktopCadBrepPrimitiveKind.ConstrainedSketchExtrusion,
                "sketchLoft" => DesktopCadBrepPrimitiveKind.SketchLoft,
                "guidedSketchLoft" => DesktopCadBrepPrimitiveKind.GuidedSketchLoft,
                "independentGuidedSketchLoft" when CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36" or "desktop-brep-tools-v35" or "desktop-brep-tools-v34" or "desktop-brep-tools-v33" or "desktop-brep-tools-v32" or "desktop-brep-tools-v31" or "desktop-brep-tools-v30" or "desktop-brep-tools-v29" or "desktop-brep-tools-v28" or "desktop-brep-tools-v27" or "desktop-brep-tools-v26" or "desktop-brep-tools-v25" or "desktop-brep-tools-v24" or "desktop-brep-tools-v23" or "desktop-brep-tools-v22" or "desktop-brep-tools-v21" or "desktop-brep-tools-v20" or "desktop-brep-tools-v19" or "desktop-brep-tools-v18" or "desktop-brep-tools-v17" or "desktop-brep-tools-v16" or "desktop-brep-tools-v15" => DesktopCadBrepPrimitiveKind.IndependentGuidedSketchLoft,
                "projectedPlate" => DesktopCadBrepPrimitiveKind.ProjectedPlate,
                "surfaceWithCutSketch" => DesktopCadBrepPrimitiveKind.SurfaceWithCutSketch,
                _ => throw new InvalidDataException("BREP_INITIAL_KIND_UNSUPPORTED")
            };
            // The program is built from the primitive kind alone, for this authority's project and
            // item, and then fully evaluated.
            var source = DesktopCadBrepConstruction.Create(_creation.Project, _creation.Item, kind); var result = await _evaluate(source, null!, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested(); ValidateResult(source, null, result);
            _source = source; _result = result;
            return new { output = ReadProgram(source).Output, target = "solid", sourceFingerprint = SourceFingerprint, nodes = ReadProgram(source).Nodes.Select(static n => new { id = n.Id, kind = n.Kind }).ToArray(), created = true };
        }
        // List tools stay callable on an empty workspace and return empty collections instead of
        // failing.
        if (request.Tool is not ("list_edges" or "list_parameters" or "list_control_points" or "list_patch_points" or "list_path_sweeps" or "list_nurbs_surfaces" or "list_sketches" or "list_lofts" or "list_guides" or "list_projections")) throw new InvalidOperationException("BREP_INITIAL_SOLID_REQUIRED");
        // Arguments are still parsed against the Empty shape, so a list call carrying arguments
        // goes through the same argument handling as a call on a non-empty workspace.
        Arguments<Empty>(request);
        object output = request.Tool switch
        {
            "list_edges" => new { total = 0, returned = 0, reason = "empty-workspace", edges = Array.Empty<object>() },
            "list_parameters" => new { parameters = Array.Empty<object>() },
            "list_control_points" => new { controlPoints = Array.Empty<object>() },
            "list_patch_points" => new { points = Array.Empty<object>() },
            "list_path_sweeps" => new { sweeps = Array.Empty<object>() },
            "list_nurbs_surfaces" => new { surfaces = Array.Empty<object>() },
            "list_sketches" => new { sketches = Array.Empty<object>() },
            "list_lofts" => new { lofts = Array.Empty<object>() },
            "list_guides" => new { guides = Array.Empty<object>() },
            "list_projections" => new { projections = Array.Empty<object>() },
            _ => throw new InvalidOperationException("BREP_INITIAL_SOLID_REQUIRED")
        };
        return output;
    }
    /// <summary>
    /// The placeholder is compared as a string in ValidateCreationSource, so it must always be
    /// produced by this same serialization with the same options. workspaceVersion tells item-set
    /// placeholders apart from single-construction ones.
    /// </summary>
    private static string EmptySource(DesktopCadBrepCreationAuthority authority) => JsonSerializer.Serialize(new { schema = 1, workspaceVersion = authority.IndependentItems ? "empty-brep-item-set" : "empty-brep-construction", project = authority.Project, item = authority.Item }, Json);
    private static void ValidateAuthority(DesktopCadBrepCreationAuthority authority)
    { if (authority.Project == Guid.Empty || authority.Item == Guid.Empty) throw new InvalidDataException("BREP_CREATION_IDENTITY"); }
    /// <summary>
    /// Accepts the exact placeholder for this authority. An item-set authority defers to
    /// ReadItemSet. A single-item source must be a real program, not a placeholder for another
    /// identity or mode, and its project and item must match the authority.
    /// </summary>
    private static void ValidateCreationSource(DesktopCadBrepCreationAuthority authority, string source)
    {
        ValidateAuthority(authority); if (source == EmptySource(authority)) return;
        if (authority.IndependentItems) { ReadItemSet(source, authority); return; }
        // Any leftover workspaceVersion property marks a placeholder that did not match this
        // authority exactly, so it is rejected.
        using var document = JsonDocument.Parse(source); if (document.RootElement.TryGetProperty("workspaceVersion", out _)) throw new InvalidDataException("BREP_CREATION_IDENTITY");
        var program = ReadProgram(source); program.Validate(); if (program.Project != authority.Project || program.Item != authority.Item) throw new InvalidDataException("BREP_CREATION_IDENTITY");
    }
}

public sealed partial class DesktopCadBrepToolWorkspace
{
    private string _source; private DesktopCadBrepResult? _result;
    /// <summary>
    /// Opening from existing source validates the result against the source with no previous,
    /// matching the full evaluation OpenCoreAsync runs. This path sets no creation authority.
    /// </summary>
    private DesktopCadBrepToolWorkspace(string source, DesktopCadBrepResult result, Func<string, string, CancellationToken, Task<DesktopCadBrepResult>> evaluate)
    { _source = source; _result = result; _evaluate = evaluate; ValidateResult(source, null, result); }
    public string SourceJson => _source;
    /// <summary>
    /// Recomputed from the current source on each read, so it changes as soon as _source is
    /// replaced.
    /// </summary>
    public string SourceFingerprint => CadBrepDocumentState.Fingerprint(_source);
    /// <summary>
    /// Features are returned only when the result's selection was taken from the current source's
    /// fingerprint; otherwise the result is stale and this yields null.
    /// </summary>
    public DesktopCadBrepGeometryFeatures? CurrentFeatures => _result?.Selection is { } selection && selection.SourceFingerprint == SourceFingerprint ? selection.Features : null;
    public int AttemptedCalls => _calls.Count;
    public string CatalogVersion => _catalogVersion;
    /// <summary>
    /// Builds an evaluator from the runtime directory and then follows the same opening path as the
    /// overload below.
    /// </summary>
    public static Task<DesktopCadBrepToolWorkspace> OpenAsync(string runtimeDirectory, string source, CancellationToken cancellationToken = default) => OpenAsync(new DesktopCadBrepEvaluator(runtimeDirectory), source, cancellationToken);
    public static async Task<DesktopCadBrepToolWorkspace> OpenAsync(IDesktopCadBrepEvaluator evaluator, string source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(evaluator); await evaluator.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        var workspace = await OpenCoreAsync(source, (next, previous, token) => previous is null ? evaluator.EvaluateAsync(next, token) : evaluator.RebuildAsync(next, previous, token), cancellationToken).ConfigureAwait(false);
        workspace._inspectContinuity = evaluator.InspectContinuityAsync;
        workspace._regionEvaluator = evaluator;
        return workspace;
    }
    /// <summary>
    /// The program is validated before evaluation, so a malformed source fails without calling the
    /// evaluator.
    /// </summary>
    internal static async Task<DesktopCadBrepToolWorkspace> OpenCoreAsync(string source, Func<string, string, CancellationToken, Task<DesktopCadBrepResult>> evaluate, CancellationToken token = default)
    {
        ReadProgram(source).Validate();
        var snapshot = source;
        // The null previous source makes the first evaluation of an opened program a full
        // evaluation rather than a rebuild.
        var result = await evaluate(source, null!, token).ConfigureAwait(false);
        return new DesktopCadBrepToolWorkspace(snapshot, result, evaluate);
    }
}
