/*
 * Builds the viewport dimension set for a bearing housing item. It maps template coordinates to
 * world points and picks a model, preferring a drawable draft and falling back to the saved
 * evaluation. It then fills notes and lengths according to the display mode and, outside the
 * special modes, the selected group. The local helpers W, AddNote and AddLength share the mapping,
 * the placement offset and the item list, so every annotation goes through the same world
 * transform. Reference shapes are produced whether or not measures are on.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.BearingHousing;
using static TorviNia.Geometry.Templates.BearingHousing.BearingHousingChecks;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The bearing housing's measured dimensions and reference lines for the viewport (the
    /// BuildBushingDimensions form of CadEditorViewModel.BushingIdentity.cs over the bearing housing's chain, hardware, print
    /// layout and reference shapes, with the Design.BearingHousing.Dim.* texts): none when the
    /// housing is hidden, has no drawable model or is shown in a 2D section.
    /// </summary>
    internal static ViewportDimensionSet? BuildBearingHousingDimensions(CadDocument document, Guid itemId, string? group,
        bool assemblyView, string viewMode, int progress, BearingHousingEvaluation? draft,
        Func<CadPartSetTemplateInstance, BearingHousingEvaluation?> saved, Action<CadPartSetTemplateInstance> warm, bool measures = true)
    {
        // True when any size exceeds 100 by more than 1e-9; those entries get the locked tone.
        static bool Over(IReadOnlyList<double> size) => size.Any(v => v > 100 + 1e-9);
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "engineering-parts.bearing-housing");
        // No mapping, or a hidden item, yields no dimensions.
        if (map == null || !map.Item.IsVisible) return null;
        // A draft is used only when it is drawable; otherwise the saved callback supplies the
        // evaluation.
        var model = draft is { Drawable: true } ? draft : saved(map.Instance);
        // With no evaluation available, warm is invoked with the instance (when warm is not null)
        // and no set is returned this time.
        if (model == null) { warm?.Invoke(map.Instance); return null; }
        if (!model.Drawable || IsBearingHousing2DView(viewMode)) return null;
        // In the assembly view the texts follow the assembled mode, whatever view mode is chosen.
        var mode = assemblyView ? "assembled" : viewMode;
        var o = BearingHousingPlacementOf(model);
        var c = model.Chain;
        // A missing envelope counts as three zeros.
        var envelope = model.EnvelopeSize ?? [0.0, 0.0, 0.0];
        // The note offset is a tenth of the largest envelope side, held between 2 and 8.
        var offset = Math.Clamp(envelope.DefaultIfEmpty(0).Max() * Stencil2DBridgeWidthStep, 2, 8);
        var items = new List<ViewportDimension>();
        // The title uses the group's name only for env, mount or out; any other group, including
        // null, falls back to bore.
        var title = BearingHousingDimensionGroupName(group is "env" or "mount" or "out" ? group : "bore");
        if (measures)
        {
            if (mode == "print")
            {
                title = BearingHousingDimensionGroupName("out");
                // Print slots are laid out along X. Each note sits at the running x, which then
                // advances by the slot width plus the offset. With widths 40 and 30 and offset 4,
                // the notes sit at 0 and 44.
                var x = 0.0;
                foreach (var slot in BearingHousingPrintLayout(model))
                {
                    AddNote("print." + slot.Role, (x, 0, slot.Size[2]), (x + offset, offset, slot.Size[2] + offset),
                        BrhF("Design.BearingHousing.Dim.PrintValue", BearingHousingRoleName(slot.Role, c.Structure),
                            BearingHousingPoseName(slot.Role, slot.PoseId, c.Structure), BrhT3(slot.Size)),
                        Over(slot.Size) ? "locked" : null);
                    x += slot.Size[0] + offset;
                }
            }
            else if (mode == "path")
            {
                title = BrhT("Design.BearingHousing.Dim.Group.Path");
                if (model.Path.Count > 0)
                {
                    // Takes the timeline row at the current progress. The note is locked when the
                    // step at the row's step progress has the Pen class.
                    var row = BearingHousingTimeline.At(model.Path, progress).Row;
                    AddNote("path.reading", (c.AxisX + c.Rb, c.L, c.AxisZ), (c.AxisX + c.Rb + offset * 2, c.L + offset, c.AxisZ + offset * 2),
                        BearingHousingArgumentText(BearingHousingTimeline.Text(model.Path, progress)) + BrhT("Design.BearingHousing.Dim.NowSuffix"),
                        row?.At(BearingHousingTimeline.At(model.Path, progress).StepProgress).Class == BearingHousingPathClass.Pen ? "locked" : null);
                }
            }
            else if (mode == "apart")
            {
                AddNote("apart.note", (c.AxisX + c.Rb, c.L, c.AxisZ), (c.AxisX + c.Rb + offset, c.L + offset, c.AxisZ + offset),
                    BrhT("Design.BearingHousing.Dim.ApartNote"), null);
            }
            else if (group == "env")
            {
                // Needs a product box. All three lengths share one tone, taken from the whole
                // envelope.
                if (model.Product?.Box is { } env)
                {
                    var tone = Over(envelope) ? "locked" : null;
                    AddLength("env.x", "Design.BearingHousing.Dim.EnvelopeX", (env.X0, env.Y0, env.Z0), (env.X1, env.Y0, env.Z0), (0, -offset, 0), envelope[0], tone);
                    AddLength("env.y", "Design.BearingHousing.Dim.EnvelopeY", (env.X1, env.Y0, env.Z0), (env.X1, env.Y1, env.Z0), (offset, 0, 0), envelope[1], tone);
                    AddLength("env.z", "Design.BearingHousing.Dim.EnvelopeZ", (env.X1, env.Y0, env.Z0), (env.X1, env.Y0, env.Z1), (offset * 1.4, 0, 0), envelope[2], tone);
                }
            }
            else if (group == "mount")
            {
                // One note per screw, at its head seat: flange screws run along Y, base screws along Z.
                foreach (var screw in model.Hardware.Where(h => h.Kind == BearingHousingHardwareKind.Screw))
                {
                    var at = screw.Axis == BearingHousingCellAxis.Y ? (screw.U, screw.HeadSeat, screw.V) : (screw.U, screw.V, screw.HeadSeat);
                    // The tool is matched by the screw key. Without a tool the text has no tool
                    // suffix, and only a bad tool state locks the note.
                    var tool = model.Tools.FirstOrDefault(t => t.Key == screw.Key);
                    AddNote("mount." + screw.Key, at, (at.Item1 + offset, at.Item2 + offset, at.Item3 + offset),
                        BrhF("Design.BearingHousing.Dim.Screw", BearingHousingArgumentText(screw.Name), Fmt(screw.Length, 1))
                            + (tool is null ? "" : BrhF("Design.BearingHousing.Dim.Tool", BrhT("Design.BearingHousing.Dim.Tool." + tool.StateKey))),
                        tool?.StateKey == "bad" ? "locked" : null);
                }
            }
            else if (group == "out")
            {
                // Every output note is anchored at the same point beside the bore, at Y = 0.
                foreach (var slot in BearingHousingPrintLayout(model))
                    AddNote("out." + slot.Role, (c.AxisX + c.Rb, 0, c.AxisZ), (c.AxisX + c.Rb + offset, -offset, c.AxisZ + offset),
                        BrhF("Design.BearingHousing.Dim.OutValue", BearingHousingRoleName(slot.Role, c.Structure), BrhT3(slot.Size)),
                        Over(slot.Size) ? "locked" : null);
            }
            else
            {
                // Bore and axial: the seat diameter, the rear shoulder at Y = 0, the axial stop or
                // the front room, and the centre height.
                AddLength("bore.seat", "Design.BearingHousing.Dim.Value", (c.AxisX - c.Rs, c.L, c.AxisZ), (c.AxisX + c.Rs, c.L, c.AxisZ), (0, offset, 0), c.Ds, null,
                    BrhF("Design.BearingHousing.Dim.Seat", Fmt(c.Ds, 3), Fmt(c.D, 3), Fmt(c.DeltaD, 3), Fmt(c.Cr, 3)));
                AddNote("bore.shoulder", (c.AxisX + c.ShoulderR, 0, c.AxisZ), (c.AxisX + c.ShoulderR + offset * 2, -offset, c.AxisZ + offset),
                    BrhF("Design.BearingHousing.Dim.Shoulder", Fmt(c.ShoulderR * 2, 3), Fmt(c.ShoulderT, 3)), null);
                // The axial note needs both a gap and a stop; failing that, a room value is used,
                // and with neither no axial note is added. A negative gap or room is locked.
                if (c.GAxial is { } gAxial && c.Lstop is { } lstop)
                    AddNote("bore.axial", (c.AxisX - c.Rs, lstop, c.AxisZ), (c.AxisX - c.Rs - offset * 2, lstop + offset, c.AxisZ + offset),
                        BrhF("Design.BearingHousing.Dim.Axial", Fmt(lstop, 3), Fmt(gAxial, 3)), gAxial < 0 ? "locked" : null);
                else if (c.Room is { } room)
                    AddNote("bore.room", (c.AxisX - c.Rs, c.L, c.AxisZ), (c.AxisX - c.Rs - offset * 2, c.L + offset, c.AxisZ + offset),
                        BrhF("Design.BearingHousing.Dim.Room", Fmt(room, 3)), room < 0 ? "locked" : null);
                // The centre-height length is left out for S02.
                if (c.Structure != BearingHousingStructure.S02)
                    AddLength("bore.hc", "Design.BearingHousing.Dim.Value", (c.AxisX + c.Rb + offset, c.L / 2, 0), (c.AxisX + c.Rb + offset, c.L / 2, c.AxisZ), (offset, 0, 0), c.Hc, null,
                        BrhF("Design.BearingHousing.Dim.Hc", Fmt(c.Hc, 3)));
            }
        }
        // References are built even when measures are off, so the wire view still shows.
        var references = BearingHousingReferenceShapes(model, mode, progress)
            .Select(shape => new ViewportReference(shape.Points.Select(p => map.Point(p.X + o.X, p.Y + o.Y, p.Z + o.Z)).ToArray(), shape.Closed,
                string.IsNullOrEmpty(shape.Label) ? null! : PlantLabelWrapLabel(BearingHousingArgumentText(shape.Label), 40)) { Tone = shape.Tone })
            .ToList();
        // A null group is reported as auto.
        return new ViewportDimensionSet(itemId, group ?? "auto", title, items, references, null!);

        // Adds the placement offset before mapping, so every anchor passed to the helpers is given
        // in template coordinates.
        Vector3 W(double x, double y, double z) => map.Point(x + o.X, y + o.Y, z + o.Z);

        // Notes use the Diameter kind with a zero offset vector and a label wrapped at 40
        // characters.
        void AddNote(string key, (double X, double Y, double Z) anchor, (double X, double Y, double Z) labelAt, string text, string? tone)
            => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, W(anchor.X, anchor.Y, anchor.Z), W(labelAt.X, labelAt.Y, labelAt.Z),
                Vector3.Zero, PlantLabelWrapLabel(text, 40), key) { Tone = tone });

        // The label shows the measured length; when scaled it adds the nominal value.
        void AddLength(string key, string textKey, (double X, double Y, double Z) a, (double X, double Y, double Z) b,
            (double X, double Y, double Z) off, double value, string? tone, string? label = null)
        {
            var start = W(a.X, a.Y, a.Z);
            var end = W(b.X, b.Y, b.Z);
            var tip = W(a.X + off.X, a.Y + off.Y, a.Z + off.Z);
            // The shown length is the world distance between the mapped endpoints. It can
            // therefore differ from value on a scaled map, and in that case value is appended
            // through the scaled suffix.
            var measured = Fmt(Vector3.Distance(start, end), 3);
            // The offset vector is the mapped tip minus the mapped start, so it is expressed in
            // world space.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                (label ?? BrhT(textKey) + " " + measured)
                    + (map.IsScaled ? UiTexts.Format("Template.Dim.ScaledSuffix", Fmt(value, 3)) : ""), key) { Tone = tone });
        }
    }
}
