/*
 * Opens the desk tray template editor, either for a new set seeded from initial values or a
 * preset, or for an existing part-set instance. The start first turns away a blocked instance,
 * reuses an open session for the same instance, asks the active template to give way and leaves
 * assembly mode. It then resets the tray fields and opens a fresh edit session with a higher
 * generation. Next it builds the settings panel with its commands and event handlers and loads the
 * font catalog. Finally it either restores the stored result or runs a rebuild, while
 * FillDeskTrayChoices fills the option lists of the panel's graphic fields.
 */
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

public partial class CadEditorViewModel
{
    private async Task StartDeskTrayCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? tab,
        CancellationToken token)
    {
        // An existing instance whose block reason contains the checked marker text is not opened;
        // only the status bar reports it, with the reason and the fixed code.
        if (existing != null && _session.GetPartSetBlockReason(existing.InstanceId) is { } reason && reason.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(reason, "B-LOCKED-MEMBER")), false);
            return;
        }
        // Reopening the instance already being edited keeps its session and draft and only
        // switches tabs; a new tray never matches, because a null existing id compares unequal to
        // any Guid.
        if (_trayEdit != null && _trayPanel != null && existing?.InstanceId == _trayEdit.InstanceId)
        {
            SelectDeskTrayTab(tab);
            return;
        }
        // If the open template does not give way, the start stops before any tray state is
        // touched.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing == null ? "Template.Host.Target.NewDeskTray" : "Template.Host.Target.EditDeskTray"]))
        {
            return;
        }
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.DeskTray"]), false);
                return;
            }
            // The mode switch goes through the bound property; if the editor still reports
            // assembly mode afterwards, the switch was refused and the start stops.
            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        // Values come from a new ordinal copy of the existing instance's parameters, else the
        // caller's initial dictionary as passed, else the F06-A preset.
        var values = existing?.Parameters.ToDictionary(
                p => p.Key,
                p => p.Value,
                StringComparer.Ordinal)
            ?? initial
            ?? DeskTrayTemplateDefinition.CreatePreset("F06-A");
        // refKind is written only when existing is set, so it always lands in the copy and never
        // in the caller's initial dictionary.
        if (existing != null && _trayReferences.TryGetValue(
                existing.InstanceId,
                out var refKind))
        {
            values["refKind"] = new TemplateEnumValue(refKind);
        }
        // Leftover state from an earlier tray session is cleared, including cached outlines,
        // before the new session is set up.
        _trayBlocked = null;
        _trayNote = null;
        _trayFailure = null;
        _trayOutlineCache.Clear();
        _traySavedOutlines = existing?.TextOutlines
            ?? new Dictionary<string, TemplateTextOutline>();
        _traySavedPatterns = existing?.Patterns
            ?? new Dictionary<string, TemplateVectorRegion>();
        _trayName = existing?.SuiteName
            ?? _session.NextPartSetName(CadTexts["Template.DefaultName.DeskTray"]);
        _trayOrigin = existing?.Origin ?? _session.PlatformOrigin;
        _trayResultVersion = existing?.ResultVersion ?? 1;
        // An existing instance's first output supplies the item id; a new tray gets a fresh one.
        _trayItemId = existing?.Outputs[0].ItemId ?? Guid.NewGuid();
        // The first region id resolved from the values becomes the active region; with none,
        // FirstOrDefault leaves the type's default.
        _trayRegion = DeskTrayParameterResolver.RegionIds(values)
            .FirstOrDefault();
        // A separate copy of the starting values is kept as the before state, so later edits to
        // values cannot alter it.
        _trayBefore = values.ToDictionary(
            p => p.Key,
            p => p.Value,
            StringComparer.Ordinal);
        string last = tab ?? "shape";
        // Maps the opening tab to a field group: zone gives zone, deco gives detail, any other tab
        // (shape when null) gives space if basis is inner, else outline; e.g. tab null with basis
        // inner gives space.
        _trayLastFieldGroup = last == "zone"
            ? "zone"
            : last == "deco"
                ? "detail"
                : DeskTrayParameterResolver.E(values, "basis") == "inner"
                    ? "space"
                    : "outline";
        // Each start increments _trayGeneration, so the new session carries a higher number than
        // any earlier tray session; an existing instance keeps its id.
        _trayEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId,
            ++_trayGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing == null)
        {
            // Only a new tray registers its generated name as automatic, paired with the default
            // base name.
            _session.RegisterAutomaticTemplateName(
                _trayEdit.InstanceId,
                _trayName,
                CadTexts["Template.DefaultName.DeskTray"]);
        }
        _trayObservedDocument = _session.Document;
        _trayResult = existing;
        // The resolver lambda reads _trayRegion each time it runs, not the value at construction.
        var panel = new TemplateSettingsViewModel(
            DeskTrayTemplateDefinition.Definition,
            DeskTraySettingsPresentation.Definition,
            values,
            input => DeskTrayParameterResolver.Resolve(input, _trayRegion))
        {
            Title = CadTexts["Template.Title.DeskTray"],
            IsApplied = existing != null,
            ShowsIssueSummary = false,
            RebuildCommand = new AsyncRelayCommand(() => RebuildDeskTrayAsync()),
            ApplyCommand = new RelayCommand(ApplyDeskTray),
            CloseCommand = new RelayCommand(RequestCloseActiveTemplate),
            DiscardDraftCommand = new RelayCommand(DiscardDeskTrayDraft),
            CancelCommand = new RelayCommand(CloseDeskTray),
            ApplyAndCloseCommand = new AsyncRelayCommand(FinishDeskTrayAsync),
            ContinueEditingCommand = new RelayCommand(() =>
            {
                // Increments the finish request counter and hides the discard-draft prompt; the
                // null check covers the panel having been cleared.
                _trayFinishRequest++;
                if (_trayPanel != null)
                {
                    _trayPanel.ShowDiscardDraft = false;
                }
            }),
            DuplicateCommand = new AsyncRelayCommand(DuplicateDeskTrayAsync),
            CorrectCommand = new RelayCommand<string>(CorrectDeskTray)
        };
        TemplateSettings = panel;
        _trayPanel = panel;
        // Eligibility is asked of whichever template edit is active at call time and is true when
        // none is.
        _session.TemplateOutputEligibility =
            () => ActiveTemplateEdit?.CanOutput ?? true;
        FillDeskTrayChoices(panel);
        panel.FieldChanged += DeskTrayFieldChanged;
        panel.DraftChanged += DeskTrayDraftChanged;
        panel.EditEnded += DeskTrayEditEnded;
        panel.PropertyChanged += DeskTrayPanelPropertyChanged;
        // The catalog is loaded after the panel is installed, so another template may replace it
        // meanwhile; the TemplateSettings checks after each await stop this start when that
        // happens.
        var those = await _nameplateFonts.GetCatalogAsync(token);
        foreach (string key in new[] { "flFont", "frFont" })
        {
            // Both font fields share the same catalog and selection handler.
            panel.Fields[key].FontSelected += DeskTrayFontSelected;
            panel.Fields[key].FontCatalog = those;
        }
        if (TemplateSettings != panel)
        {
            return;
        }
        await ResolveDeskTrayFontsAsync(existing, values, token);
        if (TemplateSettings != panel)
        {
            return;
        }
        RefreshDeskTrayFontFields(panel);
        SelectDeskTrayTab(tab);
        OnPropertyChanged(nameof(IsDeskTrayOpen));
        if (existing != null)
        {
            // The stored instance is accepted without rebuilding: a ticket is issued for its
            // stored fingerprint, the instance is accepted with that ticket and its font
            // availability as capability, then marked committed.
            var ticket = _trayEdit!.BeginBuild(existing.InputFingerprint).Ticket!;
            _trayEdit.TryAccept(
                ticket,
                existing,
                true,
                new TemplateResultCapabilities(DeskTrayFontsAvailable(existing), true));
            _trayEdit.ConfirmCommitted(existing);
            // A missing-font status takes precedence over the restored message.
            if (DeskTrayMissingFontStatus(existing) is { } missingFonts)
            {
                panel.SetLocalizedStatus(missingFonts);
            }
            else
            {
                panel.SetStatusResource(
                    "Template.Host.Restored",
                    existing.SuiteName,
                    existing.ResultVersion);
            }
            RefreshDeskTrayPanel();
            UpdateDeskTrayEligibility();
        }
        else
        {
            // A new tray has no stored result, so it is built from the values.
            await RebuildDeskTrayAsync();
        }
        RefreshViewportDimensions();
    }

    // Option lists of the tray's graphic choice fields (FillDeskPlateChoices form): the allowed values
    // come from the template definition; pattern fields keep only patterns the library has, with
    // their thumbnails.
    private void FillDeskTrayChoices(TemplateSettingsViewModel vm)
    {
        // Allowed values are looked up by parameter id in the definition; Single throws when the
        // id is missing or appears twice.
        foreach (var field in vm.Fields.Values.Where(f => f.IsGraphic))
        {
            var allowed = DeskTrayTemplateDefinition.Definition.Parameters.Single(p => p.Id == field.Parameter.Id).AllowedValues;
            var pattern = field.Parameter.Id is "flPat" or "frPat";
            if (pattern)
                allowed = allowed.Where(x => x == "none" || NameplatePatternLibrary.IsAvailable(x)).ToArray();
            // Each option holds the value, its localized caption, a pattern thumbnail only for
            // real patterns (not none), and a Design.DeskTray.<field>.<value> key.
            field.GraphicOptions = allowed.Select(x => new TemplateSettingsGraphicOption(x,
                CadTexts["Template.Choice." + x],
                pattern && x != "none" ? NameplatePatternLibrary.Thumbnail(NameplatePatternLibrary.Load(x)) : null,
                "Design.DeskTray." + field.Parameter.Id + "." + x)).ToArray();
            field.RefreshResources();
        }
    }
}
