using Brinelor.Desktop.Cad;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

// Identity helpers of the emboss tool, in the form of the hand stamp's (CadEditorViewModel.HandStampDimensions.cs/HandStampIdentityFreeze.cs).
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

    internal static string EmbossToolIdentityReason(EmbossToolIdentityState state) =>
        state.Reason.Length > 0 ? EmbossToolArgumentText(EmbossToolParameterResolver.IdentityWhy(state)) : "";

    internal static string EmbossToolIdentityText(EmbossToolIdentityState state)
    {
        if (state.Ready) return EmtF("Design.EmbossTool.Identity.NormalValue", EmbossToolRuleName(state.Rule));
        // When no phrase exists for the state, the raw state name is used as its text.
        var label = EmbossToolResolve(EmbossToolParameterResolver.ResourceKey("id.state." + state.State),
            EmbossToolParameterResolver.Phrases.GetValueOrDefault("id.state." + state.State, state.State));
        var text = EmtF(state.State == "invalid" ? "Design.EmbossTool.Identity.InvalidValue" : "Design.EmbossTool.Identity.BlockedValue",
            label, EmbossToolIdentityReason(state),
            EmbossToolRuleName(state.Rule), EmbossToolRuleName(EmbossToolGeometryRules.Current));
        return state.State == "pending" && EmbossToolParameterResolver.Phrases.ContainsKey("id.preview")
            ? text + EmtT("Design.EmbossTool.Arg.ClauseSeparator") + EmbossToolPhraseText("id.preview", []) : text;
    }

    /// <summary>The saved instance's current problem; an invalid one names its first evaluation error.</summary>
    internal string? EmbossToolCurrentProblemText(CadPartSetTemplateInstance instance)
    {
        var state = EmbossToolIdentityOf(instance);
        if (state.Ready) return null;
        if (state.State == "invalid")
        {
            var model = EmbossToolEvaluator.TryCached(EmbossToolSavedInputs(instance), EmbossToolCurrentDevice()) ?? EmbossToolSavedModel(instance);
            if (model?.Errors.FirstOrDefault() is { } issue)
                return EmtF("Design.EmbossTool.Identity.CurrentBlocked", EmbossToolIssueText(issue));
        }
        return EmbossToolIdentityText(state);
    }

    /// <summary>Saving is blocked only by a missing suite member.</summary>
    internal string? EmbossToolSaveProblemText(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "craft.emboss-tool") return null;
        return CadDesignSession.EmbossToolMemberProblem(_session.Document, instance) == null ? null
            : EmtF("Design.EmbossTool.Resource.MemberMissing", instance.SuiteName);
    }

    /// <summary>A save problem is reported first; else the current problem, with the suite name.</summary>
    private string? EmbossToolFreezeBlock(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "craft.emboss-tool") return null;
        var save = EmbossToolSaveProblemText(instance);
        if (save != null) return save;
        var current = EmbossToolCurrentProblemText(instance);
        return current == null ? null : EmtF("Design.EmbossTool.Identity.FreezeBlocked", instance.SuiteName, current);
    }

    /// <summary>Names which result a page reads when it cannot trust the current one (BookmarkSourceNotice form).</summary>
    private DeskPlateNotice? EmbossToolSourceNotice(EmbossToolEvaluation? current, bool pending,
        EmbossToolEvaluation? source, CadPartSetTemplateInstance? shown, string id)
    {
        if (pending || source is null) return null;
        if (ReferenceEquals(source, current))
            return current.IsValid && _emtAwait is null
                ? null
                : new DeskPlateNotice(PpNoticeKind.Warning, EmtT("Design.EmbossTool.Panel.ReadCurrentConflict"),
                    "Design.EmbossTool.Read." + id);
        return shown is not null && (current is { IsValid: false } || _emtEdit?.DraftErrors.Count > 0)
            ? new DeskPlateNotice(PpNoticeKind.Warning, EmtF("Design.EmbossTool.Panel.ReadLastValid", shown.ResultVersion), "Design.EmbossTool.Read." + id)
            : null;
    }
}
