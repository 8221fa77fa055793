/*
 * Asks the user to confirm a geometry-identity migration for the open cookie-cutter or flower-frog
 * template instance, then runs the rebuild that performs it. Both confirm methods take the same
 * path. They exit early unless a committed instance needs and allows migration, derive a migration
 * token from the draft values, output fingerprints and versions, and build dialog rows comparing
 * each member's signature, shape and version before and after. After the answer they check that
 * the edit session, token and values are unchanged, mark the attempt in flight, rebuild, and clear
 * that mark in a finally block if it still names this attempt. MemberRevision supplies the
 * before-revisions to both version plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject {
    /// <summary>
    /// Returns true only when the user confirmed, the rebuild ran, the same edit session is still
    /// open and its new committed result reports a Ready identity; every earlier exit returns
    /// false. A null draft migrates the committed parameters as they stand, which is allowed only
    /// when the identity is migratable, while a non-null draft is shown and rebuilt in their place.
    /// </summary>
    private async Task<bool> ConfirmCookieCutterMigrationAsync(
        string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft) {
        // Captures the session so later reference comparisons with _ccsEdit can tell whether the
        // edit was replaced while the dialog was awaited.
        var ccsEdit = _ccsEdit;
        if (ccsEdit?.Committed is not { } committed
            || _ccsPanel is null) {
            return false;
        }
        var identity = CookieCutterIdentityOf(committed);
        // && binds tighter than ||, so this exits when no migration is needed, or when the
        // identity is not migratable and no draft supplies new values.
        if (!CookieCutterNeedsMigration(identity)
            || !identity.Migratable && draft is null) {
            return false;
        }
        // Role-to-fingerprint map of the committed outputs, with ordinal keys, built the same way
        // as the baseline recomputed after the dialog.
        var baseline = committed.Outputs.ToDictionary(
            o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        int resultVersion = committed.ResultVersion;
        // The token summarises the draft, the committed fingerprints and both versions. It is
        // recomputed after the dialog from the then-current state and compared, and it is paired
        // with the instance id for the in-flight mark.
        string token = CookieCutterParameterResolver.MigrationToken(
            draft, baseline, committed.GeneratorVersion, resultVersion);
        if (CookieCutterMigrationInFlight(committed.InstanceId, token)) {
            // Same user parameters/recipe/lineage can already drive the upgrade
            // in the background. Do not raise a second consent dialog for that
            // identical attempt.
            return false;
        }
        // A candidate already built for a draft is reused only if that draft matches this one
        // after canonicalisation; otherwise newResult stays null and the dialog shows after-build
        // placeholders for new signatures and shapes.
        var newResult = draft is not null && _ccsAwait is { } awaited
            && CookieCutterParameterResolver.Canonical(awaited.Draft, null)
                == CookieCutterParameterResolver.Canonical(draft, null)
            ? awaited.Candidate : null;
        // Members come from the draft's structure when there is a draft, so a draft that changes
        // structure lists the roles of its own layout rather than the committed one.
        var roles = CookieCutterTemplateDefinition.MembersOf(
            CookieCutterParameterResolver.Structure(draft ?? committed.Parameters));
        // With no draft this is false; with a draft it is true only when CookieCutterSameInput
        // returns false for the draft against the committed instance.
        bool sameInput = draft is not null && !CookieCutterSameInput(draft, committed);
        // Per role: the committed revision, whether the candidate's fingerprint differs from the
        // committed one, and whether the candidate adds a role the committed instance lacks;
        // without a candidate both flags are false. Example: a role absent from the committed
        // result but present in the candidate gives usageAdded true, and contract true as well,
        // since the committed fingerprint reads as null.
        var roleInputs = roles.ToDictionary(r => r, r => {
            var output = newResult?.Output(r);
            return (
                before: MemberRevision(committed, r),
                contract: output is not null && output.GeometryFingerprint != committed.Output(r)?.GeometryFingerprint,
                usageAdded: output is not null && committed.Output(r) is null);
        }, StringComparer.Ordinal);
        var versionPlan = CookieCutterParameterResolver.VersionPlan(
            resultVersion, sameInput, true, roleInputs);
        // Rows start with the identity rule, then two rows per member, then the versions and
        // records rows.
        List<DeskPlateLine> lines = [
            new(CadTexts["Design.CookieCutter.Identity.Confirm.Rule"],
                CookieCutterIdentityText(identity), "Design.CookieCutter.Identity.Confirm.Rule")];
        foreach (string role in roles) {
            var before = committed.Output(role);
            // With no draft the after fingerprint is the identity's current entry for the role;
            // with a draft it is the candidate's, and null when no candidate was reused.
            string? after = draft is null
                ? identity.Current?.GetValueOrDefault(role)
                : newResult?.Output(role)?.GeometryFingerprint;
            string member = CookieCutterRoleName(role);
            // Three cases: no committed output shows the new-member text, an equal after
            // fingerprint shows the same text, and anything else shows the short before
            // fingerprint with the short after one or the after-build text when after is unknown.
            string signatureValue = before is null
                ? CadTexts["Design.CookieCutter.Identity.Confirm.NewMember"]
                : after is not null && after == before.GeometryFingerprint
                    ? CadTexts["Design.CookieCutter.Identity.Confirm.SignatureSame"]
                    : CadTexts.Format(
                        "Design.CookieCutter.Identity.Confirm.SignatureChanged",
                        CookieCutterShortFingerprint(before.GeometryFingerprint),
                        after is null ? CadTexts["Design.CookieCutter.Identity.Confirm.AfterBuild"]
                            : CookieCutterShortFingerprint(after));
            lines.Add(new DeskPlateLine(
                CadTexts.Format("Design.CookieCutter.Identity.Confirm.SignatureOf", member),
                signatureValue, "Design.CookieCutter.Identity.Confirm.Signature." + role));
            // The old shape comes from the committed result's saved size and the new shape from
            // the candidate's; a missing size falls back to the unknown or after-build text.
            var beforeBox = CookieCutterSavedSize(committed, role);
            var afterBox = newResult is null ? null : CookieCutterSavedSize(newResult, role);
            string oldShape = beforeBox is null
                ? CadTexts["Design.CookieCutter.Identity.Confirm.OldUnknown"]
                : CadTexts.Format("Design.CookieCutter.Identity.Confirm.OldFromMesh",
                    CcsT3(beforeBox));
            string newShape = afterBox is null
                ? CadTexts["Design.CookieCutter.Identity.Confirm.AfterBuild"]
                : CcsT3(afterBox);
            lines.Add(new DeskPlateLine(
                CadTexts.Format("Design.CookieCutter.Identity.Confirm.ShapeOf", member),
                CadTexts.Format("Design.CookieCutter.Identity.Confirm.ShapeValue", oldShape, newShape),
                "Design.CookieCutter.Identity.Confirm.Shape." + role));
        }
        // Shows the instance version moving from InstanceFrom to InstanceTo and each member's from
        // and to versions, with a missing From shown as the unknown text.
        lines.Add(new DeskPlateLine(
            CadTexts["Design.CookieCutter.Identity.Confirm.Versions"],
            CadTexts.Format("Design.CookieCutter.Identity.Confirm.VersionsValue",
                versionPlan.InstanceFrom, versionPlan.InstanceTo,
                string.Join(CadTexts["Design.CookieCutter.Arg.ReadingSeparator"], versionPlan.Members.Select(pair => CadTexts.Format(
                    "CookieCutter.VersionMember.Between",
                    CookieCutterRoleName(pair.Key),
                    pair.Value.From is { } beforeVersion
                        ? beforeVersion.ToString()
                        : CadTexts["CookieCutter.VersionMember.Unknown"],
                    pair.Value.To)))),
            "Design.CookieCutter.Identity.Confirm.Versions"));
        lines.Add(new DeskPlateLine(
            CadTexts["Design.CookieCutter.Identity.Confirm.Records"],
            CadTexts["Design.CookieCutter.Identity.Confirm.RecordsValue"],
            "Design.CookieCutter.Identity.Confirm.Records"));
        // The answer is compared with the "confirm" id passed here; any other answer ends the
        // method with false.
        string answer = await AskCookieCutterAsync(
            CadTexts["Design.CookieCutter.Identity.Confirm.Title"],
            CadTexts.Format("Design.CookieCutter.Identity.Confirm.Body", _ccsName), "confirm",
            CadTexts["Design.CookieCutter.Identity.Confirm.Action"], [], lines, true, null);
        // A different _ccsEdit means the session was replaced while awaiting, so the captured
        // committed state no longer describes what the editor shows.
        if (answer != "confirm" || ccsEdit != _ccsEdit) {
            return false;
        }
        // Rebuilt from the session's current committed state; when it has none, an empty baseline
        // and versions of 0 go into the token instead.
        var migratedBaseline = ccsEdit.Committed?.Outputs.ToDictionary(
            o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal) ?? [];
        // With a null draft, null values go into the token again, so only fingerprints and
        // versions can make it differ. With a draft, the current editor values take the draft's
        // place and must also match the draft canonically; if a parameter was edited while the
        // dialog was open, the status reports changed input and nothing is rebuilt.
        if (CookieCutterParameterResolver.MigrationToken(
                draft is null ? null : CookieCutterValues(), migratedBaseline,
                ccsEdit.Committed?.GeneratorVersion ?? 0,
                ccsEdit.Committed?.ResultVersion ?? 0) != token
            || draft is not null && CookieCutterParameterResolver.Canonical(
                   CookieCutterValues(), null)
                != CookieCutterParameterResolver.Canonical(draft, null)) {
            _ccsPanel?.SetLocalizedStatus(() =>
                CadTexts["Design.CookieCutter.Identity.Confirm.InputChanged"]);
            return false;
        }
        // Checked again because another call may have started the same migration while this one
        // awaited the dialog.
        if (CookieCutterMigrationInFlight(committed.InstanceId, token)) {
            return false;
        }
        // Marks this instance and token for the length of the rebuild, which uses the draft or,
        // when there is none, the committed parameters.
        _ccsMigrationInFlight = (committed.InstanceId, token);
        try {
            await RebuildCookieCutterAsync(draft ?? committed.Parameters, how);
        } finally {
            // The migration command already cleared it after success. This
            // covers request/gate failures without depending on which inner
            // failure branch returned.
            if (CookieCutterMigrationInFlight(committed.InstanceId, token)) {
                _ccsMigrationInFlight = null;
            }
        }
        // A rebuild that leaves the identity not Ready, or a session replaced during the rebuild,
        // still returns false here.
        return ccsEdit == _ccsEdit
               && ccsEdit.Committed is { } migrated
               && CookieCutterIdentityOf(migrated).Ready;
    }

    /// <summary>
    /// Same flow as the cookie-cutter method, with three differences: asked set to true skips the
    /// dialog and treats the answer as confirmed, the wording changes when the identity state is
    /// "pending", and an extra row lists the parameters a draft changes.
    /// </summary>
    private async Task<bool> ConfirmFlowerFrogMigrationAsync(
        string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked = false) {
        var ffgEdit = _ffgEdit;
        if (ffgEdit?.Committed is not { } committed
            || _ffgPanel is null) {
            return false;
        }
        var identity = FlowerFrogIdentityOf(committed);
        if (!FlowerFrogNeedsMigration(identity)
            || !identity.Migratable && draft is null) {
            return false;
        }
        var baseline = committed.Outputs.ToDictionary(
            o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        int resultVersion = committed.ResultVersion;
        string token = FlowerFrogParameterResolver.MigrationToken(
            draft, baseline, committed.GeneratorVersion, resultVersion);
        if (FlowerFrogMigrationInFlight(committed.InstanceId, token)) {
            return false;
        }
        // FlowerFrogSameValues decides whether the awaited candidate belongs to this draft;
        // without a match the candidate is ignored.
        var newResult = draft is not null && _ffgAwait is { } awaited
            && FlowerFrogSameValues(awaited.Draft, draft)
            ? awaited.Candidate : null;
        // The style, taken from the draft or else from the committed parameters, picks both the
        // member roles and their displayed names.
        var style = FlowerFrogParameterResolver.Style(draft ?? committed.Parameters);
        var roles = FlowerFrogTemplateDefinition.Members(style);
        // False with no draft; otherwise true only when FlowerFrogSameInput returns false for the
        // draft.
        bool sameInput = draft is not null && !FlowerFrogSameInput(draft, committed);
        // A pending identity selects the pending rule text and the plain same-signature text; any
        // other state selects the unknown variants.
        bool pending = identity.State == "pending";
        // Here contract is true when no after fingerprint is known or it differs from the
        // committed one, and there is no usageAdded flag. Example: with no draft and no entry for
        // the role in identity.Current, contract is true.
        var roleInputs = roles.ToDictionary(r => r,
            r => (before: MemberRevision(committed, r),
                  contract: (draft is null ? identity.Current?.GetValueOrDefault(r) : newResult?.Output(r)?.GeometryFingerprint) is not { } now
                      || now != committed.Output(r)?.GeometryFingerprint),
            StringComparer.Ordinal);
        var versionPlan = FlowerFrogParameterResolver.VersionPlan(
            resultVersion, sameInput, true, roleInputs);
        List<DeskPlateLine> lines = [
            new(CadTexts["FlowerFrog.Identity.Confirm.Rule"],
                pending
                ? CadTexts.Format("FlowerFrog.Identity.Confirm.RulePending",
                    FlowerFrogIdentityReason(identity))
                : CadTexts.Format("FlowerFrog.Identity.Confirm.RuleUnknown",
                    FlowerFrogIdentityReason(identity),
                    FlowerFrogRuleName(FlowerFrogGeometryRules.Current)),
                "Design.FlowerFrog.Identity.Confirm.Rule")];
        foreach (string role in roles) {
            var before = committed.Output(role);
            string? after = draft is null
                ? identity.Current?.GetValueOrDefault(role)
                : newResult?.Output(role)?.GeometryFingerprint;
            string member = FlowerFrogRoleName(role, style);
            string value = before is null
                ? CadTexts["FlowerFrog.Identity.Confirm.NewMember"]
                : after is not null && after == before.GeometryFingerprint
                    ? CadTexts[pending ? "FlowerFrog.Identity.Confirm.SignatureSame"
                        : "FlowerFrog.Identity.Confirm.SignatureSameUnknown"]
                    : CadTexts.Format("FlowerFrog.Identity.Confirm.SignatureChanged",
                        FlowerFrogShortFingerprint(before.GeometryFingerprint),
                        after is null ? CadTexts["FlowerFrog.Identity.Confirm.AfterBuild"]
                            : FlowerFrogShortFingerprint(after));
            lines.Add(new DeskPlateLine(
                CadTexts.Format("FlowerFrog.Identity.Confirm.SignatureOf", member),
                value, "Design.FlowerFrog.Identity.Confirm.Signature." + role));
            lines.Add(new DeskPlateLine(
                CadTexts.Format("FlowerFrog.Identity.Confirm.ShapeOf", member),
                CadTexts.Format("FlowerFrog.Identity.Confirm.ShapeValue",
                    FlowerFrogSavedSize(committed, role) is { } saved
                        ? CadTexts.Format("FlowerFrog.Identity.Confirm.OldFromMesh", FgT3(saved))
                        : CadTexts["FlowerFrog.Identity.Confirm.OldUnknown"],
                    newResult is not null && FlowerFrogSavedSize(newResult, role) is { } built
                        ? FgT3(built) : CadTexts["FlowerFrog.Identity.Confirm.AfterBuild"]),
                "Design.FlowerFrog.Identity.Confirm.Shape." + role));
        }
        // When sameInput is true, draft is non-null, and the row joins up to eight draft keys
        // whose values are absent from or unequal to the committed parameters; otherwise it shows
        // the unchanged text.
        lines.Add(new DeskPlateLine(
            CadTexts["FlowerFrog.Identity.Confirm.Params"],
            sameInput
                ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], draft!
                    .Where(pair => !committed.Parameters.TryGetValue(pair.Key, out var old)
                        || !Equals(old, pair.Value))
                    .Select(pair => pair.Key)
                    .Distinct()
                    .Take(8))
                : CadTexts["FlowerFrog.Identity.Confirm.Unchanged"],
            "Design.FlowerFrog.Identity.Confirm.Params"));
        lines.Add(new DeskPlateLine(
            CadTexts["FlowerFrog.Identity.Confirm.Versions"],
            CadTexts.Format("FlowerFrog.Identity.Confirm.VersionsValue",
                versionPlan.InstanceFrom, versionPlan.InstanceTo,
                string.Join(CadTexts["FlowerFrog.Arg.ReadingSeparator"], versionPlan.Members.Select(pair => CadTexts.Format(
                    "FlowerFrog.VersionMember.Between",
                    FlowerFrogRoleName(pair.Key, style),
                    pair.Value.From is { } before
                        ? before.ToString()
                        : CadTexts["FlowerFrog.VersionMember.Unknown"],
                    pair.Value.To)))),
            "Design.FlowerFrog.Identity.Confirm.Versions"));
        lines.Add(new DeskPlateLine(
            CadTexts["FlowerFrog.Identity.Confirm.Records"],
            CadTexts["FlowerFrog.Identity.Confirm.RecordsValue"],
            "Design.FlowerFrog.Identity.Confirm.Records"));
        // The panel's migration click has already asked. A second identical
        // dialog there is not a refresh of the same facts, it is a second gate.
        // Commands without that page still get the one real decision.
        string answer = asked ? "confirm" : await AskFlowerFrogAsync(
            CadTexts["FlowerFrog.Identity.Confirm.Title"],
            CadTexts.Format("FlowerFrog.Identity.Confirm.Body", _ffgName), "confirm",
            CadTexts["FlowerFrog.Identity.Confirm.Action"], [], lines, true, null);
        if (answer != "confirm" || ffgEdit != _ffgEdit) {
            return false;
        }
        var migratedBaseline = ffgEdit.Committed?.Outputs.ToDictionary(
            o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal) ?? [];
        // Same post-dialog check as the cookie-cutter path, using FlowerFrogValues and
        // FlowerFrogSameValues in place of the canonical comparison.
        if (FlowerFrogParameterResolver.MigrationToken(
                draft is null ? null : FlowerFrogValues(), migratedBaseline,
                ffgEdit.Committed?.GeneratorVersion ?? 0,
                ffgEdit.Committed?.ResultVersion ?? 0) != token
            || draft is not null && !FlowerFrogSameValues(
                FlowerFrogValues(), draft)) {
            _ffgPanel?.SetLocalizedStatus(() =>
                CadTexts["FlowerFrog.Identity.Confirm.InputChanged"]);
            return false;
        }
        if (FlowerFrogMigrationInFlight(committed.InstanceId, token)) {
            return false;
        }
        _ffgMigrationInFlight = (committed.InstanceId, token);
        try {
            await RebuildFlowerFrogAsync(draft ?? committed.Parameters, how);
        } finally {
            // Cleared only while the mark still names this instance and token, so a mark stored by
            // another attempt is left alone.
            if (FlowerFrogMigrationInFlight(committed.InstanceId, token)) {
                _ffgMigrationInFlight = null;
            }
        }
        return ffgEdit == _ffgEdit
               && ffgEdit.Committed is { } migrated
               && FlowerFrogIdentityOf(migrated).Ready;
    }

    // The member's saved revision for the version plans above: a committed output without a
    // revision reports revision 1, no committed output reports none (as 474's MemberState).
    private static int? MemberRevision(CadPartSetTemplateInstance instance, string role)
        => instance.Output(role) is { } output ? output.Revision ?? 1 : null;
}
