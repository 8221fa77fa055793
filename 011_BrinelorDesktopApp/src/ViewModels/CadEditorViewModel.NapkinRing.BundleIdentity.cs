/*
 * Builds the napkin-ring editor's dimension annotations for each layer group, the 3D bundle
 * cylinders shown in the viewport, and the status text for a template instance's identity and
 * migration state. NapkinRingLayerDimensions reads the evaluated chain, dims and envelope, and
 * pushes each measurement through the caller's linear and note callbacks. NapkinRingBundleShapes
 * turns the napkin spec into segments. It tones each segment by the most severe path state found
 * for it at the current path point, then adds hull cylinders for the uncovered stretches of a
 * partial bundle. The identity helpers decide whether an instance needs migration and compose its
 * localized status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using TorviNia.Geometry.Templates.HandStamp;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Emits one group's dimensions through the callbacks and returns that group's caption. "net",
    /// "out" and default return their own caption directly. "root", "tex" and "ref" break out and
    /// reach the final return, which builds the caption key from the group name. Any unrecognised
    /// group string lands in default, so it gets the tool envelope dimensions and the tool caption.
    /// </summary>
    static string NapkinRingLayerDimensions(NapkinRingEvaluation model, NapkinRingModel m, string group,
        double gap, NapkinRingLinear linear, NapkinRingNote note)
    {
        var c = m.Chain;
        var d = m.Dims;
        var env = model.EnvelopeSize;
        // When the evaluation has no envelope box, the default box is used, so envelope anchors
        // still get coordinates instead of throwing.
        HandStampBox3 box = model.EnvelopeBox.GetValueOrDefault();
        switch (group)
        {
            case "net":
                // An elliptical opening gets separate major and minor spans (2A and 2B) drawn at
                // depth L. A circular one gets a single bore span, so A = 20 gives a bore of 40.
                if (c.Ellipse)
                {
                    linear("net.major", NkrT("Design.NapkinRing.Dim.Major"), new(-c.A, 0, c.L), new(c.A, 0, c.L), new(0, 0, 0), 2 * c.A, 3);
                    linear("net.minor", NkrT("Design.NapkinRing.Dim.Minor"), new(0, -c.B, c.L), new(0, c.B, c.L), new(0, 0, 0), 2 * c.B, 3);
                }
                else
                    linear("net.bore", NkrT("Design.NapkinRing.Dim.Bore"), new(-c.A, 0, c.L), new(c.A, 0, c.L), new(0, 0, 0), 2 * c.A, 3);
                linear("net.outer", NkrT("Design.NapkinRing.Dim.OuterX"), new(-c.Xo, -c.Yo, 0), new(c.Xo, -c.Yo, 0), new(0, -gap, 0), 2 * c.Xo, 3);
                // The wall note is anchored at mid-wall radius A + T/2 on the top face, so with A
                // = 20 and T = 3 it sits at x = 21.5.
                note("net.wall", new(c.A + c.T / 2, 0, c.L), new(c.A + c.T / 2 + gap, -gap, c.L + gap), NkrF("Design.NapkinRing.Dim.Wall", NapkinRingParameterResolver.R(c.T, 3)));
                linear("net.depth", NkrT("Design.NapkinRing.Dim.Depth"), new(c.Xo, -c.Yo, 0), new(c.Xo, -c.Yo, c.L), new(gap, 0, 0), c.L, 3);
                // The entry note is added only for a rounded entrance with a positive radius. Its
                // text depends on the ellipse flag: both entrance axes for an ellipse, one for a
                // circle.
                if (c.Round && c.R > 0)
                    note("net.entry", new(0, -(c.B + c.R), c.L), new(-gap, -(c.B + c.R) - gap, c.L + gap),
                        c.Ellipse ? NkrF("Design.NapkinRing.Dim.EntryEllipse", NapkinRingParameterResolver.R(c.Entrance.X, 3), NapkinRingParameterResolver.R(c.Entrance.Y, 3), NapkinRingParameterResolver.R(c.R, 2))
                            : NkrF("Design.NapkinRing.Dim.EntryCircle", NapkinRingParameterResolver.R(c.Entrance.X, 3), NapkinRingParameterResolver.R(c.R, 2)));
                return NkrT("Design.NapkinRing.Dim.Group.net");
            case "root":
                // A plain ring has no plaque, so this group draws nothing and only returns its
                // caption.
                if (c.Plain) break;
                linear("root.width", NkrT("Design.NapkinRing.Dim.PlaqueWidth"), new(-c.W / 2, c.Y1, 0), new(c.W / 2, c.Y1, 0), new(0, gap, 0), c.W, 2);
                linear("root.height", NkrT("Design.NapkinRing.Dim.PlaqueHeight"), new(c.W / 2, c.Y0, 0), new(c.W / 2, c.Y1, 0), new(gap, 0, 0), c.H, 2);
                // The neck note appears only when a neck value was measured. It is flagged
                // "locked" below 3.95, so 3.94 is locked while 3.95 is not.
                if (d.Neck is double neck)
                    note("root.neck", new(0, c.Yo, c.Tp), new(gap, c.Yo - gap, c.Tp + gap), NkrF("Design.NapkinRing.Dim.Neck", NapkinRingParameterResolver.R(neck, 2), NapkinRingParameterResolver.R(c.Rw, 2), NapkinRingParameterResolver.R(4, 2)),
                        neck < 3.95 ? "locked" : null);
                note("root.low", new(0, c.Y0, 0), new(-gap * 2, c.Y0 + gap, -gap), NkrF("Design.NapkinRing.Dim.PlaqueLow", NapkinRingParameterResolver.R(c.Y0, 2), NapkinRingParameterResolver.R(c.Yo, 2), NapkinRingParameterResolver.R(c.Ov, 2)));
                var join = d.Join;
                // Without join data the join clause is empty, and the thickness note shows the
                // thickness alone.
                var note2 = join is { } ? NkrF("Design.NapkinRing.Dim.Join", NapkinRingParameterResolver.R(join.Area, 1), NapkinRingParameterResolver.R(join.Volume, 1)) : "";
                note("root.thick", new(c.W / 2 - 2, c.Y0 + c.H / 2, c.Tp), new(c.W / 2 - 2 + gap, c.Y0 + c.H / 2 + gap, c.Tp + gap), NkrF("Design.NapkinRing.Dim.PlaqueThick", NapkinRingParameterResolver.R(c.Tp, 2), note2));
                break;
            case "tex":
                // Text dimensions need a plaque and at least one content item; missing bounds also
                // end the group quietly.
                if (c.Plain || m.Content.Content.Count <= 0) break;
                CookieCutterBounds? texBounds = CookieCutterBoundsOf(m);
                if (texBounds is not CookieCutterBounds t) break;
                // Engraved text lies on the plaque top Tp, while relief text rises to Tp + Hr. For
                // example, Tp = 3 and Hr = 0.8 put relief text at 3.8.
                double texTop = c.Tp + (c.Neg ? 0 : c.Hr);
                if (d.ActualHeight is double textHeight)
                    note("tex.height", new(t.X1, (t.Y0 + t.Y1) / 2, texTop), new(t.X1 + gap, (t.Y0 + t.Y1) / 2 + gap, texTop + gap),
                        NkrF("Design.NapkinRing.Dim.TextHeight", NapkinRingParameterResolver.R(textHeight, 2), NapkinRingParameterResolver.R(d.InkWidth ?? double.NaN, 2), NapkinRingParameterResolver.R(d.InkHeight ?? double.NaN, 2)));
                // Neg selects the engrave text (cut depth D plus residual) over the relief text
                // (height Hr plus resulting top Tp + Hr).
                note("tex.depth", new(t.X0, t.Y0, texTop), new(t.X0 - gap, t.Y0 - gap, texTop + gap),
                    c.Neg
                        ? NkrF("Design.NapkinRing.Dim.Engrave", NapkinRingParameterResolver.R(c.D, 3), NapkinRingParameterResolver.R(d.Residual ?? double.NaN, 2))
                        : NkrF("Design.NapkinRing.Dim.Relief", NapkinRingParameterResolver.R(c.Hr, 2), NapkinRingParameterResolver.R(c.Tp + c.Hr, 2)));
                break;
            case "ref":
                NapkinRingNapkinSpec n = model.Spec.Napkin;
                var ref2 = model.Relations;
                // The bundle note needs a Known scope and a resolved position. Otherwise the
                // ref.none note states "off" for an Off scope, and "unknown" for anything else,
                // including null relations.
                if (ref2 is { Scope: NapkinRingScope.Known } && ref2.Position is { } p)
                {
                    string shape = n.Section == "ell"
                        ? NkrF("Design.NapkinRing.Dim.BundleEllipse", NapkinRingParameterResolver.R(n.A ?? double.NaN, 2), NapkinRingParameterResolver.R(n.B ?? double.NaN, 2))
                        : NkrF("Design.NapkinRing.Dim.BundleCircle", NapkinRingParameterResolver.R(n.D ?? double.NaN, 2));
                    string gapNote = ref2.Target?.Gap is { } g ? NkrF("Design.NapkinRing.Dim.BundleGap", NapkinRingParameterResolver.G(g)) : "";
                    // The note is anchored at the bundle centre, with missing X or Y taken as 0,
                    // at the position's height ZT.
                    note("ref.bundle", new(n.X ?? 0, n.Y ?? 0, p.ZT), new(gap + (n.X ?? 0), gap + (n.Y ?? 0), p.ZT + gap),
                        NkrF("Design.NapkinRing.Dim.Bundle", shape, NapkinRingParameterResolver.R(p.Lb, 2), NapkinRingChoiceName("nk.src", n.Source), gapNote));
                }
                else
                    note("ref.none", new(0, 0, c.L), new(gap, gap, c.L + gap), NkrT(ref2?.Scope == NapkinRingScope.Off ? "Design.NapkinRing.Dim.BundleOff" : "Design.NapkinRing.Dim.BundleUnknown"));
                break;
            case "out":
                note("out.envelope", new(box.X1, box.Y1, box.Z1), new(box.X1 + gap, box.Y1 + gap, box.Z1 + gap),
                    NkrF("Design.NapkinRing.Dim.OutputValue", NapkinRingPoseName(model.Spec.Output.Pose), NkrT3(model.OutputEnvelope())));
                return NkrT("Design.NapkinRing.Dim.Group.out");
            default:
                // Each envelope span is labelled with its env component (x, y, z). The z leader is
                // pushed out by 1.4 × gap so it does not overlap the y leader drawn at the same
                // corner.
                linear("tool.x", NkrT("Design.NapkinRing.Dim.EnvelopeX"), new(box.X0, box.Y0, 0), new(box.X1, box.Y0, 0), new(0, -gap, 0), env[0], 3);
                linear("tool.y", NkrT("Design.NapkinRing.Dim.EnvelopeY"), new(box.X1, box.Y0, 0), new(box.X1, box.Y1, 0), new(gap, 0, 0), env[1], 3);
                linear("tool.z", NkrT("Design.NapkinRing.Dim.EnvelopeZ"), new(box.X1, box.Y0, 0), new(box.X1, box.Y0, box.Z1), new(gap * 1.4, 0, 0), env[2], 3);
                if (model.Default90) note("tool.over90", new(box.X1, box.Y1, box.Z1), new(box.X1 + gap, box.Y1 + gap, box.Z1 + gap), NkrT("Design.NapkinRing.Dim.Over90"));
                return NkrT("Design.NapkinRing.Dim.Group.tool");
        }
        return NkrT("Design.NapkinRing.Dim.Group." + group);
    }

    /// <summary>
    /// The bounds come from the ring's planar content and can be null when none can be computed.
    /// </summary>
    static CookieCutterBounds? CookieCutterBoundsOf(NapkinRingModel m) => CookieCutterPlanar.Bounds(m.Content.Content);

    /// <summary>
    /// Missing numeric fields become NaN, while angle and centre offsets default to 0. The knot
    /// diameter is passed as null unless Knot is "known".
    /// </summary>
    static IReadOnlyList<NapkinRingSegment> NapkinRingBundleSegments(NapkinRingNapkinSpec n)
    {
        NapkinRingBundleSection section = NapkinRingSection2D.Bundle(
            n.Section == "ell", n.D ?? double.NaN, n.A ?? double.NaN, n.B ?? double.NaN,
            n.Angle ?? 0, n.X ?? 0, n.Y ?? 0);
        return NapkinRingDomain.Segments(section, n.Length ?? double.NaN, n.Coverage == "part", n.S0 ?? double.NaN, n.S1 ?? double.NaN,
            n.Knot == "known" ? n.KnotDiameter ?? double.NaN : null, n.KnotStart ?? double.NaN, n.KnotLength ?? double.NaN);
    }

    /// <summary>Cylinders of <paramref name="mode"/>'s view; the thread shows where the bundle is right now.</summary>
    internal static IEnumerable<NapkinRingBundleShape> NapkinRingBundleShapes(
        NapkinRingEvaluation model, string mode, int progress,
        IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? shown = null)
    {
        // No cylinders are produced when the model is not drawable, in print mode, or in any 2D
        // view.
        if (!model.Drawable || mode == "print" || IsNapkinRing2DView(mode)) yield break;
        NapkinRingRelationResult? rel = model.Relations;
        if (rel is not { Scope: NapkinRingScope.Known } || rel.Position is not { } pos) yield break;
        NapkinRingNapkinSpec n = model.Spec.Napkin;
        // A supplied parameter map decides visibility through its "nk" entry; without one, the
        // spec's own Show flag decides.
        if (!(shown == null ? n.Show : NapkinRingParameterResolver.RefShown(shown, "nk"))) yield break;
        // In thread mode, progress is clamped to 0–100 and scaled, so 140 becomes 1.0 and 35
        // becomes 0.35. Every other mode reads the path midpoint, 0.5.
        double path = mode == "thread" ? Math.Clamp(progress, 0, 100) / 100.0 : .5;
        NapkinRingPathReading? at = model.PathAt(path);
        // The front height comes from the pose at that path point, falling back to the position's
        // ZT when no pose exists.
        double zf = rel.PoseOf(path)?.Front ?? pos.ZT;
        string source = NapkinRingChoiceName("nk.src", n.Source);
        IReadOnlyList<NapkinRingSegment> segments = NapkinRingBundleSegments(n);
        // Segments with no positive axial length are skipped. Axial offsets are measured back from
        // the front, so zf = 50, A0 = 10 and A1 = 30 give a cylinder from z 20 to z 40.
        foreach (NapkinRingSegment s in segments.Where(p => p.A1 > p.A0))
        {
            NapkinRingRowReading? row = NapkinRingSegmentState(rel, at, s.Id);
            // A hit is shown as danger, and touch, possible or clear as strong. When no row
            // matches, tone stays null and the label names the bundle source instead of a state.
            string? tone = row?.State switch { NapkinRingPathState.Hit => "danger", NapkinRingPathState.Touch or NapkinRingPathState.Poss or NapkinRingPathState.Clear => "strong", _ => null }; // 016 states: boundary = Hit, denied = Poss
            string name = NkrT("Design.NapkinRing.Bundle." + s.Id);
            string label = tone == null
                ? NkrF("Design.NapkinRing.Bundle.Label", name, source)
                : NkrF("Design.NapkinRing.Bundle.LabelState", name, NapkinRingArgumentText(NapkinRingRelationClassifier.Name(row!.Class)));
            foreach (NapkinRingBundleShape shape in NapkinRingCylinder(s.Section, zf - s.A1, zf - s.A0, label, tone, s.Id)) yield return shape;
        }
        // With partial coverage, the stretches outside s0..s1, clipped to 0..length, are drawn as
        // hull cylinders. For length 100, s0 = 20 and s1 = 70 this gives 0–20 and 70–100; if s1 ≤
        // s0, the whole length 0–100 is used.
        if (n.Coverage == "part" && n.Length is { } length)
        {
            double s0 = n.S0 ?? double.NaN, s1 = n.S1 ?? double.NaN;
            // The hull reuses the cross-section of the first segment.
            NapkinRingBundleSection section = segments[0].Section;
            (double A, double B)[] rest = s1 > s0
                ? [(0, Math.Min(s0, length)), (Math.Max(s1, 0), length)]
                : [(0, length)];
            string structural = NkrT("Design.NapkinRing.Bundle.LabelRest");
            foreach ((double a0, double a1) in rest.Where(p => p.B > p.A))
            {
                foreach (NapkinRingBundleShape shape in NapkinRingCylinder(section, zf - a1, zf - a0, structural, "hull", "rest")) yield return shape;
                // Only the first rest piece carries the label; later pieces are drawn with a null
                // label.
                structural = null!;
            }
        }
    }

    /// <summary>Zustand einer Zone = Zustand der Zeile ihres Segments. Pfadzustände nach Schwere: Grenze vor Nähe, Nähe vor drin.</summary>
    static NapkinRingRowReading? NapkinRingSegmentState(NapkinRingRelationResult rel, NapkinRingPathReading? at, string segment)
    {
        // A null path reading yields no state, so the caller falls back to the untoned source
        // label.
        if (at == null) return null;
        NapkinRingRowReading[] rows = at.Rows.Where(r => rel.Row(r.Id)?.Segment == segment).ToArray();
        // The states are checked in severity order Hit, Touch, Poss, Clear, and the first matching
        // row wins. Rows in any other state are never returned.
        foreach (NapkinRingPathState s in new[] { NapkinRingPathState.Hit, NapkinRingPathState.Touch, NapkinRingPathState.Poss, NapkinRingPathState.Clear })
            if (rows.FirstOrDefault(r => r.State == s) is { } row) return row;
        return null;
    }

    /// <summary>
    /// This is true only when a recorded in-flight migration matches both the instance id and the
    /// token.
    /// </summary>
    bool NapkinRingMigrationInFlight(Guid instance, string token) =>
        _nkrMigrationInFlight is { } flight && flight.InstanceId == instance && flight.Token == token;

    /// <summary>
    /// Only the napkin-ring template is read through the generator. Any other template gets a fixed
    /// "normal" state with its own generator version, an empty reason and an ordinal empty map.
    /// </summary>
    internal NapkinRingIdentityState NapkinRingIdentityOf(CadPartSetTemplateInstance instance) =>
        instance.TemplateId == "kitchen-bath.napkin-ring"
            ? NapkinRingGenerator.Identity(instance, null)
            : new NapkinRingIdentityState("normal", instance.GeneratorVersion, "", null, false, new Dictionary<string, string>(StringComparer.Ordinal), null, null);

    /// <summary>
    /// "pending" and "unknown" states always need migration. "invalid" needs it only when its rule
    /// differs from the current geometry rule.
    /// </summary>
    internal static bool NapkinRingNeedsMigration(NapkinRingIdentityState state) =>
        state.State is "pending" or "unknown" || state.State == "invalid" && state.Rule != NapkinRingGeometryRules.Current;

    /// <summary>
    /// A rule of 0 or below is reported as missing, a known rule by its number, and anything else
    /// as unknown with its number.
    /// </summary>
    static string NapkinRingRuleName(int rule) =>
        rule <= 0 ? NkrT("Design.NapkinRing.Identity.RuleMissing")
        : NapkinRingGeometryRules.IsKnown(rule) ? NkrF("Design.NapkinRing.Identity.Rule", rule)
        : NkrF("Design.NapkinRing.Identity.RuleUnknown", rule);

    /// <summary>
    /// An empty reason yields empty text rather than a resolved explanation.
    /// </summary>
    internal static string NapkinRingIdentityReason(NapkinRingIdentityState state) =>
        state.Reason.Length == 0 ? "" : NapkinRingArgumentText(NapkinRingParameterResolver.IdentityWhy(state));

    internal static string NapkinRingIdentityText(NapkinRingIdentityState state)
    {
        // A ready state shows only the normal text with its rule. Every other state falls through
        // to the blocked or invalid text below.
        if (state.Ready) return NkrF("Design.NapkinRing.Identity.NormalValue", NapkinRingRuleName(state.Rule));
        string key = "id.state." + state.State;
        // The state's name comes from its "id.state." resource. It falls back to the phrase table
        // entry, then to the raw state string.
        string name = NapkinRingResolve(NapkinRingParameterResolver.ResourceKey(key), NapkinRingParameterResolver.Phrases.GetValueOrDefault(key, state.State));
        string text = NkrF(state.State == "invalid" ? "Design.NapkinRing.Identity.InvalidValue" : "Design.NapkinRing.Identity.BlockedValue",
            name, NapkinRingIdentityReason(state), NapkinRingRuleName(state.Rule), NapkinRingRuleName(NapkinRingGeometryRules.Current));
        // A pending state appends the preview phrase after the clause separator, but only when
        // that phrase is defined.
        return state.State == "pending" && NapkinRingParameterResolver.Phrases.ContainsKey("id.preview")
            ? text + NkrT("Design.NapkinRing.Arg.ClauseSeparator") + NapkinRingPhraseText("id.preview", [])
            : text;
    }
}
