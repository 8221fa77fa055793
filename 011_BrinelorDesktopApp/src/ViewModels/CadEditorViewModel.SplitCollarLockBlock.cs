/*
 * Tracks split-collar lock blocks for the active template edit: it reports which locked members
 * stop the edit, opens the matching dialog, keeps the settings panel's unlock footer action in
 * step, and unlocks single members through the session. Lock blocks are recomputed from the
 * session using the print members resolved from the current split-collar values, and the latest
 * block is cached in _sclLockBlock for the footer. An unlock that leaves no block can clear the
 * stored block state and invalidate an Invalid edit. It also reads the last stored output manifest
 * back from the project extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using TorviNia.Core.Geometry;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.AiClient;
using TorviNia.Importing;
using SkiaSharp;
using CadModels = TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// A non-null value is one of the conditions for the reset at the end of an unlock; it is
    /// cleared together with _sclFailure there.
    /// </summary>
    private string? _sclBlocked;

    /// <summary>
    /// Member selector and the edit it was opened for; EndSplitCollarLockSession drops both.
    /// </summary>
    private DeskPlateSelector? _sclMemberSelector;
    private TemplateEditSession<CadPartSetTemplateInstance>? _sclMemberSelectorEdit;

    /// <summary>
    /// Blocks for any instance other than the active edit are ignored, so a late report changes
    /// nothing. Finish opens the block dialog and Footer opens the unlock dialog; any other trigger
    /// only updates status and footer. Runs synchronously and returns an already completed task.
    /// </summary>
    internal Task ShowSplitCollarLockBlockAsync(SplitCollarLockBlock block, SplitCollarLockTrigger trigger)
    {
        ArgumentNullException.ThrowIfNull(block);
        var edit = _sclEdit;
        if (edit is null || block.InstanceId != edit.InstanceId)
            return Task.CompletedTask;

        _sclLockBlock = block;
        string names = string.Join(
            SclT("Design.SplitCollar.Arg.ListSeparator"),
            block.Members.Select(m => SclF("Design.SplitCollar.Lock.Member", SplitCollarRoleName(m.Role), m.Number)));
        // With no members listed, the block's own message text is shown instead.
        string message = block.Members.Count > 0
            ? SclF("Design.SplitCollar.Lock.Status", names)
            : SplitCollarLockMessageText(block);
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(message), true);
        if (_sclPanel is { } vm)
            vm.SetLocalizedStatus(() => message);

        if (trigger == SplitCollarLockTrigger.Finish)
            OpenSplitCollarLockBlockDialog(block);
        else if (trigger == SplitCollarLockTrigger.Footer)
            OpenSplitCollarUnlockDialog(block);

        if (_sclPanel is { } current)
            RefreshSplitCollarFooter(current);
        return Task.CompletedTask;
    }

    internal bool UnlockSplitCollarMemberFromHost(Guid itemId)
    {
        var edit = _sclEdit;
        if (edit is null) return false;

        CloseSplitCollarLockDialogs();
        // Read before unlocking so the removed member's role can still name it in the message
        // afterwards.
        var beforeBlock = _session.GetSplitCollarLockBlock(
            edit.InstanceId,
            SplitCollarParameterResolver.PrintMembers(SplitCollarValues()));
        var removed = beforeBlock?.Members.FirstOrDefault(m => m.ItemId == itemId);
        bool unlocked;
        // Only InvalidOperationException and ArgumentException are turned into a status message;
        // any other exception propagates.
        try { unlocked = _session.UnlockSplitCollarMember(edit.InstanceId, itemId); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(SplitCollarArgumentText(ex.Message)), true);
            return false;
        }
        // If the active edit changed during the unlock, the state of the new edit is left alone.
        if (!ReferenceEquals(edit, _sclEdit)) return unlocked;
        var block = _session.GetSplitCollarLockBlock(
            edit.InstanceId,
            SplitCollarParameterResolver.PrintMembers(SplitCollarValues()));
        // An empty block counts as no block unless the project is read-only, which keeps blocking
        // with no members.
        if (block is { Members.Count: 0 } && !block.ProjectReadOnly)
            block = null;
        _sclLockBlock = block;
        // Once nothing blocks an Invalid edit, the stored block and failure are cleared and the
        // edit is invalidated so it can be rebuilt.
        if (block is null && _sclBlocked is not null && edit.State == TemplateEditState.Invalid)
        {
            _sclBlocked = null;
            _sclFailure = null;
            edit.Invalidate();
            if (_sclPanel is { } panel) panel.IsBuilding = false;
        }
        // Name falls back from the removed member's role, to the session item's name, to a short
        // id.
        string itemName = removed is null
            ? _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name
                ?? SplitCollarParameterResolver.ShortId(itemId)
            : SplitCollarRoleName(removed.Role);
        string message = SclF(
            block is null ? "Design.SplitCollar.Lock.UnlockedAll" : "Design.SplitCollar.Lock.UnlockedOne",
            itemName,
            SplitCollarParameterResolver.ShortId(itemId));
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(message), true);
        if (_sclPanel is { } vm)
        {
            vm.SetLocalizedStatus(() => message);
            RefreshSplitCollarFooter(vm);
        }
        UpdateSplitCollarEligibility();
        RefreshSplitCollarPanel();
        return unlocked;
    }

    private void RefreshSplitCollarFooter(TemplateSettingsViewModel vm)
    {
        // The footer action is removed when vm is not the current panel or the edit is not
        // applied.
        if (!ReferenceEquals(vm, _sclPanel) || _sclEdit is not { IsApplied: true })
        {
            vm.FooterAction = null;
            return;
        }
        var edit = _sclEdit;
        // The cached block is used first; the session is queried only when nothing is cached.
        var block = _sclLockBlock ?? _session.GetSplitCollarLockBlock(
            edit.InstanceId,
            SplitCollarParameterResolver.PrintMembers(SplitCollarValues()));
        if (block is null || block.Members.Count == 0)
        {
            // Only the unlock action is removed, so any other footer action stays.
            if (vm.FooterAction?.AutomationId == "Design.SplitCollar.Unlock.Open")
                vm.FooterAction = null;
            return;
        }
        string tooltip = SclF(
            "Design.SplitCollar.Unlock.FooterNote",
            string.Join(
                SclT("Design.SplitCollar.Arg.ListSeparator"),
                block.Members.Select(m => SclF(
                    "Design.SplitCollar.Lock.Member",
                    SplitCollarRoleName(m.Role),
                    m.Number))));
        var current = vm.FooterAction;
        // When id, enabled state and note already match, the existing action is kept, so
        // FooterAction is not reassigned on every refresh.
        if (current is not null
            && current.AutomationId == "Design.SplitCollar.Unlock.Open"
            && current.IsEnabled == block.Unlockable
            && current.Note == tooltip)
            return;
        // A block that is not unlockable gets no command.
        vm.FooterAction = new DeskPlateAction(
            SclT("Design.SplitCollar.Unlock.Open"),
            block.Unlockable
                ? new AsyncRelayCommand(OpenSplitCollarUnlockAsync)
                : null,
            "Design.SplitCollar.Unlock.Open",
            "soft",
            SclT("Design.SplitCollar.Unlock.NotUnlockable"))
        {
            Note = tooltip,
        };
    }

    internal async Task OpenSplitCollarUnlockAsync()
    {
        var edit = _sclEdit;
        if (edit is null || _sclPanel is not { } vm) return;
        // Reads a fresh block instead of the cache; an empty result clears the cache and reports
        // that nothing is locked.
        var block = _session.GetSplitCollarLockBlock(
            edit.InstanceId,
            SplitCollarParameterResolver.PrintMembers(SplitCollarValues()));
        if (block is null || block.Members.Count == 0)
        {
            _sclLockBlock = null;
            SetCadDisplayStatus(
                DesktopDisplayMessage.Raw(SclT("Design.SplitCollar.Unlock.None")),
                true);
            RefreshSplitCollarFooter(vm);
            return;
        }
        await ShowSplitCollarLockBlockAsync(block, SplitCollarLockTrigger.Footer);
    }

    /// <summary>
    /// Dialogs are closed before the record session is forgotten and the selector references are
    /// dropped.
    /// </summary>
    private void EndSplitCollarLockSession()
    {
        CloseSplitCollarLockDialogs();
        ForgetSplitCollarRecordSession();
        _sclMemberSelector = null;
        _sclMemberSelectorEdit = null;
    }

    internal JsonObject? SplitCollarLastManifest()
    {
        // Null unless the extension is a JSON object with an object-valued "manifest" property.
        var raw = _session.GetProjectExtension(SplitCollarOutputsKey);
        if (raw is not { ValueKind: JsonValueKind.Object }
            || !raw.Value.TryGetProperty("manifest", out var manifest)
            || manifest.ValueKind != JsonValueKind.Object)
            return null;
        // Re-parsed from raw text into a mutable JsonObject before expansion.
        if (JsonNode.Parse(manifest.GetRawText()) is not JsonObject obj)
            return null;
        return SplitCollarExpandManifest(obj);
    }

    /// <summary>
    /// Each string becomes its own JsonValue node in a new array.
    /// </summary>
    private static JsonArray SclArray(IEnumerable<string> values)
        => [.. values.Select(v => (JsonNode)JsonValue.Create(v)!)];

    private static JsonArray SclNumbers(IEnumerable<double> values)
        => [.. values.Select(v => (JsonNode)JsonValue.Create(v)!)];
}
