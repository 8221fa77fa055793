/*
 * Identity and problem checks for split-collar instances, turning generator and session identity
 * states into localized text. SplitCollarIdentityOf gives instances of other templates a fixed
 * "normal" state and passes split-collar ones to the generator. SplitCollarCurrentProblemText and
 * SplitCollarSaveProblemText build on the session identity report, and both block first on an
 * unreadable or conflicted member table. SplitCollarWhyAfterState strips a repeated state label
 * from a reason, so a composed message shows the label once.
 */
using Clipper2Lib;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.SplitCollar;
using System.Numerics;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    internal static SplitCollarIdentityState SplitCollarIdentityOf(CadPartSetTemplateInstance instance)
    {
        // Other templates get a normal state with the same generator version in both slots, an
        // empty reason, no entries and an empty ordinal-keyed map.
        if (instance.TemplateId != "engineering-parts.split-collar")
            return new SplitCollarIdentityState(
                "normal",
                instance.GeneratorVersion,
                instance.GeneratorVersion,
                "",
                null,
                false,
                [],
                new Dictionary<string, string>(StringComparer.Ordinal));
        return SplitCollarGenerator.Identity(instance);
    }

    internal SplitCollarIdentityReport SplitCollarIdentityReportOf(CadPartSetTemplateInstance instance)
        => CadDesignSession.SplitCollarIdentityOf(_session.Document, instance);

    internal static bool SplitCollarNeedsMigration(SplitCollarIdentityState state)
        => CadDesignSession.SplitCollarNeedsMigration(state);

    private static string SplitCollarRuleName(int rule)
        => SplitCollarArgumentText(SplitCollarTemplateDefinition.GeometryRuleName(rule));

    internal static string SplitCollarIdentityText(SplitCollarIdentityState state)
    {
        // A ready state shows only its geometry rule.
        if (state.Ready)
            return SclF("Design.SplitCollar.Identity.NormalValue", SplitCollarRuleName(state.Rule));
        var label = SplitCollarArgumentText(SplitCollarParameterResolver.IdentityStateName(state));
        // Invalid states use the invalid message and any other non-ready state uses the blocked
        // one; both show the state's rule beside the current rule.
        return SclF(
            state.State is "invalid" ? "Design.SplitCollar.Identity.InvalidValue" : "Design.SplitCollar.Identity.BlockedValue",
            label,
            SplitCollarWhyAfterState(label, SplitCollarArgumentText(SplitCollarParameterResolver.IdentityWhy(state))),
            SplitCollarRuleName(state.Rule),
            SplitCollarRuleName(SplitCollarGeometryRules.Current));
    }

    /// <summary>
    /// 原因以状态标签开头时去掉重复的标签，只显示一次。
    /// </summary>
    internal static string SplitCollarWhyAfterState(string state, string why)
    {
        // An empty label, or a reason that does not start with it, returns the reason unchanged.
        if (state.Length is 0 || !why.StartsWith(state, StringComparison.Ordinal)) return why;
        // Example: state "Blocked" and reason "Blocked: rule changed" give "rule changed"; ASCII
        // or full-width colons and spaces after the label are trimmed.
        var rest = why[state.Length..].TrimStart(':', '：', ' ');
        // If nothing is left after the label, the full reason is kept rather than an empty string.
        return rest.Length is 0 ? why : rest;
    }

    internal string? SplitCollarCurrentProblemText(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "engineering-parts.split-collar") return null;
        var identity = SplitCollarIdentityReportOf(instance);
        // An unreadable or conflicted member table is reported as invalid before the geometry
        // state is examined.
        if (!identity.MemberTableReadable || identity.Conflicted)
        {
            var label = SplitCollarArgumentText(identity.StateName);
            return SclF(
                "Design.SplitCollar.Identity.InvalidValue",
                label,
                SplitCollarWhyAfterState(label, SplitCollarArgumentText(identity.Why)),
                SplitCollarRuleName(identity.Geometry.Rule),
                SplitCollarRuleName(SplitCollarGeometryRules.Current));
        }
        var state = identity.Geometry;
        // A ready state is still rechecked; a null recheck means there is no problem.
        if (state.Ready)
        {
            var recheck = SplitCollarGenerator.Recheck(instance);
            return recheck is null
                ? null
                : SclF("Design.SplitCollar.Identity.CurrentBlocked", SplitCollarArgumentText(recheck.Why));
        }

        // Non-ready states other than invalid use the general identity text.
        if (state.State != "invalid") return SplitCollarIdentityText(state);
        var checkedRecord = SplitCollarGenerator.Recheck(instance);
        // For an invalid state, a recheck whose body is consistent reports the recheck reason; any
        // other result falls back to the identity text.
        return checkedRecord is { BodyConsistent: true }
            ? SclF("Design.SplitCollar.Identity.ConsistentRecheckFailed", SplitCollarArgumentText(checkedRecord.Why))
            : SplitCollarIdentityText(state);
    }

    /// <summary>保存边界复用当前真实成员表和身份判定。</summary>
    internal string? SplitCollarSaveProblemText(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "engineering-parts.split-collar") return null;
        // A member problem from the session takes precedence over the identity check.
        if (CadDesignSession.SplitCollarMemberProblem(_session.Document, instance) is { } memberProblem)
            return SplitCollarArgumentText(memberProblem);
        var identity = SplitCollarIdentityReportOf(instance);
        if (!identity.MemberTableReadable || identity.Conflicted)
        {
            var label = SplitCollarArgumentText(identity.StateName);
            return SclF(
                "Design.SplitCollar.Save.IdentityBlocked",
                instance.SuiteName,
                label,
                SplitCollarWhyAfterState(label, SplitCollarArgumentText(identity.Why)));
        }

        // Saving is blocked only by member or member-table problems, not by the geometry state
        // alone.
        return null;
    }
}
