/*
 * Validates and freezes saved tool checkpoints, checks proposed rollback sources against them,
 * serves the surface-asset tools, and builds the JSON argument schema for each tool.
 * FreezeCheckpoint is the gate. It checks which fields each schema version may carry, round-trips
 * the checkpoint through the shared Json options, and then checks creation, program, local-region,
 * local-trim, call and selection state. ValidateRollbackSource runs it before comparing a new
 * source. ArgumentSchema maps a tool to its argument record through ArgumentType, exports that
 * record's schema once per type and strictness into ArgumentSchemas, and patches a fresh copy for
 * program definitions and the dropped selection field.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using PriraFen.Modeling;
using TorviNia.Core;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Canonical, WebView-independent session state and B-rep tools. The browser
/// JavaScript layer remains limited to Three.js controls, pointer events and
/// text I/O; all CAD state crossing this boundary is immutable and serializable.
/// </summary>
public sealed partial class DesktopCadBrepToolWorkspace
{
    /// <summary>
    /// Returns a validated, round-tripped copy of a saved checkpoint. Any structural or content
    /// violation throws InvalidDataException with a code naming the failed area.
    /// </summary>
    static DesktopCadBrepToolCheckpoint FreezeCheckpoint(DesktopCadBrepToolCheckpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // Schema v1 and v2 omitted some later state. Absence is never authority over
        // an asset table or route-authority payload: explicit legacy recovery is
        // necessary but not sufficient, and invent nothing.
        var hasSurfaceAssets = checkpoint.SurfaceAssets is
            { Count: > 0 };
        // Only schema versions 1 through 5 are accepted; any other value makes the whole rejection
        // condition below true.
        var legacySchemaHasTrim = checkpoint.Version is 1 or 2 or 3 or 4 or 5;
        // Rejects in any of these cases: version 4 and a non-empty asset table disagree; version 5
        // and a present LocalTrim disagree; a LocalTrim sits beside Creation, LocalRegion or an
        // asset table, or outside catalogs v39–v45; outside versions 4 and 5, version 2 and
        // Creation or version 3 and LocalRegion disagree; Creation and LocalRegion both appear; an
        // asset table is empty or its catalog is outside v21–v45. It also rejects an unsupported
        // catalog, an empty workspace id, null Calls or Selections, or more than 64 selections.
        // Example: version 2 with only Creation passes, while version 2 without Creation throws.
        if (!legacySchemaHasTrim || checkpoint.Version == 4 != hasSurfaceAssets
            || checkpoint.Version == 5 == (checkpoint.LocalTrim is null)
            || (checkpoint.LocalTrim is not null
                && ((checkpoint.Creation is not null ||
                     checkpoint.LocalRegion is not null || checkpoint.SurfaceAssets is not null)
                    || checkpoint.Catalog is not ("desktop-brep-tools-v45" or
                        "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or
                        "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or
                        "desktop-brep-tools-v40" or "desktop-brep-tools-v39"))) ||
            checkpoint.Version is not 4 and not 5
                && (checkpoint.Version == 2 != (checkpoint.Creation is not null)
                    || checkpoint.Version == 3 != (checkpoint.LocalRegion is not null))
            || checkpoint is
                    { Creation: not null, LocalRegion: not null }
            || checkpoint.SurfaceAssets is not null
                && (!hasSurfaceAssets || checkpoint.Catalog is
                        not ("desktop-brep-tools-v45" or
                        "desktop-brep-tools-v35" or
                        "desktop-brep-tools-v25" or
                        "desktop-brep-tools-v44" or
                        "desktop-brep-tools-v34" or
                        "desktop-brep-tools-v24" or
                        "desktop-brep-tools-v43" or
                        "desktop-brep-tools-v33" or
                        "desktop-brep-tools-v23" or
                        "desktop-brep-tools-v42" or
                        "desktop-brep-tools-v32" or
                        "desktop-brep-tools-v22" or
                        "desktop-brep-tools-v41" or
                        "desktop-brep-tools-v31" or
                        "desktop-brep-tools-v21" or
                        "desktop-brep-tools-v40" or
                        "desktop-brep-tools-v30" or
                        "desktop-brep-tools-v39" or
                        "desktop-brep-tools-v29" or
                        "desktop-brep-tools-v38" or
                        "desktop-brep-tools-v28" or
                        "desktop-brep-tools-v37" or
                        "desktop-brep-tools-v27" or
                        "desktop-brep-tools-v36" or
                        "desktop-brep-tools-v26")) ||
            !DesktopCadBrepToolCatalog.IsSupported(checkpoint.Catalog) || checkpoint.WorkspaceId ==
            Guid.Empty || checkpoint.Calls is null || checkpoint.Selections is null ||
            checkpoint.Selections.Count > 64)
            throw new InvalidDataException("BREP_TOOL_CHECKPOINT_VERSION_OR_LIMIT");
        // A byte-copy of the caller's JSON objects is not an immutable checkpoint.
        // Round-trip through JSON and preserve that immutable form.
        var frozen = JsonSerializer.Deserialize<DesktopCadBrepToolCheckpoint>(JsonSerializer.Serialize(checkpoint, Json
        ), Json)
            !;
        // hasSurfaceAssets was computed on the caller's checkpoint before the round trip. The
        // deserialized table is passed with the workspace id through
        // DesktopCadBrepSurfaceAssets.Freeze and replaced by its result.
        if (hasSurfaceAssets)
            frozen = frozen with
            {
                SurfaceAssets = DesktopCadBrepSurfaceAssets.Freeze(frozen.WorkspaceId,
                frozen.SurfaceAssets)
            };
        var creation = frozen.Creation;
        // Independent-item creation is limited to catalogs v38 through v45 and must carry no saved
        // selections and no asset table.
        if (creation is not null &&
            (creation.IndependentItems &&
                (frozen.Catalog is not ("desktop-brep-tools-v45" or
                "desktop-brep-tools-v44" or
                "desktop-brep-tools-v43" or
                "desktop-brep-tools-v42" or
                "desktop-brep-tools-v41" or
                "desktop-brep-tools-v40" or
                "desktop-brep-tools-v39" or
                "desktop-brep-tools-v38") ||
                frozen.Selections.Count != 0 ||
                frozen.SurfaceAssets is not null)))
            throw new InvalidDataException("BREP_ITEM_SET_AUTHORITY");
        if (creation is not null)
        {
            DesktopCadBrepToolCatalog.Get("create_solid", frozen.Catalog);
            ValidateCreationSource(creation, frozen.Source);
            // A non-empty item set must name this checkpoint's workspace. A source equal to
            // EmptySource for this creation skips the item-set read entirely.
            if (creation.IndependentItems && frozen.Source != EmptySource(creation) && ReadItemSet(
                frozen.Source, creation).Workspace !=
                frozen.WorkspaceId)
            {
                throw new InvalidDataException("BREP_ITEM_SET_IDENTITY");
            }

            // An empty creation source has nothing to select, so any saved selection makes the
            // checkpoint invalid.
            if (frozen.Source == EmptySource(creation) && frozen.Selections.Count != 0)
                throw new InvalidDataException("BREP_TOOL_RECOVERY_SELECTION");
        }
        else
        {
            // A checkpoint without Creation must hold a source that parses as a program and passes
            // that program's own validation.
            var program = ReadProgram(frozen.Source);
            program.Validate();
        }

        var localRegion = frozen.LocalRegion;
        if (localRegion is not null)
        {
            // The region's authorization scope must name the checkpoint's own catalog before the
            // region state is checked against the source.
            if (localRegion.Scope.Catalog != frozen.Catalog)
                throw new InvalidDataException("LOCAL_REGION_AUTHORIZATION_SCOPE");
            ValidateLocalRegionState(localRegion, frozen.Source);
        }

        var localTrim = frozen.LocalTrim;
        if (localTrim is not null)
        {
            // Same catalog rule for the local trim scope, with its own error code.
            if (localTrim.Scope.Catalog != frozen.Catalog)
                throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_SCOPE");
            ValidateLocalTrimState(localTrim, frozen.Source);
        }

        // Every saved selection must carry exactly this fingerprint of the frozen source, so
        // selections taken on another source are rejected.
        string sourceFingerprint = CadBrepDocumentState.Fingerprint(frozen.Source);
        // Ordinal comparison, so ids differing only in case count as distinct; a repeated id fails
        // on Add.
        HashSet<string> calls = new(StringComparer.Ordinal);
        // Each call needs an id of 1 to 64 ASCII letters, digits, '-' or '_', unique in the
        // checkpoint, and a 64-hex request hash. Its receipt must echo the id, have status success
        // or failed, carry a 64-hex source fingerprint and a non-empty code, and hold an object as
        // Data. One bad call rejects the whole checkpoint.
        foreach (
            DesktopCadBrepSavedCall call in frozen.Calls)
            if (call is null || call.Id is not
                { Length: >= 1 and <= 64 } ||
                call.Id.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_') ||
                !calls.Add(call.Id) || !IsHash(call.RequestHash) || call.Receipt is null ||
                call.Receipt.CallId !=
                call.Id || call.Receipt.Status is not ("success" or "failed") ||
                !IsHash(call.Receipt.SourceFingerprint) || string.IsNullOrEmpty(call.Receipt.Code) ||
                call.Receipt.Data.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("BREP_TOOL_CHECKPOINT_CALL");
        // Selection ids must parse in Guid format N (32 hex digits, no hyphens), must not be
        // Guid.Empty, and must be unique as strings. Each selection needs 1 to 64 distinct,
        // non-blank keys under ordinal comparison.
        HashSet<string> selections = new(StringComparer.Ordinal);
        foreach (
            DesktopCadBrepSavedSelection selection in frozen.Selections)
            if (selection is null || !Guid.TryParseExact(selection.Id, "N", out Guid selectionId)
                || selectionId == Guid.Empty || !selections.Add(selection.Id) || selection.SourceFingerprint != sourceFingerprint || selection.Keys is null ||
            selection.Keys.Count is < 1 or > 64
            || selection.Keys.Any(string.IsNullOrWhiteSpace) ||
            selection.Keys.Distinct(StringComparer.Ordinal).Count() != selection.Keys.Count)
                throw new InvalidDataException("BREP_TOOL_CHECKPOINT_SELECTION");
        // The result is the deserialized copy, never the caller's instance.
        return frozen;
    }

    /// <summary>
    /// True only for a string of exactly 64 characters that are all hex digits; Uri.IsHexDigit
    /// accepts upper and lower case, and null fails the pattern.
    /// </summary>
    static bool IsHash(string? value)
    {
        return value is
        {
            Length: 64
        } && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Checks that a proposed rollback source fits the checkpoint. The checkpoint first goes
    /// through FreezeCheckpoint, so every rule there also applies here.
    /// </summary>
    internal static void ValidateRollbackSource(
        DesktopCadBrepToolCheckpoint checkpoint,
        string source)
    {
        var frozen = FreezeCheckpoint(checkpoint);
        var localRegion = frozen.LocalRegion;
        if (localRegion is not null)
        {
            // Replay climbs from an empty document. Historical object identity is not
            // accepted as evidence unless it matches the replayed post-bake document.
            var replay = localRegion with
            {
                ReplacementInstance =
                source == localRegion.Scope.Source ? null : localRegion.ReplacementInstance
            };
            // When the source equals the region's scope source, the replacement instance was
            // cleared above, so validation treats nothing as baked yet. For any other source, the
            // recorded instance is kept and checked.
            ValidateLocalRegionState(replay, source);
        }

        var localTrim = frozen.LocalTrim;
        if (localTrim is not null)
        {
            // Same replay rule for the trim: the inserted instance is checked only when the source
            // differs from the trim scope's source.
            var replay = localTrim with
            {
                InsertedInstance =
                source == localTrim.Scope.Source ? null : localTrim.InsertedInstance
            };
            ValidateLocalTrimState(replay, source);
        }

        var creation = frozen.Creation;
        if (creation is not null)
        {
            // Creation checkpoints only need the source to satisfy the creation rules, and the
            // program scope comparison below is skipped.
            ValidateCreationSource(creation, source);
            return;
        }

        // The rollback source must be a valid program on its own and must target the same project
        // and item as the checkpoint's program; other program differences are allowed.
        var baseProgram = ReadProgram(source);
        baseProgram.Validate();
        var checkpointProgram = ReadProgram(frozen.Source);
        if (baseProgram.Project != checkpointProgram.Project || baseProgram.Item !=
            checkpointProgram.Item)
            throw new InvalidDataException("BREP_ACTION_ROLLBACK_SCOPE");
    }

    /// <summary>
    /// Serves the asset tools. list_nurbs_assets and read_nurbs_asset are matched by name, and any
    /// other tool name falls through to registration.
    /// </summary>
    object? DispatchSurfaceAsset(DesktopCadBrepToolRequest request)
    {
        // Asset contents are intentionally not returned to the model as a large
        // blob. These read-only tools are Nulla-only and expose only bounded, typed
        // facts needed to verify reuse without bypassing the tool gateway.
        if (request.Tool == "list_nurbs_assets")
        {
            Arguments<Empty>(request);
            // Returns summaries only, in the table's order.
            return new { assets = _surfaceAssets.Select(AssetSummary).ToArray() };
        }

        if (request.Tool == "read_nurbs_asset")
        {
            // Resolve receives the workspace id, the current table and the requested hash, and the
            // reply pairs the hash as given with what Resolve returns.
            var reference = Arguments<SurfaceAssetReference>(request);
            return new
            {
                hash = reference.Sha256,
                asset = DesktopCadBrepSurfaceAssets.Resolve(_workspaceId, _surfaceAssets,
                reference.Sha256)
            };
        }

        var input = Arguments<SurfaceAssetDefinition>(request);
        var before = _surfaceAssets.Count;
        // Parameters are reserialized into an element with the shared Json options. Register
        // returns a new table and, through the out parameter, the asset it stored or matched.
        var registered = DesktopCadBrepSurfaceAssets.Register(_workspaceId, _surfaceAssets,
        JsonSerializer.SerializeToElement(
            input.Parameters, Json), out DesktopCadBrepSurfaceAsset asset);
        // The field is replaced by the returned table rather than edited in place.
        _surfaceAssets = registered;
        // Reuse is inferred from the count: if registration added no entry, the definition matched
        // an existing asset. applied is always false in this reply.
        return new
        {
            asset = AssetSummary(asset),
            reused = registered.Count == before,
            applied = false
        };
    }

    /// <summary>
    /// Exposes only version, kind, hash, byte size and control-point count, never the asset
    /// contents.
    /// </summary>
    static object AssetSummary(DesktopCadBrepSurfaceAsset asset)
    {
        return new
        {
            version = asset.Version,
            kind = asset.Kind,
            hash = asset.Sha256,
            bytes = asset.Bytes,
            controlPoints = asset.ControlPoints
        };
    }

    /// <summary>
    /// Builds the argument schema for a tool in a given catalog, defaulting to v45.
    /// </summary>
    public static JsonElement ArgumentSchema(string tool, string catalog =
        "desktop-brep-tools-v45")
    {
        // Keep this schema independent of WebView; Nulla receives the exact same
        // bounded operation contract that the UI commands use.
        var schema = ParameterSchema(ArgumentType(tool, catalog));
        // Parsing into a fresh mutable node means the patches below never touch the cached element
        // shared by other callers.
        var node = JsonNode.Parse(schema.GetRawText())!.AsObject();
        // Program tools type their definition as a raw JsonElement, which carries no shape. The
        // full program schema for this catalog is inserted in its place.
        if (tool is "create_surface_program" or "revise_created_program")
            node["properties"]["definition"] = ProgramSchema(catalog);
        // For set_item_set, the program schema goes into the definition of each element of the
        // items array.
        if (tool == "set_item_set")
            node["properties"]["items"]["items"]["properties"]["definition"] =
                ProgramSchema(catalog);
        // Remove the browser-only selection envelope without rebuilding the
        // schema, so request-field descriptions and defaults remain one source.
        if (node["properties"] is JsonObject properties && properties.Remove("selection"))
            if (node["required"] is JsonArray required)
                for (int i = required.Count - 1; i >= 0; i--)
                    if (required[i]?.GetValue<string>() == "selection")
                        required.RemoveAt(i);
        // The required list was scanned backwards, so RemoveAt never shifts an entry that has not
        // yet been checked. The patched node is then returned as an element.
        return JsonSerializer.SerializeToElement(node, Json);
    }

    /// <summary>
    /// Builds the program definition schema. Catalogs v42 through v45 also get an
    /// x-nodeParameterContracts extension taken from DesktopCadBrepNodeParameters.Describe.
    /// </summary>
    static JsonObject ProgramSchema(string catalog)
    {
        JsonElement schema = ParameterSchema(
            typeof(DesktopCadBrepSurfaceProgramDefinition));
        // A fresh node is built on each call because the result is attached inside another schema,
        // and a JsonNode can have only one parent.
        var node = JsonNode.Parse(schema.GetRawText())!.AsObject();
        if (catalog is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or
            "desktop-brep-tools-v43" or "desktop-brep-tools-v42")
            node["x-nodeParameterContracts"] =
        JsonNode.Parse(DesktopCadBrepNodeParameters.Describe(
                catalog).GetRawText());
        return node;
    }

    /// <summary>
    /// Compiles a definition for the given project and item against the workspace's current asset
    /// table and catalog version. Compile failures are rethrown with the tool's argument schema
    /// attached.
    /// </summary>
    string CompileAuthorProgram(
        DesktopCadBrepToolRequest request,
        Guid project,
        Guid item,
        JsonElement definition)
    {
        try
        {
            // Validation and SHA normalize without making the asset current.
            // Committing the command/project revision promotes this whole set.
            // Every editable node payload is a closed disjoint type, with a local
            // discriminator written before validation so a self-describing tool
            // result can be pasted back without consulting neighbouring arguments.
            return DesktopCadBrepSurfaceProgram.Compile(project, item,
            _workspaceId, definition,
            _surfaceAssets, CatalogVersion);
        }
        catch (InvalidDataException exception)
        {
            // Data errors keep their own message as the code, and the exception carries the tool's
            // argument schema for the current catalog version.
            throw new
            DesktopCadBrepArgumentsException(
                ArgumentSchema(request.Tool,
                    CatalogVersion), exception,
                    exception.Message);
        }
        catch (JsonException exception)
        {
            // Malformed JSON is reported under the generic BREP_TOOL_ARGUMENTS code instead of the
            // parser's message.
            throw new
            DesktopCadBrepArgumentsException(
                ArgumentSchema(request.Tool,
                    CatalogVersion), exception,
                    "BREP_TOOL_ARGUMENTS");
        }
    }

    /// <summary>
    /// Web defaults give camelCase names, case-insensitive property matching and numbers read from
    /// strings. On top of these, unknown members are errors, nesting is capped at 32, and required
    /// constructor parameters must be present. ArgumentSchemas caches exported schemas keyed by
    /// argument type and strict flag.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth =
        32,
        RespectRequiredConstructorParameters = true
    }; static readonly ConcurrentDictionary<(Type Type, bool Strict), JsonElement> ArgumentSchemas =
    new();

    /// <summary>
    /// Exports the JSON schema for a type once per strictness and returns the cached element
    /// afterwards.
    /// </summary>
    internal static JsonElement ParameterSchema(Type type, bool strict = false)
    {
        // Host and provider calls reuse the same options and are cheap enough,
        // but schema export is the denominator in the prompt-token efficiency
        // ratio. Cache only complete, immutable element graphs.
        return ArgumentSchemas.GetOrAdd((type, strict), static key =>
        {
            // Works on a copy so the shared Json instance is never changed, and gives the copy an
            // explicit reflection resolver for the exporter to read type information from.
            var tracked = new JsonSerializerOptions(Json)
            {
                TypeInfoResolver = new DefaultJsonTypeInfoResolver()
            };
            // Strict mode undoes two Web defaults: property names must match case exactly, and
            // numbers must be JSON numbers rather than strings.
            if (key.Strict)
            {
                tracked.PropertyNameCaseInsensitive = false;
                tracked.NumberHandling = JsonNumberHandling.Strict;
            }

            // Every exported node passes through this transform, and the exporter keeps whichever
            // node it returns.
            var schemaOptions =
            new JsonSchemaExporterOptions
            {
                TransformSchemaNode = static (context, node) =>
                {
                    // A non-empty root schema node whose "type" is missing or not the string
                    // "object" is forced to "object". Nested nodes keep their exported type.
                    if (context.Path.IsEmpty && node is JsonObject
                        {
                            Count: > 0
                        } obj &&
                        obj.GetValueKind() == JsonValueKind.Object && (
                            obj["type"]?.GetValueKind() != JsonValueKind.String ||
                            obj["type"]!.GetValue<string>() !=
                            "object"))
                        obj["type"] =
                    "object";
                    // If an action boundary types a payload as a bare CAD command
                    // string, its structured description is the protocol it requires.
                    if (node is JsonObject
                    {
                        Count: > 0
                    } commandObject &&
                        commandObject.GetValueKind() == JsonValueKind.Object &&
                        commandObject["$ref"]?.GetValueKind() == JsonValueKind.String &&
                        commandObject["$ref"]!.GetValue<string>() ==
                        "#/$defs/DesktopCadBrepActionCommand" &&
                        commandObject["$defs"]?.GetValueKind() == JsonValueKind.Object &&
                        commandObject["$defs"]!.AsObject().TryGetPropertyValue(
                            "DesktopCadBrepActionCommand",
                            out JsonNode? commandDefinition) &&
                        commandDefinition is JsonObject target &&
                        target.GetValueKind() == JsonValueKind.Object)
                    {
                        // The referencing node's own keys, such as a description, are copied onto
                        // the command definition and overwrite same-named keys. $ref and $defs are
                        // left behind, so the returned node is the definition inlined.
                        foreach (var property in commandObject)
                            if (property.Key != "$ref" && property.Key != "$defs")
                                target[property.Key] = property.Value.DeepClone();
                        // A note is added to the inlined definition pointing callers to the
                        // structured form over the raw string.
                        target["x-rawString"] =
                    "Raw argv string retained for lossless input recovery; prefer this structured object.";
                        // A clone is returned because target still belongs to the $defs object,
                        // and a JsonNode may have only one parent.
                        return target.DeepClone();
                    }

                    // Every other node passes through unchanged.
                    return node;
                }
            };
            // Serializing the finished node yields an element that can be shared from the cache
            // without later edits reaching it.
            return JsonSerializer.SerializeToElement(
                JsonSchemaExporter.GetJsonSchemaAsNode(tracked, key.Type, schemaOptions), tracked);
        });
    }

    /// <summary>
    /// Maps a tool to its argument record. The catalog is consulted first: any entry with an
    /// EdgeKind takes Edge whatever its name, so the switch only sees the remaining tools.
    /// </summary>
    static Type ArgumentType(string tool, string catalog)
    {
        if (DesktopCadBrepToolCatalog.Get(tool, catalog).EdgeKind is not null)
            return typeof(Edge);
        switch (tool)
        {
            // Listing and inspection tools take an empty argument object.
            case "list_edges":
            case "list_lofts":
            case "list_items":
            case "list_parameters":
            case "list_control_points":
            case "list_nurbs_surfaces":
            case "list_sketch_corners":
            case "search_local_region":
            case "list_patch_points":
            case "list_nurbs_assets":
            case "list_path_sweeps":
            case "list_projections":
            case "list_sketches":
            case "list_guides":
            case "list_datums":
            case "inspect_local_trim_scope": return typeof(Empty);

            case "select_edges":
                return typeof(
                Select);

            case "find_edges":
                return typeof(EdgeQueryInput);
            case "measure":
            // These three tools share one selection argument.
            case "inspect_continuity":
            case "list_variable_starts":
                return typeof(SelectionInput);
            case "variable_fillet":
                return typeof(VariableFilletInput);
            case "corner_setback":
                return typeof(CornerSetbackInput);
            case "face_fillet":
                return typeof(FaceFilletInput);
            case "full_round":
                return typeof(FullRoundInput);
            case "sketch_fillet":
                return typeof(SketchFilletInput);
            case "sketch_chamfer":
                return typeof(SketchChamferInput);
            case "set_nurbs_asset":
                return typeof(SurfaceAssetApplication);
            case "set_nurbs_surface":
                return typeof(NurbsSurfaceDefinition);
            case "set_path_sweep":
                return
                typeof(PathSweepDefinition);
            case "set_patch_points":
                return typeof(PatchPoints);
            case "set_patch_order":
                return typeof(PatchOrder);
            case "set_loft_sections":
                return typeof(LoftSections);
            case "copy_loft_section":
                return typeof(LoftCopy);
            case "set_projection_region":
                return
                typeof(ProjectionRegion);
            case "set_spatial_loft": return typeof(DesktopCadBrepSpatialLoftEdit);
            case "set_sketch_origin":
                return typeof(SketchOrigin);
            case "set_sketch_points":
                return typeof(SketchPoints);
            case "set_sketch_constraint":
                return typeof(SketchConstraint);
            case "add_sketch_constraint":
                return typeof(NewSketchConstraint);
            case "remove_sketch_constraint":
                return typeof(RemoveSketchConstraint);
            case "set_control_point":
                return typeof(ControlPoint);
            case "set_guide_coordinates":
                return typeof(GuideCoordinates);
            case "set_parameter":
                return typeof(Parameter);
            case "box_cut":
            // Cut and union both take the same Box arguments.
            case "box_union":
                return typeof(Box);
            case "cylinder_cut":
                return typeof(Cylinder);
            case "cut_sketch":
                return typeof(SketchCut);
            case "shell":
                return typeof(Shell);
            case "read_nurbs_asset":
                return typeof(SurfaceAssetReference);
            case "register_nurbs_asset":
                return typeof(SurfaceAssetDefinition);
            case "inspect_engineering":
                return typeof(EngineeringInput);
            case "inspect_export":
                return typeof(ExportInspectionInput);
            case "set_item_set":
                return typeof(ItemSetInput);
            case "replace_local_nurbs_region":
                return
                typeof(LocalRegionRationalDefinition);
            case "replace_local_region":
                return typeof(LocalRegionControlNet);
            case "insert_local_trim_patch":
                return typeof(LocalTrimParameters);
            case "create_surface_program":
            // Both program tools share one record, and ArgumentSchema then replaces the schema of
            // its definition.
            case "revise_created_program": return typeof(
                InitialSurfaceProgram);
            case "create_solid":
                return typeof(
                InitialSolid);
            case "add_datum_plane":
                return typeof(AddDatumInput);
            case "set_datum_plane":
                return typeof(
                SetDatumInput);
            case "bind_sketch_datum":
                return typeof(BindDatumInput);
            case "unbind_sketch_datum":
                return typeof(
                UnbindDatumInput);
            // Callers have already validated that `tool` belongs to one exact
            // immutable catalog. Keep this an unreachable guard rather than an
            // interface translation table, so schemas cannot drift from dispatch.
            default:
                throw new InvalidOperationException("BREP_TOOL_ARGUMENT_CONTRACT_MISSING: " + tool);
        }
    }

    /// <summary>
    /// create_solid arguments: a single Kind string, which must be present because the shared
    /// options enforce required constructor parameters.
    /// </summary>
    sealed record InitialSolid(string Kind);
    /// <summary>
    /// Definition stays a raw JsonElement so any program shape binds here; its real schema is
    /// supplied by ProgramSchema.
    /// </summary>
    sealed record InitialSurfaceProgram(JsonElement Definition);
    sealed partial record PatchPoints(
        string Node,
        IReadOnlyList<DesktopCadBrepPatchEdit> Points);
}
