/*
 * Lets a fillet-style feature in a BREP program have its edge or face selection rebound and
 * checked before the change is accepted. CreateInputQuery cuts the program down to the nodes that
 * feed the target feature. PrepareReplacement checks that query against the current source. It
 * then re-resolves the user's picks by appending a temporary feature to the cut-down program, and
 * copies the resolved selection into a full copy of the source with the revision raised by one.
 * ValidateProposal rebuilds that expected document on its own and rejects any other difference.
 * ValidatePreview and CreateDisplayDocument check a built result against the proposal and show it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

public static class DesktopCadBrepRebinding
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; every parse and ToJsonString
    /// here uses them, so compared JSON text is written the same way.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static DesktopCadBrepInputQuery CreateInputQuery(string sourceJson, Guid targetInstance)
    {
        var program = Read(sourceJson);
        // SingleOrDefault throws if two nodes share the instance, and yields null when none
        // matches; null then fails the kind pattern below.
        var target = program.Nodes.SingleOrDefault(x => x.Instance == targetInstance);
        if (target is not { Kind: "fillet" or "chamfer" or "controlledFillet" or "variableFillet" or "faceFillet" or "fullRound" or "cornerSetback" } || target.Inputs.Count != 1)
            throw new InvalidOperationException("BREP_REBIND_EDGE_FEATURE_REQUIRED");
        // Ids are compared ordinally; ToDictionary throws on a duplicate id.
        var nodes = program.Nodes.ToDictionary(x => x.Id, StringComparer.Ordinal);
        var ancestors = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<string>();
        pending.Push(target.Inputs[0]);
        // Depth-first walk over inputs; Add returning false skips nodes already seen, so shared
        // inputs and cycles are visited once. Example: C has inputs [A,B], B has [A], and the
        // fillet has [C]; the stack pops C, B, A, A, giving ancestors {C,B,A}.
        while (pending.TryPop(out var id)) if (ancestors.Add(id))
            foreach (var input in nodes[id].Inputs) pending.Push(input);
        // Filters the raw JSON, not the typed model, so fields the model drops survive; kept nodes
        // stay in source order.
        var query = JsonNode.Parse(sourceJson)!.AsObject();
        query["nodes"] = new JsonArray(query["nodes"]!.AsArray()
            .Where(x => ancestors.Contains(x!["id"]!.GetValue<string>()))
            .Select(x => x!.DeepClone()).ToArray());
        query["output"] = target.Inputs[0];
        // The fingerprint ties the query to the exact source text it was cut from.
        return new(CadBrepDocumentState.Fingerprint(sourceJson), targetInstance, query.ToJsonString(Json));
    }

    public static DesktopCadBrepRebindingProposal PrepareReplacement(string sourceJson, DesktopCadBrepInputQuery query, DesktopCadBrepSelection catalog, IReadOnlyList<string> selectedKeys, bool reverseReference = false, IReadOnlyList<string>? stopKeys = null, DesktopCadBrepFaceReference? variableStart = null, IReadOnlyList<DesktopCadBrepFaceReference>? roundFaces = null)
    {
        // Rebuilding the query from the given source catches a query made from an older or
        // different document.
        if (CreateInputQuery(sourceJson, query.TargetInstance) != query) throw new InvalidOperationException("BREP_REBIND_QUERY_STALE");
        JsonNode selection;
        if (Read(sourceJson).Nodes.Single(n => n.Instance == query.TargetInstance).Kind is "faceFillet" or "fullRound" or "cornerSetback")
        {
            // Face-based kinds take only roundFaces; any edge, reverse, stop or start argument is
            // refused, so the proposal changes nothing but faces.
            if ((roundFaces == null || selectedKeys.Count != 0) || reverseReference || stopKeys != null || variableStart != null) throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
            var root = Read(sourceJson);
            var source = JsonNode.Parse(sourceJson)!.AsObject();
            var target = source["nodes"]!.AsArray().Single(n => Guid.Parse(n!["instance"]!.GetValue<string>()) == query.TargetInstance)!;
            var fullRound = target["kind"]!.GetValue<string>() == "fullRound";
            var corner = target["kind"]!.GetValue<string>() == "cornerSetback";
            // Appends a fresh node of the same kind after the cut-down program, reusing the
            // target's stored parameters; the full-round case passes a fixed value instead of
            // reading a radius. Only the last node of the output, the appended one, is read.
            var output = JsonNode.Parse(corner ? DesktopCadBrepCornerSetback.Append(query.SourceJson, catalog!, roundFaces, target["parameters"]!["cornerRadius"]!.GetValue<double>(), target["parameters"]!["radii"]!.AsArray().Select(value => value!.GetValue<double>()).ToArray(), target["parameters"]!["distances"]!.AsArray().Select(value => value!.GetValue<double>()).ToArray(), target["version"]!.GetValue<int>() == 2)
                : DesktopCadBrepFaceRound.Append(query.SourceJson, catalog!, roundFaces, fullRound, fullRound ? 4 : target["parameters"]!["radius"]!.GetValue<double>()))!["nodes"]!.AsArray();
            // Both selections are compared in pair form, which is also what ValidateProposal and
            // ValidatePreview compare against.
            static JsonArray Pairs(JsonNode values, bool corner) => corner ? DesktopCadBrepCornerSetback.SelectionPairs(values) : DesktopCadBrepFaceRound.SelectionPairs(values);
            var previousFaces = target["parameters"]!["faces"]!;
            var previous = Pairs(previousFaces, corner).ToJsonString(Json);
            var proposedFaces = output[output.Count - 1]!["parameters"]!["faces"]!;
            var proposed = Pairs(proposedFaces, corner).ToJsonString(Json);
            // Cloned because proposedFaces still belongs to the temporary output tree.
            target["parameters"]!["faces"] = proposedFaces.DeepClone();
            // ValidateProposal requires the revision to be exactly one above the source.
            source["revision"] = root.Revision + 1;
            // The query fingerprint is of the cut-down program, which ValidateProposal recomputes;
            // face kinds carry no fillet-control or start-face values.
            return new(query.OriginalFingerprint, query.TargetInstance, CadBrepDocumentState.Fingerprint(query.SourceJson), source.ToJsonString(Json), previous, proposed, null, null, null, null);
        }
        if (roundFaces != null) throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
        // A temporary fillet is appended only to turn selectedKeys into an edges array; the other
        // arguments are fixed, and nothing else from it is used.
        selection = JsonNode.Parse(DesktopCadBrepEditing.AppendEdgeFeature(query.SourceJson, catalog!, selectedKeys, DesktopCadBrepEdgeFeatureKind.Fillet, 1, null, reverseReference, 1))!["nodes"]!.AsArray()[^1]!["parameters"]!["edges"]!.DeepClone();
        var program = Read(sourceJson);
        var document = JsonNode.Parse(sourceJson)!.AsObject();
        var feature = document["nodes"]!.AsArray().Single(x => Guid.Parse(x!["instance"]!.GetValue<string>()) == query.TargetInstance)!;
        var previousEdges = feature["parameters"]!["edges"]!.ToJsonString(Json);
        string? previousFilletControl = null, proposedFilletControl = null, previousVariableStart = null, proposedVariableStart = null;
        // A variable fillet also needs its start face re-resolved against the new single edge,
        // keeping the stored positions, radii and version flag.
        if (feature["kind"]!.GetValue<string>() == "variableFillet")
        {
            if (selectedKeys.Count != 1 || variableStart == null) throw new InvalidDataException("VARIABLE_FILLET_ENDPOINT_REQUIRED");
            previousVariableStart = feature["parameters"]!["startFace"]!.ToJsonString(Json);
            var output = JsonNode.Parse(DesktopCadBrepVariableFillet.Append(query.SourceJson, catalog!, selectedKeys[0], variableStart, feature["parameters"]!["positions"]!.AsArray().Select(x => x!.GetValue<double>()).ToArray(), feature["parameters"]!["radii"]!.AsArray().Select(x => x!.GetValue<double>()).ToArray(), feature["version"]!.GetValue<int>() == 2))!["nodes"]!.AsArray();
            var proposed = output[output.Count - 1]!["parameters"]!["startFace"]!;
            feature["parameters"]!["startFace"] = proposed.DeepClone(); proposedVariableStart = proposed.ToJsonString(Json);
        }
        else if (variableStart != null) throw new InvalidDataException("BREP_REBIND_UNRELATED_CHANGE");
        if (feature["kind"]!.GetValue<string>() == "controlledFillet")
        {
            // A controlled fillet needs one seed edge and its stop picks; chain, stop and (from
            // version 2) closed are taken from a temporary append with the stored radius,
            // propagate flag and version.
            if (selectedKeys.Count != 1 || stopKeys == null) throw new InvalidDataException("FILLET_STOP_SELECTION_REQUIRED");
            previousFilletControl = Control(feature["parameters"]!).ToJsonString(Json);
            var output = JsonNode.Parse(DesktopCadBrepFilletControl.Append(query.SourceJson, catalog!, selectedKeys[0], feature["parameters"]!["radius"]!.GetValue<double>(), feature["parameters"]!["propagate"]!.GetValue<bool>(), stopKeys, feature["version"]!.GetValue<int>()))!["nodes"]!.AsArray();
            var proposed = output[output.Count - 1]!["parameters"]!;
            feature["parameters"]!["chainEdges"] = proposed["chainEdges"]!.DeepClone();
            feature["parameters"]!["stopEdges"] = proposed["stopEdges"]!.DeepClone();
            // Closed is copied only for version 2 and above, the same rule Control and
            // ValidateProposal use.
            if (feature["version"]!.GetValue<int>() >= 2) feature["parameters"]!["closed"] = proposed["closed"]!.DeepClone();
            proposedFilletControl = Control(feature["parameters"]!).ToJsonString(Json);
        }
        // Selection is a detached clone, so it can be attached here.
        feature["parameters"]!["edges"] = selection;
        document["revision"] = program.Revision + 1;
        return new(query.OriginalFingerprint, query.TargetInstance, CadBrepDocumentState.Fingerprint(query.SourceJson), document.ToJsonString(Json), previousEdges, selection.ToJsonString(Json), previousFilletControl, proposedFilletControl, previousVariableStart, proposedVariableStart);
    }

    /// <summary>
    /// Expects the original source plus a proposal from PrepareReplacement; returns normally only
    /// if applying the recorded selection changes to the original gives the proposal's source text.
    /// </summary>
    public static void ValidateProposal(string original, DesktopCadBrepRebindingProposal proposal)
    {
        var current = CreateInputQuery(original, proposal.TargetInstance);
        // Both the full-source fingerprint and the cut-down query fingerprint must still match, so
        // a proposal made before an edit to the document is refused.
        if (current.OriginalFingerprint != proposal.OriginalFingerprint || CadBrepDocumentState.Fingerprint(current.SourceJson) != proposal.QueryFingerprint) throw new InvalidOperationException("BREP_REBIND_QUERY_STALE");
        var source = Read(original); var result = Read(proposal.SourceJson);
        var root = JsonNode.Parse(original)!.AsObject();
        var target = root["nodes"]!.AsArray().Single(x => Guid.Parse(x!["instance"]!.GetValue<string>()) == proposal.TargetInstance)!;
        var corner = target["kind"]!.GetValue<string>() == "cornerSetback";
        var replacement = corner || target["kind"]!.GetValue<string>() is "faceFillet" or "fullRound";
        // Face kinds store faces but proposals record pairs, so the stored faces are converted
        // before comparing and converted back when applied.
        var previousSelection = corner ? DesktopCadBrepCornerSetback.SelectionPairs(target["parameters"]!["faces"]!) : replacement ? DesktopCadBrepFaceRound.SelectionPairs(target["parameters"]!["faces"]!) : target["parameters"]!["edges"]!;
        if (!JsonNode.DeepEquals(previousSelection, JsonNode.Parse(proposal.PreviousEdgesJson))) throw new InvalidOperationException("BREP_REBIND_PREVIOUS_SELECTION");
        if (replacement) target["parameters"]!["faces"] = (corner ? DesktopCadBrepCornerSetback.FacesFromPairs(JsonNode.Parse(proposal.ProposedEdgesJson)!) : DesktopCadBrepFaceRound.FacesFromPairs(JsonNode.Parse(proposal.ProposedEdgesJson)!));
        else target["parameters"]!["edges"] = JsonNode.Parse(proposal.ProposedEdgesJson);
        if (target["kind"]!.GetValue<string>() == "controlledFillet")
        {
            // Both control values must be present, and the stored control must equal the recorded
            // previous one.
            if (proposal.PreviousFilletControlJson == null || proposal.ProposedFilletControlJson == null || !JsonNode.DeepEquals(Control(target["parameters"]!), JsonNode.Parse(proposal.PreviousFilletControlJson))) throw new InvalidOperationException("BREP_REBIND_PREVIOUS_SELECTION");
            var proposed = JsonNode.Parse(proposal.ProposedFilletControlJson)!.AsObject();
            var version = target["version"]!.GetValue<int>();
            // The proposed control must have exactly the expected keys. Example: version 1 allows
            // chainEdges and stopEdges only (count 2); version 2 also needs closed (count 3).
            if (proposed.Count != (version >= 2 ? 3 : 2) || !proposed.ContainsKey("chainEdges") || !proposed.ContainsKey("stopEdges") || (version >= 2 && !proposed.ContainsKey("closed"))) throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
            target["parameters"]!["chainEdges"] = proposed["chainEdges"]!.DeepClone();
            target["parameters"]!["stopEdges"] = proposed["stopEdges"]!.DeepClone();
            if (version >= 2) target["parameters"]!["closed"] = proposed["closed"]!.DeepClone();
        }
        else if (proposal.PreviousFilletControlJson != null || proposal.ProposedFilletControlJson != null) throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
        if (target["kind"]!.GetValue<string>() == "variableFillet")
        {
            if (proposal.PreviousVariableStartJson == null || proposal.ProposedVariableStartJson == null || !JsonNode.DeepEquals(target["parameters"]!["startFace"], JsonNode.Parse(proposal.PreviousVariableStartJson))) throw new InvalidOperationException("BREP_REBIND_PREVIOUS_SELECTION");
            target["parameters"]!["startFace"] = JsonNode.Parse(proposal.ProposedVariableStartJson);
        }
        else if (proposal.PreviousVariableStartJson != null || proposal.ProposedVariableStartJson != null) throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
        root["revision"] = source.Revision + 1;
        // With the revision set to source plus one, the rebuilt root must deep-equal the proposal,
        // so any change outside the target's selection fails.
        if (result.Revision != source.Revision + 1 || !JsonNode.DeepEquals(root, JsonNode.Parse(proposal.SourceJson))) throw new InvalidOperationException("BREP_REBIND_UNRELATED_CHANGE");
        // A confirmation record with a fresh id is built only to run its Validate against the
        // source's project and item.
        new CadBrepBindingConfirmation(Guid.NewGuid(), source.Project, source.Item, proposal.TargetInstance, source.Revision, result.Revision, proposal.OriginalFingerprint, CadBrepDocumentState.Fingerprint(proposal.SourceJson), proposal.QueryFingerprint, proposal.PreviousEdgesJson, proposal.ProposedEdgesJson).Validate(source.Project, source.Item);
    }

    public static void ValidatePreview(string previousBuiltFingerprint, DesktopCadBrepRebindingProposal proposal, DesktopCadBrepResult result)
    {
        var fingerprint = CadBrepDocumentState.Fingerprint(proposal.SourceJson);
        // The built result must be of this proposal's source, and its replacementProof must link
        // the previously built fingerprint to this one with exactly one target.
        if (result.SourceFingerprint != fingerprint || result.Evidence.ValueKind != JsonValueKind.Object || !result.Evidence.TryGetProperty("replacementProof", out var proof) || proof.GetProperty("previousSourceFingerprint").GetString() != previousBuiltFingerprint || proof.GetProperty("sourceFingerprint").GetString() != fingerprint || proof.GetProperty("targets").GetArrayLength() != 1) throw new InvalidOperationException("BREP_REPLACEMENT_PROOF_REQUIRED");
        var proven = proof.GetProperty("targets")[0];
        // The one proven target must be this operator, carry the awaiting-confirmation status, and
        // report faces equal to the proposed selection.
        if (proven.GetProperty("operatorInstance").GetGuid() != proposal.TargetInstance || proven.GetProperty("status").GetString() != "CurrentSelectionVerifiedPendingUserConfirmation" || !JsonNode.DeepEquals(JsonNode.Parse(proven.GetProperty("selectedFaces").GetRawText()), JsonNode.Parse(proposal.ProposedEdgesJson))) throw new InvalidOperationException("BREP_REPLACEMENT_PROOF_REQUIRED");
    }

    public static CadDocument CreateDisplayDocument(CadDocument document, Guid objectId, DesktopCadBrepResult result)
    {
        // SingleOrDefault throws on duplicate sources for the object; no source, or no Brep at
        // all, ends in the error below.
        var source = document.Brep?.Sources.SingleOrDefault(x => x.ObjectId == objectId);
        if (source == null) throw new InvalidOperationException("BREP_EDITABLE_SOURCE_REQUIRED");
        var original = document.GetRequiredObject(objectId);
        var converted = CadAdvancedGeometryExecutor.FromWorld(result.Preview, original.Name);
        // Only mesh and transform are replaced; when the source has no built transform, the
        // object's own transform stands in for it.
        var shown = original with { MeshData = converted.MeshData, Transform = DesktopCadBrepExport.Place(original.Transform, source.BuiltTransform ?? original.Transform, converted.Transform) };
        // Brep is cleared in the returned copy; other objects keep their references.
        return document with { Brep = null, Objects = document.Objects.Select(x => x.Id == objectId ? shown : x).ToArray() };
    }
    /// <summary>
    /// A JSON null deserializes to null and is refused; Validate runs on every read, so each public
    /// method checks the whole program first.
    /// </summary>
    static CadBrepProgram Read(string raw) { var value = JsonSerializer.Deserialize<CadBrepProgram>(raw, Json) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY"); value.Validate(); return value; }
    /// <summary>
    /// Gathers chain, stop and optional closed values into one detached object, so two control
    /// states can be compared as a whole.
    /// </summary>
    static JsonObject Control(JsonNode parameters)
    {
        var value = new JsonObject { ["chainEdges"] = parameters["chainEdges"]!.DeepClone(), ["stopEdges"] = parameters["stopEdges"]!.DeepClone() };
        var closed = parameters["closed"]; if (closed != null) value["closed"] = closed.DeepClone();
        return value;
    }
}
