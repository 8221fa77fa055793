/*
 * Opens the lidded-box template editor for a new part set or for an existing instance, and wires
 * up its settings panel. It stops early if the instance is blocked, refocuses an editor already
 * open on the same instance, asks the active template to close, and leaves assembly mode. It then
 * fills the shared _lid* fields from the instance or from defaults and builds a
 * TemplateSettingsViewModel whose commands and events call back into the lidded-box handlers.
 * After each await it checks that the panel is still TemplateSettings, so a newer editor replaces
 * this one. An existing instance is restored as already committed, and a new one is built at once.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia.Platform.Storage;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using ClipperType = Clipper2Lib.Clipper64;
using ClipperPath64 = Clipper2Lib.Path64;
using ClipperPoint64 = Clipper2Lib.Point64;
using ClipperPathD = Clipper2Lib.PathD;
using ClipperPointD = Clipper2Lib.PointD;
using ClipperFillRule = Clipper2Lib.FillRule;
using ClipperClipType = Clipper2Lib.ClipType;
using ClipperOffset = Clipper2Lib.ClipperOffset;
using ClipperJoinType = Clipper2Lib.JoinType;
using ClipperEndType = Clipper2Lib.EndType;
using ClipperNative = Clipper2Lib.Clipper;
using ClipperPolyTree64 = Clipper2Lib.PolyTree64;
using ClipperPolyTreeD = Clipper2Lib.PolyTreeD;
using ClipperPolyPathD = Clipper2Lib.PolyPathD;
using System.Security.Cryptography;
using Telrabex.SharpEngine.Common;
using Telrabex.SharpEngine.Core;
using Telrabex.SharpEngine.Materials;
using Telrabex.SharpEngine.Meshes;
using Telrabex.SharpEngine.Transformations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Jobs;
using TorviNia.Core.Geometry;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Importing;
namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Only a role of "lid" focuses the lid; anything else, including null, focuses the body. The
    /// token is used only for loading the font catalog and resolving fonts.
    /// </summary>
    private async Task StartLiddedBoxCoreAsync(
        Dictionary<string, TemplateParameterValue>? initial,
        CadPartSetTemplateInstance? existing,
        string? role,
        CancellationToken token)
    {
        // Only a block reason containing this marker text stops the editor here; other block
        // reasons let it open.
        if (existing is not null && _session.GetPartSetBlockReason(existing.InstanceId) is { } reason
            && reason.Contains("只读", StringComparison.Ordinal))
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(PartSetBlockText(reason, "B-LOCKED-MEMBER")));
            return;
        }

        // Reopening the instance already being edited keeps the current draft and only moves
        // focus. A new box never matches, because a null Guid? is not equal to any Guid.
        if (_lidEdit is not null && _lidPanel is not null && existing?.InstanceId == _lidEdit.InstanceId)
        {
            FocusLiddedBoxRole(role, true);
            return;
        }

        // The active template may refuse to close; no lidded-box state has been changed yet at
        // that point.
        if (!await LeaveActiveTemplateAsync(CadTexts[existing is null
            ? "Template.Host.Target.NewLiddedBox"
            : "Template.Host.Target.EditLiddedBox"]))
        {
            return;
        }

        // The editor leaves assembly mode by selecting the second mode option. If the mode is
        // still assembly after the assignment, the change did not take effect and this start is
        // abandoned.
        if (IsAssemblyEditor)
        {
            if (!CanSwitchEditorMode)
            {
                SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                    "Template.Host.AssemblyBusy",
                    CadTexts["Template.Title.LiddedBox"]));
                return;
            }

            SelectedEditorMode = EditorModeOptions[1];
            if (IsAssemblyEditor)
            {
                return;
            }
        }

        // Parameters come from an ordinal-keyed copy of the existing instance's values, else from
        // the caller's initial values, else from the named preset.
        var settings = existing?.Parameters.ToDictionary(
            p => p.Key,
            p => p.Value,
            StringComparer.Ordinal)
            ?? initial
            ?? LiddedBoxTemplateDefinition.CreatePreset("F08-A");
        // A reference kind remembered for this instance replaces any refKind in its saved
        // parameters.
        if (existing is not null && _lidReferences.TryGetValue(existing.InstanceId, out var refKind))
        {
            settings["refKind"] = new TemplateEnumValue(refKind);
        }
        // These clears stop notes and failures from an earlier session from appearing in the new
        // panel.
        _lidBlocked = null;
        _lidNote = null;
        _lidFailure = null;
        _lidMembersNote = null;
        _lidOutlineCache.Clear();
        _lidSavedOutlines = existing?.TextOutlines
            ?? new Dictionary<string, TemplateTextOutline>();
        _lidSavedPatterns = existing?.Patterns
            ?? new Dictionary<string, TemplateVectorRegion>();
        // Pattern sources get their own ordinal copy, while saved outlines and patterns are taken
        // from the instance as they are.
        _lidPatternSources = existing?.PatternSources
            ?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
        _lidName = existing?.SuiteName ??
            _session.NextPartSetName(CadTexts["Template.DefaultName.LiddedBox"]);
        _lidOrigin = existing?.Origin ?? _session.PlatformOrigin;
        // A new box starts at result version 1.
        _lidResultVersion = existing?.ResultVersion ?? 1;
        _lidItemIds.Clear();
        _lidMemberNames.Clear();
        // Keeping the output item ids and names lets later applies target the same members.
        foreach (var output in existing?.Outputs ?? [])
        {
            _lidItemIds[output.Role] = output.ItemId;
            _lidMemberNames[output.Role] = output.Name;
        }

        // Any role without an entry gets a fresh Guid and a name made of the box name, " · ", and
        // the role's display name.
        foreach (var item in LiddedBoxTemplateDefinition.Roles)
        {
            if (!_lidItemIds.ContainsKey(item))
            {
                _lidItemIds[item] = Guid.NewGuid();
            }
            if (!_lidMemberNames.ContainsKey(item))
            {
                _lidMemberNames[item] = _lidName + " · " + LiddedBoxRoleName(item);
            }
        }

        _lidFocusRole = role == "lid" ? "lid" : "body";
        _lidRegion = null;
        _lidTarget = "top";
        // Region and target are restored only for this exact instance and result version.
        // Otherwise the region stays null and the target stays "top".
        if (existing is not null
            && _lidContexts.TryGetValue((existing.InstanceId, existing.ResultVersion), out var context))
        {
            _lidRegion = context.Item1;
            _lidTarget = context.Item2;
        }
        KeepLiddedBoxContext(settings);
        // Snapshot of the settings taken after KeepLiddedBoxContext has adjusted them.
        _lidPriorInput = settings.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

        var settingsRole = Brinelor.Desktop.App.Services.LiddedBoxSettingsPresentation.DefaultTab(_lidFocusRole);
        _lidLastFieldGroup = LiddedBoxTabGroup(settingsRole);
        // The pre-increment gives each session a higher generation number. The session keeps the
        // instance id for edits and uses a new Guid for new boxes.
        _lidEdit = new TemplateEditSession<CadPartSetTemplateInstance>(
            _session.Document.ProjectId,
            ++_lidGeneration,
            existing?.InstanceId ?? Guid.NewGuid());
        if (existing is null)
        {
            _session.RegisterAutomaticTemplateName(
                _lidEdit.InstanceId, _lidName, CadTexts["Template.DefaultName.LiddedBox"]);
        }
        _lidObservedDocument = _session.Document;
        _lidResult = existing;
        ResetLiddedBoxView();
        var panel = new TemplateSettingsViewModel(
            LiddedBoxTemplateDefinition.Definition,
            Brinelor.Desktop.App.Services.LiddedBoxSettingsPresentation.Definition,
            settings,
            values => LiddedBoxParameterResolver.Resolve(
                values,
                _lidTarget))
        {
            Title = CadTexts["Template.Title.LiddedBox"],
            IsApplied = existing is not null,
            ShowsIssueSummary = false
        };
        panel.ArgumentFallback = LiddedBoxArgument;
        panel.RebuildCommand = new AsyncRelayCommand(
            () => RebuildLiddedBoxAsync());
        panel.ApplyCommand = new RelayCommand(ApplyLiddedBox);
        panel.CloseCommand = new RelayCommand(RequestCloseActiveTemplate);
        panel.DiscardDraftCommand = new RelayCommand(DiscardLiddedBoxDraft);
        panel.CancelCommand = new RelayCommand(CloseLiddedBox);
        panel.ApplyAndCloseCommand = new AsyncRelayCommand(FinishLiddedBoxAsync);
        // Continue-editing counts a new finish request and hides the discard-draft option on
        // whichever panel is current.
        panel.ContinueEditingCommand = new RelayCommand(() =>
        {
            _lidFinishRequest++;
            if (_lidPanel is { } current)
            {
                current.ShowDiscardDraft = false;
            }
        });
        panel.DuplicateCommand = new AsyncRelayCommand(DuplicateLiddedBoxAsync);
        panel.CorrectCommand = new RelayCommand<string>(CorrectLiddedBox);
        TemplateSettings = panel;
        _lidPanel = panel;
        // When no template edit is active, output is allowed.
        _session.TemplateOutputEligibility = () => ActiveTemplateEdit?.CanOutput ?? true;
        FillLiddedBoxChoices(panel);
        panel.FieldChanged += LiddedBoxFieldChanged;
        panel.DraftChanged += LiddedBoxDraftChanged;
        panel.EditEnded += LiddedBoxEditEnded;
        panel.PropertyChanged += LiddedBoxPanelPropertyChanged;
        // Each target's font field gets the loaded catalog and a selection handler.
        var catalog = await _nameplateFonts.GetCatalogAsync(token);
        foreach (var item in LiddedBoxTemplateDefinition.Targets)
        {
            var field = panel.Fields[LiddedBoxTemplateDefinition.TextId(item, "font")];
            field.FontSelected += LiddedBoxFontSelected;
            field.FontCatalog = catalog;
        }

        // A template started during the await replaced this panel, so this start is dropped.
        if (!ReferenceEquals(TemplateSettings, panel))
        {
            return;
        }
        // Font resolution can also be overtaken by another template, hence the second check.
        await ResolveLiddedBoxFontsAsync(existing, settings, token);
        if (!ReferenceEquals(TemplateSettings, panel))
        {
            return;
        }
        RefreshLiddedBoxFontFields(panel);
        SelectLiddedBoxTab(settingsRole);
        OnPropertyChanged(nameof(IsLiddedBoxOpen));
        // The stored instance is accepted as the result of a build keyed by its own fingerprint
        // and then marked committed, so the editor opens clean without rebuilding. The status
        // shows a missing-font notice if there is one, else the restored message with name and
        // version.
        if (existing is not null)
        {
            var (ticket, _) = _lidEdit.BeginBuild(existing.InputFingerprint);
            _lidEdit.TryAccept(ticket, existing, true,
                new(LiddedBoxFontsAvailable(existing), true));
            _lidEdit.ConfirmCommitted(existing);
            if (LiddedBoxMissingFontStatus(existing) is { } text)
            {
                panel.SetLocalizedStatus(text);
            }
            else
            {
                panel.SetStatusResource("Template.Host.Restored", existing.SuiteName, existing.ResultVersion);
            }

            RefreshLiddedBoxPanel();
            UpdateLiddedBoxEligibility();
        }
        else
        {
            // A new box is built immediately so the panel has a result to show.
            await RebuildLiddedBoxAsync();
        }
        // The viewport dimensions are refreshed on both paths once the result or the build is in
        // place.
        RefreshViewportDimensions();
    }
}
