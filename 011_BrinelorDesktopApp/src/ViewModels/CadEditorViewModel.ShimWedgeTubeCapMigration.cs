/*
 * Two parallel flows, one for shim wedge parts and one for tube cap parts, confirm and run a
 * geometry-identity migration of the committed template instance in the active edit session. Each
 * flow works out whether the instance needs migrating and builds a token from the draft input,
 * body fingerprint and versions. It shows a confirmation dialog with the rule, signature,
 * parameter and version lines, then checks that the token and the panel values still match after
 * the await. Only then does it mark the migration as in flight and rebuild. The per-family fields
 * for the edit session, panel, pending build and in-flight marker carry this state across the
 * awaits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Returns true only if the rebuild ran and the same session's new committed instance
        /// reports a ready identity. A null draft means migrating with the committed parameters
        /// unchanged, which is allowed only when the identity says it is migratable.
        /// </summary>
        private async Task<bool> ConfirmShimWedgeMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked = false)
        {
            // Copies the field into a local so the ReferenceEquals checks after each await can
            // tell whether the session was replaced meanwhile.
            TemplateEditSession<CadPartSetTemplateInstance>? shwEdit = _shwEdit; if (shwEdit == null) return false;
            CadPartSetTemplateInstance? committed = shwEdit.Committed; if (committed == null || _shwPanel == null) return false;
            CadPartSetTemplateOutput? body = committed.Output("body");
            ShimWedgeIdentityState identity = ShimWedgeIdentityOf(committed);
            // Gives up early when there is no body output, no migration is needed, or the identity
            // cannot be migrated in place and no draft supplies new input.
            if (body == null || !ShimWedgeNeedsMigration(identity) || (!identity.Migratable && draft == null)) return false;
            // A body with no revision counts as version 1.
            int committedVersion = committed.ResultVersion; int bodyVersion = body.Revision ?? 1;
            // Fingerprints the whole request, so the same instance in the same state yields the
            // same token and a second request for it can be recognised as a duplicate.
            string token = ShimWedgeParameterResolver.MigrationToken(draft, body.GeometryFingerprint, committed.GeneratorVersion, committedVersion, bodyVersion);
            // Guards against re-entry while a rebuild with this instance and token is already
            // running.
            if (ShimWedgeMigrationInFlight(committed.InstanceId, token)) return false;
            (CadPartSetTemplateInstance Instance, CadDocument Output, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> Input)? pending = _shwAwait;
            // Chooses the fingerprint to preview. Without a draft it is the identity's current
            // fingerprint. With a draft it is the body fingerprint of the pending build, but only
            // when that build was made from the same values. Otherwise it is null, meaning unknown
            // until the rebuild runs.
            string? previewFingerprint = draft == null ? identity.Current : pending.HasValue && ShimWedgeSameValues(pending.Value.Input, draft) ? pending.Value.Instance.Output("body")?.GeometryFingerprint : null;
            bool inputChanged = draft != null && !ShimWedgeSameInput(draft, committed);
            // An unknown preview fingerprint is treated as a shape change, so the dialog shows the
            // "after build" wording rather than claiming the signature stays the same.
            bool shapeChanged = previewFingerprint == null || previewFingerprint != body.GeometryFingerprint;
            var plan = ShimWedgeParameterResolver.VersionPlan(committedVersion, bodyVersion, inputChanged, shapeChanged, true);
            string role = ShimWedgeRoleName(committed.Parameters);
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["ShimWedge.Identity.Confirm.Rule"], identity.State == "pending" ? CadTexts.Format("ShimWedge.Identity.Confirm.RulePending", ShimWedgeRuleName(identity.Rule), ShimWedgeRuleName(ShimWedgeGeometryRules.Current)) : CadTexts.Format("ShimWedge.Identity.Confirm.RuleUnknown", UiTexts["ShimWedge.Arg." + identity.Reason], ShimWedgeRuleName(ShimWedgeGeometryRules.Current)), "Design.ShimWedge.Identity.Confirm.Rule"),
                new(CadTexts["ShimWedge.Identity.Confirm.Signature"], !shapeChanged ? CadTexts[identity.State == "pending" ? "ShimWedge.Identity.Confirm.SignatureSame" : "ShimWedge.Identity.Confirm.SignatureSameUnknown"] : CadTexts.Format("ShimWedge.Identity.Confirm.SignatureChanged", Short(body.GeometryFingerprint), previewFingerprint == null ? CadTexts["ShimWedge.Identity.Confirm.AfterBuild"] : Short(previewFingerprint)), "Design.ShimWedge.Identity.Confirm.Signature"),
                new(CadTexts["ShimWedge.Identity.Confirm.Params"], inputChanged ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], draft!.Where(x => committed.Parameters.TryGetValue(x.Key, out var previous) && previous != x.Value).Select(x => x.Key).Distinct().Take(8)) : CadTexts["ShimWedge.Identity.Confirm.Unchanged"], "Design.ShimWedge.Identity.Confirm.Params"),
                new(CadTexts["ShimWedge.Identity.Confirm.Shape"], draft == null ? CadTexts["ShimWedge.Identity.Confirm.Shape.Normalize"] : string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], ShimWedgeTemplateDefinition.NumberKeys.Select(key => ShimWedgeFieldLabel(key))), "Design.ShimWedge.Identity.Confirm.Shape"),
                new(CadTexts["ShimWedge.Identity.Confirm.Versions"], CadTexts.Format(plan.IdentityOnly ? "ShimWedge.Identity.Confirm.VersionsIdentity" : "ShimWedge.Identity.Confirm.VersionsValue", plan.InstanceFrom, plan.InstanceTo, role, plan.BodyFrom, plan.BodyTo), "Design.ShimWedge.Identity.Confirm.Versions"),
                new(CadTexts["ShimWedge.Identity.Confirm.Records"], CadTexts["ShimWedge.Identity.Confirm.RecordsValue"], "Design.ShimWedge.Identity.Confirm.Records")
            };
            // When the caller has already asked, the dialog is skipped and treated as a
            // confirmation.
            string first = asked ? "confirm" : await AskShimWedgeAsync(CadTexts["ShimWedge.Identity.Confirm.Title"], CadTexts.Format("ShimWedge.Identity.Confirm.Body", _shwName), "confirm", CadTexts["ShimWedge.Identity.Confirm.Action"], Array.Empty<(string Id, string Title, string Detail)>(), lines, true);
            // A cancelled dialog, or a session replaced while the dialog was open, ends the flow
            // without rebuilding.
            if (first != "confirm" || !ReferenceEquals(shwEdit, _shwEdit)) return false;
            CadPartSetTemplateOutput? currentBody = shwEdit.Committed?.Output("body");
            int currentBodyVersion = currentBody?.Revision ?? 1;
            string? currentFingerprint = currentBody?.GeometryFingerprint;
            // With a draft, the current panel values are read so the token is rebuilt from what
            // the user sees now. Without one, null keeps the token comparable with the original
            // null-draft token.
            Dictionary<string, TemplateParameterValue>? currentInput = draft == null ? null : ShimWedgeValues();
            // Recomputes the token from the state after the dialog, with missing versions falling
            // back to 0. It also rechecks the panel values against the draft. Any difference means
            // the confirmed summary is stale, so a status message is shown instead of rebuilding.
            if (ShimWedgeParameterResolver.MigrationToken(currentInput, currentFingerprint, shwEdit.Committed?.GeneratorVersion ?? 0, shwEdit.Committed?.ResultVersion ?? 0, currentBodyVersion) != token || (draft != null && !ShimWedgeSameValues(ShimWedgeValues(), draft))) { _shwPanel?.SetLocalizedStatus(() => CadTexts["ShimWedge.Migration.UncertainChanged"]); return false; }
            // Checked again because another migration could have started while the dialog awaited.
            if (ShimWedgeMigrationInFlight(committed.InstanceId, token)) return false;
            // Marks this instance and token as in flight before the rebuild's await, so
            // overlapping calls return false at the checks above.
            _shwMigrationInFlight = (committed.InstanceId, token);
            // The finally clears the marker only while the in-flight check still reports this
            // instance and token, so a marker set by a different migration is left in place.
            try { await RebuildShimWedgeAsync(draft ?? committed.Parameters, how); }
            finally { if (ShimWedgeMigrationInFlight(committed.InstanceId, token)) _shwMigrationInFlight = null; }
            // Reloads the committed instance from the session, because the rebuild replaces it,
            // and reports success from its identity.
            return ReferenceEquals(shwEdit, _shwEdit) && shwEdit.Committed is { } migrated && ShimWedgeIdentityOf(migrated).Ready;
        }

        /// <summary>
        /// Same flow as the shim wedge confirmation, using the tube cap session, panel, pending
        /// build and in-flight fields, with the argument order changed and the dialog reached
        /// through the same asked flag.
        /// </summary>
        private async Task<bool> MigrateTubeCapAsync(IReadOnlyDictionary<string, TemplateParameterValue>? draft, bool asked, string how)
        {
            TemplateEditSession<CadPartSetTemplateInstance>? tcapEdit = _tcapEdit; if (tcapEdit == null) return false;
            CadPartSetTemplateInstance? committed = tcapEdit.Committed; if (committed == null || _tcapPanel == null) return false;
            CadPartSetTemplateOutput? body = committed.Output("body");
            TubeCapIdentityState identity = TubeCapIdentityOf(committed);
            if (body == null || !TubeCapNeedsMigration(identity) || (!identity.Migratable && draft == null)) return false;
            int committedVersion = committed.ResultVersion; int bodyVersion = body.Revision ?? 1;
            string token = TubeCapParameterResolver.MigrationToken(draft, body.GeometryFingerprint, committed.GeneratorVersion, committedVersion, bodyVersion);
            if (TubeCapMigrationInFlight(committed.InstanceId, token)) return false;
            (CadPartSetTemplateInstance Instance, CadDocument Output, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> Input)? pending = _tcapAwait;
            string? previewFingerprint = draft == null ? identity.Current : pending.HasValue && TubeCapSameValues(pending.Value.Input, draft) ? pending.Value.Instance.Output("body")?.GeometryFingerprint : null;
            bool inputChanged = draft != null && !TubeCapSameInput(draft, committed);
            bool shapeChanged = previewFingerprint == null || previewFingerprint != body.GeometryFingerprint;
            var plan = TubeCapParameterResolver.VersionPlan(committedVersion, bodyVersion, inputChanged, shapeChanged, true);
            // The role shown in the version line comes from the committed instance's style, not
            // from its raw parameters.
            string role = TubeCapRoleName(TubeCapStyleOf(committed));
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["TubeCap.Identity.Confirm.Rule"], identity.State == "pending" ? CadTexts.Format("TubeCap.Identity.Confirm.RulePending", TubeCapRuleName(identity.Rule), TubeCapRuleName(TubeCapGeometryRules.Current)) : CadTexts.Format("TubeCap.Identity.Confirm.RuleUnknown", UiTexts["TubeCap.Arg." + identity.Reason], TubeCapRuleName(TubeCapGeometryRules.Current)), "Design.TubeCap.Identity.Confirm.Rule"),
                new(CadTexts["TubeCap.Identity.Confirm.Signature"], !shapeChanged ? CadTexts[identity.State == "pending" ? "TubeCap.Identity.Confirm.SignatureSame" : "TubeCap.Identity.Confirm.SignatureSameUnknown"] : CadTexts.Format("TubeCap.Identity.Confirm.SignatureChanged", Short(body.GeometryFingerprint), previewFingerprint == null ? CadTexts["TubeCap.Identity.Confirm.AfterBuild"] : Short(previewFingerprint)), "Design.TubeCap.Identity.Confirm.Signature"),
                new(CadTexts["TubeCap.Identity.Confirm.Params"], inputChanged ? string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], draft!.Where(x => committed.Parameters.TryGetValue(x.Key, out var previous) && previous != x.Value).Select(x => x.Key).Distinct().Take(8)) : CadTexts["TubeCap.Identity.Confirm.Unchanged"], "Design.TubeCap.Identity.Confirm.Params"),
                new(CadTexts["TubeCap.Identity.Confirm.Shape"], draft == null ? CadTexts["TubeCap.Identity.Confirm.Shape.Normalize"] : string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], TubeCapTemplateDefinition.NumberKeys.Concat(new[] { "style" }).Select(key => TubeCapFieldLabel(key))), "Design.TubeCap.Identity.Confirm.Shape"),
                new(CadTexts["TubeCap.Identity.Confirm.Versions"], CadTexts.Format(plan.IdentityOnly ? "TubeCap.Identity.Confirm.VersionsIdentity" : "TubeCap.Identity.Confirm.VersionsValue", plan.InstanceFrom, plan.InstanceTo, role, plan.BodyFrom, plan.BodyTo), "Design.TubeCap.Identity.Confirm.Versions"),
                new(CadTexts["TubeCap.Identity.Confirm.Records"], CadTexts["TubeCap.Identity.Confirm.RecordsValue"], "Design.TubeCap.Identity.Confirm.Records")
            };
            string first = asked ? "confirm" : await AskTubeCapAsync(CadTexts["TubeCap.Identity.Confirm.Title"], CadTexts.Format("TubeCap.Identity.Confirm.Body", _tcapName), "confirm", CadTexts["TubeCap.Identity.Confirm.Action"], Array.Empty<(string Id, string Title, string Detail)>(), lines, true);
            // As in the shim wedge flow, a cancel or a replaced session stops here.
            if (first != "confirm" || !ReferenceEquals(tcapEdit, _tcapEdit)) return false;
            CadPartSetTemplateOutput? currentBody = tcapEdit.Committed?.Output("body");
            int currentBodyVersion = currentBody?.Revision ?? 1;
            string? currentFingerprint = currentBody?.GeometryFingerprint;
            Dictionary<string, TemplateParameterValue>? currentInput = draft == null ? null : TubeCapValues();
            // Rejects the rebuild when the recomputed token or the current panel values no longer
            // match what was confirmed, and reports that on the tube cap panel.
            if (TubeCapParameterResolver.MigrationToken(currentInput, currentFingerprint, tcapEdit.Committed?.GeneratorVersion ?? 0, tcapEdit.Committed?.ResultVersion ?? 0, currentBodyVersion) != token || (draft != null && !TubeCapSameValues(TubeCapValues(), draft))) { _tcapPanel?.SetLocalizedStatus(() => CadTexts["TubeCap.Migration.UncertainChanged"]); return false; }
            if (TubeCapMigrationInFlight(committed.InstanceId, token)) return false;
            // Set only after both re-entry checks, and cleared in the finally below under the same
            // instance-and-token condition.
            _tcapMigrationInFlight = (committed.InstanceId, token);
            try { await RebuildTubeCapAsync(draft ?? committed.Parameters, how); }
            finally { if (TubeCapMigrationInFlight(committed.InstanceId, token)) _tcapMigrationInFlight = null; }
            // True only when the session is unchanged and its new committed tube cap reports a
            // ready identity.
            return ReferenceEquals(tcapEdit, _tcapEdit) && tcapEdit.Committed is { } migrated && TubeCapIdentityOf(migrated).Ready;
        }
    }
}
