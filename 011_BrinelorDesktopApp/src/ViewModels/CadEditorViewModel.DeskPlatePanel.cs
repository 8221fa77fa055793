/*
 * Builds the desk-plate settings panel and picks the dimension target and group for the CAD
 * editor. RefreshDeskPlatePanel reads the current parameter values and the result to show, which
 * is the live result or else the committed one. It fills the header, then sets each named block on
 * TemplateSettings, and hands the summary, face-target, QR and base sections to helper methods.
 * Blocks are cached by id in _deskBlocks through Block, so each refresh updates the same block
 * objects. SelectDeskPlateMember changes the focused role and refreshes the panel, and that role
 * steers which item the dimension helpers target during an edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using System.Globalization;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// The ids after "auto" are the same strings DeskPlateFieldGroup and DeskPlateAutoGroup return,
    /// so an automatic group always names one of these options.
    /// </summary>
    private static ViewportDimensionGroupOption[] DeskPlateDimensionGroups
        => DimensionGroups("deskplate",
            ("auto", "Template.Dim.Group.Auto"),
            ("outline", "Template.Dim.Group.Outline"),
            ("base", "Template.Dim.Group.Base"),
            ("fit", "Template.Dim.Group.Fit"),
            ("content", "Template.Dim.Group.Content"));

    // The focused member while editing, else the first output; outside editing,
    // the single selected item when it belongs to a desk plate. Null otherwise.
    private Guid? DeskPlateDimensionTarget()
    {
        if (_deskEdit != null)
        {
            // The focused role counts only if it maps to an item id still present in the preview
            // document; otherwise the first output of the current result is used, or null when
            // there is no result.
            if (_deskFocusRole != null && _deskItemIds.TryGetValue(_deskFocusRole, out var focused)
                && _session.PreviewDocument.Items?.Any(i => i.Id == focused) == true)
                return focused;
            return _deskResult?.Outputs.FirstOrDefault()?.ItemId;
        }
        // Outside a desk-plate edit, a target exists only when no other template edit is open and
        // exactly one design item is selected.
        if (_pcoEdit == null && _plqEdit == null && _hpdEdit == null && _pfrEdit == null && _ffgEdit == null
            && _pclEdit == null && _plnEdit == null && _pltEdit == null && _shwEdit == null && _tcapEdit == null
            && _kplEdit == null && _lhkEdit == null && _bgcEdit == null && _tbrEdit == null && _srkEdit == null
            && _sdhEdit == null && _hphEdit == null && _windEdit == null && _clipEdit == null
            && _standEdit == null && _lidEdit == null && _doorEdit == null && _labelEdit == null
            && _boxEdit == null && _trayEdit == null && _penEdit == null && _nameplateEdit == null
            && _selectedDesignItemIds is { Length: 1 } sel)
        {
            var item = sel[0];
            // The selected item is returned only when its part set, searched in the preview too,
            // is a desk-plate instance.
            return _session.FindPartSetByItem(item, includePreview: true)?.Instance.TemplateId
                   == "text-signage.desk-plate" ? item : null;
        }
        return null;
    }

    /// <summary>
    /// During an edit the group follows the last edited field; otherwise a target that is the
    /// "base" output gives "base", and anything else, including no target, gives "outline".
    /// </summary>
    private string DeskPlateAutoGroup()
    {
        if (_deskEdit != null) return _deskLastFieldGroup;
        if (DeskPlateDimensionTarget() is { } candidate
            && _session.FindPartSetByItem(candidate, includePreview: true) is { } location
            && location.Instance.Outputs.FirstOrDefault(o => o.ItemId == candidate) is { } output
            && (output.Role == "base"))
            return "base";
        return "outline";
    }

    private string? DeskPlateDimensionBanner()
    {
        var edit = _deskEdit;
        // No banner appears without an edit, while the current result is usable, or while a build
        // is running.
        if (edit == null || edit.CanUseCurrentResult || edit.State == TorviNia.Core.Templates.TemplateEditState.Building)
            return null;
        // A committed version takes priority; the preview banner appears only when an uncommitted
        // result exists.
        if (edit.Committed is { } committed)
            return CadTexts.Format("Template.Dim.Banner.CommittedVersion", committed.ResultVersion);
        return _deskResult == null ? null : CadTexts["Template.Dim.Banner.Preview"];
    }

    /// <summary>
    /// Unknown field names fall to "content"; for example "tongueWidth" maps to "fit" and "chamfer"
    /// to "outline".
    /// </summary>
    internal static string DeskPlateFieldGroup(string field) => field switch
    {
        "baseWidth" or "baseDepth" or "baseThickness" or "slotBaseWidth" or "slotBaseDepth" or "supportMode"
            or "supportThickness" or "triBaseThickness" or "padGrooves"
            or "slotBaseHeight" => "base",
        "clearance" or "insertDepth" or "tongueWidth" => "fit",
        "structure" or "thickness" or "shape" or "width" or "angle" or "height" or "corner" or "chamfer" => "outline",
        _ => "content",
    };

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator; with "0.##", 12.345 becomes
    /// "12.35" and 12.0 becomes "12".
    /// </summary>
    private static string F(double value, string format = "0.##") => value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Any structure code other than S01 or S02 is labelled as S03.
    /// </summary>
    private static string StructureName(string s) => UiTexts[s switch
    {
        "S01" => "DeskPlate.Structure.S01", "S02" => "DeskPlate.Structure.S02", _ => "DeskPlate.Structure.S03",
    }];
    private static string DeskRole(string? role) => UiTexts[role switch
    {
        "panel" => "DeskPlate.Role.Panel", "base" => "DeskPlate.Role.Base", _ => "DeskPlate.Role.Body",
    }];

    /// <summary>
    /// A block is created on first request and the cached instance is returned afterwards, so
    /// refreshes change the properties of existing blocks.
    /// </summary>
    private DeskPlateBlockViewModel Block(string id) =>
        _deskBlocks.TryGetValue(id, out var b) ? b : _deskBlocks[id] = new DeskPlateBlockViewModel(id);

    private void RefreshDeskPlatePanel()
    {
        var slot = TemplateSettings; var edit = _deskEdit;
        // With no settings slot or no active desk-plate edit there is nothing to render.
        if (slot == null || edit == null) return;
        RefreshDeskPatternBlocks();
        var values = DeskPlateValues();
        // committed falls back to the live result and shown prefers it, so shown is null only when
        // both are null.
        var committed = edit.Committed ?? _deskResult;
        var shown = _deskResult ?? committed;
        string structure = TorviNia.Core.Templates.DeskPlateParameterResolver.E(values, "structure");
        string use = TorviNia.Core.Templates.DeskPlateParameterResolver.E(values, "use");
        bool applied = edit.IsApplied;
        // A blocked edit overrides every state; a draft with errors reads as uncommitted and a
        // clean draft as pending.
        string stateText = CadTexts[_deskBlocked != null ? "DeskPlate.State.Blocked" : edit.State switch
        {
            TorviNia.Core.Templates.TemplateEditState.Building => "DeskPlate.State.Building",
            TorviNia.Core.Templates.TemplateEditState.Invalid => "DeskPlate.State.Conflict",
            TorviNia.Core.Templates.TemplateEditState.Draft => edit.DraftErrors.Count > 0 ? "DeskPlate.State.Uncommitted" : "DeskPlate.State.Pending",
            TorviNia.Core.Templates.TemplateEditState.Stale => "DeskPlate.State.Pending",
            _ => edit.CanUseCurrentResult ? "DeskPlate.State.Valid" : "DeskPlate.State.Failed",
        }];
        _deskHeader.Phase = CadTexts[applied ? "DeskPlate.Header.Formal" : "DeskPlate.Header.Preview"];
        // The structure label comes from the shown result's parameters when one exists, otherwise
        // from the values being edited.
        _deskHeader.SuiteLine = CadTexts.Format("DeskPlate.Header.Suite", _deskSuiteName, StructureName(shown == null ? structure : TorviNia.Core.Templates.DeskPlateParameterResolver.E(shown.Parameters, "structure")),
            CadTexts[use == "qr" ? "DeskPlate.Use.Qr" : "DeskPlate.Use.Classic"]);
        _deskHeader.SummaryLine = shown == null ? CadTexts.Format("DeskPlate.Header.NoResult", stateText)
            : CadTexts.Format("DeskPlate.Header.Summary", F(shown.Measurements.GetValueOrDefault("envelope.x"), "0.#"),
                F(shown.Measurements.GetValueOrDefault("envelope.y"), "0.#"), F(shown.Measurements.GetValueOrDefault("envelope.z"), "0.#"),
                shown.Outputs.Count, shown.ResultVersion, stateText);
        _deskHeader.Members.Clear();
        // Member chips appear only for multi-output results; each chip selects its role, and the
        // chip for the focused role is marked.
        if (shown != null && shown.Outputs.Count > 1)
            foreach (var output in shown.Outputs)
                _deskHeader.Members.Add(new DeskPlateChip(DeskRole(output.Role), "", "Design.DeskPlate.Member." + output.Role,
                    new RelayCommand(() => SelectDeskPlateMember(output.Role)), _deskFocusRole == output.Role));
        // Called once after the member list is rebuilt, not on each Add.
        _deskHeader.NotifyMembers();
        slot.HeaderContent = _deskHeader;
        // True when an applied plate's committed structure differs from the edited one, for
        // example committed S01 with S02 now chosen.
        bool invalidatedStructure = applied && committed != null && TorviNia.Core.Templates.DeskPlateParameterResolver.E(committed.Parameters, "structure") != structure;
        slot.SetBlock("use-note", Note("use-note", PpNoticeKind.Info, CadTexts["DeskPlate.Note.Use"]));
        var structureNote = Block("structure-note");
        structureNote.Caption = CadTexts["DeskPlate.Note.Structure"];
        // The warning shows only while the changed structure has no usable result, but the discard
        // action stays available whenever the structure differs.
        structureNote.Notices = !invalidatedStructure || edit.CanUseCurrentResult ? Array.Empty<DeskPlateNotice>()
            : new[] { new DeskPlateNotice(PpNoticeKind.Warning, CadTexts.Format("DeskPlate.Note.StructureCandidate", StructureName(TorviNia.Core.Templates.DeskPlateParameterResolver.E(committed!.Parameters, "structure")), committed.ResultVersion, StructureName(structure)),
                "Design.DeskPlate.Candidate") };
        structureNote.Actions = !invalidatedStructure ? Array.Empty<DeskPlateAction>()
            : new[] { new DeskPlateAction(CadTexts["DeskPlate.Action.DiscardStructure"], new RelayCommand(RevertDeskPlateToCommitted), "Design.DeskPlate.Candidate.Discard", "ghost", "") };
        slot.SetBlock("structure-note", structureNote);
        // The triangle shape note applies only to structure S03; null is passed for the others.
        slot.SetBlock("shape-note", structure != "S03" ? null : Note("shape-note", PpNoticeKind.Info,
            CadTexts.Format("DeskPlate.Note.TriangleShape", ShapeName(TorviNia.Core.Templates.DeskPlateParameterResolver.E(values, "shape")))));
        RefreshDeskPlateSummary(values, shown);
        RefreshDeskPlateFaceTarget(values, use);
        slot.SetBlock("font-note", Note("font-note", PpNoticeKind.Info, use == "qr" ? CadTexts["DeskPlate.Note.FontQr"]
            : TorviNia.Core.Templates.DeskPlateParameterResolver.HasBackContent(values) ? CadTexts["DeskPlate.Note.FontBothFaces"] : CadTexts["DeskPlate.Note.Font"]));
        // Text heights are listed only in automatic size mode with a result, one entry per content
        // face, and the back face entry carries a prefix.
        slot.SetBlock("text-height", TorviNia.Core.Templates.DeskPlateParameterResolver.E(values, "sizeMode") != "auto" || shown == null ? null
            : Note("text-height", PpNoticeKind.Info, CadTexts.Format("DeskPlate.Note.TextHeight", string.Join(CadTexts["DeskPlate.ListSeparator"], TorviNia.Core.Templates.DeskPlateParameterResolver.ContentFaces(shown.Parameters).Select(face =>
                $"{(face == "back" ? CadTexts["DeskPlate.Dim.BackPrefix"] : "")}{CadTexts.Format("DeskPlate.Note.TextHeightFace", F(shown.Measurements.GetValueOrDefault(face + ".titleHeight"), "0.#"), F(shown.Measurements.GetValueOrDefault(face + ".subtitleHeight"), "0.#"))}")))));
        slot.SetBlock("border-note", Note("border-note", PpNoticeKind.Info, CadTexts["DeskPlate.Note.Border"]));
        var reset = Block("reset-position");
        reset.Actions = new[] { new DeskPlateAction(CadTexts["DeskPlate.Action.ResetPosition"], new RelayCommand(() => CorrectDeskPlate("auto-position")), "Design.DeskPlate.ResetPosition", "ghost", "") };
        // The reset-position action is offered only for classic use.
        slot.SetBlock("reset-position", use == "classic" ? reset : null);
        RefreshDeskPlateQr(values, shown, use);
        RefreshDeskPlateBase(values, shown, structure);
    }

    /// <summary>
    /// Replaces the cached block's notices with a single notice of the given kind.
    /// </summary>
    private DeskPlateBlockViewModel Note(string id, PpNoticeKind kind, string message)
    {
        var block = Block(id);
        block.Notices = new[] { new DeskPlateNotice(kind, message, "Design.DeskPlate.Note." + id) };
        return block;
    }

    private static string ShapeName(string shape) => UiTexts[shape switch
    {
        "chamfer" => "DeskPlate.Shape.Chamfer", "arch" => "DeskPlate.Shape.Arch", _ => "DeskPlate.Shape.Rounded",
    }];

    private void SelectDeskPlateMember(string role)
    {
        _deskFocusRole = role;
        // The item is selected in the document only when the plate is applied and the item exists
        // in the session; the panel is refreshed in every case.
        if (_deskEdit?.IsApplied == true && _deskItemIds.TryGetValue(role, out var item)
            && _session.Items.Any(i => i.Id == item))
        {
            SelectDesignItems(new[] { item });
            RefreshObjectTree();
            SchedulePreviewRefresh(true);
        }
        RefreshDeskPlatePanel();
    }

    private void RefreshDeskPlateSummary(IReadOnlyDictionary<string, TorviNia.Core.Templates.TemplateParameterValue> values,
        TorviNia.Core.Templates.CadPartSetTemplateInstance? shown)
    {
        var block = Block("summary");
        var lines = new List<DeskPlateLine>();
        if (shown != null)
        {
            var m = shown.Measurements;
            lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Summary.Envelope"], CadTexts.Format("DeskPlate.Summary.EnvelopeValue", F(m.GetValueOrDefault("envelope.x"), "0.#"),
                F(m.GetValueOrDefault("envelope.y"), "0.#"), F(m.GetValueOrDefault("envelope.z"), "0.#"), shown.ResultVersion), "Design.DeskPlate.Summary.Envelope"));
            lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Summary.Count"], CadTexts.Format("DeskPlate.Summary.CountValue", shown.Outputs.Count), "Design.DeskPlate.Summary.Count"));
            foreach (var output in shown.Outputs)
            {
                // The preview document's item name wins over the output's own name.
                string name = _session.PreviewDocument.Items?.FirstOrDefault(i => i.Id == output.ItemId)?.Name
                    ?? output.Name;
                // Sizes use keys such as "base.x"; a missing measurement reads as 0.
                lines.Add(new DeskPlateLine(name, CadTexts.Format("DeskPlate.Summary.MemberSize", F(m.GetValueOrDefault(output.Role + ".x"), "0.#"),
                    F(m.GetValueOrDefault(output.Role + ".y"), "0.#"), F(m.GetValueOrDefault(output.Role + ".z"), "0.#")), "Design.DeskPlate.Summary." + output.Role));
            }
            foreach (string note in shown.Notes)
                lines.Add(new DeskPlateLine(CadTexts["DeskPlate.Summary.Note"], TemplateSharedText.ResolveAny(note), "Design.DeskPlate.Summary.Note"));
        }
        block.Lines = lines;
        // Fonts are left out of both sides and keys are sorted ordinally so dictionary order
        // cannot change the hash; a font-only edit therefore never marks the result as outdated.
        bool expected = shown != null && TorviNia.Core.Templates.CadTemplateInstance.Hash(values.Where(p => p.Key is not "fontMain" and not "fontSub").OrderBy(p => p.Key, StringComparer.Ordinal))
            != TorviNia.Core.Templates.CadTemplateInstance.Hash(shown.Parameters.Where(p => p.Key is not "fontMain" and not "fontSub").OrderBy(p => p.Key, StringComparer.Ordinal));
        // The expected-result notice is informational when the settings resolve, and a conflict
        // warning otherwise.
        block.Notices = !expected ? Array.Empty<DeskPlateNotice>() : new[]
        {
            new DeskPlateNotice(TemplateSettings?.Resolution.IsValid == true ? PpNoticeKind.Info : PpNoticeKind.Warning,
                CadTexts.Format(TemplateSettings?.Resolution.IsValid == true ? "DeskPlate.Summary.Expected" : "DeskPlate.Summary.ExpectedConflict",
                    StructureName(TorviNia.Core.Templates.DeskPlateParameterResolver.E(values, "structure")), F(TorviNia.Core.Templates.DeskPlateParameterResolver.N(values, "width"), "0.##"),
                    F(TorviNia.Core.Templates.DeskPlateParameterResolver.N(values, "height"), "0.##"), F(TorviNia.Core.Templates.DeskPlateParameterResolver.N(values, "angle"), "0.##")),
                "Design.DeskPlate.Summary.Expected"),
        };
        // When TemplateSettings is null the summary block is built but not placed.
        TemplateSettings?.SetBlock("summary", block);
    }
}
