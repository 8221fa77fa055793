/*
 * Builds the read-only panels of the holiday pendant settings (body, pattern, text, depth, bridges
 * and technical details) from the current parameter values and the built model, and stores each in
 * the settings view model under a fixed key. A single source notice, derived from the current,
 * pending, built and shown states, is computed once and appended to every panel except the
 * technical one. The pattern and bridge panels are fetched and cleared, then given lines, actions
 * and notices one by one; the other panels are built whole through HpdReadout. Measurements come
 * only from the built model, so without one the body, text, depth and technical panels hold no
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{

    /// <summary>
    /// values drive every choice taken from the parameters (structure, pattern source, text switch,
    /// bridges), while source supplies the measured figures and may be null; current, pending and
    /// shown only feed the source notice.
    /// </summary>
    private void RefreshHolidayPendantShapeBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        HolidayPendantModel current,
        bool pending,
        HolidayPendantModel? source,
        CadPartSetTemplateInstance shown)
    {
        // The notice is computed once with the "shape" topic and reused, so every panel that shows
        // it shows the same one.
        DeskPlateNotice? sourceNotice = HolidayPendantSourceNotice(current, pending, source, shown, "shape");
        // Turning the nullable notice into an array of zero or one element lets the collection
        // expressions below spread it without null checks.
        DeskPlateNotice[] sourceNotices = sourceNotice == null ? Array.Empty<DeskPlateNotice>() : new[] { sourceNotice };

        // Body
        string structure = HolidayPendantParameterResolver.Structure(values);
        var bodyLines = new List<DeskPlateLine>();
        // Body rows need a model that exists and is drawable; otherwise the body panel keeps only
        // the structure note and the source notice.
        if (source != null && source.Drawable)
        {
            bodyLines.Add(new DeskPlateLine(
                CadTexts["HolidayPendant.Body.Envelope"],
                HpT3(source.EnvelopeSize),
                "Design.HolidayPendant.Body.Envelope"));
            bodyLines.Add(new DeskPlateLine(
                CadTexts["HolidayPendant.Body.Material"],
                CadTexts.Format("HolidayPendant.Body.MaterialValue", new object[] { HpMm(source.MaterialArea), source.Material.Count }),
                "Design.HolidayPendant.Body.Material"));
            bodyLines.Add(new DeskPlateLine(
                CadTexts["HolidayPendant.Body.Components"],
                CadTexts.Format("HolidayPendant.Body.ComponentsValue", new object[] { source.Components.Count }),
                "Design.HolidayPendant.Body.Components"));
            // The structure status row appears only when the model's status holds a "struct"
            // entry.
            if (source.Status.Has("struct"))
            {
                bodyLines.Add(new DeskPlateLine(
                    UiTexts["HolidayPendant.Arg.layer.struct"],
                    HolidayPendantStatusDetail(source.Status, "struct"),
                    "Design.HolidayPendant.Body.Status"));
            }
        }
        // The structure note text is chosen by using the structure value as a key suffix, so it is
        // shown even when there is no model.
        var structureNote = new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["HolidayPendant.Panel.StructureRule." + structure],
            "Design.HolidayPendant.Note.structure");
        // Notice order is the structure note first, then the source notice if there is one.
        vm.SetBlock("body-readout", HpdReadout("body-readout", bodyLines, [structureNote, .. sourceNotices]));

        // Pattern
        DeskPlateBlockViewModel patternBlock = HpdBlock("pattern-readout");
        HpdClear(patternBlock);
        var patternLines = new List<DeskPlateLine>();
        var patternNotices = new List<DeskPlateNotice>();
        string patternSource = HolidayPendantParameterResolver.PatternSource(values);
        patternLines.Add(new DeskPlateLine(
            CadTexts["HolidayPendant.Pattern.Source"],
            HolidayPendantChoiceName("pt.src", patternSource),
            "Design.HolidayPendant.Pattern.Source"));
        // SVG rows are added only when the pattern source value is exactly "svg".
        if (patternSource == "svg")
        {
            HolidayPendantSvgResource? resource = HolidayPendantParameterResolver.SvgResource(values);
            if (resource != null)
            {
                // When the resource id is not a key in _hpdSvgSources, the missing-resource text
                // is used instead. The display name falls back to the id when the name is empty,
                // and the id is always passed as the second format argument.
                patternLines.Add(new DeskPlateLine(
                    CadTexts["HolidayPendant.Pattern.Resource"],
                    CadTexts.Format(
                        _hpdSvgSources.ContainsKey(resource.Id) ? "HolidayPendant.Pattern.ResourceValue" : "HolidayPendant.Pattern.ResourceMissing",
                        new object[] { resource.Name.Length > 0 ? resource.Name : resource.Id, resource.Id }),
                    "Design.HolidayPendant.Pattern.ResourceRow"));
            }
            else
            {
                patternLines.Add(new DeskPlateLine(
                    CadTexts["HolidayPendant.Pattern.Resource"],
                    CadTexts["HolidayPendant.Pattern.ResourceNone"],
                    "Design.HolidayPendant.Pattern.ResourceRow"));
            }

            // Size and item rows come from the model's parsed SVG. They stay absent until a built
            // model has a parse result, even when the resource row is already shown.
            HolidayPendantSvgInfo? svg = source?.Svg;
            if (svg != null && svg.Parsed != null)
            {
                patternLines.Add(new DeskPlateLine(
                    CadTexts["HolidayPendant.Pattern.Size"],
                    CadTexts.Format(
                        svg.Fit ? "HolidayPendant.Pattern.SizeFit" : "HolidayPendant.Pattern.SizeFile",
                        new object[] { HpMm(svg.Size.Item1), HpMm(svg.Size.Item2) }),
                    "Design.HolidayPendant.Pattern.Size"));
                patternLines.Add(new DeskPlateLine(
                    CadTexts["HolidayPendant.Pattern.Items"],
                    CadTexts.Format("HolidayPendant.Pattern.ItemsValue", new object[] { svg.Items, svg.Skipped }),
                    "Design.HolidayPendant.Pattern.Items"));
            }
        }
        // A non-null _hpdImport makes a running notice, and its second item is placed in the
        // message.
        if (_hpdImport is { } import)
        {
            patternNotices.Add(new DeskPlateNotice(
                PpNoticeKind.Info,
                CadTexts.Format("HolidayPendant.Import.Running", new object[] { import.Item2 }),
                "Design.HolidayPendant.Import.Running"));
        }
        if (_hpdImportNote is { } importNote)
        {
            // The second item of the note is called on every refresh, so the result text is
            // produced when the panel is rebuilt.
            patternNotices.Add(new DeskPlateNotice(importNote.Item1, importNote.Item2(), "Design.HolidayPendant.Import.Result"));
        }
        patternBlock.Lines = patternLines;
        patternBlock.Actions = HolidayPendantImportActions(values);
        var patternRule = new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["HolidayPendant.Pattern.Rule"],
            "Design.HolidayPendant.Pattern.Rule");
        // Notices are ordered as the pattern rule, then import notices, then the source notice.
        patternBlock.Notices = [patternRule, .. patternNotices, .. sourceNotices];
        vm.SetBlock("pattern-readout", patternBlock);

        // Text
        var textLines = new List<DeskPlateLine>();
        // Text rows need both the text switch to be on in the values and a text layout in the
        // model.
        if (HolidayPendantParameterResolver.TextOn(values))
        {
            HolidayPendantTextLayout? text = source?.Text;
            if (text != null)
            {
                textLines.Add(new DeskPlateLine(
                    CadTexts["HolidayPendant.Text.Ink"],
                    CadTexts.Format("HolidayPendant.Text.InkValue", new object[] { HpMm(text.Width), HpMm(text.Height), text.Chars }),
                    "Design.HolidayPendant.Text.Ink"));
                // text came from source?.Text, so source is non-null here. The snapshot or live
                // wording follows TextFromSnapshot, but the font name comes from the current tx.f
                // value rather than from the model.
                textLines.Add(new DeskPlateLine(
                    CadTexts["HolidayPendant.Text.Font"],
                    CadTexts.Format(
                        source!.TextFromSnapshot ? "HolidayPendant.Text.FontSnapshot" : "HolidayPendant.Text.FontLive",
                        new object[] { HolidayPendantChoiceName("tx.f", HolidayPendantParameterResolver.E(values, "tx.f")) }),
                    "Design.HolidayPendant.Text.Font"));
            }
        }
        var textRule = new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["HolidayPendant.Text.Rule"],
            "Design.HolidayPendant.Text.Rule");
        vm.SetBlock("text-readout", HpdReadout("text-readout", textLines, [textRule, .. sourceNotices]));

        // Depth
        var depthLines = new List<DeskPlateLine>();
        if (source != null && source.Drawable)
        {
            // The floor row appears only when the model has floor data.
            HolidayPendantFloor? floor = source.Floor;
            if (floor != null)
            {
                depthLines.Add(new DeskPlateLine(
                    CadTexts["HolidayPendant.Depth.Floor"],
                    CadTexts.Format("HolidayPendant.Depth.FloorValue", new object[] { HpMm(floor.Floor), HpMm(floor.T), HpMm(floor.Dp) }),
                    "Design.HolidayPendant.Depth.Floor"));
            }
            // The maximum depth is the third envelope component. An envelope with any other count
            // of components shows 0.
            depthLines.Add(new DeskPlateLine(
                CadTexts["HolidayPendant.Depth.Max"],
                HpMm(source.EnvelopeSize.Count == 3 ? source.EnvelopeSize[2] : 0d),
                "Design.HolidayPendant.Depth.Max"));
            // The emboss row needs a positive Hh. It counts the checks whose Over exceeds 1e-06,
            // so Over values of 0.0000005, 0.2 and 0 give a count of 1.
            if (source.Hh > 0d)
            {
                depthLines.Add(new DeskPlateLine(
                    CadTexts["HolidayPendant.Depth.Emboss"],
                    CadTexts.Format(
                        "HolidayPendant.Depth.EmbossValue",
                        new object[] { HpMm(source.Hh), source.EmbossChecks.Count(e => e.Over > 1e-06) }),
                    "Design.HolidayPendant.Depth.Emboss"));
            }
        }
        var depthRule = new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["HolidayPendant.Depth.Rule"],
            "Design.HolidayPendant.Depth.Rule");
        vm.SetBlock("depth-readout", HpdReadout("depth-readout", depthLines, [depthRule, .. sourceNotices]));

        // Bridges
        DeskPlateBlockViewModel bridgeBlock = HpdBlock("bridge-readout");
        HpdClear(bridgeBlock);
        IReadOnlyList<HolidayPendantBridge> bridges = HolidayPendantParameterResolver.Bridges(values);
        var bridgeLines = new List<DeskPlateLine>();
        var bridgeActions = new List<DeskPlateAction>();
        string addLabel = CadTexts["HolidayPendant.Bridge.Add"];
        // The add command is created only when another bridge may be added and _hpdEdit exists
        // with an empty draft error list; otherwise the button is listed without a command. Its
        // hint reads only CanAddBridge, so draft errors still give the pending hint rather than
        // the full one.
        RelayCommand? addCommand =
            HolidayPendantParameterResolver.CanAddBridge(values) && _hpdEdit?.DraftErrors is { Count: 0 }
                ? new RelayCommand(AddHolidayPendantBridge)
                : null;
        bridgeActions.Add(new DeskPlateAction(
            addLabel,
            addCommand,
            "Design.HolidayPendant.Bridge.Add",
            "soft",
            CadTexts[HolidayPendantParameterResolver.CanAddBridge(values) ? "HolidayPendant.Bridge.AddPending" : "HolidayPendant.Bridge.AddFull"]));

        // Each bridge in the values gets one reading row and one remove action, even when there is
        // no model.
        foreach (HolidayPendantBridge bridge in bridges)
        {
            string bridgeName = HolidayPendantParameterResolver.BridgeName(bridge.Id);
            // The reading uses the first connection check of kind "bridge" with the same id. With
            // no match, or no model, the no-reading text is shown.
            HolidayPendantConnCheck? check = source?.ConnChecks.FirstOrDefault(c => c.Kind == "bridge" && c.Id == bridge.Id);
            string reading = check == null
                ? CadTexts["HolidayPendant.Bridge.NoReading"]
                : CadTexts.Format(
                    "HolidayPendant.Bridge.Value",
                    new object[]
                    {
                        HpMm(check.Neck), HpMm(check.W), HpMm(check.A), HpMm(check.B),
                        CadTexts["HolidayPendant.Conn.State." + check.State],
                    });
            // The slot is formatted with the invariant culture, so the automation keys do not vary
            // with the user's locale.
            string slot = bridge.Slot.ToString(CultureInfo.InvariantCulture);
            bridgeLines.Add(new DeskPlateLine(bridgeName, reading, "Design.HolidayPendant.Bridge." + slot + ".Reading"));

            // The remove command's lambda captures this id string, so each action removes its own
            // bridge.
            string id = bridge.Id;
            bridgeActions.Add(new DeskPlateAction(
                CadTexts.Format("HolidayPendant.Bridge.Remove", new object[] { bridgeName }),
                new RelayCommand(() => RemoveHolidayPendantBridge(id)),
                "Design.HolidayPendant.Bridge." + slot + ".Remove",
                "ghost",
                ""));
        }

        // At most six spoke checks are listed after the bridges, keyed by their own ids. A null
        // model yields none.
        IEnumerable<HolidayPendantConnCheck> spokes =
            source?.ConnChecks.Where(c => c.Kind == "spoke").Take(6) ?? Array.Empty<HolidayPendantConnCheck>();
        foreach (HolidayPendantConnCheck spoke in spokes)
        {
            bridgeLines.Add(new DeskPlateLine(
                HolidayPendantArgumentText(spoke.Name),
                CadTexts.Format(
                    "HolidayPendant.Bridge.SpokeValue",
                    new object[] { HpMm(spoke.Neck), CadTexts["HolidayPendant.Conn.State." + spoke.State] }),
                "Design.HolidayPendant.Spoke." + spoke.Id));
        }
        bridgeBlock.Lines = bridgeLines;
        bridgeBlock.Actions = bridgeActions;
        var bridgeRule = new DeskPlateNotice(
            PpNoticeKind.Info,
            CadTexts["HolidayPendant.Bridge.Rule"],
            "Design.HolidayPendant.Bridge.Rule");
        bridgeBlock.Notices = [bridgeRule, .. sourceNotices];
        vm.SetBlock("bridge-readout", bridgeBlock);

        // Technical details
        var techLines = new List<DeskPlateLine>();
        // Technical rows appear only for the "svg" pattern source and a model with SVG info. The
        // resource id row can appear even before the file has been parsed.
        if (patternSource == "svg")
        {
            HolidayPendantSvgInfo? svgInfo = source?.Svg;
            if (svgInfo != null)
            {
                HolidayPendantSvgResource? svgResource = svgInfo.Resource;
                if (svgResource != null)
                {
                    techLines.Add(new DeskPlateLine(CadTexts["HolidayPendant.Tech.Id"], svgResource.Id, "Design.HolidayPendant.Tech.Id"));
                }
                HolidayPendantSvgResult? parsed = svgInfo.Parsed;
                if (parsed != null)
                {
                    techLines.Add(new DeskPlateLine(
                        CadTexts["HolidayPendant.Tech.Unit"],
                        HolidayPendantArgumentText(parsed.Units.Note),
                        "Design.HolidayPendant.Tech.Unit"));
                    techLines.Add(new DeskPlateLine(
                        CadTexts["HolidayPendant.Tech.Scale"],
                        HolidayPendantParameterResolver.R(svgInfo.K, 6),
                        "Design.HolidayPendant.Tech.Scale"));
                    // Only the first 12 diagnostics are listed, and the index gives each row a
                    // distinct key even when codes repeat.
                    foreach (var (diagnostic, index) in parsed.Diagnostics.Take(12).Select((d, i) => (d, i)))
                    {
                        techLines.Add(new DeskPlateLine(
                            diagnostic.Code,
                            HolidayPendantArgumentText(diagnostic.Message),
                            "Design.HolidayPendant.Tech.Diag." + index.ToString(CultureInfo.InvariantCulture)));
                    }
                }
            }
        }
        // This panel carries only its rule notice, without the shared source notice.
        vm.SetBlock("tech-readout", HpdReadout("tech-readout", techLines,
            [new DeskPlateNotice(PpNoticeKind.Info, CadTexts["HolidayPendant.Tech.Rule"], "Design.HolidayPendant.Tech.Rule")]));
    }
}
