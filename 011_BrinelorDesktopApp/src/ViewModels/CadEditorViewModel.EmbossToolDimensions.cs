/*
 * Builds the emboss tool's viewport dimension set for one item and one group, reading sizes from
 * an evaluated model instead of the document mesh. The model comes from a drawable draft,
 * otherwise from the evaluator cache for the shown or saved inputs. A cache miss asks the caller
 * to warm the cache and returns null, so dimensions appear on a later call. Local helpers shift
 * model coordinates by the view's world shift less the placement, map them to world, and append
 * linear lengths or note labels to one list that is returned under the chosen group key.
 */
using System.Numerics;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The emboss tool's measured dimensions for the viewport (the BuildHandStampDimensions form
    /// of CadEditorViewModel.HandStampDimensions.cs over the emboss tool's members, 016 EmbossToolDims and print layout, with the
    /// Design.EmbossTool.Dim.* texts), per group: shape (plate or roller and yoke, full
    /// envelope), pitch (texture depth), fit (yoke G and S), kit and output. A live draft wins
    /// when drawable, then the values the panel shows, then the saved inputs; on a cache miss the
    /// cache is warmed and nothing is shown. 2D views draw their own overlays.
    /// </summary>
    internal static ViewportDimensionSet? BuildEmbossToolDimensions(CadDocument document, Guid itemId, string group, bool assemblyView,
        string viewMode, int progress, int spin, int reference, EmbossToolDevice device, EmbossToolEvaluation? draft,
        Action<CadPartSetTemplateInstance> warm, IReadOnlyDictionary<string, TemplateParameterValue>? shown, bool measures = true)
    {
        var map = TemplateWorldMapping.Create(document, itemId, assemblyView, "craft.emboss-tool");
        if (map is null || !map.Item.IsVisible) return null;
        var instance = map.Instance;
        // Shown values are tried only when given and before the saved inputs. A draft that is not
        // drawable falls through to the cache.
        var model = draft is { Drawable: true } ? draft
            : (shown is null ? null : EmbossToolEvaluator.TryCached(new EmbossToolInputs(shown), device))
              ?? EmbossToolEvaluator.TryCached(EmbossToolSavedInputs(instance), device);
        // warm may be null, in which case a miss simply returns null.
        if (model is null) { warm?.Invoke(instance); return null; }
        // A model that is not drawable or has no dims, and any 2D view, give no set at all.
        if (!model.Drawable || model.Dims is not { } dims || IsEmbossTool2DView(viewMode)) return null;
        // Assembly view always measures in whole mode, whatever viewMode says.
        var mode = assemblyView ? "whole" : viewMode;
        var shift = EmbossToolWorldShift(model, mode) - EmbossToolPlacement(model); // the member matrix delta (View.cs): world shift less the placement
        var envelope = model.EnvelopeSize;
        // The offset is 8% of the largest envelope side, clamped to 3..8. Sides (50, 20, 10) give
        // 4, a side of 200 gives 16 clamped to 8, and an empty envelope gives 0 raised to 3.
        var offset = Math.Clamp(envelope.DefaultIfEmpty(0).Max() * 0.08, 3.0, 8.0);
        var items = new List<ViewportDimension>();
        var roller = model.Spec.IsRoller;
        // Unknown or null group names fall back to shape, which also selects the tool title.
        var key = group is "pitch" or "fit" or "kit" or "output" ? group : "shape";
        var title = EmtT(key switch
        {
            "pitch" => "Design.EmbossTool.Dim.Group.Texture",
            "fit" => "Design.EmbossTool.Dim.Group.Fit",
            "kit" => "Design.EmbossTool.Dim.Group.Kit",
            "output" => "Design.EmbossTool.Dim.Group.Output",
            _ => "Design.EmbossTool.Dim.Group.Tool",
        });
        // Takes the roller or plate part by name, otherwise any part. With no part, or with
        // measures false, the set is returned with its title and no items.
        var main = model.Part(roller ? "roller" : "plate") ?? model.Parts.Values.FirstOrDefault();
        if (measures && main is not null)
        {
            var box = main.Box;
            // Notes anchor at the main box's max corner, and Up moves the label point by offset on
            // all three axes.
            var top = (box.X1, box.Y1, box.Z1);
            switch (key)
            {
                case "pitch":
                {
                    // The depth reads as negative when A is below zero or the chain marks it
                    // negative. The figure shown is always the absolute value of A.
                    var sign = EmtT(dims.A < 0 || EmbossToolMechanics.Chain(model.Spec).Neg ? "Design.EmbossTool.Dim.DepthNeg" : "Design.EmbossTool.Dim.DepthPos");
                    AddNote("pitch.depth", top, Up(top), roller
                        ? EmtF("Design.EmbossTool.Dim.RollerDepth", sign, EmtMm(Math.Abs(dims.A)), EmtMm(dims.C0), "")
                        : EmtF("Design.EmbossTool.Dim.PlateDepth", sign, EmtMm(Math.Abs(dims.A)), EmtMm(dims.Residual), ""), null);
                    break;
                }
                case "fit":
                    // G and S must both be finite, so NaN or infinite values leave the fit group
                    // empty.
                    if (model.Part("yoke") is { } yoke && double.IsFinite(dims.G) && double.IsFinite(dims.S))
                    {
                        var y = yoke.Box;
                        var cx = (y.X0 + y.X1) / 2;
                        // Both lines are centred on the yoke's X middle. X0 10, X1 50 and S 12
                        // give S from 24 to 36 on the top face, pushed up by offset. G sits on the
                        // bottom face and is pushed down.
                        AddLength("fit.S", "Design.EmbossTool.Dim.S", (cx - dims.S / 2, y.Y0, y.Z1), (cx + dims.S / 2, y.Y0, y.Z1), (0, 0, offset), dims.S);
                        AddLength("fit.G", "Design.EmbossTool.Dim.G", (cx - dims.G / 2, y.Y0, y.Z0), (cx + dims.G / 2, y.Y0, y.Z0), (0, 0, -offset), dims.G);
                    }
                    break;
                case "kit":
                {
                    var parts = model.Parts.Values.Select(p => p.Box).ToList();
                    // The kit size is the per-axis extent of the box enclosing every part.
                    var size = new[] { parts.Max(b => b.X1) - parts.Min(b => b.X0), parts.Max(b => b.Y1) - parts.Min(b => b.Y0), parts.Max(b => b.Z1) - parts.Min(b => b.Z0) };
                    AddNote("kit.size", top, Up(top), EmtF("Design.EmbossTool.Dim.Kit", EmtT3(size)), null);
                    break;
                }
                case "output":
                    // Adds one note per print layout slot, each showing that role's size and pose,
                    // all anchored at the main part's top corner.
                    foreach (var slot in EmbossToolGenerator.PrintLayout(model))
                        AddNote("output." + slot.Role, top, Up(top),
                            EmtF("Design.EmbossTool.Dim.OutputValue", EmbossToolRoleName(slot.Role), EmtT3(slot.Size),
                                EmbossToolPoseName(slot.Role, EmbossToolParameterResolver.Pose(model.Values, slot.Role))), null);
                    break;
                default:
                    if (roller)
                    {
                        var chain = EmbossToolMechanics.Chain(model.Spec);
                        AddLength("shape.B", "Design.EmbossTool.Dim.B", (box.X0, box.Y0, box.Z0), (box.X1, box.Y0, box.Z0), (0, -offset, 0), box.X1 - box.X0);
                        AddNote("shape.roller", top, Up(top), EmtF("Design.EmbossTool.Dim.RollerSize", EmtMm(chain.R0), EmtMm(dims.Rmax), EmtMm(dims.Rmin), EmtMm(chain.Db), EmtT3(main.Size)), null);
                        if (model.Part("yoke") is { } yokePart)
                        {
                            var yTop = (yokePart.Box.X1, yokePart.Box.Y1, yokePart.Box.Z1);
                            AddNote("shape.yoke", yTop, Up(yTop), EmtF("Design.EmbossTool.Dim.YokeSize", EmtT3(yokePart.Size)), null);
                        }
                    }
                    else
                    {
                        AddLength("shape.X", "Design.EmbossTool.Dim.PlateX", (box.X0, box.Y0, box.Z0), (box.X1, box.Y0, box.Z0), (0, -offset, 0), box.X1 - box.X0);
                        AddLength("shape.Y", "Design.EmbossTool.Dim.PlateY", (box.X1, box.Y0, box.Z0), (box.X1, box.Y1, box.Z0), (offset, 0, 0), box.Y1 - box.Y0);
                        // Thickness is drawn only when finite, rising from Z0 by T at the far X
                        // corner.
                        if (double.IsFinite(dims.T))
                            AddLength("shape.T", "Design.EmbossTool.Dim.PlateT", (box.X1, box.Y0, box.Z0), (box.X1, box.Y0, box.Z0 + dims.T), (offset, 0, 0), dims.T);
                    }
                    // The full print is measured; past the default recommendation of 90 a note says so,
                    // which is not a limit.
                    AddNote("shape.envelope", (box.X0, box.Y1, box.Z1), Up((box.X0, box.Y1, box.Z1)),
                        EmtF("Design.EmbossTool.Dim.Envelope", EmtT3(envelope)) + (envelope.Any(v => v > 90 + 1e-9) ? EmtT("Design.EmbossTool.Dim.Over90") : ""),
                        envelope.Any(v => v > 90 + 1e-9) ? "locked" : null);
                    break;
            }
        }
        return new ViewportDimensionSet(itemId, key, title, items, [], null!);

        (double X, double Y, double Z) Up((double X, double Y, double Z) p) => (p.X + offset, p.Y + offset, p.Z + offset);

        // Applies shift before mapping, so each model coordinate lands where that member is drawn
        // in world.
        Vector3 W(double x, double y, double z) => map.Point(x + shift.X, y + shift.Y, z + shift.Z);

        void AddNote(string id, (double X, double Y, double Z) anchor, (double X, double Y, double Z) labelAt, string text, string? tone)
            => items.Add(new ViewportDimension(ViewportDimensionKind.Diameter, W(anchor.X, anchor.Y, anchor.Z), W(labelAt.X, labelAt.Y, labelAt.Z),
                Vector3.Zero, PlantLabelWrapLabel(text, 40), id) { Tone = tone });

        void AddLength(string id, string textKey, (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) off, double value)
        {
            var start = W(a.X, a.Y, a.Z);
            var end = W(b.X, b.Y, b.Z);
            var tip = W(a.X + off.X, a.Y + off.Y, a.Z + off.Z);
            // The label shows the mapped world distance, and a scaled item also shows value as the
            // nominal size.
            items.Add(new ViewportDimension(ViewportDimensionKind.Linear, start, end, tip - start,
                EmtF("Design.EmbossTool.Dim.Value", EmtT(textKey), EmtMm(Vector3.Distance(start, end)))
                    + (map.IsScaled ? UiTexts.Format("Template.Dim.ScaledSuffix", EmtMm(value)) : ""), id));
        }
    }
}
