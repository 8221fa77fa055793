/*
 * Builds the viewport dimension labels and reference outlines shown for cookie-cutter template
 * instances, and turns a cookie cutter's identity state into migration decisions and display text.
 * BuildCookieCutterDimensions maps the instance into world space and takes a drawable draft
 * evaluation or a cached one. In "print" mode it measures each output's transformed bounding box
 * and returns early. Otherwise the requested group picks which dimensions and notes to add, an
 * optional path-progress note follows, and reference boxes come from CookieCutterReferenceShapes.
 * The identity helpers share CookieCutterGeometryRules.Current as the rule every comparison and
 * message refers to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Clipper2Lib;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;
using SkiaSharp;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Holds the instance id and token pair that CookieCutterMigrationInFlight compares against;
    /// null means no pair is recorded, so that check returns false.
    /// </summary>
    private (Guid, string)? _ccsMigrationInFlight;

    internal static ViewportDimensionSet? BuildCookieCutterDimensions(
        CadDocument document,
        Guid itemId,
        string group,
        bool assemblyView,
        string viewMode,
        int progress,
        int reference,
        CookieCutterDevice device,
        CookieCutterEvaluation? draft = null,
        Action<CadPartSetTemplateInstance>? warm = null,
        IReadOnlyDictionary<string, CadMeshData>? draftMeshes = null,
        IReadOnlyDictionary<string, CadRigidPose>? draftFrames = null)
    {
        // A null mapping or a hidden item yields no dimension set at all, not an empty one.
        TemplateWorldMapping? map = TemplateWorldMapping.Create(document, itemId, assemblyView, "craft.cookie-cutter-stamp");
        if (map == null || !map.Item.IsVisible) return null;
        CadPartSetTemplateInstance instance = map.Instance;
        // A draft is used only when it is drawable; a non-drawable draft falls back to the cached
        // evaluation of the instance's saved inputs for this device.
        CookieCutterEvaluation? model = draft is { Drawable: true } ? draft : CookieCutterEvaluator.TryCached(CookieCutterSavedInputs(instance), device);
        if (model == null)
        {
            // With no model available, the caller receives the instance through warm and null is
            // returned, so nothing is drawn until a later call finds a model.
            warm?.Invoke(instance);
            return null;
        }
        // A model, even a cached one, must be drawable and carry both Model and Dims before
        // anything can be measured.
        if (model is not { Drawable: true, Model: { } cut, Dims: { } dims }) return null;
        bool scaled = map.IsScaled;
        List<CadPartSetTemplateOutput> outputs = instance.Outputs.ToList();
        var items = new List<ViewportDimension>();
        var references = new List<ViewportReference>();
        // Label offset is 8% of the largest envelope side, clamped to 3..8: a 50 mm side gives 4,
        // a 20 mm side gives 1.6 and becomes 3, a 200 mm side gives 16 and becomes 8.
        double offset = Math.Clamp(Math.Max(model.EnvelopeSize[0], Math.Max(model.EnvelopeSize[1], model.EnvelopeSize[2])) * 0.08, 3, 8);
        const string cutter = "cutter";
        const string stamp = "stamp";
        CookieCutterPosition? position = model.Position;
        // Without a position, floor and working top both default to 0.
        double floor = position?.Zc ?? 0;
        double height = dims.H;
        double working_top = position?.B ?? 0;
        CookieCutterBounds? outline = CookieCutterPlanar.Bounds(cut.Omega);
        // The cutter's envelope comes from the region of its last layer, not from a union of all
        // its layers.
        CookieCutterBounds? cutter_envelope = CookieCutterPlanar.Bounds(model.Part(cutter).Layers.Last().Region);
        string group_name;
        // Print mode measures every output separately and returns before the group switch, so it
        // gets no path note and no reference shapes.
        if (viewMode == "print")
        {
            group_name = UiTexts["Design.CookieCutter.Dim.Group.Output"];
            float size = (float)offset;
            foreach (CadPartSetTemplateOutput output in outputs)
            {
                // Empty meshes are skipped because Min and Max below need at least one point.
                if (output.Mesh.Vertices.Length == 0) continue;
                // Outputs without a member matrix are measured untransformed.
                Matrix4x4 world = CookieCutterMemberMatrix(output, model, viewMode, progress, outputs) ?? Matrix4x4.Identity;
                Vector3[] points = output.Mesh.Vertices.Select(p => Vector3.Transform(new Vector3((float)p.Position.X, (float)p.Position.Y, (float)p.Position.Z), world)).ToArray();
                Vector3 low = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
                Vector3 high = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
                string role = CookieCutterRoleName(output.Role);
                // The three dimensions run along three edges of the box that meet near its low
                // corner, and each label is pushed outward by size: -Y for X, +X for Y, -X for Z.
                printDim("print.x", UiTexts["Design.CookieCutter.Dim.X"], new Vector3(low.X, low.Y, low.Z), new Vector3(high.X, low.Y, low.Z), new Vector3(0, -size, 0));
                printDim("print.y", UiTexts["Design.CookieCutter.Dim.Y"], new Vector3(high.X, low.Y, low.Z), new Vector3(high.X, high.Y, low.Z), new Vector3(size, 0, 0));
                printDim("print.z", UiTexts["Design.CookieCutter.Dim.Z"], new Vector3(low.X, high.Y, low.Z), new Vector3(low.X, high.Y, high.Z), new Vector3(-size, 0, 0));
                continue;
                void printDim(string code, string phrase, Vector3 start, Vector3 end, Vector3 label)
                {
                    // The extent is picked by code; any code other than print.x or print.y
                    // measures Z.
                    double extent = code is "print.x" ? high.X - low.X : code is "print.y" ? high.Y - low.Y : high.Z - low.Z;
                    string value = phrase + " " + CcsMm(extent);
                    // The key includes the scale flag, so a change gives the label a new identity
                    // instead of reusing the old one.
                    Vector3 from = map.Point(start.X, start.Y, start.Z), to = map.Point(end.X, end.Y, end.Z);
                    // The label offset is the mapped label point minus the mapped start, so it
                    // stays correct when the mapping scales or moves the part.
                    items.Add(new ViewportDimension(ViewportDimensionKind.Linear, from, to,
                        map.Point(start.X + label.X, start.Y + label.Y, start.Z + label.Z) - from,
                        $"{UiTexts.Format("Design.CookieCutter.Dim.Value", role, value)}{(scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", CcsMm(extent)) : "")}",
                        $"craft.cookie-cutter-stamp:{instance.InstanceId:N}:{code}:{scaled}"));
                }
            }
            return new ViewportDimensionSet(itemId, group, group_name, items, references, null);
        }
        // Top of the static cutter: floor 2 with height 15 gives 17.
        double static_top = floor + height;
        // A case whose when-guard fails does not stop matching; later cases are tried, so "stamp",
        // "fit" or "material" without their data end up in the default outline group.
        switch (group)
        {
            case cutter:
                group_name = UiTexts["Design.CookieCutter.Dim.Group.Cutter"];
                if (cutter_envelope is { } cutter_box)
                {
                    // Both cutter annotations sit on the envelope's Y midline: height on the +X
                    // side, wall note on the -X side at half height.
                    double y = (cutter_box.Y0 + cutter_box.Y1) / 2;
                    dim("cutter.h", UiTexts["Design.CookieCutter.Dim.CutterH"], cutter, (cutter_box.X1, y, floor), (cutter_box.X1, y, static_top), (offset, 0, 0), height);
                    note("cutter.wall", cutter, (cutter_box.X0, y, floor + height / 2), (cutter_box.X0 - offset, y, floor + height / 2 + offset),
                        UiTexts.Format("Design.CookieCutter.Dim.Wall", CcsMm(model.Spec.Cutter.Tw), CcsMm(model.Spec.Cutter.Te), CcsMm(model.Spec.Cutter.G), CcsMm(model.Spec.Cutter.Hg)));
                }

                break;
            case stamp when model.Part(stamp) is { } stamp_part && cut.BasePlate is { } footprint && CookieCutterPlanar.Bounds(footprint) is { } base_box:
                group_name = UiTexts["Design.CookieCutter.Dim.Group.Stamp"];
                double base_y = (base_box.Y0 + base_box.Y1) / 2;
                dim("stamp.base", UiTexts["Design.CookieCutter.Dim.Base"], stamp, (base_box.X0, base_y, working_top), (base_box.X1, base_y, working_top), (0, -offset, 0), base_box.Width);
                // Stamp height is measured upward from the working top lowered by the inner
                // relief, over the stamp part's Z size.
                dim("stamp.h", UiTexts["Design.CookieCutter.Dim.StampH"], stamp, (base_box.X1, base_y, working_top - model.Spec.Inner.Relief), (base_box.X1, base_y, working_top - model.Spec.Inner.Relief + stamp_part.Size[2]), (offset, 0, 0), stamp_part.Size[2]);
                if (cut.Pole is { } circle)
                    note("stamp.handle", stamp,
                        (circle.Center.X, circle.Center.Y, working_top + model.Spec.Stamp.Tb), (circle.Center.X + offset, circle.Center.Y, working_top + model.Spec.Stamp.Tb + offset),
                        UiTexts.Format("Design.CookieCutter.Dim.Handle", CcsMm(model.Spec.Stamp.Hd), CcsMm(model.Spec.Stamp.Hh), CcsMm(model.Spec.Inner.Relief)));

                break;
            // The fit note needs a process result whose fit input is valid, plus an outline to
            // anchor the note.
            case "fit" when model.Relations.Detail is CookieCutterProcessResult { Fit: { InputInvalid: false } fit } && outline is { } envelope:
                group_name = UiTexts["Design.CookieCutter.Dim.Group.Fit"];
                note("fit.clearance", stamp, (envelope.X1, (envelope.Y0 + envelope.Y1) / 2, working_top), (envelope.X1 + offset, (envelope.Y0 + envelope.Y1) / 2, working_top + offset),
                    UiTexts.Format("Design.CookieCutter.Dim.Clearance", CookieCutterParameterResolver.G(fit.Clearance), CookieCutterFitStateName(fit.Code)));

                break;
            case "material" when model.Material is { } sheet && outline is { } rect:
                group_name = UiTexts["Design.CookieCutter.Dim.Group.Material"];
                note("material.d", cutter, (rect.X0, rect.Y0, sheet.D), (rect.X0 - offset, rect.Y0 - offset, sheet.D + offset),
                    UiTexts.Format("Design.CookieCutter.Dim.Material", CcsMm(sheet.D), CcsMm(sheet.B), CcsMm3(sheet.Tip), CcsMm3(sheet.Press)));

                break;
            case "output":
                group_name = UiTexts["Design.CookieCutter.Dim.Group.Output"];
                // Each member's footprint is the union of all its layer regions; cutter notes sit
                // at the static top, every other member at the working top.
                foreach (string out_role in model.Members)
                    if (CookieCutterPlanar.Bounds(model.Part(out_role).Layers.Select(l => l.Region).Aggregate((a, b) => CookieCutterPlanar.Union(a, b))) is { } out_bounds)
                    {
                        double out_z = out_role == cutter ? static_top : working_top;
                        note($"output.{out_role}", out_role, (out_bounds.X1, out_bounds.Y1, out_z), (out_bounds.X1 + offset, out_bounds.Y1 + offset, out_z + offset),
                            UiTexts.Format("Design.CookieCutter.Dim.OutputSize", CookieCutterRoleName(out_role), CcsT3(CookieCutterGenerator.OutputEnvelope(model, out_role))));
                    }
                break;
            default:
                group_name = UiTexts["Design.CookieCutter.Dim.Group.Outline"];
                if (outline is { } envelope_box)
                {
                    dim("outline.x", UiTexts["Design.CookieCutter.Dim.CutX"], cutter, (envelope_box.X0, envelope_box.Y0, static_top), (envelope_box.X1, envelope_box.Y0, static_top), (0, -offset, 0), envelope_box.Width);
                    dim("outline.y", UiTexts["Design.CookieCutter.Dim.CutY"], cutter, (envelope_box.X1, envelope_box.Y0, static_top), (envelope_box.X1, envelope_box.Y1, static_top), (offset, 0, 0), envelope_box.Height);
                }

                if (cutter_envelope is { } assembly_envelope)
                    note("outline.envelope", cutter,
                        (assembly_envelope.X0, assembly_envelope.Y1, static_top),
                        (assembly_envelope.X0 - offset, assembly_envelope.Y1 + offset, static_top + offset),
                        UiTexts.Format("Design.CookieCutter.Dim.Envelope", CcsT3(model.EnvelopeSize)));

                break;
        }

        // Progress is a percentage turned into a fraction for At, so 40 asks for the state at 0.4;
        // the note names that state's phase and contact state.
        if (viewMode == "path" && model.Relations.Detail is CookieCutterProcessResult process && process.At(progress / 100.0) is { } now && outline is { } live)
            note("path.state", cutter, (live.X1, live.Y1, static_top), (live.X1 + offset, live.Y1 + offset, static_top + offset),
                UiTexts.Format("Design.CookieCutter.Dim.Path", progress, CookieCutterArgumentText(CookieCutterParameterResolver.Phrase($"path.{process.Phases[now.PhaseIndex].Code}")), CookieCutterContactName(CookieCutterContactCode(now.State))));

        // Reference shapes appear only in "use" or "path" view and only when reference is
        // positive.
        bool geometry_reference = reference > 0 && viewMode is "use" or "path";
        if (geometry_reference)
            foreach ((CadVector3[] loop, bool closed, string? reference_item_id, string? reference_tone) in CookieCutterReferenceShapes(model))
                references.Add(new ViewportReference([.. loop.Select(p => new Vector3((float)p.X, (float)p.Y, (float)p.Z))], closed, reference == 2 || reference_item_id == null ? null : PlantLabelWrapLabel(reference_item_id, 40)) { Tone = reference_tone ?? (reference == 2 ? null : "strong") });
        return new ViewportDimensionSet(itemId, group, group_name, items, references, null);

        // Every annotation point goes through the same template-to-world mapping.
        Vector3 point((double X, double Y, double Z) p) => map.Point(p.X, p.Y, p.Z);

        // A linear dimension labelled with the role and the length; when scaled it adds the
        // nominal value.
        void dim(string code, string phrase, string role, (double X, double Y, double Z) start, (double X, double Y, double Z) end, (double X, double Y, double Z) label, double value)
        {
            // The value is appended to the phrase; when scaled, the suffix repeats the same
            // measured value.
            string text = phrase + " " + CcsMm(value);
            Vector3 from = point(start), to = point(end);
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, from, to,
                point((start.X + label.X, start.Y + label.Y, start.Z + label.Z)) - from,
                $"{UiTexts.Format("Design.CookieCutter.Dim.Value", CookieCutterRoleName(role), text)}{(scaled ? UiTexts.Format("Template.Dim.ScaledSuffix", CcsMm(value)) : "")}",
                $"craft.cookie-cutter-stamp:{instance.InstanceId:N}:{code}:{scaled}"));
        }

        // A note has no measured value: a leader from the start to the end point carries the
        // given text instead of a formatted length.
        void note(string code, string role, (double X, double Y, double Z) start, (double X, double Y, double Z) end, string text)
        {
            Vector3 from = point(start), to = point(end);
            // Notes use the Diameter kind with a zero label offset, and their text is wrapped at
            // 40 characters.
            items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, from, to, Vector3.Zero,
                PlantLabelWrapLabel(UiTexts.Format("Design.CookieCutter.Dim.Value", CookieCutterRoleName(role), text), 40),
                $"craft.cookie-cutter-stamp:{instance.InstanceId:N}:{code}:{scaled}"));
        }
    }

    /// <summary>
    /// Lazily yields reference geometry built around the evaluated outline; with no outline nothing
    /// is yielded, and each reference group is gated by its own parameter flags.
    /// </summary>
    internal static IEnumerable<(CadVector3[] Loop, bool Closed, string? ItemId, string? Tone)> CookieCutterReferenceShapes(CookieCutterEvaluation model)
    {
        IReadOnlyDictionary<string, TemplateParameterValue> values = model.Values;
        CookieCutterBounds? outline = model.Model is { } cut ? CookieCutterPlanar.Bounds(cut.Omega) : null;
        if (outline == null) yield break;
        // The material sheet extends 8 beyond the outline on each side; the support plane extends
        // 16.
        double pad = 8;
        if (CookieCutterParameterResolver.RefDims(values, "m"))
            foreach (var shape in ohp(outline.Value.X0 - pad, outline.Value.X1 + pad, outline.Value.Y0 - pad, outline.Value.Y1 + pad,
                0, CookieCutterParameterResolver.N(values, "m.D"), UiTexts["Design.CookieCutter.Ref.Material"], "sheet")) yield return shape;
        if (CookieCutterParameterResolver.RefDims(values, "sp"))
        {
            double z = CookieCutterParameterResolver.N(values, "sp.z");
            // The support is a single closed rectangle at height sp.z, not a box.
            yield return ([
                new CadVector3(outline.Value.X0 - pad * 2, outline.Value.Y0 - pad * 2, z), new CadVector3(outline.Value.X1 + pad * 2, outline.Value.Y0 - pad * 2, z),
                new CadVector3(outline.Value.X1 + pad * 2, outline.Value.Y1 + pad * 2, z), new CadVector3(outline.Value.X0 - pad * 2, outline.Value.Y1 + pad * 2, z)], true, UiTexts["Design.CookieCutter.Ref.Support"], null);
        }
        // An obstacle is drawn only when width, height and depth are known; its centre coordinates
        // are read without that check.
        if (CookieCutterParameterResolver.RefDims(values, "ob") && CookieCutterParameterResolver.Known(values, "ob.w") && CookieCutterParameterResolver.Known(values, "ob.h") && CookieCutterParameterResolver.Known(values, "ob.d"))
        {
            double hx = CookieCutterParameterResolver.N(values, "ob.w") / 2, hy = CookieCutterParameterResolver.N(values, "ob.h") / 2, hz = CookieCutterParameterResolver.N(values, "ob.d") / 2;
            double x = CookieCutterParameterResolver.N(values, "ob.x"), y = CookieCutterParameterResolver.N(values, "ob.y"), z = CookieCutterParameterResolver.N(values, "ob.z");
            foreach (var shape in ohp(x - hx, x + hx, y - hy, y + hy, z - hz, z + hz, UiTexts["Design.CookieCutter.Ref.Obstacle"], null)) yield return shape;
        }
        if (CookieCutterParameterResolver.Flag(values, "hd.use", false) && model.Model?.Pole is { } hand && model.Position is { }position)
        {
            // The hand box is centred on the handle: Hd 30 gives half-width 25; it starts 2 above
            // the handle top (B + Hh) and is 25 tall.
            double hr = model.Spec.Stamp.Hd / 2 + 10, top = position.B + model.Spec.Stamp.Hh + 2;
            foreach (var shape in ohp(hand.Center.X - hr, hand.Center.X + hr, hand.Center.Y - hr, hand.Center.Y + hr, top, top + 25,
                UiTexts["Design.CookieCutter.Ref.Hand"], null)) yield return shape;
        }

        // A reference box: its bottom and top rings joined by the four vertical edges.
        static IEnumerable<(CadVector3[] Loop, bool Closed, string? ItemId, string? Tone)> ohp(
            double x0, double x1, double y0, double y1, double z0, double z1, string? label, string? tone)
        {
            // Only the bottom ring carries the label, so each box is labelled once among its six
            // yielded loops.
            yield return ([new(x0, y0, z0), new(x1, y0, z0), new(x1, y1, z0), new(x0, y1, z0)], true, label, tone);
            yield return ([new(x0, y0, z1), new(x1, y0, z1), new(x1, y1, z1), new(x0, y1, z1)], true, null, tone);
            foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x1, y1), (x0, y1) })
                yield return ([new(x, y, z0), new(x, y, z1)], false, null, tone);
        }
    }

    /// <summary>
    /// True only when both the instance id and the token match the recorded pair.
    /// </summary>
    private bool CookieCutterMigrationInFlight(Guid instance, string token) => _ccsMigrationInFlight is { } j && j.Item1 == instance && j.Item2 == token;

    /// <summary>
    /// Instances of other templates get a fixed "normal" state with the instance's generator
    /// version, an empty reason and empty maps.
    /// </summary>
    internal CookieCutterIdentityState CookieCutterIdentityOf(CadPartSetTemplateInstance instance) =>
        instance.TemplateId != "craft.cookie-cutter-stamp"
            ? new CookieCutterIdentityState("normal", instance.GeneratorVersion, "", false, new Dictionary<string, string>(), new Dictionary<string, string>(), null)
            : CookieCutterGenerator.Identity(instance);

    /// <summary>
    /// Pending and unknown always need migration; invalid needs it only when recorded under a rule
    /// other than the current one.
    /// </summary>
    internal static bool CookieCutterNeedsMigration(CookieCutterIdentityState state)
        => state.State is "pending" or "unknown" || (state.State == "invalid" && state.Rule != CookieCutterGeometryRules.Current);

    /// <summary>
    /// Rule 0 or below counts as missing; positive rules are labelled known or unknown.
    /// </summary>
    private static string CookieCutterRuleName(int rule) =>
        rule <= 0 ? UiTexts["Design.CookieCutter.Identity.RuleMissing"] :
        CookieCutterGeometryRules.IsKnown(rule) ? UiTexts.Format("Design.CookieCutter.Identity.Rule", rule) :
        UiTexts.Format("Design.CookieCutter.Identity.RuleUnknown", rule);

    /// <summary>
    /// Arguments follow the placeholder count of the reason's phrase: none, the stored rule, or the
    /// stored rule and then the current rule.
    /// </summary>
    internal static string CookieCutterIdentityReason(CookieCutterIdentityState state) =>
        state.Reason.Length == 0 ? "" : CookieCutterPhraseText(state.Reason,
            CookieCutterParameterResolver.PlaceholderCount(CookieCutterParameterResolver.Phrases.GetValueOrDefault(state.Reason, "")) switch
            {
                0 => [],
                1 => [state.Rule.ToString(CultureInfo.InvariantCulture)],
                _ => [state.Rule.ToString(CultureInfo.InvariantCulture), CookieCutterGeometryRules.Current.ToString(CultureInfo.InvariantCulture)]
            });

    internal static string CookieCutterIdentityText(CookieCutterIdentityState state)
    {
        // A ready state shows only its rule.
        if (state.Ready) return UiTexts.Format("Design.CookieCutter.Identity.NormalValue", CookieCutterRuleName(state.Rule));
        // The state name falls back to the raw state string when no phrase exists.
        string name = CookieCutterResolve(CookieCutterParameterResolver.ResourceKey("id.state." + state.State), CookieCutterParameterResolver.Phrases.GetValueOrDefault("id.state." + state.State, state.State));
        string text = UiTexts.Format(state.State == "invalid" ? "Design.CookieCutter.Identity.InvalidValue" : "Design.CookieCutter.Identity.BlockedValue",
            name, CookieCutterIdentityReason(state), CookieCutterRuleName(state.Rule), CookieCutterRuleName(CookieCutterGeometryRules.Current));
        // Pending states append a preview clause after the separator.
        return state.State == "pending" ? text + UiTexts["Design.CookieCutter.Arg.ClauseSeparator"] + CookieCutterPhraseText("id.preview", []) : text;
    }

    internal string? CookieCutterSaveProblemText(CadPartSetTemplateInstance instance)
    {
        if (instance.TemplateId != "craft.cookie-cutter-stamp") return null;

        // A save problem is reported only when the session finds a member problem for this
        // instance.
        return CadDesignSession.CookieCutterMemberProblem(_session.Document, instance) is not null ? CadTexts.Format("Design.CookieCutter.Resource.MemberMissing", instance.SuiteName) : null;
    }
}
