using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Editing;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Update.Contracts;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Slicing;
using TorviNia.Geometry.Templates;
using TorviNia.Geometry.Templates.HolidayPendant;

namespace Brinelor.Desktop.App.ViewModels;

/// <summary>The CAD workspace view-model: owns the <see cref="CadDesignSession"/> and the template edit sessions opened on it.</summary>
public sealed partial class CadEditorViewModel : ObservableObject
{
    public CadDesignSession Session => _session;

    /// <summary>The open holiday-pendant wizard's settings panel.</summary>
    private TemplateSettingsViewModel? _hpdPanel;

    /// <summary>The preview part set of the open holiday-pendant wizard.</summary>
    private CadPartSetTemplateInstance? _hpdResult;

    /// <summary>Re-entrancy guard, set while the holiday-pendant panel's drafts are being changed from code.</summary>
    private bool _hpdUpdating;

    /// <summary>The note to show for the last holiday-pendant step, produced on demand so it follows the current language.</summary>
    private Func<string>? _hpdNote;

    /// <summary>The pending holiday-pendant build: the part set and document it started from, its ticket and the values it was built from; <see langword="null"/> when no build is outstanding.</summary>
    private (CadPartSetTemplateInstance Base, CadDocument Document, TemplateBuildTicket Ticket, IReadOnlyDictionary<string, TemplateParameterValue> Values)? _hpdAwait;

    /// <summary>Removes a bridge from the open holiday-pendant wizard, dropping the pending drafts of its fields.</summary>
    public void RemoveHolidayPendantBridge(string bridgeId)
    {
        if (_hpdEdit is not { } edit || _hpdPanel is not { } panel)
            return;

        // An unresolved field input takes precedence: the user is taken to it and the bridge
        // stays, so a half-typed value is never silently discarded by the removal.
        string? pending = HolidayPendantPendingInput(edit);
        if (pending != null)
        {
            HolidayPendantLocate(pending);
            return;
        }

        var values = HolidayPendantValues();
        // A null result means the resolver made no change, so nothing is touched and no note or
        // step is recorded.
        var updated = HolidayPendantParameterResolver.RemoveBridge(values, bridgeId);
        if (updated == null)
            return;

        // The slot is read from the values before removal, because that is where the removed
        // bridge's field keys live; after removal the bridge is no longer in the values.
        int slot = HolidayPendantParameterResolver.BridgeSlotOf(values, bridgeId);
        // The guard is raised so that draft changes made here are not treated as user edits by the
        // panel's change handlers. The finally block clears it even if resolving a draft throws.
        _hpdUpdating = true;
        try
        {
            // Only keys that currently carry a draft error are collected. Materialising them with
            // ToArray first keeps the enumeration from depending on DraftErrors while ResolveDraft
            // changes it.
            string[] staleKeys = HolidayPendantTemplateDefinition.BridgeFields
                .Select(field => HolidayPendantTemplateDefinition.BridgeFieldKey(slot, field.Item1))
                .Where(edit.DraftErrors.ContainsKey)
                .ToArray();
            foreach (string key in staleKeys)
            {
                // The draft is cleared in both the session and the panel, so neither keeps an
                // error for a field that no longer exists.
                edit.ResolveDraft(key);
                panel.DiscardDraft(key);
            }
        }
        finally
        {
            _hpdUpdating = false;
        }

        // The new values are applied only after the stale drafts are gone, so the resolution
        // refresh no longer sees errors for the removed bridge.
        SetHolidayPendantValues(updated);
        panel.RefreshResolution();
        string name = HolidayPendantParameterResolver.BridgeName(bridgeId);
        // The note is stored as a delegate so the text is formatted in the language current at
        // display time. The bridge name is captured now, because the bridge no longer exists
        // afterwards.
        _hpdNote = () => CadTexts.Format("HolidayPendant.Host.BridgeRemoved", name);
        _hpdLastFieldGroup = "bridge";
        // The pre-removal values are passed as the step's previous state, and "bridge" becomes the
        // auto dimension group.
        HolidayPendantStepChanged("bridge", values);
    }

    /// <summary>
    /// Each entry pairs a group id with its label key. The ids must match the strings stored in
    /// _hpdLastFieldGroup, such as "bridge", for the auto group to pick the right one.
    /// </summary>
    private static ViewportDimensionGroupOption[] HolidayPendantDimensionGroups =>
        DimensionGroups("holiday-pendant",
        [
            ("auto", "Template.Dim.Group.AutoShort"),
            ("body", "HolidayPendant.Dim.Group.Body"),
            ("content", "HolidayPendant.Dim.Group.Content"),
            ("hole", "HolidayPendant.Dim.Group.Hole"),
            ("depth", "HolidayPendant.Dim.Group.Depth"),
            ("bridge", "HolidayPendant.Dim.Group.Bridge"),
            ("ref", "HolidayPendant.Dim.Group.Ref"),
            ("overall", "HolidayPendant.Dim.Group.Overall"),
        ]);

    /// <summary>The design item whose holiday-pendant dimensions are shown: the open wizard's body, or a single selected holiday pendant while no other wizard is open.</summary>
    private Guid? HolidayPendantDimensionTarget()
    {
        // While the pendant wizard is open, its own parts win over the selection. The "body" item
        // is preferred; otherwise the first mapped item is taken, and an empty map gives null.
        if (_hpdEdit != null)
        {
            if (_hpdItemIds.TryGetValue("body", out Guid body))
                return body;
            // The cast to Guid? makes FirstOrDefault return null rather than Guid.Empty when no
            // item ids are mapped.
            return _hpdItemIds.Values.Select(id => (Guid?)id).FirstOrDefault();
        }

        bool otherEditOpen = _pcoEdit != null || _plqEdit != null || _ffgEdit != null || _pfrEdit != null
            || _pclEdit != null || _plnEdit != null || _pltEdit != null || _shwEdit != null
            || _tcapEdit != null || _kplEdit != null || _lhkEdit != null || _bgcEdit != null
            || _tbrEdit != null || _srkEdit != null || _sdhEdit != null || _hphEdit != null
            || _windEdit != null || _clipEdit != null || _standEdit != null || _lidEdit != null
            || _penEdit != null || _trayEdit != null || _boxEdit != null || _doorEdit != null
            || _labelEdit != null || _deskEdit != null || _nameplateEdit != null;
        // Dimensions for a selected pendant are shown only when no template wizard of any kind is
        // open and exactly one design item is selected; a null or multi-item selection yields no
        // target. Every new edit-session field must be added to this check, or its wizard would
        // compete with the pendant dimensions.
        if (otherEditOpen || _selectedDesignItemIds is not { Length: 1 } selected)
            return null;

        Guid item = selected[0];
        // The lookup passes true as its second argument, and the template id must match exactly.
        // Any other part set, or no part set, hides the pendant dimensions.
        if (_session.FindPartSetByItem(item, true)?.Instance.TemplateId != "decor.holiday-pendant")
            return null;
        return item;
    }

    /// <summary>
    /// While the wizard is open, the auto group follows the last edited field, and is null before
    /// any field has been edited. Without a wizard it falls back to the overall dimensions.
    /// </summary>
    private string? HolidayPendantAutoGroup => _hpdEdit != null ? _hpdLastFieldGroup : "overall";

    /// <summary>The banner over the holiday-pendant dimensions telling which result they describe; <see langword="null"/> when none is needed.</summary>
    private string? HolidayPendantDimensionBanner()
    {
        var edit = _hpdEdit;
        if (edit == null)
            return null;
        // Precedence matters here. A pending build outranks everything else, so the banner says
        // the result is awaited even if the current result is still usable.
        if (_hpdAwait.HasValue)
            return CadTexts["HolidayPendant.Dim.Banner.Await"];
        // No banner is needed when the dimensions already describe the current result.
        if (edit.CanUseCurrentResult)
            return null;
        // A conflict diagnostic is reported before the building state.
        if (_hpdDiagnostic.HasValue)
            return CadTexts["HolidayPendant.Dim.Banner.Conflict"];
        if (edit.State == TemplateEditState.Building)
            return CadTexts["HolidayPendant.Dim.Banner.Building"];

        // Otherwise the dimensions fall back to the last committed result and name its version.
        // With nothing committed, a preview result gets the preview banner, and no result gets
        // none.
        var committed = edit.Committed;
        if (committed != null)
            return CadTexts.Format("HolidayPendant.Dim.Banner.Committed", committed.ResultVersion);
        return _hpdResult == null ? null : CadTexts["HolidayPendant.Dim.Banner.Preview"];
    }

    /// <summary>
    /// Labels wrap at 40 characters.
    /// </summary>
    private static string HolidayPendantWrapLabel(string text) => PlantLabelWrapLabel(text, 40);
}
