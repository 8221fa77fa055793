/*
 * Hand-stamp dimension support and the thread-fit coupon workflow for the CAD editor view model.
 * It picks the viewport's dimension target, group and banner text from the edit session. Coupon
 * generation runs off the UI thread, then checks that the project and the source instance's input
 * fingerprint are unchanged before creating a coupon batch. Adopting a coupon opens or reuses the
 * hand-stamp edit for that source, waits until it is ready and writes the coupon level into
 * "hl.cr". The panel builder adds a generate action and one adopt action per coupon level, and
 * _hstCouponBusy keeps generation runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// When set, the banner takes its evaluation from here instead of _hstLastModel and can show
    /// the conflict text.
    /// </summary>
    private (HandStampEvaluation Evaluation, IReadOnlyDictionary<string, CadMeshData> Meshes, IReadOnlyDictionary<string, CadRigidPose>? Poses)? _hstDiagnostic;
    /// <summary>
    /// True while a generation runs; a second request in that time returns at once.
    /// </summary>
    private bool _hstCouponBusy;
    /// <summary>
    /// The "auto" group comes first, followed by six named hand-stamp groups, each paired with its
    /// text resource key.
    /// </summary>
    private static ViewportDimensionGroupOption[] HandStampDimensionGroups =>
        DimensionGroups("hand-stamp",
            ("auto", "Template.Dim.Group.AutoShort"),
            ("outline", "Design.HandStamp.Dim.Group.Outline"),
            ("face", "Design.HandStamp.Dim.Group.Face"),
            ("body", "Design.HandStamp.Dim.Group.Body"),
            ("content", "Design.HandStamp.Dim.Group.Content"),
            ("paper", "Design.HandStamp.Dim.Group.Paper"),
            ("output", "Design.HandStamp.Dim.Group.Output"));

    /// <summary>
    /// While editing, the target is the session's "body" item (null if it has none). Otherwise
    /// exactly one item must be selected and its part set must use the craft.hand-stamp template;
    /// no selection or two selections give null.
    /// </summary>
    private Guid? HandStampDimensionTarget()
    {
        if (_hstEdit != null) 
            return _hstItemIds.TryGetValue("body", out var itemId) ? itemId : null;
        if (_selectedDesignItemIds is not { Length: 1 } selected) return null;
        var selectedId = selected[0];
        return _session.FindPartSetByItem(selectedId, true)?.Instance.TemplateId ==
            "craft.hand-stamp"
            ? selectedId
            : null;
    }

    /// <summary>
    /// Outside an edit the auto group is "outline"; inside an edit it follows the last field group,
    /// which may be null.
    /// </summary>
    private string? HandStampAutoGroup => _hstEdit == null
        ? "outline"
        : _hstLastFieldGroup;

    /// <summary>
    /// The checks run in priority order: geometry warning, awaiting, a usable current result (no
    /// banner), conflict, committed or preview when not building, and finally building.
    /// </summary>
    private string? HandStampDimensionBanner()
    {
        if (_hstEdit is not { } edit) return null;
        var evaluation = _hstDiagnostic?.Evaluation ?? _hstLastModel;
        if (HandStampViewportWarning(evaluation) is { } geometryWarning)
            return geometryWarning;
        if (_hstAwait != null) return CadTexts["Design.HandStamp.Dim.Banner.Await"];
        if (edit.CanUseCurrentResult) return null;
        if (_hstDiagnostic != null) return CadTexts["Design.HandStamp.Dim.Banner.Conflict"];
        if (edit.State != TemplateEditState.Building)
        {
            var committed = edit.Committed;
            // With no committed result, the preview banner appears only if _hstResult exists;
            // otherwise the committed text shows its ResultVersion.
            return committed == null
                ? _hstResult == null ? null : CadTexts["Design.HandStamp.Dim.Banner.Preview"]
                : CadTexts.Format("Design.HandStamp.Dim.Banner.Committed", committed.ResultVersion);
        }
        return CadTexts["Design.HandStamp.Dim.Banner.Building"];
    }

    private async Task GenerateHandStampCouponsAsync(CadPartSetTemplateInstance source)
    {
        // The busy check comes before every other check, so a repeat click gives no status
        // message.
        if (_hstCouponBusy) return;
        if (!HandStampCouponOffered(source))
        {
            HandStampCouponStatus(source.InstanceId,
                "Design.HandStamp.CouponCard.NeedSplit");
            return;
        }
        var bad = HandStampCurrentProblemText(source);
        if (bad != null)
        {
            HandStampCouponRawStatus(source.InstanceId, bad);
            return;
        }
        _hstCouponBusy = true;
        // The owner is captured before the await so a result arriving after a project switch can
        // be dropped.
        var owner = CadProjectOwner;
        try
        {
            var generator = new HandStampCouponGenerator(DeskPlateKernel);
            // The generator runs on the thread pool with no cancellation token, so it always runs
            // to the end.
            var generated = await Task.Run(() =>
                generator.Generate(CancellationToken.None));
            // On a project switch the result is discarded silently; the finally block still clears
            // the busy flag.
            if (owner != CadProjectOwner) return;
            var current = _session.PartSets
                .FirstOrDefault(x =>
                    x.Instance.InstanceId == source.InstanceId)?.Instance;
            // The part set may have been edited or removed during generation; coupons are made
            // only if the instance is unchanged.
            if (current == null || current.InputFingerprint !=
                source.InputFingerprint)
            {
                HandStampCouponStatus(source.InstanceId,
                    "Design.HandStamp.Coupon.SourceChanged");
                return;
            }
            // A coupon with no Level is named as a stud; a ring name is built from the level text
            // and the notch count.
            var pieces = generated.Select(c =>
                (c.Piece,
                    c.Level == null
                        ? CadTexts["Design.HandStamp.Coupon.Piece.stud"]
                        : CadTexts.Format(
                            "Design.HandStamp.Coupon.RingName",
                            CadTexts["Design.HandStamp.Coupon.Piece.ring"],
                            HandStampCouponLevelText(c.Level.Value),
                            c.Notches),
                    c.Mesh, c.PrintDirection, c.FitValues)).ToArray();
            // The batch is tied to the current instance found after generation, not to the
            // snapshot that was passed in.
            await _session.CreateFitCouponBatchAsync(current,
                HandStampTemplateDefinition.ThreadCoupon.FitFingerprint, pieces, default);
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
            HandStampCouponStatus(current.InstanceId,
                "Design.HandStamp.Coupon.Generated", pieces.Length,
                current.SuiteName, current.ResultVersion);
            if (_hstEdit?.InstanceId == current.InstanceId)
                RefreshHandStampPanel();
            RefreshDeskPlateItemCard();
        }
        catch (PartSetBlockedException ex) when (ex.Code == "B-NOT-READY")
        {
            // The not-ready block code maps to its own resource; any other block code falls
            // through to the generic block text below.
            HandStampCouponStatus(source.InstanceId,
                "Design.HandStamp.Coupon.NotReady");
        }
        catch (PartSetBlockedException ex)
        {
            HandStampCouponRawStatus(source.InstanceId,
                PartSetBlockText(ex.Message, ex.Code));
        }
        catch (HandStampGenerationException ex)
        {
            HandStampCouponRawStatus(source.InstanceId,
                HandStampIssueTextOf(ex.Code, ex.Message));
        }
        finally
        {
            _hstCouponBusy = false;
        }
    }

    public async Task AdoptHandStampCouponAsync(Guid couponItemId)
    {
        // A missing item or an item without auxiliary data falls through the template check below
        // and returns silently.
        var coupon = _session.Document.Items?.FirstOrDefault(i =>
            i.Id == couponItemId)?.Auxiliary;
        if (coupon?.SourceTemplateId != "craft.hand-stamp") return;
        var (couponSuite, source) = HandStampCouponSource(coupon);
        var couponLevel = HandStampCouponLevel(coupon);
        // The block key is checked before the null checks, so its message still shows when the
        // source or level cannot be resolved.
        var block = HandStampCouponAdoptBlockKey(couponSuite, couponLevel);
        if (block != null)
        {
            HandStampCouponStatus(coupon.SourceInstanceId, block);
            return;
        }
        if (source == null || couponLevel is not { } level)
            return;
        var bad = HandStampCurrentProblemText(source);
        if (bad != null)
        {
            HandStampCouponRawStatus(source.InstanceId, bad);
            return;
        }
        try
        {
            var levelText = HandStampCouponLevelText(level);
            // If a different instance, or none, is being edited, the stored parameters are
            // compared first, so no editor is opened for a change that would do nothing.
            var onlySource = _hstEdit?.InstanceId == source.InstanceId;
            if (!onlySource && HandStampCouponSameLevel(source.Parameters, level))
            {
                HandStampCouponStatus(source.InstanceId,
                    "Design.HandStamp.CouponCard.AdoptSame", levelText);
                return;
            }
            if (!onlySource) await EditHandStampAsync(source, "body");
            // If opening the editor did not switch to this source, adoption stops.
            if (_hstEdit?.InstanceId != source.InstanceId) return;
            var reason = CadTexts.Format(
                "Design.HandStamp.CouponCard.Adopt", levelText);
            if (!await EnsureHandStampReadyAsync(source.InstanceId, reason))
                return;
            // Everything is checked again after the awaits, because the session or panel may have
            // changed in the meantime.
            if (_hstEdit is not { } session
                || session.InstanceId != source.InstanceId
                || _hstPanel is not { } panel) return;
            var values = HandStampValues();
            // Coupons apply only to the joined form; otherwise the panel asks for a split.
            if (!HandStampTemplateDefinition.IsJoined(values))
            {
                panel.SetStatusResource(
                    "Design.HandStamp.CouponCard.NeedSplit");
                return;
            }
            // This compares the live editor values, which can differ from the stored parameters
            // checked earlier.
            if (HandStampCouponSameLevel(values, level))
            {
                panel.SetStatusResource(
                    "Design.HandStamp.CouponCard.AdoptSame", levelText);
                return;
            }
            // The previous level is read before it is overwritten, so the note can show both the
            // old and the new level.
            var was = HandStampCouponLevelText(
                HandStampParameterResolver.N(values, "hl.cr"));
            // Only "hl.cr" is set; every other parameter keeps its value.
            SetHandStampValues(
                new Dictionary<string, TemplateParameterValue>(
                    StringComparer.Ordinal)
                {
                    ["hl.cr"] = new TemplateNumberValue(level)
                });
            panel.RefreshResolution();
            // The note is a delegate, so its text is formatted when it is displayed.
            _hstNote = () => CadTexts.Format(
                "Design.HandStamp.Host.CouponAdopted", levelText, was);
            HandStampStepChanged("adopt", values);
        }
        catch (PartSetBlockedException ex)
        {
            HandStampCouponRawStatus(source.InstanceId,
                PartSetBlockText(ex.Message, ex.Code));
        }
    }

    private void AddHandStampCouponPanel(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        List<DeskPlateLine> lines, List<DeskPlateNotice> notes,
        List<DeskPlateAction> actions)
    {
        if (_hstEdit is not { } session) return;
        var committed = session.Committed;
        // Generation is offered only with a committed result that can be output, with no output
        // pending, in an editable document, with the coupon offer allowed and a ready identity.
        var offered = session.CanOutput && !HandStampOutputPending &&
            CanModifyFormalDocument && committed != null &&
            HandStampCouponOffered(committed) &&
            HandStampIdentityOf(committed).Ready;
        // The reason falls back to the not-ready text when there is no committed result or no
        // current problem.
        var reason = (committed == null
            ? null
            : HandStampCurrentProblemText(committed)) ??
                CadTexts["Design.HandStamp.Coupon.NotReady"];
        var coupons = HandStampCouponItems(session.InstanceId);
        lines.Add(new DeskPlateLine(
            CadTexts["Design.HandStamp.Coupon.Plan"],
            CadTexts.Format("Design.HandStamp.Coupon.PlanValue",
                string.Join(
                    CadTexts["Design.HandStamp.Coupon.LevelSeparator"],
                    HandStampTemplateDefinition.ThreadCoupon.Levels.Select(
                        HandStampCouponLevelText)),
                coupons.Count),
            "Design.HandStamp.Coupon.Plan"));
        notes.Add(new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["Design.HandStamp.Coupon.Rule"],
            "Design.HandStamp.Coupon.Rule"));
        // The null-forgiving operator holds because offered is true only when committed is
        // non-null.
        actions.Add(new DeskPlateAction(
            CadTexts["Design.HandStamp.Card.Coupon"],
            offered ? new AsyncRelayCommand(() =>
                GenerateHandStampCouponsAsync(committed!)) : null,
            "Design.HandStamp.Coupon.Generate", "ghost", reason));
        // After Reverse, DistinctBy keeps the last coupon per level, and the rows are then sorted
        // by level. For example, items A(2), B(3), C(2) become C, B, A, then C(2), B(3).
        foreach (var row in coupons
            .Where(r => r.Coupon.SourceInstanceId == session.InstanceId)
            .Reverse().DistinctBy(r => HandStampCouponLevel(r.Coupon))
            .OrderBy(r => HandStampCouponLevel(r.Coupon)))
        {
            var item = row.Item;
            var level = HandStampCouponLevel(row.Coupon)!.Value;
            var same = HandStampCouponSameLevel(values, level);
            // An adopt action for the level already set gets no command and shows the AdoptSame
            // text. Its id uses the first eight hex digits of the item id.
            actions.Add(new DeskPlateAction(
                CadTexts.Format("Design.HandStamp.CouponCard.Adopt",
                    HandStampCouponLevelText(level)),
                offered && !same
                    ? new AsyncRelayCommand(() =>
                        AdoptHandStampCouponAsync(item.Id)) : null,
                "Design.HandStamp.Coupon.Adopt." +
                    item.Id.ToString("N")[..8],
                "ghost", same ? CadTexts.Format(
                    "Design.HandStamp.CouponCard.AdoptSame",
                    HandStampCouponLevelText(level)) : reason));
        }
    }
}
