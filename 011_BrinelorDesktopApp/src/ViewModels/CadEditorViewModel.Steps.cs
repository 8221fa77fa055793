/*
 * Builds the bookmark-specific content of the CAD editor's plate blocks: one row per artwork item,
 * plan summary rows, chain rows, and two comparison figures for styles and plaque heads. It also
 * runs the fit-to-zone flow. That flow computes a uniform scale off the UI thread, asks for
 * confirmation, and applies only that scale. The fit flow captures `_bmkEdit` and `_bmkPanel`
 * before each await and compares them afterwards, so a result from a session that has since
 * changed is dropped. Both figures are cached under a string key, so they are rebuilt only when
 * the inputs in that key change.
 */
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.Bookmark;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.HostContracts;
using Microsoft.Extensions.DependencyInjection;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Cached style figure: its key plus the other-styles and active-style geometries. It is null
    /// until first built, and a cached pair of nulls means there was nothing to draw for that key.
    /// </summary>
    private (string Key, Geometry? Figure, Geometry? Accent)? _bmkStyleFigure;
    /// <summary>
    /// Cached plaque figure, with the same layout and meaning as the style cache above.
    /// </summary>
    private (string Key, Geometry? Figure, Geometry? Accent)? _bmkPlaqueFigure;

    /// <summary>One line per embossed item: its kind and name, plus line width (per item or global) or
    /// fill details; capped at 8 rows.</summary>
    private static IEnumerable<DeskPlateLine> BookmarkItemRowLines(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // A null item list is treated as empty, which yields no rows.
        var items = BookmarkParameterResolver.Items(values) ?? [];
        // The global line width stands in for any line item without its own width, and the row
        // text says which of the two was used.
        double global = BookmarkParameterResolver.N(values, "k.w");
        // Only the first 8 items get rows, and the index `k` becomes the suffix of each row's key.
        foreach (var (it, k) in items.Take(8).Select((x, i) => (x, i)))
        {
            // The namespace "draw" becomes Draw, an ordinal "lib:" prefix becomes Graphic, and
            // every other namespace falls to Svg.
            var row = it.Namespace == "draw" ? "Draw" : it.Namespace.StartsWith("lib:", StringComparison.Ordinal) ? "Graphic" : "Svg";
            // Line items show open or closed, the width rounded to 2 places and its source. Fill
            // items show even-odd and a ring count only when there is more than one ring.
            string line = it.IsLine
                ? BmkF("Design.Bookmark.Art.Row.Line", it.Name, BmkT(it.Closed ? "Design.Bookmark.Art.Row.ClosedLine" : "Design.Bookmark.Art.Row.OpenLine"),
                    BookmarkParameterResolver.R(it.Width ?? global, 2), BmkT(it.Width is null ? "Design.Bookmark.Art.Row.WidthGlobal" : "Design.Bookmark.Art.Row.WidthItem"))
                : BmkF("Design.Bookmark.Art.Row.Fill", it.Name, it.EvenOdd ? BmkT("Design.Bookmark.Art.Row.EvenOdd") : "",
                    it.Rings.Count > 1 ? BmkF("Design.Bookmark.Art.Row.Rings", it.Rings.Count) : "");
            // The row key suffix is formatted with the invariant culture, so keys read "…Row.0",
            // "…Row.1" whatever the UI culture.
            yield return new DeskPlateLine(BmkT("Design.Bookmark.Art.Row." + row), line,
                "Design.Bookmark.Art.Row." + k.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Fit all artwork to the zone with one equal scale; after confirmation only the scale is
    /// applied.</summary>
    internal async Task FitBookmarkArtAsync()
    {
        // Proceeds only with an open edit that has no draft errors and an existing panel. Both are
        // kept in locals so the checks after each await can tell whether the session changed.
        if (_bmkEdit is not { DraftErrors.Count: 0 } edit || _bmkPanel is not { } vm) return;
        // This snapshot feeds the fit and is compared again after the dialog to detect edits made
        // in between.
        var before = BookmarkValues();
        var text = await BookmarkTextAsync(before, CancellationToken.None);
        var inputs = BookmarkInputsFor(before, text);
        // The fit runs on the thread pool with no cancellation, so it always finishes even if the
        // user moves on.
        var fit = await Task.Run(() => BookmarkFit.ToZone(inputs), CancellationToken.None);
        // The editor switched to another edit or panel during the await, so this result belongs to
        // the old session and is discarded.
        if (edit != _bmkEdit || vm != _bmkPanel) return;
        if (!fit.Ok)
        {
            // The engine's reason token is localized where a string exists (see BookmarkFitNoneText).
            vm.SetLocalizedStatus(() => BookmarkFitNoneText(fit.Why));
            return;
        }
        // Dialog rows: the current and proposed scale percentages rounded to 2 places, followed by
        // the offset and keep notes.
        var lines = new List<DeskPlateLine>
        {
            new(BmkT("Design.Bookmark.Art.FitScale"), BmkF("Design.Bookmark.Art.FitScaleValue",
                BookmarkParameterResolver.R(fit.FromPercent, 2), BookmarkParameterResolver.R(fit.ScalePercent, 2)), "Design.Bookmark.Art.FitAsk.Scale"),
            new(BmkT("Design.Bookmark.Art.FitOffset"), BmkT("Design.Bookmark.Art.FitOffsetValue"), "Design.Bookmark.Art.FitAsk.Offset"),
            new(BmkT("Design.Bookmark.Art.FitKeep"), BmkT("Design.Bookmark.Art.FitKeepValue"), "Design.Bookmark.Art.FitAsk.Keep"),
        };
        // An unresolved fit adds a row asking the user to verify the result.
        if (!fit.Resolved) lines.Add(new(BmkT("Design.Bookmark.Art.FitVerify"), BmkT("Design.Bookmark.Art.FitUnresolved"), "Design.Bookmark.Art.FitAsk.Unresolved"));
        // Any answer other than "confirm" cancels, and the session is checked again because the
        // dialog awaited.
        if (await AskBookmarkAsync(BmkT("Design.Bookmark.Art.FitTitle"), BmkF("Design.Bookmark.Art.FitBody", _bmkName), "confirm",
                BmkT("Design.Bookmark.Art.FitConfirm"), [], lines, true) != "confirm"
            || edit != _bmkEdit || vm != _bmkPanel)
            return;
        // Comparing canonical forms ignores differences that canonicalization removes and catches
        // real value edits.
        if (BookmarkParameterResolver.Canonical(BookmarkValues()) != BookmarkParameterResolver.Canonical(before))
        {
            // The values changed while the dialog was open, so the confirmed set may no longer match.
            vm.SetLocalizedStatus(() => BmkT("Design.Bookmark.Preset.Stale"));
            return;
        }
        // Only the scale parameter set is applied; the offset and other values stay as they are.
        ApplyBookmarkSet(BookmarkFit.Set(fit.ScalePercent));
    }

    /// <summary>Why the fit found no admissible scale: the engine's reason token as a localized string when
    /// one exists, otherwise the generic text.</summary>
    private static string BookmarkFitNoneText(string? why) =>
        why is { Length: > 0 } w && BookmarkHostStrings.Find("Design.Bookmark.Art.FitNone." + w) is not null
            ? BmkT("Design.Bookmark.Art.FitNone." + w) : BmkT("Design.Bookmark.Art.FitNone");

    /// <summary>Figure of each style's outline side by side on one shared frame, the active style as the
    /// accent. Cached by body input and style.</summary>
    private void ApplyBookmarkStyleFigure(DeskPlateBlockViewModel block, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var active = BookmarkParameterResolver.Style(values);
        // The key holds only the body input key and the active style, so other parameter changes
        // reuse the cached figure.
        string key = $"{BookmarkParameterResolver.BodyInputKey(values)}|{active}";
        if (_bmkStyleFigure?.Key != key)
        {
            // Outlines are split into two lists so the active style can be drawn as a separate
            // accent geometry.
            var outlines = new List<Vector2[]>();            // the other styles
            var activeOutlines = new List<Vector2[]>();      // the style actually selected
            float dx = 0;
            foreach (var style in BookmarkTemplateDefinition.Styles)          // fixed tile order
            {
                var rings = BookmarkStyleOutline(values, style);
                // Styles whose outline cannot be built are skipped without leaving a gap.
                if (rings is not { Count: > 0 }) continue;
                // The bounding box across all rings of this style gives its left edge, right edge
                // and bottom.
                float x0 = rings.Min(r => r.Min(p => p.X)), x1 = rings.Max(r => r.Max(p => p.X)),
                      y0 = rings.Min(r => r.Min(p => p.Y));
                (style == active ? activeOutlines : outlines).AddRange(rings.Select(ring => ring.Select(p => new Vector2(p.X + dx - x0, p.Y - y0)).ToArray()));
                // The next tile starts after this one's width plus a gap of 8; in the example
                // above, dx becomes 48.
                dx += x1 - x0 + 8;
            }
            // An empty result is cached too, so the same key does not retry the build on every
            // call.
            if (outlines.Count + activeOutlines.Count == 0) { _bmkStyleFigure = (key, null, null); }
            else
            {
                // One frame is computed over both lists so the two geometries share the same scale
                // and line up.
                var (sx, sy) = StcFrame([.. outlines, .. activeOutlines]);
                _bmkStyleFigure = (key, outlines.Count > 0 ? FigureGeometry(outlines, sx, sy) : null,
                    activeOutlines.Count > 0 ? FigureGeometry(activeOutlines, sx, sy) : null);
            }
        }
        // The cache was set just above when the key differed, so `Value` is present here.
        var (_, geometry, accent) = _bmkStyleFigure.Value;
        // With nothing to draw, the block keeps whatever figure and caption it already had.
        if (geometry is null && accent is null) return;
        block.Figure = geometry;
        block.FigureAccent = accent;            // the active style
        block.FigureCaption = BmkT("Design.Bookmark.Style.FigureCaption");
    }

    /// <summary>The plaque figure: each head shape's plaque outline on one shared frame, the active head as
    /// the accent. Cached by head and the plaque dimensions.</summary>
    private void ApplyBookmarkPlaqueFigure(DeskPlateBlockViewModel block, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The plaque figure depends on the active head and the four plaque dimensions "q.W",
        // "q.H", "q.rc" and "q.nt".
        var active = BookmarkParameterResolver.Head(values);
        double qw = BookmarkParameterResolver.N(values, "q.W"), qh = BookmarkParameterResolver.N(values, "q.H"),
               qrc = BookmarkParameterResolver.N(values, "q.rc"), qnt = BookmarkParameterResolver.N(values, "q.nt");
        // Invariant round-trip formatting gives equal doubles the same key in any culture.
        string key = FormattableString.Invariant($"{active}|{qw:R}|{qh:R}|{qrc:R}|{qnt:R}");
        if (_bmkPlaqueFigure?.Key != key)
        {
            var outlines = new List<Vector2[]>();                // the other heads
            var activeOutlines = new List<Vector2[]>();          // the active head
            float dx = 0;
            foreach (string head in BookmarkTemplateDefinition.Heads)
            {
                Vector2[][] rings;
                // Building one head's outline can throw for the given dimensions, and that head is
                // then left out.
                try
                {
                    rings = [.. CookieCutterPlanar.ToRings(BookmarkPlaque.Outline(head, qw, qh, qrc, qnt))
                        .Select(r => r.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray())];
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { continue; }
                // A head that yields no rings is skipped and takes no space in the row.
                if (rings.Length == 0) continue;
                float x0 = rings.Min(r => r.Min(p => p.X)), x1 = rings.Max(r => r.Max(p => p.X)),
                      y0 = rings.Min(r => r.Min(p => p.Y));
                (head == active ? activeOutlines : outlines).AddRange(rings.Select(ring => ring.Select(p => new Vector2(p.X + dx - x0, p.Y - y0)).ToArray()));
                // The same gap of 8 separates plaque tiles as in the style figure.
                dx += x1 - x0 + 8;
            }
            // An empty result is cached so this key is not rebuilt on each call.
            if (outlines.Count + activeOutlines.Count == 0) { _bmkPlaqueFigure = (key, null, null); }
            else
            {
                // Shared frame for both geometries, so the active head is drawn at the same scale
                // as the others.
                var (sx, sy) = StcFrame([.. outlines, .. activeOutlines]);
                _bmkPlaqueFigure = (key, outlines.Count > 0 ? FigureGeometry(outlines, sx, sy) : null,
                    activeOutlines.Count > 0 ? FigureGeometry(activeOutlines, sx, sy) : null);
            }
        }
        var (_, geometry, accent) = _bmkPlaqueFigure.Value;
        // Nothing was drawable for this key, so the block is left unchanged.
        if (geometry is null && accent is null) return;
        block.Figure = geometry;
        block.FigureAccent = accent;            // the active head
        block.FigureCaption = BmkT("Design.Bookmark.Plaque.FigureCaption");
    }

    /// <summary>One style's outline under the session's parameters, taken from the face domains the engine
    /// builds for the body; null when it cannot be built.</summary>
    private static IReadOnlyList<Vector2[]>? BookmarkStyleOutline(IReadOnlyDictionary<string, TemplateParameterValue> values, string style)
    {
        // Any of the three caught exception types yields null, which the style figure treats as
        // "skip this style".
        try
        {
            // The session values are re-resolved as if this style were selected, so each tile
            // reflects the current parameters.
            var spec = BookmarkParameterResolver.Resolve(BookmarkParameterResolver.StyleDraft(values, style));
            if (!spec.GeometryReady) return null;                // this style's drawings declare no geometry
            // Only the region of the face domains is used as the outline.
            var (ok, _, _, _, domains) = BookmarkContent.FaceDomains(spec);
            if (!ok || domains is null) return null;
            var rings = new List<Vector2[]>();
            rings.AddRange(CookieCutterPlanar.ToRings(domains.Region).Select(r => r.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray()));
            return rings;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or InvalidDataException) { return null; }
    }

    /// <summary>Plan rows: member size, preset budget, the default check and, when the mesh is drawable,
    /// whether it fits the current device.</summary>
    private IEnumerable<DeskPlateLine> BookmarkSummaryExtraLines(CadPartSetTemplateInstance shown, BookmarkEvaluation? model)
    {
        // The member size row needs a three-component envelope and a material value; the material
        // is rounded to 1 place.
        if (model?.Derived is { Envelope.Count: 3 } derived && derived.Material is { } material)
        {
            yield return new DeskPlateLine(BmkT("Design.Bookmark.Summary.MemberSize"),
                BmkF("Design.Bookmark.Summary.MemberSizeValue", BmkT3(derived.Envelope), BookmarkParameterResolver.R(material, 1)), "Design.Bookmark.Summary.Size");
        }
        string preset = BookmarkParameterResolver.T(shown.Parameters, "preset");
        // The budget row appears only when the preset has a three-component budget.
        var budget = BookmarkTemplateDefinition.PresetBudget(preset);
        if (budget is { Count: 3 })
            yield return new DeskPlateLine(BmkF("Design.Bookmark.Summary.Budget", preset),
                BmkF("Design.Bookmark.Summary.BudgetValue", BmkT3(budget)), "Design.Bookmark.Summary.Budget");
        // The default row reports whether the model is over or within 90, with that value
        // formatted to 2 places.
        if (model is not null)
            yield return new DeskPlateLine(BmkT("Design.Bookmark.Summary.Default"),
                BmkF(model.Default90 ? "Design.Bookmark.Summary.DefaultOver" : "Design.Bookmark.Summary.DefaultIn",
                    BookmarkParameterResolver.R(90, 2)), "Design.Bookmark.Summary.Default");
        // The device check runs only for a drawable model with a mesh, using the pose and the
        // "out.rot" rotation in degrees.
        if (model is { Drawable: true, Mesh: not null })
        {
            var device = BookmarkCurrentDevice();
            string pose = BookmarkParameterResolver.Pose(shown.Parameters);
            double rotateDegrees = BookmarkParameterResolver.N(shown.Parameters, "out.rot");
            yield return new DeskPlateLine(BmkT("Design.Bookmark.Summary.Device"),
                BmkF(model.FitsDevice(device, pose, rotateDegrees) ? "Design.Bookmark.Summary.DeviceFits" : "Design.Bookmark.Summary.DeviceOut",
                    BmkT3(device.Size), device.Id), "Design.Bookmark.Summary.Device");
        }
    }

    /// <summary>Plan rows for the chain: thickness, ramp and slot.</summary>
    private IEnumerable<DeskPlateLine> BookmarkSummaryChainLines(BookmarkEvaluation? model)
    {
        // Without dims there are no chain rows at all.
        if (model?.Dims is not { } d) yield break;
        var derived = model.Derived;
        yield return new DeskPlateLine(BmkT("Design.Bookmark.Summary.Thin"),
            BmkF("Design.Bookmark.Summary.ThinValue", BmkMm(d.Ts), derived.Envelope is { Count: 3 } e ? BmkMm(e[2]) : "—"), "Design.Bookmark.Summary.Thin");
        // The ramp row needs both Y0 and Yj and is omitted when `IsS01` holds for the model's
        // values. The neck part shows the capped or plain text, or a dash when there is no neck.
        if (derived is { Y0: { } y0, Yj: { } yj } && !BookmarkParameterResolver.IsS01(model.Values))
            yield return new DeskPlateLine(BmkT("Design.Bookmark.Summary.Ramp"),
                BmkF("Design.Bookmark.Summary.RampValue", BmkMm(y0), BmkMm(yj), BmkMm(d.Th),
                    derived.Neck is { } n ? BmkF(d.NeckCapped ? "Design.Bookmark.Summary.NeckCapped" : "Design.Bookmark.Summary.Neck", BmkMm(n)) : "—"), "Design.Bookmark.Summary.Ramp");
        // The slot row needs all five values present and a finite A.
        if (derived is { A: { } a, Yl: { } ylow, Yu: { } yup, Tip: { } tip, Free: { } free } && double.IsFinite(a))
            yield return new DeskPlateLine(BmkT("Design.Bookmark.Summary.Slot"),
                BmkF("Design.Bookmark.Summary.SlotValue", BmkMm(a), BmkMm(ylow), BmkMm(yup), BmkMm(tip), BmkMm(free)), "Design.Bookmark.Summary.Slot");
    }
}
