/*
 * Nested helper scopes for the CAD editor view model turn storage-label measurements and settings
 * choices into viewport annotations and option tiles. A caller fills the public fields of
 * StorageLabelDimensionScope (mapping, measurement table, group, structure, role, output lists)
 * and then calls BuildPlateDimensions or BuildHolderDimensions. Those methods set gap, append
 * dimensions and reference outlines to the shared lists, and return the caption of the group
 * drawn. The small coupon, instance and field scopes carry captured state for the predicates and
 * callbacks built from them. TemplateFieldScope makes one GraphicOptionScope per choice value and
 * hands that scope's label and description methods to the option as delegates.
 */
#pragma warning disable IL2026, IL3050
using System.Numerics;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.StorageLabel;
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // Dimension annotations for storage-label plates and holders, per group
    // (outline, fit, thickness). Returns the caption of the group shown.
    private sealed partial class StorageLabelDimensionScope
    {
        /// <summary>
        /// Every helper sends template-space coordinates through this mapping, so all annotations
        /// share one view transform.
        /// </summary>
        public TemplateWorldMapping map = null!;
        /// <summary>
        /// Measurements keyed by names such as "plate.w" and read with the indexer, so most keys
        /// must be present. Only "insert.relief" and "path.clear" are read in a way that tolerates
        /// absence.
        /// </summary>
        public IReadOnlyDictionary<string, double> m = null!;
        /// <summary>
        /// Raw parameter values, read here only to decide whether the paper reference is drawn.
        /// </summary>
        public IReadOnlyDictionary<string, TemplateParameterValue> v = null!;
        /// <summary>
        /// Picks the annotation set; a value other than "fit" or "thickness" falls through to the
        /// outline set.
        /// </summary>
        public string group = "";
        public string structure = "";
        public string role = "";
        /// <summary>
        /// Written by each Build method before any helper runs, so offsets scale with part size.
        /// </summary>
        public double gap;
        /// <summary>
        /// Output lists the Build methods append to without clearing; the caller owns and reads
        /// them.
        /// </summary>
        public List<ViewportDimension> items = null!;
        public List<ViewportReference> references = null!;

        /// <summary>Linear dimension from a to b, offset to one side; the label adds the nominal value.</summary>
        internal void ajkt(string id, string name, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) offset, double nominal)
        {
            // The offset is applied in template space and the mapped start is subtracted, so the
            // stored offset is a view-space vector. For a = (0,0,0) and offset (0,0,-5), it is
            // Point(0,0,-5) minus Point(0,0,0).
            var start = map.Point(a.X, a.Y, a.Z);
            // The label shows the nominal value passed in, not the distance between a and b. For
            // example, "fit.w" passes the width while its points run from minX to maxX.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, map.Point(b.X, b.Y, b.Z),
                map.Point(a.X + offset.X, a.Y + offset.Y, a.Z + offset.Z) - start,
                name + " " + StorageLabelParameterResolver.F(nominal) + " mm", id));
        }

        /// <summary>Leader note from a point toward its label position.</summary>
        internal void ajku(string id, (double X, double Y, double Z) at, (double X, double Y, double Z) toward, string text)
            => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, map.Point(at.X, at.Y, at.Z),
                map.Point(toward.X, toward.Y, toward.Z), Vector3.Zero, text, id));

        /// <summary>Reference outline of template-space points mapped into the view.</summary>
        internal Vector3[] ajkv((double X, double Y, double Z)[] points)
            => points.Select(p => map.Point(p.X, p.Y, p.Z)).ToArray();

        /// <summary>
        /// The caption returned depends on group and structure; S02 and S04 add their own fit and
        /// depth sets.
        /// </summary>
        internal string BuildPlateDimensions()
        {
            var width = m["plate.w"];
            var height = m["plate.h"];
            var thickness = m["plate.t"];
            var minZ = m["plate.minZ"];
            var maxZ = m["plate.maxZ"];
            var minX = m["plate.minX"];
            var maxX = m["plate.maxX"];
            var useMinY = m["use.minY"];
            // The clamp keeps the offset between 4 and 12 whatever the size factor gives, so tiny
            // or huge plates still get readable spacing.
            gap = Math.Clamp(Math.Max(width, height) * EmbossTool2DSeamMargin, 4, 12);

            switch (group)
            {
                case "fit":
                    // Cord-hole plates: holes are read as "hole{i}.u" and "hole{i}.v", with v
                    // measured from the plate's vertical centre.
                    if (structure == "S02")
                    {
                        // The count is truncated to int. At least one hole must exist, since First
                        // below throws on an empty sequence.
                        var holeCount = (int)m["hole.count"];
                        var holeRadius = m["hole.d"] / 2;
                        var centerZ = (minZ + maxZ) / 2;
                        var holes = Enumerable.Range(0, holeCount)
                            .Select(i => (U: m[$"hole{i}.u"], Z: centerZ + m[$"hole{i}.v"]))
                            .ToArray();
                        // The hole with the largest U carries the leaders. The diameter leader
                        // runs 0.7 radius along both axes, roughly 45 degrees outward and up.
                        var outer = holes.OrderByDescending(p => p.U).First();
                        ajku("fit.d", (outer.U, 0, outer.Z), (outer.U + holeRadius * 0.7, 0, outer.Z + holeRadius * 0.7),
                            UiTexts.Format("Nameplate.Dim.HoleDiameter", StorageLabelParameterResolver.F(m["hole.d"])));
                        // The pitch is drawn only for exactly two holes. Its z offset puts the
                        // line at maxZ + 0.6·gap: with maxZ 20, hole Z 10 and gap 5, the offset is
                        // 13 and the line sits at z 23.
                        if (holeCount == 2)
                        {
                            ajkt("fit.pitch", UiTexts["StorageLabel.Dim.Pitch"], (holes[0].U, 0, holes[0].Z), (holes[1].U, 0, holes[1].Z),
                                (0, 0, maxZ - holes[1].Z + gap * 0.6), m["hole.pitch"]);
                        }

                        // The margin leader starts at the bottom edge of the outer hole and points
                        // down and inward.
                        ajku("fit.margin", (outer.U, 0, outer.Z - holeRadius), (outer.U - holeRadius, 0, outer.Z - holeRadius * 2),
                            UiTexts.Format("StorageLabel.Dim.MeasuredMargin", StorageLabelParameterResolver.F(m["hole.margin"])));
                        // The cord outline sits at y -0.5, just in front of the y = 0 face, and
                        // rises to 1.4·gap above the top. Two holes form a V through U = 0; one
                        // hole gets a single diagonal stroke toward its own side.
                        var cordZ = maxZ + gap * 1.4;
                        references.Add(new ViewportReference(
                            holeCount == 2
                                ? ajkv([(holes[0].U, -0.5, holes[0].Z), (0, -0.5, cordZ), (holes[1].U, -0.5, holes[1].Z)])
                                : ajkv([(outer.U, -0.5, outer.Z), (outer.U + (outer.U > 0 ? gap : -gap), -0.5, cordZ)]),
                            false,
                            UiTexts["StorageLabel.Dim.CordReference"]));
                        return UiTexts["StorageLabel.Dim.Group.CordHoles"];
                    }

                    // Clip holders: dimensions are taken on the plane x = halfHook, except the
                    // hook width, which spans ±halfHook at the top.
                    if (structure == "S04")
                    {
                        var rim = m["clip.T"];
                        var slotGap = m["clip.g"];
                        var wall = m["clip.wall"];
                        var hookDepth = m["clip.dep"];
                        var hookWidth = m["clip.hookW"];
                        var top = m["clip.zTop"];
                        var beamBottom = m["clip.beamBottom"];
                        var legBottom = m["clip.legBottom"];
                        var halfHook = hookWidth / 2;
                        var back = m["clip.back"];
                        // The slot gap is measured at most 3 mm below the beam bottom, because the
                        // hook depth is capped at 6 before halving.
                        ajkt("fit.g", UiTexts["StorageLabel.Dim.SlotGap"], (halfHook, thickness, beamBottom - Math.Min(hookDepth, 6) / 2),
                            (halfHook, thickness + slotGap, beamBottom - Math.Min(hookDepth, 6) / 2), (gap * 0.6, 0, 0), slotGap);
                        ajkt("fit.dep", UiTexts["StorageLabel.Dim.HookDepth"], (halfHook, back, beamBottom), (halfHook, back, legBottom),
                            (0, gap * 0.6, 0), hookDepth);
                        ajkt("fit.wall", UiTexts["StorageLabel.Dim.ClipWall"], (halfHook, thickness + slotGap, legBottom + 0.5),
                            (halfHook, back, legBottom + 0.5), (0, 0, -gap * 0.5), wall);
                        ajkt("fit.hookW", UiTexts["StorageLabel.Dim.HookWidth"], (-halfHook, back, top), (halfHook, back, top),
                            (0, 0, gap * 0.6), hookWidth);
                        // Centres the rim inside the slot. With thickness 2, slot gap 3 and rim
                        // 1.6, rimY is 2.7 and the rim spans 2.7–4.3 inside the 2–5 slot.
                        var rimY = thickness + (slotGap - rim) / 2;
                        // The rim outline extends 6 below the leg bottom so it visibly passes
                        // through the clip.
                        references.Add(new ViewportReference(
                            ajkv([(halfHook, rimY, beamBottom), (halfHook, rimY + rim, beamBottom), (halfHook, rimY + rim, legBottom - 6), (halfHook, rimY, legBottom - 6)]),
                            true,
                            UiTexts.Format("StorageLabel.Dim.RimReference", StorageLabelParameterResolver.F(rim))));
                        return UiTexts["StorageLabel.Dim.Group.ClipFit"];
                    }

                    // All other structures count as flat mounts. The adhesive outline is inset 2
                    // from each edge and floats 0.3 behind the back face at y = thickness.
                    ajkt("fit.w", UiTexts["StorageLabel.Dim.PlateWidth"], (minX, 0, minZ), (maxX, 0, minZ), (0, 0, -gap), width);
                    references.Add(new ViewportReference(
                        ajkv([(minX + 2, thickness + 0.3, minZ + 2), (maxX - 2, thickness + 0.3, minZ + 2), (maxX - 2, thickness + 0.3, maxZ - 2), (minX + 2, thickness + 0.3, maxZ - 2)]),
                        true,
                        UiTexts["StorageLabel.Dim.AdhesiveReference"]));
                    return UiTexts["StorageLabel.Dim.Group.FlatMount"];

                case "thickness":
                    ajkt("t.plate", UiTexts["StorageLabel.Dim.PlateThickness"], (maxX, 0, minZ), (maxX, thickness, minZ),
                        (gap * 0.6, 0, -gap * 0.3), thickness);
                    // A negative use.minY means something stands in front of the face. With
                    // thickness 2 and use.minY -0.8, the raise is 0.8 and the total is 2.8; the
                    // 1e-6 tolerance ignores rounding noise.
                    if (useMinY < -1e-6)
                    {
                        ajkt("t.relief", UiTexts["StorageLabel.Dim.Raise"], (maxX - 4, useMinY, minZ), (maxX - 4, 0, minZ),
                            (gap * 1.2, 0, -gap * 0.3), -useMinY);
                        ajkt("t.total", UiTexts["StorageLabel.Dim.TotalWithText"], (minX, useMinY, minZ), (minX, thickness, minZ),
                            (-gap * 0.6, 0, -gap * 0.3), thickness - useMinY);
                    }

                    // Only clip structures extend the envelope in depth far enough to warrant a
                    // full-depth dimension here.
                    if (structure == "S04")
                    {
                        ajkt("t.env", UiTexts["StorageLabel.Dim.FullDepth"], (minX, useMinY, maxZ), (minX, m["use.maxY"], maxZ),
                            (0, 0, gap * 0.6), m["use.y"]);
                    }

                    return UiTexts["Template.Dim.Group.Thickness"];

                default:
                    ajkt("main.w", UiTexts["StorageLabel.Dim.PlateWidth"], (minX, 0, minZ), (maxX, 0, minZ), (0, 0, -gap), width);
                    ajkt("main.h", UiTexts["StorageLabel.Dim.PlateHeight"], (maxX, 0, minZ), (maxX, 0, maxZ), (gap, 0, 0), height);
                    // The overall height is added only when the envelope is taller than the plate
                    // by more than 0.01, for example when a clip projects above it.
                    if (m["use.z"] > height + 0.01)
                    {
                        ajkt("main.envH", UiTexts["StorageLabel.Dim.OverallHeight"], (minX, m["use.maxY"], m["use.minZ"]),
                            (minX, m["use.maxY"], m["use.maxZ"]), (-gap, 0, 0), m["use.z"]);
                    }

                    if (structure == "S04")
                    {
                        ajkt("main.envD", UiTexts["StorageLabel.Dim.FullDepth"], (maxX, useMinY, maxZ), (maxX, m["use.maxY"], maxZ),
                            (0, 0, gap * 0.6), m["use.y"]);
                    }

                    return UiTexts["Template.Dim.Group.Outline"];
            }
        }

        /// <summary>
        /// Holder variant: the insert role returns inside its own switch, so holder dimensions are
        /// drawn only for other roles.
        /// </summary>
        internal string BuildHolderDimensions()
        {
            var width = m["holder.w"];
            var height = m["holder.h"];
            var depth = m["holder.d"];
            var lip = m["lip.t"];
            var slot = m["slot.normal"];
            var bottom = m["wall.bottom"];
            var stop = m["stop.eb"];
            var lipInner = m["lip.inner"];
            var channel = m["channel.w"];
            var insertWidth = m["insert.w"];
            var insertHeight = m["insert.h"];
            var insertThickness = m["insert.t"];
            // Same 4–12 clamp as the plate variant, but with a different size factor.
            gap = Math.Clamp(Math.Max(width, height) * Stencil2DBridgeWidthStep, 4, 12);

            // The paper reference is added before any branching, so it appears for every role and
            // group while paper mode is on. It sits at lip + fit.c in depth.
            if (StorageLabelParameterResolver.IsPaper(v))
            {
                var paperY = lip + m["fit.c"];
                references.Add(new ViewportReference(
                    ajkv([(-insertWidth / 2, paperY, bottom), (insertWidth / 2, paperY, bottom), (insertWidth / 2, paperY, bottom + insertHeight), (-insertWidth / 2, paperY, bottom + insertHeight)]),
                    true,
                    UiTexts.Format("StorageLabel.Dim.PaperReference", StorageLabelParameterResolver.F(insertWidth), StorageLabelParameterResolver.F(insertHeight))));
            }

            if (role == "insert")
            {
                var front = m["insert.front"];
                var top = bottom + insertHeight;
                // A missing relief reads as 0, which skips the total-with-text dimension below.
                var relief = m.GetValueOrDefault("insert.relief");
                switch (group)
                {
                    case "thickness":
                        ajkt("t.insert", UiTexts["StorageLabel.Dim.InsertThickness"], (insertWidth / 2, front, bottom),
                            (insertWidth / 2, front + insertThickness, bottom), (gap * 0.6, 0, -gap * 0.3), insertThickness);
                        if (relief > 1e-6)
                        {
                            ajkt("t.total", UiTexts["StorageLabel.Dim.TotalWithText"], (-insertWidth / 2, front - relief, bottom),
                                (-insertWidth / 2, front + insertThickness, bottom), (-gap * 0.6, 0, -gap * 0.3), insertThickness + relief);
                        }

                        // The suite depth is shown only when the front suite offset is positive
                        // beyond the 1e-6 tolerance.
                        if (m["suite.front"] > 1e-6)
                        {
                            ajkt("t.suite", UiTexts["StorageLabel.Dim.SuiteDepth"], (-insertWidth / 2, m["use.minY"], top),
                                (-insertWidth / 2, m["use.maxY"], top), (0, 0, gap * 0.6), m["use.y"]);
                        }

                        return UiTexts["StorageLabel.Dim.Group.InsertThickness"];

                    case "fit":
                        // The visible window runs between ±lipInner and starts above the stop lip,
                        // at bottom + stop.
                        ajkt("fit.visW", UiTexts["StorageLabel.Dim.VisibleWidth"], (-lipInner, front, bottom + stop),
                            (lipInner, front, bottom + stop), (0, 0, -gap * 0.6), m["vis.w"]);
                        ajkt("fit.visH", UiTexts["StorageLabel.Dim.VisibleHeight"], (lipInner, front, bottom + stop),
                            (lipInner, front, top), (gap * 0.6, 0, 0), m["vis.h"]);
                        // The path clearance is optional; without the key, no leader is added.
                        if (m.TryGetValue("path.clear", out var clearance))
                        {
                            ajku("fit.path", (lipInner, front, top), (lipInner + 2, front, top + 2),
                                UiTexts.Format("StorageLabel.Dim.PathClear", StorageLabelParameterResolver.F(clearance)));
                        }

                        return UiTexts["StorageLabel.Dim.Group.InsertVisible"];

                    default:
                        ajkt("main.iw", UiTexts["StorageLabel.Dim.InsertWidth"], (-insertWidth / 2, front, bottom),
                            (insertWidth / 2, front, bottom), (0, 0, -gap), insertWidth);
                        ajkt("main.ih", UiTexts["StorageLabel.Dim.InsertHeight"], (insertWidth / 2, front, bottom),
                            (insertWidth / 2, front, top), (gap, 0, 0), insertHeight);
                        return UiTexts["StorageLabel.Dim.Group.InsertOutline"];
                }
            }

            // This switch has no default case; any other group leaves it and draws the outline set
            // below.
            switch (group)
            {
                case "thickness":
                    ajkt("t.holder", UiTexts["StorageLabel.Dim.HolderDepth"], (width / 2, 0, 0), (width / 2, depth, 0),
                        (gap * 0.6, 0, -gap * 0.3), depth);
                    // Lip, slot and back plate stack along y (0→lip, lip→lip+slot,
                    // lip+slot→depth). They are measured 0.5 inside the channel edge, with offsets
                    // of 0.5, 1.1 and 0.5·gap so the lines stagger.
                    ajkt("t.lip", UiTexts["StorageLabel.Dim.LipThickness"], (-channel / 2 + 0.5, 0, height), (-channel / 2 + 0.5, lip, height),
                        (0, 0, gap * 0.5), lip);
                    ajkt("t.slot", UiTexts["StorageLabel.Dim.SlotWidth"], (-channel / 2 + 0.5, lip, height), (-channel / 2 + 0.5, lip + slot, height),
                        (0, 0, gap * 1.1), slot);
                    // The back-plate label shows "wall.back", not the computed span depth − lip −
                    // slot.
                    ajkt("t.back", UiTexts["StorageLabel.Dim.BackPlate"], (channel / 2 - 0.5, lip + slot, height), (channel / 2 - 0.5, depth, height),
                        (0, 0, gap * 0.5), m["wall.back"]);
                    if (m["suite.front"] > 1e-6)
                    {
                        ajkt("t.suite", UiTexts["StorageLabel.Dim.SuiteDepthRaised"], (-width / 2, m["use.minY"], 0),
                            (-width / 2, m["use.maxY"], 0), (0, 0, -gap * 0.6), m["use.y"]);
                    }

                    return UiTexts["StorageLabel.Dim.Group.HolderThickness"];

                case "fit":
                    ajkt("fit.slot", UiTexts["StorageLabel.Dim.SlotWidth"], (-channel / 2 + 0.5, lip, height), (-channel / 2 + 0.5, lip + slot, height),
                        (0, 0, gap * 0.8), slot);
                    ajkt("fit.visW", UiTexts["StorageLabel.Dim.VisibleWidth"], (-lipInner, 0, bottom + stop), (lipInner, 0, bottom + stop),
                        (0, 0, -gap * 0.6), m["vis.w"]);
                    ajkt("fit.visH", UiTexts["StorageLabel.Dim.VisibleHeight"], (lipInner, 0, bottom + stop), (lipInner, 0, bottom + insertHeight),
                        (gap * 0.6, 0, 0), m["vis.h"]);
                    // The lip width is measured from the channel edge to the inner lip edge at 60%
                    // of the holder height.
                    ajkt("fit.lip", UiTexts["StorageLabel.Dim.LipWidth"], (-channel / 2, 0, height * 0.6), (-lipInner, 0, height * 0.6),
                        (0, 0, gap * 0.3), m["lip.e"]);
                    ajkt("fit.stop", UiTexts["StorageLabel.Dim.StopLip"], (-lipInner + 2, 0, bottom), (-lipInner + 2, 0, bottom + stop),
                        (gap * 0.4, 0, 0), stop);
                    // The notch is dimensioned on the back face (y = depth) at the top edge.
                    ajkt("fit.notch", UiTexts["StorageLabel.Dim.Notch"], (-m["notch.w"] / 2, depth, height), (m["notch.w"] / 2, depth, height),
                        (0, 0, gap * 0.6), m["notch.w"]);
                    return UiTexts["StorageLabel.Dim.Group.HolderFit"];
            }

            ajkt("main.hw", UiTexts["StorageLabel.Dim.HolderWidth"], (-width / 2, 0, 0), (width / 2, 0, 0), (0, 0, -gap), width);
            ajkt("main.hh", UiTexts["StorageLabel.Dim.HolderHeight"], (width / 2, 0, 0), (width / 2, 0, height), (gap, 0, 0), height);
            ajkt("main.hd", UiTexts["StorageLabel.Dim.HolderDepth"], (-width / 2, 0, height), (-width / 2, depth, height),
                (0, 0, gap * 0.6), depth);
            if (m["suite.front"] > 1e-6)
            {
                ajkt("main.suite", UiTexts["StorageLabel.Dim.SuiteDepth"], (width / 2, m["use.minY"], height),
                    (width / 2, m["use.maxY"], height), (0, 0, gap * 0.6), m["use.y"]);
            }

            return UiTexts["StorageLabel.Dim.Group.HolderOutline"];
        }
    }

    /// <summary>
    /// Captures one coupon's state so its predicate, fit text and edit action can be passed as
    /// callbacks.
    /// </summary>
    private sealed class AuxiliaryCouponScope
    {
        public CadAuxiliaryItemInfo coupon = null!;
        public IReadOnlyDictionary<string, double> fit = null!;
        public CadEditorViewModel owner = null!;
        public CadPartSetTemplateInstance source = null!;

        /// <summary>
        /// Matches the part-set location whose instance is the one this coupon was made from.
        /// </summary>
        internal bool IsCouponSource(CadPartSetLocation location)
            => location.Instance.InstanceId == coupon.SourceInstanceId;

        /// <summary>
        /// Returns an empty string when the fit key is missing. A one-character label key is used
        /// literally; longer keys are looked up in CadTexts. For label "T", the result is "T "
        /// followed by the formatted value.
        /// </summary>
        internal string FormatFit(string key, string labelKey)
        {
            if (!fit.TryGetValue(key, out var value))
            {
                return "";
            }

            return string.Concat(labelKey.Length == 1 ? labelKey : owner.CadTexts[labelKey], " ", StorageLabelParameterResolver.F(value));
        }

        /// <summary>
        /// Structure S03 opens the editor on "holder" and any other on "label-clip"; the call
        /// cannot be cancelled.
        /// </summary>
        internal Task EditSourceAsync()
            => owner.EditStorageLabelAsync(
                source,
                StorageLabelParameterResolver.Structure(source.Parameters) == "S03" ? "holder" : "label-clip",
                CancellationToken.None);
    }

    /// <summary>
    /// Carries one instance for an id-equality predicate over part-set locations.
    /// </summary>
    private sealed class PartSetInstanceScope
    {
        public CadPartSetTemplateInstance instance = null!;

        internal bool IsInstance(CadPartSetLocation location)
            => location.Instance.InstanceId == instance.InstanceId;
    }

    /// <summary>
    /// Carries one settings field so its choices can be turned into graphic option tiles.
    /// </summary>
    private sealed class TemplateFieldScope
    {
        public TemplateSettingsFieldViewModel settingsField = null!;
        public string id = null!;
        public CadEditorViewModel owner = null!;

        internal bool IsParameter(TemplateParameterDescriptor parameter) => parameter.Id == id;

        /// <summary>
        /// Builds a tile whose graphic depends on the field id; unknown ids get no graphic.
        /// </summary>
        internal TemplateSettingsGraphicOption CreateGraphicOption(string value)
        {
            // Each value gets its own scope, whose label and description methods are stored on the
            // option as delegates, so text can be resolved again later.
            var option = new GraphicOptionScope { fieldScope = this, value = value };

            Geometry? graphic;
            switch (id)
            {
                case "structure":
                    graphic = Thumbnail(value, StructureGlyph(value));
                    break;
                case "insertMode":
                    // The "print" mode adds a small inner rectangle to the card outline; every
                    // other mode shows only the card.
                    CadVector2[][] outline = value == "print"
                        ? [.. Rect(0, 0, 30, BearingHousingExplodeGap), .. Rect(4, 5, BearingHousingExplodeGap, 4)]
                        : [.. Rect(0, 0, 30, BearingHousingExplodeGap)];
                    graphic = Thumbnail(value, outline);
                    break;
                case "shape":
                    // Draws the real plate outline from default parameters with only the shape
                    // replaced.
                    graphic = Thumbnail(value, NameplatePlanarGeometry.ToDomain(
                        StorageLabelGeometry.PlateOutline(StorageLabelTemplateDefinition.CreateDefaults().With("shape", value))));
                    break;
                case "insertShape":
                    // Starts from preset "F04-C" with the shape replaced and the corner set to 2,
                    // so insert shapes are compared at the same size.
                    graphic = Thumbnail(value, NameplatePlanarGeometry.ToDomain(
                        StorageLabelGeometry.InsertOutline(StorageLabelTemplateDefinition.CreatePreset("F04-C").With("insertShape", value).With("insertCorner", 2d))));
                    break;
                case "border":
                    graphic = Thumbnail(value, NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Shape("rounded-rectangle", 50, 22, 4, 3)));
                    break;
                case "layout":
                    graphic = Thumbnail(value, LayoutGlyph(value));
                    break;
                default:
                    graphic = null;
                    break;
            }

            Geometry? band = null;
            // Border choices other than "none" get a band ring inset from the frame. The ring runs
            // from offset -1.5 to -3 for "round" and to -2.6 otherwise; "double" uses two thinner
            // rings, -1.5…-2.1 and -3.2…-3.8, joined by Union.
            if (id == "border" && value != "none")
            {
                var frame = NameplatePlanarGeometry.Shape("rounded-rectangle", 50, 22, 4, 3);
                var ring = NameplatePlanarGeometry.Difference(
                    NameplatePlanarGeometry.Offset(frame, -1.5),
                    NameplatePlanarGeometry.Offset(frame, value == "round" ? -3 : -2.6));
                if (value == "double")
                {
                    ring = NameplatePlanarGeometry.Union(
                        NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(frame, -1.5), NameplatePlanarGeometry.Offset(frame, -2.1))
                            .Concat(NameplatePlanarGeometry.Difference(NameplatePlanarGeometry.Offset(frame, -3.2), NameplatePlanarGeometry.Offset(frame, -3.8))));
                }

                band = Thumbnail(value, NameplatePlanarGeometry.ToDomain(ring));
                // The band is shifted 1.5 on both axes relative to its own geometry.
                band.Transform = new TranslateTransform(1.5, 1.5);
            }

            // The automation id appends the value to the field's id. Only border tiles are drawn
            // as non-solid.
            return new TemplateSettingsGraphicOption(value, option.ResolveLabel(), graphic, settingsField.AutomationId + "." + value)
            {
                BandGeometry = band,
                IsSolid = id != "border",
                IsWide = settingsField.IsWideChoice,
                LabelPresentation = option.ResolveLabel,
                DescriptionPresentation = option.ChoiceDescription,
                Description = option.ChoiceDescription(),
            };
        }
    }

    private sealed partial class GraphicOptionScope
    {
        public string value = null!;
        public TemplateFieldScope fieldScope = null!;

        /// <summary>
        /// Border values map to fixed text keys, and any value other than none, flat or round is
        /// labelled Double. Other fields use the matching display choice's name, or the raw value
        /// if none matches.
        /// </summary>
        internal string ResolveLabel()
        {
            if (fieldScope.id == "border")
            {
                return fieldScope.owner.CadTexts[value switch
                {
                    "none" => "Template.Border.None",
                    "flat" => "Template.Border.Flat",
                    "round" => "Template.Border.Rounded",
                    _ => "Template.Border.Double",
                }];
            }

            return fieldScope.settingsField.Parameter.DisplayChoices.FirstOrDefault(MatchesChoice)?.DisplayName ?? value;
        }

        internal bool MatchesChoice(TemplateParameterChoice choice) => choice.Value == value;

        /// <summary>
        /// Border descriptions use fixed keys. Other fields compose a key, such as
        /// "StorageLabel.Panel.Choice.layout.x" for field "layout" and value "x".
        /// </summary>
        internal string ChoiceDescription() => fieldScope.owner.CadTexts[fieldScope.id == "border"
            ? value switch
            {
                "none" => "Template.Border.Description.NoneSpace",
                "flat" => "Template.Border.Description.FlatTop",
                "round" => "Template.Border.Description.Rounded",
                _ => "Template.Border.Description.Double",
            }
            : "StorageLabel.Panel.Choice." + fieldScope.id + "." + value];
    }
}
