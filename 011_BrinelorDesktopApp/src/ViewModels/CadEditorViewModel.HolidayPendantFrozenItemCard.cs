/*
 * Builds the holiday pendant parts of the CAD editor's side panel. It makes cards for live
 * template instances, a locked card, banner and output blocks for items whose frozen geometry
 * fails the mesh gate, the identity notice block in template settings, and a readiness prompt
 * shown before actions. HolidayPendantHistoricGeometryInvalid is the shared test behind the frozen
 * card, the banner and the output blocks, and it caches gate results in a static weak table. Live
 * cards read the session's block reason, IsTemplateSettingsOpen and CanModifyFormalDocument to
 * decide which commands get a command object and which get null. Confirming identity from a card
 * first opens the edit for that instance and only then confirms.
 */
namespace Brinelor.Desktop.App.ViewModels
{
    using Brinelor.Desktop.Localization;
    using Brinelor.Desktop.Resources;

    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using Brinelor.Desktop.App.Controls;
    using Brinelor.Desktop.Cad;
    using Brinelor.Desktop.Workspace;
    using TorviNia.Core;
    using TorviNia.Core.Models;
    using TorviNia.Core.Templates;
    using TorviNia.Geometry.Templates.DeskPlate;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    public sealed partial class CadEditorViewModel : ObservableObject
    {

        /// <summary>
        /// Ties each gate result to the lifetime of one CadMeshData object, so the gate runs once
        /// per mesh instance and the entry is dropped when that mesh is collected. A different mesh
        /// object with equal data is checked again. StrongBox wraps the bool because the table
        /// needs a reference-type value.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CadMeshData, StrongBox<bool>> HolidayPendantFrozenMeshGate = new();

        /// <summary>
        /// Returns the bounding-box size of the role's output mesh, but only when it agrees with
        /// the stored measurements. It returns null when there is no output, when Validate throws
        /// InvalidDataException, or when any axis disagrees.
        /// </summary>
        private static IReadOnlyList<double>? HolidayPendantSavedSize(CadPartSetTemplateInstance instance, string role)
        {
            var output = instance.Output(role);
            if (output is null)
            {
                return null;
            }
            try
            {
                output.Mesh.Validate();
            }
            catch (System.IO.InvalidDataException)
            {
                return null;
            }

            // Size is max minus min on each axis, in X, Y, Z order to line up with the measurement
            // keys below.
            var (min, max) = DeskPlateGeometryKit.Bounds(output.Mesh);
            var actual = new[]
            {
                max.X - min.X,
                max.Y - min.Y,
                max.Z - min.Z,
            };
            // Keys are the role plus ".x", ".y" or ".z". A missing key reads as NaN, which fails
            // the IsFinite check and makes the result null.
            var measured = new[]
            {
                instance.Measurements.GetValueOrDefault(role + ".x", double.NaN),
                instance.Measurements.GetValueOrDefault(role + ".y", double.NaN),
                instance.Measurements.GetValueOrDefault(role + ".z", double.NaN),
            };
            // Each axis must match within 0.01 absolute. For example, an actual 40.000 against a
            // measured 40.008 passes, but 40.020 fails the whole result. On a match, the
            // mesh-derived sizes are returned, not the stored ones.
            return measured.All(double.IsFinite)
                && measured.Zip(actual).All(pair => Math.Abs(pair.First - pair.Second) <= 0.01)
                    ? actual
                    : null;
        }

        /// <summary>
        /// Takes the first eight characters, so "3fa9c01b77" becomes "3fa9c01b". Null or anything
        /// shorter than eight gives the dash.
        /// </summary>
        private static string HolidayPendantShortFingerprint(string? fingerprint)
            => fingerprint is { Length: >= 8 } ? fingerprint[..8] : "—";

        /// <summary>
        /// Equal counts plus every key of a being found in b with an equal value means both hold
        /// the same key set, because dictionary keys are unique. Values are compared with
        /// TemplateParameterValue's Equals.
        /// </summary>
        private static bool HolidayPendantSameValues(
            IReadOnlyDictionary<string, TemplateParameterValue> a,
            IReadOnlyDictionary<string, TemplateParameterValue> b)
            => a.Count == b.Count
                && a.All(p => b.TryGetValue(p.Key, out var v) && Equals(p.Value, v));

        private void RefreshHolidayPendantIdentityBlock(TemplateSettingsViewModel vm)
        {
            var edit = _hpdEdit;
            // The block is removed unless the current edit is applied and has a committed result
            // to check.
            if (edit is not { IsApplied: true } || edit.Committed is not { } ident)
            {
                vm.SetBlock("identity", null);
                return;
            }
            var identity = HolidayPendantIdentityOf(ident);
            // A ready identity needs no notice, so the block is removed rather than left empty.
            if (identity.Ready)
            {
                vm.SetBlock("identity", null);
                return;
            }
            var block = HpdBlock("identity");
            HpdClear(block);
            // State "invalid" gets a danger notice and any other not-ready state gets a warning.
            // The rule text always follows as the second notice.
            block.Notices =
            [
                new(identity.State == "invalid" ? PpNoticeKind.Danger : PpNoticeKind.Warning,
                    HolidayPendantIdentityText(identity), "Design.HolidayPendant.Identity.Banner"),
                new(PpNoticeKind.Info, CadTexts["HolidayPendant.Identity.BannerRule"],
                    "Design.HolidayPendant.Identity.Rule"),
            ];
            // While a draft is awaited, a third notice is appended to the two above.
            if (_hpdAwait is not null)
            {
                block.Notices = [.. block.Notices, new(PpNoticeKind.Info,
                    CadTexts["HolidayPendant.Identity.DraftAwaiting"],
                    "Design.HolidayPendant.Identity.Draft")];
            }
            // Confirm is offered only when the identity can migrate or a draft is awaited;
            // otherwise the block carries no actions.
            block.Actions = identity.Migratable || _hpdAwait is not null
                ? [new DeskPlateAction(CadTexts["HolidayPendant.Identity.ConfirmAction"],
                    new AsyncRelayCommand(ConfirmHolidayPendantIdentityAsync),
                    "Design.HolidayPendant.Identity.Confirm", "soft")]
                : [];
            vm.SetBlock("identity", block);
        }

        /// <summary>
        /// Returns true only for an item frozen from the holiday pendant body role, with a known
        /// generator version and a lowercase hex fingerprint of length SplitCollarFrozenScopeLimit,
        /// where some mesh fails the gate. A missing item, another template, or an uppercase
        /// fingerprint all return false.
        /// </summary>
        internal static bool HolidayPendantHistoricGeometryInvalid(CadDocument document, Guid itemId)
        {
            var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
            var frozen = item?.FrozenTemplate;
            if (frozen is null
                || frozen.TemplateId != HolidayPendantTemplateDefinition.TemplateId
                || frozen.Role != HolidayPendantTemplateDefinition.BodyRole
                || !HolidayPendantGeometryRules.IsKnown(frozen.GeneratorVersion)
                || frozen.GeometryFingerprint is not { Length: SplitCollarFrozenScopeLimit } fingerprint
                || fingerprint.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            {
                return false;
            }
            // Only this item's objects that carry mesh data are tested. With none, Any below
            // returns false and the item counts as valid.
            var meshes = document.Objects.Where(o => o.ItemId == itemId && o.MeshData is not null)
                .Select(o => o.MeshData!).ToArray();
            // One failing mesh is enough. The static factory runs the gate only on the first
            // lookup for each mesh object.
            return meshes.Any(mesh =>
                !HolidayPendantFrozenMeshGate.GetValue(mesh, static m => new StrongBox<bool>(
                    TorviNia.Geometry.Templates.HolidayPendant.HolidayPendantGenerator.MeshPassesGate(m))).Value);
        }

        private string HolidayPendantHistoricText()
            => CadTexts.Format("HolidayPendant.Frozen.Banner", UiTexts["HolidayPendant.Arg.id.histBad"]);

        private DeskPlateItemCardViewModel? HolidayPendantFrozenItemCard(CadDocument document, CadDesignItem item)
        {
            // Only historic-invalid items get this card; every other item yields null.
            if (!HolidayPendantHistoricGeometryInvalid(document, item.Id))
            {
                return null;
            }
            // FrozenTemplate is non-null here because the check above returns false when it is
            // null.
            var body = item.FrozenTemplate!;
            return new DeskPlateItemCardViewModel
            {
                Title = CadTexts.Format("HolidayPendant.Card.Title", item.Name),
                Lines =
                [
                    new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                        CadTexts.Format(
                            "HolidayPendant.Frozen.SourceValue",
                            HolidayPendantRuleName(body.GeneratorVersion),
                            body.GeometryFingerprint[..8]),
                        "Design.HolidayPendant.Frozen.Source"),
                    new DeskPlateLine(CadTexts["HolidayPendant.Frozen.State"],
                        CadTexts["HolidayPendant.Tree.Tag.HistoricInvalid"],
                        "Design.HolidayPendant.Frozen.State"),
                    new DeskPlateLine(CadTexts["HolidayPendant.Frozen.Reason"],
                        UiTexts["HolidayPendant.Arg.id.histBad"],
                        "Design.HolidayPendant.Frozen.Reason"),
                    new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8],
                        "Design.HolidayPendant.Frozen.ItemId"),
                ],
                Notices = [new DeskPlateNotice(PpNoticeKind.Danger, HolidayPendantHistoricText(),
                    "Design.HolidayPendant.Frozen.Notice")],
            };
        }

        private string? HolidayPendantFrozenBanner()
         {
          // 只有选中「唯一一件」已冻结件才弹。
          var ids = _selectedDesignItemIds;
          // _session must already be set, since the dereference is not guarded.
          return ids is { Length: 1 }
              && HolidayPendantHistoricGeometryInvalid(_session!.Document, ids[0])
             ? HolidayPendantHistoricText() : null;
         }

        /// <summary>
        /// Yields one block per selected item whose frozen geometry is invalid, in document order.
        /// Null Items count as empty, and the same banner text fills both message arguments.
        /// </summary>
        private IReadOnlyList<TemplateOutputBlock> HolidayPendantFrozenOutputBlocks(
            IReadOnlySet<Guid> selected)
        {
            var document = _session!.Document;
            var cause = HolidayPendantHistoricText();
            var blocks = new List<TemplateOutputBlock>();
            blocks.AddRange((document.Items ?? Array.Empty<CadDesignItem>())
                .Where(i => selected.Contains(i.Id) && HolidayPendantHistoricGeometryInvalid(document, i.Id))
                .Select(i => TemplateOutputBlockFor(i.Id, i.Name, "HolidayPendant", null, cause, cause, false)));
            return blocks;
        }

        private DeskPlateItemCardViewModel HolidayPendantItemCard(
            CadDesignItem item, CadPartSetTemplateInstance instance)
        {
            // A session block reason becomes warning text, with "B-LOCKED-MEMBER" passed alongside
            // it. That text disables editing and confirming, and it is shown as the disabled
            // reason.
            string? workingReason = _session!.GetPartSetBlockReason(instance.InstanceId);
            var blocked = workingReason is null
                ? null
                : PartSetBlockText(workingReason, "B-LOCKED-MEMBER");
            // Single throws unless the instance has exactly one output for this item.
            var output = instance.Outputs.Single(o => o.ItemId == item.Id);
            var identity = HolidayPendantIdentityOf(instance);
            var style = HolidayPendantStyleOf(instance);
            var lines = new List<DeskPlateLine>
            {
                new(CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("HolidayPendant.Card.SourceValue", HolidayPendantDetail(instance)),
                    "Design.HolidayPendant.Card.Source"),
                new(CadTexts["DeskPlate.Card.Role"],
                    CadTexts.Format("HolidayPendant.Card.RoleValue",
                        item.Id.ToString("N")[..8],
                        HolidayPendantRoleName(output.Role, style),
                        output.Revision ?? 1),
                    "Design.HolidayPendant.Card.Role"),
            };
            // Only the newest migration entry is shown. Each member line formats the role name
            // with the entry's fourth and fifth tuple values.
            var migrations = HolidayPendantParameterResolver.MigrationLog(instance.Parameters).Item1;
            if (migrations is { Count: >= 1 })
            {
                var migration = migrations[migrations.Count - 1];
                lines.Add(new DeskPlateLine(CadTexts["HolidayPendant.Card.Migration"],
                    CadTexts.Format("HolidayPendant.Card.MigrationValue",
                        HolidayPendantRuleName(migration.RuleFrom.GetValueOrDefault()),
                        HolidayPendantRuleName(migration.RuleTo),
                        migration.InstanceFrom,
                        migration.InstanceTo,
                        string.Join(CadTexts["Template.Host.ListSeparator"],
                            migration.Members.Select(m =>
                                CadTexts.Format(
                                    "HolidayPendant.Card.MigrationMember",
                                    HolidayPendantRoleName(m.Key, style),
                                    m.Value.Item4,
                                    m.Value.Item5)))),
                    "Design.HolidayPendant.Card.Migration"));
            }
            // Without a saved model, the shape line is left out and WarmHolidayPendant is called
            // for the instance.
            var model = HolidayPendantSavedModel(instance);
            if (model is null)
            {
                WarmHolidayPendant(instance);
            }
            else
            {
                lines.Add(new DeskPlateLine(CadTexts["HolidayPendant.Card.Shape"],
                    CadTexts.Format("HolidayPendant.Card.ShapeValue",
                        HolidayPendantStyleName(style), HolidayPendantShapeSummary(model)),
                    "Design.HolidayPendant.Card.Shape"));
            }
            lines.AddRange(HolidayPendantSummaryLines(instance));
            if (HolidayPendantLastOutput(instance.InstanceId, item.Id) is { } last)
            {
                lines.Add(new DeskPlateLine(CadTexts["HolidayPendant.Card.LastOutput"], last,
                    "Design.HolidayPendant.Card.LastOutput"));
            }
            lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"], item.Id.ToString("N")[..8],
                "Design.HolidayPendant.Card.ItemId"));
            // Editing needs both no block and a closed template settings panel.
            var canEdit = blocked is null && !IsTemplateSettingsOpen;
            var notices = new List<DeskPlateNotice>();
            if (blocked is not null)
            {
                notices.Add(new DeskPlateNotice(PpNoticeKind.Warning, blocked, "Design.HolidayPendant.Card.Blocked"));
            }
            if (!identity.Ready)
            {
                notices.Add(new DeskPlateNotice(
                    identity.State == "invalid"
                        ? PpNoticeKind.Danger
                        : PpNoticeKind.Warning,
                    HolidayPendantIdentityText(identity),
                    "Design.HolidayPendant.Card.Identity"));
            }
            // Each action gets a null command when its condition fails. The edit action's trailing
            // text is the block reason, or the finish-session text when no block applies.
            var actions = new List<DeskPlateAction>
            {
                new(CadTexts["Template.Card.EditTemplate"],
                    canEdit
                        ? new AsyncRelayCommand(() => EditHolidayPendantAsync(instance, output.Role))
                        : null,
                    "Design.HolidayPendant.Card.EditTemplate",
                    "soft",
                    blocked ?? CadTexts["Template.Card.FinishSessionFirst"]),
                new(CadTexts["HolidayPendant.Card.Output"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => OpenDeskPlateOutputAsync(new[] { item.Id }))
                        : null,
                    "Output.Pick.All",
                    "soft"),
            };

            // When migration is needed, confirm goes first and needs both editing and
            // formal-document rights.
            if (HolidayPendantNeedsMigration(identity))
            {
                actions.Insert(0, new DeskPlateAction(CadTexts["HolidayPendant.Identity.ConfirmAction"],
                    canEdit && CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => ConfirmHolidayPendantIdentityFromCardAsync(instance))
                        : null,
                    "Design.HolidayPendant.Card.ConfirmIdentity", "soft", blocked ?? CadTexts["Template.Card.FinishSessionFirst"]));
            }
            // The title uses the suite name, whereas the frozen card uses the item name.
            return new DeskPlateItemCardViewModel
            {
                Title = CadTexts.Format("HolidayPendant.Card.Title", instance.SuiteName),
                Lines = lines,
                Members =
                [
                    .. instance.Outputs.Select(o => new DeskPlateChip(
                        HolidayPendantRoleName(o.Role, style),
                        "v" + o.Revision.GetValueOrDefault(1),
                        "Design.HolidayPendant.Card.Member." + o.Role,
                        o.ItemId == item.Id ? null :
                            new RelayCommand(() => SelectDesignItems([o.ItemId])),
                        o.ItemId == item.Id)),
                ],
                Notices = notices,
                PrimaryActions = actions,
                SuiteActions =
                [
                    new DeskPlateAction(CadTexts["HolidayPendant.Card.Copy"],
                        CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                            RunHolidayPendantActionAsync("copy", instance, item.Id)) : null,
                        "Design.HolidayPendant.Card.Copy", "ghost"),
                    new DeskPlateAction(CadTexts["DeskPlate.Card.Detach"],
                        CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                            RunHolidayPendantActionAsync("detach", instance, item.Id)) : null,
                        "Design.HolidayPendant.Card.Detach", "ghost"),
                    new DeskPlateAction(CadTexts["HolidayPendant.Card.Delete"],
                        CanModifyFormalDocument ? new AsyncRelayCommand(() =>
                            RunHolidayPendantActionAsync("delete", instance, item.Id)) : null,
                        "Design.HolidayPendant.Card.Delete", "danger"),
                ],
            };
        }

        /// <summary>
        /// Joins the body, pattern, text and hole parts with the list separator. Body sizes double
        /// Hw and Hh, so Hw 15 and Hh 20 show as 30 by 40. The hole part, or the no-hole text, is
        /// always last.
        /// </summary>
        private string HolidayPendantShapeSummary(TorviNia.Geometry.Templates.HolidayPendant.HolidayPendantModel model)
        {
            var values = model.Values;
            var parts = new List<string>();
            if (model.Body is { } body)
            {
                parts.Add(HolidayPendantStructureName(body.Structure));
                parts.Add(CadTexts.Format("HolidayPendant.Card.Body", HolidayPendantChoiceName("b.sh", body.Shape), HpMm(body.Hw * 2), HpMm(body.Hh * 2), HpMm(body.T)));
            }
            var pattern = HolidayPendantParameterResolver.PatternSource(values);
            // The pattern source "none" leaves the pattern part out.
            if (pattern != "none")
            {
                parts.Add(CadTexts.Format("HolidayPendant.Card.Pattern", HolidayPendantChoiceName("pt.src", pattern),
                    HolidayPendantChoiceName("pt.role", HolidayPendantParameterResolver.E(values, "pt.role"))));
            }
            if (HolidayPendantParameterResolver.TextOn(values))
            {
                parts.Add(CadTexts.Format("HolidayPendant.Card.Text",
                    HolidayPendantParameterResolver.T(values, "tx.s"), HolidayPendantChoiceName("tx.role", HolidayPendantParameterResolver.E(values, "tx.role"))));
            }
            parts.Add(HolidayPendantParameterResolver.HoleOn(values)
                ? CadTexts.Format("HolidayPendant.Card.Hole", HpMm(HolidayPendantParameterResolver.N(values, "h.d")))
                : CadTexts["HolidayPendant.Card.NoHole"]);
            return string.Join(CadTexts["Template.Host.ListSeparator"], parts);
        }

        private async Task ConfirmHolidayPendantIdentityFromCardAsync(CadPartSetTemplateInstance instance)
        {
            // Opens the edit for this instance when no edit or another instance's edit is open.
            if (_hpdEdit?.InstanceId != instance.InstanceId)
            {
                await EditHolidayPendantAsync(instance, null);
            }
            // If the edit is still not this instance's after trying to open it, the method stops
            // without confirming.
            if (_hpdEdit?.InstanceId != instance.InstanceId)
            {
                return;
            }
            await ConfirmHolidayPendantIdentityAsync();
        }

        /// <summary>
        /// Returns true when there is no edit, the edit belongs to another instance, or it can
        /// already output. Otherwise it asks the user, and any choice but "revert" returns false.
        /// </summary>
        private async Task<bool> EnsureHolidayPendantReadyAsync(Guid instanceId, string action)
        {
            var edit = _hpdEdit;
            if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
            {
                return true;
            }
            var choice = await DeskPlateDialog.AskAsync(
                CadTexts["HolidayPendant.Card.NotReadyTitle"],
                CadTexts.Format("HolidayPendant.Card.NotReadyBody", action),
                "continue",
                CadTexts["Nameplate.Ui.HistoryDraft.Continue"],
                [("revert",
                    edit.Committed is null
                        ? CadTexts["Template.Host.DiscardPreview"]
                        : CadTexts.Format("DoorSign.Card.RevertAndContinue", edit.Committed.ResultVersion),
                    "danger")],
                null,
                null,
                true,
                null);
            if (choice != "revert")
            {
                return false;
            }
            // With nothing committed, reverting means closing the edit, and the action still does
            // not proceed.
            if (edit.Committed is null)
            {
                CloseHolidayPendant();
                return false;
            }
            RevertHolidayPendantToCommitted();
            // After reverting, the action proceeds if the reverted edit can output, or if no edit
            // remains.
            return _hpdEdit?.CanOutput ?? true;
        }
    }
}
