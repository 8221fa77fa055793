using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

// Identity helpers of the emboss tool, in the form of the hand stamp's (177.cs/178.cs).
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Non-emboss templates report a fixed "normal" identity with no reason and no keys, so the
    /// checks treat them as ready.
    /// </summary>
    internal EmbossToolIdentityState EmbossToolIdentityOf(CadPartSetTemplateInstance instance) =>
        instance.TemplateId == "craft.emboss-tool"
            ? EmbossToolGenerator.Identity(instance)
            : new EmbossToolIdentityState("normal", instance.GeneratorVersion, "", null, false,
                new Dictionary<string, string>(StringComparer.Ordinal), null, null);

    /// <summary>
    /// An invalid identity needs migration only when it was built under an older rule.
    /// </summary>
    internal static bool EmbossToolNeedsMigration(EmbossToolIdentityState state) =>
        state.State is "pending" or "unknown" ||
        (state.State == "invalid" && state.Rule != EmbossToolGeometryRules.Current);

    /// <summary>True only while a migration runs for this exact instance and token.</summary>
    private bool EmbossToolMigrationInFlight(Guid instance, string token) =>
        _emtMigrationInFlight is var (id, key) && id == instance && key == token;

    private static IReadOnlyDictionary<string, string> EmbossToolSavedSignatures(CadPartSetTemplateInstance? instance)
        => instance?.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal)
           ?? new Dictionary<string, string>(StringComparer.Ordinal);

    private static IReadOnlyDictionary<string, int> EmbossToolSavedRevisions(CadPartSetTemplateInstance? instance)
        => instance?.Outputs.ToDictionary(o => o.Role, o => o.Revision ?? 1, StringComparer.Ordinal)
           ?? new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Zero or negative means no rule was recorded; a positive rule this build does not know is
    /// shown as unknown.
    /// </summary>
    private static string EmbossToolRuleName(int rule) => rule > 0
        ? (EmbossToolGeometryRules.IsKnown(rule) ? EmtF("Design.EmbossTool.Identity.Rule", rule) : EmtF("Design.EmbossTool.Identity.RuleUnknown", rule))
        : EmtT("Design.EmbossTool.Identity.RuleMissing");

    /// <summary>The saved member's bounding size; none for a missing member or an invalid mesh.</summary>
    private static IReadOnlyList<double>? EmbossToolSavedSize(CadPartSetTemplateInstance instance, string role)
    {
        var output = instance.Output(role);
        if (output is null) return null;
        try
        {
            output.Mesh.Validate();
        }
        catch (InvalidDataException)
        {
            return null;
        }
        var (min, max) = DeskPlateGeometryKit.Bounds(output.Mesh);
        return [max.X - min.X, max.Y - min.Y, max.Z - min.Z];
    }
}
