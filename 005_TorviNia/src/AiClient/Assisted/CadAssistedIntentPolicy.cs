/*
 * Checks that an assisted edit matches the instruction, both for the patch and for the resulting
 * document. SourceOnly spots instructions to change only source parameters while keeping
 * overrides. ValidatePatch enforces the write channel, and ValidateResult compares the written
 * values and a trailing dimension request against the result. RequireEditableSource demands a
 * usable procedural program. Failures throw InvalidDataException carrying a code.
 */
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviNia.AiClient.Assisted;

public static class CadAssistedIntentPolicy
{
    /// <summary>
    /// Both patterns must match, and each regex has a 100 ms timeout, so a pathological input
    /// throws RegexMatchTimeoutException instead of hanging.
    /// </summary>
    public static bool SourceOnly(string instruction) => Regex.IsMatch(instruction, "(?:只|仅).{0,8}(?:修改|改).{0,8}源参数", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) && Regex.IsMatch(instruction, "保留.{0,8}覆盖", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    public static void ValidatePatch(string instruction, CadDocument document, CadDesignPatch patch)
    {
        if (SourceOnly(instruction)) { if (patch.Changes.Any(x => x.Op != "set_source_parameter" || x.OverridePolicy != "preserve")) throw new InvalidDataException("EFFECTIVE_INTENT_SOURCE_ONLY"); return; }
        foreach (CadParameterChange change in patch.Changes.Where(x => x.Op is "set_source_parameter" or "set_direct_override"))
        {
            // No matching target throws REFERENCE_LOST, and more than one makes SingleOrDefault
            // throw InvalidOperationException.
            CadParameterBindingTarget target = CadDesignPatchFactory.Targets(document, change.SourceParameterId).SingleOrDefault(x => x.ObjectId == change.ObjectId && x.PropertyPath == change.PropertyPath && x.FeatureId == change.FeatureId) ?? throw new InvalidDataException("REFERENCE_LOST");
            CadParameterChange protectedWrite = CadDesignPatchFactory.Change(document, change.SourceParameterId, target, "set_source_parameter", change.NewValue, null, "preserve");
            (string[] features, Guid[] objects) = CadDesignPatchExecutor.AffectedScope(document, [protectedWrite]);
            bool protectedImpact = objects.All(id => patch.Authorization.EditableObjectIds.Contains(id) && !patch.Authorization.ProtectedObjectIds.Contains(id)) && features.All(id => patch.Authorization.EditableFeatureIds.Contains(id) && !patch.Authorization.ProtectedFeatureIds.Contains(id));
            // A source write is expected only when no direct override is present and every
            // affected object and feature is editable and unprotected; otherwise the change must
            // be a direct override.
            string expected = protectedWrite.ExpectedOverride.State == "present" || !protectedImpact ? "set_direct_override" : "set_source_parameter";
            if (change.Op != expected) throw new InvalidDataException("EFFECTIVE_INTENT_WRITE_CHANNEL");
        }
    }
    public static void ValidateResult(string instruction, CadDocument result, CadDesignPatch? patch, CadParameterReceipt[] changes)
    {
        if (SourceOnly(instruction)) return;
        if (patch is not null) foreach (CadParameterChange change in patch.Changes.Where(x => x.NewValue is not null && x.Op is "set_source_parameter" or "set_direct_override")) if (CadTransformProperty.Read(result.GetRequiredObject(change.ObjectId), change.PropertyPath) != change.NewValue) throw new InvalidDataException("EFFECTIVE_INTENT_NOT_MET");
        // Example: an instruction ending in 宽度改为 120 mm yields axis x, path transform.size.x and
        // expected value 120.
        Match assembly = Regex.Match(instruction, "(?:把|将)?(?:实际)?(?<dimension>高度|宽度|深度)\\s*(?:改成|改为|改到|改)\\s*(?<value>\\d+(?:\\.\\d+)?)\\s*(?:毫米|mm)?[。.!！]?\\s*$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (!assembly.Success) return;
        string axis = assembly.Groups["dimension"].Value switch { "宽度" => "x", "深度" => "y", _ => "z" };
        string path = "transform.size." + axis;
        double expected = double.Parse(assembly.Groups["value"].Value, CultureInfo.InvariantCulture);
        Guid[] ids = changes.Where(x => x.PropertyPath == path).Select(x => x.ObjectId).Distinct().ToArray();
        // Every object whose receipt touched that path must now hold exactly that size; receipts
        // touching no such path also fail.
        if (ids.Length == 0 || ids.Any(id => CadTransformProperty.Read(result.GetRequiredObject(id), path) != expected)) throw new InvalidDataException("EFFECTIVE_INTENT_NOT_MET");
    }
    public static void RequireEditableSource(CadDocument baseline, CadDocument result)
    {
        // Passes early when a non-procedural baseline holds only mesh objects and the result keeps
        // only objects that were already there with meshes.
        if (baseline.Objects.Count > 0 && baseline.Procedural is null && baseline.Objects.All(x => x.MeshData is not null) && result.Objects.All(x => baseline.Objects.Any(original => original.Id == x.Id && original.MeshData is not null))) return;
        CadProceduralState? state = result.Procedural; if (state is null || state.ReadOnlyReason is not null || state.Program.Parameters.Count == 0 || state.Program.Nodes.Count == 0 || state.OutputBindings.Count == 0 || !state.Program.Parameters.Any(p => state.Program.Nodes.Any(n => CadProceduralGraph.ReferencedParameters(n).Contains(p.Id)))) throw new InvalidDataException("EDITABLE_DESIGN_SOURCE_REQUIRED");
    }
}
