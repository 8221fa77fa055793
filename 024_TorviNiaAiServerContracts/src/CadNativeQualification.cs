/*
 * Builds a qualification record for an operations graph and its manifest. It validates the graph,
 * then requires the manifest's source_hash to equal the canonical hash of the graph. It then
 * collects printer fit, validation, intent, provenance and STEP-artifact evidence into flags and a
 * list of blockers. The result is a new copy of the manifest with a "qualification" object added.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
namespace TorviNia.AiServer.Contracts;
public static class CadNativeQualification
{
    public const string Version = "native-ai-check-v1";
    public static JsonElement Prepare(JsonElement graph, JsonElement manifest, CadDesignPrinter printer, bool provenanceVerified, CadDesignIntent? trustedIntent = null, IReadOnlyList<string>? trustedMessages = null)
    {
        CadOperationsGraphValidator.Validate(graph);
        var source = CadOperationsCanonicalJson.Hash(graph);
        // A manifest built from a different graph is rejected outright rather than qualified with
        // a blocker.
        if (manifest.GetProperty("source_hash").GetString() != source) throw new InvalidDataException("QUALIFICATION_SOURCE_MISMATCH");
        bool geometryChecked = true;
        // Only InvalidDataException from the bounds check counts as "not checked"; any other
        // exception propagates to the caller.
        try { CadPrinterRegion.RequireManifestBounds(printer, graph, manifest); } catch (InvalidDataException) { geometryChecked = false; }
        bool validation = manifest.TryGetProperty("validation_result", out var result) && result.TryGetProperty("passed", out var passed) && passed.ValueKind == JsonValueKind.True;
        // Draft graphs take their blockers from draft.issues and skip the intent check below;
        // non-draft graphs start with an empty list.
        var blockers = CadDraftPolicy.IsDraft(graph) ? graph.GetProperty("draft").GetProperty("issues").EnumerateArray().Select(x => x.GetString()!).ToList() : [];
        if (!CadDraftPolicy.IsDraft(graph)) try
        {
            // Missing intent evidence, or any InvalidDataException raised by Validate, ends in the
            // catch and is recorded as "historical_requirements_unverified".
            if (trustedIntent is null || trustedMessages is null || trustedMessages.Count == 0) throw new InvalidDataException("INTENT_EVIDENCE_UNAVAILABLE");
            trustedIntent.Validate(graph, trustedMessages, graph, printer);
            if (trustedIntent.Requirements.Any(x => x.Verification != "automated")) blockers.Add("intent: manual_requirements_unverified");
        }
        catch (InvalidDataException) { blockers.Add("intent: historical_requirements_unverified"); }
        // This is computed before the provenance and printer blockers are added, so
        // engineering_complete reflects only draft or intent blockers and a non-empty checks
        // array.
        bool engineering = blockers.Count == 0 && graph.GetProperty("checks").GetArrayLength() > 0;
        if (!provenanceVerified) blockers.Add("source: provenance_unverified");
        if (!geometryChecked) blockers.Add("printer: outside_or_unverified");
        // True only when every graph part has a "step" artifact with the same part_id; a graph
        // with no parts passes as long as the manifest has an artifacts property.
        bool fabrication = manifest.TryGetProperty("artifacts", out var artifacts) && graph.GetProperty("parts").EnumerateArray().All(part =>
            artifacts.EnumerateArray().Any(a => a.GetProperty("part_id").GetString() == part.GetProperty("part_id").GetString() && a.GetProperty("format").GetString() == "step"));
        // Parsing the raw text gives a mutable copy, so the input manifest element is left as it
        // was.
        var qualification = JsonNode.Parse(manifest.GetRawText())!.AsObject();
        qualification["qualification"] = JsonSerializer.SerializeToNode(new
        {
            version = Version,
            source_hash = source,
            source_verified = provenanceVerified,
            engineering_complete = engineering,
            validation_result = validation,
            fabrication_confidence = fabrication ? "completed" : "unavailable",
            printer_compatible = geometryChecked,
            printer_profile_hash = CadCanonicalJson.Hash("draft-printer", printer),
            human_review = "unreviewed",
            blockers
        });
        return JsonSerializer.SerializeToElement(qualification);
    }
}
