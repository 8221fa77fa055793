/*
 * Maps an item reported in output problems back to the place in the editor where it can be fixed,
 * and checks whether a saved slice source still matches the current design.
 * EditCadOutputProblemItem tries the open template edit sessions in a fixed order. The first
 * locate method that claims the item closes the output preview and ends the search. Desk and door
 * sessions fall back to selecting the item and focusing an erroneous field; any other item opens
 * in the design item editor. CheckCadSliceSource reruns the output preflight and compares its
 * source hash with the one stored in the slice source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Per-template edit sessions; null means that kind of session is not active, and
    /// EditCadOutputProblemItem only tries a session's locate method when its field is set.
    /// </summary>
    private TemplateEditSession<CadPartSetTemplateInstance>? _bgcEdit, _brhEdit, _bshEdit, _windEdit,
        _ccsEdit;
    private TemplateEditSession<CadPartSetTemplateInstance>? _emtEdit, _ffgEdit, _hstEdit,
        _hphEdit, _hpdEdit, _kplEdit, _lidEdit, _lhkEdit;
/// <summary>
/// Settings panel used by LocateNameplateOutputProblem; both this and _nameplateEdit must be set
/// for a nameplate problem to be located.
/// </summary>
private TemplateSettingsViewModel? _nameplatePanel;
    private TemplateEditSession<CadPartSetTemplateInstance>? _nkrEdit, _pcoEdit, _penEdit, _plqEdit, _pfrEdit, _pclEdit, _plnEdit, _pltEdit,
         _shwEdit, _sdhEdit, _sclEdit, _srkEdit, _stcEdit;

    /// <summary>
    /// Scans nameplate template nodes for the one whose generated object belongs to the item and
    /// appends that node's outline text in full-width parentheses. For example, item "Plate" with
    /// text "A1" gives "Plate（A1）", while item "Plate A1" stays unchanged. Without procedural data
    /// or a matching node, the plain item name is returned.
    /// </summary>
    internal static string OutputItemName(CadDocument document, CadDesignItem item)
    {
        var procedural = document.Procedural;
        if (procedural is null) return item.Name;
        foreach (var node in procedural.Program.Nodes)
        {
            if (node.Template?.TemplateId != NameplateTemplateDefinition.Definition.Id) continue;
            // Nodes whose derived object is missing from the document, or belongs to another item,
            // are skipped by the check below.
            var objectId = CadProceduralGraph.ObjectId(procedural.Program.Id, node.Id, "template_" + node.Id);
            if (document.Objects.FirstOrDefault(o => o.Id == objectId)?.ItemId != item.Id) continue;
            var detail = node.Template.TextOutline.Text;
            // Only the first matching node is used. Empty text or a name that already contains the
            // text (ordinal match) leaves the name as is.
            return detail.Length == 0 || item.Name.Contains(detail, StringComparison.Ordinal) ? item.Name
                : item.Name + "（" + detail + "）";
        }
        return item.Name;
    }
    /// <summary>
    /// The order of the checks below is the priority when several sessions are open: the first one
    /// whose locate method returns true wins.
    /// </summary>
    [RelayCommand]
    private void EditCadOutputProblemItem()
    {
        var id = CadOutputProblemItemId;
        // With no selected id, or an id not in the session's items, nothing happens and the
        // preview stays open.
        if (!id.HasValue || _session.Items.All(x => x.Id != id)) return;
        if (_nameplateEdit is not null && LocateNameplateOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_labelEdit is not null && LocateStorageLabelOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_boxEdit is not null && LocateStorageBoxOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_trayEdit is not null && LocateDeskTrayOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_penEdit is not null && LocatePenHolderOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_lidEdit is not null && LocateLiddedBoxOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_standEdit is not null && LocateDeviceStandOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_clipEdit is not null && LocateCableOrganizerOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_windEdit is not null && LocateCableWinderOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_hphEdit is not null && LocateHeadphoneStandOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_sdhEdit is not null && LocateSoapDishOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_srkEdit is not null && LocateSpongeRackOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_tbrEdit is not null && LocateToothbrushRackOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_bgcEdit is not null && LocateBagClipOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_lhkEdit is not null && LocateLightHookOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_kplEdit is not null && LocateKnobPullOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_tcapEdit is not null && LocateTubeCapOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_shwEdit is not null && LocateShimWedgeOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_pltEdit is not null && LocatePlantLabelOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_plnEdit is not null && LocatePlanterOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_pclEdit is not null && LocatePlantClipOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_ffgEdit is not null && LocateFlowerFrogOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_pfrEdit is not null && LocatePictureFrameOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_hpdEdit is not null && LocateHolidayPendantOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_pcoEdit is not null && LocatePatternCoasterOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_plqEdit is not null && LocatePhotoPlaqueOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_ccsEdit is not null && LocateCookieCutterOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_hstEdit is not null && LocateHandStampOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_stcEdit is not null && LocateStencilOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_emtEdit is not null && LocateEmbossToolOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_nkrEdit is not null && LocateNapkinRingOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_bmkEdit is not null && LocateBookmarkOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_brhEdit is not null && LocateBearingHousingOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_bshEdit is not null && LocateBushingOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        if (_sclEdit is not null && LocateSplitCollarOutputProblem(id.Value)) { CloseCadOutputPreview(); return; }
        // Desk and door sessions are handled after all part-set templates and only for items that
        // belong to the active instance.
        if ((_deskEdit is not null || _doorEdit is not null) && IsActiveTemplateMember(id.Value))
        {
            CloseCadOutputPreview();
            SelectDesignItems([id.Value]);
            if (TemplateSettings is { } settings)
                LocateTemplateProblemField(settings, (_deskEdit?.DraftErrors ?? _doorEdit?.DraftErrors)?.Keys ?? Array.Empty<string>());
            return;
        }
        CloseCadOutputPreview();
        // In the assembly editor, the mode is switched to the second option before editing the
        // item.
        if (IsAssemblyEditor) SelectedEditorMode = EditorModeOptions[1];
        EditDesignItem(id.Value);
    }
    private bool LocateNameplateOutputProblem(Guid itemId)
    {
        // Returns false, so the next session is tried, when either the session or the panel is
        // missing, or when the session's instance maps to a different item.
        if (_nameplateEdit is not { } edit || _nameplatePanel is not { } panel || NameplateItemId(edit.InstanceId) != itemId) return false;
        LocateTemplateProblemField(panel, edit.DraftErrors.Keys);
        return true;
    }
    private static void LocateTemplateProblemField(TemplateSettingsViewModel panel, IEnumerable<string> drafts)
    {
        // Prefers the first draft error key that names a field on this panel, then the first field
        // flagged with an error; if neither exists, nothing is focused.
        var fieldId = drafts.FirstOrDefault(panel.Fields.ContainsKey)
            ?? panel.Fields.Values.FirstOrDefault(f => f.HasError)?.Parameter.Id;
        if (fieldId is not null) panel.LocateError(fieldId);
    }
    private bool IsActiveTemplateMember(Guid itemId)
    {
        // The desk instance is preferred over the door instance; with neither set, the item is not
        // a member.
        var id = _deskEdit?.InstanceId ?? _doorEdit?.InstanceId; if (id is not { } llId) return false;
        // Member if the part set with the same instance lists an output for the item, or a door
        // session is open and the item is the door item itself.
        return _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == llId)?.Instance.Outputs.Any(o => o.ItemId == itemId) == true
            || (_doorEdit is not null && itemId == _doorItemId);
    }

    /// <summary>
    /// Raised through NotifyDesignSourceChanged so listeners can recheck their slice sources.
    /// </summary>
    public event EventHandler? DesignSourceChanged;

    public CadSliceSourceState CheckCadSliceSource(CadSliceSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A source from another project is reported as Pending rather than Changed.
        if (_session.Document.ProjectId != source.ProjectId) return CadSliceSourceState.Pending;
        try
        {
            // An unknown pose source throws here and is caught below, so it yields Changed.
            var poseSource = source.PoseSource switch
            {
                "edit" => DesktopItemPoseSource.Edit,
                "assembly" => DesktopItemPoseSource.Assembly,
                _ => throw new InvalidDataException("切片来源摆放未知。")
            };
            var plan = DesktopItemOutputEligibility.Preflight(_session.Document, [.. source.ItemIds], poseSource);
            // The hash comparison ignores case. Any failure during preflight also falls through to
            // Changed.
            return string.Equals(plan.RelevantSourceSha256, source.RelevantSourceSha256, StringComparison.OrdinalIgnoreCase)
                ? CadSliceSourceState.Current : CadSliceSourceState.Changed;
        }
        catch { return CadSliceSourceState.Changed; }
    }

    private void NotifyDesignSourceChanged()
    {
        DesignSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Prefers the preview document's name, then the session item's name; an unknown id gives an
    /// empty string.
    /// </summary>
    private string OutputItemName(Guid itemId)
        => _session.PreviewDocument.Items?.FirstOrDefault(item => item.Id == itemId)?.Name
           ?? _session.Items.FirstOrDefault(item => item.Id == itemId)?.Name
           ?? string.Empty;

    /// <summary>
    /// Appends every notice message separated by spaces, e.g. "2 issues" plus notices "A" and "B"
    /// gives "2 issues A B". A null panel, missing summary or empty notices returns the summary
    /// unchanged.
    /// </summary>
    private static string WithTemplateOutputIssues(string summary, TemplateSettingsViewModel? panel)
    {
        var notices = panel?.IssueSummary?.Notices;
        return notices is { Count: > 0 }
            ? summary + " " + string.Join(" ", notices.Select(notice => notice.Message))
            : summary;
    }
}
