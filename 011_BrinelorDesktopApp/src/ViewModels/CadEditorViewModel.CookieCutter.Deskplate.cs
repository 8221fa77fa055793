/*
 * Fills the five art blocks of the Cookie Cutter deskplate (inner source, text, stroke, trace and
 * imprint) from the resolved parameter values and the source evaluation. Each block is handed to
 * the settings view model through SetBlock under its key. Whether the values select structure S02
 * decides most of the content: the set, area and imprint figure appear only then, and S01 gets an
 * extra action that switches structure. Actions get a command only when the edit draft has no
 * errors, and edit and import actions also wait for any pending import.
 * SetCookieCutterStructureChoice performs that switch by writing the option into the panel's "mt"
 * field.
 */
using Avalonia.Media;
using Clipper2Lib;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.CookieCutter;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{

    /// <summary>
    /// Builds the art blocks of the Cookie Cutter Deskplate: inner source, text, stroke, trace and imprint readouts.
    /// </summary>
    private void RefreshCookieCutterArtBlocks(
        TemplateSettingsViewModel vm,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        CookieCutterEvaluation? current,
        bool pending,
        CookieCutterEvaluation? source,
        CadPartSetTemplateInstance shown)
    {
        var cookieCutterS02 = CookieCutterParameterResolver.IsS02(values);
        // Editing needs a draft with an empty error list and S02; a null _ccsEdit or null
        // DraftErrors fails the pattern match and gives false.
        var cookieCutterEdit = _ccsEdit?.DraftErrors is { Count: 0 } && cookieCutterS02;
        // With S02 the only condition left for editing is a clean draft, so the hint asks for
        // that; otherwise it explains that S02 is needed.
        var cookieCutterEditHint = cookieCutterS02
            ? CadTexts["Design.CookieCutter.Panel.DraftFirst"]
            : CadTexts["Design.CookieCutter.Inner.NeedsS02"];
        // One source notice is shared by the inner, text and stroke blocks but not by trace or
        // imprint; with no notice the array is empty, so spreading it adds nothing.
        var cookieCutterNotices = CookieCutterSourceNotice(current, pending, source, shown, "art") is { } cookieCutterNotice
            ? new[] { cookieCutterNotice }
            : System.Array.Empty<DeskPlateNotice>();
        // The current-inner line is always added, so the inner block always has at least one line.
        var innerLines = new List<DeskPlateLine>
        {
            new(CadTexts["Design.CookieCutter.Inner.Current"], CookieCutterArgumentText(CookieCutterParameterResolver.InnerLabel(values)), "Design.CookieCutter.Inner.Current"),
        };
        if (cookieCutterS02)
        {
            var innerSet = CookieCutterParameterResolver.T(values, "i.set");
            // A set line appears only when the inner source is "set" and a set name is present;
            // the name is looked up with a "set:" prefix.
            if (!string.IsNullOrEmpty(innerSet) && CookieCutterParameterResolver.InnerSource(values) == "set")
                innerLines.Add(new(
                    CadTexts["Design.CookieCutter.Inner.Set"],
                    CookieCutterLibraryName($"set:{innerSet}"),
                    "Design.CookieCutter.Inner.Set"));
        }
        // The area line reads from the source evaluation, not the current one, and is skipped when
        // there is no model or pattern.
        if (cookieCutterS02 && source?.Model?.Pattern is { } pattern)
        {
            innerLines.Add(new(
                CadTexts["Design.CookieCutter.Inner.Area"],
                CadTexts.Format("Design.CookieCutter.Inner.AreaValue", CcsMm3(pattern.Area), pattern.Items.Count, pattern.PartCount),
                "Design.CookieCutter.Inner.Area"));
        }
        // The SVG line does not depend on S02; it reads Kept only when Keep is set and
        // _ccsSvgSources still holds the resource, so Keep without a stored source shows NotKept.
        if (CookieCutterParameterResolver.SvgReference(values) is { } innerSvgReference)
            innerLines.Add(new(
                CadTexts["Design.CookieCutter.Inner.Svg"],
                CadTexts.Format("Design.CookieCutter.Resource.SvgValue", innerSvgReference.Name, innerSvgReference.Resource,
                    CadTexts[innerSvgReference.Keep && _ccsSvgSources.ContainsKey(innerSvgReference.Resource)
                        ? "Design.CookieCutter.Resource.Kept"
                        : "Design.CookieCutter.Resource.NotKept"]),
                "Design.CookieCutter.Inner.Svg"));
        // A status line is added only when CcsLayerLine returns one for the "content" layer.
        if (CcsLayerLine(source, "content", "Design.CookieCutter.Inner.Status") is { } innerStatusLine)
            innerLines.Add(innerStatusLine);
        // Notice order is the rule (S02 or S01 wording), then the shared source notice, then the
        // inner import notices.
        var innerSource = CcsReadout("inner-source", innerLines,
        [
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts[cookieCutterS02 ? "Design.CookieCutter.Inner.Rule" : "Design.CookieCutter.Inner.RuleS01"],
                "Design.CookieCutter.Inner.Rule"),
            .. cookieCutterNotices,
            .. CookieCutterImportNotices("inner"),
        ]);
        var cookieCutterEditEnabled = cookieCutterEdit && !IsCookieCutterImportPending;
        // The busy note replaces the hint only under S02; without S02 the NeedsS02 hint stays,
        // since a finished import would not enable editing anyway.
        var cookieCutterEditNote = IsCookieCutterImportPending && cookieCutterS02
            ? CadTexts["Design.CookieCutter.2D.Note.ImportBusy"]
            : cookieCutterEditHint;
        // Where a condition fails, null is passed instead of a command. The Sets action needs only
        // a clean draft, while Edit2D and ImportSvg also need S02 and no pending import.
        innerSource.Actions =
        [
            new DeskPlateAction(CadTexts["Design.CookieCutter.Inner.Sets"],
                _ccsEdit?.DraftErrors is { Count: 0 }
                ? new AsyncRelayCommand(() => PickCookieCutterLibraryAsync("set", "S02"))
                : null, "Design.CookieCutter.Inner.Sets", "soft", CadTexts["Design.CookieCutter.Panel.DraftFirst"]),
            new DeskPlateAction(CadTexts["Design.CookieCutter.Inner.Edit2D"],
                cookieCutterEditEnabled ? new RelayCommand(() => OpenCookieCutter2D("inner")) : null,
                "Design.CookieCutter.Edit2D.Inner", "soft", cookieCutterEditNote),
            new DeskPlateAction(CadTexts["Design.CookieCutter.Inner.ImportSvg"],
                cookieCutterEditEnabled ? new RelayCommand(() => ImportCookieCutterSvg("inner")) : null,
                "Design.CookieCutter.Import.Inner", "ghost", cookieCutterEditNote),
            .. CookieCutterImportActions("inner", values),
        ];
        // Only S01 gets the add-pattern action, which is appended to the existing actions and
        // calls SetCookieCutterStructureChoice with "S02".
        if (!cookieCutterS02)
        {
            innerSource.Actions = innerSource.Actions
                .Append(new DeskPlateAction(CadTexts["Design.CookieCutter.Inner.AddPattern"],
                    _ccsEdit?.DraftErrors is { Count: 0 } ? new RelayCommand(() => SetCookieCutterStructureChoice("S02")) : null,
                    "Design.CookieCutter.Inner.AddPattern", "ghost",
                    cookieCutterEditHint))
                .ToArray();
        }
        vm.SetBlock("inner-source", innerSource);
        var textLines = new List<DeskPlateLine>();
        // With text off, no lines are added and the text block holds only its notices.
        if (CookieCutterParameterResolver.TextOn(values))
        {
            var labelBundle = CookieCutterTextCached(values);
            // A null bundle means glyphs are still being fetched. Missing glyphs are listed with
            // the list separator; otherwise the status shows the font family and the scalar length
            // of the text source.
            var glyphStatus = labelBundle == null
                ? CadTexts["Design.CookieCutter.Text.Fetching"]
                : labelBundle.Input.Missing.Count > 0
                    ? CadTexts.Format("Design.CookieCutter.Text.Missing", string.Join(CadTexts["Design.CookieCutter.Arg.ListSeparator"], labelBundle.Input.Missing))
                    : CadTexts.Format("Design.CookieCutter.Text.Ready",
                        CookieCutterTemplateDefinition.FontFamily(CookieCutterParameterResolver.Font(values)),
                        CookieCutterParameterResolver.ScalarLength(CookieCutterParameterResolver.TextSource(values)));
            textLines.Add(new(CadTexts["Design.CookieCutter.Text.Glyphs"], glyphStatus, "Design.CookieCutter.Text.Glyphs"));
            // The size line comes from the source evaluation's text layout and is given as width
            // and height.
            if (source?.Model?.Pattern?.Text is { } textLayout)
                textLines.Add(new(
                    CadTexts["Design.CookieCutter.Text.Size"],
                    CcsT2([textLayout.Width, textLayout.Height]), "Design.CookieCutter.Text.Size"));
        }
        vm.SetBlock("text-readout", CcsReadout("text-readout", textLines,
        [
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Design.CookieCutter.Text.Rule"], "Design.CookieCutter.Text.Rule"),
            .. cookieCutterNotices,
        ]));
        var strokeLines = new List<DeskPlateLine>();
        // Without a source or its Thin data the stroke block has no lines.
        if (source?.Thin is { } thinStroke)
        {
            // 016 fills Thin in order: edge Te, wall Tw, stamp base (S02 only), inner width (S02 only), their minimum.
            strokeLines.Add(new(
                CadTexts["Design.CookieCutter.Stroke.Thin"],
                CadTexts.Format("Design.CookieCutter.Stroke.ThinValue", CcsMm(thinStroke.Height), CcsMm(thinStroke.ThinE), thinStroke.ThinF is { } minInner ? CcsMm(minInner) : "—", thinStroke.ThickE is { } minOuter ? CcsMm(minOuter) : "—", CcsMm(thinStroke.ThickF)),
                "Design.CookieCutter.Stroke.Thin"));
            // Thin line segments are listed only when the list is not empty.
            if (source.Model?.Pattern?.LineThin is { Count: > 0 } thinSegments)
                strokeLines.Add(new(CadTexts["Design.CookieCutter.Stroke.LineThin"], string.Join(CadTexts["Design.CookieCutter.Arg.ListSeparator"], thinSegments), "Design.CookieCutter.Stroke.LineThin"));
        }
        vm.SetBlock("stroke-readout", CcsReadout("stroke-readout", strokeLines,
        [
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Design.CookieCutter.Stroke.Rule"], "Design.CookieCutter.Stroke.Rule"),
            .. cookieCutterNotices,
        ]));
        var traceLines = new List<DeskPlateLine>();
        if (CookieCutterParameterResolver.Trace(values) is { } traceReference)
        {
            // The trace counts as kept only when "tr.keep" is set (default false) and
            // _ccsTraceImages holds the resource.
            var kept = CookieCutterParameterResolver.Flag(values, "tr.keep", false)
                && _ccsTraceImages.ContainsKey(traceReference.Resource);
            traceLines.Add(new(
                CadTexts["Design.CookieCutter.Trace.Current"],
                CadTexts.Format("Design.CookieCutter.Trace.CurrentValue", traceReference.Name, traceReference.Resource,
                    CadTexts[kept ? "Design.CookieCutter.Resource.Kept" : "Design.CookieCutter.Resource.NotKept"]),
                "Design.CookieCutter.Trace.Current"));
        }
        // The trace block gets its own import notices but not the shared source notice.
        var traceReadout = CcsReadout("trace-readout", traceLines,
        [
            new DeskPlateNotice(PpNoticeKind.Info,
                CadTexts["Design.CookieCutter.Trace.Rule"], "Design.CookieCutter.Trace.Rule"),
            .. CookieCutterImportNotices("trace"),
        ]);
        // Trace import needs a clean draft and no pending import; the note shows ImportBusy while
        // an import is pending and DraftFirst otherwise.
        traceReadout.Actions =
        [
            new DeskPlateAction(CadTexts["Design.CookieCutter.Trace.Import"],
                _ccsEdit?.DraftErrors is { Count: 0 } && !IsCookieCutterImportPending
                    ? new RelayCommand(ImportCookieCutterTrace) : null,
                "Design.CookieCutter.Import.Trace", "ghost", CadTexts[IsCookieCutterImportPending
                    ? "Design.CookieCutter.2D.Note.ImportBusy"
                    : "Design.CookieCutter.Panel.DraftFirst"]),
            .. CookieCutterImportActions("trace", values),
        ];
        vm.SetBlock("trace-readout", traceReadout);
        // The imprint readout carries a figure of the plate and the pattern region.
        var imprintReadout = CcsBlock("imprint-readout");
        // CcsClear is called before the conditional fill; if the condition fails, only Notices is
        // assigned below.
        CcsClear(imprintReadout);
        // A figure needs S02, a source model and at least one pattern region.
        if (cookieCutterS02 && source?.Model is { } modelOutline && modelOutline.PatternRegion.Count > 0)
        {
            // The outline uses BasePlate when it is set and Omega otherwise; the key returned
            // through out becomes the figure accent.
            imprintReadout.Figure = CookieCutterRegionFigure(modelOutline.BasePlate ?? modelOutline.Omega, modelOutline.PatternRegion, false, out var imprintKey);
            imprintReadout.FigureAccent = imprintKey;
            imprintReadout.FigureCaption = CadTexts["Design.CookieCutter.Imprint.FigureCaption"];
            // Both view-mode actions always get a command and an empty note.
            imprintReadout.Actions = new[]
            {
                new DeskPlateAction(CadTexts["Design.CookieCutter.View.imprint"],
                    new RelayCommand(() => SetCookieCutterViewMode("imprint")),
                    "Design.CookieCutter.Imprint.Show", "ghost", ""),
                new DeskPlateAction(CadTexts["Design.CookieCutter.View.face"],
                    new RelayCommand(() => SetCookieCutterViewMode("face")),
                    "Design.CookieCutter.Imprint.ShowFace", "ghost", ""),
            };
        }
        // Notices are replaced with a single rule notice on both branches.
        imprintReadout.Notices = new[] { new DeskPlateNotice(PpNoticeKind.Info,
            CadTexts["Design.CookieCutter.Imprint.Rule"], "Design.CookieCutter.Imprint.Rule") };
        vm.SetBlock("imprint-readout", imprintReadout);
    }

    /// <summary>Selects the given option of the draft's structure parameter.</summary>
    private void SetCookieCutterStructureChoice(string structure)
    {
        // Without a panel or an "mt" field this does nothing.
        if (_ccsPanel is null || !_ccsPanel.Fields.TryGetValue("mt", out var field)) return;
        // The structure string is stored as given, for example "S02" from the add-pattern action.
        field.Parameter.SelectedOption = structure;
    }
}
