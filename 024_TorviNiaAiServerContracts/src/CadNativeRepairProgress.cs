/*
 * Decides whether a rebuilt candidate ("after") counts as a supported repair of its parent
 * ("before"). Every check that fails returns null. First the candidate must be complete, qualified
 * and free of safety findings, and the source parameters must keep the parent's user values. Every
 * parent STL mesh must then survive with identical content and placements. Only after that are two
 * repair kinds recognised.
 */
using System.Linq;
using System.Text.Json;

namespace TorviNia.AiServer.Contracts;

internal static class CadNativeRepairProgress
{
    internal static CadPythonGoalResult ObjectiveProgress(CadPythonSource source, JsonElement before, JsonElement after)
    {
        // A candidate qualifies only if candidate_mode is "complete", source_verified,
        // geometry_checked and printer_compatible are JSON true, and execution_findings is an
        // array with no "safety" entry.
        if (Text(after, "candidate_mode") != "complete" || !after.TryGetProperty("qualification", out var q) ||
            !Boolean(q, "source_verified") || !Boolean(q, "geometry_checked") || !Boolean(q, "printer_compatible") ||
            !after.TryGetProperty("execution_findings", out var findings) || findings.ValueKind != JsonValueKind.Array ||
            findings.EnumerateArray().Any(f => Text(f, "category") == "safety")) return null;
        if (before.TryGetProperty("user_parameter_values", out var previous) && previous.ValueKind == JsonValueKind.Object)
        {
            foreach (var parameter in previous.EnumerateObject())
            {
                // Each stored value must be a number, and it must match a source parameter with
                // the same id, exactly equal double value and same unit. For example, stored 5
                // with unit "mm" fails against a source value of 5.0001.
                if (parameter.Value.ValueKind != JsonValueKind.Object || !parameter.Value.TryGetProperty("value", out var v) || !v.TryGetDouble(out var number) ||
                    !source.Parameters.Any(p => p.Id == parameter.Name && p.Value == number && p.Unit == Text(parameter.Value, "unit"))) return null;
            }
        }
        if (!before.TryGetProperty("artifacts", out var oldArtifacts) || !after.TryGetProperty("artifacts", out var newArtifacts) ||
            !before.TryGetProperty("instances", out var oldInstances) || !after.TryGetProperty("instances", out var newInstances)) return null;
        var oldMeshes = oldArtifacts.EnumerateArray().Where(a => Text(a, "format") == "stl").ToArray();
        var newMeshes = newArtifacts.EnumerateArray().Where(a => Text(a, "format") == "stl").ToArray();
        // A parent with no STL meshes has no geometry to preserve, so it cannot show repair
        // progress.
        if (oldMeshes.Length == 0) return null;
        foreach (var old in oldMeshes)
        {
            var matching = newMeshes.Where(n => Text(n, "sha256") == Text(old, "sha256")).ToArray();
            // Matching is by content hash. A hash that appears twice in the new meshes, or an old
            // hash that is not well formed, rejects the candidate.
            if (matching.Length != 1 || !CadCanonicalJson.IsHash(Text(old, "sha256"))) return null;
            // Placements are compared as raw matrix JSON text, sorted ordinally, so instance order
            // does not matter. A different number or spelling of matrices counts as changed. The
            // new side uses the matched mesh's part_id, which may differ from the old one.
            var oldPlacements = oldInstances.EnumerateArray().Where(i => Text(i, "part_id") == Text(old, "part_id")).Select(i => i.GetProperty("matrix").GetRawText()).Order(StringComparer.Ordinal).ToArray();
            var newPlacements = newInstances.EnumerateArray().Where(i => Text(i, "part_id") == Text(matching[0], "part_id")).Select(i => i.GetProperty("matrix").GetRawText()).Order(StringComparer.Ordinal).ToArray();
            if (oldPlacements.Length == 0 || !oldPlacements.SequenceEqual(newPlacements)) return null;
        }
        // First repair kind: the parent failed because a part had disconnected material.
        if (before.TryGetProperty("diagnostic", out var diagnostic) && Text(diagnostic, "code") == "SOURCE_RESULT_INVALID" &&
            diagnostic.TryGetProperty("geometry", out var geometry) && Text(geometry, "reason") == "disconnected_material")
        {
            var failedPart = Text(geometry, "part");
            // The part counts as restored when it now has exactly one solid, a positive volume and
            // an STL mesh.
            if (failedPart is not null && after.TryGetProperty("parts", out var parts) && parts.EnumerateArray().Any(p =>
                    Text(p, "part_id") == failedPart && p.GetProperty("solid_count").GetInt32() == 1 && p.GetProperty("volume_mm3").GetDouble() > 0d) &&
                newMeshes.Any(a => Text(a, "part_id") == failedPart)) return new("repair", "supported", "failed_part_restored_preserving_geometry", "原失败部件已形成有效单实体，父稿网格及放置保持；不代表物理试配通过。");
        }
        // Second repair kind: exact export went from failed to completed. The mesh count must also
        // be unchanged, and every new mesh's part must have a STEP artifact with a well-formed
        // hash.
        if (before.TryGetProperty("qualification", out var oldQualification) && Text(oldQualification, "exact_export") == "failed" &&
            Text(q, "exact_export") == "completed" && oldMeshes.Length == newMeshes.Length &&
            newMeshes.All(mesh => newArtifacts.EnumerateArray().Any(a => Text(a, "format") == "step" && Text(a, "part_id") == Text(mesh, "part_id") && CadCanonicalJson.IsHash(Text(a, "sha256")))))
            return new("repair", "supported", "exact_export_restored_preserving_geometry", "有效精确导出已恢复，所有父稿网格及放置保持。");
        return null;
    }
    /// <summary>
    /// Returns null when the element is not an object or the property is missing or not a string,
    /// so comparisons against it simply fail.
    /// </summary>
    internal static string Text(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() : null;
    internal static bool Boolean(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.True;
}
