/*
 * Handles edits to the storage box settings panel. Field-change, draft, tab, edit-end and font
 * events arrive here and are ignored while `_boxUpdating` is set. Field changes go to one async
 * handler, which resolves the field's draft, may ask the user to confirm a basis, layout or
 * cell-count change, writes derived parameter updates and then schedules a build. `_boxBefore`
 * holds the parameter snapshot from the last handled change, so the handler compares against it
 * and rolls a single field back to it when the user refuses. Dialogs run through one wrapper that
 * sets `_boxConfirming` and tags each dialog with a serial. After every await the handler checks
 * that the captured edit and panel are still current before it touches state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Font face last picked in the panel; ApplyStorageBoxFontAsync compares against it after its
    /// await and drops the result if a newer face was picked in the meantime.
    /// </summary>
    private DesktopTemplateFontFace? _boxFace;
    /// <summary>
    /// Cancelled when a confirmation dialog opens and when a draft update arrives with its flag
    /// set, so no pending delay runs through those.
    /// </summary>
    private CancellationTokenSource? _boxDelay;
    /// <summary>
    /// True while this code writes a panel field itself, so the change, draft and font events that
    /// the write raises are ignored rather than treated as user edits.
    /// </summary>
    private bool _boxUpdating;
    /// <summary>
    /// True from the start of a confirmation dialog until EndStorageBoxConfirm runs for the latest
    /// serial.
    /// </summary>
    private bool _boxConfirming;
    // One serial identifies the confirmation boundary, so only the latest dialog clears the confirming state.
    private long _boxConfirmSerial;
    /// <summary>
    /// Note describing the last basis switch or region change, kept as a function so its text is
    /// built only when it is called.
    /// </summary>
    private Func<string>? _boxNote;
    /// <summary>
    /// Cleared at the start of each handled change and set only when a basis switch is refused; the
    /// same function is passed to SetLocalizedStatus.
    /// </summary>
    private Func<string>? _boxRefusal;
    /// <summary>
    /// Values after the last handled or restored change; null before the first one, in which case
    /// the handler uses the current values as the baseline.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _boxBefore;

    /// <summary>
    /// A region is accepted only if the resolver lists it for the current values; otherwise nothing
    /// changes. The resolution is refreshed only when the region actually changes, but the cells
    /// group and the panel and viewport refreshes are applied on every accepted call.
    /// </summary>
    public void SelectStorageBoxRegion(string region)
    {
        var vm = _boxPanel;
        if (vm is null || region is null || !StorageBoxParameterResolver.RegionIds(StorageBoxValues()).Contains(region))
        {
            return;
        }
        if (_boxRegion != region)
        {
            _boxRegion = region;
            vm.RefreshResolution();
        }
        _boxLastFieldGroup = "cells";
        RefreshStorageBoxPanel();
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Keeps the selected region while it still exists; otherwise falls back to the first region
    /// id, or to null when the values yield no regions.
    /// </summary>
    private void KeepStorageBoxRegion(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var regions = StorageBoxParameterResolver.RegionIds(values);
        if (_boxRegion is null || !regions.Contains(_boxRegion))
        {
            _boxRegion = regions.FirstOrDefault();
        }
    }

    /// <summary>
    /// Starts the async handler without awaiting it; the listed exception types are caught inside
    /// the handler, so they never reach this event callback.
    /// </summary>
    private void StorageBoxFieldChanged(object? sender, string field)
    {
        if (_boxUpdating || _boxEdit is null || _boxPanel is null)
        {
            return;
        }
        _ = HandleStorageBoxFieldChangedAsync(field);
    }

    /// <summary>
    /// Only the four listed exception types become a failure status on the panel; any other
    /// exception stays on the discarded task.
    /// </summary>
    private async Task HandleStorageBoxFieldChangedAsync(string field)
    {
        try
        {
            await HandleStorageBoxFieldCoreAsync(field);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or ArgumentException or NotSupportedException)
        {
            _boxPanel?.SetFailureStatus(ex, false);
        }
    }

    // A closed or replaced edit or panel overtakes the change being handled.
    private bool StorageBoxEditSuperseded(TemplateEditSession<CadPartSetTemplateInstance> edit, TemplateSettingsViewModel? vm) =>
        !ReferenceEquals(edit, _boxEdit) || !ReferenceEquals(vm, _boxPanel);

    /// <summary>
    /// The order is draft resolution, then a per-field check that may await a dialog, then a
    /// supersession check, then lock-width and region-note derivation, and finally one write of all
    /// updates followed by a fresh snapshot and a build.
    /// </summary>
    private async Task HandleStorageBoxFieldCoreAsync(string field)
    {
        // Repeated here because this method is also reached directly from the font path and runs
        // after an await.
        if (_boxUpdating)
        {
            return;
        }
        var edit = _boxEdit;
        if (edit is null)
        {
            return;
        }
        var vm = _boxPanel;
        if (vm is null)
        {
            return;
        }

        _boxRefusal = null;
        var values = StorageBoxValues();
        // On the first handled change the baseline equals the current values, so the basis, layout
        // and n4 comparisons below all see no change.
        var before = _boxBefore ?? values;
        _boxLastFieldGroup = StorageBoxFieldGroup(field, values);
        edit.ChangeDraft(field, null);
        edit.ResolveDraft(field);
        // Basis and layout end the edit at once, before any confirmation dialog or derived update.
        if (field is "basis" or "layout")
        {
            edit.EndEdit();
        }

        var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        switch (field)
        {
            // The current values with the old basis put back are evaluated first. If that model is
            // invalid, the basis change is rolled back and refused instead of being converted.
            case "basis":
            {
                var from = StorageBoxParameterResolver.E(before, "basis");
                var to = StorageBoxParameterResolver.E(values, "basis");
                if (from == to)
                {
                    break;
                }
                var prior = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                prior["basis"] = new TemplateEnumValue(from);
                var model = StorageBoxParameterResolver.Evaluate(prior);
                if (!model.IsValid)
                {
                    RestoreStorageBoxField("basis", before);
                    // Only the first issue goes into the refusal message; the committed result
                    // version is captured now so that the message refers to the result kept at
                    // refusal time.
                    var conflict = model.Issues[0];
                    var keptVersion = edit.Committed?.ResultVersion;
                    _boxRefusal = () => StorageBoxBasisRefusal(to, conflict, keptVersion);
                    vm.SetLocalizedStatus(_boxRefusal);
                    return;
                }
                // SwitchBasis converts the old-basis values to the new basis, and only keys whose
                // converted value differs from the current one are written.
                foreach (var (key, value) in StorageBoxParameterResolver.SwitchBasis(prior, to))
                {
                    if (!Equals(values[key], value))
                    {
                        updates[key] = value;
                    }
                }
                var switched = StorageBoxParameterResolver.SolveBody(StorageBoxParameterResolver.SwitchBasis(prior, to));
                _boxNote = () => StorageBoxBasisNote(to, prior, switched);
                break;
            }
            case "layout":
                // If the user declines, the layout is rolled back only when the same edit and
                // panel are still active; a superseded session is left alone.
                if (!await ConfirmStorageBoxLayoutAsync(before, values))
                {
                    if (!StorageBoxEditSuperseded(edit, vm))
                    {
                        RestoreStorageBoxField("layout", before);
                    }
                    return;
                }
                break;
            case "n4":
            {
                var count = StorageBoxParameterResolver.I(values, "n4");
                var was = StorageBoxParameterResolver.I(before, "n4");
                // Indices of cells lost by a reduction; for example, going from 5 to 3 gives the
                // range 4 to 5, which is then filtered to cells in use. Any increase gives an
                // empty range.
                var dropped = Enumerable.Range(count + 1, Math.Max(0, was - count))
                    .Where(i => StorageBoxCellInUse(values, i))
                    .ToArray();
                // Asks only when in-use cells are dropped and the layout is L04; any other case
                // accepts the new count silently.
                if (dropped.Length == 0 || StorageBoxParameterResolver.E(values, "layout") != "L04")
                {
                    break;
                }
                var axis = StorageBoxParameterResolver.E(values, "ax4");
                var names = string.Join(CadTexts["StorageLabel.Rules.NameSeparator"], dropped.Select(i => StorageBoxCellName(axis, i)));
                var answer = await AskStorageBoxChangeAsync(() => AskStorageBoxReduceAsync(count, was, axis, names));
                if (StorageBoxEditSuperseded(edit, vm))
                {
                    return;
                }
                // Any answer other than "reduce", including a dismissed dialog, restores the
                // previous n4.
                if (answer != "reduce")
                {
                    RestoreStorageBoxField("n4", before);
                    return;
                }
                break;
            }
        }

        // Catches an edit or panel replaced while a dialog was open, so stale updates are not
        // written into the new session.
        if (StorageBoxEditSuperseded(edit, vm))
        {
            return;
        }

        // When a cell's lock parameter has just turned on, that cell's width is pinned to the
        // width allocated under the previous values, passed through Round6; cell 2, for example,
        // takes widths[1]. Nothing is written when there is no allocation or it has fewer entries
        // than the cell number.
        for (var cell = 1; cell <= 6; cell++)
        {
            if (field == StorageBoxTemplateDefinition.LockParameter(cell)
                && StorageBoxParameterResolver.B(values, field)
                && !StorageBoxParameterResolver.B(before, field))
            {
                var widths = StorageBoxParameterResolver.Evaluate(before).Layout.Allocation?.Widths;
                if (widths is not null && cell <= widths.Count)
                {
                    updates[StorageBoxTemplateDefinition.WidthParameter(cell)] =
                        new TemplateNumberValue(StorageBoxParameterResolver.Round6(widths[cell - 1]));
                }
            }
        }

        // These fields can change the set of regions. The note lists the ids that disappeared and
        // appeared, and an existing note is kept when the set is unchanged.
        if (field is "n2" or "m3" or "n3" or "n4" or "m5" or "n5" or "n6" or "ax2" or "ax4" or "side5")
        {
            var removed = StorageBoxParameterResolver.RegionIds(before).Except(StorageBoxParameterResolver.RegionIds(values)).ToArray();
            var added = StorageBoxParameterResolver.RegionIds(values).Except(StorageBoxParameterResolver.RegionIds(before)).ToArray();
            if (removed.Length != 0 || added.Length != 0)
            {
                _boxNote = () => StorageBoxRegionNote(removed, added);
            }
        }

        if (updates.Count > 0)
        {
            SetStorageBoxValues(updates);
        }
        // The snapshot is taken after the updates are written, so the next comparison already
        // includes derived values such as converted dimensions and pinned widths.
        var current = StorageBoxValues();
        KeepStorageBoxRegion(current);
        _boxBefore = current;
        vm.RefreshResolution();
        ScheduleStorageBoxBuild();
    }

    /// <summary>
    /// Writes back only the one field from the snapshot, resolves its draft, re-snapshots and
    /// schedules a build; does nothing when no edit is open.
    /// </summary>
    private void RestoreStorageBoxField(string field, IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        var edit = _boxEdit;
        if (edit is null)
        {
            return;
        }
        SetStorageBoxValues(new Dictionary<string, TemplateParameterValue> { [field] = before[field] });
        edit.ResolveDraft(field);
        _boxBefore = StorageBoxValues();
        ScheduleStorageBoxBuild();
    }

    /// <summary>
    /// Returns true with no dialog when the layout is unchanged; otherwise the result is the user's
    /// answer to a dialog that compares region sets and divider counts before and after.
    /// </summary>
    private async Task<bool> ConfirmStorageBoxLayoutAsync(
        IReadOnlyDictionary<string, TemplateParameterValue> before,
        IReadOnlyDictionary<string, TemplateParameterValue> after)
    {
        var from = StorageBoxParameterResolver.E(before, "layout");
        var to = StorageBoxParameterResolver.E(after, "layout");
        if (from == to)
        {
            return true;
        }

        var (beforeRegions, beforeDividers) = StorageBoxRegionsAndDividers(before);
        var (afterRegions, afterDividers) = StorageBoxRegionsAndDividers(after);
        var kept = beforeRegions.Intersect(afterRegions).ToArray();
        var removed = beforeRegions.Except(afterRegions).ToArray();
        var added = afterRegions.Except(beforeRegions).ToArray();

        // Lines describing the settings specific to the layout being left, each formatted from the
        // previous values.
        var dormant = new List<string>();
        if (from == "L04")
        {
            // Locked cells among 1 to n4 under the old L04 layout, each listed with its stored
            // width.
            var locked = Enumerable.Range(1, StorageBoxParameterResolver.I(before, "n4"))
                .Where(i => StorageBoxParameterResolver.B(before, StorageBoxTemplateDefinition.LockParameter(i)))
                .ToArray();
            var separator = CadTexts["StorageLabel.Rules.NameSeparator"];
            if (locked.Length != 0)
            {
                dormant.Add(CadTexts.Format("StorageBox.Host.Dormant.Locks", string.Join(separator, locked.Select(i =>
                    CadTexts.Format("StorageBox.Host.Dormant.Lock", i,
                        StorageBoxParameterResolver.F(StorageBoxParameterResolver.N(before, StorageBoxTemplateDefinition.WidthParameter(i))))))));
            }
        }
        if (from == "L02")
        {
            dormant.Add(CadTexts.Format(
                StorageBoxParameterResolver.E(before, "ax2") == "x" ? "StorageBox.Host.Dormant.StripsX" : "StorageBox.Host.Dormant.StripsY",
                StorageBoxParameterResolver.I(before, "n2")));
        }
        if (from == "L03")
        {
            dormant.Add(CadTexts.Format("StorageBox.Host.Dormant.Grid",
                StorageBoxParameterResolver.I(before, "m3"),
                StorageBoxParameterResolver.I(before, "n3")));
        }
        if (from == "L05")
        {
            dormant.Add(CadTexts.Format("StorageBox.Host.Dormant.LongCell",
                StorageBoxParameterResolver.F(StorageBoxParameterResolver.N(before, "Ld")),
                StorageBoxParameterResolver.I(before, "m5"),
                StorageBoxParameterResolver.I(before, "n5")));
        }
        if (from == "L06")
        {
            dormant.Add(StorageBoxParameterResolver.E(before, "basis") == "inner"
                ? CadTexts.Format("StorageBox.Host.Dormant.LowFrontInner", StorageBoxParameterResolver.F(StorageBoxParameterResolver.N(before, "hfI")))
                : CadTexts.Format("StorageBox.Host.Dormant.LowFrontOuter", StorageBoxParameterResolver.F(StorageBoxParameterResolver.N(before, "hfO"))));
        }

        // Shows the solved low-front height when switching to L06; otherwise shows one fixed text
        // for leaving L06 and another for all other changes.
        var height = to == "L06"
            ? CadTexts.Format("StorageBox.Host.Height.ToLowFront", StorageBoxParameterResolver.F(StorageBoxParameterResolver.SolveBody(after).Hf))
            : CadTexts[from == "L06" ? "StorageBox.Host.Height.LeaveLowFront" : "StorageBox.Host.Height.Flat"];
        var nameSeparator = CadTexts["StorageLabel.Rules.NameSeparator"];
        var none = CadTexts["StorageBox.Host.None"];

        var details = new List<DeskPlateLine>
        {
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Layout"], StorageBoxLayoutName(from) + " → " + StorageBoxLayoutName(to), "Design.StorageBox.LayoutChange.Layout"),
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Dividers"], $"{beforeDividers} → {afterDividers}", "Design.StorageBox.LayoutChange.Dividers"),
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Regions"], $"{beforeRegions.Count} → {afterRegions.Count}", "Design.StorageBox.LayoutChange.Regions"),
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Kept"], kept.Length != 0 ? string.Join(nameSeparator, kept) : none, "Design.StorageBox.LayoutChange.Kept"),
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Removed"], removed.Length != 0 ? string.Join(nameSeparator, removed) : none, "Design.StorageBox.LayoutChange.Removed"),
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Added"], added.Length != 0 ? string.Join(nameSeparator, added) : none, "Design.StorageBox.LayoutChange.Added"),
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Dormant"],
                dormant.Count > 0 ? string.Join(CadTexts["Template.Host.ListSeparator"], dormant) + CadTexts["StorageBox.Host.Change.DormantRestore"] : none,
                "Design.StorageBox.LayoutChange.Dormant"),
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Height"], height, "Design.StorageBox.LayoutChange.Height"),
            new DeskPlateLine(CadTexts["StorageBox.Host.Change.Front"], CadTexts["StorageBox.Host.Change.FrontValue"], "Design.StorageBox.LayoutChange.Front"),
        };

        // Only the answer "switch" confirms; any other result, including a dismissed dialog,
        // counts as a refusal.
        return await AskStorageBoxChangeAsync(() => DeskPlateDialog.AskAsync(
            CadTexts["StorageBox.LayoutChange.Title"],
            CadTexts.Format("StorageBox.LayoutChange.Body", _boxName, StorageBoxLayoutName(from), StorageBoxLayoutName(to)),
            "switch",
            CadTexts["StorageBox.LayoutChange.Confirm"],
            Array.Empty<(string, string, string)>(),
            details,
            null,
            true,
            null)) == "switch";
    }

    private async Task<string> AskStorageBoxChangeAsync(Func<Task<string>> ask)
    {
        // Each dialog takes a new serial, and the pending delay is cancelled so it cannot run
        // while the dialog is open.
        var serial = ++_boxConfirmSerial;
        _boxConfirming = true;
        _boxDelay?.Cancel();
        var task = ask();
        _boxConfirmTask = task;
        try
        {
            return await task;
        }
        finally
        {
            // Runs in finally, so the confirming state is cleared even when the dialog task faults
            // or is cancelled.
            EndStorageBoxConfirm(serial);
        }
    }

    private void EndStorageBoxConfirm(long serial)
    {
        // An older dialog that finishes after a newer one has started leaves the confirming state
        // to the newer dialog.
        if (serial != _boxConfirmSerial)
        {
            return;
        }
        _boxConfirming = false;
        _boxConfirmTask = null;
    }

    /// <summary>
    /// Any basis other than "inner" or "space", including a missing one, maps to the outline group.
    /// </summary>
    private static string StorageBoxBasisGroup(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        switch (StorageBoxParameterResolver.E(values, "basis"))
        {
            case "inner":
                return "inner";
            case "space":
                return "space";
            default:
                return "outline";
        }
    }

    /// <summary>
    /// Maps a changed field to the panel group that the viewport shows. "basis" depends on its new
    /// value, and unknown fields fall back to outline.
    /// </summary>
    private static string StorageBoxFieldGroup(string field, IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        switch (field)
        {
            case "tw":
            case "tb":
            case "Wi":
            case "Di":
            case "Hi":
                return "inner";
            case "Sw":
            case "Sd":
            case "Sh":
            case "gx":
            case "gy":
            case "gz":
                return "space";
            case "basis":
                return StorageBoxBasisGroup(values);
            case "td":
            case "Ld":
            case "n2":
            case "m3":
            case "n3":
            case "n4":
            case "m5":
            case "n5":
            case "n6":
            case "side5":
            case "layout":
            case "alloc4":
            case "ax2":
            case "ax4":
                return "cells";
        }

        // Also covers the per-cell fields: any field starting with "lock", and two-character names
        // made of 'k' or 'w' plus a digit, such as "w3".
        if (field.StartsWith("lock", StringComparison.Ordinal)
            || (field.Length == 2 && field[0] is 'k' or 'w' && char.IsDigit(field[1])))
        {
            return "cells";
        }

        switch (field)
        {
            case "hfO":
            case "hfI":
            case "lbX":
            case "hoX":
            case "hoD":
            case "ntD":
            case "hoZ":
            case "ntW":
            case "rmE":
            case "rmH":
            case "lbOn":
            case "lbHm":
            case "lbTh":
            case "font":
            case "hoOn":
            case "ntOn":
            case "lbLay":
            case "lbPat":
            case "lbRel":
            case "lbPos":
            case "lbText":
            case "rmMode":
                return "detail";
            default:
                return "outline";
        }
    }

    /// <summary>
    /// Reacts only to SelectedTab changes on the current panel: the grid tab maps to cells, the
    /// detail tab to detail, and any other tab to the group of the current basis.
    /// </summary>
    private void StorageBoxPanelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != "SelectedTab" || sender != _boxPanel)
        {
            return;
        }
        var tab = _boxPanel?.SelectedTab;
        if (tab is null)
        {
            return;
        }

        string group;
        switch (tab.Id)
        {
            case "grid":
                group = "cells";
                break;
            case "detail":
                group = "detail";
                break;
            default:
                group = StorageBoxBasisGroup(StorageBoxValues());
                break;
        }
        _boxLastFieldGroup = group;
        RefreshViewportDimensions();
    }

    /// <summary>
    /// Item1 is the field name, Item2 is a flag and Item3 is the draft text. When the flag is set,
    /// the text is recorded, the pending delay is cancelled and the building indicator is cleared.
    /// Otherwise, a field that had a draft error is resolved, and a build is scheduled only if
    /// RestoreCommittedIfUnchanged returns false. Eligibility is updated on every path that gets
    /// past the guards.
    /// </summary>
    private void StorageBoxDraftChanged(object? sender, (string, bool, string) draft)
    {
        if (_boxUpdating)
        {
            return;
        }
        var edit = _boxEdit;
        if (edit is null)
        {
            return;
        }

        if (draft.Item2)
        {
            edit.ChangeDraft(draft.Item1, draft.Item3);
            _boxDelay?.Cancel();
            var vm = _boxPanel;
            if (vm is not null)
            {
                vm.IsBuilding = false;
            }
        }
        else if (edit.DraftErrors.ContainsKey(draft.Item1))
        {
            edit.ResolveDraft(draft.Item1);
            if (!RestoreCommittedIfUnchanged(edit, StorageBoxValues(), edit.Committed?.Parameters))
            {
                ScheduleStorageBoxBuild();
            }
        }
        UpdateStorageBoxEligibility();
    }

    private void StorageBoxEditEnded(object? sender, EventArgs args)
    {
        var edit = _boxEdit;
        if (edit is null)
        {
            return;
        }
        // A rebuild starts only with no draft errors and a Draft or Stale state; it is not
        // awaited, and the edit is ended in every case.
        if (edit.DraftErrors.Count == 0 && edit.State is TemplateEditState.Draft or TemplateEditState.Stale)
        {
            RebuildStorageBoxAsync();
        }
        edit.EndEdit();
    }

    private void StorageBoxFontSelected(object? sender, DesktopTemplateFontFace face)
    {
        if (_boxUpdating)
        {
            return;
        }
        var vm = _boxPanel;
        if (vm is null)
        {
            return;
        }
        // The face is stored before the async lookup so that ApplyStorageBoxFontAsync can tell
        // whether its result is still the latest choice.
        _boxFace = face;
        RememberTemplateFont(face);
        RefreshStorageBoxFontField(vm);
        _ = ApplyStorageBoxFontAsync(face, vm);
    }

    private async Task ApplyStorageBoxFontAsync(DesktopTemplateFontFace face, TemplateSettingsViewModel vm)
    {
        var key = await _nameplateFonts.IdentityKeyAsync(face, default);
        // A panel or face replaced during the await makes this result stale, so it is dropped.
        if (vm != _boxPanel || face != _boxFace)
        {
            return;
        }
        // The font parameter is written only for a non-null key that differs from the stored one;
        // the field-change handler runs either way and places the change in the detail group.
        if (key is not null && key != StorageBoxParameterResolver.T(StorageBoxValues(), "font"))
        {
            SetStorageBoxValues(new Dictionary<string, TemplateParameterValue> { ["font"] = new TemplateTextValue(key) });
        }
        StorageBoxFieldChanged(this, "font");
    }

    private void RefreshStorageBoxFontField(TemplateSettingsViewModel vm)
    {
        var fontField = vm.Fields["font"];
        // The selection is written under the updating flag, so the events it raises are ignored,
        // and the flag is reset in finally even if the setter throws.
        _boxUpdating = true;
        try
        {
            fontField.SelectedFont = _boxFace;
        }
        finally
        {
            _boxUpdating = false;
        }

        var face = _boxFace;
        // Shows the face name when a face is set; otherwise shows one of two resource messages,
        // chosen by whether the current label settings need a font.
        fontField.SetFontSummary(face is not null
            ? DesktopDisplayMessage.Raw(face.DisplayName)
            : DesktopDisplayMessage.Resource(
                StorageBoxParameterResolver.LabelNeedsFont(StorageBoxValues()) ? "StorageBox.Host.FontMissingSummary" : "StorageBox.Host.FontMissingDormant"));
        fontField.RefreshResources();
        RefreshFontPreviewAsync(fontField, _boxFace, StorageBoxParameterResolver.T(StorageBoxValues(), "lbText"));
    }
}
