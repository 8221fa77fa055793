/*
 * Projects the single selected design item into a property card, and also lays out meshes for an
 * output preview and runs suite actions on template part sets. RefreshDeskPlateItemCard picks a
 * card builder by the item's coupon source, its part-set template id, or the frozen-card builders
 * when no live part set owns it. The card's buttons call back into this class: suite actions go
 * through RunDeskPlateSuiteActionAsync, which first asks EnsureDeskPlateReadyAsync about an open
 * editor, then changes the session and rebuilds selection, tree, preview and card in that order.
 * State is shared through _session, _deskEdit, the selection fields and the output flags, and the
 * observation properties at the end derive viewport control visibility from that same state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.HostContracts;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Importing;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Places meshes side by side in one strip centred on the platform origin, with an 8 gap
    /// between neighbours. Each mesh is dropped so its lowest point sits at Z 0. The strip runs
    /// along X unless the X strip is too wide for the build volume while a Y stack fits. Example
    /// along X: widths 20 and 30 give a strip of 20+30+8 = 58. The first item starts at
    /// origin.X-29, and the cursor then moves 28 to origin.X-1. The second item therefore ends at
    /// origin.X+29.
    /// </summary>
    private System.Collections.Generic.List<Brinelor.Desktop.Cad.DesktopDesignItemMesh> SeparateRecommendedPoseLayout(
        TorviNia.Core.Models.CadDocument document,
        System.Collections.Generic.List<Brinelor.Desktop.Cad.DesktopDesignItemMesh> meshes)
    {
        // The list comes back untouched when it is empty or when no item has a recommended print
        // pose, so ordinary outputs keep their own positions.
        if (meshes.Count == 0 ||
            meshes.All(m => RecommendedPrintPose(document, m.ItemId) is null))
        {
            return meshes;
        }
        // Bounds are computed once and kept index-aligned with meshes, so the loop below can read
        // both arrays by the same index.
        var bounds = meshes.Select(m => TorviNia.Geometry.Templates.DeskPlate.DeskPlateGeometryKit.Bounds(m.Mesh)).ToArray();
        // Both totals add count-1 gaps of 8. A single mesh therefore has no gap, and its strip
        // length is just its own size.
        var row = bounds.Sum(b => b.Max.X - b.Min.X) + 8 * (meshes.Count - 1);
        var column = bounds.Sum(b => b.Max.Y - b.Min.Y) + 8 * (meshes.Count - 1);
        // The Y stack is used only when all three hold: the X strip overflows the width, the Y
        // stack fits the depth, and even the widest single item fits the width.
        var useRows = row > CadOutputBuildVolume.Width && column <= CadOutputBuildVolume.Depth &&
                      bounds.Max(b => b.Max.X - b.Min.X) <= CadOutputBuildVolume.Width;
        var origin = _session.PlatformOrigin;
        // The cursor starts at the low edge of the centred strip, on Y for the stacked layout and
        // on X otherwise.
        var cursor = useRows ? origin.Y - column / 2 : origin.X - row / 2;
        var both = new System.Collections.Generic.List<Brinelor.Desktop.Cad.DesktopDesignItemMesh>(meshes.Count);
        for (var index = 0; index < meshes.Count; index++)
        {
            var box = bounds[index];
            // Along the stacking axis the translation moves the box's min edge onto the cursor. On
            // the other axis it moves the box's centre onto the origin.
            var x = useRows ? origin.X - (box.Min.X + box.Max.X) / 2 : cursor - box.Min.X;
            var y = useRows ? cursor - box.Min.Y : origin.Y - (box.Min.Y + box.Max.Y) / 2;
            // The with expression yields an entry that differs only in Mesh, so the input list
            // keeps its original entries.
            both.Add(meshes[index] with { Mesh = TorviNia.Geometry.Templates.TemplateMeshOperations
                .Translate(meshes[index].Mesh, x, y, -box.Min.Z) });
            // The cursor advances by the box's extent plus the same 8 gap used in the totals, so
            // the strip ends exactly at origin + total/2.
            cursor += (useRows ? box.Max.Y - box.Min.Y : box.Max.X - box.Min.X) + 8;
        }
        return both;
    }

    /// <summary>
    /// Opens the STL output preview for the given items with the recommended pose switched on.
    /// itemIds must hold at least one id, and only the first one decides the context label.
    /// </summary>
    public async System.Threading.Tasks.Task OpenDeskPlateOutputAsync(
        System.Guid[] itemIds, System.Threading.CancellationToken token = default)
    {
        // The pending selection is visible only while the preview is being prepared, and the
        // finally block always clears it again.
        _pendingOutputSelection = itemIds;
        try
        {
            // The flag is raised only around the UseRecommendedPrintPose assignment, so code that
            // checks it can tell this change apart from a user toggle. The finally block clears it
            // too, in case the setter throws.
            _updatingCadOutputItems = true;
            UseRecommendedPrintPose = true;
            _updatingCadOutputItems = false;
            var part = _session.FindPartSetByItem(itemIds[0], false);
            // The label names the template suite when the first item belongs to a part set;
            // otherwise it uses the generic selection text.
            CadOutputContextLabel = part is null
                ? CadTexts["Design.Output.Context.Selection"]
                : CadTexts.Format("Design.Output.Context.Template", part.Instance.SuiteName);
            // An open preview is closed first, so preparation always starts from a fresh preview
            // rather than reusing the old one.
            if (IsCadOutputPreviewOpen)
            {
                CloseCadOutputPreview();
            }
            await PrepareCadOutputPreviewAsync(CadOutputIntent.ExportStl, token);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or InvalidDataException)
        {
            // Only InvalidOperationException and InvalidDataException become a failure status
            // here; any other exception leaves this method.
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed",
                Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(exception)), false);
        }
        finally
        {
            _pendingOutputSelection = null;
            _updatingCadOutputItems = false;
        }
    }

    /// <summary>把当前 DeskPlate editor 状态投影到属性区。</summary>
    private void RefreshDeskPlateItemCard()
    {
        // 预览观察态跟随同一次属性刷新，避免点选 Item 后观察状态还停留在上一件对象。
        SyncStencilObservation();
        SyncEmbossToolObservation();
        SyncNapkinRingObservation();
        SyncBookmarkObservation();
        SyncBearingHousingObservation();
        SyncBushingObservation();
        SyncSplitCollarObservation();
        // A card appears only for exactly one selected item. Both the selection count and the
        // single selected id must agree, otherwise the card is cleared.
        if (_selectedDesignItemIds.Length != 1 ||
            _selectedDesignItemId is not { } itemId)
        {
            DeskPlateItemCard = null;
            return;
        }
        var document = _session.Document;
        // A null Items collection is treated like an item that is not found, and both cases clear
        // the card.
        var item = document.Items?.FirstOrDefault(i => i.Id == itemId);
        if (item is null)
        {
            DeskPlateItemCard = null;
            return;
        }
        // 试配件必须先于模板来源判断，不能被当作已删除的模板来源。
        if (item.Auxiliary is { } coupon)
        {
            // Coupons from four known source templates get dedicated cards. Every other source
            // template falls back to the generic CouponCard.
            DeskPlateItemCard = coupon.SourceTemplateId == "text-signage.storage-label"
                ? StorageLabelCouponCard(coupon)
                : coupon.SourceTemplateId == "containers.lidded-box"
                    ? LiddedBoxCouponCard(item, coupon)
                    : coupon.SourceTemplateId == "home-hardware.tube-end-cap"
                        ? TubeCapTrialCard(item, coupon)
                        : coupon.SourceTemplateId == "craft.hand-stamp"
                            ? HandStampCouponCard(item, coupon)
                            : CouponCard(item, coupon);
            return;
        }
        // 模板成品 Item 归其 DeskPlate 所有；删除、作废或重生成只通过 owner 动作进行。
        var location = _session.FindPartSetByItem(itemId, false);
        // With no live part set owning the item, the frozen-card builders are tried in order and
        // the first non-null card wins. If every builder returns null, the card ends up null.
        if (location is null)
        {
            DeskPlateItemCard = PlantLabelFrozenItemCard(document, item) ??
                PlanterFrozenItemCard(document, item) ?? PlantClipFrozenItemCard(document, item) ??
                FlowerFrogFrozenItemCard(document, item) ?? PictureFrameFrozenItemCard(document, item) ??
                HolidayPendantFrozenItemCard(document, item) ??
                PatternCoasterFrozenItemCard(document, item) ??
                PhotoPlaqueFrozenItemCard(document, item) ??
                CookieCutterFrozenItemCard(document, item) ??
                HandStampFrozenItemCard(document, item) ??
                StencilFrozenItemCard(document, item) ??
                EmbossToolFrozenItemCard(document, item) ??
                NapkinRingFrozenItemCard(document, item) ??
                BookmarkFrozenItemCard(document, item) ??
                BearingHousingFrozenItemCard(document, item) ??
                BushingFrozenItemCard(document, item) ??
                SplitCollarFrozenItemCard(document, item);
            return;
        }
        var instance = location.Instance;
        // Each known template id has its own card builder and returns right away. Only ids not
        // listed here reach the generic desk plate card below.
        if (instance.TemplateId == "text-signage.door-sign")
        {
            DeskPlateItemCard = DoorSignItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "text-signage.storage-label")
        {
            DeskPlateItemCard = StorageLabelItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "containers.storage-box")
        {
            DeskPlateItemCard = StorageBoxItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "containers.desk-tray")
        {
            DeskPlateItemCard = DeskTrayItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "containers.pen-holder")
        {
            DeskPlateItemCard = PenHolderItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "containers.lidded-box")
        {
            DeskPlateItemCard = LiddedBoxItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "stands-holders.device-stand")
        {
            DeskPlateItemCard = DeviceStandItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "stands-holders.cable-organizer")
        {
            DeskPlateItemCard = CableOrganizerItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "stands-holders.cable-winder")
        {
            DeskPlateItemCard = CableWinderItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "stands-holders.headphone-stand")
        {
            DeskPlateItemCard = HeadphoneStandItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "kitchen-bath.soap-dish")
        {
            DeskPlateItemCard = SoapDishItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "kitchen-bath.sponge-rack")
        {
            DeskPlateItemCard = SpongeRackItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "kitchen-bath.toothbrush-rack")
        {
            DeskPlateItemCard = ToothbrushRackItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "kitchen-bath.bag-clip")
        {
            DeskPlateItemCard = BagClipItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "home-hardware.light-hook")
        {
            DeskPlateItemCard = LightHookItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "home-hardware.furniture-knob-pull")
        {
            DeskPlateItemCard = KnobPullItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "home-hardware.tube-end-cap")
        {
            DeskPlateItemCard = TubeCapItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "home-hardware.shim-wedge")
        {
            DeskPlateItemCard = ShimWedgeItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "garden.plant-label")
        {
            DeskPlateItemCard = PlantLabelItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "garden.planter")
        {
            DeskPlateItemCard = PlanterItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "garden.plant-clip")
        {
            DeskPlateItemCard = PlantClipItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "garden.flower-frog")
        {
            DeskPlateItemCard = FlowerFrogItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "decor.picture-frame")
        {
            DeskPlateItemCard = PictureFrameItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "decor.holiday-pendant")
        {
            DeskPlateItemCard = HolidayPendantItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "decor.pattern-coaster")
        {
            DeskPlateItemCard = PatternCoasterItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "decor.photo-plaque")
        {
            DeskPlateItemCard = PhotoPlaqueItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "craft.cookie-cutter-stamp")
        {
            DeskPlateItemCard = CookieCutterItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "craft.hand-stamp")
        {
            DeskPlateItemCard = HandStampItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "craft.stencil")
        {
            DeskPlateItemCard = StencilItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "craft.emboss-tool")
        {
            DeskPlateItemCard = EmbossToolItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "kitchen-bath.napkin-ring")
        {
            DeskPlateItemCard = NapkinRingItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "decor.bookmark")
        {
            DeskPlateItemCard = BookmarkItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "engineering-parts.bearing-housing")
        {
            DeskPlateItemCard = BearingHousingItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "engineering-parts.bushing")
        {
            DeskPlateItemCard = BushingItemCard(item, instance);
            return;
        }
        if (instance.TemplateId == "engineering-parts.split-collar")
        {
            DeskPlateItemCard = SplitCollarItemCard(item, instance);
            return;
        }
        // Single requires exactly one output of this instance to carry the item id; zero or
        // several matches throw.
        var output = instance.Outputs.Single(o => o.ItemId == itemId);
        var structure = DeskPlateParameterResolver.E(instance.Parameters, "structure");
        // A block reason, if any, becomes text tagged B-LOCKED-MEMBER. That text is reused as the
        // warning notice and as the disabled reason of the edit action.
        var block = _session.GetPartSetBlockReason(instance.InstanceId);
        var blockedBody = block is null ? null : PartSetBlockText(block, "B-LOCKED-MEMBER");
        // The generic card shows role, source and short id lines. Member chips appear only for
        // multi-output suites, and the suite actions depend on CanModifyFormalDocument.
        DeskPlateItemCard = new DeskPlateItemCardViewModel
        {
            Title = CadTexts.Format("DeskPlate.Card.Title", instance.SuiteName),
            Lines = new[]
            {
                new DeskPlateLine(CadTexts["DeskPlate.Card.Role"],
                    instance.Outputs.Count > 1 ? CadTexts.Format(
                        "DeskPlate.Card.RoleRequired", DeskRole(output.Role)) :
                        CadTexts["DeskPlate.Card.Single"],
                    "Design.DeskPlate.Card.Role"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"], $"F02 · {StructureName(structure)} · " +
                    $"{CadTexts[DeskPlateParameterResolver.E(instance.Parameters, "use") == "qr" ? "DeskPlate.Use.Qr" : "DeskPlate.Use.Classic"]} · " +
                    $"v{instance.ResultVersion}", "Design.DeskPlate.Card.Source"),
                new DeskPlateLine(CadTexts["DeskPlate.Card.ItemId"],
                    itemId.ToString("N")[..8], "Design.DeskPlate.Card.ItemId")
            },
            Members = instance.Outputs.Count > 1
                ? instance.Outputs.Select(o => new DeskPlateChip(DeskRole(o.Role), "",
                    "Design.DeskPlate.Card.Member." + o.Role,
                    new RelayCommand(() =>
                    {
                        // Clicking a member chip selects that member alone, then refreshes the
                        // tree and preview. The card is rebuilt last, so it describes the newly
                        // selected member.
                        SelectDesignItems([o.ItemId]);
                        RefreshObjectTree();
                        SchedulePreviewRefresh(true);
                        // The chip for the item already shown is marked by the o.ItemId == itemId
                        // flag passed after the command.
                        RefreshDeskPlateItemCard();
                    }),
                    o.ItemId == itemId)).ToArray()
                : Array.Empty<DeskPlateChip>(),
            Notices = blockedBody is null
                ? Array.Empty<DeskPlateNotice>()
                : new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning, blockedBody, "Design.DeskPlate.Card.Blocked") },
            PrimaryActions = new[]
            {
                new DeskPlateAction(CadTexts["Template.Card.EditTemplate"], blockedBody is null && !IsTemplateSettingsOpen
                    ? new AsyncRelayCommand(() => EditDeskPlateAsync(instance, output.Role))
                    : null, "Design.DeskPlate.Card.EditTemplate", "soft",
                    blockedBody ?? CadTexts["Template.Card.FinishSessionFirst"])
            },
            SuiteActions = new[]
            {
                new DeskPlateAction(CadTexts["DeskPlate.Card.CopySuite"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunDeskPlateSuiteActionAsync("copy-suite", instance, itemId))
                        : null, "Design.DeskPlate.Card.CopySuite", "ghost"),
                new DeskPlateAction(CadTexts["DeskPlate.Card.CopyMember"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunDeskPlateSuiteActionAsync("copy-member", instance, itemId))
                        : null, "Design.DeskPlate.Card.CopyMember", "ghost"),
                new DeskPlateAction(CadTexts["DeskPlate.Card.Detach"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunDeskPlateSuiteActionAsync("detach", instance, itemId))
                        : null, "Design.DeskPlate.Card.Detach", "ghost"),
                new DeskPlateAction(CadTexts["Template.Card.Delete"],
                    CanModifyFormalDocument
                        ? new AsyncRelayCommand(() => RunDeskPlateSuiteActionAsync("delete", instance, itemId))
                        : null, "Design.DeskPlate.Card.Delete", "danger")
            }
        };
    }

    /// <summary>把试配件投影为属性卡片：来源、配合参数、打印方向与是否仍为当前版本。</summary>
    private DeskPlateItemCardViewModel CouponCard(
        TorviNia.Core.Models.CadDesignItem item,
        TorviNia.Core.Models.CadAuxiliaryItemInfo coupon)
    {
        // The source is looked up by instance id among the session's live part sets. Null means
        // the source suite no longer exists, which changes the state text and removes the actions.
        var source = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == coupon.SourceInstanceId)?.Instance;
        // The coupon counts as current only when the fit fingerprint of the source's present
        // parameters equals the one stored on the coupon. The source's ResultVersion is passed as
        // a format argument either way.
        var currentness = source is null
            ? CadTexts["DeskPlate.CouponCard.SourceDeleted"]
            : CadTexts.Format(
                DeskPlateGeometryRules.FitFingerprint(source.Parameters) == coupon.SourceFitFingerprint
                    ? "DeskPlate.CouponCard.Current"
                    : "DeskPlate.CouponCard.Expired", source.ResultVersion);
        // The stale warning appears only when the source exists and the fingerprints differ, so a
        // deleted source shows its state line without a warning. Regenerate opens the source
        // editor on the "base" role. It is disabled while template settings are open.
        return new DeskPlateItemCardViewModel
        {
            Title = CadTexts["DeskPlate.CouponCard.Title"],
            Lines = new[]
            {
                new DeskPlateLine(CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("DeskPlate.CouponCard.SourceValue",
                        coupon.SourceName, coupon.SourceVersion,
                        CadTexts[coupon.Piece == "tongue" ? "DeskPlate.CouponCard.Tongue" : "DeskPlate.CouponCard.Slot"]),
                    "Design.DeskPlate.Coupon.Source"),
                new DeskPlateLine(CadTexts["DeskPlate.CouponCard.Fit"],
                    $"t {coupon.Thickness:0.##} · c {coupon.Clearance:0.##} · e {coupon.InsertDepth:0.##} mm · θ {coupon.Angle:0.#}°",
                    "Design.DeskPlate.Coupon.Fit"),
                new DeskPlateLine(CadTexts["DeskPlate.CouponCard.Direction"],
                    CadTexts[coupon.PrintDirection == "flat"
                        ? "DeskPlate.CouponCard.DirectionFlat"
                        : "DeskPlate.CouponCard.DirectionSlot"],
                    "Design.DeskPlate.Coupon.Direction"),
                new DeskPlateLine(CadTexts["DeskPlate.CouponCard.State"], currentness, "Design.DeskPlate.Coupon.State"),
                new DeskPlateLine(CadTexts["DeskPlate.CouponCard.Records"],
                    CadTexts["DeskPlate.CouponCard.RecordsValue"],
                    "Design.DeskPlate.Coupon.Records")
            },
            Notices = source is not null &&
                DeskPlateGeometryRules.FitFingerprint(source.Parameters) != coupon.SourceFitFingerprint
                ? new[]
                {
                    new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                        CadTexts["DeskPlate.CouponCard.Stale"], "Design.DeskPlate.Coupon.Stale")
                }
                : Array.Empty<DeskPlateNotice>(),
            PrimaryActions = source is null
                ? Array.Empty<DeskPlateAction>()
                : new[]
                {
                    new DeskPlateAction(CadTexts["DeskPlate.CouponCard.Regenerate"],
                        IsTemplateSettingsOpen
                            ? null
                            : new AsyncRelayCommand(() => EditDeskPlateAsync(source, "base")),
                        "Design.DeskPlate.Coupon.Regenerate", "soft",
                        CadTexts["Template.Card.FinishSessionFirst"])
                }
        };
    }

    /// <summary>删除是终态动作；取消 editor 必须留给调用方继续修复或显式恢复。</summary>
    private async System.Threading.Tasks.Task<bool> EnsureDeskPlateReadyAsync(Guid instanceId, string action)
    {
        // Returns true at once when no desk plate editor is open, when the editor belongs to
        // another instance, or when the edit can already output. Only a blocking draft or error
        // reaches the dialog.
        var edit = _deskEdit;
        if (edit is null || edit.InstanceId != instanceId || edit.CanOutput)
        {
            return true;
        }
        // "continue" is the default choice, so closing the dialog any other way counts as
        // continuing to fix the draft and returns false.
        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.DraftOrError"],
            CadTexts.Format("DeskPlate.Card.NotReadyBody", action), "continue",
            CadTexts["Template.Host.ContinueFix"],
            new[]
            {
                ("revert",
                    edit.Committed is null
                        ? CadTexts["Template.Host.DiscardPreview"]
                        : CadTexts.Format("Template.Host.RevertAndContinue", edit.Committed.ResultVersion),
                    "danger")
            });
        if (choice != "revert")
        {
            return false;
        }
        // With nothing committed there is no earlier result to go back to: the editor is closed
        // and the action is still refused.
        if (edit.Committed is null)
        {
            CloseDeskPlate();
            return false;
        }
        // After reverting, the result follows the editor's new CanOutput. If the revert left no
        // editor open, the result is true.
        RevertDeskPlateToCommitted();
        return _deskEdit?.CanOutput ?? true;
    }

    /// <summary>
    /// Runs a card suite action: "delete", "detach", "copy-member", or, for any other value
    /// including "copy-suite", a whole-suite copy under the next free name. Session changes are
    /// followed by a full refresh of selection, tree, preview, card and dimensions.
    /// </summary>
    private async System.Threading.Tasks.Task RunDeskPlateSuiteActionAsync(
        string action, TorviNia.Core.Templates.CadPartSetTemplateInstance instance, System.Guid itemId)
    {
        // The preparing status is set before the readiness dialog, so it stays visible while the
        // user decides.
        SetCadDisplayStatus(DesktopDisplayMessage.Resource("Design.Status.TemplatePreparing"), false);
        // The desk plate library's mutation lock and version resolution (DeskPlateCopyPlanner) have no
        // counterpart in the session; its part-set calls re-resolve copied parameters themselves.
        if (!await EnsureDeskPlateReadyAsync(instance.InstanceId, CadTexts["DeskPlate.Card.Lifecycle"]))
        {
            // A refused readiness check ends the action with no session change and no refresh.
            return;
        }
        try
        {
            switch (action)
            {
            case "delete":
                // An editor open on this instance is closed before the part set is deleted or
                // detached, so the editor is not left pointing at a suite that has changed.
                if (_deskEdit?.InstanceId == instance.InstanceId) CloseDeskPlate();
                await _session.DeletePartSetAsync(instance.InstanceId);
                break;
            case "detach":
                if (_deskEdit?.InstanceId == instance.InstanceId) CloseDeskPlate();
                await _session.DetachPartSetAsync(instance.InstanceId);
                break;
            case "copy-member":
                // copy-member acts on the item id rather than the instance, copying only that
                // member as geometry.
                await _session.CopyPartSetMemberAsGeometryAsync(itemId);
                break;
            default:
                await _session.CopyPartSetAsync(instance.InstanceId, _session.NextPartSetName(instance.SuiteName));
                break;
            }
            // The selection is reset before the refreshes, so no stale selection points at items
            // that were deleted or replaced.
            ClearDesignItemSelection();
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            RefreshDeskPlateItemCard();
            RefreshViewportDimensions();
            // The completion status carries the local time, so repeated runs of the same action
            // can be told apart.
            SetCadDisplayStatus(DesktopDisplayMessage.Raw($"{CadTexts["Design.Status.TemplateCompleted"]} · {DateTime.Now:HH:mm:ss}"));
        }
        catch (InvalidOperationException exception)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Resource("DeskPlate.Card.LifecycleBlocked"), false);
            // The block is shown as a dialog with no confirm key, so only its cancel closes it.
            await DeskPlateDialog.AskAsync(CadTexts["DeskPlate.Card.LifecycleBlocked"],
                PartSetBlockText(exception.Message, "B-ACTION-BLOCKED"), "", "", []);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or InvalidDataException or JsonException or FormatException
            or OverflowException or ArgumentException or IndexOutOfRangeException
            or KeyNotFoundException)
        {
            // The other listed exception types become a generic failure status. Types not listed
            // leave the method, and so do exceptions thrown by the readiness check before the try.
            var message = Brinelor.Desktop.App.Services.DesktopErrorPresentation.CreateMessage(exception);
            SetCadDisplayStatus(Brinelor.Desktop.App.Services.DesktopDisplayMessage.Resource(
                "Cad.Status.OperationFailed", message));
        }
    }

    /// <summary>
    /// Part observation is offered outside assembly view, and only when the preview document holds
    /// at least one insert suite of either kind.
    /// </summary>
    public bool CanObserveParts => !AssemblyViewActive &&
        Brinelor.Desktop.Cad.CadDesignSession.LocatePartSets(_session.PreviewDocument)
            .Any(x => IsInsertSuite(x) || IsStorageLabelInsertSuite(x));
    /// <summary>
    /// Solo is offered while solo is already active, so the user can leave it, or when there is at
    /// least one solo target.
    /// </summary>
    public bool CanSoloSelection => !AssemblyViewActive && (IsSoloSelection || SoloTargets().Length > 0);
    /// <summary>
    /// Controls show when some observation option exists. In template observation they additionally
    /// need at least one template editor to be open.
    /// </summary>
    public bool HasViewportObservationControls =>
        (CanObserveParts || CanSoloSelection || HasDimensionTarget || HasTemplateAccents) &&
        (!IsTemplateObservation || _deskEdit is not null || _doorEdit is not null ||
            _labelEdit is not null || _boxEdit is not null || _trayEdit is not null ||
            _penEdit is not null || _lidEdit is not null || _standEdit is not null ||
            _clipEdit is not null || _windEdit is not null || _hphEdit is not null ||
            _sdhEdit is not null || _srkEdit is not null || _tbrEdit is not null ||
            _bgcEdit is not null || _lhkEdit is not null || _kplEdit is not null ||
            _emtEdit is not null || _nkrEdit is not null || _bmkEdit is not null ||
            _brhEdit is not null || _bshEdit is not null || _sclEdit is not null ||
            _nameplateEdit is not null);
    public string SoloButtonText => CadTexts[IsSoloSelection ? "Design.View.SoloExit" : "Design.View.Solo"];
    /// <summary>
    /// The names of soloed items are joined with the "、" separator. A null Items collection is
    /// treated as empty, giving an empty name list.
    /// </summary>
    public string SoloSelectionText => CadTexts.Format("Design.View.SoloNotice",
        string.Join("、", (_session.PreviewDocument.Items ?? Array.Empty<TorviNia.Core.Models.CadDesignItem>())
            .Where(i => _soloItemIds.Contains(i.Id)).Select(i => i.Name)));

    /// <summary>
    /// Members of a new part-set preview take priority as solo targets. The current selection is
    /// used only when there are no such members.
    /// </summary>
    private Guid[] SoloTargets()
    {
        var owned = NewPartSetPreviewMembers();
        return owned is { Count: > 0 } ? [.. owned] : _selectedDesignItemIds;
    }

    public string PartsObservationText => CadTexts["Design.View.PartsNotice"];
    /// <summary>
    /// The toggle is available in compact command mode, or whenever the tree is collapsed, so a
    /// collapsed tree can always be expanded again.
    /// </summary>
    public bool CanToggleObjectTree => IsNativeCommandsCompact || IsObjectTreeCollapsed;
    public string ObjectTreeToggleText => CadTexts[IsObjectTreeCollapsed ? "Design.View.ExpandTree" : "Design.View.CollapseTree"];
}
