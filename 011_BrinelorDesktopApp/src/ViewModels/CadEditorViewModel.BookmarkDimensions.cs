/*
 * Builds the viewport dimension set for one bookmark template item: notes, linear callouts and
 * reference outlines, all measured off the evaluated bookmark model. BuildBookmarkDimensions
 * resolves the item's world mapping and evaluation, picks the page from the view mode, and then
 * either writes a page-specific note or hands the selected group to BookmarkLayerDimensions. Two
 * local functions, BookmarkLinear and BookmarkNote, are passed in as delegates, so every callout
 * shares one template-to-world transform and one items list. Page-state helpers rank path rows and
 * turn a row state into a display tone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // ------------------------------------------------------------------
    // Template drawing dimensions.
    // ------------------------------------------------------------------
    // Every bookmark carries its own drawing: notes and dimension lines
    // measured off the resolved model (thickness, head and slip, slot
    // geometry, text height and depth, page reference, envelope), with the
    // tool envelope as the default group.  The number is the model's, never
    // a second literal.
    // ------------------------------------------------------------------
    internal static ViewportDimensionSet? BuildBookmarkDimensions(CadDocument document, Guid itemId, string? group,
        bool assemblyView, string viewMode, int progress, TorviNia.Geometry.Templates.Bookmark.BookmarkDevice device,
        TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation? draft = null, Action<TorviNia.Core.Templates.CadPartSetTemplateInstance>? warm = null,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? shown = null, bool measures = true)
    {
        // A missing mapping or a hidden item yields no dimensions at all.
        if (TemplateWorldMapping.Create(document, itemId, assemblyView, "decor.bookmark") is not { } map || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        // A caller-supplied draft is used only when it is drawable. Otherwise the cached
        // evaluation for the saved inputs on this device is looked up.
        var am = draft is { Drawable: true } ? draft : TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluator.TryCached(BookmarkSavedInputs(instance), device);
        // With no cached evaluation, the instance is handed to the warm callback and nothing is
        // drawn this time.
        if (am == null)
        {
            warm?.Invoke(instance);
            return null;
        }
        // A non-drawable evaluation, a missing model, or a 2D bookmark view also returns null.
        if (am is not { Drawable: true, Model: { } m } || IsBookmark2DView(viewMode)) return null;
        var scaled = map.IsScaled;
        // The assembly view always uses the "whole" page, whatever the view mode says.
        var page = assemblyView ? "whole" : viewMode;
        var placement = TorviNia.Geometry.Templates.Bookmark.BookmarkGenerator.TemplateFrame(m).Origin;
        // Pages without their own body matrix fall back to identity, so the points take only the
        // placement offset.
        var own = BookmarkBodyMatrix(am, page, progress) ?? Matrix4x4.Identity;
        var items = new List<ViewportDimension>();
        var env = am.EnvelopeSize;
        var eb = am.EnvelopeBox;
        // Leader offset is 8% of the largest envelope extent, clamped to 3–8. For example, an
        // envelope of 50×20×3 gives 4.0, a 200 extent gives 16 and is clamped to 8, and a 20
        // extent gives 1.6 and is raised to 3.
        var gap = Math.Clamp(Math.Max(env[0], Math.Max(env[1], env[2])) * 0.08, 3.0, 8.0);
        // This is also the value returned when measures is false. In that case the following if
        // governs the whole page chain, so no notes are added, but the reference shapes are still
        // built.
        var result = BookmarkDimensionGroupName("tool");
        if (measures)

        // The print page measures the printed part.
        if (page == "print")
        {
            // The note sits on the envelope's maximum corner, and its leader runs diagonally
            // outward by gap on every axis.
            result = BookmarkDimensionGroupName("out");
            BookmarkNote("print.body", new(eb.X1, eb.Y1, eb.Z1), new(eb.X1 + gap, eb.Y1 + gap, eb.Z1 + gap),
                BmkF("Design.Bookmark.Dim.OutputValue", BookmarkPoseName(am.Spec.Output.Pose), BmkT3(BookmarkOutputEnvelopeOf(am))));
        }
        // The path page carries no distance callouts, only the brief as a note.
        else if (page == "path")
        {
            // Unlike the other pages, the group name here is a translated text, not a
            // BookmarkDimensionGroupName value.
            result = BmkT("Design.Bookmark.Dim.Group.Now");
            var brief = BookmarkBrief(am, progress);
            // The body goes on its own line only when it is non-empty. A dangerous brief gives the
            // note the "locked" tone.
            BookmarkNote("path.reading", new(0, 0, eb.Z1), new(gap, -gap, eb.Z1 + gap),
                brief.Head + (brief.Body.Length > 0 ? "\n" + brief.Body : "") + BmkT("Design.Bookmark.Dim.NowSuffix"), brief.Danger ? "locked" : null);
        }
        else if (page == "front")
        {
            result = BookmarkViewName("front");
            BookmarkNote("front.pose", new(0, eb.Y1, eb.Z1), new(gap, eb.Y1 + gap, eb.Z1 + gap),
                BmkT("Design.Bookmark.Dim.FrontNote"));
        }
        else
        {
            // Every other page lets the requested group choose the callouts. The local functions
            // convert to the BookmarkLinear and BookmarkNote delegates, so they write into this
            // method's items list.
            result = BookmarkLayerDimensions(am, m, group, gap, BookmarkLinear, BookmarkNote);
        }
        var refs = new List<ViewportReference>();
        // Explicitly shown parameter values take priority over the instance's stored parameters
        // when drawing the page shapes.
        foreach (var shape in BookmarkPageShapes(am, page, progress, shown ?? instance.Parameters))
        {
            var points = shape.Points.Select(p => ToViewport(p)).ToArray();
            // Shape points pass through the same transform as the callouts, and labels are wrapped
            // at 40 characters.
            refs.Add(new ViewportReference(points, shape.Closed, shape.Label is null ? null : PlantLabelWrapLabel(shape.Label, 40)) { Tone = shape.Tone });
        }
        return new ViewportDimensionSet(itemId, group, result, items, refs, null);

        // Template points take the placement, then the page's body matrix, into the item's world.
        Vector3 W(double x, double y, double z)
        {
            // The placement is added before the body matrix is applied, and map.Point then takes
            // the result into world space. Coordinates drop to float precision at this step.
            var q = Vector3.Transform(new Vector3((float)(x + placement.X), (float)(y + placement.Y), (float)(z + placement.Z)), own);
            return map.Point(q.X, q.Y, q.Z);
        }

        Vector3 ToViewport(TorviNia.Core.Models.CadVector3 p) => W(p.X, p.Y, p.Z);

        // The label shows the measured length; when scaled it adds the nominal value.
        void BookmarkLinear(string id, string name, (double, double, double) a, (double, double, double) b, (double, double, double) offset, double nominal, int digits = 3)
        {
            // All three points are transformed, so the offset becomes a world vector (tip − start)
            // that follows any rotation in the body matrix.
            var start = W(a.Item1, a.Item2, a.Item3);
            var end = W(b.Item1, b.Item2, b.Item3);
            var tip = W(a.Item1 + offset.Item1, a.Item2 + offset.Item2, a.Item3 + offset.Item3);
            // The length is measured between the mapped world points, so it reflects whatever
            // map.Point does to size. The nominal model value is appended only when the mapping is
            // scaled.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                name + " " + TorviNia.Core.Templates.BookmarkParameterResolver.R(Vector3.Distance(start, end), digits) + " mm"
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", TorviNia.Core.Templates.BookmarkParameterResolver.R(nominal, digits)) : ""), id));
        }

        // A "locked" note carries that tone, so the viewport marks it.
        void BookmarkNote(string id, (double, double, double) at, (double, double, double) toward, string text, string? tone = null) =>
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, W(at.Item1, at.Item2, at.Item3),
                W(toward.Item1, toward.Item2, toward.Item3), Vector3.Zero, PlantLabelWrapLabel(text, 40), id) { Tone = tone });
    }

    /// <summary>
    /// Hit maps to "danger"; Poss, PTouch and Touch all map to "strong". A null state or any other
    /// state gives no tone.
    /// </summary>
    private static string? BookmarkPageTone(TorviNia.Geometry.Templates.Bookmark.BookmarkPathState? state) => state switch
    {
        TorviNia.Geometry.Templates.Bookmark.BookmarkPathState.Hit => "danger",
        TorviNia.Geometry.Templates.Bookmark.BookmarkPathState.Poss => "strong", TorviNia.Geometry.Templates.Bookmark.BookmarkPathState.PTouch => "strong",
        TorviNia.Geometry.Templates.Bookmark.BookmarkPathState.Touch => "strong",
        _ => null,
    };

    // rows of the asked kind plus the pgA row; the first one by state priority wins
    private static TorviNia.Geometry.Templates.Bookmark.BookmarkRowReading? BookmarkPageState(
        TorviNia.Geometry.Templates.Bookmark.BookmarkPathReading at, TorviNia.Geometry.Templates.Bookmark.BookmarkRowKind kind)
    {
        // The pgA row is always considered, whatever kind is asked for.
        var rows = at.Rows.Where(r => r.Kind == kind || r.Id == "pgA").ToArray();
        // States are tried in falling priority, so one Hit row beats any number of Touch rows.
        // Rows in other states are never returned, and null comes back when none match.
        foreach (var state in new[] { TorviNia.Geometry.Templates.Bookmark.BookmarkPathState.Hit, TorviNia.Geometry.Templates.Bookmark.BookmarkPathState.Poss, TorviNia.Geometry.Templates.Bookmark.BookmarkPathState.PTouch, TorviNia.Geometry.Templates.Bookmark.BookmarkPathState.Touch })
            if (rows.FirstOrDefault(r => r.State == state) is { } row) return row;
        return null;
    }

    private static string BookmarkLayerDimensions(TorviNia.Geometry.Templates.Bookmark.BookmarkEvaluation model,
        TorviNia.Geometry.Templates.Bookmark.BookmarkModel m, string? group, double gap, BookmarkLinear linear, BookmarkNote note)
    {
        var chain = m.Chain;
        var dims = m.Dims;
        var env = model.EnvelopeSize;
        var eb = model.EnvelopeBox;
        string result;
        // Top thickness is the base height used by the tex and ref groups.
        var t = chain.TopThickness;
        // A null or unrecognised group falls through to the default envelope callouts.
        switch (group)
        {
            case "thin":
            {
                // The thickness note is anchored at mid-width, at most 10 along the length, or a
                // quarter of the length on short parts.
                note("thin.ts", new(chain.W / 2, Math.Min(10, chain.L / 4), chain.Ts), new(chain.W / 2 + gap, Math.Min(10, chain.L / 4) - gap, chain.Ts + gap),
                    BmkF("Design.Bookmark.Dim.Thin", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Ts, 3)));
                // Non-S01 chains describe the ramp and head; S01 chains describe the slip end
                // instead.
                if (!chain.IsS01)
                {
                    note("thin.y0", new(chain.W / 2, chain.Y0, chain.Ts), new(chain.W / 2 + gap, chain.Y0 - gap / 2, chain.Ts + gap),
                        BmkF("Design.Bookmark.Dim.RampStart", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Y0, 2)));
                    note("thin.yj", new(chain.W / 2, chain.Yj, chain.Th), new(chain.W / 2 + gap, chain.Yj + gap / 2, chain.Th + gap),
                        BmkF("Design.Bookmark.Dim.RampEnd", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Yj, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Lam, 2)));
                    // The neck text appears only when the model reports a neck. The constant 4 is
                    // formatted as its second value.
                    var neck = dims.Neck is { } nec0
                        ? BmkF("Design.Bookmark.Dim.Neck", TorviNia.Core.Templates.BookmarkParameterResolver.R(nec0, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(4, 2))
                        : "";
                    // A neck under 3.95 marks the head note "locked". When Neck is null, the
                    // lifted comparison is false, so the note is not locked.
                    note("thin.head", new(chain.Wq / 2 - 3, chain.Yj + chain.H / 2, chain.Th), new(chain.Wq / 2 - 3 + gap, chain.Yj + chain.H / 2 + gap, chain.Th + gap),
                        BmkF("Design.Bookmark.Dim.Head", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Th, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Wq, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.H, 2), neck), dims.Neck < 3.95 ? "locked" : null);
                }
                else
                {
                    var head = chain.RoundEnd ? BmkT("Design.Bookmark.Dim.SlipRound") : BmkF("Design.Bookmark.Dim.SlipCorner", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Brc, 2));
                    // A missing hole-edge distance is formatted from NaN rather than skipped.
                    var hole = chain.Hole ? BmkF("Design.Bookmark.Dim.Hole", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Hd, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(dims.HoleEdge ?? double.NaN, 2)) : "";
                    note("thin.slip", new(0, chain.L, chain.Ts), new(gap, chain.L + gap, chain.Ts + gap), head + hole);
                }
                result = BookmarkDimensionGroupName("thin");
                break;
            }
            case "slot":
                // Slot callouts need an S03 chain with finite strip width, slot top and tip. Any
                // other case gets the single fallback note.
                if (chain.IsS03 && double.IsFinite(chain.A) && double.IsFinite(chain.Yu) && double.IsFinite(chain.Tip))
                {
                    // Strip and tongue notes are anchored halfway between the slot top and the
                    // tip.
                    var mc = (chain.Yu + chain.Tip) / 2;

                    // The strip note is locked when the strip is narrower than its minimum.
                    note("slot.strip", new(chain.T / 2 + chain.G + chain.A / 2, mc, chain.Ts), new(chain.T / 2 + chain.G + chain.A / 2 + gap, mc + gap, chain.Ts + gap),
                        BmkF("Design.Bookmark.Dim.Strip", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.A, 3), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.AMin, 2)), chain.A < chain.AMin ? "locked" : null);
                    // Tongue and tip leaders go to the negative side, at twice the gap, so they
                    // stay clear of the right-hand notes.
                    note("slot.tongue", new(0, mc, chain.Ts), new(-gap * 2, mc + gap, chain.Ts + gap),
                        BmkF("Design.Bookmark.Dim.Tongue", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.T, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Free, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Ls, 2)));
                    note("slot.top", new(chain.T / 2 + chain.G / 2, chain.Yu, chain.Ts), new(chain.T / 2 + chain.G / 2 + gap, chain.Yu + gap / 2, chain.Ts + gap),
                        BmkF("Design.Bookmark.Dim.SlotTop", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Yu, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Gr, 2)));
                    note("slot.tip", new(0, chain.Yl + chain.G / 2, chain.Ts), new(-gap * 2, chain.Yl + chain.G / 2 - gap, chain.Ts + gap),
                        BmkF("Design.Bookmark.Dim.SlotTip", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Tip, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Yl, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.G, 2)));
                    // The tail anchor is clamped at y = 0. The note is locked when the tail length
                    // Yl is below TMin.
                    note("slot.tail", new(chain.W / 2, Math.Max(0, chain.Yl / 2), chain.Ts), new(chain.W / 2 + gap, Math.Max(0, chain.Yl / 2) - gap, chain.Ts + gap),
                        BmkF("Design.Bookmark.Dim.Tail", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Yl, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.TMin, 2)), chain.Yl < chain.TMin ? "locked" : null);
                }
                else
                {
                    // Every chain that is not S01 uses the S02 text here, including an S03 chain
                    // whose values are not finite.
                    note("slot.none", new(0, chain.L / 2, chain.Ts), new(gap, chain.L / 2 + gap, chain.Ts + gap), BmkT(chain.IsS01 ? "Design.Bookmark.Dim.SlotNoneS01" : "Design.Bookmark.Dim.SlotNoneS02"));
                }
                result = BookmarkDimensionGroupName("slot");
                break;
            case "tex":
            {
                // The result is set before the early breaks, so an empty field still returns the
                // tex group with no notes.
                result = BookmarkDimensionGroupName("tex");
                if (m.Field is not { HasContent: true } field) break;
                // A field whose marked outline has no bounds also ends the group without notes.
                var bx = TorviNia.Geometry.Templates.CookieCutter.CookieCutterPlanar.Bounds(field.Marked); if (!bx.HasValue) break;
                var bx1 = bx.Value;
                // Engraved text sits at the top face, while relief text sits on top of the relief
                // height.
                var t2 = t + (chain.Neg ? 0 : chain.Hr);
                // The height note is added only when an actual height was measured. Missing ink
                // sizes format as NaN.
                if (dims.ActualHeight is { } ah) note("tex.height", new(bx1.X1, (bx1.Y0 + bx1.Y1) / 2, t2), new(bx1.X1 + gap, (bx1.Y0 + bx1.Y1) / 2 + gap, t2 + gap),
                    BmkF("Design.Bookmark.Dim.TextHeight", TorviNia.Core.Templates.BookmarkParameterResolver.R(ah, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(dims.InkWidth ?? double.NaN, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(dims.InkHeight ?? double.NaN, 2)));
                // The depth note hangs off the minimum corner of the text bounds. Engraved text
                // reports depth and residual; relief reports its height and the total top height.
                note("tex.depth", new(bx1.X0, bx1.Y0, t2), new(bx1.X0 - gap, bx1.Y0 - gap, t2 + gap),
                    chain.Neg ? BmkF("Design.Bookmark.Dim.Engrave", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.D, 3), TorviNia.Core.Templates.BookmarkParameterResolver.R(dims.Residual ?? double.NaN, 2)) : BmkF("Design.Bookmark.Dim.Relief", TorviNia.Core.Templates.BookmarkParameterResolver.R(chain.Hr, 2), TorviNia.Core.Templates.BookmarkParameterResolver.R(t + chain.Hr, 2)));
                break;
            }
            case "ref":
            {
                // Page callouts need evaluated relations with both a page and a position.
                if (model.Relations is { Evaluated: true, Page: { } cp, Position: { } place } relations)
                {
                    // The cover part is included only when the target has a top value.
                    var cover = relations.Target is { Top: { } tt } targ
                        ? BmkF("Design.Bookmark.Dim.PageCover", TorviNia.Core.Templates.BookmarkParameterResolver.G(tt), TorviNia.Core.Templates.BookmarkParameterResolver.G(targ.UpperMargin))
                        : "";
                    note("ref.page", new(0, chain.L / 2, t), new(gap, chain.L / 2 + gap, t + gap),
                        BmkF("Design.Bookmark.Dim.Page", TorviNia.Core.Templates.BookmarkParameterResolver.R(cp.Gz, 3), TorviNia.Core.Templates.BookmarkParameterResolver.R(place.Depth, 2), cover, BookmarkChoiceName("pg.src", model.Spec.Page.Source)));
                }
                else
                {
                    // An explicit Off scope gets its own text. Null relations, or any other
                    // failure, read as unknown.
                    note("ref.none", new(0, chain.L / 2, t), new(gap, chain.L / 2 + gap, t + gap),
                        BmkT(model.Relations?.Scope == TorviNia.Geometry.Templates.Bookmark.BookmarkScope.Off ? "Design.Bookmark.Dim.PageOff" : "Design.Bookmark.Dim.PageUnknown"));
                }
                result = BookmarkDimensionGroupName("ref");
                break;
            }
            case "out":
                // This gives the same content and placement as the print page note.
                note("out.envelope", new(eb.X1, eb.Y1, eb.Z1), new(eb.X1 + gap, eb.Y1 + gap, eb.Z1 + gap),
                    BmkF("Design.Bookmark.Dim.OutputValue", BookmarkPoseName(model.Spec.Output.Pose), BmkT3(BookmarkOutputEnvelopeOf(model))));
                result = BookmarkDimensionGroupName("out");
                break;
            default:
                // The X callout runs along the low-Y edge, offset toward −Y. The Y callout runs up
                // the high-X edge, offset toward +X.
                linear("tool.x", BmkT("Design.Bookmark.Dim.EnvelopeX"), new(eb.X0, eb.Y0, 0), new(eb.X1, eb.Y0, 0), new(0, -gap, 0), env[0]);
                linear("tool.y", BmkT("Design.Bookmark.Dim.EnvelopeY"), new(eb.X1, eb.Y0, 0), new(eb.X1, eb.Y1, 0), new(gap, 0, 0), env[1]);
                // The vertical callout stands at the high-X, high-Y corner. It is offset 1.4 × gap
                // in X so it clears the Y callout.
                linear("tool.z", BmkT("Design.Bookmark.Dim.EnvelopeZ"), new(eb.X1, eb.Y1, eb.Z0), new(eb.X1, eb.Y1, eb.Z1), new(gap * 1.4, 0, 0), env[2]);
                // The over-90 note is added only when the model sets Default90.
                if (model.Default90) note("tool.over90", new(eb.X1, eb.Y1, eb.Z1), new(eb.X1 + gap, eb.Y1 + gap, eb.Z1 + gap), BmkT("Design.Bookmark.Dim.Over90"));
                result = BookmarkDimensionGroupName("tool");
                break;
        }
        return result;
    }
}
