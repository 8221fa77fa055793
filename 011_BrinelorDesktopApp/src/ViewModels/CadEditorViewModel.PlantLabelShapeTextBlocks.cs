/*
 * Fills the read-only readout blocks for the plant-label template's shape and text pages on a
 * TemplateSettingsViewModel. Each block follows the same cycle: fetch it by key with PltBlock,
 * clear it, fill its lines, figure and notices, then store it back with SetBlock under the same
 * key. The measurements come from the optional source model. The current model, pending flag and
 * shown instance only feed PlantLabelSourceNotice, which returns the banner appended to most
 * blocks. When source is null or has no Body, a block keeps only its rule notice and any banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{


    /// <summary>
    /// Rebuilds three blocks in a fixed order: "style-note", "shape-readout" and "stem-readout".
    /// Only the shape and stem blocks depend on the source model.
    /// </summary>
    private void RefreshPlantLabelShapeBlocks(TemplateSettingsViewModel vm, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, TorviNia.Geometry.Templates.PlantLabel.PlantLabelModel current, bool pending, TorviNia.Geometry.Templates.PlantLabel.PlantLabelModel? source, TorviNia.Core.Templates.CadPartSetTemplateInstance shown)
    {
        // A style id that is not in PlantLabelTemplateDefinition.Styles, a null id included, falls
        // back to the "S01" rule text. This keeps the localisation key one that the styles list
        // knows.
        var styleId = TorviNia.Core.Templates.PlantLabelParameterResolver.E(values, "style");
        var noteShape = PltBlock("style-note");
        // Clearing before filling means the block shows only what this pass sets.
        PltClear(noteShape);
        noteShape.Notices = new[]
        {
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["PlantLabel.Panel.StyleRule." + (System.Linq.Enumerable.Contains(TorviNia.Core.Templates.PlantLabelTemplateDefinition.Styles, styleId) ? styleId : "S01")],
                "Design.PlantLabel.Note.style"),
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["PlantLabel.Panel.RealRule"], "Design.PlantLabel.Note.real"),
        };
        vm.SetBlock("style-note", noteShape);

        // The "shape" argument tags the banner for this page. A null banner becomes an empty
        // array, so the Concat calls below need no null check.
        var banner = PlantLabelSourceNotice(current, pending, source, shown, "shape");
        var bannerNotes = banner is null ? System.Array.Empty<DeskPlateNotice>() : new[] { banner };
        var shapeShape = PltBlock("shape-readout");
        PltClear(shapeShape);
        // The pattern needs both a non-null source and a non-null Body. Otherwise the else branch
        // leaves the block with only the banner notices.
        if (source is { Body: not null } shapeModel)
        {
            var lines = new List<DeskPlateLine>();
            var chain = shapeModel.Chain;
            // With a chain, the readout describes socket, guide, insert and the whole assembly in
            // four lines. Without one, it gives a single printed-body size line.
            if (chain is not null)
            {
                lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Shape.Socket"],
                    CadTexts.Format("PlantLabel.Shape.SocketValue", PlMm(chain.OuterWidth),
                        PlMm(chain.HeadHeight), PlMm(chain.Thickness), PlMm(chain.InsertTop)),
                    "Design.PlantLabel.Shape.Socket"));
                lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Shape.Guide"],
                    CadTexts.Format("PlantLabel.Shape.GuideValue", PlMm3(chain.GuideWidth),
                        PlMm3(chain.GuideDepth), PlMm3(chain.WindowWidth), PlMm3(chain.Cover),
                        PlMm3(chain.TabExposed)),
                    "Design.PlantLabel.Shape.Guide"));
                lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Shape.Insert"],
                    PlT3(shapeModel.Insert.Size), "Design.PlantLabel.Shape.Insert"));
                lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Shape.Assembly"],
                    PlT3(shapeModel.EnvelopeSize), "Design.PlantLabel.Shape.Assembly"));
            }
            else
            {
                lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Shape.Printed"],
                    PlT3(shapeModel.Body.Size), "Design.PlantLabel.Shape.Printed"));
            }

            shapeShape.Lines = lines;
            // Passing false here and true in the text method is the only difference between the
            // two front-figure calls in this document.
            shapeShape.Figure = PlantLabelFrontFigure(shapeModel, out var figureAccent, false);
            shapeShape.FigureAccent = figureAccent;
            shapeShape.FigureCaption = CadTexts["PlantLabel.Shape.FigureCaption"];
            // The rule notice comes first and the banner last. The rule text depends on whether
            // the model is an insert.
            shapeShape.Notices = new[]
            {
                new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                    CadTexts[shapeModel.IsInsert ? "PlantLabel.Shape.RuleInsert" : "PlantLabel.Shape.Rule"],
                    "Design.PlantLabel.Shape.Rule"),
            }.Concat(bannerNotes).ToArray();
        }
        else
        {
            shapeShape.Notices = bannerNotes;
        }

        vm.SetBlock("shape-readout", shapeShape);

        var stemShape = PltBlock("stem-readout");
        PltClear(stemShape);
        if (source is { Body: not null } stemModel && stemModel.Stem is { } stem)
        {
            // The root line doubles half-widths, so RootHalf 1.5 is shown as 3. The section cut
            // sits below the root: y = -max(Root,0) - min(2, max(Stencil2DBridgeWidthStep, (L -
            // Taper - Root)/2)). The offset below the root is therefore never more than 2.
            // Example: L 40, Taper 10, Root 4 gives (40-10-4)/2 = 13, capped to 2, so y = -6. A
            // negative Root is treated as 0.
            stemShape.Lines = new[]
            {
                new DeskPlateLine(CadTexts["PlantLabel.Stem.Value"], CadTexts.Format("PlantLabel.Stem.ValueText",
                    PlMm(stem.L), PlMm(stem.W), PlMm(stem.Taper), PlMm(stem.Tip), PlMm(stem.Root)),
                    "Design.PlantLabel.Stem.Value"),
                new DeskPlateLine(CadTexts["PlantLabel.Stem.Root"], CadTexts.Format("PlantLabel.Stem.RootValue",
                    PlMm(stem.RootHalf * 2d), PlMm(stemModel.EdgeHalf * 2d)),
                    "Design.PlantLabel.Stem.Root"),
                new DeskPlateLine(CadTexts["PlantLabel.Stem.Section"], CadTexts.Format("PlantLabel.Stem.SectionValue",
                    PlArea(PlantLabelPaths.SectionY(stemModel.Body.Solid.Layers,
                        -Math.Max(stem.Root, 0d) - Math.Min(2d,
                            Math.Max(Stencil2DBridgeWidthStep, (stem.L - stem.Taper - stem.Root) / 2d))))),
                    "Design.PlantLabel.Stem.Section"),
            };
            // The stem block gets no banner. If there is no stem, it is stored cleared, with no
            // lines or notices.
            stemShape.Notices = new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["PlantLabel.Stem.Rule"], "Design.PlantLabel.Stem.Rule") };
        }

        vm.SetBlock("stem-readout", stemShape);
    }

    /// <summary>
    /// Rebuilds "front-figure", "text-readout" and "relief-readout" in that order, using the same
    /// inputs as the shape method.
    /// </summary>
    private void RefreshPlantLabelTextBlocks(TemplateSettingsViewModel vm, System.Collections.Generic.IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, TorviNia.Geometry.Templates.PlantLabel.PlantLabelModel current, bool pending, TorviNia.Geometry.Templates.PlantLabel.PlantLabelModel? source, TorviNia.Core.Templates.CadPartSetTemplateInstance shown)
    {
        var banner = PlantLabelSourceNotice(current, pending, source, shown, "text");
        var bannerNotes = banner is null ? System.Array.Empty<DeskPlateNotice>() : new[] { banner };

        var frontFigure = PltBlock("front-figure");
        PltClear(frontFigure);
        // The rule notice always leads. A diagnostic warning may follow, and the banner is
        // appended last.
        var frontNotices = new List<DeskPlateNotice>
        {
            new(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["PlantLabel.Text.Rule"], "Design.PlantLabel.Text.Rule"),
        };
        if (source is { Body: not null } textModel)
        {
            frontFigure.Figure = PlantLabelFrontFigure(textModel, out var figureAccent, true);
            frontFigure.FigureAccent = figureAccent;
            frontFigure.FigureCaption = CadTexts[textModel.IsInsert
                ? "PlantLabel.Text.FigureCaptionInsert" : "PlantLabel.Text.FigureCaption"];
            var lines = new List<DeskPlateLine>();
            // Only a layout with at least one line gives per-line rows. A role of exactly "main"
            // picks the main label and any other role picks the sub label, while the design key
            // uses the role text as given. The width is X1 - X0.
            if (textModel.Layout is { Lines.Count: > 0 } layout)
            {
                foreach (var line in layout.Lines)
                    lines.Add(new DeskPlateLine(CadTexts[line.Role == "main" ? "PlantLabel.Text.Main" : "PlantLabel.Text.Sub"],
                        CadTexts.Format("PlantLabel.Text.LineValue", PlMm(line.Height), PlMm(line.X1 - line.X0), PlMm(line.Nominal)),
                        "Design.PlantLabel.Text." + line.Role));
                // The sign of Worst is dropped with Math.Abs. Whether the text fits or overflows
                // is carried by the choice between the MarginFit and MarginOver wording.
                lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Text.Margin"],
                    CadTexts.Format(layout.Fit ? "PlantLabel.Text.MarginFit" : "PlantLabel.Text.MarginOver",
                        PlMm3(Math.Abs(layout.Worst))), "Design.PlantLabel.Text.Margin"));
                // The scale row appears only when the layout was shrunk. Scale 0.85 becomes 85
                // before it goes through R with 1.
                if (layout.Shrunk)
                    lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Text.Scale"],
                        CadTexts.Format("PlantLabel.Text.ScaleValue",
                            TorviNia.Core.Templates.PlantLabelParameterResolver.R(layout.Scale * 100d, 1)),
                        "Design.PlantLabel.Text.Scale"));
            }
            else
            {
                // With no usable layout, AnyText separates text that got no layout from a label
                // with no text at all.
                lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Text.Main"],
                    CadTexts[textModel.AnyText ? "PlantLabel.Text.NoLayout" : "PlantLabel.Text.Blank"],
                    "Design.PlantLabel.Text.main"));
            }

            // The area row appears only when there are at least three points. Its width and height
            // are bounds spans: minX -20 and maxX 20 give 40.
            if (textModel.Area.Count >= 3)
            {
                var (minX, maxX, minY, maxY) = PlantLabelPlanar.Bounds(textModel.Area);
                lines.Add(new DeskPlateLine(CadTexts["PlantLabel.Text.Area"], CadTexts.Format("PlantLabel.Text.AreaValue",
                    PlMm(maxX - minX), PlMm(maxY - minY)), "Design.PlantLabel.Text.Area"));
            }

            frontFigure.Lines = lines;
            if (textModel.TextDiagnostic)
                frontNotices.Add(new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Warning,
                    CadTexts["PlantLabel.Text.Diagnostic"], "Design.PlantLabel.Text.Diagnostic"));
        }

        // Notices are set even when there is no source model, so the rule notice and banner always
        // show.
        frontFigure.Notices = frontNotices.Concat(bannerNotes).ToArray();
        vm.SetBlock("front-figure", frontFigure);

        var textShape = PltBlock("text-readout");
        PltClear(textShape);
        // This block carries only the static size-rule notice, with no lines and no banner.
        textShape.Notices = new[]
        {
            new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
                CadTexts["PlantLabel.Text.SizeRule"], "Design.PlantLabel.Text.SizeRule"),
        };
        vm.SetBlock("text-readout", textShape);

        var reliefShape = PltBlock("relief-readout");
        PltClear(reliefShape);
        // The relief rows need a body and some text. A label with no text gets only the notices.
        if (source is { Body: not null } reliefModel && reliefModel.AnyText)
        {
            var rows = new List<DeskPlateLine>
            {
                new(CadTexts["PlantLabel.Relief.Value"], CadTexts.Format(
                    reliefModel.Engraved ? "PlantLabel.Relief.Engraved" : "PlantLabel.Relief.Raised",
                    PlMm(reliefModel.Relief), PlMm(reliefModel.Thickness)), "Design.PlantLabel.Relief.Value"),
            };
            if (reliefModel.Residual is { } residual)
                rows.Add(new DeskPlateLine(CadTexts["PlantLabel.Relief.Residual"], PlMm3(residual),
                    "Design.PlantLabel.Relief.Residual"));
            // An insert model measures the insert component, and any other model measures the
            // body. If that component is null, the section row is skipped.
            var reliefComponent = reliefModel.IsInsert ? reliefModel.Insert : reliefModel.Body;
            if (reliefComponent is not null && reliefModel.Layout is { Lines.Count: > 0 } reliefLayout)
            {
                // The cut height is the midpoint of the first layout line: Y0 10 and Y1 16 give
                // 13.
                var section = (reliefLayout.Lines[0].Y0 + reliefLayout.Lines[0].Y1) / 2d;
                rows.Add(new DeskPlateLine(CadTexts["PlantLabel.Relief.Section"], CadTexts.Format("PlantLabel.Relief.SectionValue",
                    PlMm(section), PlArea(PlantLabelPaths.SectionY(reliefComponent.Solid.Layers, section))),
                    "Design.PlantLabel.Relief.Section"));
            }

            reliefShape.Lines = rows;
        }

        // The relief rule notice and banner are set on every pass, whether or not rows were added.
        reliefShape.Notices = new[] { new DeskPlateNotice(Brinelor.Desktop.App.Controls.PpNoticeKind.Info,
            CadTexts["PlantLabel.Relief.Rule"], "Design.PlantLabel.Relief.Rule") }.Concat(bannerNotes).ToArray();
        vm.SetBlock("relief-readout", reliefShape);
    }


}
