/*
 * Asks the user to confirm moving a photo plaque part set onto the current geometry rule, then
 * rebuilds it. It reads the committed instance from the active edit session and derives a token
 * from the draft values, the prior output fingerprints and the versions. It then shows labeled
 * lines for each member's signature and shape, the changed parameters and the planned versions.
 * After the prompt it checks that the session and token still hold, marks the migration in flight
 * around the rebuild, and reports whether the rebuilt identity is Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Every abort path returns false; true comes only after a rebuild in the same session yields a
    /// Ready identity. A null draft migrates with the committed parameters, and asked set to true
    /// skips the prompt.
    /// </summary>
    private async Task<bool> ConfirmPhotoPlaqueMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked = false)
    {
        // A local copy of the session, so later comparisons with the field reveal a session that
        // was replaced during an await.
        TemplateEditSession<CadPartSetTemplateInstance> _plqEdit = this._plqEdit;
        CadPartSetTemplateInstance committed = _plqEdit?.Committed;
        if (committed == null || _plqPanel == null)
            return false;
        var identity = PhotoPlaqueIdentityOf(committed);
        // Since && binds tighter than ||, this quits when no migration is needed, or when the
        // identity is not migratable and there is no draft; a draft lets a non-migratable identity
        // go ahead.
        if (!CadEditorViewModel.PhotoPlaqueNeedsMigration(identity) || !identity.Migratable && draft == null)
            return false;
        // Maps role to saved fingerprint with ordinal keys; ToDictionary throws if two outputs
        // share a role.
        var priorFps = committed.Outputs.ToDictionary<CadPartSetTemplateOutput, string, string>((Func<CadPartSetTemplateOutput, string>)(o => o.Role), (Func<CadPartSetTemplateOutput, string>)(o => o.GeometryFingerprint), (IEqualityComparer<string>)StringComparer.Ordinal);
        int resultVersion = committed.ResultVersion;
        // The token names this exact request and is recomputed after the prompt to detect stale
        // input.
        string key = PhotoPlaqueParameterResolver.MigrationToken(draft, (IReadOnlyDictionary<string, string>)priorFps, committed.GeneratorVersion, resultVersion);
        // Skips when the in-flight check already matches this instance and token.
        if (PhotoPlaqueMigrationInFlight(committed.InstanceId, key))
            return false;
        (CadPartSetTemplateInstance, CadDocument, TemplateBuildTicket, IReadOnlyDictionary<string, TemplateParameterValue>)? plqAwait = draft != null ? _plqAwait : null;
        // The pending build result is reused only when its values match the draft; otherwise it
        // stays null and expected fingerprints are unknown.
        CadPartSetTemplateInstance newResult = plqAwait.HasValue && CadEditorViewModel.PhotoPlaqueSameValues(plqAwait.Value.Item4, draft) ? plqAwait.Value.Item1 : (CadPartSetTemplateInstance)null;
        IReadOnlyList<string> members = PhotoPlaqueTemplateDefinition.MembersOf(PhotoPlaqueParameterResolver.Mount(draft ?? committed.Parameters));
        bool paramsMoved = draft != null && !CadEditorViewModel.PhotoPlaqueSameInput(draft, committed);
        // Per role: absent from the committed instance gives (null, false); a current member gives
        // (null, false); any other gives (ResultVersion, true), e.g. (3, true) when ResultVersion
        // is 3.
        Dictionary<string, (int? from, bool changed)> analysis = members.ToDictionary<string, string, (int?, bool)>((Func<string, string>)(r => r), (Func<string, (int?, bool)>)(r =>
        {
            if (committed.Output(r) == null)
                return ((int?)null, false);
            switch (PhotoPlaqueMemberState(r))
            {
                case "current":
                    return ((int?)null, false);
                default:
                    return ((int?)committed.ResultVersion, true);
            }
        }), (IEqualityComparer<string>)StringComparer.Ordinal);
        // Combines the result version, whether parameters moved and the member analysis into the
        // instance and member version ranges shown below.
        PhotoPlaqueVersionPlan versionPlan = PhotoPlaqueParameterResolver.VersionPlan(resultVersion, paramsMoved, true, (IReadOnlyDictionary<string, (int? from, bool changed)>)analysis);

        // A member is current when its saved signature equals the identity's signature under the
        // current rule.
        string PhotoPlaqueMemberState(string role) =>
            identity.Current?.GetValueOrDefault(role) is { } now && now == committed.Output(role)?.GeometryFingerprint ? "current" : "changed";

        // New when the committed instance lacks the role, kept when its signature is current,
        // rebuilt otherwise.
        string ShapeText(string role) => committed.Output(role) == null
            ? this.CadTexts["PhotoPlaque.Identity.Confirm.NewMember"]
            : PhotoPlaqueMemberState(role) == "current"
                ? this.CadTexts["PhotoPlaque.Identity.Confirm.ShapeKept"]
                : this.CadTexts["PhotoPlaque.Identity.Confirm.ShapeRebuilt"];

        List<DeskPlateLine> lines = new List<DeskPlateLine>();
        // A pending state shows only the reason; any other state also names the current rule.
        lines.Add(new DeskPlateLine(this.CadTexts["PhotoPlaque.Identity.Confirm.Rule"], identity.State == "pending" ? this.CadTexts.Format("PhotoPlaque.Identity.Confirm.RulePending", (object)CadEditorViewModel.PhotoPlaqueIdentityReason(identity)) : this.CadTexts.Format("PhotoPlaque.Identity.Confirm.RuleUnknown", (object)CadEditorViewModel.PhotoPlaqueIdentityReason(identity), (object)CadEditorViewModel.PhotoPlaqueRuleName(PhotoPlaqueGeometryRules.Current)), "Design.PhotoPlaque.Identity.Confirm.Rule"));
        foreach (string str in members)
        {
            CadPartSetTemplateOutput partSetTemplateOutput = committed.Output(str);
            // With a draft, the expected fingerprint comes from the pending build result; without
            // one, from the identity's current signatures.
            string identityFingerprint = draft != null
                ? newResult?.Output(str)?.GeometryFingerprint
                : identity.Current?.GetValueOrDefault(str);
            string plaqueRoleName = CadEditorViewModel.PhotoPlaqueRoleName(str, "P");
            // Equal expected and saved fingerprints give the same-signature text, worded by
            // whether the state is pending; otherwise both short fingerprints are shown, or the
            // after-build text when nothing is expected yet.
            string s3 = partSetTemplateOutput == null ? this.CadTexts["PhotoPlaque.Identity.Confirm.NewMember"] : (object)identityFingerprint != null && identityFingerprint == partSetTemplateOutput.GeometryFingerprint ? this.CadTexts[identity.State == "pending" ? "PhotoPlaque.Identity.Confirm.SignatureSame" : "PhotoPlaque.Identity.Confirm.SignatureSameUnknown"] : this.CadTexts.Format("PhotoPlaque.Identity.Confirm.SignatureChanged", (object)CadEditorViewModel.PhotoPlaqueShortFingerprint(partSetTemplateOutput.GeometryFingerprint), identityFingerprint != null ? (object)CadEditorViewModel.PhotoPlaqueShortFingerprint(identityFingerprint) : (object)this.CadTexts["PhotoPlaque.Identity.Confirm.AfterBuild"]);
            lines.Add(new DeskPlateLine(this.CadTexts.Format("PhotoPlaque.Identity.Confirm.SignatureOf", (object)plaqueRoleName), s3, "Design.PhotoPlaque.Identity.Confirm.Signature." + str));
            lines.Add(new DeskPlateLine(this.CadTexts.Format("PhotoPlaque.Identity.Confirm.ShapeOf", (object)plaqueRoleName), ShapeText(str), "Design.PhotoPlaque.Identity.Confirm.Shape." + str));
        }

        // Lists draft entries whose value differs from the committed one, labeled by field label
        // or else by key, deduplicated and capped at eight.
        lines.Add(new DeskPlateLine(this.CadTexts["PhotoPlaque.Identity.Confirm.Params"], paramsMoved
            ? string.Join(this.CadTexts["StorageLabel.Rules.NameSeparator"], draft.Where(p =>
                {
                    return !p.Value.Equals(committed.Parameters.GetValueOrDefault(p.Key));
                }).Select(p =>
                {
                    string name;
                    if (!string.IsNullOrEmpty(name = PhotoPlaqueFieldLabel(p.Key)))
                        return name;
                    return p.Key;
                }).Distinct<string>().Take(8))
            : this.CadTexts["PhotoPlaque.Identity.Confirm.Unchanged"], "Design.PhotoPlaque.Identity.Confirm.Params"));
        // Shows the instance range and each member as from→to.
        lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Identity.Confirm.Versions"], CadTexts.Format("PhotoPlaque.Identity.Confirm.VersionsValue", (object)versionPlan.InstanceFrom, (object)versionPlan.InstanceTo, (object)string.Join(CadTexts["PhotoPlaque.Arg.ReadingSeparator"], versionPlan.Members.Select(p => $"{p.Value.Item1}→{p.Value.Item2}"))), "Design.PhotoPlaque.Identity.Confirm.Versions"));
        lines.Add(new DeskPlateLine(CadTexts["PhotoPlaque.Identity.Confirm.Records"], CadTexts["PhotoPlaque.Identity.Confirm.RecordsValue"], "Design.PhotoPlaque.Identity.Confirm.Records"));

        string decisionId;
        if (asked)
            decisionId = "confirm";
        else
            decisionId = await AskPhotoPlaqueAsync(CadTexts["PhotoPlaque.Identity.Confirm.Title"], CadTexts.Format("PhotoPlaque.Identity.Confirm.Body", (object)_plqName), "confirm", CadTexts["PhotoPlaque.Identity.Confirm.Action"], Array.Empty<(string, string, string)>(), lines, true, null, null);

        // Aborts if the user declined or the edit session changed while the prompt was open.
        if (decisionId != "confirm" || _plqEdit != this._plqEdit)
            return false;

        CadPartSetTemplateInstance committed1 = _plqEdit.Committed;
        Dictionary<string, string> priorFingerprints = committed1?.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal)
            ?? new Dictionary<string, string>();
        // Recomputes the token from the live values; a different token, or live values no longer
        // equal to the draft, means the confirmation is stale.
        if (PhotoPlaqueParameterResolver.MigrationToken(draft == null ? null : PhotoPlaqueValues(), (IReadOnlyDictionary<string, string>)priorFingerprints, _plqEdit.Committed?.GeneratorVersion ?? 0, _plqEdit.Committed?.ResultVersion ?? 0) != key
            || draft != null && !CadEditorViewModel.PhotoPlaqueSameValues(PhotoPlaqueValues(), draft))
        {
            _plqPanel?.SetLocalizedStatus(() => CadTexts["PhotoPlaque.Identity.Confirm.Stale"]);
            return false;
        }
        // Checked again after the await, then claimed for this instance and token.
        if (PhotoPlaqueMigrationInFlight(committed.InstanceId, key))
            return false;
        _plqMigrationInFlight = (committed.InstanceId, key);
        try
        {
            await RebuildPhotoPlaqueAsync(draft ?? committed.Parameters, how);
        }
        finally
        {
            // Cleared only while the marker still matches this migration, so a marker set by
            // another migration is kept.
            if (PhotoPlaqueMigrationInFlight(committed.InstanceId, key))
                _plqMigrationInFlight = null;
        }

        // The rebuild awaited, so the session may have been replaced.
        if (_plqEdit != this._plqEdit)
            return false;
        CadPartSetTemplateInstance rebuilt = _plqEdit.Committed;
        return rebuilt != null && PhotoPlaqueIdentityOf(rebuilt).Ready;
    }
}
