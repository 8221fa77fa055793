/*
 * Builds the emboss-tool card content and the preview figures for the CAD editor, and reads
 * advanced feature-geometry values into editable fields. The card chips and readings depend on
 * shared editor state: `_emtEdit` (editing is active whenever it is non-null), `_emtViewMode` and
 * `_emtProgress`. The trace and section figure builders turn an evaluation into ring lists, fit
 * one frame over all of them, and return a main geometry plus optional accent, muted and warning
 * overlays. `InitializeFeatureAdvancedFields` must run before `FeatureAdvancedFields` can return
 * anything for a node, since the property only looks up what that method cached by node id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.EmbossTool;
using Clipper2Lib;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// Chips for each view mode, plus progress-stop chips in path mode. While an edit is open, the
    /// mode chips get no command and none is marked active, so the view cannot change mid-edit.
    /// </summary>
    private IReadOnlyList<DeskPlateChip> EmbossToolObservationChips(CadPartSetTemplateInstance instance)
    {
        // A saved instance with any output whose role is "roller" switches the mode labels to
        // their roller wording.
        var roller = instance.Outputs.Any(o => o.Role == "roller");
        var chips = EmbossToolViewModes
            .Select(mode => new DeskPlateChip(
                EmbossToolViewName(mode, roller), string.Empty,
                "Design.EmbossTool.Card.View." + mode,
                _emtEdit == null ? new RelayCommand(() => SetEmbossToolViewMode(mode)) : null,
                _emtEdit == null && mode == _emtViewMode))
            .ToList();
        // Stop chips appear only when not editing, in path mode, and when the saved model has
        // relations. Each chip is labelled with its progress as a percent, and the chip whose
        // value equals `_emtProgress` is the active one.
        if (_emtEdit == null && _emtViewMode == "path")
        {
            var model = EmbossToolSavedModel(instance)?.Relations;
            if (model != null)
            {
                chips.AddRange(EmbossToolPathStops(model).Select(a =>
                    new DeskPlateChip(EmbossToolPhaseName(a.Item1), a.Item2 + "%",
                        "Design.EmbossTool.Card.Step." + a.Item1,
                        new RelayCommand(() => SetEmbossToolProgress(a.Item2)),
                        _emtProgress == a.Item2)));
            }
        }
        return chips;
    }

    /// <summary>
    /// Lazy iterator that yields nothing unless the card is in path mode, no edit is open, and the
    /// saved model has relations. It then yields the overview and current-step lines, and a
    /// problems line only when the brief for the current progress has a non-empty body.
    /// </summary>
    private IEnumerable<DeskPlateLine> EmbossToolItemCardReadings(CadPartSetTemplateInstance instance)
    {
        if (_emtEdit == null && _emtViewMode == "path"
            && EmbossToolSavedModel(instance) is { Relations: not null } result)
        {
            var brief = EmbossToolBrief(result, _emtProgress);
            yield return new DeskPlateLine(
                EmtT("Design.EmbossTool.Path.Overview"),
                EmbossToolArgumentText(result.ProcText()),
                "Design.EmbossTool.Card.Path.Overview");
            yield return new DeskPlateLine(
                EmtT("Design.EmbossTool.Path.Current"),
                brief.Head,
                "Design.EmbossTool.Card.Path.Current");
            if (brief.Body.Length > 0)
                yield return new DeskPlateLine(
                    EmtT("Design.EmbossTool.Path.Problems"),
                    brief.Body,
                    "Design.EmbossTool.Card.Path.Problems");
        }
    }

    /// <summary>
    /// Picks the issue the viewport should flag. Only the "whole", "use" and "path" modes report
    /// anything. The first error with one of the listed blocking codes wins; otherwise "use" and
    /// "path" fall back to the "obHit" issue, while "whole" reports nothing further.
    /// </summary>
    private EmbossToolIssue? EmbossToolViewportIssue(EmbossToolEvaluation? model)
    {
        if (model == null || _emtViewMode is not "whole"
            and not "use" and not "path")
            return null;
        var blocked = model.Issues.FirstOrDefault(i => i.IsError
            && i.Code is "spinBlock" or "headBlock" or "fitHit" or "supHit"
                or "nutGap" or "axHit" or "nutThrough" or "headGap"
                or "headThrough");
        return blocked ?? (_emtViewMode == "whole" ? null : model.Issue("obHit"));
    }

    /// <summary>Rings of a stencil, optionally mirrored, shifted and scaled.</summary>
    private static Vector2[][] EmbossToolRings(
        Clipper2Lib.Paths64 region, bool mirror = false, double du = 0, double scale = 1)
        => StencilRings(region).Select(r => r.Select(p
            => StcV(mirror ? -p.X : p.X, (p.Y + du) * scale)).ToArray()).ToArray();

    /// <summary>
    /// Flat trace of a plate or roller for the given view. The outline is the main geometry, the
    /// figure is the accent, roller bands are muted, and seam marks are the warning overlay. Plates
    /// mirror their outer outline in the "tool" view and show the top region there; other plate
    /// views show the clipped art.
    /// </summary>
    internal static Avalonia.Media.Geometry EmbossToolTraceFigure(
        EmbossToolEvaluation result, string view,
        out Avalonia.Media.Geometry accent, out Avalonia.Media.Geometry? muted, out Avalonia.Media.Geometry? warning)
    {
        var model = result.Model;
        Vector2[][] outline, figure;
        Vector2[][] band = [];
        Vector2[][] marks = [];
        if (!model.IsRoller)
        {
            outline = EmbossToolRings(model.Outer, view == "tool");
            figure = view == "tool" ? EmbossToolRings(model.TopRegion) : EmbossToolRings(model.ArtClipped);
        }
        else
        {
            var chain = model.Chain;
            var left = -chain.B / 2;
            var right = chain.B / 2;
            // Seam marks are at least 0.08 thick and otherwise scale with the circumference. For
            // example, C0 = 64 gives 64/320 = 0.2, while C0 = 10 gives 0.08.
            var seam = Math.Max(0.08, chain.C0 / 320);
            if (view == "print")
            {
                // The print view stretches the unrolled length by motion radius over roller
                // radius. The texture is drawn twice, and because the du offset is added before
                // scaling, the second copy starts at C0·stretch, right where the first seam mark
                // sits.
                var stretch = EmbossToolMechanics.MotionRadius(result.Spec.Motion, chain) / chain.R0;
                outline = [StcRect(left, 0, right, 2 * chain.C0 * stretch)];
                figure =
                [
                    .. EmbossToolRings(model.Texture, false, 0, stretch),
                    .. EmbossToolRings(model.Texture, false, chain.C0, stretch),
                ];
                marks =
                [
                    StcRect(left, chain.C0 * stretch - seam / 2, right, chain.C0 * stretch + seam / 2),
                    StcRect(left, 2 * chain.C0 * stretch - seam / 2, right, 2 * chain.C0 * stretch + seam / 2),
                ];
            }
            else
            {
                outline = [StcRect(left, 0, right, chain.C0)];
                // Non-print roller views draw one turn of the circumference (height C0). "src"
                // shows the art, "tool" shows the relief, and any other view shows the texture.
                figure = EmbossToolRings(view == "src" ? model.Art : view == "tool" ? model.Relief : model.Texture);
                var width = result.Spec.Roller.Band;
                // Edge bands are drawn only for a positive, finite band width, one inset from each
                // side of the roller width B.
                if (width > 0 && double.IsFinite(width))
                    band = [StcRect(left, 0, left + width, chain.C0), StcRect(right - width, 0, right, chain.C0)];
                marks = [StcRect(left, -seam / 2, right, seam / 2), StcRect(left, chain.C0 - seam / 2, right, chain.C0 + seam / 2)];
                // A blank seam adds two strips, each half the blank width, at the start and end of
                // the turn. This is skipped in the source view.
                if (view != "src" && model.Seam is { Blank: true, Width: > 0 } blank)
                    marks = [.. marks, StcRect(left, 0, right, blank.Width / 2), StcRect(left, chain.C0 - blank.Width / 2, right, chain.C0)];
            }
        }
        // With nothing to draw, the main geometry becomes a tiny 0.01 square and the accent an
        // empty figure, so callers still get a non-empty main shape.
        if (outline.Length + figure.Length == 0)
        {
            accent = FigureGeometry(Array.Empty<Vector2[]>(), 0, 0);
            muted = null;
            warning = null;
            return FigureGeometry([StcRect(0, 0, 0.01, 0.01)], 0, 0);
        }
        // One frame is fitted over outline, figure and marks together and passed to every
        // geometry, so the overlays line up with the main shape.
        var frame = StcFrame([.. outline, .. figure, .. marks]);
        accent = FigureGeometry(figure, frame.Item1, frame.Item2);
        muted = band.Length != 0 ? FigureGeometry(band, frame.Item1, frame.Item2) : null;
        warning = marks.Length != 0 ? FigureGeometry(marks, frame.Item1, frame.Item2) : null;
        return FigureGeometry(outline, frame.Item1, frame.Item2);
    }

    /// <summary>
    /// Caption text for a trace view. Plates show only the view name and polarity. Non-print roller
    /// views add the width and circumference. The print view adds the stretch ratio (radius/R0),
    /// the printed circumference (τ·radius), the phase, the motion P value, and the step text only
    /// when the dimensions have a finite step.
    /// </summary>
    private static string EmbossToolTraceCaption(EmbossToolEvaluation result, string view)
    {
        var model = result.Model;
        var viewName = EmbossToolResolve(
            EmbossToolParameterResolver.ResourceKey("view." + view),
            EmbossToolParameterResolver.Phrases.GetValueOrDefault("view." + view, view));
        var polarity = EmbossToolChoiceName("k.pol", result.Spec.Tool.Polarity);
        if (!model.IsRoller)
            return EmtF("Design.EmbossTool.Imprint.PlateCaption." + view, viewName, polarity);
        var chain = model.Chain;
        if (view != "print")
            return EmtF("Design.EmbossTool.Imprint.RollerCaption." + view,
                viewName, EmtMm(chain.B), EmbossToolParameterResolver.R(chain.C0, 3), polarity);
        var radius = EmbossToolMechanics.MotionRadius(result.Spec.Motion, chain);
        var step = result.Dims is { } dims && double.IsFinite(dims.Step)
            ? EmtF("Design.EmbossTool.Imprint.Step", EmbossToolParameterResolver.R(dims.Step, 3))
            : "";
        return EmtF("Design.EmbossTool.Imprint.PrintCaption",
            viewName,
            EmbossToolParameterResolver.R(radius / chain.R0, 4),
            EmbossToolParameterResolver.R(Math.Tau * radius, 3),
            polarity,
            EmbossToolParameterResolver.R(model.Phase, 1),
            EmtMm3(result.Spec.Motion.P),
            step);
    }

    /// <summary>
    /// Cross-section figure for a plane. A ring cross-section gives the solid outline plus a bore
    /// circle. Otherwise the section is built from cells, with textured cells as the accent, yoke
    /// as muted, and hardware frames as the warning overlay.
    /// </summary>
    internal static Avalonia.Media.Geometry EmbossToolSectionFigure(
        EmbossToolEvaluation result, EmbossToolSectionPlane plane,
        out Avalonia.Media.Geometry accent, out Avalonia.Media.Geometry? muted, out Avalonia.Media.Geometry? warning)
    {
        var model = result.Model;
        var solid = new List<Vector2[]>();
        var texture = new List<Vector2[]>();
        var yoke = new List<Vector2[]>();
        var hardware = new List<Vector2[]>();
        var cross = EmbossToolSection.Cross(result, plane);
        if (cross != null)
        {
            solid.Add(cross.Ring.Select(q => StcV(q.Item1, q.Item2)).ToArray());
            // Bore circle as 72 points at 5° steps (i·π/36 rad).
            solid.Add(Enumerable.Range(0, 72)
                .Select(i => StcV(cross.BoreRadius * Math.Cos(i * Math.PI / 36), cross.BoreRadius * Math.Sin(i * Math.PI / 36)))
                .ToArray());
            if (model.YokeInput is { } yokeInput && plane.X is double x)
            {
                // Only yoke boxes whose X span contains the plane's X are cut, drawn in their Y/Z
                // extent.
                foreach (var box in EmbossToolYokeSolid.Boxes(yokeInput).Where(b => x >= b.X0 && x <= b.X1))
                    yoke.Add(StcRect(box.Y0, box.Z0, box.Y1, box.Z1));
            }
        }
        else
        {
            var texturePart = EmbossToolParameterResolver.Phrase("sec.part.tex");
            foreach (var cell in EmbossToolSection.Cells(result, plane))
            {
                var rect = StcRect(cell.A0, cell.B0, cell.A1, cell.B1);
                if (cell.Part == "yoke")
                {
                    yoke.Add(rect);
                    continue;
                }
                // Roller cells are textured when their name equals the localized texture-part
                // phrase. Plate cells are matched to a layer by bottom Z within tolerance, and
                // count as textured when that layer exists and its part is not "base".
                var textured = cell.Part == "roller"
                    ? cell.Name == texturePart
                    : model.Layers.FirstOrDefault(l => Math.Abs(l.Z0 - cell.B0) < SplitCollarAxisRotationTolerance) is { Part: not "base" };
                if (textured)
                    texture.Add(rect);
                else
                    solid.Add(rect);
            }
            // Hardware outlines appear only on axial planes that are not roller-only, and only
            // when the assembly is known and has a chain.
            if (plane is { Axial: true, RollerOnly: false }
                && result.Assembly is { Known: true, Chain: { } hardwareChain })
            {
                var spec = result.Spec.Hardware;
                // Outline wall thickness is at least 0.05 and otherwise S/300; for example, S = 30
                // gives 0.1.
                var wall = Math.Max(0.05, model.Chain.S / 300);
                hardware.AddRange(EmbossToolFrameRing(hardwareChain.Xh, -spec.Ds / 2, hardwareChain.Xe, spec.Ds / 2, wall));
                hardware.AddRange(EmbossToolFrameRing(hardwareChain.Head.Lo, -spec.Dh / 2, hardwareChain.Head.Hi, spec.Dh / 2, wall));
                hardware.AddRange(EmbossToolFrameRing(hardwareChain.Nut.Lo, -spec.Nf / 2, hardwareChain.Nut.Hi, spec.Nf / 2, wall));
            }
        }
        // Hardware alone does not count as content here, but it is included in the frame below so
        // its outlines stay in view.
        if (solid.Count + texture.Count + yoke.Count == 0)
        {
            accent = FigureGeometry(Array.Empty<Vector2[]>(), 0, 0);
            muted = null;
            warning = null;
            return FigureGeometry([StcRect(0, 0, 0.01, 0.01)], 0, 0);
        }
        var frame = StcFrame([.. solid, .. texture, .. yoke, .. hardware]);
        accent = FigureGeometry(texture, frame.Item1, frame.Item2);
        muted = yoke.Count > 0 ? FigureGeometry(yoke, frame.Item1, frame.Item2) : null;
        warning = hardware.Count > 0 ? FigureGeometry(hardware, frame.Item1, frame.Item2) : null;
        return FigureGeometry(solid, frame.Item1, frame.Item2);
    }

    /// <summary>
    /// Hollow rectangle made of four strips of width w: bottom, top, left and right. The corner
    /// squares are covered twice.
    /// </summary>
    private static IEnumerable<Vector2[]> EmbossToolFrameRing(double x0, double y0, double x1, double y1, double w)
    {
        yield return StcRect(x0, y0, x1, y0 + w);
        yield return StcRect(x0, y1 - w, x1, y1);
        yield return StcRect(x0, y0, x0 + w, y1);
        yield return StcRect(x1 - w, y0, x1, y1);
    }

    /// <summary>
    /// Cached fields for the selected feature's node. An empty array is returned when nothing is
    /// selected or the node has no cached entry.
    /// </summary>
    public IReadOnlyList<CadAdvancedParameterItem> FeatureAdvancedFields
        => SelectedFeature is { } feature
            ? _featureAdvancedFields.GetValueOrDefault(feature.Node.Id, Array.Empty<CadAdvancedParameterItem>())
            : Array.Empty<CadAdvancedParameterItem>();

    /// <summary>
    /// Rebuilds the cache from scratch for each node whose single block is a code operation with
    /// advanced geometry. Each described field takes its current value as its default, fields with
    /// no readable value are dropped, and the keys are prefixed per node id.
    /// </summary>
    private void InitializeFeatureAdvancedFields(CadProceduralProgram program)
    {
        _featureAdvancedFields.Clear();
        foreach (var node in program.Nodes)
        {
            if (node.Blocks is not { Count: 1 } blocks
                || blocks[0] is not CadCodeOperationBlock { Template.AdvancedGeometry: { } geometry })
                continue;
            _featureAdvancedFields[node.Id] = CadAdvancedCommandInputs.Describe(geometry.Kind)
                .Select(field => (Field: field, Value: ReadAdvancedField(geometry, field.Id)))
                .Where(item => item.Value != null)
                .Select(item => new CadAdvancedParameterItem(
                    item.Field with { DefaultValue = item.Value },
                    CadTexts,
                    OnFeatureGeometryInputChanged,
                    "Design.Feature.Definition." + node.Id + "."))
                .ToArray();
        }
    }

    /// <summary>
    /// Current value of one advanced field as invariant text, or null when the id is not
    /// recognized.
    /// </summary>
    private static string? ReadAdvancedField(CadAdvancedGeometryDefinition geometry, string id)
    {
        static string Vector(CadVector3 value)
            => FormattableString.Invariant($"{value.X:R},{value.Y:R},{value.Z:R}");

        // Section ids have the form "section" + one digit + one separator character + name. For
        // example, "section2.xAxis" reads digit 2, takes Sections[1], and switches on "xAxis".
        // Digits above the section count fall through to the general switch below.
        if (id.StartsWith("section", StringComparison.Ordinal) && id.Length > 9
            && int.TryParse(id.AsSpan(7, 1), out var number) && number <= geometry.Sections.Count)
        {
            var section = geometry.Sections[number - 1];
            return id[9..] switch
            {
                "origin" => Vector(section.Origin),
                "xAxis" => Vector(section.XAxis),
                "yAxis" => Vector(section.YAxis),
                "startFraction" => section.StartFraction.ToString("R", CultureInfo.InvariantCulture),
                _ => null,
            };
        }
        // Doubles use round-trip "R" formatting with the invariant culture, and vectors are joined
        // with commas. Path fields yield null when the geometry has no path.
        return id switch
        {
            "capEnds" => geometry.CapEnds.ToString(),
            "orientation" => geometry.Orientation.ToString(),
            "extrudeDirection" => geometry.ExtrudeDirection.ToString(),
            "edges" => geometry.Edges.ToString(),
            "opening" => geometry.Opening.ToString(),
            "outward" => geometry.Outward.ToString(),
            "preserveHardEdges" => geometry.PreserveHardEdges.ToString(),
            "hardEdgeAngle" => geometry.HardEdgeAngleDegrees.ToString("R", CultureInfo.InvariantCulture),
            "axisOrigin" => Vector(geometry.AxisOrigin),
            "axisDirection" => Vector(geometry.AxisDirection),
            "pathOrigin" => geometry.Path is { } path ? Vector(path.Origin) : null,
            "pathReverse" => geometry.Path?.Reverse.ToString(),
            _ => null,
        };
    }
}
