/*
 * Routes one tool request in the B-rep workspace to its handler and returns an anonymous reply
 * object, or throws with an error code as the message. The order of tests matters: local trim
 * tools, the trim lock, item-set mode, surface assets, creation for an empty workspace and local
 * region tools each return before the current program is read. The read-only tools that follow
 * answer from _result.Selection and the program parsed from _source. Edit tools build candidate
 * source text in next. When it differs from _source, it is checked against an active local region,
 * evaluated and validated, and only then committed with _selections cleared. Many listing and edit
 * calls take flags set by CatalogVersion, so one source can list differently per catalog version.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

public sealed partial class DesktopCadBrepToolWorkspace
{
    /// <summary>
    /// Every path either returns a reply object or throws an exception whose message is a code such
    /// as LOCAL_PATCH_LOCKED_FEATURE or BREP_SELECTION_REQUIRED. descriptor is used only for its
    /// EdgeKind in the edit chain, and token goes to every awaited handler and to the evaluator.
    /// </summary>
    private async Task<object> DispatchAsync(DesktopCadBrepToolRequest request, DesktopCadBrepTool descriptor, CancellationToken token)
    {
        // Local trim tools are routed first. They must still be reachable while a trim holds the
        // lock checked just below.
        if (request.Tool is "inspect_local_trim_scope" or "insert_local_trim_patch")
        {
            // The trim handler gets only the request and token. It runs in every workspace mode,
            // item-set and empty included.
            return await DispatchLocalTrimAsync(request, token).ConfigureAwait(false);
        }
        // While a local trim is active, only these read-only tools get through. Every other tool,
        // edits included, is refused before any other dispatch is tried. This check must stay
        // ahead of the item-set, creation and region branches.
        if (_localTrim is not null && request.Tool is not ("list_edges" or "find_edges" or "select_edges" or "measure" or "inspect_continuity" or "inspect_engineering" or "inspect_export" or "list_parameters"))
        {
            // The allowed tools read or inspect. list_parameters gets through but set_parameter
            // does not, so values can be read and not changed while a trim is active.
            throw new InvalidOperationException("LOCAL_PATCH_LOCKED_FEATURE");
        }
        // Item-set mode captures every tool. Once IsItemSet is true, no later branch in this
        // method runs.
        if (IsItemSet || request.Tool is "set_item_set" or "list_items")
        {
            // set_item_set and list_items go to the item-set handler even while IsItemSet is
            // false.
            return await DispatchItemSetAsync(request, token).ConfigureAwait(false);
        }
        if (request.Tool is "register_nurbs_asset" or "list_nurbs_assets" or "read_nurbs_asset")
        {
            // Asset registration and reading run synchronously and come before the creation
            // branch, so they also work in an empty workspace.
            return DispatchSurfaceAsset(request);
        }
        // An empty workspace sends every tool to creation. The branches below can therefore assume
        // _result and _source describe an existing program.
        if (IsEmpty || request.Tool is "create_solid" or "create_surface_program" or "revise_created_program")
        {
            // The three creation tools are routed here even when a program exists, so they never
            // reach the edit chain below.
            return await DispatchCreationAsync(request, token).ConfigureAwait(false);
        }
        if (request.Tool is "search_local_region" or "replace_local_region" or "replace_local_nurbs_region")
        {
            // Local region tools are reached only with a program present and no trim active. An
            // active _localRegion is checked again near the end of this method for every edit.
            return await DispatchLocalRegionAsync(request, token).ConfigureAwait(false);
        }
        // Everything from here on reads the catalog and the program that match the current
        // _source. Both are taken once per request.
        var catalog = _result.Selection;
        // program is used for node lookups and for resolving face references. Helpers that receive
        // _source as text read it themselves.
        var program = ReadProgram(_source);
        if (request.Tool == "list_datums")
        {
            // Arguments are still parsed for tools that take none, so a request carrying
            // unexpected arguments can be rejected.
            Arguments<Empty>(request);
            // Only datumPlane nodes are reported, each with its Id as label, its instance and its
            // parameters.
            return new
            {
                datums = program.Nodes.Where(node => node.Kind == "datumPlane").Select(node => new { label = node.Id, instance = node.Instance, plane = node.Parameters.Clone() }).ToArray(),
            };
        }
        // Engineering and export inspection each have their own async handler; the trim lock above
        // lets both through.
        if (request.Tool == "inspect_engineering")
        {
            return await DispatchEngineeringAsync(request, token).ConfigureAwait(false);
        }
        if (request.Tool == "inspect_export")
        {
            return await DispatchExportInspectionAsync(request, token).ConfigureAwait(false);
        }
        if (request.Tool == "list_variable_starts")
        {
            // Arguments reads the request's arguments as the given record type. This tool needs a
            // selection that resolves to exactly one edge key.
            var input = Arguments<SelectionInput>(request);
            var keys = SelectionKeys(input.Selection);
            // A selection with zero keys, or with two or more, fails here before the catalog is
            // searched.
            if (keys.Length != 1)
            {
                throw new InvalidOperationException("VARIABLE_FILLET_SINGLE_EDGE_REQUIRED");
            }
            // The selection must resolve to exactly one edge, and that edge must exist in the
            // current catalog, or Single throws.
            var edge = catalog.Edges.Single(candidate => candidate.Key == keys[0]);
            // ToDictionary throws if two nodes share an instance, so instances are expected to be
            // unique within a program.
            var names = program.Nodes.ToDictionary(node => node.Instance, node => node.Id, EqualityComparer<Guid>.Default);
            // Each allowed start face is turned into its public form through ToPublic with the
            // instance-to-id map built above.
            return new { faces = edge.VariableFilletStartFaces.Select(face => ToPublic(face, names)).ToArray(), };
        }
        if (request.Tool == "list_sketch_corners")
        {
            Arguments<Empty>(request);
            // Corners are listed from the source text by the same class whose Insert serves
            // sketch_fillet and sketch_chamfer below.
            return new
            {
                corners = DesktopCadBrepSketchCorner.List(_source).ToArray(),
            };
        }
        if (request.Tool == "list_nurbs_surfaces")
        {
            Arguments<Empty>(request);
            // Each nurbsFace node is returned with its Id as output and its current parameters as
            // evaluation, in program order.
            return new
            {
                nurbsSurfaces = program.Nodes.Where(node => node.Kind == "nurbsFace")
                    .Select(node => new
                    {
                        output = node.Id,
                        evaluation = node.Parameters,
                    })
                    .ToArray(),
            };
        }
        if (request.Tool == "list_patch_points")
        {
            Arguments<Empty>(request);
            // Patch points come from a new JSON parse of _source rather than from program.
            // set_patch_points and set_patch_order below change them through the same class.
            return new
            {
                patchPoints = DesktopCadBrepBoundaryPatch.List(JsonNode.Parse(_source)!.AsObject()),
            };
        }
        if (request.Tool == "list_guides")
        {
            Arguments<Empty>(request);
            // Each boolean is true for a fixed set of catalog versions. For this one the set is
            // desktop-brep-tools-v15 to v45, so v14 and earlier get the reduced guide listing.
            return new
            {
                guides = DesktopCadBrepGuides.List(
                    _source,
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16"),
            };
        }
        if (request.Tool == "list_lofts")
        {
            Arguments<Empty>(request);
            // Each sketchLoft node is listed with its label and its inputs as the section list, in
            // program order.
            return new
            {
                lofts = program.Nodes.Where(node => node.Kind == "sketchLoft").Select(node => new { label = node.Id, sections = node.Inputs }).ToArray(),
            };
        }
        if (request.Tool == "list_sketches")
        {
            Arguments<Empty>(request);
            // set_sketch_origin, set_sketch_points and the constraint tools below edit these
            // sketches through the same DesktopCadBrepSketches class.
            return new
            {
                sketches = DesktopCadBrepSketches.List(_source),
            };
        }
        if (request.Tool == "list_control_points")
        {
            Arguments<Empty>(request);
            // Both flags depend only on CatalogVersion. The first is true from v4 to v45 and the
            // second from v24 to v45, so a catalog older than v4 passes both as false.
            return new
            {
                controlPoints = DesktopCadBrepControlPoints.List(
                    _source,
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v10" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16" or "desktop-brep-tools-v9" or "desktop-brep-tools-v8" or "desktop-brep-tools-v7" or "desktop-brep-tools-v6" or "desktop-brep-tools-v5" or "desktop-brep-tools-v4",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26"),
            };
        }
        if (request.Tool == "list_parameters")
        {
            Arguments<Empty>(request);
            // Each of the eighteen flags turns on at one catalog version and stays on to v45. In
            // order, they start at v5, v6, v9, v11, v15, v19, v23, v25, v27, v30, v32, v33, v36,
            // v37, v39, v40, v41 and v45. A v20 catalog, for example, gets the first six true and
            // the rest false.
            return new
            {
                parameters = DesktopCadBrepParameters.List(
                    _source,
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v10" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16" or "desktop-brep-tools-v9" or "desktop-brep-tools-v8" or "desktop-brep-tools-v7" or "desktop-brep-tools-v6" or "desktop-brep-tools-v5",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v10" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16" or "desktop-brep-tools-v9" or "desktop-brep-tools-v8" or "desktop-brep-tools-v7" or "desktop-brep-tools-v6",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v10" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16" or "desktop-brep-tools-v9",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36" or "desktop-brep-tools-v35" or "desktop-brep-tools-v34" or "desktop-brep-tools-v33" or "desktop-brep-tools-v32" or "desktop-brep-tools-v31" or "desktop-brep-tools-v30" or "desktop-brep-tools-v29" or "desktop-brep-tools-v28" or "desktop-brep-tools-v27" or "desktop-brep-tools-v26" or "desktop-brep-tools-v25" or "desktop-brep-tools-v24" or "desktop-brep-tools-v23" or "desktop-brep-tools-v22" or "desktop-brep-tools-v21" or "desktop-brep-tools-v20" or "desktop-brep-tools-v19",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40",
                    CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41",
                    CatalogVersion == "desktop-brep-tools-v45"),
            };
        }
        if (request.Tool == "list_projections")
        {
            Arguments<Empty>(request);
            // Each projectTrim node is reported with the text under its keep parameter.
            // GetProperty throws when a node has no keep property, and GetString gives null for a
            // JSON null.
            return new
            {
                projections = program.Nodes
                    .Where(node => node.Kind == "projectTrim")
                    .Select(node => new
                    {
                        output = node.Id,
                        keep = node.Parameters.GetProperty("keep").GetString(),
                    })
                    .ToArray(),
            };
        }
        if (request.Tool == "list_path_sweeps")
        {
            Arguments<Empty>(request);
            // Each pathRectSweep node is returned with its Id and full parameters. set_path_sweep
            // below writes new parameters through DesktopCadBrepPathSweep.
            return new
            {
                pathSweeps = program.Nodes
                    .Where(node => node.Kind == "pathRectSweep")
                    .Select(node => new
                    {
                        output = node.Id,
                        path = node.Parameters,
                    })
                    .ToArray(),
            };
        }
        if (request.Tool == "list_edges")
        {
            Arguments<Empty>(request);
            var names = program.Nodes.ToDictionary(node => node.Instance, node => node.Id, EqualityComparer<Guid>.Default);
            // Edges are listed in catalog order by their two faces in public form, with the
            // selectable flag and the measurement. Catalog keys are not in the reply, so an edge
            // is chosen through select_edges by its face pair.
            return new
            {
                nativeEdgeCount = catalog.NativeEdgeCount,
                unrepresentedEdgeCount = catalog.UnrepresentedEdgeCount,
                identity = "registered-source-role-pairs",
                edges = catalog.Edges.Select(edge => new
                {
                    faces = edge.Faces.Select(face => ToPublic(face, names)),
                    selectable = edge.Selectable,
                    measurement = edge.Measurement,
                }).ToArray(),
            };
        }
        if (request.Tool == "find_edges")
        {
            // FindEdges gets the parsed program, the catalog and the typed query, and builds its
            // own reply.
            return FindEdges(program, catalog, Arguments<EdgeQueryInput>(request));
        }
        // Of the branches in this method before the edit chain, only select_edges writes a field:
        // it adds one entry to _selections.
        if (request.Tool == "select_edges")
        {
            // Each accepted pair yields one catalog key, in request order. The keys are stored
            // under a new identifier that can then be passed as a selection.
            var input = Arguments<Select>(request);
            // Between 1 and 64 pairs are allowed per selection. A null or empty list is refused
            // with the same code as an oversized one.
            if (input.Pairs is null || input.Pairs.Length is < 1 or > 64)
            {
                throw new InvalidDataException("BREP_SELECTION_REQUIRED");
            }
            var keys = new List<string>();
            foreach (var pair in input.Pairs)
            {
                // A null pair, or one without exactly two references, fails before any face is
                // resolved.
                if (pair is null || pair.Length != 2)
                {
                    throw new InvalidDataException("BREP_SELECTION_IDENTITY");
                }
                // Both references are resolved against the current program before the catalog is
                // searched.
                var first = Resolve(program, pair[0]);
                var second = Resolve(program, pair[1]);
                // An edge is matched by its two faces in role terms, compared with the Role
                // comparer. Exactly one selectable edge must match, and the two faces must differ.
                // Otherwise the reference has to be rebound.
                var edges = catalog.Edges.Where(edge => edge.Faces.SequenceEqual([first, second])).ToArray();
                if (first == second || edges.Length != 1 || !edges[0].Selectable)
                {
                    throw new InvalidOperationException("RequiresRebinding");
                }
                // A role match is not enough. The pair must also list the faces in the same order
                // the catalog stores them; a reversed pair fails here.
                if (!edges[0].Faces.SequenceEqual([first, second]))
                {
                    throw new InvalidDataException("BREP_REFERENCE_ORDER");
                }
                keys.Add(edges[0].Key);
            }
            // The same edge cannot appear twice, even when it is reached through different pairs.
            if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Count)
            {
                throw new InvalidDataException("BREP_SELECTION_DUPLICATE");
            }
            // At most 64 selection sets are kept. The store is emptied only by a committed edit,
            // so read-only requests can fill it.
            if (_selections.Count >= 64)
            {
                throw new InvalidOperationException("BREP_SELECTION_SET_LIMIT");
            }
            // The "N" format gives 32 hexadecimal digits without hyphens.
            var identifier = Guid.NewGuid().ToString("N");
            // The selection keeps the fingerprint current at creation, so its keys can later be
            // tied to the source they came from.
            _selections.Add(identifier, (SourceFingerprint, [.. keys]));
            // The reply gives the new identifier, the number of edges it holds and the fingerprint
            // stored with it.
            return new { selection = identifier, edgeCount = keys.Count, sourceFingerprint = SourceFingerprint };
        }
        if (request.Tool == "measure")
        {
            // The reply labels values as source-mm and returns each edge's catalog Measurement as
            // it stands.
            var input = Arguments<SelectionInput>(request);
            // Measurements come back in the same order as the selection keys, and each key must
            // match exactly one catalog edge.
            return new { units = "source-mm", measurements = SelectionKeys(input.Selection).Select(key => catalog.Edges.Single(edge => edge.Key == key).Measurement).ToArray() };
        }
        if (request.Tool == "inspect_continuity")
        {
            var input = Arguments<SelectionInput>(request);
            var keys = SelectionKeys(input.Selection);
            // The report is frozen against the current source, catalog and keys before the
            // evaluator is asked for anything.
            DesktopCadBrepContinuityReport.Freeze(_source, catalog, keys);
            // The evaluator is optional. Without it the tool fails, but only after Freeze has run
            // with the same inputs.
            if (_inspectContinuity is null)
            {
                throw new NotSupportedException("CONTINUITY_UNAVAILABLE");
            }
            // The evaluator receives the same source, catalog and keys that were frozen, together
            // with the token.
            var report = await _inspectContinuity(_source, catalog, keys, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // A report built for any other source is rejected, so data from a superseded model is
            // never returned.
            if (report.SourceFingerprint != SourceFingerprint)
            {
                throw new InvalidDataException("CONTINUITY_SOURCE_MISMATCH");
            }
            // The reply passes on the report's fingerprint, its sample count and its per-edge
            // results.
            return new
            {
                sourceFingerprint = report.SourceFingerprint,
                units = "source-mm",
                valid = report.Edges.Any(edge => edge.WholeEdge == TorviNia.Geometry.CadSurfaceCheckState.Pass),
                samplesUsed = report.SamplesUsed,
                edges = report.Edges,
            };
        }
        // createdSection stays null for every edit except copy_loft_section.
        string? createdSection = null;
        // next holds the full candidate source text. Every branch of the chain below assigns it or
        // throws.
        string next;
        if (IsDatumMutation(request.Tool))
        {
            // ChangeDatum reads the request itself and returns the new source for any tool that
            // IsDatumMutation accepts.
            next = ChangeDatum(request);
        }
        else if (request.Tool == "variable_fillet")
        {
            var input = Arguments<VariableFilletInput>(request);
            var keys = SelectionKeys(input.Selection);
            // Only the presence of Positions and Radii is checked here. Their contents go to
            // Append as they are, with the start face resolved against the program.
            if (keys.Length != 1 || input.Positions is null || input.Radii is null)
            {
                throw new InvalidDataException("VARIABLE_FILLET_PARAMETERS");
            }
            // The final flag is true only for catalog versions v41 to v45.
            next = DesktopCadBrepVariableFillet.Append(_source, catalog, keys[0], Resolve(program, input.Start), input.Positions, input.Radii, CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41");
        }
        else if (request.Tool == "corner_setback")
        {
            var input = Arguments<CornerSetbackInput>(request);
            // Exactly three face references are needed. Null radii or distances fail with the same
            // code, and CornerRadius is passed as it is.
            if (input.Faces is not { Length: 3 } || input.Radii is null || input.Distances is null)
            {
                throw new InvalidDataException("CORNER_SETBACK_PARAMETERS");
            }
            // Three resolved faces are passed in request order. As with variable fillet, the flag
            // is true only for versions v41 to v45.
            next = DesktopCadBrepCornerSetback.Append(_source, catalog, input.Faces.Select(face => Resolve(program, face)).ToArray(), input.CornerRadius, input.Radii, input.Distances, CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41");
        }
        else if (request.Tool == "face_fillet")
        {
            var input = Arguments<FaceFilletInput>(request);
            // face_fillet and full_round share this three-face check and its error code.
            if (input.Faces is not { Length: 3 })
            {
                throw new InvalidDataException("FACE_ROUND_FACE_CHAIN_REQUIRED");
            }
            // The face fillet takes exactly three faces and sends them in request order with the
            // full flag cleared.
            next = DesktopCadBrepFaceRound.Append(_source, catalog, input.Faces.Select(face => Resolve(program, face)).ToArray(), false, input.Radius);
        }
        else if (request.Tool == "full_round")
        {
            var input = Arguments<FullRoundInput>(request);
            if (input.Faces is not { Length: 3 })
            {
                throw new InvalidDataException("FACE_ROUND_FACE_CHAIN_REQUIRED");
            }
            // A full round reuses the face-round path with the full flag set and a fixed argument
            // of 4, and no radius is taken from the request.
            next = DesktopCadBrepFaceRound.Append(_source, catalog, input.Faces.Select(face => Resolve(program, face)).ToArray(), true, 4);
        }
        else if (request.Tool == "sketch_fillet")
        {
            // ResolveSketchCorner turns the two references into one corner. The flag passed here
            // is false, while sketch_chamfer passes true.
            var input = Arguments<SketchFilletInput>(request);
            // A sketch fillet inserts a rounded corner with the request radius and a fixed final
            // argument of 2.
            next = DesktopCadBrepSketchCorner.Insert(_source, ResolveSketchCorner(input.First, input.Second), false, input.Radius, 2);
        }
        else if (request.Tool == "sketch_chamfer")
        {
            var input = Arguments<SketchChamferInput>(request);
            // Both chamfer distances are required; any other count fails with the dimension range
            // code.
            if (input.Distances is not { Length: 2 })
            {
                throw new InvalidDataException("SKETCH_CORNER_DIMENSION_RANGE");
            }
            // A chamfer passes both distances in order, first and then second.
            next = DesktopCadBrepSketchCorner.Insert(_source, ResolveSketchCorner(input.First, input.Second), true, input.Distances[0], input.Distances[1]);
        }
        else if (request.Tool == "set_nurbs_asset")
        {
            var input = Arguments<SurfaceAssetApplication>(request);
            // The asset is looked up among this workspace's registered surface assets by its
            // Sha256 value. It is applied to input.Node through the same Change that
            // set_nurbs_surface uses.
            next = DesktopCadBrepNurbsSurface.Change(_source, input.Node, DesktopCadBrepSurfaceAssets.Resolve(_workspaceId, _surfaceAssets, input.Sha256));
        }
        else if (request.Tool == "set_nurbs_surface")
        {
            var input = Arguments<NurbsSurfaceDefinition>(request);
            // The typed parameters are serialized with the shared Json options into the element
            // that Change receives.
            next = DesktopCadBrepNurbsSurface.Change(_source, input.Node, JsonSerializer.SerializeToElement(input.Parameters, Json));
        }
        else if (request.Tool == "set_path_sweep")
        {
            var input = Arguments<PathSweepDefinition>(request);
            // Path sweeps follow the same pattern: serialized parameters go to
            // DesktopCadBrepPathSweep.Change for the named node.
            next = DesktopCadBrepPathSweep.Change(_source, input.Node, JsonSerializer.SerializeToElement(input.Parameters, Json));
        }
        else if (request.Tool == "set_patch_points")
        {
            var input = Arguments<PatchPoints>(request);
            // The points are applied to input.Node; set_patch_order below changes the order on one
            // side instead.
            next = DesktopCadBrepBoundaryPatch.Change(_source, input.Node, input.Points);
        }
        else if (request.Tool == "set_patch_order")
        {
            var input = Arguments<PatchOrder>(request);
            next = DesktopCadBrepBoundaryPatch.ChangeOrder(_source, input.Node, input.Side, input.Order);
        }
        else if (request.Tool == "set_loft_sections")
        {
            var input = Arguments<LoftSections>(request);
            // The token is passed so the section rebuild can be cancelled.
            next = DesktopCadBrepLoftSections.ChangeSections(_source, input.Node, input.Sections, token);
        }
        else if (request.Tool == "copy_loft_section")
        {
            var input = Arguments<LoftCopy>(request);
            // This is the only edit that yields two values. The new section label is carried
            // through so the reply can name it.
            var copy = DesktopCadBrepLoftSections.InsertCopy(_source, input.Node, input.Section, input.Position, input.Origin, token);
            // The copy result carries both the new source text and the label of the inserted
            // section.
            next = copy.Source;
            createdSection = copy.Section;
        }
        else if (request.Tool == "set_projection_region")
        {
            var input = Arguments<ProjectionRegion>(request);
            next = DesktopCadBrepProjection.ChangeRegion(_source, input.Node, input.Keep);
        }
        else if (request.Tool == "set_spatial_loft")
        {
            // The whole typed edit record goes to Change, where the other tools pass single
            // fields.
            next = DesktopCadBrepSpatialLoft.Change(_source, Arguments<DesktopCadBrepSpatialLoftEdit>(request), token);
        }
        else if (request.Tool == "set_sketch_origin")
        {
            var input = Arguments<SketchOrigin>(request);
            next = DesktopCadBrepSketches.ChangeOrigin(_source, input.Node, input.Origin, token);
        }
        else if (request.Tool == "set_sketch_points")
        {
            var input = Arguments<SketchPoints>(request);
            // Between 1 and 64 points are allowed, none of them null, and every index must be
            // distinct. Duplicate indices would also make the dictionary below throw.
            if (input.Points is null || input.Points.Length is < 1 or > 64 || input.Points.Any(point => point is null) || input.Points.Select(point => point.Index).Distinct().Count() != input.Points.Length)
            {
                throw new InvalidDataException("SKETCH_DRIVING_POINT_INVALID");
            }
            // With the indices known to be distinct, the dictionary maps each index to its new
            // position.
            next = DesktopCadBrepSketches.ChangePoints(_source, input.Node, input.Points.ToDictionary(point => point.Index, point => point.Position), token);
        }
        else if (request.Tool == "set_sketch_constraint")
        {
            var input = Arguments<SketchConstraint>(request);
            // The constraint named by input.Constraint gets the new value on input.Node's sketch.
            next = DesktopCadBrepSketches.ChangeConstraintValue(_source, input.Node, input.Constraint, input.Value, token);
        }
        else if (request.Tool == "add_sketch_constraint")
        {
            var input = Arguments<NewSketchConstraint>(request);
            // A new constraint always gets a fresh identifier, whatever the request supplies.
            next = DesktopCadBrepSketches.AddConstraint(_source, input.Node, new CadSketchConstraint(Guid.NewGuid(), input.Kind, input.First, input.Second, input.Axis, input.Value, input.Segment, input.AtEnd), token);
        }
        else if (request.Tool == "remove_sketch_constraint")
        {
            var input = Arguments<RemoveSketchConstraint>(request);
            // The constraint named in the request is removed from input.Node's sketch; the token
            // is passed through.
            next = DesktopCadBrepSketches.RemoveConstraint(_source, input.Node, input.Constraint, token);
        }
        else if (request.Tool == "set_control_point")
        {
            var input = Arguments<ControlPoint>(request);
            // A control point may be changed only if the listing built with the same version flags
            // as list_control_points contains it. Changing those flags in one place and not the
            // other would make a listed point unsettable.
            if (!DesktopCadBrepControlPoints.List(
                _source,
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v10" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16" or "desktop-brep-tools-v9" or "desktop-brep-tools-v8" or "desktop-brep-tools-v7" or "desktop-brep-tools-v6" or "desktop-brep-tools-v5" or "desktop-brep-tools-v4",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26")
                .Any(item => item.Node == input.Node && item.U == input.U && item.V == input.V))
            {
                throw new InvalidDataException("CONTROL_POINT_NOT_LISTED");
            }
            // Vector turns the request's position array into the vector that Change writes at (U,
            // V) of the node.
            next = DesktopCadBrepControlPoints.Change(_source, input.Node, input.U, input.V, Vector(input.Position));
        }
        else if (request.Tool == "set_guide_coordinates")
        {
            var input = Arguments<GuideCoordinates>(request);
            // The guide's X and Y controls are passed for the node. No listing check is made here,
            // unlike set_control_point.
            next = DesktopCadBrepGuides.ChangeCoordinates(_source, input.Node, input.ControlX, input.ControlY);
        }
        else if (request.Tool == "set_parameter")
        {
            var input = Arguments<Parameter>(request);
            // This is the same allow-list rule as for control points. The node and path must
            // appear in the listing that list_parameters would return for this catalog version.
            if (!DesktopCadBrepParameters.List(
                _source,
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v10" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16" or "desktop-brep-tools-v9" or "desktop-brep-tools-v8" or "desktop-brep-tools-v7" or "desktop-brep-tools-v6" or "desktop-brep-tools-v5",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v10" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16" or "desktop-brep-tools-v9" or "desktop-brep-tools-v8" or "desktop-brep-tools-v7" or "desktop-brep-tools-v6",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v10" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16" or "desktop-brep-tools-v9",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v14" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v13" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v12" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v11" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v15" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v22" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v21" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v20" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v19" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v18" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v17" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26" or "desktop-brep-tools-v16",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36" or "desktop-brep-tools-v35" or "desktop-brep-tools-v34" or "desktop-brep-tools-v33" or "desktop-brep-tools-v32" or "desktop-brep-tools-v31" or "desktop-brep-tools-v30" or "desktop-brep-tools-v29" or "desktop-brep-tools-v28" or "desktop-brep-tools-v27" or "desktop-brep-tools-v26" or "desktop-brep-tools-v25" or "desktop-brep-tools-v24" or "desktop-brep-tools-v23" or "desktop-brep-tools-v22" or "desktop-brep-tools-v21" or "desktop-brep-tools-v20" or "desktop-brep-tools-v19",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v24" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v23" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v25" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36" or "desktop-brep-tools-v26",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v29" or "desktop-brep-tools-v38" or "desktop-brep-tools-v28" or "desktop-brep-tools-v37" or "desktop-brep-tools-v27" or "desktop-brep-tools-v36",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v31" or "desktop-brep-tools-v40" or "desktop-brep-tools-v30" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v32" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v35" or "desktop-brep-tools-v44" or "desktop-brep-tools-v34" or "desktop-brep-tools-v43" or "desktop-brep-tools-v33" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37" or "desktop-brep-tools-v36",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39" or "desktop-brep-tools-v38" or "desktop-brep-tools-v37",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40" or "desktop-brep-tools-v39",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41" or "desktop-brep-tools-v40",
                CatalogVersion is "desktop-brep-tools-v45" or "desktop-brep-tools-v44" or "desktop-brep-tools-v43" or "desktop-brep-tools-v42" or "desktop-brep-tools-v41",
                CatalogVersion == "desktop-brep-tools-v45")
                .Any(item => item.Node == input.Node && item.Path == input.Path))
            {
                throw new InvalidDataException("BREP_PARAMETER_NOT_LISTED");
            }
            next = DesktopCadBrepParameters.Change(_source, input.Node, input.Path, input.Value);
        }
        else if (descriptor.EdgeKind is DesktopCadBrepEdgeFeatureKind edgeKind)
        {
            // The feature kind comes from the tool descriptor, so any tool not matched earlier
            // whose descriptor has an EdgeKind lands here. Its selection is resolved to stored
            // keys first.
            var input = Arguments<Edge>(request);
            // The trailing 1 is a fixed argument, and it is passed for every edge-feature kind.
            next = DesktopCadBrepEditing.AppendEdgeFeature(_source, catalog, SelectionKeys(input.Selection), edgeKind, input.First, input.Second, input.Flip, 1);
        }
        else if (request.Tool is "box_cut" or "box_union")
        {
            // Origin and Size are converted with Vector. true builds a union and false a cut.
            var input = Arguments<Box>(request);
            // A single builder serves both box tools. The tool name picks union or cut.
            next = DesktopCadBrepConstruction.AppendBox(_source, request.Tool == "box_union", Vector(input.Origin), Vector(input.Size));
        }
        else if (request.Tool == "cylinder_cut")
        {
            var input = Arguments<Cylinder>(request);
            // Origin is converted with Vector; radius and height are passed unchanged.
            next = DesktopCadBrepConstruction.AppendCylinderCut(_source, Vector(input.Origin), input.Radius, input.Height);
        }
        else if (request.Tool == "cut_sketch")
        {
            var input = Arguments<SketchCut>(request);
            // The sketch node and the cut distance are passed to AppendSketchCut.
            next = DesktopCadBrepConstruction.AppendSketchCut(_source, input.Node, input.Distance);
        }
        else
        {
            var input = Arguments<Shell>(request);
            // Every tool not matched above is read as Shell arguments. Its face reference is
            // resolved against the program, and a shell of the given thickness is appended.
            next = DesktopCadBrepConstruction.AppendShell(_source, catalog, Resolve(program, input.Face), input.Thickness);
        }
        // When the edit produces text identical to the current source, no evaluation runs and the
        // stored result is kept. The reply reports evaluationRequired as false.
        if (next == _source)
        {
            // The reply uses the current program's output and the unchanged fingerprint.
            // _selections is not cleared on this path, so existing selection identifiers keep
            // resolving.
            return new { output = program.Output, result = "solid", sourceFingerprint = SourceFingerprint, changed = true, evaluationRequired = false };
        }

        // While a local region is active, an edit is accepted only if it leaves everything outside
        // the region's scope unchanged. The replacement node must also still carry the instance
        // that was authorised. A region without a ReplacementInstance blocks every edit that
        // reaches this point.
        var region = _localRegion;
        // _localRegion is read once into a local, so the checks below all use the same region.
        if (region is not null)
        {
            var replacementInstance = region.ReplacementInstance ?? throw new InvalidOperationException("LOCAL_REGION_LOCKED_FEATURE");
            DesktopCadBrepLocalRegionAuthor.ValidateOutside(region.Scope, next);
            // The replacement is the node of the new source that carries the authorized instance;
            // Single throws if there is none or more than one.
            var replacement = ReadProgram(next).Nodes.Single(node => node.Instance == replacementInstance);
            if (replacement.Instance != replacementInstance)
            {
                throw new InvalidOperationException("LOCAL_REGION_AUTHORIZATION_STALE");
            }
        }

        // The candidate source is evaluated against the current source before anything is
        // committed. ValidateResult must then accept it. Only after both steps do _source and
        // _result change, so a throw or a cancellation here leaves the workspace exactly as it
        // was.
        var result = await _evaluate(next, _source, token).ConfigureAwait(false);
        // Cancellation is checked again after the evaluator returns. A result that finishes just
        // as the token fires is then dropped rather than committed.
        token.ThrowIfCancellationRequested();
        ValidateResult(next, _source, result);
        // These four assignments come after validation and should stay together. Selections hold
        // the fingerprint of the source they were made against, and they are cleared here, so any
        // selection identifier handed out earlier stops resolving once the source changes.
        _source = next;
        _result = result;
        _selections.Clear();
        if (createdSection is not null)
        {
            // The reply names the created section only when a loft section was copied. Otherwise
            // the shape below is used.
            return new { output = ReadProgram(next).Output, result = "solid", sourceFingerprint = SourceFingerprint, createdSection, changed = true, evaluationRequired = true };
        }
        // Output is read from a new parse of the committed source, because program still describes
        // the source before the edit.
        return new { output = ReadProgram(next).Output, result = "solid", sourceFingerprint = SourceFingerprint, changed = true, evaluationRequired = true };
    }
}
