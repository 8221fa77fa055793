/*
 * Draws wireframe overlays for the reference parts of a bearing-housing model, and turns the
 * identity state of a bearing-housing template instance into localized problem text for the
 * current view, saving, freezing and output blocks. The identity block's confirm action runs
 * ConfirmBearingHousingIdentityAsync. That method either migrates the saved input directly or
 * rebuilds the edited draft first, then hands off to ConfirmBearingHousingMigrationAsync. The
 * migration step shows a summary of signature and version changes and rechecks a migration token
 * after the dialog closes, so a stale confirmation does nothing. It records the instance and token
 * being rebuilt in _brhMigrationInFlight so the same pair is not rebuilt twice at once. State
 * shared across these methods is the current edit _brhEdit, the awaiting candidate _brhAwait, the
 * panel _brhPanel and the session's part sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;

namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Instance id and migration token of the rebuild now running, or null when none is
        /// running; set just before the rebuild and cleared afterwards only while it still holds
        /// that same pair.
        /// </summary>
        private (Guid Instance, string Token)? _brhMigrationInFlight;
        /// <summary>
        /// Returns an empty list when the model is not drawable, in "print" mode, or in any 2D
        /// view; otherwise each reference primitive contributes one shape per wireframe polyline,
        /// shifted by its pose offset.
        /// </summary>
        internal static IReadOnlyList<BearingHousingWireShape> BearingHousingReferenceShapes(
            BearingHousingEvaluation model,
            string mode,
            int progress)
        {
            var shapes = new List<BearingHousingWireShape>();
            if (!model.Drawable
                || mode == "print"
                || IsBearingHousing2DView(mode))
                return shapes;
            var primitives = BearingHousingReferences.Of(
                model.Chain,
                model.Hardware,
                BearingHousingEnvelope.Shaft(model.Spec),
                model.Product?.Box,
                model.Tools);
            // Only "path" mode with a non-empty path locates a timeline row; in every other case
            // activeKey stays null and rowClass stays Idle, so no primitive gets the active-row
            // treatment.
            BearingHousingTimelinePosition? position = mode == "path" && model.Path.Count > 0
                ? BearingHousingTimeline.At(model.Path, progress)
                : null;
            var activeKey = position?.Row?.Key;
            var rowClass = position?.Row?.At(position.StepProgress).Class ?? BearingHousingPathClass.Idle;
            foreach (var primitive in primitives)
            {
                // The pose check decides whether this primitive is shown for the mode and
                // progress; when it is, its offset is added to every wireframe point below.
                var (keyPose, offset) = BearingHousingKeyPose(model, primitive.Key, mode, progress);
                if (!keyPose)
                    continue;
                // Reference state "bad" becomes the "danger" wire style and "near" becomes
                // "strong"; any other state draws plain.
                string? wireState = primitive.State switch
                {
                    "bad" => "danger",
                    "near" => "strong",
                    _ => null
                };
                // The primitive of the active path row is emphasised while the row is not idle. A
                // Pen row forces "danger"; other classes keep an existing style or raise a plain
                // one to "strong". For example, "near" stays "strong", but becomes "danger" in a
                // Pen row.
                if (primitive.Key == activeKey && rowClass != BearingHousingPathClass.Idle)
                    wireState = rowClass == BearingHousingPathClass.Pen ? "danger" : wireState ?? "strong";
                // Bearing, shaft and mount parts are always labelled, and any styled or active
                // primitive is labelled too; other references draw without text.
                var label = primitive.Part is "brg" or "shaft" or "mount"
                    || wireState is not null
                    || primitive.Key == activeKey
                    ? primitive.Label : null;
                // Only the first polyline of a primitive carries the label, so a cylinder's rings
                // and edges show it once.
                var first = true;
                foreach (var (points, closed) in BearingHousingWireframe(primitive))
                {
                    shapes.Add(new BearingHousingWireShape(
                        primitive.Key,
                        primitive.Part,
                        points.Select(p => p + offset).ToArray(),
                        closed, first ? label : null, wireState));
                    first = false;
                }
            }
            return shapes;
        }

        /// <summary>One reference's wireframe: a cylinder's end rings (a tube's inner rings too) or a
        /// hex prism's end hexagons, each with four (six) side edges along its axis; a box's rings
        /// and uprights across its bounds.</summary>
        private static IEnumerable<(Vector3[] Points, bool Closed)> BearingHousingWireframe(BearingHousingReferencePrimitive p)
        {
            // Axis Y: (U, V) are X and Z; axis Z: (U, V) are X and Y.
            Vector3 At(double u, double v, double a) => p.Axis == BearingHousingCellAxis.Y
                ? new((float)(p.U + u), (float)a, (float)(p.V + v))
                : new((float)(p.U + u), (float)(p.V + v), (float)a);
            // Places `sides` points evenly around a circle at axial position a, starting at angle
            // turn; with 6 sides and turn 0 the corners sit at 0°, 60°, … 300°.
            Vector3[] Ring(double radius, int sides, double a, double turn) => Enumerable.Range(0, sides)
                .Select(i => At(radius * Math.Cos(turn + i * 2 * Math.PI / sides), radius * Math.Sin(turn + i * 2 * Math.PI / sides), a))
                .ToArray();
            // A box ignores the axis and the ring helpers and uses its X/Y/Z bounds directly.
            if (p.Shape == BearingHousingReferenceShape.Box)
            {
                var b = p.Bounds;
                // Corners go in the same order at both heights, so low[i] and high[i] are the two
                // ends of the same vertical edge.
                Vector3[] Flat(double z) => [new((float)b.X0, (float)b.Y0, (float)z), new((float)b.X1, (float)b.Y0, (float)z), new((float)b.X1, (float)b.Y1, (float)z), new((float)b.X0, (float)b.Y1, (float)z)];
                var (low, high) = (Flat(b.Z0), Flat(b.Z1));
                yield return (low, true);
                yield return (high, true);
                for (var i = 0; i < 4; i++) yield return ([low[i], high[i]], false);
                yield break;
            }
            var hex = p.Shape == BearingHousingReferenceShape.HexPrism;
            // A hexagon's corners lie at half the across-flats over cos 30°.
            var outer = hex ? p.AcrossFlats / Math.Sqrt(3) : p.Radius;
            // Round shapes are approximated by 32-sided rings.
            var sides = hex ? 6 : 32;
            // Rotation is stored in degrees; the ring helper works in radians.
            var turn = p.Rotation * Math.PI / 180;
            var (near, far) = (Ring(outer, sides, p.A0, turn), Ring(outer, sides, p.A1, turn));
            yield return (near, true);
            yield return (far, true);
            // Only a tube with a positive inner radius gets inner rings, and those rings get no
            // side edges.
            if (p.Shape == BearingHousingReferenceShape.Tube && p.InnerRadius > 0)
            {
                yield return (Ring(p.InnerRadius, sides, p.A0, turn), true);
                yield return (Ring(p.InnerRadius, sides, p.A1, turn), true);
            }
            // A hexagon links all six corner pairs; a 32-sided ring steps by 8 (i = 0, 8, 16, 24),
            // giving four side edges.
            for (var i = 0; i < sides; i += hex ? 1 : 8) yield return ([near[i], far[i]], false);
        }

        /// <summary>
        /// False when nothing is in flight; otherwise true only when both the instance id and the
        /// token match the pending pair.
        /// </summary>
        private bool BearingHousingMigrationInFlight(Guid instance, string token) =>
            _brhMigrationInFlight is (var pendingInstance, var pendingToken)
            && pendingInstance == instance && pendingToken == token;
        /// <summary>
        /// Instances of any other template get a fixed "normal" state that carries their generator
        /// version, an empty string and empty ordinal dictionaries; only bearing-housing instances
        /// are evaluated by the generator.
        /// </summary>
        internal static BearingHousingIdentityState BearingHousingIdentityOf(
            CadPartSetTemplateInstance instance) =>
            instance.TemplateId != "engineering-parts.bearing-housing"
                ? new BearingHousingIdentityState(
                    "normal", instance.GeneratorVersion,
                    string.Empty, null, false,
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal),
                    new Dictionary<string, string>(StringComparer.Ordinal))
                : BearingHousingGenerator.Identity(instance);

        internal static bool BearingHousingNeedsMigration(BearingHousingIdentityState state) =>
            CadDesignSession.BearingHousingNeedsMigration(state);

        /// <summary>
        /// A rule of zero or below reads as missing; a positive rule is named, or flagged as
        /// unknown when the rules table does not know it.
        /// </summary>
        private static string BearingHousingRuleName(int rule)
        {
            if (rule <= 0)
                return BrhT("Design.BearingHousing.Identity.RuleMissing");
            return BearingHousingGeometryRules.IsKnown(rule)
                ? BrhF("Design.BearingHousing.Identity.Rule", rule)
                : BrhF("Design.BearingHousing.Identity.RuleUnknown", rule);
        }

        /// <summary>
        /// A ready state shows only its rule. Otherwise "invalid" picks the invalid message and
        /// every other state the blocked one, each filled with the state name, the reason, the
        /// saved rule and the current rule.
        /// </summary>
        internal static string BearingHousingIdentityText(BearingHousingIdentityState state)
        {
            var rule = BearingHousingRuleName(state.Rule);
            if (state.Ready)
                return BrhF("Design.BearingHousing.Identity.NormalValue", rule);
            var key = state.State == "invalid"
                ? "Design.BearingHousing.Identity.InvalidValue"
                : "Design.BearingHousing.Identity.BlockedValue";
            return BrhF(key,
                BearingHousingArgumentText(
                    BearingHousingParameterResolver.IdentityStateName(state)),
                BearingHousingArgumentText(
                    BearingHousingParameterResolver.IdentityWhy(state)),
                rule,
                BearingHousingRuleName(BearingHousingGeometryRules.Current));
        }

        /// <summary>
        /// Null means nothing to report. A ready identity is still rechecked, so an instance on the
        /// current rule can be reported as blocked when the recheck returns a failure.
        /// </summary>
        internal string? BearingHousingCurrentProblemText(CadPartSetTemplateInstance instance)
        {
            if (instance.TemplateId != "engineering-parts.bearing-housing")
                return null;
            var identity = BearingHousingIdentityOf(instance);
            if (identity.Ready)
            {
                var recheck = BearingHousingGenerator.Recheck(instance);
                return recheck is null ? null :
                    BrhF("Design.BearingHousing.Identity.CurrentBlocked",
                        BearingHousingArgumentText(recheck.Why));
            }
            // For an invalid identity whose recheck failed but whose body is consistent, a more
            // specific message replaces the generic invalid text; every other case falls through
            // to the identity text.
            if (identity.State == "invalid")
            {
                var recheck = BearingHousingGenerator.Recheck(instance);
                if (recheck is not null && recheck.BodyConsistent)
                    return BrhF("Design.BearingHousing.Identity.ConsistentRecheckFailed",
                        BearingHousingArgumentText(recheck.Why));
            }
            return BearingHousingIdentityText(identity);
        }

        internal string? BearingHousingSaveProblemText(
            CadPartSetTemplateInstance instance)
        {
            if (instance.TemplateId != "engineering-parts.bearing-housing")
                return null;
            // Member problems are looked up against the session's current document, so this
            // changes as members are added to or removed from it.
            var missing = CadDesignSession.BearingHousingMemberProblem(_session.Document, instance);
            return missing is null
                ? null
                : BrhF("Design.BearingHousing.Save.MemberMissing",
                    instance.SuiteName,
                    BearingHousingArgumentText(missing));
        }

        private string? BearingHousingFreezeBlock(CadPartSetTemplateInstance instance)
        {
            if (instance.TemplateId != "engineering-parts.bearing-housing")
                return null;
            // A save problem takes precedence; only when there is none is the current identity
            // problem wrapped in the freeze message with the suite name.
            var save = BearingHousingSaveProblemText(instance);
            if (save is not null) return save;
            var problem = BearingHousingCurrentProblemText(instance);
            return problem is null
                ? null
                : BrhF("Design.BearingHousing.Identity.FreezeBlocked",
                    instance.SuiteName, problem);
        }

        /// <summary>
        /// Emits one blocked row per selected output of every bearing-housing part set that has a
        /// save or identity problem; sets with no selected outputs or no problem add nothing.
        /// </summary>
        private IReadOnlyList<TemplateOutputBlock> BearingHousingIdentityOutputBlocks(
            IReadOnlySet<Guid> selected)
        {
            var rows = new List<TemplateOutputBlock>();
            foreach (var set in _session.PartSets.Where(x =>
                x.Instance.TemplateId == "engineering-parts.bearing-housing"))
            {
                var instance = set.Instance;
                var outputs = instance.Outputs
                    .Where(o => selected.Contains(o.ItemId))
                    .ToArray();
                if (outputs.Length == 0)
                    continue;
                var blocker = BearingHousingSaveProblemText(instance);
                if (blocker is null)
                {
                    var problem = BearingHousingCurrentProblemText(instance);
                    if (problem is null)
                        continue;
                    blocker = BrhF("Design.BearingHousing.Output.IdentityBlocked", problem);
                }
                foreach (var output in outputs)
                    rows.Add(TemplateOutputBlockFor(
                        output.ItemId,
                        output.Name,
                        "BearingHousing",
                        null,
                        blocker,
                        blocker,
                        false));
            }
            return rows;
        }

        /// <summary>
        /// Does nothing unless an applied edit with a committed instance and a panel exist and the
        /// identity needs migration.
        /// </summary>
        public async Task ConfirmBearingHousingIdentityAsync()
        {
            if (_brhEdit is not { IsApplied: true, Committed: { } instance } edit || _brhPanel is null)
                return;
            if (!BearingHousingNeedsMigration(BearingHousingIdentityOf(instance)))
                return;
            // Draft errors stop the confirmation and move focus to the first erroneous field
            // instead.
            if (edit.DraftErrors.Count > 0)
            {
                BearingHousingLocate(edit.DraftErrors.Keys.First());
                return;
            }
            // Unchanged input migrates the saved parameters directly, with no draft.
            if (BearingHousingSameInput(BearingHousingValues(), instance))
            {
                await ConfirmBearingHousingMigrationAsync("confirm");
                return;
            }
            // The draft must be built before it can be confirmed; after this await the edit may
            // have been replaced or the awaiting candidate may no longer match, which the next
            // check catches.
            if (!edit.CanUseCurrentResult)
                await RebuildBearingHousingAsync();
            if (edit != _brhEdit || _brhAwait is not { } awaiting
                || edit.Candidate != awaiting.Candidate.Instance)
                return;
            await ConfirmBearingHousingMigrationAsync("edit", awaiting.Draft);
        }

        /// <summary>
        /// One fingerprint per output role; a null instance yields an empty map, and duplicate
        /// roles would make ToDictionary throw.
        /// </summary>
        private static IReadOnlyDictionary<string, string> BearingHousingSavedSignatures(
            CadPartSetTemplateInstance? instance) =>
            instance?.Outputs.ToDictionary(
                o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// An output without a recorded revision counts as revision 1.
        /// </summary>
        private static IReadOnlyDictionary<string, int> BearingHousingSavedRevisions(
            CadPartSetTemplateInstance? instance) =>
            instance?.Outputs.ToDictionary(
                o => o.Role, o => o.Revision ?? 1, StringComparer.Ordinal)
            ?? new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Shows the first eight characters, or a dash when the fingerprint is null or shorter;
        /// "abcdef0123" becomes "abcdef01".
        /// </summary>
        private static string BearingHousingShortFingerprint(string? fingerprint) =>
            fingerprint?.Length >= 8 ? fingerprint[..8] : "—";

        /// <summary>
        /// Returns true only when, after the rebuild, the same edit is still active and its
        /// committed instance has a ready identity.
        /// </summary>
        private async Task<bool> ConfirmBearingHousingMigrationAsync(string how, IReadOnlyDictionary<string, TemplateParameterValue>? draft = null)
        {
            if (_brhEdit is not { Committed: { } instance } edit || _brhPanel is null)
                return false;
            var identity = BearingHousingIdentityOf(instance);
            // && binds tighter than ||, so this bails when no migration is needed, or when the
            // identity is not migratable and no draft is supplied.
            if (!BearingHousingNeedsMigration(identity) || !identity.Migratable && draft is null)
                return false;
            var savedSignatures = BearingHousingSavedSignatures(instance);
            var savedVersion = instance.ResultVersion;
            // The token fingerprints the draft, saved signatures, generator and result versions
            // and revisions; comparing it again after the dialog detects changes made while it was
            // open.
            var token = BearingHousingParameterResolver.MigrationToken(
                draft, savedSignatures, instance.GeneratorVersion, savedVersion,
                BearingHousingSavedRevisions(instance));
            if (BearingHousingMigrationInFlight(instance.InstanceId, token))
                return false;
            // New signatures come from the awaiting candidate only when a draft is given and the
            // candidate's draft has the same semantics; otherwise they are unknown.
            var changedResult = draft is not null && _brhAwait is { } await_
                && BearingHousingParameterResolver.SameSemantics(await_.Draft, draft)
                ? await_.Candidate.Instance : null;
            var roles = BearingHousingParameterResolver.Members(draft ?? instance.Parameters);
            var parameters = BearingHousingParameterResolver.Structure(draft ?? instance.Parameters);
            // Counts as a lifetime edit only when a draft is supplied and differs from the saved
            // input.
            var lifetimeEdit = draft is not null && !BearingHousingSameInput(draft, instance);
            // Each role maps to its saved revision (null for a new member), whether it changed,
            // and true. A member counts as changed when its new signature is unknown, it has no
            // saved output, or the signatures differ. Saved roles absent from the new member set
            // are passed separately.
            var versions = BearingHousingParameterResolver.VersionPlan(
                savedVersion, lifetimeEdit, true,
                roles.ToDictionary(
                    role => role,
                    role => (
                        instance.Output(role) is { } savedOutput ? savedOutput.Revision ?? 1 : (int?)null,
                        (draft is null
                            ? identity.Current?.GetValueOrDefault(role)
                            : changedResult?.Output(role)?.GeometryFingerprint) is not { } currentSignature
                            || instance.Output(role) is not { } saved
                            || currentSignature != saved.GeometryFingerprint,
                        true), StringComparer.Ordinal),
                [.. instance.Outputs.Select(o => o.Role).Where(role => !roles.Contains(role))]);
            var changeRows = new List<DeskPlateLine>
            {
                new(BrhT("Design.BearingHousing.Identity.Confirm.Rule"),
                    BearingHousingIdentityText(identity), "Design.BearingHousing.Identity.Confirm.Rule")
                    { WrapLabel = true }
            };
            foreach (var role in roles)
            {
                var saved = instance.Output(role);
                var afterSignature = draft is null
                    ? identity.Current?.GetValueOrDefault(role)
                    : changedResult?.Output(role)?.GeometryFingerprint;
                // A role with no saved output is new. Matching signatures read as unchanged.
                // Otherwise the row shows the short old signature and the short new one, or an
                // "after build" note when the new one is not yet known.
                var relation = saved is null
                    ? BrhT("Design.BearingHousing.Identity.Confirm.NewMember")
                    : afterSignature is not null && afterSignature == saved.GeometryFingerprint
                        ? BrhT("Design.BearingHousing.Identity.Confirm.SignatureSame")
                        : BrhF("Design.BearingHousing.Identity.Confirm.SignatureChanged",
                            BearingHousingShortFingerprint(saved.GeometryFingerprint),
                            afterSignature is null
                                ? BrhT("Design.BearingHousing.Identity.Confirm.AfterBuild")
                                : BearingHousingShortFingerprint(afterSignature));
                changeRows.Add(new DeskPlateLine(
                    BrhF("Design.BearingHousing.Identity.Confirm.SignatureOf",
                        BearingHousingRoleName(role, parameters)),
                    relation,
                    $"Design.BearingHousing.Identity.Confirm.Signature.{role}")
                    { WrapLabel = true });
            }
            // Summarises the instance version move and, per member, either a new identity or a
            // version step.
            changeRows.Add(new DeskPlateLine(
                BrhT("Design.BearingHousing.Identity.Confirm.Versions"),
                BrhF("Design.BearingHousing.Identity.Confirm.VersionsValue",
                    versions.InstanceFrom, versions.InstanceTo,
                    string.Join(BrhT("Design.BearingHousing.Arg.ReadingSeparator"),
                        versions.Members.Select(p => BrhF(p.Value.changed
                            ? "Design.BearingHousing.Identity.Confirm.MemberIdentity"
                            : "Design.BearingHousing.Identity.Confirm.MemberVersion",
                            BearingHousingRoleName(p.Key, parameters),
                            p.Value.A, p.Value.B)))),
                "Design.BearingHousing.Identity.Confirm.Versions")
                { WrapLabel = true });
            changeRows.Add(new DeskPlateLine(
                BrhT("Design.BearingHousing.Identity.Confirm.Records"),
                BrhT("Design.BearingHousing.Identity.Confirm.RecordsValue"),
                "Design.BearingHousing.Identity.Confirm.Records")
                { WrapLabel = true });
            var how2 = await AskBearingHousingAsync(
                BrhT("Design.BearingHousing.Identity.Confirm.Title"),
                BrhF("Design.BearingHousing.Identity.Confirm.Body", _brhName),
                "confirm", BrhT("Design.BearingHousing.Identity.Confirm.Action"), [], changeRows);
            // Any answer other than "confirm", or an edit replaced while the dialog was open,
            // cancels.
            if (how2 != "confirm" || _brhEdit != edit)
                return false;
            // Recomputed from the panel's current values (only on the draft path) and the edit's
            // current committed instance, so any change since the first token marks the
            // confirmation stale.
            var currentToken = BearingHousingParameterResolver.MigrationToken(
                draft is null ? null : BearingHousingValues(), BearingHousingSavedSignatures(edit.Committed),
                edit.Committed?.GeneratorVersion ?? 0, edit.Committed?.ResultVersion ?? 0,
                BearingHousingSavedRevisions(edit.Committed));
            if (currentToken != token || draft is not null
                && !BearingHousingParameterResolver.SameSemantics(BearingHousingValues(), draft))
            {
                _brhPanel?.SetLocalizedStatus(() => BrhT("Design.BearingHousing.Identity.Confirm.Stale"));
                return false;
            }
            // Checked again because another confirmation may have started while the dialog was
            // awaited.
            if (BearingHousingMigrationInFlight(instance.InstanceId, token))
                return false;
            // Set before the rebuild and cleared in finally only if it still holds this pair, so a
            // pair set by a later call is not wiped.
            _brhMigrationInFlight = (instance.InstanceId, token);
            try
            {
                await RebuildBearingHousingAsync(draft ?? instance.Parameters, how);
            }
            finally
            {
                if (BearingHousingMigrationInFlight(instance.InstanceId, token))
                    _brhMigrationInFlight = null;
            }
            return _brhEdit == edit && _brhEdit.Committed is { } finished
                && BearingHousingIdentityOf(finished).Ready;
        }

        private void RefreshBearingHousingIdentityBlock(TemplateSettingsViewModel vm)
        {
            // The block is removed whenever there is no applied committed edit or no current
            // problem.
            if (_brhEdit is not { Committed: { } instance } || !_brhEdit.IsApplied)
            { vm.SetBlock("identity", null); return; }
            var problem = BearingHousingCurrentProblemText(instance);
            if (problem is null)
            { vm.SetBlock("identity", null); return; }
            var identity = BearingHousingIdentityOf(instance);
            var block = BrhBlock("identity");
            BrhClear(block);
            // Invalid or ready identities (ready reaching here means the recheck failed) get a
            // danger banner and the current-rule note; other states get a warning and the
            // banner-rule note.
            var notices = new List<DeskPlateNotice>
            {
                new DeskPlateNotice(
                    identity.State == "invalid" || identity.Ready
                        ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                    problem, "Design.BearingHousing.Identity.Banner"),
                new DeskPlateNotice(
                    PpNoticeKind.Info,
                    BrhT(identity.State == "invalid" || identity.Ready
                        ? "Design.BearingHousing.Identity.CurrentRule"
                        : "Design.BearingHousing.Identity.BannerRule"),
                    "Design.BearingHousing.Identity.Rule")
            };
            // An extra note tells the user that a built draft is waiting to be confirmed.
            if (_brhAwait is not null)
                notices.Add(new DeskPlateNotice(
                    PpNoticeKind.Info, BrhT("Design.BearingHousing.Identity.DraftAwaiting"),
                    "Design.BearingHousing.Identity.Draft"));
            block.Notices = notices;
            // The confirm action appears only when migration is needed and either the saved input
            // is migratable or an awaiting draft exists, matching the guards in the confirmation
            // methods.
            block.Actions = BearingHousingNeedsMigration(identity)
                && (identity.Migratable || _brhAwait is not null)
                ? [new DeskPlateAction(BrhT("Design.BearingHousing.Identity.ConfirmAction"),
                    new AsyncRelayCommand(ConfirmBearingHousingIdentityAsync),
                    "Design.BearingHousing.Identity.Confirm", "soft")]
                : [];
            vm.SetBlock("identity", block);
        }
    }
}
