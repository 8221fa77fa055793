/*
 * Rebuilds the desk tray from the panel values and resolves the fonts for its text slots, keeping
 * a result only when the edit session accepts its build ticket. RebuildDeskTrayAsync takes one
 * snapshot of the session, values and panel, drops font requests for slots whose font changed,
 * starts a ticket from a fingerprint of the values, loads the text and pattern art, prepares the
 * candidate document and creates the instance. On acceptance it stores the result, candidate,
 * ticket, version and accepted values in shared fields, refills the outline cache and refreshes
 * the panel and preview. Failures are handed back to the session with the same ticket and then
 * shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brinelor.Desktop.App.ViewModels;

// Another version of the desk tray's font resolution and rebuild, written against a template API no part has
// (_trayTemplates.Create, DesktopTemplateFontService.Resolve, TemplateSettingsViewModel.Suite/Parameters()/SetValues,
// TryAcceptFailure, explicit-regeneration recovery). The built forms: ResolveTrayFontAsync (CadEditorViewModel.TubeCapRebuild.cs)
// and RebuildDeskTrayAsync (CadEditorViewModel.Templates.DeskTrayRebuild.cs). Left out.
public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// Returns null when the font slot is empty. A key that differs from the existing instance's
    /// key is resolved asynchronously with the slot's text. An unchanged key is resolved directly
    /// by _nameplateFonts.
    /// </summary>
    private async Task<DesktopTemplateFontFace?> ResolveDeskTrayFontAsync(
        CadPartSetTemplateInstance? existing,
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string textSlot,
        string fontSlot,
        CancellationToken token)
    {
        string? key = DeskTrayParameterResolver.T(values, fontSlot);
        string? preferredName = null;
        if (key is null)
            return null;
        if (key != DeskTrayParameterResolver.T(existing?.Parameters, fontSlot))
            return await ResolveNameplateFontAsync(key, DeskTrayParameterResolver.T(values, textSlot), token);
        // On Windows only, when the existing outline for this text slot was built with the same
        // key, its display name is preferred, so the face chosen before stays chosen.
        if (existing is not null &&
            existing.TextOutlines.TryGetValue(textSlot, out var outline) &&
            outline.Font.Key == key &&
            OperatingSystem.IsWindows())
            preferredName = outline.Font.DisplayName;
        return _nameplateFonts.Resolve(key, preferredName);
    }

    private async Task RebuildDeskTrayAsync()
    {
        // The session, values and panel are read once, and the later awaits work on this snapshot;
        // if any of them is null, nothing is built.
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _trayEdit;
        Dictionary<string, TemplateParameterValue>? shown = edit is null
            ? null
            : DeskTrayValues();
        TemplateSettingsViewModel? vm = edit is null ? null : _trayPanel;
        if (edit is null || shown is null || vm is null)
            return;
        // _trayBefore holds the values of the last accepted result (set below), so a font request
        // is dropped only for a slot whose font changed since then.
        foreach (string slot in new[] { "flFont", "frFont" })
        {
            if (DeskTrayParameterResolver.T(shown, slot) !=
                    DeskTrayParameterResolver.T(_trayBefore, slot))
                _trayFontRequests.Remove(slot);
        }
        // Without _trayDelay the build runs with CancellationToken.None and cannot be cancelled.
        CancellationToken token = _trayDelay?.Token ?? CancellationToken.None;
        // The ticket goes to TryAccept or TryAcceptFailure, so the session can match each outcome
        // to this build.
        TemplateBuildTicket ticket = edit.BeginBuild(DeskTrayFingerprint(shown)).Ticket;
        try
        {
            (Dictionary<string, TemplateTextOutline> texts, Dictionary<string, TemplateVectorRegion> patterns) =
                await LoadDeskTrayArtAsync(shown, token);
            (CadDocument source, CadDocument candidate) =
                await PrepareDeskTrayCandidateAsync(
                    edit.Committed ?? new CadPartSetTemplateInstance(),
                    token);
            // The item id is the last accepted output's id, or the session's instance id before
            // any result exists; the base is edit.Committed or a new empty instance.
            CadPartSetTemplateInstance result = _trayTemplates.Create(candidate, shown, _trayReferences, ticket.Request,
                _trayItemId ?? edit.InstanceId, source.AddingSurface, texts, patterns, null);
            // The front support note is set when the committed instance and the shown values
            // differ in that length, and cleared otherwise.
            if (DeskTrayParameterResolver.HasFrontSupportLengthChange(
                    edit.Committed,
                    shown))
                vm.NotifyDraft(
                    DeskTrayParameterResolver.FrontSupportLengthSlot,
                    false,
                    "DeskTray.Host.FrontSupportLengthChanged",
                    null);
            else
                vm.NotifyDraft(DeskTrayParameterResolver.FrontSupportLengthSlot, false, null, null);
            // When recovery returns true, this build stops before acceptance.
            if (await RecoverExplicitRegenerationDefaultsAsync(edit, vm, result, token))
                return;
            // A rejected ticket leaves every stored field as it was.
            if (!edit.TryAccept(ticket, result, vm.IsValid))
                return;
            _trayResult = result;
            _trayCandidate = candidate;
            _trayTicket = ticket;
            _trayResultVersion = result.ResultVersion;
            _trayBefore = DeskTrayValues(result.Parameters);
            // The cache is rebuilt only from this result's outlines, keyed by font and text.
            _trayOutlineCache.Clear();
            foreach (TemplateTextOutline outline in result.TextOutlines.Values)
                _trayOutlineCache[(outline.Font, outline.Text)] = outline;
            _trayItemId = result.Outputs[0].ItemId;
            _trayFailure = null;
            // When the design name changes, the panel parameters are written back before the panel
            // values are refreshed.
            if (vm.RefreshDesignName())
                SetDeskTrayValues(_trayPanel?.Parameters(), false, false);
            vm.ClearGenerationIssues();
            SuiteCardSettings? settings = _trayPanel?.Suite.Settings;
            if (settings is not null)
                ApplySuiteSettingsToCard(result, _trayPanel!.Suite, settings);
            vm.SetValues(_trayPanel!.Parameters());
            // An edited result asks for reanchoring; otherwise it reports Generated, with the
            // result version.
            vm.SetStatusResource(result.IsEdited
                ? "Template.Host.ReanchorNeeded"
                : "Template.Host.Generated", result.ResultVersion);
            // The preview is reanchored last, after the panel state is updated.
            await ReanchorDeskTrayPreviewAsync(edit);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (InvalidOperationException e) { edit.TryAcceptFailure(ticket); ShowDeskTrayFailure(e); }
        catch (InvalidDataException e) { edit.TryAcceptFailure(ticket); ShowDeskTrayFailure(e); }
        catch (TemplateHostFailureException e)
        {
            // Only these three exception types are reported as failures; a cancellation is
            // swallowed only when this build's own token was cancelled.
            edit.TryAcceptFailure(ticket);
            ShowDeskTrayFailure(e, e.CorrectionAction);
        }
    }
}
