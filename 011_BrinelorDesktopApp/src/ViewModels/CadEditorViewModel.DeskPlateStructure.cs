using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Views;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Slicing;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;
using TorviNia.Core.Templates;
using TorviNia.Geometry;
using TorviNia.Geometry.Templates.DeskPlate;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    // True during the session's own Document change, which must not
    // synchronize the panel it source-selects from.
    private bool _deskCommitting;
    // True while a confirmation is awaited; confirmations are serialized.
    private bool _deskConfirming;
    // The role whose body item was selected.
    private string? _deskFocusRole;

    private void SynchronizeDeskPlateSession()
    {
        RefreshDeskPlateItemCard();
        if (_deskCommitting ||
            _deskEdit is not { } edit ||
            _deskPanel is null)
        {
            return;
        }

        var document = _session.Document;
        // A document of another project ends the session.
        if (document.ProjectId != edit.ProjectId)
        {
            CloseDeskPlate();
            return;
        }

        // The same document instance was already handled, so a repeated change notification does
        // nothing.
        if (ReferenceEquals(document, _deskObservedDocument))
        {
            return;
        }

        var oldDocument = _deskObservedDocument;
        _deskObservedDocument = document;
        // The observed document is recorded before this check. A new document that shares its
        // object, procedural and item collections with the previous one only changed other state,
        // so the session is not reloaded.
        if (oldDocument is not null &&
            ReferenceEquals(oldDocument.Objects, document.Objects) &&
            ReferenceEquals(oldDocument.Procedural, document.Procedural) &&
            ReferenceEquals(oldDocument.Items, document.Items))
        {
            return;
        }

        var part = _session.PartSets
            .FirstOrDefault(item => item.Instance.InstanceId == edit.InstanceId)
            ?.Instance;

        if (!edit.IsApplied)
        {
            if (part is null)
            {
                // The preview's part set is gone, so the preview moves to a new one.
                ReanchorDeskPlatePreviewAsync(edit);
            }

            return;
        }

        if (part is null)
        {
            // Read before CloseDeskPlate, which ends the session whose draft state picks the
            // message.
            var draftOnly = !edit.CanOutput;
            CloseDeskPlate();
            SetCadDisplayStatus(DesktopDisplayMessage.Resource(
                draftOnly ? "DeskPlate.Host.RemovedPending" : "DeskPlate.Host.Removed"),
                false);
            return;
        }

        // The part set still carries the input fingerprint and result version the session
        // committed. The change therefore did not touch this deskplate, and reloading would
        // needlessly reset the panel.
        if (edit.Committed is { } known &&
            part.InputFingerprint == known.InputFingerprint &&
            part.ResultVersion == known.ResultVersion)
        {
            // Same input and result: only the panel is refreshed.
            UpdateDeskPlateEligibility();
            RefreshDeskPlatePanel();
            return;
        }

        // Read before the reload, for the same reason: the message must describe the draft as it
        // was.
        var draftDropped = !edit.CanOutput;
        ReloadDeskPlateFrom(part, draftDropped
            ? "DeskPlate.Host.SyncedDraftDropped"
            : "Template.Host.Synced");
    }

    /// The leave gesture. Selecting the session's own output never asks,
    /// a preview refuses the switch, and a pending draft asks first.
    private bool TryLeaveDeskPlateForItems(IReadOnlyCollection<Guid> itemIds)
    {
        if (_deskEdit is not { } edit)
        {
            return true;
        }

        // Without a generated result, the item ids the session tracks stand in for its outputs.
        var outputs = (_deskResult?.Outputs.Select(o => o.ItemId)
                       ?? _deskItemIds.Values).ToHashSet();
        // Check the chosen cards, not any selection.
        if (itemIds.Count > 0 && itemIds.All(outputs.Contains))
        {
            // Focus the role of the chosen output.
            var chosen = _deskResult?.Outputs
                .FirstOrDefault(o => itemIds.Contains(o.ItemId))?.Role;
            _deskFocusRole = chosen;
            RefreshDeskPlatePanel();
            return true;
        }

        if (!edit.IsApplied)
        {
            // Preview mode is a container context. Another role would commit a
            // hidden draft outside the container and then reopen the panel for
            // a different body role.
            TemplateSettings.SetStatusResource("Template.Host.PreviewSwitchBlocked");
            return false;
        }

        if (edit.CanOutput && !HasPendingPatternDraft)
        {
            CloseDeskPlate();
            return true;
        }

        // The question runs in the background. The selection is refused now and is redone only if
        // the user discards.
        _ = AskLeaveDeskPlateAsync(itemIds.ToArray());
        return false;
    }

    /// Leaving discards the pending draft, so it asks first.
    private async Task AskLeaveDeskPlateAsync(Guid[] targetItems)
    {
        var edit = _deskEdit;
        var discard = edit is { CanOutput: true }
            ? await AskDiscardPatternDraftAsync(
                "Template.PatternDraft.LeaveBody", "Template.PatternDraft.DiscardLeave")
            : await DeskPlateDialog.AskAsync(
                CadTexts["Template.Host.PendingTitle.DeskPlate"],
                CadTexts[HasPendingPatternDraft
                    ? "Template.Host.SwitchBodyWithPattern"
                    : "Template.Host.SwitchBody"],
                "continue",
                CadTexts["Template.Host.ContinueFix"],
                [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")]) == "discard";
        // While the dialog was open, undo or a document replacement may have closed or replaced
        // the session, so nothing is closed here unless the same session is still open.
        if (!discard || !ReferenceEquals(edit, _deskEdit))
        {
            // Undo and a document replacement may close the session.
            return;
        }

        CloseDeskPlate();
        // Re-select the chosen items if they all still exist.
        if (targetItems.Length > 0 &&
            targetItems.All(id => _session.Items.Any(i => i.Id == id)))
        {
            SelectDesignItems(targetItems);
        }

        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    /// Asks before switching desk-plate structures and returns the key of
    /// the chosen option.
    private async Task<string> ConfirmDeskPlateStructureAsync(string from, string to)
    {
        var fromRoles = DeskPlateGenerator.RolesFor(from);
        var toRoles = DeskPlateGenerator.RolesFor(to);
        var items = _session.Items.ToDictionary(i => i.Id);
        var removed = fromRoles.Except(toRoles).Select(DeskRole).ToArray();

        // Only the CAD outputs are part of this edit: other design items are
        // never deleted, and patterns over them are the pattern gate's subject.
        // A pattern over an output is a procedural feature whose sources hold one of that output
        // item's objects.
        var document = _session.Document;
        var references = _deskResult is { } result &&
                         result.Outputs.Where(o => items.ContainsKey(o.ItemId)).Any(o =>
                             document.Procedural?.Program.Nodes.Any(
                                 s => s.SourceObjectIds?.Any(id => document.Objects.Any(
                                     x => x.Id == id && x.ItemId == o.ItemId)) == true) == true);
        var list = CadTexts["Template.ListComma"];
        var none = CadTexts["Template.None"];

        // One sentence per line, each comma-joined inside itself.
        var details = new List<DeskPlateLine>
        {
            new(CadTexts["DeskPlate.Switch.Structure"],
                StructureName(from) + " → " + StructureName(to),
                "Design.DeskPlate.Switch.Structure"),
            new(CadTexts["DeskPlate.Switch.Added"],
                string.Join(list, toRoles.Except(fromRoles).Select(DeskRole)) is { Length: > 0 } toAdded
                    ? toAdded : none,
                "Design.DeskPlate.Switch.Added"),
            new(CadTexts["DeskPlate.Switch.Removed"],
                removed.Length > 0 ? string.Join(list, removed) : none,
                "Design.DeskPlate.Switch.Removed"),
            new(CadTexts["DeskPlate.Switch.Kept"],
                fromRoles.Intersect(toRoles).Any()
                    ? string.Join(list, fromRoles.Intersect(toRoles).Select(DeskRole))
                    : CadTexts["DeskPlate.Switch.KeptNone"],
                "Design.DeskPlate.Switch.Kept"),
            new(CadTexts["DeskPlate.Switch.Affected"],
                CadTexts[references ? "DeskPlate.Switch.AffectedUnsafe"
                                    : "DeskPlate.Switch.AffectedSafe"],
                "Design.DeskPlate.Switch.Affected")
        };

        var options = new List<(string, string, string)>
        {
            ("new-instance", CadTexts["DeskPlate.Switch.NewInstance"], "soft")
        };

        return await AskDeskPlateChangeAsync(
            () => DeskPlateDialog.AskAsync(
                CadTexts["DeskPlate.Switch.Title"], StructureName(to), "", "",
                options, details, CadTexts["Template.Host.PendingTitle.DeskPlate"]));
    }

    private async Task<string> AskDeskPlateChangeAsync(Func<Task<string>> ask)
    {
        // Each question gets a serial, so only the latest one clears the
        // confirming state.
        var serial = ++_deskConfirmSerial;
        _deskConfirming = true;
        // Pending delayed work is cancelled so it cannot run while the user is being asked.
        _deskDelay?.Cancel();
        var task = ask();
        _deskConfirmTask = task;
        try
        {
            return await task;
        }
        finally
        {
            EndDeskPlateConfirm(serial);
        }
    }

    private void EndDeskPlateConfirm(long serial)
    {
        // A stale serial means a newer question is still open; its state is left as is.
        if (serial != _deskConfirmSerial) return;
        _deskConfirming = false;
        _deskConfirmTask = null;
    }

    /// Leaves the current deskplate and opens a new one with the chosen
    /// structure, carrying the panel's values across and adapting those the
    /// new structure scopes.
    private async Task CreateDeskPlateWithStructureAsync(string structure)
    {
        // A new deskplate needs a committed source for its suite name and an open settings panel.
        if (_deskEdit?.Committed is not { } source || TemplateSettings is null)
        {
            return;
        }

        var values = DeskPlateValues();
        values["structure"] = new TemplateEnumValue(structure);
        var adapted = AdaptDeskPlateStructure(values, out var changes);
        foreach (var (id, value) in adapted)
        {
            values[id] = value;
        }

        // The old session is closed before the new one starts, so two sessions never exist at
        // once.
        CloseDeskPlate();
        if (changes.Count > 0)
        {
            _deskAdaptNote = () => CadTexts.Format(
                "DeskPlate.Host.Adapted", FormatDeskAdaptChanges(changes));
        }

        await StartDeskPlateFromValuesAsync(
            values, source.SuiteName.TrimEnd("0123456789".ToCharArray()));
    }

    /// Starts a deskplate from an explicit value set. The part set is always new.
    private Task StartDeskPlateFromValuesAsync(
        Dictionary<string, TemplateParameterValue> values, string prefix) =>
        StartDeskPlateCoreAsync(null, null, null, CancellationToken.None, values, prefix);

    /// Pulls section-scoped parameters back inside their interval after the
    /// structure changes; returns the parameters that moved.
    internal static Dictionary<string, TemplateParameterValue> AdaptDeskPlateStructure(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        out List<string> changes)
    {
        var structure = DeskPlateParameterResolver.E(values, "structure");
        // Indexing throws KeyNotFoundException for any structure other than the two keys in
        // DeskStructureParameters.
        var scope = DeskStructureParameters[structure].ToHashSet(StringComparer.Ordinal);
        var adapted = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        string Label(string id) => DeskPlateTemplateDefinition.Definition.Parameters
            .First(p => p.Id == id).LabelKey;
        string Format(TemplateParameterValue value) => value switch
        {
            TemplateNumberValue n => n.Value.ToString("0.##", CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };

        // A change to one parameter can violate a neighbour's interval, and
        // correcting that one can violate the first again.
        for (var pass = 0; pass < 8; pass++)
        {
            var resolution = DeskPlateParameterResolver.Resolve(adapted, "front");
            if (resolution.Issues.FirstOrDefault(x =>
                    scope.Contains(x.ParameterId) &&
                    resolution.CorrectionActions.ContainsKey(x.ParameterId))
                is { } issue)
            {
                adapted = DeskPlateParameterResolver.Correct(
                        adapted, resolution.CorrectionActions[issue.ParameterId])
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                continue;
            }

            // Only S02 has a tongue, so with no scoped issue left every other structure is done.
            if (structure != "S02")
            {
                break;
            }

            // When the shoulder flat beside the tongue gets too short, narrow
            // the tongue to the widest width the outline allows.
            var outline = DeskPlateGenerator.FaceOutlineFor(adapted);
            // A shoulder flat of at least 2 is long enough, so the tongue keeps its width.
            if (DeskPlateGenerator.ShoulderFlat(outline,
                    DeskPlateParameterResolver.N(adapted, "tongueWidth")) >= 2)
            {
                break;
            }

            if (DeskPlateGenerator.MaximumTongueWidth(outline) is not { } fit)
            {
                break;
            }

            // The narrowed width can break another interval, so the loop runs again and
            // re-resolves.
            adapted["tongueWidth"] = new TemplateNumberValue(fit);
        }

        changes = [];
        var result = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        foreach (var id in DeskStructureParameters[structure])
        {
            // Only the parameters the new structure scopes are compared and returned; every other
            // value keeps its original.
            if (!Equals(adapted[id], values[id]))
            {
                result[id] = adapted[id];
                // The label key begins each change text, and FormatDeskAdaptChanges relies on that
                // layout. Numbers use at most two decimals, so 12.345 prints as "12.35".
                changes.Add($"{Label(id)} {Format(values[id])} → {Format(adapted[id])} mm");
            }
        }

        return result;
    }

    private string FormatDeskAdaptChanges(IReadOnlyList<string> changes) =>
        string.Join(CadTexts["DeskPlate.ListSeparator"], changes.Select(change =>
        {
            // Each change is "label old → new"; keep the numbers and units,
            // translate the label.
            var definition = DeskPlateTemplateDefinition.Definition.Parameters
                .FirstOrDefault(p => change.StartsWith(p.LabelKey + " ", StringComparison.Ordinal));
            if (definition is null)
            {
                // A change whose label matches no definition is shown unchanged.
                return change;
            }

            return TemplateUiText.Resolve(
                       TemplateUiText.FieldKey("Design.DeskPlate", definition.Id), definition.LabelKey)
                   + change[definition.LabelKey.Length..];
        }));

    private void AdaptDeskPlateAfterStructureSwitch()
    {
        var adapted = AdaptDeskPlateStructure(DeskPlateValues(), out var changes);
        // When no scoped value moved, the panel and the note are left unchanged.
        if (adapted.Count == 0)
        {
            return;
        }

        SetDeskPlateValues(adapted);
        _deskAdaptNote = () => CadTexts.Format(
            "DeskPlate.Host.Adapted", FormatDeskAdaptChanges(changes));
    }

    /// The QR layout conflict on a content face, or null.
    ///
    /// Asks the generator's own layout, and returns the message of the
    /// first QR error (a code starting with `C-QR`) it raises.
    internal static string? DeskPlateQrLayoutConflict(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns)
    {
        try
        {
            var codes = DeskPlateGenerator.EncodeFaces(values, null, default);
            var outlines = DeskPlateGenerator.FaceOutlineFor(values);
            foreach (var face in DeskPlateParameterResolver.ContentFaces(values))
            {
                DeskPlateFaceLayout.Layout(values, face, outlines, texts, patterns, codes.GetValueOrDefault(face), default);
            }

            return null;
        }
        catch (DeskPlateGenerationException exception) when (exception.Code.StartsWith("C-QR", StringComparison.Ordinal))
        {
            return exception.Message;
        }
    }

}
