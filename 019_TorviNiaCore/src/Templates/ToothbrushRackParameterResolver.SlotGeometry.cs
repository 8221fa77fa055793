/*
 * Turns flat template parameter values into handle, hole and level geometry for the toothbrush
 * rack, and checks candidate parameter fixes. HandleOf reads one slot's scoped keys into a stack
 * of handle segments. That stack is either up to three measured steps, or a main body with an
 * optional tail. MaxIn and MaxOver find the widest segment over a height span, LevelsOf derives
 * the floor-based heights, and SlotOf combines these into one slot with its hole diameters.
 * ShapeOf, ShapePolygon, HandleSections and HeadPolygon turn a slot into outlines and height
 * bands, and SegmentText phrases a segment. Verify re-evaluates the full parameter set for each
 * candidate edit set and keeps only the sets that clear the target issue without adding new issue
 * codes.
 */
using System.Globalization;
using TorviNia.Core.Models;

namespace TorviNia.Core.Templates;

public static partial class ToothbrushRackParameterResolver
{
    /// <summary>
    /// Each candidate carries the parameter being changed, its proposed values and the full set of
    /// edits. Every edit set is applied to the original values, so candidates do not build on each
    /// other. At most three accepted fixes are returned.
    /// </summary>
    private static IReadOnlyList<ToothbrushRackFix> Verify(IReadOnlyDictionary<string, TemplateParameterValue> values, TemplateValidationIssue issue, ToothbrushRackIssueContext ctx, List<(string Param, object[] Values, Dictionary<string, TemplateParameterValue> After)> cands, bool warn, CancellationToken token)
    {
        var before = EvaluateCached(values, token);
        // These are the baseline issue codes and warn-level note codes. A candidate is rejected
        // for any issue code missing from the first set, while new warn codes are only reported
        // with the fix.
        var typesBefore = before.Issues.Select(i => i.Code).ToHashSet(StringComparer.Ordinal);
        var warnBefore = before.Notes.Where(n => n.Level == "warn").Select(n => n.Code).ToHashSet(StringComparer.Ordinal);

        var ok = new List<ToothbrushRackFix>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (param, vals, rest) in cands)
        {
            token.ThrowIfCancellationRequested();

            // The dedup key is the edits sorted ordinally by key and joined as key=value.
            // Candidates with the same edits in any order are evaluated once, and the first one
            // wins.
            var key = string.Join(';', rest.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value.ToInvariantString()));
            if (!seen.Add(key))
            {
                continue;
            }

            // SyncDerived runs after Apply so that derived parameters follow the edited ones
            // before evaluation.
            var after = EvaluateCached(SyncDerived(Apply(values, rest)), token);
            // For a warning, the issue counts as cleared when no note with that code remains at
            // the same position. For an error, a remaining issue with that code blocks the fix if
            // it names the same parameter, has an equal Pair, or has no Pair at all. Contexts is
            // read at the issue's index, so it must line up with Issues.
            var cleared = warn
                ? !after.Notes.Any(n => n.Code == issue.Code && n.Position == ctx.Position)
                : !after.Issues.Select((i, k) => (i, k)).Any(p => p.i.Code == issue.Code
                    && (p.i.ParameterId == issue.ParameterId
                        || (after.Contexts[p.k].Pair is { } at && ctx.Pair is { } bt && at.SequenceEqual(bt))
                        || after.Contexts[p.k].Pair is null));
            var newTypes = after.Issues.Where(i => !typesBefore.Contains(i.Code)).ToList();
            var newWarn = after.Notes.Where(n => n.Level == "warn" && !warnBefore.Contains(n.Code)).Select(n => n.Code).Distinct().ToList();

            // Issues of codes that already existed may remain. They are counted in RemainingCount,
            // which the final ordering uses to put fully clearing fixes first.
            if (cleared && newTypes.Count == 0)
            {
                // Proposed values are stored as invariant-culture strings, with null becoming an
                // empty string.
                ok.Add(new ToothbrushRackFix(issue.Code, issue.ParameterId, param, vals.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").ToList(), FixPhrase(param, vals), rest, after.Issues.Count, newWarn));
            }
        }

        // Сначала исправления, после которых не остаётся отказов; затем исходный порядок кандидатов.
        return ok.Select((x, i) => (x, i)).OrderBy(p => p.x.RemainingCount > 0 ? 1 : 0).ThenBy(p => p.i).Select(p => p.x).Take(3).ToList();
    }

    /// <summary>
    /// Описанный круг прямоугольника <c>a×b</c> со скруглёнными углами радиуса <c>rc</c>: его диаметр.
    /// </summary>
    /// <code>d = √((a−2·rc)² + (b−2·rc)²) + 2·rc</code>
    public static double Circumscribed(double a, double b, double rc) => Math.Sqrt(((a - (2 * rc)) * (a - (2 * rc))) + ((b - (2 * rc)) * (b - (2 * rc)))) + (2 * rc);

    public static ToothbrushRackHandle HandleOf(IReadOnlyDictionary<string, TemplateParameterValue> values, string scope)
    {
        // Every key goes through BrushId with the scope, so each slot reads its own handle
        // parameters.
        string K(string s) => ToothbrushRackTemplateDefinition.BrushId(scope, s);
        double V(string v) => N(values, K(v));
        bool Has(string w) => Known(values, K(w));

        var errors = new List<ToothbrushRackHandleError>();
        // In segmented mode, up to three steps are laid end to end from z=0, and step k ends at zk
        // with diameter dk.
        if (E(values, K("mm")) == "seg")
        {
            var segments = new List<ToothbrushRackSegment>();
            var z = 0.0;
            // Step 1 is read whether known or not. A later step stops the loop when both its z and
            // d are missing, and a half-filled pair records segPair. Example: z1=40, d1=12, z2=90,
            // d2=15 and nothing for step 3 give [0,40] at 12 and [40,90] at 15, with cover 90.
            for (var k = 1; k <= 3; k++)
            {
                var zId = "z" + k.ToString();
                var dId = "d" + k.ToString();
                var hasZ = k == 1 || Has(zId);
                var hasD = k == 1 || Has(dId);
                if (!hasZ && !hasD)
                {
                    break;
                }

                if (!hasZ || !hasD)
                {
                    errors.Add(new ToothbrushRackHandleError("segPair", k, double.NaN, double.NaN));
                    break;
                }

                var z1 = V(zId);
                var d = V(dId);
                // Each end must exceed the previous one by more than Eps, and the negated test
                // also rejects NaN. An error ends the loop, but the steps gathered so far are
                // still returned.
                if (!(z1 > z + Eps))
                {
                    errors.Add(new ToothbrushRackHandleError("segOrder", k, z, z1));
                    break;
                }

                segments.Add(new ToothbrushRackSegment(z, z1, d, k, new ToothbrushRackSection(false, d, 0, 0, 0)));
                z = z1;
            }

            // Cover is the last accepted end, and it stays 0 if step 1 fails.
            return new ToothbrushRackHandle(segments, z, "seg", null, null, errors);
        }

        // A rectangular section takes the circumscribed diameter of its rounded rectangle as its
        // diameter. A circular one reads dP.
        var rect = E(values, K("sec")) == "rect";
        var section = rect ? new ToothbrushRackSection(true, Circumscribed(V("ra"), V("rb"), V("rr")), V("ra"), V("rb"), V("rr")) : null;
        var diameter = section?.Diameter ?? V("dP");
        var cover = V("cov");
        var shape = section ?? new ToothbrushRackSection(false, diameter, 0, 0, 0);
        var hasTailZ = Has("zL");
        var hasTailD = Has("dL");
        // A tail needs both zL and dL. With only one of them, tailSegPair is recorded and the
        // single-segment handle below is returned.
        if (hasTailZ != hasTailD)
        {
            errors.Add(new ToothbrushRackHandleError("tailSegPair", 0, double.NaN, double.NaN));
        }
        else if (hasTailZ)
        {
            var tailZ = V("zL");
            var tailD = V("dL");
            // The tail must end below the cover by more than Eps. Otherwise tailSegOrder is
            // recorded and the handle has no tail.
            if (!(tailZ < cover - Eps))
            {
                errors.Add(new ToothbrushRackHandleError("tailSegOrder", 0, tailZ, cover));
            }
            else
            {
                // The tail segment has index -1 and is always circular. The main segment keeps its
                // rect or circular shape and runs from the tail end to the cover.
                return new ToothbrushRackHandle(
                    new[]
                    {
                        new ToothbrushRackSegment(0, tailZ, tailD, -1, new ToothbrushRackSection(false, tailD, 0, 0, 0)),
                        new ToothbrushRackSegment(tailZ, cover, diameter, 0, shape),
                    },
                    cover,
                    rect ? "rect" : "circ",
                    section,
                    (tailZ, tailD),
                    errors);
            }
        }

        return new ToothbrushRackHandle(new[] { new ToothbrushRackSegment(0, cover, diameter, 0, shape) }, cover, rect ? "rect" : "circ", section, null, errors);
    }

    /// <summary>
    /// Finds the widest segment that overlaps [s0,s1] by more than Eps, so segments that only touch
    /// an end are ignored. On a tie the first segment is kept. With no match the diameter is NaN
    /// and the segment is null. The flag tells whether the cover reaches s1 within Eps.
    /// </summary>
    public static ToothbrushRackSpan MaxIn(ToothbrushRackHandle handle, double s0, double s1)
    {
        ArgumentNullException.ThrowIfNull(handle);
        var max = double.NegativeInfinity;
        ToothbrushRackSegment? best = null;
        foreach (var segment in handle.Segments)
        {
            if (segment.Z1 > s0 + Eps && segment.Z0 < s1 - Eps && segment.Diameter > max)
            {
                max = segment.Diameter;
                best = segment;
            }
        }

        return new ToothbrushRackSpan(best is null ? double.NaN : max, best, handle.Cover >= s1 - Eps);
    }

    /// <summary>
    /// Works like MaxIn, but the span is widened by Eps, so touching segments count. With [0,40] at
    /// 12 and [40,90] at 15, MaxIn(0,40) gives 12 while MaxOver(0,40) gives 15.
    /// </summary>
    public static ToothbrushRackSpan MaxOver(ToothbrushRackHandle handle, double s0, double s1)
    {
        ArgumentNullException.ThrowIfNull(handle);
        var max = double.NegativeInfinity;
        ToothbrushRackSegment? best = null;
        foreach (var segment in handle.Segments)
        {
            if (segment.Z1 > s0 - Eps && segment.Z0 < s1 + Eps && segment.Diameter > max)
            {
                max = segment.Diameter;
                best = segment;
            }
        }

        return new ToothbrushRackSpan(best is null ? double.NaN : max, best, handle.Cover >= s1 - Eps);
    }

    /// <summary>
    /// S01 and S02 fix the form. Any other style lets rk.form decide, and any value other than
    /// cells means holes.
    /// </summary>
    public static string Form(IReadOnlyDictionary<string, TemplateParameterValue> values) => E(values, "style") switch
    {
        "S01" => "holes",
        "S02" => "cells",
        _ => E(values, "rk.form") == "cells" ? "cells" : "holes",
    };

    /// <summary>
    /// Heights are measured from the floor, which is the foot (tr.hT for S03, hFt otherwise) plus
    /// the bottom tB. Example: H=100, tB=3, hFt=7, h.tg=20 give floor 10 and mustPass 90. The guide
    /// band is then 70..90 for holes or 85..90 for cells.
    /// </summary>
    public static ToothbrushRackLevels LevelsOf(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var tray = E(values, "style") == "S03";
        var form = Form(values);
        var height = N(values, "H");
        var bottom = N(values, "tB");
        var foot = tray ? N(values, "tr.hT") : N(values, "hFt");
        var floor = foot + bottom;
        var tongue = N(values, "h.tg");
        var top = height;
        var underTongue = height - tongue;
        var mustPass = form == "holes" ? top - floor : height - floor;
        // Cells use only the top 5 units, clamped at 0. Holes use the span from the underside of
        // the tongue up to the top.
        var band0 = form == "holes" ? underTongue - floor : Math.Max(0, height - floor - 5);
        var band1 = form == "holes" ? top - floor : height - floor;
        return new ToothbrushRackLevels(tray, form, height, bottom, foot, floor, top, underTongue, tongue, mustPass, band0, band1);
    }

    /// <summary>
    /// Mixes the slot's scoped keys with shared ones such as t.hl, t.dd and h.ch.
    /// </summary>
    public static ToothbrushRackSlot SlotOf(IReadOnlyDictionary<string, TemplateParameterValue> values, string id, string label, ToothbrushRackLevels levels)
    {
        ArgumentNullException.ThrowIfNull(levels);
        var scope = ToothbrushRackTemplateDefinition.ScopeOf(E(values, "per"), id);
        string K(string r) => ToothbrushRackTemplateDefinition.BrushId(scope, r);

        var handle = HandleOf(values, scope);
        var use = B(values, K("use"));
        // need is the widest handle part touching the span from 0 up to mustPass, which the hole
        // has to let through.
        var need = MaxOver(handle, 0, levels.MustPass);
        var ringHeight = N(values, "t.hl");
        // low is the widest part strictly inside the ring height. dLow is the larger of low and
        // the tail contact dT, or dT alone when no segment overlaps.
        var low = MaxIn(handle, 0, ringHeight);
        var tailContact = N(values, K("dT"));
        var dLow = double.IsFinite(low.Diameter) ? Math.Max(tailContact, low.Diameter) : tailContact;
        var manual = E(values, K("hm")) == "manual";
        var d = double.NaN;
        var dt = double.NaN;
        var delta = N(values, K("dd"));
        // Manual mode reads D and Dt as given and sets delta to D minus need. Automatic mode with
        // use adds dd to need and t.dd to dLow. An unused automatic slot keeps D and Dt as NaN,
        // and a NaN need also makes D NaN.
        if (manual)
        {
            d = N(values, K("D"));
            dt = N(values, K("Dt"));
            delta = d - need.Diameter;
        }
        else if (use)
        {
            d = need.Diameter + N(values, K("dd"));
            dt = dLow + N(values, "t.dd");
        }

        var chamfer = N(values, "h.ch");
        var measureMode = E(values, K("mm"));
        // A segmented handle takes its guide width from the widest part over the guide band. Other
        // modes read dG directly, with no segment and the cover flag set.
        var guide = measureMode == "seg" ? MaxOver(handle, levels.Band0, levels.Band1) : new ToothbrushRackSpan(N(values, K("dG")), null, true);
        // A head is built only for a used slot whose L, hw, ht and hh are all known. Length
        // follows the same use-and-L rule and is NaN otherwise.
        var hasLength = use && Known(values, K("L"));
        var head = hasLength && Known(values, K("hw")) && Known(values, K("ht")) && Known(values, K("hh"))
            ? new ToothbrushRackHead(N(values, K("L")), N(values, K("hw")), N(values, K("ht")), N(values, K("hh")), E(values, K("ho")))
            : null;

        // Dtop widens D by the chamfer on both sides. Orient is 'n' for circular handles and 'r'
        // for rectangular ones.
        return new ToothbrushRackSlot
        {
            Id = id,
            Scope = scope,
            Label = label,
            Use = use,
            Manual = manual,
            MeasureMode = measureMode,
            Handle = handle,
            Need = need,
            D = d,
            Dt = dt,
            Dtop = d + (2 * chamfer),
            Guide = guide,
            TailContact = tailContact,
            Length = hasLength ? N(values, K("L")) : double.NaN,
            Head = head,
            RingHeight = ringHeight,
            Low = low,
            DLow = dLow,
            Orient = handle.Rect is null ? 'n' : 'r',
            Delta = delta,
        };
    }

    /// <summary>
    /// A circular section becomes a circle of half its diameter. A rectangular section under orient
    /// 'n' or 'r' is also treated as a circle of its circumscribed radius, with both flags set. Any
    /// other orient keeps the rectangle, with A along x for 'x' and B along x otherwise.
    /// </summary>
    public static ToothbrushRackShape ShapeOf(ToothbrushRackSlot slot, ToothbrushRackSegment segment)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentNullException.ThrowIfNull(segment);
        var section = segment.Shape;
        if (!section.IsRect)
        {
            return new ToothbrushRackShape(false, section.Diameter / 2, 0, 0, 0, false, false, section, '\0');
        }

        if (slot.Orient is 'n' or 'r')
        {
            return new ToothbrushRackShape(false, section.Diameter / 2, 0, 0, 0, true, true, section, '\0');
        }

        var sideX = slot.Orient == 'x' ? section.A : section.B;
        var sideY = slot.Orient == 'x' ? section.B : section.A;
        return new ToothbrushRackShape(true, section.Diameter / 2, sideX / 2, sideY / 2, section.Corner, false, false, section, slot.Orient);
    }

    /// <summary>
    /// A circle uses n points around (cx,cy). A rounded rectangle is built from the half-extents
    /// and the corner radius.
    /// </summary>
    public static CadVector2[] ShapePolygon(ToothbrushRackShape shape, double cx, double cy, int n = 24)
    {
        ArgumentNullException.ThrowIfNull(shape);
        if (!shape.IsRect)
        {
            return ToothbrushRackPolygons.Circle(cx, cy, shape.Radius, n);
        }

        return ToothbrushRackPolygons.RoundedRectangle(shape.HalfX, shape.HalfY, shape.Corner, cx, cy);
    }

    /// <summary>
    /// Segments no longer than Eps are dropped, and the rest are clipped at top. If top lies above
    /// every segment end, one more band flagged true repeats the last segment's shape. Example:
    /// [0,40] and [40,90] with top 60 give [0,40] and [40,60]. With top 120 they give [0,40],
    /// [40,90] and [90,120].
    /// </summary>
    public static IReadOnlyList<ToothbrushRackHandleSection> HandleSections(ToothbrushRackSlot slot, double top)
    {
        ArgumentNullException.ThrowIfNull(slot);
        var sections = new List<ToothbrushRackHandleSection>();
        var segments = slot.Handle.Segments.Where(g => g.Z1 > g.Z0 + Eps).ToList();
        var reach = 0.0;
        foreach (var segment in segments)
        {
            var z1 = Math.Min(segment.Z1, top);
            if (z1 > segment.Z0 + Eps)
            {
                sections.Add(new ToothbrushRackHandleSection(segment.Z0, z1, ShapeOf(slot, segment), segment, false));
            }

            // reach uses the unclipped end, so the extension band starts where the handle really
            // ends.
            reach = Math.Max(reach, segment.Z1);
        }

        if (segments.Count > 0 && top > reach + Eps)
        {
            var last = segments[^1];
            sections.Add(new ToothbrushRackHandleSection(reach, top, ShapeOf(slot, last), last, true));
        }

        return sections;
    }

    /// <summary>
    /// Orientation x lays the width along x, and y lays it along y. Any other value gives a
    /// 24-point circle whose radius is half the diagonal of width by thickness, so it encloses the
    /// head at any turn.
    /// </summary>
    public static CadVector2[] HeadPolygon(double x, double y, ToothbrushRackHead head)
    {
        ArgumentNullException.ThrowIfNull(head);
        var halfWidth = head.Width / 2;
        var halfThickness = head.Thickness / 2;
        return head.Orientation switch
        {
            "x" => new[]
            {
                new CadVector2(x - halfWidth, y - halfThickness),
                new CadVector2(x + halfWidth, y - halfThickness),
                new CadVector2(x + halfWidth, y + halfThickness),
                new CadVector2(x - halfWidth, y + halfThickness),
            },
            "y" => new[]
            {
                new CadVector2(x - halfThickness, y - halfWidth),
                new CadVector2(x + halfThickness, y - halfWidth),
                new CadVector2(x + halfThickness, y + halfWidth),
                new CadVector2(x - halfThickness, y + halfWidth),
            },
            _ => ToothbrushRackPolygons.Circle(x, y, Math.Sqrt((head.Width * head.Width) + (head.Thickness * head.Thickness)) / 2, 24),
        };
    }

    /// <summary>
    /// Gives the rest level plus the length minus the head height, or minus 0 without a head.
    /// Example: zRest=10, L=190, hh=30 give 170. The result is NaN when no length is known.
    /// </summary>
    public static double HandleTop(ToothbrushRackSlot slot, double zRest)
    {
        ArgumentNullException.ThrowIfNull(slot);
        if (!double.IsFinite(slot.Length))
        {
            return double.NaN;
        }

        return zRest + slot.Length - (slot.Head?.Height ?? 0);
    }

    /// <summary>
    /// Checks run in this order: tail, numbered steps, then the main segment as rect or circle. All
    /// numbers are rounded to 2 places.
    /// </summary>
    public static string SegmentText(ToothbrushRackSegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        if (segment.IsTail)
        {
            return Phrase("seg.tail", new object[] { R(segment.Z0, 2), R(segment.Z1, 2), R(segment.Diameter, 2) });
        }

        if (segment.Index > 0)
        {
            return Phrase("seg.k", new object[] { segment.Index, R(segment.Z0, 2), R(segment.Z1, 2), R(segment.Diameter, 2) });
        }

        if (segment.Shape.IsRect)
        {
            return Phrase("seg.rect", new object[] { R(segment.Z0, 2), R(segment.Z1, 2), R(segment.Shape.A, 2), R(segment.Shape.B, 2), R(segment.Diameter, 2) });
        }

        return Phrase("seg.main", new object[] { R(segment.Z0, 2), R(segment.Z1, 2), R(segment.Diameter, 2) });
    }
}
