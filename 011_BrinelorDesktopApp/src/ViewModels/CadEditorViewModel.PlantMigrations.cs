/*
 * Asks the user to confirm rebuilding the planter or the plant label when the identity of the
 * committed result needs migration, and then runs that rebuild. Both methods build a key from the
 * draft input, the saved output fingerprints, the generator version and the result version, and
 * stop if a migration with that key is already running. They show a dialog listing the rule, the
 * changed parameters and the planned member versions. After the answer they rebuild the key, so
 * any change made while the dialog was open cancels the step. Only then is the key stored as the
 * running migration, the rebuild awaited, and the marker cleared in a finally block. When asked is
 * true, the dialog is skipped and counted as confirmed. The result is true only when the same
 * session is still open and its rebuilt identity is Ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;

namespace Brinelor.Desktop.App.ViewModels;

// Identity-migration confirmations of the planter and the plant label, in the form of the
// sibling Confirm<Template>MigrationAsync(how, draft, asked = false) (CadEditorViewModel.HolidayPendantMigrationConfirm.cs, CadEditorViewModel.PhotoPlaqueMigrationConfirm.cs). Their
// closure state is the decompiled scopes PlanterIdentityConfirmScope (CadEditorViewModel.PlanterScopes.cs) and
// PlantLabelIdentityScope (CadEditorViewModel.PlantLabelScopes.cs).
public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Returns false on every early exit: no session, committed result or panel; no migration
    /// needed; no draft for an identity that cannot migrate; a running migration with the same key;
    /// a decline; a switched session; or a stale confirmation.
    /// </summary>
    private async Task<bool> ConfirmPlanterMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked = false)
    {
        var edit = _plnEdit;
        var committed = edit?.Committed;
        if (edit is null || committed is null || _plnPanel is null) return false;
        var s = new PlanterIdentityConfirmScope { owner = this, draft = draft, committed = committed, identity = PlanterIdentityOf(committed) };
        // Without a draft, a non-migratable identity has nothing to rebuild from.
        if (!PlanterNeedsMigration(s.identity) || !s.identity.Migratable && draft is null) return false;
        // Maps each output role to its saved geometry fingerprint for the key.
        var saved = committed.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        var key = PlanterParameterResolver.MigrationToken(draft, saved, committed.GeneratorVersion, committed.ResultVersion);
        // Stops a second confirmation for a migration that is already running with this key.
        if (PlanterMigrationInFlight(committed.InstanceId, key)) return false;
        // The awaited build is reused only when it was made from exactly these draft values.
        s.newResult = draft is not null && _plnAwait is { } a && PlanterSameValues(a.Values, draft) ? a.Shown : null;
        // The style, taken from the draft or else from the committed parameters, decides which
        // member roles are planned.
        s.style = PlanterParameterResolver.Style(draft ?? committed.Parameters);
        var members = PlanterTemplateDefinition.Members(s.style);
        // This is true only when a draft exists and its input differs from the committed input. It
        // decides whether the parameters row lists fields or says they are unchanged.
        var moved = draft is not null && !PlanterSameInput(draft, committed);
        var plan = PlanterParameterResolver.VersionPlan(committed.ResultVersion, moved, true,
            members.ToDictionary(r => r, r => s.MemberChange(r), StringComparer.Ordinal));
        // The parameters row lists at most 8 distinct labels of changed fields, joined by the
        // catalog separator. With 10 changed fields, only the first 8 labels are shown.
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["Planter.Identity.Confirm.Rule"], s.identity.State == "pending"
                    ? CadTexts.Format("Planter.Identity.Confirm.RulePending", PlanterIdentityReason(s.identity))
                    : CadTexts.Format("Planter.Identity.Confirm.RuleUnknown", PlanterIdentityReason(s.identity), PlanterRuleName(PlanterGeometryRules.Current)),
                "Design.Planter.Identity.Confirm.Rule"),
            new(CadTexts["Planter.Identity.Confirm.Params"], moved
                    ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], draft!.Where(s.IsChangedParameter).Select(s.FieldLabel).Distinct().Take(8))
                    : CadTexts["Planter.Identity.Confirm.Unchanged"],
                "Design.Planter.Identity.Confirm.Params"),
            new(CadTexts["Planter.Identity.Confirm.Versions"], string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], plan.Members.Select(s.MemberConfirmation)),
                "Design.Planter.Identity.Confirm.Versions"),
        };
        var decision = asked ? "confirm" : await AskPlanterAsync(CadTexts["Planter.Identity.Confirm.Title"],
            CadTexts.Format("Planter.Identity.Confirm.Body", _plnName), "confirm", CadTexts["Planter.Identity.Confirm.Action"], [], lines);
        // The dialog awaits: the session may have been switched or closed meanwhile.
        if (decision != "confirm" || !ReferenceEquals(edit, _plnEdit)) return false;
        // The fingerprints are read again from the current committed result. If there is none, an
        // empty map and versions of 0 go into the key.
        var now = edit.Committed?.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal) ?? new Dictionary<string, string>();
        // Anything that moved while the dialog was open makes the confirmation stale.
        if (PlanterParameterResolver.MigrationToken(draft is null ? null : PlanterValues(), now, edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0) != key
            || draft is not null && !PlanterSameValues(PlanterValues(), draft))
        {
            _plnPanel?.SetLocalizedStatus(() => CadTexts["Planter.Identity.Confirm.Stale"]);
            return false;
        }
        // Checked again after the dialog, because another confirmation may have started the same
        // migration while this one waited.
        if (PlanterMigrationInFlight(committed.InstanceId, key)) return false;
        _plnMigrationInFlight = (committed.InstanceId, key);
        try
        {
            await RebuildPlanterAsync(draft ?? committed.Parameters, how);
        }
        finally
        {
            // The marker is cleared only while it still holds this migration's key.
            if (PlanterMigrationInFlight(committed.InstanceId, key)) _plnMigrationInFlight = null;
        }
        // Success also needs the rebuilt identity to be Ready, not only a completed rebuild.
        return ReferenceEquals(edit, _plnEdit) && edit.Committed is { } rebuilt && PlanterIdentityOf(rebuilt).Ready;
    }

    // 019 has no plant-label migration token; it is built as the planter's: the draft's input key
    // (or "confirm"), the saved member fingerprints, the rule and the instance version.
    private static string PlantLabelMigrationToken(IReadOnlyDictionary<string, TemplateParameterValue>? draft,
        IReadOnlyDictionary<string, string> saved, int rule, int instance)
        => (draft is null ? "confirm" : "edit|" + PlantLabelParameterResolver.InputKey(draft)) + "|"
            + string.Join(",", saved.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value)) + "|" + rule + "|" + instance;

    /// <summary>
    /// Follows the same path as the planter confirmation, with one extra shape row per member role
    /// and the key from PlantLabelMigrationToken.
    /// </summary>
    private async Task<bool> ConfirmPlantLabelMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked = false)
    {
        var edit = _pltEdit;
        var committed = edit?.Committed;
        if (edit is null || committed is null || _pltPanel is null) return false;
        var s = new PlantLabelIdentityScope { owner = this, draft = draft!, committed = committed, identity = PlantLabelIdentityOf(committed) };
        if (!PlantLabelNeedsMigration(s.identity) || !s.identity.Migratable && draft is null) return false;
        var saved = committed.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        // The saved entries are sorted by role. With no draft, saved {b:f2, a:f1}, generator 3 and
        // result 7, the key is "confirm|a:f1,b:f2|3|7".
        var key = PlantLabelMigrationToken(draft, saved, committed.GeneratorVersion, committed.ResultVersion);
        if (PlantLabelMigrationInFlight(committed.InstanceId, key)) return false;
        // An awaited candidate is reused only when it was built from exactly these draft values.
        s.newResult = draft is not null && _pltAwait is { } a && PlantLabelSameValues(a.Values, draft) ? a.Candidate : null!;
        // The "style" parameter of the draft, or else of the committed parameters, picks the
        // member roles.
        s.style = PlantLabelParameterResolver.E(draft ?? committed.Parameters, "style");
        var members = PlantLabelTemplateDefinition.Members(s.style);
        var moved = draft is not null && !PlantLabelSameInput(draft, committed);
        var plan = PlantLabelParameterResolver.VersionPlan(committed.ResultVersion, moved, true,
            members.ToDictionary(r => r, r => s.MemberChange(r), StringComparer.Ordinal));
        var lines = new List<DeskPlateLine>
        {
            new(CadTexts["PlantLabel.Identity.Confirm.Rule"], s.identity.State == "pending"
                    ? CadTexts.Format("PlantLabel.Identity.Confirm.RulePending", PlantLabelIdentityReason(s.identity))
                    : CadTexts.Format("PlantLabel.Identity.Confirm.RuleUnknown", PlantLabelIdentityReason(s.identity), PlantLabelRuleName(PlantLabelGeometryRules.Current)),
                "Design.PlantLabel.Identity.Confirm.Rule"),
        };
        // One row per member role, named by role and style, showing the shape line from the scope.
        foreach (var role in members)
            lines.Add(new(CadTexts.Format("PlantLabel.Identity.Confirm.ShapeOf", PlantLabelRoleName(role, s.style)), s.ShapeLine(role), "Design.PlantLabel.Identity.Confirm.Shape." + role));
        lines.Add(new(CadTexts["PlantLabel.Identity.Confirm.Params"], moved
                ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], draft!.Where(s.IsChangedParameter).Select(s.FieldLabel).Distinct().Take(8))
                : CadTexts["PlantLabel.Identity.Confirm.Unchanged"],
            "Design.PlantLabel.Identity.Confirm.Params"));
        lines.Add(new(CadTexts["PlantLabel.Identity.Confirm.Versions"], string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], plan.Members.Select(s.MemberLine)),
            "Design.PlantLabel.Identity.Confirm.Versions"));
        // When asked is true, the dialog is skipped and counted as a confirmation.
        var decision = asked ? "confirm" : await AskPlantLabelAsync(CadTexts["PlantLabel.Identity.Confirm.Title"],
            CadTexts.Format("PlantLabel.Identity.Confirm.Body", _pltName), "confirm", CadTexts["PlantLabel.Identity.Confirm.Action"], [], lines);
        if (decision != "confirm" || !ReferenceEquals(edit, _pltEdit)) return false;
        var now = edit.Committed?.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal) ?? new Dictionary<string, string>();
        // A change to the fingerprints, the versions or the shown values while the dialog was open
        // makes the confirmation stale.
        if (PlantLabelMigrationToken(draft is null ? null : PlantLabelValues(), now, edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0) != key
            || draft is not null && !PlantLabelSameValues(PlantLabelValues(), draft))
        {
            _pltPanel?.SetLocalizedStatus(s.StaleText);
            return false;
        }
        // Checked again after the dialog for the same reason as in the planter flow; only then is
        // the running migration marked.
        if (PlantLabelMigrationInFlight(committed.InstanceId, key)) return false;
        _pltMigrationInFlight = (committed.InstanceId, key);
        try
        {
            await RebuildPlantLabelAsync(draft ?? committed.Parameters, how);
        }
        finally
        {
            // Leaves alone a marker that no longer holds this migration's key.
            if (PlantLabelMigrationInFlight(committed.InstanceId, key)) _pltMigrationInFlight = null;
        }
        return ReferenceEquals(edit, _pltEdit) && edit.Committed is { } rebuilt && PlantLabelIdentityOf(rebuilt).Ready;
    }
}
