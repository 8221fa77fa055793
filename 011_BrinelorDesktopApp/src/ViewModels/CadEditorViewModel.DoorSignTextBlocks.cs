/*
 * Builds the door-sign parts of the template settings panel and the pattern gallery behind them.
 * The refresh methods read parameter values and the generated instance's measurements, then write
 * text-height, reset-position and deco-summary blocks into TemplateSettings. Graphic choice fields
 * get thumbnails from a small preview sign generated per allowed value. Pattern fields go through
 * a PatternEditorHost to RefreshPatternOptions instead. Pattern tools are cached per panel and
 * face, and pattern status is kept as a text function together with the instance, face and pattern
 * it belongs to.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Panel the door host is bound to; DoorPatternHost returns null while this or _doorEdit is
    /// unset.
    /// </summary>
    private TemplateSettingsViewModel? _doorPanel;
    /// <summary>
    /// When shown is null the text-height block gets no lines but still gets its rule notice, which
    /// is taken from values rather than from the generated instance.
    /// </summary>
    private void RefreshDoorSignTextBlocks(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        var panel = TemplateSettings!; var text = DoorBlock("text-height");
        var lines = new List<DeskPlateLine>();
        // A face gets a line only when its title height was measured. The subtitle part becomes an
        // empty string when that face has no subtitle height, and the result version goes into
        // every line.
        if (shown is not null)
            foreach (var face in DoorSignParameterResolver.ContentFaces(shown.Parameters))
                if ((shown.Measurements.TryGetValue(face + ".titleHeight", out var t))) 
                    lines.Add(new(CadTexts[face == "back" ? "DoorSign.Panel.BackActualHeight" : "DoorSign.Panel.FrontActualHeight"],
                        CadTexts.Format("DoorSign.Panel.ActualHeightValue", DoorSignParameterResolver.F(t), shown.Measurements.TryGetValue(face+".subtitleHeight", out var s) ? CadTexts.Format("DoorSign.Panel.SubHeight", DoorSignParameterResolver.F(s)) : "", shown.ResultVersion), "Design.DoorSign.Text.Actual." + face));
        text.Lines = lines;
        // Only sizeMode "auto" selects the auto rule; every other value shows the custom rule.
        text.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts[DoorSignParameterResolver.E(values, "sizeMode") == "auto" ? "DoorSign.Panel.TextRule.Auto" : "DoorSign.Panel.TextRule.Custom"], "Design.DoorSign.Text.Rule") };
        panel.SetBlock("text-height", text);
        var reset = DoorBlock("reset-position");
        // The face is fixed when the block is built, so the button keeps the face from this
        // refresh: "auto-position-back" only if the back is editable and selected, otherwise
        // "auto-position-front".
        var face2 = DoorSignParameterResolver.IsBackEditable(values) && (_doorFace == "back") ? "back" : "front";
        reset.Actions = new[] { new DeskPlateAction(CadTexts["DoorSign.Panel.ResetText"], new RelayCommand(() => CorrectDoorSign("auto-position-" + face2)), "Design.DoorSign.ResetText", "ghost", "") };
        panel.SetBlock("reset-position", reset);
    }
    private void RefreshDoorSignDecoBlock(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values, TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        // Non-deco shapes remove the block by passing null, so no old summary stays on the panel.
        if (DoorSignParameterResolver.EffectiveShape(values) != "deco") { TemplateSettings?.SetBlock("deco-summary", null); return; }
        var block = DoorBlock("deco-summary");
        var m = shown?.Measurements;
        // Missing measurements fall back to the default value through GetValueOrDefault, while the
        // top and side lines show the Off text when their key is absent.
        block.Lines = m is null ? Array.Empty<DeskPlateLine>() : new[]
        {
            new DeskPlateLine(CadTexts["DoorSign.Panel.Plate"], $"{Mm(m.GetValueOrDefault("plate.w"))} × {Mm(m.GetValueOrDefault("plate.h"))} × {Mm(m.GetValueOrDefault("plate.t"))} mm", "Design.DoorSign.Deco.Plate"),
            new DeskPlateLine(CadTexts["DoorSign.Panel.DecoTop"], m.ContainsKey("deco.topH") ? CadTexts.Format("DoorSign.Panel.DecoTopValue", Mm(m["deco.topH"]), Mm(m["deco.topW"]), Mm(3D)) : CadTexts["DoorSign.Panel.Off"], "Design.DoorSign.Deco.Top"),
            new DeskPlateLine(CadTexts["DoorSign.Panel.DecoSide"], m.ContainsKey("deco.sideW") ? CadTexts.Format("DoorSign.Panel.DecoSideValue", Mm(m["deco.sideW"])) : CadTexts["DoorSign.Panel.Off"], "Design.DoorSign.Deco.Side"),
            new DeskPlateLine(CadTexts["DoorSign.Panel.DecoRelief"], CadTexts.Format("DoorSign.Panel.DecoReliefValue", Mm(m.GetValueOrDefault("deco.relief"))), "Design.DoorSign.Deco.Relief"),
            new DeskPlateLine(CadTexts["DoorSign.Panel.Envelope"], $"{Mm(m.GetValueOrDefault("env.w"))} × {Mm(m.GetValueOrDefault("env.h"))} × {Mm(m.GetValueOrDefault("env.t"))} mm", "Design.DoorSign.Deco.Envelope")
        };
        block.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info, CadTexts["DoorSign.Panel.DecoRule"], "Design.DoorSign.Deco.Rule") };
        TemplateSettings?.SetBlock("deco-summary", block);
    }
    /// <summary>
    /// Pattern fields are filled by the door host's filtered gallery. Every other graphic field
    /// lists all allowed values from the door-sign definition, each with a generated preview.
    /// </summary>
    private void FillDoorSignChoices(TemplateSettingsViewModel vm)
    {
        foreach (var field in vm.Fields.Values.Where(f => f.IsGraphic))
        {
            var id = field.Parameter.Id;
            // Single throws unless the definition declares exactly one parameter with this id.
            var allowed = DoorSignTemplateDefinition.Definition.Parameters.Single(p => p.Id == id).AllowedValues.ToArray();
            // Without a door host the pattern field is left unchanged.
            if (id is "frontPattern" or "backPattern") { var host=DoorPatternHost(); if(host!=null) RefreshPatternOptions(host,id=="frontPattern"?"front":"back"); continue; }
            // Each thumbnail is a default preview sign with only this field overridden, e.g.
            // ("shape", "circle") builds a sign with diameter 60.
            field.GraphicOptions = allowed.Select(value => new TemplateSettingsGraphicOption(value, Brinelor.Desktop.App.Services.TemplateGraphicText.PatternLabel(value), Thumbnail(value, PreviewSolid((id, value))), field.AutomationId + "." + value)).ToArray();
            field.RefreshResources();
        }
    }
    /// <summary>
    /// An empty value gets a fixed placeholder name before the rings are wrapped in a single vector
    /// region for the thumbnail.
    /// </summary>
    private static Geometry? Thumbnail(string value, TorviNia.Core.Models.CadVector2[][] rings) => Brinelor.Desktop.App.Services.NameplatePatternLibrary.Thumbnail(new TorviNia.Core.Templates.TemplateVectorRegion(value.Length > 0 ? value : "x", 1, rings, ""));
    /// <summary>
    /// Preview parameters start from the defaults with no border, width 90 and height 45, then
    /// apply the overrides. A number parameter is overridden by parsing the text with the invariant
    /// culture; any other parameter gets an enum value.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] PreviewSolid(params (string Field, string Value)[] overrides)
    {
        var parameters = DoorSignTemplateDefinition.CreateDefaults();
        parameters["border"] = new TemplateEnumValue("none");
        parameters["width"] = new TemplateNumberValue(90); parameters["height"] = new TemplateNumberValue(45);
        foreach (var (field, value) in overrides)
            parameters[field] = parameters[field] is TemplateNumberValue
                ? new TemplateNumberValue(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture))
                : new TemplateEnumValue(value);
        // These shape adjustments run after the overrides, so a deco preview is always 40 high
        // with the side decoration off, whatever height was passed.
        if (DoorSignParameterResolver.E(parameters, "shape") == "deco")
        { parameters["height"] = new TemplateNumberValue(40); parameters["decoSideOn"] = new TemplateBooleanValue(false); }
        if (DoorSignParameterResolver.E(parameters, "shape") == "circle")
            parameters["diameter"] = new TemplateNumberValue(60);
        // If generating the solid fails, the preview falls back to the plain plate outline so a
        // thumbnail can still be drawn.
        try
        {
            return NameplatePlanarGeometry.ToDomain(TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Build(parameters, false).Solid);
        }
        catch (TorviNia.Geometry.Templates.DoorSign.DoorSignGenerationException)
        {
            return NameplatePlanarGeometry.ToDomain(TorviNia.Geometry.Templates.DoorSign.DoorSignGeometry.Outline(parameters, DoorSignParameterResolver.Plate(parameters)));
        }
    }
    /// <summary>
    /// Unknown purposes fall through to the last shape: an ellipse united with a quad, then cut by
    /// a smaller ellipse.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] PurposeGlyph(string purpose) => purpose switch
    {
        "room" => Rect(0, 8, 26, 6).Concat(Rect(4, 2, 18, 3)).ToArray(),
        "numroom" => Rect(0, 0, 8, 8).Concat(Rect(11, 5, 16, 5)).Concat(Rect(11, 0, 11, 3)).ToArray(),
        "icon" => NameplatePlanarGeometry.ToDomain(new[]{NameplatePlanarGeometry.Ellipse(8,8,8,8)}),
        _ => NameplatePlanarGeometry.ToDomain(NameplatePlanarGeometry.Difference(
            NameplatePlanarGeometry.Union(new[]{NameplatePlanarGeometry.Ellipse(7,7,10,24),
            new[]{new Vector2(2,0),new Vector2(18,0),new Vector2(18,19),new Vector2(2,19)}}),
            new[]{NameplatePlanarGeometry.Ellipse(5,5,10,24)}))
    };
    /// <summary>
    /// Any layout not listed uses the last arrangement.
    /// </summary>
    private static TorviNia.Core.Models.CadVector2[][] DoorLayoutThumbnail(string layout) => layout switch
    {
        "pattern-left" => Rect(0,4,8,8).Concat(Rect(11,9,16,4)).Concat(Rect(11,4,12,3)).ToArray(),
        "text-left" => Rect(0,9,16,4).Concat(Rect(0,4,12,3)).Concat(Rect(19,4,8,8)).ToArray(),
        "pattern-top" => Rect(9,10,8,8).Concat(Rect(3,4,20,4)).Concat(Rect(6,0,BearingHousingExplodeGap,3)).ToArray(),
        _ => Rect(3, BearingHousingExplodeGap, 20, 4).Concat(Rect(6,10,BearingHousingExplodeGap,3)).Concat(Rect(9,0,8,8)).ToArray()
    };
    /// <summary>
    /// Hosts are tried in this order and the first non-null one wins, so a door sign being edited
    /// takes precedence over the other templates.
    /// </summary>
    private PatternEditorHost? ActivePatternHost => DoorPatternHost() ?? StorageLabelPatternHost() ?? DeskPatternHost() ?? NameplatePatternHost() ?? LiddedPatternHost();
    /// <summary>
    /// The pattern face resolver returns back only when the effective face mode is separate and
    /// back was requested. Each face maps to its field id, e.g. back to backPattern.
    /// </summary>
    private PatternEditorHost? DoorPatternHost() => _doorEdit is { } door && _doorPanel is { } panel ? new("Design.DoorSign", CadTexts["Template.DefaultName.DoorSign"], door.InstanceId, panel, DoorSignImportEditor, DoorSignValues, SetDoorSignValues, field => DoorSignFieldChanged(this, field), DoorSignEditFace, (values, face) => DoorSignParameterResolver.EffectiveFaceMode(values) == "separate" && face == "back" ? "back" : "front", face => face + "Pattern", new[] { "front", "back" }, face => CadTexts[face == "back" ? "DeskPlate.Face.Back" : "DeskPlate.Face.Front"], note => _doorNote = note, "pattern") : null;
    private TorviNia.Core.Templates.DoorSignPatternSource? _patternDraft, _patternOrigin;
    /// <summary>
    /// A draft counts as pending when there is no slot, or when it is not the very object stored as
    /// origin; an equal copy still counts as pending.
    /// </summary>
    private bool HasPendingPatternDraft => _patternDraft is not null && (_patternSlot is null || !ReferenceEquals(_patternDraft, _patternOrigin));
    /// <summary>
    /// The text function is evaluated once now and stored so the status can be produced again
    /// later. The scope face is the given face; without one, it is the host's current edit face
    /// when no draft exists, else _patternFace.
    /// </summary>
    private void PatternStatus(PatternEditorHost host, Func<string> text, string? pattern = null, string? face = null)
    { _patternStatusPresentation = text; host.Editor.Status = text(); _patternStatusScope = (host.InstanceId, face ?? (_patternDraft is null ? host.EditFace(host.Values()) : _patternFace)!, pattern!); }
    private void PatternFailureStatus(PatternEditorHost host, Exception error, bool import = false)
    {
        // Debug logs keep the detailed trace; the design surface sees a short actionable reason.
        System.Diagnostics.Trace.TraceError("Pattern editor: {0}", error);
        string diagnostic = error.Message;
        // Only an out-of-range width argument gets its own message. Other errors are resolved from
        // their message with an invalid-data fallback, and import failures are wrapped in the SVG
        // import text. Resources are looked up each time the function runs.
        string? resource = error is ArgumentOutOfRangeException { ParamName: "width" } ? "TemplateShared.C-PATTERN-WIDTH" : null;
        PatternStatus(host, () => { string failure = resource is null ? TemplateSharedText.ResolveFailure(diagnostic, "Error.Detail.InvalidData") : CadTexts[resource]; return import ? CadTexts.Format("Design.SvgImport.Failed", failure) : failure; });
    }
    /// <summary>
    /// Panel the cached pattern tools belong to; switching to another panel empties _doorTools.
    /// </summary>
    private TemplateSettingsViewModel? _doorToolsPanel;
    public Func<Task<(byte[] Bytes, string FileName)?>>? PickSvgFileAsync { get; set; }
    public DoorSignImportEditorViewModel DoorSignImportEditor => _doorImportEditor;
    /// <summary>
    /// Status and scope are cleared together, so no old message remains attached to another
    /// pattern.
    /// </summary>
    private void ResetPatternEditorState(DoorSignImportEditorViewModel editor)
    { ClosePatternEditor(editor); editor.Status = ""; _patternStatusScope = null; _patternStatusPresentation = null; }
    /// <summary>
    /// Back is returned only when the back face is editable and currently selected.
    /// </summary>
    private string DoorSignEditFace(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values) => DoorSignParameterResolver.IsBackEditable(values) && _doorFace == "back" ? "back" : "front";
    /// <summary>
    /// Tools are keyed by host prefix and face, e.g. "Design.DoorSign.back", and are created only
    /// on first use.
    /// </summary>
    private DoorSignPatternToolsViewModel PatternTools(PatternEditorHost host, string face)
    {
        if (!ReferenceEquals(_doorToolsPanel, host.Panel)) { _doorTools.Clear(); _doorToolsPanel = host.Panel; }
        var key = host.Prefix + "." + face;
        if (_doorTools.TryGetValue(key, out var tools)) return tools;
        tools = new(face, host.Prefix) { Favorites = TemplateFavorites };
        // The handler resolves the active host each time it fires and refreshes only if that host
        // still carries this prefix, so tools cached for another template do nothing.
        tools.FilterChanged += (_, _) => { if (ActivePatternHost is { Prefix: var prefix } && prefix == tools.Prefix) RefreshPatternOptions(ActivePatternHost, face); };
        return _doorTools[key] = tools;
    }
    /// <summary>
    /// The gallery order is no pattern first, then built-in patterns in the tools' order, then
    /// imported ones.
    /// </summary>
    private void RefreshPatternOptions(PatternEditorHost host, string face)
    {
        var field = host.Panel.Fields[host.PatternField(face)]; var tools = PatternTools(host, face);
        var parameters = host.Values();
        // Invalid generic gallery entries are hidden so every presented family/pattern is usable.
        var current = field.Parameter.SelectedOption ?? "none"; var options = new List<TemplateSettingsGraphicOption>();
        int matchingDefaults = 0; string? firstMatchingDefault = null;
        foreach (var id in new[] { "none" }.Concat(tools.OrderPatterns(DoorSignTemplateDefinition.PatternIds)).Concat(DoorSignTemplateDefinition.ImportPatternIds))
        {
            bool imported = DoorSignTemplateDefinition.ImportPatternIds.Contains(id);
            TorviNia.Core.Templates.DoorSignPatternSource? source = null;
            // Imported slots with no source or with invalid data are left out.
            if (imported)
            { try { source = DoorSignParameterResolver.ImportedSource(parameters, id); } catch (System.IO.InvalidDataException) { } if (source is null) continue; }
            else if (id != "none" && !Brinelor.Desktop.App.Services.NameplatePatternLibrary.IsAvailable(id)) continue;
            bool match = tools.Matches(id, imported, source?.Name);
            // Entries that fail the filter are dropped, except the current selection, which stays
            // listed.
            if (id != current && !match) continue;
            Avalonia.Media.Geometry? thumbnail = null;
            // A thumbnail that can't be loaded or built leaves the option without a picture
            // instead of dropping it.
            try
            {
                thumbnail = id == "none" ? null : imported ? Brinelor.Desktop.App.Services.NameplatePatternLibrary.Thumbnail(TorviNia.Geometry.Templates.DoorSign.DoorSignPatternRegion.Build(source!, id)) : Brinelor.Desktop.App.Services.NameplatePatternLibrary.Thumbnail(Brinelor.Desktop.App.Services.NameplatePatternLibrary.Load(id));
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException or TorviNia.Geometry.Templates.DoorSign.DoorSignGenerationException) { }
            var label = imported ? source!.Name : Brinelor.Desktop.App.Services.TemplateGraphicText.PatternLabel(id);
            // "none" is never counted. Past the filter, a non-none entry that doesn't match can
            // only be the current selection, so firstMatchingDefault holds its label. E.g. three
            // matching built-ins plus an unmatched current import give 3 and the import's name.
            if (id != "none" && match) matchingDefaults++;
            else if (id != "none") firstMatchingDefault = label;
            // The pattern id remains the identity and selector automation suffix.
            options.Add(new(id, label, thumbnail, field.AutomationId + "." + id) { IsSolid = true, Description = imported ? CadTexts.Format("Template.Pattern.ImportedRevision", source!.Revision) : "" });
        }
        field.RefreshGraphicOptions(options); field.RefreshResources();
        tools.UpdateEmptyText(matchingDefaults, firstMatchingDefault);
    }
}
