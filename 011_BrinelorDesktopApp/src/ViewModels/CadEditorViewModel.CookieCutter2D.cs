/*
 * Projects the 2D cookie-cutter editing session in `_cc2d` onto the `CookieCutter2D` canvas view
 * model. In inner mode the canvas shows rings of the resolved cut model, the session items mapped
 * through a value-derived transform, and any text regions; in outer mode it shows the session's
 * own rings (or reference rings) and computes their overlaps. A trace image can be placed under
 * either mode, and the decoded bitmap is cached by resource id in `_cc2dTrace`. The rest keeps the
 * cookie-cutter panel, dimension target, auto group and dimension banner in step with the
 * `_ccsEdit` session state.
 */
using Avalonia.Platform.Storage;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Cad.PhotoPlaque;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using System.Globalization;
using System.IO;

#nullable enable
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Single-entry cache of the last decoded trace image, keyed by resource id; it is replaced
    /// whenever a different id is decoded successfully.
    /// </summary>
    private (string Id, Avalonia.Media.IImage Image, int Width, int Height)? _cc2dTrace;

    // ==================== 캔버스 2D 뷰 투영 ====================

    private void RefreshCookieCutter2DCore()
    {
        var view = CookieCutter2D;
        var s = _cc2d;
        // The view is cleared only when it still shows something, so repeated refreshes with no
        // active session leave it untouched.
        if (s is null || !Cookie2DBelongs(s))
        {
            if (view.IsOverlay || view.Rings.Count > 0) view.Clear();
            return;
        }
        var values = CookieCutterValues();
        bool inner = s.Mode == "inner";
        // Outer rings are already in world coordinates, so only inner mode maps item points
        // through the transform built from the template values.
        var transform = inner ? Cookie2DTransform(values) : Cookie2DIdentity;
        double globalWidth = CookieCutterParameterResolver.N(values, "k.w");
        var cut = inner ? Cookie2DModel(values)?.Model : null;
        view.Mode = inner ? CookieCutterCanvasMode.Draw : CookieCutterCanvasMode.Outer;
        view.Tool = s.Tool;
        view.FillToolLabel = CadTexts[inner ? "Design.CookieCutter.2D.Tool.Fill" : "Design.CookieCutter.2D.Tool.FillOuter"];
        var rings = new List<CookieCutterRingProjection>();
        if (inner)
        {
            // Ring ids such as "omega/0" or "base/1" use the invariant culture so they stay the
            // same in every locale; base-plate rings carry the final flag set, like reference
            // rings.
            if (cut?.Omega is { Count: > 0 }) rings.AddRange(CookieCutterPlanar.ToRings(cut.Omega)
                .Select((r, i) => new CookieCutterRingProjection($"omega/{i.ToString(CultureInfo.InvariantCulture)}", Cookie2DFinite(r), false, false)));
            if (cut?.BasePlate is { Count: > 0 })
                rings.AddRange(CookieCutterPlanar.ToRings(cut.BasePlate)
                    .Select((r, i) => new CookieCutterRingProjection($"base/{i.ToString(CultureInfo.InvariantCulture)}", Cookie2DFinite(r), false, true)));
        }
        else
        {
            // Bounded by both counts, so only rings that also have an id are drawn; the ring whose
            // id equals `s.Sel` is flagged as selected.
            for (int i = 0; i < s.Rings.Count && i < s.Ids.Count; i++)
                rings.Add(new CookieCutterRingProjection(s.Ids[i], Cookie2DFinite(s.Rings[i]), s.Ids[i] == s.Sel, false));
            // Reference rings appear only while the session has no rings of its own.
            if (s.Rings.Count == 0 && s.Ref is not null)
                rings.AddRange(s.Ref.Select((r, i) => new CookieCutterRingProjection($"ref/{i.ToString(CultureInfo.InvariantCulture)}", Cookie2DFinite(r), false, true)));
        }
        // Overlaps are needed only in outer mode with two or more rings; this must run before
        // `Cookie2DStatus`, which reads `s.Overlaps`.
        s.Overlaps = !inner && s.Rings.Count >= 2 ? CookieCutterOuter.DrawOverlaps(s.Rings, s.Ids) : Array.Empty<CookieCutterRingOverlap>();
        view.Rings = rings;
        view.Items = inner
            ? s.Items.Select(item => Cookie2DProjection(item, transform, globalWidth, item.Id == s.Sel)).ToArray()
            : Array.Empty<CookieCutterItemProjection>();
        // Text regions come only from an inner cut model whose pattern has text; every other case
        // yields an empty list.
        view.TextRegions = inner ? cut?.Pattern?.Text is { } txt ? CookieCutterPlanar.ToRings(txt.Region) : Array.Empty<IReadOnlyList<CookieCutterPoint>>() : Array.Empty<IReadOnlyList<CookieCutterPoint>>();
        var t = Cookie2DTarget(s);
        // Each editable path is converted to world coordinates and paired by index with its entry
        // in `t.Closed`.
        view.NodePaths = t is null ? Array.Empty<CookieCutterNodePath>() : t.Paths
            .Select((p, k) => new CookieCutterNodePath(p.Select(q => Cookie2DToWorld(s, q, transform)).ToArray(), t.Closed[k])).ToArray();
        view.SelectedNode = t is null ? null : s.Node;
        view.StrokePoints = s.Pts.Select(q => Cookie2DToWorld(s, q, transform)).ToArray();
        RefreshCookieCutter2DTrace(view, s, values);
        view.ViewBounds = s.View;
        view.Title = CadTexts.Format(inner ? "Design.CookieCutter.2D.TitleInner" : "Design.CookieCutter.2D.TitleOuter", [
            PpCookieCutterCanvas.GridSpacingMillimeters(Cookie2DSpan(s)).ToString(CultureInfo.InvariantCulture)
        ]);
        view.StatusText = Cookie2DStatus(s, t);
        view.Notice = _cc2dNote?.Invoke() ?? "";
        view.IsOverlay = true;
        view.NotifyCommands();
    }

    /// <summary>
    /// Uses the larger view side, never less than 40, with 70 when there is no view, enlarged by
    /// 15%: a 100×60 view gives 115, and no view gives 80.5.
    /// </summary>
    private static double Cookie2DSpan(Cookie2DSession s) => Math.Max(40, Math.Max(s.View?.Width ?? 70, s.View?.Height ?? 70)) * 1.15;

    /// <summary>
    /// Returns the same list when every point is finite; otherwise it returns a copy without the
    /// NaN or infinite points.
    /// </summary>
    private static IReadOnlyList<CookieCutterPoint> Cookie2DFinite(IReadOnlyList<CookieCutterPoint> ring) =>
        ring.All(p => double.IsFinite(p.X) && double.IsFinite(p.Y)) ? ring : ring.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray();

    private static CookieCutterItemProjection Cookie2DProjection(CookieCutterItem item, CookieCutterInnerTransform transform, double globalWidth, bool selected)
    {
        // Line items become closed or open lines; every other item is drawn as a fill.
        var kind = item.IsLine ? item.Closed ? CookieCutterItemKind.ClosedLine : CookieCutterItemKind.OpenLine : CookieCutterItemKind.Fill;
        var paths = Cookie2DItemPaths(item).Select(p => (IReadOnlyList<CookieCutterPoint>)Cookie2DFinite(p).Select(transform.Apply).ToArray()).ToArray();
        double width = item.EffectiveWidth(globalWidth);
        // A width that is non-finite or not positive is passed as 0.
        return new CookieCutterItemProjection(item.Id, kind, paths, double.IsFinite(width) && width > 0 ? width : 0, selected, item.Namespace == "draw", item.EvenOdd);
    }

    private void RefreshCookieCutter2DTrace(CookieCutter2DViewModel view, Cookie2DSession s, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A trace reference is read only when the "tr.use" flag is set.
        CookieCutterTraceReference? reference = TorviNia.Core.Templates.CookieCutterParameterResolver.Flag(values, "tr.use", false) ? TorviNia.Core.Templates.CookieCutterParameterResolver.Trace(values) : null;
        if (reference is null || Cookie2DTraceImage(reference.Resource) is not var (_, image, width, height))
        {
            view.TraceImage = null;
            view.TraceImageBounds = null;
            return;
        }
        double printWidth, printHeight;
        // With a valid scale, source pixels map to world size: an 800×600 image at 0.1 is 80×60,
        // centred on the reference X and Y.
        if (reference.Scale is { } scale && scale > 0 && double.IsFinite(scale))
        {
            printWidth = width * scale;
            printHeight = height * scale;
        }
        else
        {
            // Without a usable scale, the trace is shown as a square 87% of the canvas span, about
            // 70 when there is no view, whatever the image's aspect ratio.
            printWidth = printHeight = 0.87 * Cookie2DSpan(s);
        }
        view.TraceImage = image;
        // Opacity is clamped to the range 0 to 1.
        view.TraceImageOpacity = Math.Clamp(reference.Opacity, 0d, 1d);
        view.TraceImageBounds = new CookieCutterWorldRect(
            reference.X - printWidth / 2,
            reference.Y - printHeight / 2,
            reference.X + printWidth / 2,
            reference.Y + printHeight / 2);
    }

    private (string Id, Avalonia.Media.IImage Image, int Width, int Height)? Cookie2DTraceImage(string id)
    {
        // A cache hit returns the stored bitmap without decoding the resource again.
        if (_cc2dTrace is var (cachedId, cachedImage, cachedWidth, cachedHeight) && cachedId == id)
            return (cachedId, cachedImage, cachedWidth, cachedHeight);
        if (!_ccsTraceImages.TryGetValue(id, out var original)) return null;
        try
        {
            // The stored width and height are the decoded image's oriented size, not the size of
            // the raster preview, so the trace scale applies to the source pixels.
            var decoded = Brinelor.Desktop.Cad.PhotoPlaque.PhotoPlaqueImageDecoder.Decode(original, null).Image;
            if (decoded is null) return null;
            var raster = TorviNia.Core.Templates.PhotoPlaqueImagePreview.Source(
                decoded,
                new PhotoPlaqueImageSettings("contain", "white", 0, false, false, 0.5, 0.5, 1, 0, 1, 1, 60, 68, 0.3),
                1024).Raster;
            _cc2dTrace = (id, PhotoPlaqueBitmaps.Create(raster), decoded.OrientedWidth, decoded.OrientedHeight);
            return _cc2dTrace;
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    private string Cookie2DStatus(Cookie2DSession s, Cookie2DTargetPaths? target)
    {
        // The first part describes the session: item and drawn-item counts in inner mode, or the
        // ring count in outer mode, with the reference name when `s.From` is set and the name is
        // not empty.
        var parts = new List<string>
        {
            s.Mode == "inner"
                ? CadTexts.Format("Design.CookieCutter.2D.Status.Inner", [s.Items.Count, s.Items.Count(i => i.Namespace == "draw")])
                : s.From is not null && s.RefName.Length > 0
                    ? CadTexts.Format("Design.CookieCutter.2D.Status.OuterFrom", [s.Rings.Count, s.RefName])
                    : CadTexts.Format("Design.CookieCutter.2D.Status.Outer", [s.Rings.Count]),
        };
        if (s.Pts.Count > 0) parts.Add(CadTexts.Format("Design.CookieCutter.2D.Status.Stroke", [s.Pts.Count]));
        if (target is not null)
        {
            // When the target is not a ring, it is expected to carry an item; an empty fill rule
            // is shown as "nonzero".
            string kind = target.IsRing ? CadTexts["Design.CookieCutter.2D.Kind.Ring"] :
                target.Item!.IsLine ? CadTexts[target.Item.Closed ? "Design.CookieCutter.2D.Kind.ClosedLine" : "Design.CookieCutter.2D.Kind.OpenLine"] :
                CadTexts.Format("Design.CookieCutter.2D.Kind.Fill", [target.Item.Rule.Length > 0 ? target.Item.Rule : "nonzero"]);
            string t = CadTexts.Format("Design.CookieCutter.2D.Status.Selected", [target.Id, kind, target.Paths.Sum(p => p.Count)]);
            if (target.Paths.Count > 1) t += CadTexts.Format("Design.CookieCutter.2D.Status.Paths", [target.Paths.Count]);
            // Path and node indexes are shown one-based.
            if (s.Node is { } node) t += CadTexts.Format("Design.CookieCutter.2D.Status.Node", [node.PathIndex + 1, node.NodeIndex + 1]);
            parts.Add(t);
        }
        if (s.Mode == "outer" && s.Rings.Count > 1)
            parts.Add(s.Overlaps.Count > 0 ? CadTexts.Format("Design.CookieCutter.2D.Status.Overlap", [s.Overlaps.Count]) : CadTexts.Format("Design.CookieCutter.2D.Status.Separate", [s.Rings.Count]));
        if (s.Hist.Count > 0) parts.Add(CadTexts.Format("Design.CookieCutter.2D.Status.History", [s.Hist.Count]));
        if (s.Mode == "inner") parts.Add(CadTexts["Design.CookieCutter.2D.Status.Text"]);
        // The not-adopted notice is appended on every call.
        parts.Add(CadTexts["Design.CookieCutter.2D.Status.NotAdopted"]);
        return string.Join(CadTexts["Design.CookieCutter.2D.Status.Separator"], parts);
    }

    // 2D 캔버스 상태가 바뀌었을 때만 쿠키 커터 패널·저장 상태 표시를 맞춘다.
    private void Cookie2DStateMaybeChanged()
    {
        var state = CookieCutter2DState;
        // The shown state is recorded even when no edit session or panel exists, so a later call
        // with the same state will not refresh them.
        if (state == _cc2dShownState) return;
        _cc2dShownState = state;
        if (_ccsEdit is null || _ccsPanel is null) return;
        UpdateCookieCutterEligibility();
        RefreshCookieCutterPanel();
        RefreshCookieCutterSavedState();
    }

    private static ViewportDimensionGroupOption[] CookieCutterDimensionGroups => DimensionGroups("cookie-cutter",
        ("auto", "Template.Dim.Group.AutoShort"),
        ("outline", "Design.CookieCutter.Dim.Group.Outline"),
        ("cutter", "Design.CookieCutter.Dim.Group.Cutter"),
        ("stamp", "Design.CookieCutter.Dim.Group.Stamp"),
        ("fit", "Design.CookieCutter.Dim.Group.Fit"),
        ("material", "Design.CookieCutter.Dim.Group.Material"),
        ("output", "Design.CookieCutter.Dim.Group.Output"));

    // 치수 표시 대상 — 편집 중이면 커터 부품(없으면 첫 부품), 아니면 선택된 스탬프 부품 하나.
    private Guid? CookieCutterDimensionTarget()
    {
        // While editing, the "cutter" item is preferred, then the first item id; with no ids, the
        // `Guid?` cast lets the result be null.
        if (_ccsEdit is not null)
            return _ccsItemIds.TryGetValue("cutter", out var id)
                ? id
                : _ccsItemIds.Values.Cast<Guid?>().FirstOrDefault();
        var ids = _selectedDesignItemIds;
        // Outside editing, the target must be exactly one selected item whose part set comes from
        // the cookie-cutter stamp template.
        if (ids is not { Length: 1 }) return null;
        return _session.FindPartSetByItem(ids[0])?.Instance.TemplateId == "craft.cookie-cutter-stamp"
            ? ids[0]
            : null;
    }

    /// <summary>
    /// Without an edit session the outline group is chosen; otherwise it is the group of the last
    /// edited field.
    /// </summary>
    private string? CookieCutterAutoGroup => _ccsEdit is null ? "outline" : _ccsLastFieldGroup;

    // 치수 행 안내 배너 — 편집 세션 상태에 맞춘 문구.
    private string? CookieCutterDimensionBanner()
    {
        var edit = _ccsEdit;
        if (edit is null) return null;
        // Checks run in priority order: an awaited step, then a usable current result (no banner),
        // a diagnostic conflict, a committed or preview result, and finally the building notice.
        if (_ccsAwait is not null) return CadTexts["Design.CookieCutter.Dim.Banner.Await"];
        if (edit.CanUseCurrentResult) return null;
        if (_ccsDiagnostic is not null) return CadTexts["Design.CookieCutter.Dim.Banner.Conflict"];
        if (edit.State != TorviNia.Core.Templates.TemplateEditState.Building)
        {
            // With nothing committed, a preview banner appears only if a result exists; otherwise
            // the committed result version is shown.
            return edit.Committed is null
                ? _ccsResult is null ? null : CadTexts["Design.CookieCutter.Dim.Banner.Preview"]
                : CadTexts.Format("Design.CookieCutter.Dim.Banner.Committed", [edit.Committed.ResultVersion]);
        }
        return CadTexts["Design.CookieCutter.Dim.Banner.Building"];
    }
}
