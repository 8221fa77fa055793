/*
 * Decides whether the items selected for output may be produced while template drafts are open,
 * and refuses by throwing rather than by returning a result. The shared feature-draft check runs
 * first. Then each template editor field is tested in a fixed order, followed for many templates
 * by identity, frozen, scope or gate checks. The first check that finds any blocked item throws a
 * TemplateOutputBlockedException carrying short and long messages, so later checks never run. The
 * editor fields, their item-id fields and dictionaries, and the session's part sets and document
 * are shared state that this method only reads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using TorviNia.AiClient;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Core;
using TorviNia.Core.Models;
using Microsoft.Win32;
using TorviNia.Core.Printing;
using TorviNia.Core.Procedural;
using TorviNia.Importing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Signals refusal only by throwing. The exception is a TemplateOutputBlockedException, or an
    /// InvalidOperationException in the two nameplate cases near the end. Normal return means every
    /// check passed. Because each check throws on its own, the order of the checks sets which
    /// template's message the user sees when several drafts block the same selection. An empty
    /// selection passes every editor check that filters by selected, but the identity, frozen,
    /// scope and gate helpers and the nameplate lookups still run with it.
    /// </summary>
    private void EnsureSelectedTemplateDraftAllowed(IReadOnlySet<Guid> selected)
    {
        // Runs before any template check, so a feature-draft refusal takes precedence over every
        // template message below.
        EnsureSelectedFeatureDraftAllowed(selected);
        // A desk plate draft blocks output only while its editor exists and reports CanOutput as
        // false. A null editor or a draft that can output skips this block entirely.
        if (_deskEdit is not null && !_deskEdit.CanOutput)
        {
            // When _deskResult is null, the null-conditional yields null and the ?? falls back to
            // the values of _deskItemIds. Otherwise the item ids of the result's outputs are used
            // and the dictionary is ignored.
            var sourceItems = (_deskResult?.Outputs.Select(output => output.ItemId)
                               ?? _deskItemIds.Values)
                .ToHashSet();
            // Looks up the part set whose instance matches the draft's instance id. If none
            // exists, the ?? supplies an empty array, so only the items from the previous step are
            // considered.
            var result = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == _deskEdit.InstanceId)?.Instance
                .Outputs.Select(output => output.ItemId) ?? Array.Empty<Guid>();
            // Merging both sources into one HashSet removes ids that appear in both, so an item is
            // tested once.
            var outputItems = sourceItems.Concat(result).ToHashSet();
            if (outputItems.Overlaps(selected))
            {
                // Only one block is reported even if several desk items are selected. For example,
                // with output items {A, B} and a selection of {B, C}, only B overlaps, so itemId
                // is B and C is never mentioned.
                var itemId = outputItems.First(selected.Contains);
                // Both the short text (formatted with the item's display name) and the long text
                // pass through WithTemplateOutputIssues with the desk panel, so the panel's
                // current issues are attached to each message.
                throw new TemplateOutputBlockedException(new[]
                {
                    new TemplateOutputBlock(
                        itemId,
                        WithTemplateOutputIssues(CadTexts.Format(
                            "DeskPlate.Output.BlockShort",
                            OutputItemName(itemId)), _deskPanel),
                        WithTemplateOutputIssues(
                            CadTexts["DeskPlate.Output.BlockLong"], _deskPanel))
                });
            }
        }

        // The door sign check follows the same pattern as the desk plate but reports a single item
        // without building a set first.
        if (_doorEdit is not null && !_doorEdit.CanOutput)
        {
            var result = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == _doorEdit.InstanceId)?.Instance
                .Outputs.Select(output => output.ItemId) ?? Array.Empty<Guid>();
            // The instance outputs are checked first and _doorItemId last, and the first selected
            // id wins. FirstOrDefault returns Guid.Empty when nothing matches, which is the value
            // tested next.
            var doorItem = result.Append(_doorItemId)
                .FirstOrDefault(selected.Contains);
            if (doorItem != Guid.Empty)
            {
                throw new TemplateOutputBlockedException(new[]
                {
                    new TemplateOutputBlock(
                        doorItem,
                        WithTemplateOutputIssues(CadTexts.Format(
                            "DoorSign.Output.BlockShort", OutputItemName(doorItem)), _doorPanel),
                        WithTemplateOutputIssues(
                            CadTexts["DoorSign.Output.BlockLong"], _doorPanel))
                });
            }
        }

        if (_labelEdit is not null && !_labelEdit.CanOutput)
        {
            // Every selected id is passed to StorageLabelOutputBlock. OfType drops the null
            // results, so blocked holds one entry per selected item the helper refuses, and all of
            // them travel in one exception.
            var blocked = selected.Select(StorageLabelOutputBlock).OfType<TemplateOutputBlock>()
                .ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_boxEdit is not null && !_boxEdit.CanOutput)
        {
            // The Where keeps only ids already in selected. An appended _boxItemId survives only
            // when it was selected, and Distinct then removes its duplicate, so each selected id
            // is checked once.
            var ids = selected.Append(_boxItemId).Distinct()
                .Where(selected.Contains);
            var blocked = ids.Select(StorageBoxOutputBlock).OfType<TemplateOutputBlock>()
                .ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_trayEdit is not null && !_trayEdit.CanOutput)
        {
            // Tray ids are built in the same way as the box ids, so each selected id reaches
            // DeskTrayOutputBlock once.
            var ids = selected.Append(_trayItemId).Distinct()
                .Where(selected.Contains);
            var blocked = ids.Select(DeskTrayOutputBlock).OfType<TemplateOutputBlock>()
                .ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_penEdit is not null && !_penEdit.CanOutput)
        {
            // Pen holder ids follow the same rule: only selected ids, each once.
            var ids = selected.Append(_penItemId).Distinct()
                .Where(selected.Contains);
            var blocked = ids.Select(PenHolderOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_lidEdit is not null && !_lidEdit.CanOutput)
        {
            // Only selected ids that occur among the values of _lidItemIds are checked. Other
            // selected items never reach LiddedBoxOutputBlock.
            var blocked = selected.Where(_lidItemIds.ContainsValue)
                .Select(LiddedBoxOutputBlock).OfType<TemplateOutputBlock>()
                .ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_standEdit is not null && !_standEdit.CanOutput)
        {
            // The formal stand is the part set instance with the draft's instance id, and it is
            // null when there is none.
            var formalStand = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == _standEdit.InstanceId)?.Instance;
            // An id qualifies if it is a value of _standItemIds or an output of the formal stand.
            // The == true comparison makes a null formal stand count as no match instead of
            // failing.
            var blocked = selected.Where(id =>
                    _standItemIds.ContainsValue(id) || formalStand?.Outputs.Any(o => o.ItemId == id) == true)
                .Select(DeviceStandOutputBlock).OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_clipEdit is not null && !_clipEdit.CanOutput)
        {
            // No pre-filter is applied here. Every selected id goes to CableOrganizerOutputBlock,
            // which decides on its own whether the id belongs to this draft.
            var blocked = selected.Select(CableOrganizerOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_windEdit is not null && !_windEdit.CanOutput)
        {
            var blocked = selected.Select(CableWinderOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_hphEdit is not null && !_hphEdit.CanOutput)
        {
            // The headphone stand uses the same two-source match as the device stand: the
            // dictionary values or the outputs of the formal instance.
            var formalHeadphone = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == _hphEdit.InstanceId)?.Instance;
            var blocked = selected.Where(id =>
                    _hphItemIds.ContainsValue(id) || formalHeadphone?.Outputs.Any(o => o.ItemId == id) == true)
                .Select(HeadphoneStandOutputBlock).OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_sdhEdit is not null && !_sdhEdit.CanOutput)
        {
            var formalSoap = _session.PartSets
                .FirstOrDefault(x => x.Instance.InstanceId == _sdhEdit.InstanceId)?.Instance;
            // The soap dish uses the same two-source match, with _sdhItemIds and the matching part
            // set instance.
            var blocked = selected.Where(id =>
                    _sdhItemIds.ContainsValue(id) || formalSoap?.Outputs.Any(o => o.ItemId == id) == true)
                .Select(SoapDishOutputBlock).OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_srkEdit is not null && !_srkEdit.CanOutput)
        {
            // This check and the following per-template ones for racks, clips, hooks and pulls
            // pass every selected id to their helper, whose null results are discarded by OfType.
            var blocked = selected.Select(SpongeRackOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_tbrEdit is not null && !_tbrEdit.CanOutput)
        {
            var blocked = selected.Select(ToothbrushRackOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_bgcEdit is not null && !_bgcEdit.CanOutput)
        {
            var blocked = selected.Select(BagClipOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_lhkEdit is not null && !_lhkEdit.CanOutput)
        {
            var blocked = selected.Select(LightHookOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_kplEdit is not null && !_kplEdit.CanOutput)
        {
            var blocked = selected.Select(KnobPullOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        if (_tcapEdit is not null && !_tcapEdit.CanOutput)
        {
            var blocked = selected.Select(TubeCapOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        // The identity check runs whether or not a tube cap editor exists. A null result or an
        // empty list both count as passing, and only a non-empty list throws.
        var tubeCapIdentityBlocked = TubeCapIdentityOutputBlocks(selected);
        if (tubeCapIdentityBlocked is not null && tubeCapIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(tubeCapIdentityBlocked.ToArray());
        }
        if (_shwEdit is not null && !_shwEdit.CanOutput)
        {
            var blocked = selected.Select(ShimWedgeOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        // Shim wedge identity is checked with the same null-or-empty rule, after the shim wedge
        // editor check.
        var shimWedgeIdentityBlocked = ShimWedgeIdentityOutputBlocks(selected);
        if (shimWedgeIdentityBlocked is not null && shimWedgeIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(shimWedgeIdentityBlocked.ToArray());
        }
        if (_pltEdit is not null && !_pltEdit.CanOutput)
        {
            var blocked = selected.Select(PlantLabelOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        // From plant labels onward, each template has three checks in this order: the editor's
        // CanOutput, its identity blocks and its frozen blocks. The identity refusal is therefore
        // reported before the frozen one.
        var plantLabelIdentityBlocked = PlantLabelIdentityOutputBlocks(selected);
        if (plantLabelIdentityBlocked is not null && plantLabelIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(plantLabelIdentityBlocked.ToArray());
        }
        // A frozen-output refusal is only reached when the editor and identity checks for plant
        // labels found nothing.
        var plantLabelFrozenBlocked = PlantLabelFrozenOutputBlocks(selected);
        if (plantLabelFrozenBlocked is not null && plantLabelFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(plantLabelFrozenBlocked.ToArray());
        }
        if (_plnEdit is not null && !_plnEdit.CanOutput)
        {
            var blocked = selected.Select(PlanterOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        // Planters follow the same editor, identity and frozen sequence.
        var planterIdentityBlocked = PlanterIdentityOutputBlocks(selected);
        if (planterIdentityBlocked is not null && planterIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(planterIdentityBlocked.ToArray());
        }
        var planterFrozenBlocked = PlanterFrozenOutputBlocks(selected);
        if (planterFrozenBlocked is not null && planterFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(planterFrozenBlocked.ToArray());
        }
        if (_pclEdit is not null && !_pclEdit.CanOutput)
        {
            var blocked = selected.Select(PlantClipOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        // Plant clips follow the same sequence.
        var plantClipIdentityBlocked = PlantClipIdentityOutputBlocks(selected);
        if (plantClipIdentityBlocked is not null && plantClipIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(plantClipIdentityBlocked.ToArray());
        }
        var plantClipFrozenBlocked = PlantClipFrozenOutputBlocks(selected);
        if (plantClipFrozenBlocked is not null && plantClipFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(plantClipFrozenBlocked.ToArray());
        }
        if (_ffgEdit is not null && !_ffgEdit.CanOutput)
        {
            var blocked = selected.Select(FlowerFrogOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        // Flower frogs follow the same sequence.
        var flowerFrogIdentityBlocked = FlowerFrogIdentityOutputBlocks(selected);
        if (flowerFrogIdentityBlocked is not null && flowerFrogIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(flowerFrogIdentityBlocked.ToArray());
        }
        var flowerFrogFrozenBlocked = FlowerFrogFrozenOutputBlocks(selected);
        if (flowerFrogFrozenBlocked is not null && flowerFrogFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(flowerFrogFrozenBlocked.ToArray());
        }
        if (_pfrEdit is not null && !_pfrEdit.CanOutput)
        {
            var blocked = selected.Select(PictureFrameOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        // Picture frames follow the same sequence.
        var pictureFrameIdentityBlocked = PictureFrameIdentityOutputBlocks(selected);
        if (pictureFrameIdentityBlocked is not null && pictureFrameIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(pictureFrameIdentityBlocked.ToArray());
        }
        var pictureFrameFrozenBlocked = PictureFrameFrozenOutputBlocks(selected);
        if (pictureFrameFrozenBlocked is not null && pictureFrameFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(pictureFrameFrozenBlocked.ToArray());
        }
        if (_hpdEdit is not null && !_hpdEdit.CanOutput)
        {
            var blocked = selected.Select(HolidayPendantOutputBlock).OfType<TemplateOutputBlock>()
                .ToArray();
            // The single-line if statements here behave the same as the braced forms used
            // elsewhere: they throw only when blocked is non-empty.
            if (blocked.Length > 0) throw new TemplateOutputBlockedException(blocked);
        }
        var holidayPendantIdentityBlocked = HolidayPendantIdentityOutputBlocks(selected);
        // Holiday pendant identity and frozen checks use the same null-or-empty rule without
        // braces.
        if (holidayPendantIdentityBlocked is not null && holidayPendantIdentityBlocked.Count > 0)
            throw new TemplateOutputBlockedException(holidayPendantIdentityBlocked.ToArray());
        var holidayPendantFrozenBlocked = HolidayPendantFrozenOutputBlocks(selected);
        if (holidayPendantFrozenBlocked is not null && holidayPendantFrozenBlocked.Count > 0)
            throw new TemplateOutputBlockedException(holidayPendantFrozenBlocked.ToArray());
        if (_pcoEdit is not null && !_pcoEdit.CanOutput)
        {
            var blocked = selected.Select(PatternCoasterOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        // Pattern coasters follow the editor, identity and frozen sequence.
        var patternCoasterIdentityBlocked = PatternCoasterIdentityOutputBlocks(selected);
        if (patternCoasterIdentityBlocked is not null && patternCoasterIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(patternCoasterIdentityBlocked.ToArray());
        }
        var patternCoasterFrozenBlocked = PatternCoasterFrozenOutputBlocks(selected);
        if (patternCoasterFrozenBlocked is not null && patternCoasterFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(patternCoasterFrozenBlocked.ToArray());
        }
        // From the photo plaque onward, a pending-output flag also triggers the editor check. Even
        // when CanOutput is true, a true PhotoPlaqueOutputPending sends every selected id through
        // PhotoPlaqueOutputBlock.
        if (_plqEdit is not null && (!_plqEdit.CanOutput || PhotoPlaqueOutputPending))
        {
            var blocked = selected.Select(PhotoPlaqueOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var photoPlaqueIdentityBlocked = PhotoPlaqueIdentityOutputBlocks(selected);
        if (photoPlaqueIdentityBlocked is not null && photoPlaqueIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(photoPlaqueIdentityBlocked.ToArray());
        }
        var photoPlaqueFrozenBlocked = PhotoPlaqueFrozenOutputBlocks(selected);
        if (photoPlaqueFrozenBlocked is not null && photoPlaqueFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(photoPlaqueFrozenBlocked.ToArray());
        }
        // The cookie cutter check also fires while CookieCutterOutputPending is true.
        if (_ccsEdit is not null && (!_ccsEdit.CanOutput || CookieCutterOutputPending))
        {
            var blocked = selected.Select(CookieCutterOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var cookieCutterIdentityBlocked = CookieCutterIdentityOutputBlocks(selected);
        if (cookieCutterIdentityBlocked is not null && cookieCutterIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(cookieCutterIdentityBlocked.ToArray());
        }
        var cookieCutterFrozenBlocked = CookieCutterFrozenOutputBlocks(selected);
        if (cookieCutterFrozenBlocked is not null && cookieCutterFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(cookieCutterFrozenBlocked.ToArray());
        }
        // The hand stamp check also fires while HandStampOutputPending is true.
        if (_hstEdit is not null && (!_hstEdit.CanOutput || HandStampOutputPending))
        {
            var blocked = selected.Select(HandStampOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var handStampIdentityBlocked = HandStampIdentityOutputBlocks(selected);
        if (handStampIdentityBlocked is not null && handStampIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(handStampIdentityBlocked.ToArray());
        }
        var handStampFrozenBlocked = HandStampFrozenOutputBlocks(selected);
        if (handStampFrozenBlocked is not null && handStampFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(handStampFrozenBlocked.ToArray());
        }
        // The stencil check also fires while StencilOutputPending is true.
        if (_stcEdit is not null && (!_stcEdit.CanOutput || StencilOutputPending))
        {
            var blocked = selected.Select(StencilOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var stencilIdentityBlocked = StencilIdentityOutputBlocks(selected);
        if (stencilIdentityBlocked is not null && stencilIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(stencilIdentityBlocked.ToArray());
        }
        var stencilFrozenBlocked = StencilFrozenOutputBlocks(selected);
        if (stencilFrozenBlocked is not null && stencilFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(stencilFrozenBlocked.ToArray());
        }
        // The emboss tool check also fires while EmbossToolOutputPending is true.
        if (_emtEdit is not null && (!_emtEdit.CanOutput || EmbossToolOutputPending))
        {
            var blocked = selected.Select(EmbossToolOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var embossToolIdentityBlocked = EmbossToolIdentityOutputBlocks(selected);
        if (embossToolIdentityBlocked is not null && embossToolIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(embossToolIdentityBlocked.ToArray());
        }
        var embossToolFrozenBlocked = EmbossToolFrozenOutputBlocks(selected);
        if (embossToolFrozenBlocked is not null && embossToolFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(embossToolFrozenBlocked.ToArray());
        }
        // The napkin ring check also fires while NapkinRingOutputPending is true.
        if (_nkrEdit is not null && (!_nkrEdit.CanOutput || NapkinRingOutputPending))
        {
            var blocked = selected.Select(NapkinRingOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var napkinRingIdentityBlocked = NapkinRingIdentityOutputBlocks(selected);
        if (napkinRingIdentityBlocked is not null && napkinRingIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(napkinRingIdentityBlocked.ToArray());
        }
        var napkinRingFrozenBlocked = NapkinRingFrozenOutputBlocks(selected);
        if (napkinRingFrozenBlocked is not null && napkinRingFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(napkinRingFrozenBlocked.ToArray());
        }
        // The bookmark check also fires while BookmarkOutputPending is true.
        if (_bmkEdit is not null && (!_bmkEdit.CanOutput || BookmarkOutputPending))
        {
            var blocked = selected.Select(BookmarkOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var bookmarkIdentityBlocked = BookmarkIdentityOutputBlocks(selected);
        if (bookmarkIdentityBlocked is not null && bookmarkIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(bookmarkIdentityBlocked.ToArray());
        }
        var bookmarkFrozenBlocked = BookmarkFrozenOutputBlocks(selected);
        if (bookmarkFrozenBlocked is not null && bookmarkFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(bookmarkFrozenBlocked.ToArray());
        }
        // The bearing housing returns to the plain CanOutput test, with no pending flag.
        if (_brhEdit is not null && !_brhEdit.CanOutput)
        {
            var blocked = selected.Select(BearingHousingOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var bearingIdentityBlocked = BearingHousingIdentityOutputBlocks(selected);
        if (bearingIdentityBlocked is not null && bearingIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(bearingIdentityBlocked.ToArray());
        }
        var bearingFrozenBlocked = BearingHousingFrozenOutputBlocks(selected);
        if (bearingFrozenBlocked is not null && bearingFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(bearingFrozenBlocked.ToArray());
        }
        // The bushing check is a plain CanOutput test, and its identity and frozen checks follow
        // it.
        if (_bshEdit is not null && !_bshEdit.CanOutput)
        {
            var blocked = selected.Select(BushingOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var bushingIdentityBlocked = BushingIdentityOutputBlocks(selected);
        if (bushingIdentityBlocked is not null && bushingIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(bushingIdentityBlocked.ToArray());
        }
        var bushingFrozenBlocked = BushingFrozenOutputBlocks(selected);
        if (bushingFrozenBlocked is not null && bushingFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(bushingFrozenBlocked.ToArray());
        }
        // The gate helper gets the selection and a flag that is true only when ItemOutputUse is
        // Manufacturing. Its decision can therefore differ between manufacturing and other output
        // uses for the same selection.
        var bushingGateBlocked = BushingOutputGateBlocks(
            selected,
            ItemOutputUse == DesktopItemOutputUse.Manufacturing);
        if (bushingGateBlocked is not null && bushingGateBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(bushingGateBlocked.ToArray());
        }
        if (_sclEdit is not null && !_sclEdit.CanOutput)
        {
            var blocked = selected.Select(SplitCollarOutputBlock)
                .OfType<TemplateOutputBlock>().ToArray();
            if (blocked.Length > 0)
            {
                throw new TemplateOutputBlockedException(blocked);
            }
        }
        var splitCollarIdentityBlocked = SplitCollarIdentityOutputBlocks(selected);
        if (splitCollarIdentityBlocked is not null && splitCollarIdentityBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(splitCollarIdentityBlocked.ToArray());
        }
        var splitCollarFrozenBlocked = SplitCollarFrozenOutputBlocks(selected);
        if (splitCollarFrozenBlocked is not null && splitCollarFrozenBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(splitCollarFrozenBlocked.ToArray());
        }
        // Split collars add a scope check after the frozen check. It runs before the manufacturing
        // gate and uses the same null-or-empty rule.
        var splitCollarScopeBlocked = SplitCollarFrozenScopeBlocks(selected);
        if (splitCollarScopeBlocked is not null && splitCollarScopeBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(splitCollarScopeBlocked.ToArray());
        }
        // The split collar gate receives the same manufacturing flag as the bushing gate.
        var splitCollarGateBlocked = SplitCollarOutputGateBlocks(
            selected,
            ItemOutputUse == DesktopItemOutputUse.Manufacturing);
        if (splitCollarGateBlocked is not null && splitCollarGateBlocked.Count > 0)
        {
            throw new TemplateOutputBlockedException(splitCollarGateBlocked.ToArray());
        }
        // The nameplate draft is checked last. Returning here means every earlier check already
        // passed, and the method finishes with no exception.
        var edit = _nameplateEdit;
        if (edit is null || edit.CanOutput)
        {
            return;
        }
        // Searches the document's procedural program for the node whose template instance id
        // equals the draft's. A null Procedural gives a null primary. SingleOrDefault throws if
        // more than one node matches.
        var primary = _session.Document.Procedural?.Program.Nodes
            .SingleOrDefault(x => x.Template?.InstanceId == edit.InstanceId);
        if (primary is null)
        {
            // With no bound node the method refuses with InvalidOperationException instead of a
            // block. This happens even when the nameplate's item is not in the selection.
            throw new InvalidOperationException(
                "当前模板草稿尚未绑定可证明独立的物品，完成或取消后再输出。");
        }

        // The ! is justified because primary was found in this same Procedural program. The key
        // combines the program id, the node id and a name made of template_ followed by the node
        // id.
        var objectId = CadProceduralGraph.ObjectId(
            _session.Document.Procedural!.Program.Id,
            primary.Id,
            $"template_{primary.Id}");
        // The result is null either when no document object has that id or when the object has no
        // ItemId. Both cases lead to the refusal below.
        var item = _session.Document.Objects.SingleOrDefault(x => x.Id == objectId)?.ItemId;
        if (item is null)
        {
            throw new InvalidOperationException("所选物品的模板草稿尚未完成，不能输出旧结果。");
        }
        // The nameplate only produces a block when its item is among the selected ids. Otherwise
        // the method falls through and returns, allowing the output.
        if (selected.Contains(item.Value))
        {
            throw new TemplateOutputBlockedException(new[]
            {
                new TemplateOutputBlock(
                    item.Value,
                    WithTemplateOutputIssues(
                        CadTexts.Format("Nameplate.Ui.OutputBlocked.Summary",
                            OutputItemName(item.Value)), _nameplatePanel),
                    WithTemplateOutputIssues(
                        CadTexts["Nameplate.Ui.OutputBlocked.Detail"],
                        _nameplatePanel))
            });
        }
    }
}
