using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Transformations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;
using TorviNia.Geometry.Templates.HandStamp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private (Brinelor.Desktop.Cad.BushingCandidate Candidate, TorviNia.Core.Templates.TemplateBuildTicket Ticket, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue>? Draft)? _bshAwait;
    private (System.Guid Instance, string Token)? _bshMigrationInFlight;

    /// <summary>The bushing's measured dimensions and its reference lines for the viewport in the given view mode; none when the bushing is hidden, has no drawable model or is shown in 2D. A reading over 100 mm in one direction takes the warning tone.</summary>
    internal static ViewportDimensionSet? BuildBushingDimensions(TorviNia.Core.Models.CadDocument document, System.Guid itemId, string group, bool assemblyView, string viewMode, int progress, TorviNia.Geometry.Templates.Bushing.BushingEvaluation? draft, System.Func<TorviNia.Core.Templates.CadPartSetTemplateInstance, TorviNia.Geometry.Templates.Bushing.BushingEvaluation?> saved, System.Action<TorviNia.Core.Templates.CadPartSetTemplateInstance> warm, bool measures = true)
    {
        // The 1e-9 margin keeps a reading of exactly 100 mm, or one off by rounding, from being
        // flagged.
        static bool Over(System.Collections.Generic.IReadOnlyList<double> cv) => cv.Any(cx => cx > 100 + 1e-9);
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "engineering-parts.bushing");
        if (map == null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        // A draft is used only when it can be drawn; otherwise the saved evaluation is asked for.
        var model = draft != null && draft.Drawable ? draft : saved(instance);
        // With no evaluation yet, the warm callback is asked to prepare one, and nothing is shown
        // this time.
        if (model == null) { warm?.Invoke(instance); return null; }
        if (!model.Drawable || IsBushing2DView(viewMode)) return null;
        // In the assembly view the texts always follow the whole mode, whatever view mode is
        // selected.
        var textMode = assemblyView ? "whole" : viewMode;
        var o = BushingPlacementOf(model);
        var ch = model.Chain;
        bool scaled = map.IsScaled;
        float bushingDz = (float)BushingKeyPose(model, "bushing", textMode, progress).Dz;
        var items = new System.Collections.Generic.List<ViewportDimension>();
        // A missing envelope reads as zeros, which keeps the offset at its minimum of 2 and never
        // triggers the over-size tone.
        var envelope = model.EnvelopeSize ?? new[] { 0.0, 0.0, 0.0 };
        // The note offset is a tenth of the largest envelope side, held between 2 and 8. For
        // example, a 30 mm side gives 3; 10 mm gives 2, and 120 mm gives 8.
        double offset = System.Math.Clamp(System.Math.Max(envelope[0], System.Math.Max(envelope[1], envelope[2])) * Stencil2DBridgeWidthStep, 2, 8);
        string group_ = BushingDimensionGroupName("dim");
        if (measures)
        {
        if (textMode == "print")
        {
            group_ = BushingDimensionGroupName("out");
            var slot = BushingPrintLayout(model);
            if (slot != null)
                AddWorldNote("print.bushing", map.Point(0, 0, slot.Size[2]), map.Point(offset, offset, slot.Size[2] + offset),
                    BshF("Design.Bushing.Dim.PrintValue", BushingRoleName(model.Spec.Structure), BushingPoseName(slot.PoseId), BshT3(slot.Size)),
                    Over(slot.Size) ? "locked" : null);
        }
        else if (textMode == "path")
        {
            group_ = BshT("Design.Bushing.Dim.Group.Path");
            var reading = TorviNia.Geometry.Templates.Bushing.BushingTimeline.At(model.Path, progress);
            var row = reading.Row;
            if (row != null)
            {
                var cls = row.At(reading.StepProgress).Class;
                AddNote("path.reading", (ch.R, 0, ch.ZB), (ch.R + offset * 2, -offset, ch.ZB + offset * 2),
                    BushingArgumentText(TorviNia.Geometry.Templates.Bushing.BushingTimeline.Text(model.Path, progress)) + BshT("Design.Bushing.Dim.NowSuffix"), cls == TorviNia.Geometry.Templates.Bushing.BushingPathClass.Pen ? "locked" : null);
            }
        }
        else if (textMode == "apart")
        {
            group_ = BushingViewName("apart");
            AddNote("apart.note", (ch.R, 0, ch.ZB), (ch.R + offset, offset, ch.ZB + offset), BshT("Design.Bushing.Dim.ApartNote"), null);
        }
        else
        {
            if (group == "fit")
            {
                group_ = BushingDimensionGroupName("fit");
                var fit = model.Fit;
                if (ch.Shaft.On)
                {
                    var sh = fit?.Shaft;
                    if (sh != null)
                    {
                        // The shaft note sits at the shaft's Z1, but never more than 4 above ZB.
                        var zz = System.Math.Min(ch.Shaft.Z1, ch.ZB + 4);
                        var overlap = sh.Overlap.Kind == TorviNia.Core.Templates.BushingOverlapKind.None ? "none"
                            : sh.Overlap.Kind == TorviNia.Core.Templates.BushingOverlapKind.Partial ? "partial" : "through";
                        AddNote("fit.shaft", (0, 0, zz), (offset * 2, -offset, zz + offset * 2),
                            BshF("Design.Bushing.Dim.Shaft", BushingGeometryText.Fmt(sh.Ds, 4), BushingGeometryText.Fmt(sh.Cd, 4), BushingGeometryText.Fmt(sh.Cr, 4), BshT("Design.Bushing.Section.Overlap." + overlap)),
                            sh.Class is TorviNia.Core.Templates.BushingRadialClass.Sep or TorviNia.Core.Templates.BushingRadialClass.Pen ? "locked" : null);
                    }
                }
                if (ch.Mount.On)
                {
                    var m = fit?.Mount;
                    if (m != null)
                        AddNote("fit.mount", (ch.Mount.Rb, 0, ch.Mount.Z1), (ch.Mount.Rb + offset * 2, offset, ch.Mount.Z1 + offset),
                            BshF("Design.Bushing.Dim.Mount", BushingGeometryText.Fmt(m.Db, 4), BushingGeometryText.Fmt(m.Cb, 4), BushingGeometryText.Fmt(m.Cbr, 4)),
                            m.Class == TorviNia.Core.Templates.BushingRadialClass.Sep ? "locked" : null);
                }
                var stop = model.Stop;
                if (stop != null)
                    AddNote("fit.stop", (stop.Rout, 0, 0), (stop.Rout + offset * 2, offset, -offset),
                        stop.Kind == TorviNia.Geometry.Templates.Bushing.BushingStopKind.Contact
                            ? BshF("Design.Bushing.Dim.StopContact", BushingArgumentText(stop.KindName), BushingGeometryText.Fmt(stop.Rin, 3), BushingGeometryText.Fmt(stop.Rout, 3), BushingGeometryText.Fmt(stop.AreaPi, 4))
                            : BshF("Design.Bushing.Dim.Stop", BushingArgumentText(stop.KindName)),
                        stop.Kind == TorviNia.Geometry.Templates.Bushing.BushingStopKind.Contact ? null : "locked");
                // Without a shaft or a mount there is no fit to show, so one note says so.
                if (!ch.Shaft.On && !ch.Mount.On)
                    AddNote("fit.none", (ch.R, 0, ch.ZB), (ch.R + offset, offset, ch.ZB + offset), BshT("Design.Bushing.Dim.FitNone"), null);
            }
            else if (group == "env")
            {
                group_ = BushingDimensionGroupName("env");
                if (model.ProductBox is { } env)
                {
                    string? tone = Over(envelope) ? "locked" : null;
                    AddLength("env.x", "Design.Bushing.Dim.EnvelopeX", (env.X0, env.Y0, env.Z0), (env.X1, env.Y0, env.Z0), (0, -offset, 0), envelope[0], tone);
                    AddLength("env.y", "Design.Bushing.Dim.EnvelopeY", (env.X1, env.Y0, env.Z0), (env.X1, env.Y1, env.Z0), (offset, 0, 0), envelope[1], tone);
                    // When the shaft belongs to the product, the height label changes to the one
                    // that includes the shaft.
                    AddLength("env.z", ch.Shaft.On && ch.Shaft.InProduct ? "Design.Bushing.Dim.EnvelopeZShaft" : "Design.Bushing.Dim.EnvelopeZ", (env.X1, env.Y0, env.Z0), (env.X1, env.Y0, env.Z1), (offset * 1.4, 0, 0), envelope[2], tone);
                }
            }
            // One reading: the print's own box, over-size warning included.
            else if (group == "out")
            {
                group_ = BushingDimensionGroupName("out");
                var slot = BushingPrintLayout(model);
                if (slot != null)
                    AddNote("out.bushing", (ch.R, 0, ch.ZB), (ch.R + offset, offset, ch.ZB + offset),
                        BshF("Design.Bushing.Dim.OutValue", BushingPoseName(slot.PoseId), BshT3(slot.Size)),
                        Over(slot.Size) ? "locked" : null);
            }
            else
            {
                group_ = BushingDimensionGroupName("dim");
                AddLength("dim.D", "Design.Bushing.Dim.D", (-ch.R, -ch.R, ch.ZB), (ch.R, -ch.R, ch.ZB), (0, -offset, 0), ch.D, null);
                AddLength("dim.L", ch.IsS02 ? "Design.Bushing.Dim.LFlange" : "Design.Bushing.Dim.L", (ch.R, -ch.R, ch.ZA), (ch.R, -ch.R, ch.ZB), (offset, 0, 0), ch.L, null);
                // The sign of DeltaD picks the text, and its absolute value is shown, so the
                // number is never negative.
                AddNote("dim.Dh", (ch.Rh, 0, ch.ZB), (ch.Rh + offset * 2, -offset, ch.ZB + offset * 2), BshF(ch.DeltaD < 0 ? "Design.Bushing.Dim.DhMinus" : "Design.Bushing.Dim.DhPlus", BushingGeometryText.Fmt(ch.Dh, 4), BushingGeometryText.Fmt(ch.D0, 3), BushingGeometryText.Fmt(System.Math.Abs(ch.DeltaD), 3)), null);
                if (ch.IsS02)
                {
                    AddLength("dim.Df", "Design.Bushing.Dim.Df", (-ch.Rf, -ch.Rf, ch.ZA), (ch.Rf, -ch.Rf, ch.ZA), (0, -offset * 1.6, 0), ch.Df, null);
                    AddNote("dim.tf", (ch.Rf, 0, -ch.Tf / 2), (ch.Rf + offset * 2, offset, -ch.Tf / 2 - offset), BshF("Design.Bushing.Dim.Tf", BushingGeometryText.Fmt(ch.Tf, 3), BushingGeometryText.Fmt(ch.Lb, 3)), null);
                }
                if (model.Wall is { } wall)
                {
                    // A wall under 1.2 counts as thin and is shown in the warning tone; the 1e-9
                    // margin keeps exactly 1.2 as acceptable.
                    bool thin = wall.W < 1.2 - 1e-9;
                    // An unknown wall location is shown as a dash.
                    var wallAt = model.WallWhere != null ? BushingArgumentText(model.WallWhere) : "—";
                    AddNote("dim.wall", (-wall.At.Rout, 0, wall.At.Z), (-wall.At.Rout - offset * 2, offset, wall.At.Z + offset),
                        BshF(thin ? "Design.Bushing.Dim.WallThin" : "Design.Bushing.Dim.WallOk", BushingGeometryText.Fmt(wall.W, 4), wallAt),
                        thin ? "locked" : null);
                }
            }
        }
        }
        // References are built even when measures are off, so the wireframe still shows without
        // any measurements.
        var references = new System.Collections.Generic.List<ViewportReference>();
        foreach (var shape in BushingReferenceShapes(model, textMode, progress))
        {
            var surface = shape.Points;
            // Labels are wrapped at 40 characters.
            references.Add(new ViewportReference(surface.Select(p => map.Point(p.X + o.X, p.Y + o.Y, p.Z + o.Z)).ToArray(), shape.Closed, shape.Label == null ? null : PlantLabelWrapLabel(BushingArgumentText(shape.Label), 40)) { Tone = shape.Tone });
        }
        // The set keeps the requested group alongside the group name chosen above.
        return new ViewportDimensionSet(itemId, group, group_, items, references, null);

        // Chain coordinates sit at the bushing's placement, lifted with the bushing's own pose.
        System.Numerics.Vector3 W(double x, double y, double z) => map.Point(x + o.X, y + o.Y, z + o.Z + bushingDz);

        // A "locked" note or dimension carries that tone, so the viewport marks it.
        void AddWorldNote(string key, System.Numerics.Vector3 anchor, System.Numerics.Vector3 labelAt, string text, string? tone)
            => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, anchor, labelAt, System.Numerics.Vector3.Zero,
                PlantLabelWrapLabel(text, 40), key) { Tone = tone });

        void AddNote(string key, (double X, double Y, double Z) anchor, (double X, double Y, double Z) labelAt, string text, string? tone)
            => AddWorldNote(key, W(anchor.X, anchor.Y, anchor.Z), W(labelAt.X, labelAt.Y, labelAt.Z), text, tone);

        // The label shows the measured length; when scaled it adds the nominal value.
        void AddLength(string key, string textKey, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double value, string? tone)
        {
            var start = W(a.X, a.Y, a.Z);
            var end = W(b.X, b.Y, b.Z);
            var tip = W(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                BshT(textKey) + " " + BushingGeometryText.Fmt(System.Numerics.Vector3.Distance(start, end), 3)
                    + (scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", BushingGeometryText.Fmt(value, 3)) : ""), key) { Tone = tone });
        }
    }

    /// <summary>A horizontal circle of 32 points about the axis at height z.</summary>
    private static Vector3[] BushingCirclePoints(double radius, double z) =>
        Enumerable.Range(0, 32).Select(i => BushingCirclePoint(radius, z, i)).ToArray();

    /// <summary>Point i of 32 on the horizontal circle about the axis at height z.</summary>
    private static Vector3 BushingCirclePoint(double radius, double z, int i) =>
        new((float)(radius * Math.Cos(i * Math.PI / 16)), (float)(radius * Math.Sin(i * Math.PI / 16)), (float)z);

    /// <summary>The reference lines of a drawable bushing in the given view mode, each shifted by its key's pose; a reference whose key has no pose in the mode is not drawn, and print or 2D views draw none.</summary>
    /// <param name="progress">The current position on the path timeline; only read in the path view.</param>
    internal static IReadOnlyList<BushingWireShape> BushingReferenceShapes(TorviNia.Geometry.Templates.Bushing.BushingEvaluation model, string mode, int progress)
    {
        var list = new System.Collections.Generic.List<BushingWireShape>();
        if (!model.Drawable || mode == "print" || IsBushing2DView(mode)) return list;
        // The current row and its step's class set the tone: the row is drawn strong, a failing step in the danger tone.
        var now = mode == "path" && model.Path.Count > 0 ? TorviNia.Geometry.Templates.Bushing.BushingTimeline.At(model.Path, progress) : null;
        string? current = now?.Row?.Key;
        var nowClass = now?.Row?.At(now.StepProgress).Class ?? TorviNia.Geometry.Templates.Bushing.BushingPathClass.Sep;
        foreach (var prim in TorviNia.Geometry.Templates.Bushing.BushingReferences.Of(model))
        {
            var pose = BushingKeyPose(model, prim.Key, mode, progress);
            // A key with no pose in this mode is skipped entirely, so none of its pieces appear.
            if (!pose.Found) continue;
            // A row matches either its own key or the same key prefixed with "path.".
            bool onRow = current != null && (prim.Key == current || prim.Key == "path." + current);
            // "contact" always takes the contact tone. Path references are strong only on the
            // current row. Other references on the current row turn danger on a failing step and
            // strong on any other non-passing one.
            string? tone = prim.Key == "contact" ? "contact"
                : prim.Key.StartsWith("path.", System.StringComparison.Ordinal) ? (onRow ? "strong" : null)
                : onRow && nowClass != TorviNia.Geometry.Templates.Bushing.BushingPathClass.Sep ? nowClass == TorviNia.Geometry.Templates.Bushing.BushingPathClass.Pen ? "danger" : "strong" : null;
            // Only the first wire piece of a reference carries its label, so each reference is
            // labeled once in the view.
            bool labeled = true;
            foreach (var (P, isClosed) in BushingWireframe(prim))
            {
                // Every piece is lifted by the pose's Dz along Z only; X and Y stay as the
                // wireframe gives them.
                list.Add(new BushingWireShape(prim.Key, P.Select(q => q + new Vector3(0, 0, (float)pose.Dz)).ToArray(), isClosed, labeled ? prim.Label : null, tone));
                labeled = false;
            }
        }
        return list;
    }

    /// <summary>One reference's wireframe: closed circles at its radii with four vertical edges, a contact collar's rings at mid height, or a segment on the axis.</summary>
    private static IEnumerable<(Vector3[] Points, bool Closed)> BushingWireframe(TorviNia.Geometry.Templates.Bushing.BushingReferencePrimitive p)
    {
        switch (p.Shape)
        {
            default:
                {
                    // Only a collar keyed "contact" takes the ring branch below; every other
                    // shape, including other collars, is drawn as two outer circles with four
                    // vertical edges.
                    if (p.Shape != BushingReferenceShape.Tube || p.Key != "contact")
                    {
                        yield return (BushingCirclePoints(p.OuterRadius, p.Z0), true);
                        yield return (BushingCirclePoints(p.OuterRadius, p.Z1), true);
                        // A collar's inner circles are drawn only for an inner radius above the
                        // tolerance; a zero or near-zero inner radius would collapse to a point on
                        // the axis.
                        if (p.Shape == BushingReferenceShape.Tube && p.InnerRadius > SplitCollarAxisRotationTolerance)
                        {
                            yield return (BushingCirclePoints(p.InnerRadius, p.Z0), true);
                            yield return (BushingCirclePoints(p.InnerRadius, p.Z1), true);
                        }
                        // Steps of 8 over 32 circle positions give four edges, at indices 0, 8, 16
                        // and 24, a quarter turn apart if the circle has 32 points.
                        for (int i = 0; i < 32; i += 8)
                            yield return (new[] { BushingCirclePoint(p.OuterRadius, p.Z0, i), BushingCirclePoint(p.OuterRadius, p.Z1, i) }, false);
                        break;
                    }
                    var z = (p.Z0 + p.Z1) / 2;
                    foreach (var radius in new[] { p.OuterRadius, p.InnerRadius })
                    {
                        if (radius <= SplitCollarAxisRotationTolerance)
                            continue;
                        // Repeating point 0 at the end closes the ring as an open polyline, so it
                        // is reported as not closed and is not closed a second time.
                        yield return ([.. BushingCirclePoints(radius, z), BushingCirclePoint(radius, z, 0)], false);
                    }

                    break;
                }
            // A wedge is drawn as a single segment on the axis from Z0 to Z1, with no radii.
            case BushingReferenceShape.AxisLine:
                yield return (new[] { new Vector3(0, 0, (float)p.Z0), new Vector3(0, 0, (float)p.Z1) }, false);
                break;
        }
    }

    /// <summary>
    /// A migration counts as in flight only for the same instance with the same token.
    /// </summary>
    private bool BushingMigrationInFlight(System.Guid instance, string token) =>
        _bshMigrationInFlight is { } m && m.Instance == instance && m.Token == token;

    /// <summary>The identity state of an instance: normal at its own generator version for other templates, the generator's reading for a bushing.</summary>
    internal static TorviNia.Core.Templates.BushingIdentityState BushingIdentityOf(TorviNia.Core.Templates.CadPartSetTemplateInstance instance) =>
        instance.TemplateId != "engineering-parts.bushing"
            ? new TorviNia.Core.Templates.BushingIdentityState("normal", instance.GeneratorVersion, instance.GeneratorVersion, "", null, false, null, null, "")
            : TorviNia.Geometry.Templates.Bushing.BushingGenerator.Identity(instance);

    /// <summary>Whether the identity awaits a confirmed migration, as the design session decides.</summary>
    internal static bool BushingNeedsMigration(TorviNia.Core.Templates.BushingIdentityState state) =>
        Desktop.Cad.CadDesignSession.BushingNeedsMigration(state);

    /// <summary>The rule's name in a sentence: a known rule by its number, an unknown number marked as such, and a missing rule as its own case.</summary>
    private static string BushingRuleName(int rule) =>
        rule <= 0 ? BshT("Design.Bushing.Identity.RuleMissing")
            : TorviNia.Geometry.Templates.Bushing.BushingGeometryRules.IsKnown(rule) ? BshF("Design.Bushing.Identity.Rule", rule)
            : BshF("Design.Bushing.Identity.RuleUnknown", rule);

    /// <summary>The identity's one sentence in the current language: normal at its rule, or its class and reason with its rule and the current one.</summary>
    internal static string BushingIdentityText(TorviNia.Core.Templates.BushingIdentityState state)
    {
        // A ready identity names only its own rule. Any other state names its class and reason,
        // its rule and the current rule.
        if (state.Ready) return BshF("Design.Bushing.Identity.NormalValue", BushingRuleName(state.Rule));
        string cls = TorviNia.Core.Templates.BushingParameterResolver.IdentityStateName(state), why = TorviNia.Core.Templates.BushingParameterResolver.IdentityWhy(state);
        return BshF(state.State == "invalid" ? "Design.Bushing.Identity.InvalidValue" : "Design.Bushing.Identity.BlockedValue", BushingArgumentText(cls), BushingArgumentText(why), BushingRuleName(state.Rule), BushingRuleName(TorviNia.Geometry.Templates.Bushing.BushingGeometryRules.Current));
    }

    /// <summary>The current identity's problem in one sentence: a ready identity only when its recheck fails, an invalid one whose body rechecks consistent by the recheck's reason, otherwise the identity's own text; none for other templates.</summary>
    internal string? BushingCurrentProblemText(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "engineering-parts.bushing") return null;
        var state = BushingIdentityOf(instance);
        // A ready identity has a problem only when its recheck returns one.
        if (state.Ready) { var rc = TorviNia.Geometry.Templates.Bushing.BushingGenerator.Recheck(instance); return rc is null ? null : BshF("Design.Bushing.Identity.CurrentBlocked", BushingArgumentText(rc.Why)); }
        if (state.State == "invalid")
        {
            var rc = TorviNia.Geometry.Templates.Bushing.BushingGenerator.Recheck(instance);
            // An invalid identity whose body still rechecks as consistent is reported by the
            // recheck's reason rather than as plain invalid.
            if (rc is { BodyConsistent: true }) return BshF("Design.Bushing.Identity.ConsistentRecheckFailed", BushingArgumentText(rc.Why));
        }
        return BushingIdentityText(state);
    }

    /// <summary>Why saving would be vetoed for the instance: its assembly member problem, in one sentence; none when the instance saves or is no bushing.</summary>
    internal string? BushingSaveProblemText(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "engineering-parts.bushing") return null;
        if (Desktop.Cad.CadDesignSession.BushingMemberProblem(_session.Document, instance) is { } why)
            return BshF("Design.Bushing.Save.MemberMissing", instance.SuiteName, BushingArgumentText(why));
        return null;
    }

    /// <summary>Whether finishing now must be blocked, and why: the save problem first, then the current identity's problem. None when the structure may be frozen, or the instance is no bushing.</summary>
    internal string? BushingFreezeBlock(TorviNia.Core.Templates.CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "engineering-parts.bushing") return null;
        // A save problem takes precedence; the identity problem is reported only when saving is
        // not vetoed.
        if (BushingSaveProblemText(instance) is { } saveProblem) return saveProblem;
        return BushingCurrentProblemText(instance) is { } problem ? BshF("Design.Bushing.Identity.FreezeBlocked", instance.SuiteName, problem) : null;
    }

    /// <summary>The selected outputs of bushings that must not be published, each with its bushing's save or identity problem.</summary>
    internal IReadOnlyList<TemplateOutputBlock> BushingIdentityOutputBlocks(IReadOnlySet<System.Guid> selected)
    {
        var blocks = new System.Collections.Generic.List<TemplateOutputBlock>();
        foreach (var location in _session.PartSets.Where(x => x.Instance.TemplateId == "engineering-parts.bushing"))
        {
            var instance = location.Instance;
            var outputs = instance.Outputs.Where(o => selected.Contains(o.ItemId)).ToArray();
            // A bushing with none of its outputs selected adds no blocks and is not rechecked.
            if (outputs.Length == 0) continue;
            // The same reason serves as both the detail and the short reason for every blocked
            // output of this bushing.
            string? reason = BushingSaveProblemText(instance) ?? (BushingCurrentProblemText(instance) is { } cur ? BshF("Design.Bushing.Output.IdentityBlocked", cur) : null);
            if (reason is null) continue;
            foreach (var output in outputs) blocks.Add(BushingOutputBlockFor(output.ItemId, output.Name, null, reason, reason, false));
        }
        return blocks;
    }

    /// <summary>Confirms a bushing identity that needs migration: unchanged input confirms as it is, an edited one is rebuilt when needed and confirmed with the built candidate's draft.</summary>
    public async Task ConfirmBushingIdentityAsync()
    {
        // Confirms only when an edit session is applied with a committed instance and the settings
        // panel exists; otherwise nothing happens.
        if (_bshEdit is not { IsApplied: true, Committed: { } committed } edit || _bshPanel == null) return;
        if (!BushingNeedsMigration(BushingIdentityOf(committed))) return;
        // A draft with errors is never confirmed: the first failing parameter is located instead,
        // and the migration stays pending.
        if (edit.DraftErrors.Count > 0) { BushingLocate(edit.DraftErrors.Keys.First()); return; }
        // Only the candidate built for this edit is confirmed; anything else stops here.
        if (BushingSameInput(BushingValues(), committed))
        {
            await MigrateBushingIdentityAsync(null, "confirm");
            return;
        }
        // The current result is reused when the edit allows it; otherwise a rebuild runs first so
        // a candidate for these values exists.
        if (!edit.CanUseCurrentResult) await RebuildBushingAsync(null, null);
        // After the await the edit may have been replaced, or the awaited candidate may belong to
        // another build. Confirming continues only while this edit is still current and its
        // candidate is the one awaited.
        if (edit != _bshEdit || _bshAwait is not { Candidate.Instance: var built } || !ReferenceEquals(edit.Candidate, built)) return;
        await MigrateBushingIdentityAsync(_bshAwait.Value.Draft, "edit");
    }

    /// <summary>A fingerprint's first eight characters; a missing or shorter one reads as a dash.</summary>
    private static string BushingShortFingerprint(string? fingerprint) => fingerprint is { Length: >= 8 } f ? f[..8] : "—";
}
