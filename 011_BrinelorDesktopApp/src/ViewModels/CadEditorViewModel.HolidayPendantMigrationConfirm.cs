/*
 * Asks the user to confirm migrating a committed holiday pendant to the current geometry rules
 * and, once confirmed, rebuilds it. The method takes a snapshot of the edit session and derives a
 * migration token from the draft, the member fingerprints and both versions. It refuses to start
 * while the same instance and token are already in flight. It then shows a modal of per-member
 * signatures and sizes, changed parameters and the version plan. After the await it checks that
 * the session, token and draft are unchanged before it marks the migration in flight and rebuilds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns true only when the modal was confirmed (or skipped because asked is true), the
    /// session survived, and the rebuilt identity reports Ready; every early exit returns false.
    /// </summary>
    private async Task<bool> ConfirmHolidayPendantMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked = false)
    {
        // The session object is kept so that later ReferenceEquals checks can tell whether the
        // modal or the rebuild replaced it.
        var edit = _hpdEdit;
        var committed = edit?.Committed;
        if (committed == null || _hpdPanel == null) return false;
        var identity = HolidayPendantIdentityOf(committed);
        // Because && binds tighter than ||, this exits when no migration is needed, or when the
        // identity is not migratable and there is no draft; a draft lets a non-migratable identity
        // go ahead.
        if (!HolidayPendantNeedsMigration(identity) || !identity.Migratable && draft == null) return false;
        var oldMembers = committed.Outputs.ToDictionary(
            o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        int oldResult = committed.ResultVersion;
        // The token is recomputed after the modal and compared with this one, so any change to the
        // draft, the role fingerprints or the versions in the meantime cancels the migration.
        string migrationToken = HolidayPendantParameterResolver.MigrationToken(draft, oldMembers, committed.GeneratorVersion, oldResult);
        if (HolidayPendantMigrationInFlight(committed.InstanceId, migrationToken)) return false;
        var memberStates = new Dictionary<string, (int? Required, bool Missing)>(StringComparer.Ordinal);
        // Modal 不能把旧 6 件签名当作「变化后」——它们尚未生成。Current 为 null 表示 6 件从未齐全。
        var newResult = draft == null ? null : _hpdAwait is { } a && HolidayPendantSameValues(a.Values, draft) ? a.Base : null;
        var style = HolidayPendantParameterResolver.Style(draft ?? committed.Parameters);
        var members = HolidayPendantTemplateDefinition.Members(style);
        bool inputChanged = draft != null && !HolidayPendantSameInput(draft, committed);
        // Every member role of the chosen style enters the plan with its memberStates entry, or
        // (null, false) when it has none.
        var toPlan = members.ToDictionary(r => r, r => memberStates.GetValueOrDefault(r), StringComparer.Ordinal);
        var plan = HolidayPendantParameterResolver.VersionPlan(oldResult, inputChanged, true, toPlan);
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["HolidayPendant.Identity.Confirm.Rule"],
                identity.State == "pending"
                    ? CadTexts.Format("HolidayPendant.Identity.Confirm.RulePending", HolidayPendantIdentityReason(identity))
                    : CadTexts.Format("HolidayPendant.Identity.Confirm.RuleUnknown", HolidayPendantIdentityReason(identity), HolidayPendantRuleName(HolidayPendantGeometryRules.Current)),
                "Design.HolidayPendant.Identity.Confirm.Rule")
        };
        foreach (string role in members)
        {
            CadPartSetTemplateOutput? old = committed.Output(role);
            // With a draft, the new fingerprint comes only from an awaited result whose values
            // match the draft. Without a draft it comes from identity.Current, so null shows as
            // "after build".
            string? now = draft != null ? newResult?.Output(role)?.GeometryFingerprint : identity.Current?.GetValueOrDefault(role);
            string roleName = HolidayPendantRoleName(role, style);
            // There are three cases: a member missing from the committed result is new; an equal
            // known fingerprint is "same", worded by whether the identity is pending; anything
            // else shows the old short fingerprint against the new one or "after build".
            string value = old == null ? CadTexts["HolidayPendant.Identity.Confirm.NewMember"]
                : now != null && now == old.GeometryFingerprint
                    ? CadTexts[identity.State == "pending"
                          ? "HolidayPendant.Identity.Confirm.SignatureSame"
                          : "HolidayPendant.Identity.Confirm.SignatureSameUnknown"]
                : CadTexts.Format("HolidayPendant.Identity.Confirm.SignatureChanged",
                      HolidayPendantShortFingerprint(old.GeometryFingerprint),
                      now == null ? CadTexts["HolidayPendant.Identity.Confirm.AfterBuild"] : HolidayPendantShortFingerprint(now));
            lines.Add(new(CadTexts.Format("HolidayPendant.Identity.Confirm.SignatureOf", roleName), value, "Design.HolidayPendant.Identity.Confirm.Signature." + role));
            lines.Add(new(CadTexts.Format("HolidayPendant.Identity.Confirm.ShapeOf", roleName), RoleShapeState(role), "Design.HolidayPendant.Identity.Confirm.Shape." + role));
        }
        lines.Add(new(CadTexts["HolidayPendant.Identity.Confirm.Params"],
            inputChanged
                ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], draft!.Where(HolidayPendantIsChanged).Select(HolidayPendantParameterLabel).Distinct().Take(8))
                : CadTexts["HolidayPendant.Identity.Confirm.Unchanged"],
            "Design.HolidayPendant.Identity.Confirm.Params"));
        lines.Add(new(CadTexts["HolidayPendant.Identity.Confirm.Versions"],
            CadTexts.Format("HolidayPendant.Identity.Confirm.VersionsValue", plan.InstanceFrom, plan.InstanceTo, string.Join(CadTexts["HolidayPendant.Arg.ReadingSeparator"], plan.Members.Select(m => $"{m.Key} {m.Value.Before}→{m.Value.After}"))),
            "Design.HolidayPendant.Identity.Confirm.Versions"));
        lines.Add(new(CadTexts["HolidayPendant.Identity.Confirm.Records"], CadTexts["HolidayPendant.Identity.Confirm.RecordsValue"], "Design.HolidayPendant.Identity.Confirm.Records"));
        // When asked is true, the modal is skipped and the call behaves as if "confirm" had been
        // chosen.
        string decision = asked ? "confirm" : await AskHolidayPendantAsync(
            CadTexts["HolidayPendant.Identity.Confirm.Title"],
            CadTexts.Format("HolidayPendant.Identity.Confirm.Body", _hpdName),
            "confirm", CadTexts["HolidayPendant.Identity.Confirm.Action"], [], lines);
        // modal 期间用户可能已新建或删除草稿,返回值不足以证明这还是同一份 committed 会话。
        if (decision != "confirm" || !ReferenceEquals(edit, _hpdEdit)) return false;
        var current = _hpdEdit.Committed;
        var currentMembers = current?.Outputs.ToDictionary(
            o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal) ?? new Dictionary<string, string>();
        // Without a draft, null is passed again so that the token matches the one built before the
        // modal. If the committed result has disappeared, both versions fall back to 0 and the
        // member map is empty, so the token differs.
        if (HolidayPendantParameterResolver.MigrationToken(draft == null ? null : HolidayPendantValues(), currentMembers, _hpdEdit.Committed?.GeneratorVersion ?? 0, _hpdEdit.Committed?.ResultVersion ?? 0) != migrationToken || draft != null && !HolidayPendantSameValues(HolidayPendantValues(), draft))
        {
            _hpdPanel?.SetLocalizedStatus(() => CadTexts["HolidayPendant.Status.ParametersChanged"]);
            return false;
        }
        // This is checked again because another migration may have started while the modal was
        // awaited.
        if (HolidayPendantMigrationInFlight(committed.InstanceId, migrationToken)) return false;
        _hpdMigrationInFlight = (committed.InstanceId, migrationToken);
        try
        {
            await RebuildHolidayPendantAsync(draft ?? committed.Parameters, how);
        }
        finally
        {
            // The marker is cleared only if it still reports this instance and token, so a marker
            // that another migration set during the rebuild is left in place.
            if (HolidayPendantMigrationInFlight(committed.InstanceId, migrationToken)) _hpdMigrationInFlight = null;
        }
        // Both the session identity and the readiness of the rebuilt result are checked, because
        // the rebuild itself may replace the session.
        return ReferenceEquals(edit, _hpdEdit) && edit.Committed is { } rebuilt && HolidayPendantIdentityOf(rebuilt).Ready;

        // Saved size of the member against the awaited result's size (HandStamp/EmbossTool form).
        string RoleShapeState(string role)
        {
            // When either saved size is null, its side is shown as "old unknown" or "after build";
            // the "to" side can only be known when an awaited result matched the draft.
            var fromValue = HolidayPendantSavedSize(committed, role);
            var toValue = newResult is not null ? HolidayPendantSavedSize(newResult, role) : null;
            var from = fromValue is null ? CadTexts["HolidayPendant.Identity.Confirm.OldUnknown"] : CadTexts.Format("HolidayPendant.Identity.Confirm.OldFromMesh", HpT3(fromValue));
            var to = toValue is null ? CadTexts["HolidayPendant.Identity.Confirm.AfterBuild"] : HpT3(toValue);
            return CadTexts.Format("HolidayPendant.Identity.Confirm.ShapeValue", from, to);
        }

        // Identity parameters ("id.") never count as changes; keys missing from the committed set
        // are ignored.
        bool HolidayPendantIsChanged(KeyValuePair<string, TemplateParameterValue> p)
            => !p.Key.StartsWith("id.", StringComparison.Ordinal) && committed.Parameters.TryGetValue(p.Key, out var known) && !Equals(known, p.Value);

        string HolidayPendantParameterLabel(KeyValuePair<string, TemplateParameterValue> p) => HolidayPendantFieldLabel(p.Key);
    }
}
