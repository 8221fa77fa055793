/*
 * Supplies the 2D hand-stamp editor's trace-image overlay, its item projections and status line,
 * and the cards and status messages for coupons generated from a hand-stamp instance. The trace
 * path runs from the template parameters in RefreshHandStamp2DTrace to HandStamp2DTraceImage,
 * which keeps one decoded bitmap in _hs2dTrace keyed by resource id. For coupons,
 * HandStampCouponSource sorts each coupon into "deleted", "spec", "unjoined" or "same". The state
 * text, adopt blocking and card actions are all derived from that state. Coupon messages go to the
 * open hand-stamp panel when it edits the same instance, and otherwise to the global CAD status.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.PhotoPlaque;
using Brinelor.Desktop.Localization;
using SkiaSharp;
using System.Globalization;
using System.Text.Json;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Takes the larger view dimension, with 70 standing in for a missing view, and raises it to at
    /// least 40 before scaling by 1.15. For example, 100×60 gives 115, no view gives 80.5, and
    /// 20×30 gives 46.
    /// </summary>
    private static double HandStamp2DSpan(HandStamp2DSession s)
        => Math.Max(40, Math.Max(s.View?.Width ?? 70, s.View?.Height ?? 70)) * 1.15;
    /// <summary>
    /// Returns the same list when every point is finite, so nothing is allocated; otherwise it
    /// copies only the points whose X and Y are both finite.
    /// </summary>
    private static IReadOnlyList<CookieCutterPoint> HandStamp2DFinite(IReadOnlyList<CookieCutterPoint> ring)
        => ring.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)) ? ring : [.. ring.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y))];
    /// <summary>
    /// Converts one item into drawing data: each path is cleaned of non-finite points and then
    /// mapped through the inner transform, and the item's id, selection, draw-namespace and
    /// even-odd flags are carried along.
    /// </summary>
    private static CookieCutterItemProjection HandStamp2DProjection(CookieCutterItem item, CookieCutterInnerTransform transform, double globalWidth, bool selected)
    {
        // Lines are split into closed and open by Closed; anything that is not a line becomes a
        // fill.
        var kind = item.IsLine ? item.Closed ? CookieCutterItemKind.ClosedLine : CookieCutterItemKind.OpenLine : CookieCutterItemKind.Fill;
        var paths = HandStamp2DItemPaths(item)
            .Select(p => (IReadOnlyList<CookieCutterPoint>)[.. HandStamp2DFinite(p).Select(transform.Apply)]).ToArray();
        // A NaN, infinite, zero or negative effective width is reported as 0 rather than passed to
        // the renderer.
        var width = item.EffectiveWidth(globalWidth);
        return new CookieCutterItemProjection(
            item.Id,
            kind,
            paths,
            double.IsFinite(width) && width > 0 ? width : 0,
            selected,
            item.Namespace == "draw",
            item.EvenOdd);
    }
    /// <summary>
    /// Shows the trace only when the "tr.use" flag is set, a trace reference resolves and its image
    /// loads; in every other case it clears the image and bounds and leaves opacity unchanged.
    /// </summary>
    private void RefreshHandStamp2DTrace(
        CookieCutter2DViewModel view,
        HandStamp2DSession s,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        if (HandStampParameterResolver.Flag(values, "tr.use")
            && HandStampParameterResolver.Trace(values) is { } reference
            && HandStamp2DTraceImage(reference.Resource) is (_, var image, var width, var height))
        {
            // A scale that is positive and finite multiplies the image's pixel size (800×600 at
            // 0.1 gives 80×60); NaN fails "> 0", and infinity is caught by IsFinite. Otherwise a
            // square of 0.87 × span is used, e.g. span 115 gives 100.05 per side.
            var size = reference.Scale is > 0 and var scale && double.IsFinite(scale)
                ? (width * scale, height * scale)
                : (0.87 * HandStamp2DSpan(s), 0.87 * HandStamp2DSpan(s));
            view.TraceImage = image;
            view.TraceImageOpacity = Math.Clamp(reference.Opacity, 0, 1);
            // Bounds are centred on the reference point: with X = 10 and a width of 80, they run
            // from -30 to 50.
            view.TraceImageBounds = new(
                reference.X - size.Item1 / 2,
                reference.Y - size.Item2 / 2,
                reference.X + size.Item1 / 2,
                reference.Y + size.Item2 / 2);
            return;
        }
        view.TraceImage = null;
        view.TraceImageBounds = null;
    }
    /// <summary>
    /// Keeps a single-entry cache, so asking for a different id decodes again and replaces the
    /// entry. Returns null for an unknown id, an undecodable image or one of the listed exception
    /// types, while other exceptions propagate. Failures are not cached, so each call retries the
    /// decode.
    /// </summary>
    private (string Id, IImage Image, int Width, int Height)? HandStamp2DTraceImage(string id)
    {
        // The tuple is matched on its first element, the resource id, so a hit skips the decode
        // and preview work entirely.
        if (_hs2dTrace is var cached && cached is not null && cached.Value.Item1 == id)
        {
            return cached;
        }
        if (!_hstTraceImages.TryGetValue(id, out var original))
        {
            return null;
        }
        try
        {
            var decoded = PhotoPlaqueImageDecoder.Decode(original, null).Image;
            if (decoded is null)
            {
                return null;
            }
            // The preview raster becomes the displayed bitmap. The width and height kept below
            // come from the decoded image instead, so trace scaling works in source pixels.
            var source = PhotoPlaqueImagePreview.Source(
                decoded,
                new PhotoPlaqueImageSettings("contain", "white", 0, false, false, .5, .5, 1, 0, 1, 1, 60, 68, .3),
                1024).Raster;
            _hs2dTrace = (
                id,
                PhotoPlaqueBitmaps.Create(source),
                decoded.OrientedWidth,
                decoded.OrientedHeight);
            return _hs2dTrace;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
    /// <summary>
    /// Joins the status parts with the localized separator in a fixed order: mode summary, stroke
    /// points, selected target, ring overlap, history, art hint and, always last, the not-adopted
    /// notice.
    /// </summary>
    private string HandStamp2DStatus(HandStamp2DSession s, HandStamp2DTargetPaths? target)
    {
        var parts = new List<string>();
        if (s.Mode == "art")
        {
            parts.Add(CadTexts.Format(
                "Design.HandStamp.2D.Status.Art",
                s.Items.Count,
                s.Items.Count(i => i.Namespace == "draw")));
        }
        else
        {
            // Every mode other than "art" uses the outer-ring summary, and it names the reference
            // only when From is set and RefName is non-empty.
            parts.Add(s.From != null && s.RefName.Length > 0
                ? CadTexts.Format("Design.HandStamp.2D.Status.OuterFrom", s.Rings.Count, s.RefName)
                : CadTexts.Format("Design.HandStamp.2D.Status.Outer", s.Rings.Count));
        }
        if (s.Pts.Count > 0)
        {
            parts.Add(CadTexts.Format("Design.HandStamp.2D.Status.Stroke", s.Pts.Count));
        }
        if (target is not null)
        {
            // A ring target is labelled as a ring; otherwise Item is expected to be non-null and
            // is labelled as a closed line, an open line or a fill. A fill with an empty Rule is
            // shown as "nonzero".
            var kind = target.IsRing ? CadTexts["Design.HandStamp.2D.Kind.Ring"] : target.Item!.IsLine
                ? CadTexts[target.Item.Closed ? "Design.HandStamp.2D.Kind.ClosedLine" : "Design.HandStamp.2D.Kind.OpenLine"]
                : CadTexts.Format(
                    "Design.HandStamp.2D.Kind.Fill",
                    target.Item.Rule.Length > 0 ? target.Item.Rule : "nonzero");
            var status = CadTexts.Format(
                "Design.HandStamp.2D.Status.Selected",
                target.Id,
                kind,
                target.Paths.Sum(p => p.Count));
            if (target.Paths.Count > 1)
            {
                status += CadTexts.Format("Design.HandStamp.2D.Status.Paths", target.Paths.Count);
            }
            if (s.Node is { } node)
            {
                // Path and node indices are zero-based and shown one-based, so path 0, node 2
                // reads as 1 and 3.
                status += CadTexts.Format("Design.HandStamp.2D.Status.Node", node.PathIndex + 1, node.NodeIndex + 1);
            }
            parts.Add(status);
        }
        // This part is added only for exactly "outer" with two or more rings; it reports the
        // overlap count or, when there is none, the number of separate rings.
        if (s.Mode == "outer" && s.Rings.Count > 1)
        {
            parts.Add(s.Overlaps.Count > 0
                ? CadTexts.Format("Design.HandStamp.2D.Status.Overlap", s.Overlaps.Count)
                : CadTexts.Format("Design.HandStamp.2D.Status.Separate", s.Rings.Count));
        }
        if (s.Hist.Count > 0)
        {
            parts.Add(CadTexts.Format("Design.HandStamp.2D.Status.History", s.Hist.Count));
        }
        if (s.Mode == "art")
        {
            parts.Add(CadTexts["Design.HandStamp.2D.Status.Text"]);
        }
        parts.Add(CadTexts["Design.HandStamp.2D.Status.NotAdopted"]);
        return string.Join(
            CadTexts["Design.HandStamp.2D.Status.Separator"],
            parts);
    }

    /// <summary>
    /// The new state is recorded even when no editor or panel is open, so a later call with the
    /// same state will not refresh. After a change with the editor open, eligibility, then the
    /// panel, then the saved state are refreshed in that order.
    /// </summary>
    private void HandStamp2DStateMaybeChanged()
    {
        var current = HandStamp2DCurrentState;
        if (current == _hs2dShownState)
        {
            return;
        }
        _hs2dShownState = current;
        if (_hstEdit is null || _hstPanel is null)
        {
            return;
        }
        UpdateHandStampEligibility();
        RefreshHandStampPanel();
        RefreshHandStampSavedState();
    }

    /// <summary>
    /// Collects, in document order, the items whose auxiliary info comes from the
    /// "craft.hand-stamp" template and matches this instance id. A null item list counts as empty.
    /// </summary>
    internal IReadOnlyList<(CadDesignItem Item, CadAuxiliaryItemInfo Coupon)>
        HandStampCouponItems(Guid instanceId)
    {
        var listed = new List<(CadDesignItem, CadAuxiliaryItemInfo)>();
        listed.AddRange((_session.Document.Items ?? [])
            .Where(i => i.Auxiliary is { SourceTemplateId: "craft.hand-stamp" } info
                && info.SourceInstanceId == instanceId)
            .Select(i => (i, i.Auxiliary!)));
        return listed;
    }
    /// <summary>
    /// A coupon can be generated only when the parameters report a joined stamp and the instance
    /// exposes a "handle" output.
    /// </summary>
    private static bool HandStampCouponOffered(CadPartSetTemplateInstance instance)
        => HandStampTemplateDefinition.IsJoined(instance.Parameters) && instance.Output("handle") is not null;
    /// <summary>
    /// Uses the invariant culture with two decimals, so 1.5 becomes "1.50" whatever the UI locale.
    /// </summary>
    private static string HandStampCouponLevelText(double level) => level.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only ring pieces carry a level, read from the "cr" fit value; other pieces or a missing
    /// value give null.
    /// </summary>
    private static double? HandStampCouponLevel(CadAuxiliaryItemInfo coupon)
        => coupon.Piece == "ring"
            && coupon.FitValues?.TryGetValue("cr", out var level) == true ? level : null;
    /// <summary>
    /// The stored notch value is rounded to an integer, so 2.6 becomes 3, and a missing value gives
    /// 0.
    /// </summary>
    private static int HandStampCouponNotches(CadAuxiliaryItemInfo coupon)
        => coupon.FitValues?.TryGetValue("notch", out var n) == true ? (int)Math.Round(n) : 0;
    /// <summary>
    /// The levels count as the same when "hl.cr" differs from the coupon level by strictly less
    /// than SplitCollarAxisRotationTolerance.
    /// </summary>
    private static bool HandStampCouponSameLevel(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        double level)
        => Math.Abs(HandStampParameterResolver.N(values, "hl.cr") - level) < SplitCollarAxisRotationTolerance;
    /// <summary>
    /// The checks run in order of precedence. A source missing by instance and template id is
    /// "deleted" even if the fingerprint differs. A fingerprint that differs from the current
    /// thread coupon spec gives "spec". After that, the offer check separates "same" from
    /// "unjoined".
    /// </summary>
    private (string State, CadPartSetTemplateInstance? Source) HandStampCouponSource(CadAuxiliaryItemInfo coupon)
    {
        var source = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == coupon.SourceInstanceId
            && x.Instance.TemplateId == "craft.hand-stamp")?.Instance;
        if (source is null)
        {
            return ("deleted", null);
        }
        if (coupon.SourceFitFingerprint != HandStampTemplateDefinition.ThreadCoupon.FitFingerprint)
        {
            return ("spec", source);
        }
        return (HandStampCouponOffered(source) ? "same" : "unjoined", source);
    }
    /// <summary>
    /// In the "same" state the text shows the source's ResultVersion and its current "hl.cr" level,
    /// not the coupon's stored level.
    /// </summary>
    internal string HandStampCouponStateText(CadAuxiliaryItemInfo coupon)
    {
        var (state, source) = HandStampCouponSource(coupon);
        return state switch
        {
            "deleted" => CadTexts["DeskPlate.CouponCard.SourceDeleted"],
            "spec" => CadTexts["Design.HandStamp.CouponCard.SpecChanged"],
            "unjoined" => CadTexts["Design.HandStamp.CouponCard.Unjoined"],
            _ => CadTexts.Format("Design.HandStamp.CouponCard.Same", source!.ResultVersion,
                HandStampCouponLevelText(HandStampParameterResolver.N(source.Parameters, "hl.cr"))),
        };
    }
    // Decisions must not depend on display copy; blocked action prose depends on
    // which independent prerequisite is unavailable.
    private static string? HandStampCouponAdoptBlockKey(string state, double? level) => state switch
    {
        "deleted" => "Design.HandStamp.CouponCard.AdoptDeleted",
        "spec" => "Design.HandStamp.CouponCard.AdoptSpec",
        "unjoined" => "Design.HandStamp.CouponCard.NeedSplit",
        _ => level is null ? "Design.HandStamp.CouponCard.AdoptNoLevel" : null,
    };
    /// <summary>
    /// Rings with a stored level show the level and notch count; every other coupon shows the stud
    /// line built from HstMm(5).
    /// </summary>
    private string HandStampCouponLevelLine(CadAuxiliaryItemInfo coupon)
        => HandStampCouponLevel(coupon) is { } x
            ? CadTexts.Format("Design.HandStamp.CouponCard.LevelValue", HandStampCouponLevelText(x),
                HandStampCouponNotches(coupon))
            : CadTexts.Format("Design.HandStamp.CouponCard.LevelStud", HstMm(5));
    /// <summary>
    /// Builds the coupon card. Notices depend on the source state, an Adopt action appears only for
    /// rings, and Regenerate and Delete are always present. A null command goes with a reason text
    /// explaining why the action cannot run.
    /// </summary>
    private DeskPlateItemCardViewModel HandStampCouponCard(
        CadDesignItem item,
        CadAuxiliaryItemInfo coupon)
    {
        var (state, source) = HandStampCouponSource(coupon);
        var level = HandStampCouponLevel(coupon);
        var notices = new List<DeskPlateNotice>
        {
            new(PpNoticeKind.Info, CadTexts["Design.HandStamp.Coupon.Rule"], "Design.HandStamp.CouponCard.Rule")
        };
        if (state == "deleted")
        {
            notices.Add(new(PpNoticeKind.Info, CadTexts["Design.HandStamp.CouponCard.DeletedNotice"],
                "Design.HandStamp.CouponCard.Deleted"));
        }
        if (state == "spec")
        {
            notices.Add(new(PpNoticeKind.Warning, CadTexts["Design.HandStamp.CouponCard.AdoptSpec"],
                "Design.HandStamp.CouponCard.Spec"));
        }
        if (state == "unjoined")
        {
            notices.Add(new(PpNoticeKind.Warning, CadTexts["Design.HandStamp.CouponCard.NeedSplit"],
                "Design.HandStamp.CouponCard.NeedSplit"));
        }
        // Editing is allowed when the formal document can be modified and either template settings
        // are closed or the open editor targets this coupon's source. The nullable comparison also
        // holds when both ids are null.
        var editsFormal = CanModifyFormalDocument
            && (!IsTemplateSettingsOpen || _hstEdit?.InstanceId == source?.InstanceId);
        // The source's current problem text blocks both Adopt and Regenerate; without a source
        // there is none to check.
        var block = source is null ? null : HandStampCurrentProblemText(source);
        var actions = new List<DeskPlateAction>();
        if (coupon.Piece == "ring")
        {
            var block2 = HandStampCouponAdoptBlockKey(state, level);
            var sameLevel = source is not null && level is { } current
                && HandStampCouponSameLevel(source.Parameters, current);
            // The reason is chosen in this order: a state block key, then an already-matching
            // level, then the source problem, then the finish-session prompt.
            var adoptReason = block2 is not null
                ? CadTexts[block2]
                : sameLevel
                    ? CadTexts.Format("Design.HandStamp.CouponCard.AdoptSame", HandStampCouponLevelText(level!.Value))
                    : block ?? CadTexts["Template.Card.FinishSessionFirst"];
            // The command exists only when nothing blocks adoption, the level differs from the
            // source, editing is allowed and the source has no problem; otherwise it is null.
            actions.Add(new(
                CadTexts.Format(
                    "Design.HandStamp.CouponCard.Adopt",
                    level is { } a ? HandStampCouponLevelText(a) : "—"),
                block2 is null && !sameLevel && editsFormal && block is null
                    ? new AsyncRelayCommand(() => AdoptHandStampCouponAsync(item.Id))
                    : null,
                "Design.HandStamp.CouponCard.Adopt",
                "soft",
                adoptReason));
        }
        // For Regenerate, the reason falls back from the source problem to the finish-session
        // prompt when a coupon is offered, and otherwise to a deleted-source or need-split
        // message.
        var offered = source is not null && HandStampCouponOffered(source);
        actions.Add(new(
            CadTexts["DeskPlate.CouponCard.Regenerate"],
            offered && editsFormal && block is null
                ? new AsyncRelayCommand(() => RunHandStampActionAsync("coupon", source, item.Id)) : null,
            "Design.HandStamp.CouponCard.Regenerate",
            "soft",
            block ?? (offered ? CadTexts["Template.Card.FinishSessionFirst"] : CadTexts[source is null
                ? "Design.HandStamp.CouponCard.RegenerateDeleted" : "Design.HandStamp.CouponCard.NeedSplit"])));
        // Delete depends only on document permission and uses the shared delete command with an
        // empty reason.
        actions.Add(new(CadTexts["Design.HandStamp.CouponCard.Delete"],
            CanModifyFormalDocument ? RequestDeleteDesignItemCommand : null,
            "Design.HandStamp.CouponCard.Delete",
            "soft",
            ""));
        // The spec line shows the thread label with the first eight characters of the fingerprint.
        // The item id line shows the first eight of the 32 hex digits produced by the "N" format.
        return new()
        {
            Title = CadTexts["Design.HandStamp.CouponCard.Title"],
            Lines =
            [
                new(
                    CadTexts["DeskPlate.Card.Source"],
                    CadTexts.Format("DeskPlate.CouponCard.SourceValue", coupon.SourceName, coupon.SourceVersion,
                        CadTexts["Design.HandStamp.Coupon.Piece." + coupon.Piece]),
                    "Design.HandStamp.CouponCard.Source"),
                new(
                    CadTexts["Design.HandStamp.CouponCard.Level"],
                    HandStampCouponLevelLine(coupon),
                    "Design.HandStamp.CouponCard.Level"),
                new(
                    CadTexts["DeskPlate.CouponCard.Direction"],
                    CadTexts["Design.HandStamp.Coupon.Direction." + coupon.Piece],
                    "Design.HandStamp.CouponCard.Direction"),
                new(
                    CadTexts["Design.HandStamp.CouponCard.Spec"],
                    HandStampTemplateDefinition.Thread.Label + " · " + coupon.SourceFitFingerprint[..8],
                    "Design.HandStamp.CouponCard.SpecLine"),
                new(
                    CadTexts["DeskPlate.CouponCard.State"],
                    HandStampCouponStateText(coupon),
                    "Design.HandStamp.CouponCard.State"),
                new(
                    CadTexts["DeskPlate.Card.ItemId"],
                    item.Id.ToString("N")[..8],
                    "Design.HandStamp.CouponCard.ItemId")
            ],
            Notices = notices,
            PrimaryActions = actions
        };
    }
    /// <summary>
    /// Combines the same piece, level, direction and state texts used on the card into one output
    /// note.
    /// </summary>
    private string HandStampCouponOutputNote(CadAuxiliaryItemInfo coupon)
        => CadTexts.Format("Design.HandStamp.Output.Coupon",
            CadTexts["Design.HandStamp.Coupon.Piece." + coupon.Piece], HandStampCouponLevelLine(coupon),
            CadTexts["Design.HandStamp.Coupon.Direction." + coupon.Piece],
            HandStampCouponStateText(coupon));
    /// <summary>
    /// Sends a resource status to the hand-stamp panel only when it is open on this same instance;
    /// otherwise the status goes to the global CAD display.
    /// </summary>
    private void HandStampCouponStatus(Guid instanceId, string key, params object[] args)
    {
        if (_hstPanel is { } panel && _hstEdit?.InstanceId == instanceId)
        {
            panel.SetStatusResource(key, args);
            return;
        }
        SetCadDisplayStatus(DesktopDisplayMessage.Resource(key, args), false);
    }
    /// <summary>
    /// Follows the same routing for text that is already formatted; the panel receives it through a
    /// closure that always returns that text.
    /// </summary>
    private void HandStampCouponRawStatus(Guid instanceId, string text)
    {
        if (_hstPanel is { } panel && _hstEdit?.InstanceId == instanceId) panel.SetLocalizedStatus(() => text);
        else SetCadDisplayStatus(DesktopDisplayMessage.Raw(text), false);
    }
}
