/*
 * Handles two bushing concerns in the CAD editor view model: lock blocks that stop a bushing edit,
 * and the JSON manifest that describes exported bushing outputs. ShowBushingLockBlockAsync stores
 * the block in _bshLockBlock and sets the status text. Depending on the trigger, it then opens
 * either the block dialog or the unlock dialog, and finally rebuilds the panel footer. The footer
 * button runs OpenBushingUnlockAsync, which queries the session again and calls back into
 * ShowBushingLockBlockAsync. UnlockBushingMemberFromHost asks the session to unlock and refreshes
 * the same shared state. BushingManifestFor builds a manifest from the document, and
 * BushingLastManifest reads a stored one back from the project extension.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Bushing;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// This code only clears the field, together with _bshFailure, after an unlock leaves no lock
    /// block while the edit is Invalid.
    /// </summary>
    private string? _bshBlocked;

    /// <summary>
    /// Does nothing when no bushing edit is active or the block belongs to another instance, and in
    /// every case returns an already completed task.
    /// </summary>
    internal Task ShowBushingLockBlockAsync(BushingLockBlock block, BushingLockTrigger trigger)
    {
        ArgumentNullException.ThrowIfNull(block);
        if (_bshEdit is not { } edit || block.InstanceId != edit.InstanceId) return Task.CompletedTask;

        _bshLockBlock = block;
        // For a member lock, the member name and number are wrapped in the lock status text; any
        // other block uses BushingLockMessageText.
        var detail = block.MemberLocked
            ? BshF("Design.Bushing.Lock.Status",
                BshF("Design.Bushing.Lock.Member", block.Name, block.Number))
            : BushingLockMessageText(block);
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(detail), true);
        if (_bshPanel is { } settings)
        {
            // The lambda returns the detail string formatted above, not a freshly formatted one.
            settings.SetLocalizedStatus(() => detail);
        }
        // Finish opens the block dialog and Footer opens the unlock dialog; any other trigger only
        // updates the status and footer.
        if (trigger == BushingLockTrigger.Finish)
        {
            OpenBushingLockBlockDialog(block);
        }
        else if (trigger == BushingLockTrigger.Footer)
        {
            OpenBushingUnlockDialog(block);
        }
        // Runs after _bshLockBlock is set, so the footer reads the new block instead of asking the
        // session.
        if (_bshPanel is { } s)
        {
            RefreshBushingFooter(s);
        }
        return Task.CompletedTask;
    }

    internal async Task OpenBushingUnlockAsync()
    {
        if (_bshEdit is not { } edit || _bshPanel is not { } vm) return;
        // Asks the session again instead of reusing _bshLockBlock, so a block that has since been
        // released is cleared and the footer is dropped.
        var block = _session.GetBushingLockBlock(edit.InstanceId);
        if (block is null || !block.MemberLocked)
        {
            _bshLockBlock = null;
            SetCadDisplayStatus(
                DesktopDisplayMessage.Raw(BshT("Design.Bushing.Unlock.None")));
            RefreshBushingFooter(vm);
            return;
        }
        await ShowBushingLockBlockAsync(block, BushingLockTrigger.Footer);
    }

    /// <summary>
    /// Returns the session's changed flag. Returns false when no edit is active or the session
    /// throws InvalidOperationException or ArgumentException; in that case the message becomes the
    /// status text.
    /// </summary>
    internal bool UnlockBushingMemberFromHost(Guid itemId)
    {
        if (_bshEdit is not { } edit) return false;
        CloseBushingLockDialogs();
        // Captured before unlocking so the member name is still available if the unlock removes
        // the block.
        var before = _session.GetBushingLockBlock(edit.InstanceId);
        bool changed;
        try
        {
            changed = _session.UnlockBushingMember(edit.InstanceId, itemId);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(BushingArgumentText(ex.Message)), true);
            return false;
        }
        // If _bshEdit no longer refers to the same edit after the session call, the result is
        // returned without touching the panel or status.
        if (edit != _bshEdit) return changed;
        var after = _session.GetBushingLockBlock(edit.InstanceId);
        _bshLockBlock = after;
        // When no block remains and the edit was left Invalid with _bshBlocked set, that state is
        // cleared, the edit is invalidated and the panel stops showing a build in progress.
        if (after is null && _bshBlocked is not null && edit.State == TemplateEditState.Invalid)
        {
            _bshBlocked = null;
            _bshFailure = null;
            edit.Invalidate();
            if (_bshPanel is { } cleared) cleared.IsBuilding = false;
        }
        // The name falls back from the old block, to the session item, to the first eight hex
        // digits of the id; for example an id starting 3f2a9c10-… gives "3f2a9c10".
        var name = before?.Name
            ?? _session.Items.FirstOrDefault(i => i.Id == itemId)?.Name
            ?? itemId.ToString("N")[..8];
        // Picks the UnlockedAll text when no block remains after the unlock, otherwise
        // UnlockedOne.
        var text = BshF(after is null ? "Design.Bushing.Lock.UnlockedAll" : "Design.Bushing.Lock.UnlockedOne",
            name, itemId.ToString("N")[..8]);
        SetCadDisplayStatus(DesktopDisplayMessage.Raw(text), true);
        if (_bshPanel is { } settings)
        {
            settings.SetLocalizedStatus(() => text);
            RefreshBushingFooter(settings);
        }
        // Runs last so eligibility and the panel see the block state set above.
        UpdateBushingEligibility();
        RefreshBushingPanel();
        return changed;
    }

    private void RefreshBushingFooter(TemplateSettingsViewModel vm)
    {
        // Only the current panel with an applied edit gets an unlock footer; any other case clears
        // the footer action.
        if (vm != _bshPanel || _bshEdit is not { IsApplied: true } edit)
        {
            vm.FooterAction = null;
            return;
        }
        // Prefers the cached block and falls back to querying the session.
        var block = _bshLockBlock ?? _session.GetBushingLockBlock(edit.InstanceId);
        if (block is null || !block.MemberLocked)
        {
            // Removes the footer only when it is the unlock action, so other footer actions are
            // left in place.
            if (vm.FooterAction?.AutomationId == "Design.Bushing.Unlock.Open")
                vm.FooterAction = null;
            return;
        }
        var missing = BshF("Design.Bushing.Lock.Member", block.Name, block.Number);
        var note = BshF("Design.Bushing.Unlock.FooterNote", missing);
        // Skips rebuilding when id, enabled state and note already match, so no new command is
        // created on each refresh.
        if (vm.FooterAction is { } existing
            && existing.AutomationId == "Design.Bushing.Unlock.Open"
            && existing.IsEnabled == block.Unlockable
            && existing.Note == note)
        {
            return;
        }
        // When the block is not unlockable the command is null and the NotUnlockable reason text
        // goes with the action.
        vm.FooterAction = new DeskPlateAction(
            BshT("Design.Bushing.Unlock.Open"),
            block.Unlockable ? new AsyncRelayCommand(OpenBushingUnlockAsync) : null,
            "Design.Bushing.Unlock.Open",
            tone: "soft",
            reason: BshT("Design.Bushing.Unlock.NotUnlockable"))
        {
            Note = note,
        };
    }

    private void EndBushingLockSession()
    {
        // Dialogs are closed before the record session is forgotten.
        CloseBushingLockDialogs();
        ForgetBushingRecordSession();
    }

    private void OpenBushingLockBlockDialog(BushingLockBlock block)
    {
        if (_bshEdit is not { } edit) return;
        // Each body line gets an automation id from its index; the third line, for example,
        // becomes "Design.Bushing.LockBlock.Body.2".
        var lines = BushingLockLines(block)
            .Select((line, i) => new BearingHousingDialogLine(
                line, false,
                "Design.Bushing.LockBlock.Body." + i.ToString(CultureInfo.InvariantCulture)))
            .ToList();
        // A block that cannot be unlocked gets an extra line, created with its flag set to true.
        if (!block.Unlockable)
        {
            lines.Add(new BearingHousingDialogLine(
                BshT("Design.Bushing.Unlock.NotUnlockable"),
                true,
                "Design.Bushing.LockBlock.Body.NotUnlockable"));
        }
        // The callbacks capture the edit that was active when the dialog opened, not whatever edit
        // is active when they run.
        BushingLockDialog.ShowBlock(
            BushingLockBlockTitle(block),
            lines,
            BshT("Design.Bushing.LockBlock.Close"),
            BshT("Design.Bushing.LockBlock.Unlock"),
            block.Unlockable,
            () => RequestBushingUnlockFromBlock(edit),
            () => BushingLockDialogClosed(edit, "Design.Bushing.LockBlock.Closed"));
    }

    private void OpenBushingUnlockDialog(BushingLockBlock block)
    {
        if (_bshEdit is not { } edit) return;
        // The second line uses the MemberContent text for an indirect lock and MemberLine
        // otherwise.
        var lines = new List<BearingHousingDialogLine>
        {
            new(BshT("Design.Bushing.Unlock.Body"), false, "Design.Bushing.Unlock.Body.Intro"),
            new(BshF(
                    block.IndirectLocked
                        ? "Design.Bushing.Unlock.MemberContent"
                        : "Design.Bushing.Unlock.MemberLine",
                    block.Name,
                    block.Number),
                true,
                "Design.Bushing.Unlock.Line.bushing"),
        };
        var actions = new List<DeskPlateAction>();
        // The member action has no command when the project is read-only or the lock is indirect.
        if (block.MemberLocked)
        {
            // Copied to a local so the command lambda captures this id.
            var itemId = block.ItemId;
            actions.Add(new DeskPlateAction(
                BshF("Design.Bushing.Unlock.Member", block.Name, block.Number),
                block.ProjectReadOnly || block.IndirectLocked
                    ? null
                    : new RelayCommand(() => UnlockBushingFromDialog(edit, itemId)),
                "Design.Bushing.Unlock.Member.bushing",
                tone: "soft",
                reason: BshT("Design.Bushing.Unlock.NotUnlockable")));
        }
        BushingLockDialog.ShowUnlock(
            BshT("Design.Bushing.Unlock.Title"),
            lines,
            actions,
            BshT("Design.Bushing.Unlock.Cancel"),
            () => BushingLockDialogClosed(edit, "Design.Bushing.Unlock.Cancelled"));
    }

    /// <summary>
    /// With no dialog host this does nothing.
    /// </summary>
    private void CloseBushingLockDialogs() => _bshLockDialog?.CloseAll();

    internal JsonObject? BushingLastManifest()
    {
        // Needs an object under BushingOutputsKey with an object-valued "manifest". That property
        // is parsed again from its raw text into a mutable JsonObject before expansion; anything
        // else returns null.
        if (_session.GetProjectExtension(BushingOutputsKey) is
                { ValueKind: System.Text.Json.JsonValueKind.Object } outputs
            && outputs.TryGetProperty("manifest", out var stored)
            && stored.ValueKind == System.Text.Json.JsonValueKind.Object
            && JsonNode.Parse(stored.GetRawText()) is JsonObject array)
        {
            return BushingExpandManifest(array);
        }
        return null;
    }

    private JsonObject? BushingManifestFor(
        CadDocument document, IReadOnlyList<Guid> ids, CadOutputIntent intent,
        IReadOnlyCollection<Guid> recommendedItems, BushingDeviceVolume device,
        string? exportPath, DateTimeOffset at)
    {
        // Per-item file names; an item with no name falls back to the localized Slice text further
        // down.
        var fileNames = BushingOutputFileNames(intent, exportPath);
        var instances = new JsonArray();
        var anyRecommended = false;
        // Only bushing template instances are considered, and each one contributes only its first
        // output whose item id is in ids.
        foreach (var located in CadDesignSession.LocatePartSets(document)
                     .Where(l => l.Instance.TemplateId == "engineering-parts.bushing"))
        {
            var instance = located.Instance;
            var mine = instance.Outputs.FirstOrDefault(o => ids.Contains(o.ItemId));
            if (mine is null) continue;
            // A saved model is preferred; otherwise the instance is evaluated fresh with Store off
            // and no cancellation.
            var evaluation = BushingSavedModel(instance)
                ?? BushingEvaluator.Evaluate(
                    BushingInputsFor(instance.Parameters, null, null) with { Store = false },
                    CancellationToken.None);
            // An instance is skipped if it is not drawable, has no envelope size, or (below) has
            // no output context with an Ok product.
            if (!evaluation.Drawable || evaluation.EnvelopeSize is null) continue;
            var isRecommended = recommendedItems.Contains(mine.ItemId);
            var context = BushingOutputContextFor(instance, isRecommended, device, document);
            if (context?.Product is not { Ok: true }) continue;
            // Set only for instances that reach the manifest, so a skipped recommended item does
            // not switch the pose to "rec".
            anyRecommended |= isRecommended;
            // An empty signature is recorded as null.
            var record = new BushingRecordFacts(
                evaluation.Signature.Length > 0 ? evaluation.Signature : null, evaluation.Ok);
            var verdict = evaluation.ReadbackVerdict;
            // Empty string unless both a verdict and readback data exist.
            var read = verdict is not null && evaluation.Readback is { } readback ? BushingOutputContext.ReadbackLine(verdict, readback.Source) : "";
            // A missing output revision is written as 1.
            var file = BushingOutputContext.ManifestFile(
                evaluation.Spec,
                context,
                evaluation.EnvelopeSize,
                instance.SuiteName,
                instance.ResultVersion,
                mine.Revision ?? 1,
                instance.GeneratorVersion,
                evaluation.Status.ProjectLine,
                record,
                read,
                instance.InstanceId.ToString("N"));
            var manifestBom = BushingBomOf(instance, evaluation, context);
            var manifestCondition = file.OutputCondition;
            // Each instance object carries a "files" array with exactly one entry, the output
            // found above.
            var instanceObject = new JsonObject
            {
                ["instance"] = instance.InstanceId.ToString("N"),
                ["name"] = instance.SuiteName,
                ["template"] = file.Template,
                ["product"] = file.Product,
                ["sizePolicy"] = file.SizePolicy,
                ["cond"] = new JsonObject
                {
                    ["targetDevice"] = manifestCondition.TargetDevice,
                    ["procDevice"] = manifestCondition.ProcessDevice,
                    ["procDeviceSource"] = manifestCondition.ProcessDeviceSource,
                    ["projectProcDevice"] = manifestCondition.ProjectProcessDevice,
                    ["material"] = manifestCondition.Material,
                    ["layerHeight"] = manifestCondition.LayerHeight,
                    ["direction"] = manifestCondition.Direction,
                    ["compared"] = manifestCondition.Compared,
                    ["note"] = manifestCondition.Note,
                },
                ["outputFitFp"] = file.OutputFitFp,
                ["outputFitFpNote"] = file.OutputFitFpNote,
                ["outputJ01"] = file.OutputJ01,
                ["fitFp"] = file.FitFp,
                ["j01"] = file.J01,
                ["status"] = file.Status,
                ["records"] = file.Records,
                ["bom"] = new JsonObject
                {
                    ["printMembers"] = new JsonArray(manifestBom.PrintedMembers.Select(x => (JsonNode)x).ToArray()),
                    ["purchased"] = new JsonArray(manifestBom.PurchasedText.Select(x => (JsonNode)x).ToArray()),
                    ["references"] = new JsonArray(manifestBom.ReferenceText.Select(x => (JsonNode)x).ToArray()),
                    ["product"] = manifestBom.Product,
                    ["installPlan"] = manifestBom.InstallPlan,
                    ["installResult"] = manifestBom.InstallResult,
                    ["limits"] = new JsonArray(manifestBom.Limits.Select(x => (JsonNode)x).ToArray()),
                },
                ["files"] = new JsonArray(new JsonObject
                {
                    ["item"] = mine.ItemId.ToString("N"),
                    ["role"] = file.Role,
                    ["member"] = file.Member,
                    ["instanceVer"] = file.InstanceVersion,
                    ["memberVer"] = file.MemberVersion,
                    ["memberGeometrySig"] = file.MemberGeometrySig,
                    ["geometry"] = file.Geometry,
                    ["outputPose"] = file.OutputPose,
                    ["outputPoseId"] = file.OutputPoseId,
                    ["outputMatrix"] = new JsonArray(file.OutputMatrix.Select(x => (JsonNode)new JsonArray(x.Select(y => (JsonNode)y).ToArray())).ToArray()),
                    ["outputDirection"] = file.OutputDirection,
                    ["outputEnvelope"] = file.OutputEnvelope,
                    ["outputProduct"] = file.OutputProduct,
                    ["device"] = file.Device,
                    ["targetManufacturing"] = file.TargetManufacturing,
                    ["outputPoseFp"] = file.OutputPoseFp,
                    ["poseFp"] = file.PoseFp,
                    ["readback"] = file.Readback,
                    ["file"] = fileNames.GetValueOrDefault(mine.ItemId) ?? BshT("Design.Bushing.Manifest.File.Slice"),
                }),
            };
            instances.Add(instanceObject);
        }
        // Returns null when no instance qualified, even if other output choices exist.
        if (instances.Count == 0) return null;
        var notExported = new JsonArray();
        // Every output choice not in ids is listed, with its document item name or, failing that,
        // the first eight hex digits of its id.
        foreach (var choice in _cadOutputChoices.Where(c => !ids.Contains(c.Id)))
        {
            notExported.Add(new JsonObject
            {
                ["item"] = choice.Id.ToString("N"),
                ["name"] = document.Items?.FirstOrDefault(i => i.Id == choice.Id)?.Name ?? choice.Id.ToString("N")[..8],
            });
        }
        // "t" is UTC to the second with no zone suffix. "fmt" is "stl" unless the intent is 3mf
        // export or slicing. "layout" is "3mf" for 3mf export, otherwise "separate" only when the
        // prepared mode key is "separate", and "merged" in every other case.
        var root = new JsonObject
        {
            ["v"] = 1,
            ["t"] = at.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
            ["fmt"] = intent == CadOutputIntent.Export3mf ? "3mf" : intent == CadOutputIntent.SendToSlice ? "slice" : "stl",
            ["pose"] = anyRecommended ? "rec" : "edit",
            ["layout"] = intent == CadOutputIntent.Export3mf ? "3mf" : _cadOutputPreparedModeKey == "separate" ? "separate" : "merged",
            ["device"] = device.Name,
            ["notExported"] = notExported,
            ["instances"] = instances,
        };
        return root;
    }
}
