/*
 * Decides whether a picture frame's committed geometry signatures need a confirmed migration
 * before a parameter set is applied, and if so drives that migration. The method first bails out
 * when there is no edit, no panel, no migration need, or a run for the same instance and token is
 * already in flight. Otherwise it builds a list of dialog lines covering the rule, each member's
 * signature and shape, the changed parameters and the version plan, then asks the user. After the
 * answer it re-checks the edit, panel values and token against the state captured before the
 * dialog, marks the migration in flight and rebuilds.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media.Imaging;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Slicing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Core;
using TorviNia.Geometry;
using TorviNia.Geometry.Contours;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // Решение по подписи геометрии перед применением набора параметров к картинной рамке.
    private async Task<bool> ConfirmPictureFrameMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked = false)
    {
        var edit = _pfrEdit;
        var committed = edit?.Committed;
        if (committed is null || _pfrPanel is null) return false;
        var identity = PictureFrameIdentityOf(committed);
        // Without a draft only a migratable identity can proceed; a draft lets a non-migratable
        // identity through.
        if (!PictureFrameNeedsMigration(identity) || (!identity.Migratable && draft is null)) return false;
        var recorded = committed.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        var version = committed.ResultVersion;
        // The token combines draft, recorded fingerprints and both versions, so it identifies this
        // exact migration for the in-flight check and for the staleness check after the dialog.
        var newToken = PictureFrameParameterResolver.MigrationToken(draft, recorded, committed.GeneratorVersion, version);
        if (PictureFrameMigrationInFlight(committed.InstanceId, newToken)) return false;
        // Recompute, not guess: the build would compute this anyway, and after an external
        // migration (manual rebuild / job) parameters are current while geometry is pending —
        // the draft is new only when the panel holds different values.
        var newResult = draft is not null
            && _pfrAwait is { } wait
            && PictureFrameSameValues(wait.Typed, draft)
            ? wait.Instance
            : null;
        // The style comes from the draft when one is given, else from the committed parameters,
        // and it fixes which member roles are listed.
        var style = PictureFrameParameterResolver.Style(draft ?? committed.Parameters);
        var members = PictureFrameTemplateDefinition.Members(style);
        // True only when a draft exists and its input differs from the committed one; it drives
        // the version plan and the parameters line.
        var sameValues = draft is not null && !PictureFrameSameInput(draft, committed);
        var memberVersions = members.ToDictionary(
            r => r,
            PictureFrameMemberState);
        var plan = PictureFrameParameterResolver.VersionPlan(version, sameValues, true, memberVersions);
        var lines = new List<DeskPlateLine>
        {
            new(
                CadTexts["PictureFrame.Identity.Confirm.Rule"],
                identity.State == "pending"
                    ? CadTexts.Format("PictureFrame.Identity.Confirm.RulePending", PictureFrameIdentityReason(identity))
                    : CadTexts.Format(
                        "PictureFrame.Identity.Confirm.RuleUnknown",
                        PictureFrameIdentityReason(identity),
                        PictureFrameRuleName(PictureFrameGeometryRules.Current)),
                "Design.PictureFrame.Identity.Confirm.Rule")
        };
        foreach (var role in members)
        {
            var output = committed.Output(role);
            // Without a draft the signature comes from the identity's current fingerprints; with
            // one it comes from the awaited build result, which is null when that result was built
            // from other values.
            var signature = draft is null ? identity.Current?.GetValueOrDefault(role) : newResult?.Output(role)?.GeometryFingerprint;
            var roleName = PictureFrameRoleName(role, style);
            // Three cases: no committed output means a new member; an equal signature means
            // unchanged, worded by whether the identity is pending; otherwise the short old
            // fingerprint is shown beside the new one, or an after-build placeholder when none is
            // known.
            var signatureLine = output is null
                ? CadTexts["PictureFrame.Identity.Confirm.NewMember"]
                : signature is not null && signature == output.GeometryFingerprint
                    ? CadTexts[identity.State == "pending"
                        ? "PictureFrame.Identity.Confirm.SignatureSame"
                        : "PictureFrame.Identity.Confirm.SignatureSameUnknown"]
                    : CadTexts.Format("PictureFrame.Identity.Confirm.SignatureChanged",
                        PictureFrameShortFingerprint(output.GeometryFingerprint),
                        signature is null ? CadTexts["PictureFrame.Identity.Confirm.AfterBuild"] : PictureFrameShortFingerprint(signature));
            lines.Add(new DeskPlateLine(CadTexts.Format("PictureFrame.Identity.Confirm.SignatureOf", roleName), signatureLine, $"Design.PictureFrame.Identity.Confirm.Signature.{role}"));
            lines.Add(new DeskPlateLine(CadTexts.Format("PictureFrame.Identity.Confirm.ShapeOf", roleName), PictureFrameShapeLine(role), $"Design.PictureFrame.Identity.Confirm.Shape.{role}"));
        }
        // Lists at most eight distinct labels of changed parameters, so a draft touching twenty
        // fields still yields a short line.
        lines.Add(new DeskPlateLine(
            CadTexts["PictureFrame.Identity.Confirm.Params"],
            sameValues
                ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                    draft!.Where(IsChangedPictureFrameParameter)
                        .Select(p => PictureFrameFieldLabel(p.Key)).Distinct(StringComparer.Ordinal).Take(8))
                : CadTexts["PictureFrame.Identity.Confirm.Unchanged"],
            "Design.PictureFrame.Identity.Confirm.Params"));
        // A member whose TagFrom is zero or below is shown as new rather than with a version
        // number.
        lines.Add(new DeskPlateLine(
            CadTexts["PictureFrame.Identity.Confirm.Versions"],
            CadTexts.Format("PictureFrame.Identity.Confirm.VersionsValue",
                plan.InstanceFrom, plan.InstanceTo,
                string.Join(CadTexts["PictureFrame.Arg.ReadingSeparator"], plan.Members.Select(kv =>
                    CadTexts.Format("PictureFrame.Identity.Confirm.VersionEntry",
                        PictureFrameRoleName(kv.Key, style),
                        kv.Value.TagFrom > 0 ? kv.Value.TagFrom.ToString() : CadTexts["PictureFrame.Identity.Confirm.VersionNew"],
                        kv.Value.TagTo,
                        CadTexts[kv.Value.Mapped ? "PictureFrame.Identity.Confirm.VersionChanges" : "PictureFrame.Identity.Confirm.VersionSame"])))),
            "Design.PictureFrame.Identity.Confirm.Versions"));
        lines.Add(new DeskPlateLine(CadTexts["PictureFrame.Identity.Confirm.Records"], CadTexts["PictureFrame.Identity.Confirm.RecordsValue"], "Design.PictureFrame.Identity.Confirm.Records"));
        // When the caller has already asked, the dialog is skipped and the answer is taken as
        // confirm.
        var answer = asked ? "confirm" : await AskPictureFrameAsync(
            CadTexts["PictureFrame.Identity.Confirm.Title"],
            CadTexts.Format("PictureFrame.Identity.Confirm.Body", _pfrName),
            "confirm",
            CadTexts["PictureFrame.Identity.Confirm.Action"],
            [],
            lines);
        // A replaced edit session means the answer belongs to a panel that is no longer open.
        if (answer != "confirm" || !ReferenceEquals(edit, _pfrEdit))
            return false;
        // The panel may have changed while the dialog was open - never a stale "confirmation".
        var current = edit.Committed?.Outputs.ToDictionary(o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal)
            ?? new Dictionary<string, string>();
        // The token is rebuilt from the panel's current values and the current outputs; any
        // difference from the token captured before the dialog, or panel values no longer equal to
        // the draft, rejects the apply.
        if (PictureFrameParameterResolver.MigrationToken(draft is null ? null : PictureFrameValues(), current,
                edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0) != newToken
            || (draft is not null && !PictureFrameSameValues(PictureFrameValues(), draft)))
        {
            // The status adds an in-flight note when a migration with this same token started
            // while the dialog was open.
            _pfrPanel?.SetLocalizedStatus(() => $"{CadTexts["PictureFrame.Identity.StaleApply"]}.{(PictureFrameMigrationInFlight(committed.InstanceId, newToken) ? $" {CadTexts["PictureFrame.Identity.Pending.InFlight"]}" : "")}");
            return false;
        }
        // Checked again because the dialog await let another path start the same migration.
        if (PictureFrameMigrationInFlight(committed.InstanceId, newToken)) return false;
        // The marker is set before the rebuild and cleared in the finally only while it still
        // holds this instance and token, so a newer marker set meanwhile survives.
        _pfrMigrationInFlight = (committed.InstanceId, newToken);
        try { await RebuildPictureFrameAsync(draft ?? committed.Parameters, how); }
        finally { if (PictureFrameMigrationInFlight(committed.InstanceId, newToken)) _pfrMigrationInFlight = null; }
        // Success needs the same edit session and an identity that reports Ready after the
        // rebuild.
        return ReferenceEquals(edit, _pfrEdit) && edit.Committed is { } c && PictureFrameIdentityOf(c).Ready;

        // The member's revision and whether it changes (474's IdentityConfirmScope.MemberState): with a
        // draft the fingerprint comes from the new build result, without one from the identity
        // state; a null fingerprint, or no committed output, counts as changed.
        (int?, bool) PictureFrameMemberState(string role)
        {
            // Same source rule as the signature line: build result with a draft, identity
            // fingerprints without.
            string? fingerprint = draft != null ? newResult?.Output(role)?.GeometryFingerprint : identity.Current?.GetValueOrDefault(role);
            var output = committed.Output(role);
            // The revision falls back to 1 for an output with no revision and to null when there
            // is no output; for example a committed output with fingerprint A against a new
            // fingerprint B gives changed true.
            return (output?.Revision ?? (output != null ? 1 : default(int?)), fingerprint == null || output == null || fingerprint != output.GeometryFingerprint);
        }

        // "id." parameters and keys absent from the committed parameters never count as changed.
        bool IsChangedPictureFrameParameter(KeyValuePair<string, TemplateParameterValue> p)
            => !p.Key.StartsWith("id.", StringComparison.Ordinal) && committed.Parameters.TryGetValue(p.Key, out var known) && !Equals(known, p.Value);

        // Saved size against the built size (474's ShapeLine).
        string PictureFrameShapeLine(string role)
        {
            // The saved size comes from the committed instance, so it is always the before side of
            // the line.
            IReadOnlyList<double>? saved = PictureFrameSavedSize(committed, role);
            // With a build result its size is the new side; without one, the committed size is
            // reused only when there is no draft, the identity has a current signature and that
            // signature matches, else the size waits for the build.
            IReadOnlyList<double>? built = newResult is null
                ? (draft is null && identity.Current?.GetValueOrDefault(role) is not null ? (PictureFrameSavedSize(committed, role) is { } known && identity.SameSignature(role) ? known : null) : null)
                : PictureFrameSavedSize(newResult, role);
            string oldText = saved is null ? CadTexts["PictureFrame.Identity.Confirm.OldUnknown"] : CadTexts.Format("PictureFrame.Identity.Confirm.OldFromMesh", PfgT3(saved));
            string newText = built is null ? CadTexts["PictureFrame.Identity.Confirm.AfterBuild"] : PfgT3(built);
            // Sizes within 1e-6 on every paired dimension count as the same shape.
            if (saved is not null && built is not null && saved.Zip(built).All(p => Math.Abs(p.First - p.Second) <= 1e-06))
                return CadTexts.Format("PictureFrame.Identity.Confirm.ShapeSame", oldText);
            // Reached when either size is unknown or any paired dimension differs by more than the
            // tolerance.
            return CadTexts.Format("PictureFrame.Identity.Confirm.ShapeValue", oldText, newText);
        }
    }
}
