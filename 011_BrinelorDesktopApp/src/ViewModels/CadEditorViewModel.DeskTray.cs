/*
 * Handles edits to the desk tray template's parameters and applies the follow-on changes each one
 * needs. A field change goes into HandleDeskTrayFieldCoreAsync, which compares the current values
 * with the `_trayBefore` snapshot. Switching basis, shape or layout is rewritten through
 * DeskTrayParameterResolver, and shape and layout switches may first ask the user to confirm. A
 * rejected change goes back through RestoreDeskTrayField, while an accepted one refreshes the
 * snapshot and schedules a build. Draft, tab, edit-end and font events share the same edit
 * session, panel and build delay, and each handler returns early once that session is gone.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Font face picked for the `flFont` field.
    /// </summary>
    private DesktopTemplateFontFace? _trayFloorFace;
    /// <summary>
    /// Font face picked for any other font field that reports a selection.
    /// </summary>
    private DesktopTemplateFontFace? _trayFrontFace;
    /// <summary>
    /// Delay before a scheduled build. It is cancelled when a draft turns invalid, when a
    /// confirmation dialog opens, or when a restore already matches the committed state.
    /// </summary>
    private CancellationTokenSource? _trayDelay;
    /// <summary>
    /// While set, the field, draft and font handlers ignore events.
    /// </summary>
    private bool _trayUpdating;
    /// <summary>
    /// Rising counter. Each font pick takes the next value and stores it with its apply task.
    /// </summary>
    private long _trayFontRequestSeed;
    /// <summary>
    /// True while a switch confirmation dialog is open.
    /// </summary>
    private bool _trayConfirming;
    /// <summary>
    /// Counts the confirmation dialogs opened, so that only the latest one can clear
    /// `_trayConfirming` and `_trayConfirmTask`.
    /// </summary>
    private long _trayConfirmSerial;
    private Task<string>? _trayConfirmTask;
    /// <summary>
    /// Note kept as a closure, so its localized text is looked up only when the closure is invoked.
    /// </summary>
    private Func<string>? _trayNote;
    /// <summary>
    /// Values as last accepted. Switches compare against this snapshot to see whether a field
    /// really changed and to undo it.
    /// </summary>
    private Dictionary<string, TemplateParameterValue>? _trayBefore;

    private async Task HandleDeskTrayFieldCoreAsync(string field)
    {
        // The edit session and the panel are captured up front. After an await, CancelPendingEdit
        // compares this session with `_trayEdit` to detect that it was replaced.
        if (_trayUpdating || _trayEdit is not { } edit || _trayPanel is not { } vm)
        {
            return;
        }

        var values = DeskTrayValues();
        // With no snapshot yet, `before` equals `values`, so every switch case sees no change and
        // breaks without acting.
        var before = _trayBefore ?? values;
        _trayLastFieldGroup = DeskTrayFieldGroup(field, values);
        // The field is marked as a draft and then resolved at once, which clears any draft error
        // left on it before the switch logic runs.
        edit.ChangeDraft(field);
        edit.ResolveDraft(field);
        // These fields change the tray's structure, so the edit session is ended here rather than
        // left open for further typing.
        if (field is "shape" or "basis" or "layout" or "ax2" or "m2" or "s2")
        {
            edit.EndEdit();
        }
        // Holds only the values that differ from the current ones, so SetDeskTrayValues is called
        // only when something really moves.
        var updates = new Dictionary<string, TemplateParameterValue>(StringComparer.Ordinal);
        switch (field)
        {
            case "basis":
            {
                var from = DeskTrayParameterResolver.E(before, "basis");
                var to = DeskTrayParameterResolver.E(values, "basis");
                if (from == to)
                {
                    break;
                }

                var draftValues = DeskTrayValues();
                // The new basis is rejected when the current values fail evaluation. The basis is
                // put back and the first issue is shown as the status.
                var first = DeskTrayParameterResolver.Evaluate(draftValues);
                if (!first.IsValid)
                {
                    RestoreDeskTrayField("basis", before);
                    var conflict = first.Issues[0];
                    vm.SetLocalizedStatus(() => TemplateIssueText(vm, conflict.Code, conflict.Message));
                    return;
                }

                // SwitchBasis recomputes the dependent values for the new basis, and only those
                // that differ from the current values are kept.
                foreach (var (id, value) in DeskTrayParameterResolver.SwitchBasis(draftValues, to))
                {
                    if (!Equals(values[id], value))
                    {
                        updates[id] = value;
                    }
                }

                _trayNote = () => CadTexts[to == "outer" ? "DeskTray.Host.BasisToOuter" : "DeskTray.Host.BasisToSpace"];
                break;
            }
            case "shape":
            {
                var from = DeskTrayParameterResolver.E(before, "shape");
                var to = DeskTrayParameterResolver.E(values, "shape");
                if (from == to)
                {
                    break;
                }

                var change = DeskTrayParameterResolver.SwitchShape(DeskTrayValues(), to);
                // A shape switch asks the user only when the resolver reports that confirmation is
                // needed. A layout switch always asks.
                if (change.NeedsConfirmation
                    && !await ConfirmDeskTraySwitchAsync(change, from, to, true))
                {
                    // After a refusal, the field is put back only if this session is still the
                    // active one. A replaced session is left alone.
                    if (!CancelPendingEdit(edit))
                    {
                        RestoreDeskTrayField("shape", before);
                    }
                    return;
                }

                // The dialog awaits, so the session may have been replaced meanwhile; in that case
                // none of the switch results are applied.
                if (CancelPendingEdit(edit))
                {
                    return;
                }

                foreach (var (id, value) in change.Values)
                {
                    // The shape field already holds its new value, so it is skipped.
                    if (id != "shape" && !Equals(values[id], value))
                    {
                        updates[id] = value;
                    }
                }

                // The first switch line describes the size. If it has no arguments, the note
                // reports a reset; otherwise it reports the kept size, built from that line.
                var size = change.Lines[0];
                _trayNote = () => size.Args is []
                    ? CadTexts.Format("DeskTray.Host.ShapeChangeReset", DeskTrayShapeName(to))
                    : CadTexts.Format("DeskTray.Host.ShapeChangeKept",
                        DeskTrayShapeName(to), DeskTraySwitchLineText(size, from, to));
                break;
            }
            case "layout":
            {
                var from = DeskTrayParameterResolver.E(before, "layout");
                var to = DeskTrayParameterResolver.E(values, "layout");
                if (from == to)
                {
                    break;
                }

                // A layout the current shape does not offer is refused at once, and the status
                // lists the allowed layouts joined with the localized separator.
                if (!DeskTrayTemplateDefinition.LayoutsFor(DeskTrayParameterResolver.E(values, "shape")).Contains(to))
                {
                    RestoreDeskTrayField("layout", before);
                    var shapeName = DeskTrayShapeName(DeskTrayParameterResolver.E(values, "shape"));
                    var allowed = string.Join(CadTexts["StorageLabel.Rules.NameSeparator"],
                        DeskTrayTemplateDefinition.LayoutsFor(DeskTrayParameterResolver.E(values, "shape")).Select(DeskTrayLayoutName));
                    vm.SetLocalizedStatus(() => CadTexts.Format("DeskTray.LayoutChange.Unavailable",
                        shapeName, allowed));
                    return;
                }

                var change = DeskTrayParameterResolver.SwitchLayout(DeskTrayValues(), to);
                if (!await ConfirmDeskTraySwitchAsync(change, from, to, false))
                {
                    if (!CancelPendingEdit(edit))
                    {
                        RestoreDeskTrayField("layout", before);
                    }
                    return;
                }

                if (CancelPendingEdit(edit))
                {
                    return;
                }

                foreach (var (id, value) in change.Values)
                {
                    if (id != "layout" && !Equals(values[id], value))
                    {
                        updates[id] = value;
                    }
                }
                break;
            }
            case "m2" or "s2":
            {
                // Split fields matter only in layout L02, and only when their value actually
                // changed.
                if (DeskTrayParameterResolver.E(values, "layout") != "L02"
                    || DeskTrayParameterResolver.E(before, field) == DeskTrayParameterResolver.E(values, field))
                {
                    break;
                }

                // Conversion starts from the previous values, and only when those still evaluate
                // as valid. Otherwise, or if ConvertSplit returns null, the old split is restored.
                var repaired = DeskTrayParameterResolver.Evaluate(before).IsValid
                    ? DeskTrayParameterResolver.ConvertSplit(before, field, DeskTrayParameterResolver.E(values, field))
                    : null;
                if (repaired is null)
                {
                    RestoreDeskTrayField(field, before);
                    vm.SetStatusResource("DeskTray.Host.SplitKept");
                    return;
                }

                // Only `p2` and `w2` are taken from the converted values.
                foreach (var id in new[] { "p2", "w2" })
                {
                    if (!Equals(values[id], repaired[id]))
                    {
                        updates[id] = repaired[id];
                    }
                }

                // The note takes no values, as the compiled closure shows (CadEditorViewModel.DeskTrayScopes.cs SplitConvertedText).
                _trayNote = () => CadTexts["DeskTray.Host.SplitConverted"];
                break;
            }
            case "ax2":
            {
                if (DeskTrayParameterResolver.E(values, "layout") != "L02")
                {
                    break;
                }

                if (DeskTrayParameterResolver.E(before, "ax2") == DeskTrayParameterResolver.E(values, "ax2"))
                {
                    break;
                }

                // In L02, a new `ax2` is accepted unless evaluation reports the
                // `C-TRAY-ZONE-SMALL` issue. In that case the old value is restored and the issue
                // text is shown.
                if (DeskTrayParameterResolver.Evaluate(values).Issues.FirstOrDefault(i => i.Code == "C-TRAY-ZONE-SMALL")
                    is { } small)
                {
                    RestoreDeskTrayField("ax2", before);
                    vm.SetLocalizedStatus(() => TemplateIssueText(vm, small.Code, small.Message));
                    return;
                }

                break;
            }
        }

        // Checked again after the switch, since the shape and layout branches may have awaited a
        // dialog.
        if (CancelPendingEdit(edit))
        {
            return;
        }

        // The notch zone is recomputed only for notch fields and only while the notch is on. A
        // null zone leaves `ntZone` as it is.
        if (field is "ntOn" or "ntEdge" or "ntOff" && DeskTrayParameterResolver.B(values, "ntOn"))
        {
            var zone = DeskTrayParameterResolver.NotchZone(values);
            if (zone is not null && zone != DeskTrayParameterResolver.E(values, "ntZone"))
            {
                updates["ntZone"] = new TemplateEnumValue(zone);
            }
        }

        if (updates.Count > 0)
        {
            SetDeskTrayValues(updates);
        }

        // The snapshot is re-read after the updates, so the next change is compared against the
        // values actually applied.
        var current = DeskTrayValues();
        KeepDeskTrayRegion(current);
        _trayBefore = current;
        vm.RefreshResolution();
        ScheduleDeskTrayBuild();
    }

    /// <summary>
    /// Puts back one field from the snapshot `before`, resolves its draft and refreshes
    /// `_trayBefore`.
    /// </summary>
    private void RestoreDeskTrayField(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
    {
        if (_trayEdit is not { } edit)
        {
            return;
        }

        SetDeskTrayValues(new Dictionary<string, TemplateParameterValue>
        {
            [field] = before[field]
        });
        edit.ResolveDraft(field);
        _trayBefore = DeskTrayValues();
        // If the restored values match the committed ones, the pending build is cancelled and only
        // eligibility and the panel are refreshed. Otherwise a new build is scheduled.
        if (RestoreCommittedIfUnchanged(edit,
                DeskTrayModelInput(_trayBefore, edit.Committed?.Parameters), edit.Committed?.Parameters))
        {
            _trayDelay?.Cancel();
            UpdateDeskTrayEligibility();
            RefreshDeskTrayPanel();
            return;
        }

        ScheduleDeskTrayBuild();
    }

    /// <summary>
    /// Returns `values` itself unless both dictionaries have a `refKind` and the two differ. In
    /// that case it returns a copy carrying the committed `refKind`, and the input dictionary stays
    /// unchanged.
    /// </summary>
    private static IReadOnlyDictionary<string, TemplateParameterValue> DeskTrayModelInput(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateParameterValue>? committed)
    {
        return committed is not null
            && committed.TryGetValue("refKind", out var before)
            && values.TryGetValue("refKind", out var desk)
            && !Equals(before, desk)
                ? new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal)
                {
                    ["refKind"] = before
                }
                : values;
    }

    /// <summary>
    /// Shows the shape or layout switch dialog. It returns true only when the dialog answers with
    /// the `switch` result.
    /// </summary>
    private async Task<bool> ConfirmDeskTraySwitchAsync(DeskTraySwitch change,
        string from, string to, bool shape)
    {
        // The first detail line shows the switch itself as "from → to". One line per resolver
        // switch line follows, keyed by its index and code, so repeated codes still get distinct
        // keys.
        List<DeskPlateLine> lines =
        [
            new(shape ? CadTexts["DeskTray.Host.Change.Shape"] : CadTexts["DeskTray.Host.Change.Layout"],
                shape
                    ? DeskTrayShapeName(from) + " → " + DeskTrayShapeName(to)
                    : DeskTrayLayoutName(from) + " → " + DeskTrayLayoutName(to),
                shape ? "Design.DeskTray.ShapeChange.Shape" : "Design.DeskTray.LayoutChange.Layout")
        ];
        foreach (var (line, index) in change.Lines.Select((l, i) => (l, i)))
        {
            lines.Add(new(CadTexts["DeskTray.Host.Change." + line.Code],
                DeskTraySwitchLineText(line, from, to),
                $"Design.DeskTray.{(shape ? "ShapeChange" : "LayoutChange")}.{index}.{line.Code}"));
        }

        // For a shape switch that resets the layout, the title and the confirm button use their
        // reset variants.
        var title = shape
            ? CadTexts[change.LayoutReset ? "DeskTray.ShapeChange.TitleReset" : "DeskTray.ShapeChange.Title"]
            : CadTexts["DeskTray.LayoutChange.Title"];
        var body = shape
            ? CadTexts.Format("DeskTray.ShapeChange.Body",
                _trayName, DeskTrayShapeName(from), DeskTrayShapeName(to))
            : CadTexts.Format("DeskTray.LayoutChange.Body",
                _trayName, DeskTrayLayoutName(from), DeskTrayLayoutName(to));
        var confirm = shape
            ? CadTexts[change.LayoutReset ? "DeskTray.ShapeChange.ConfirmReset" : "DeskTray.ShapeChange.Confirm"]
            : CadTexts["DeskTray.LayoutChange.Confirm"];
        // The serial is taken before the dialog opens, and a pending build is cancelled while the
        // dialog is shown.
        var serial = ++_trayConfirmSerial;
        _trayConfirming = true;
        _trayDelay?.Cancel();
        var ask = DeskPlateDialog.AskAsync(title, body, "switch", confirm, [], details: lines);
        _trayConfirmTask = ask;
        try
        {
            return await ask == "switch";
        }
        finally
        {
            // Runs even if the dialog faults, so the confirming flag cannot stay set for this
            // serial.
            EndDeskTrayConfirm(serial);
        }
    }

    private void EndDeskTrayConfirm(long serial)
    {
        // A dialog that finishes after a newer one has opened leaves the newer dialog's state in
        // place.
        if (serial != _trayConfirmSerial)
        {
            return;
        }

        _trayConfirming = false;
        _trayConfirmTask = null;
    }

    /// <summary>
    /// Turns one resolver switch line into localized text. The arguments are read by position, and
    /// their meaning depends on `line.Code`.
    /// </summary>
    private string DeskTraySwitchLineText(DeskTraySwitchLine line, string from, string to)
    {
        // Group `dm` is a diameter, `s` is across flats and anything else is width by depth. Basis
        // `inner` selects the floor variant. A flats value such as `"120|80"` splits into `"120"`
        // and `"80"`. A value with no `|` passes an empty second part.
        string Size(string group, string basis, string value) => group switch
        {
            "dm" => CadTexts.Format(basis == "inner"
                ? "DeskTray.Host.Size.FloorDiameter" : "DeskTray.Host.Size.Diameter", value),
            "s" => basis == "inner"
                ? CadTexts.Format("DeskTray.Host.Size.FloorFlats", value)
                : CadTexts.Format("DeskTray.Host.Size.Flats", value.Split('|')[0], value.Split('|').ElementAtOrDefault(1) ?? ""),
            _ => CadTexts.Format(basis == "inner"
                ? "DeskTray.Host.Size.FloorWidthDepth" : "DeskTray.Host.Size.WidthDepth", value)
        };
        var args = line.Args;
        var sep = CadTexts["StorageLabel.Rules.NameSeparator"];
        return line.Code switch
        {
            "size-same" => CadTexts.Format("DeskTray.Host.Switch.SizeSame", Size(args[0], args[1], args[2])),
            "size-cross" => CadTexts.Format("DeskTray.Host.Switch.SizeCross",
                Size(args[0], args[1], args[2]), Size(args[3], args[1], args[4]),
                args[3] == "wd" ? CadTexts["DeskTray.Host.Switch.WidthDepthShapes"] : DeskTrayShapeName(args[5])),
            "layout-reset" => CadTexts.Format("DeskTray.Host.Switch.LayoutReset." + args[0], args[1]),
            "notch-off" => CadTexts.Format("DeskTray.Host.Switch.NotchOff",
                DeskTrayEdgeName(args[0]), args[1], args[2],
                string.Join(sep, args[3].Split('|').Select(DeskTrayEdgeName))),
            "notch-rebind" => CadTexts.Format("DeskTray.Host.Switch.NotchRebind", args[0]),
            "front-dormant" => CadTexts.Format("DeskTray.Host.Switch.FrontDormant", DeskTrayShapeName(to), args[0]),
            "front-restore" => CadTexts.Format("DeskTray.Host.Switch.FrontRestore", args[0]),
            "floor-rebind" => CadTexts.Format("DeskTray.Host.Switch.FloorRebind", args[0]),
            "heart-aspect" => CadTexts.Format("DeskTray.Host.Switch.HeartAspect", args[0]),
            "layout-change" => CadTexts.Format("DeskTray.Host.Switch.LayoutChange",
                args[2], args[3], string.Join(sep, args[4].Split('|')), string.Join(sep, args[5].Split('|'))),
            "layout-dormant" => args[0] == "L02"
                ? CadTexts["DeskTray.Host.Switch.Dormant.L02"]
                : CadTexts.Format("DeskTray.Host.Switch.Dormant." + args[0], args[1]),
            "slot-locked" => CadTexts.Format("DeskTray.Host.Switch.SlotLocked", args[0]),
            "notch-rebind-layout" => CadTexts.Format("DeskTray.Host.Switch.NotchRebindLayout", args[0], args[1]),
            "notch-kept" => CadTexts.Format("DeskTray.Host.Switch.NotchKept", args[0]),
            "floor-rebind-layout" => CadTexts.Format("DeskTray.Host.Switch.FloorRebindLayout", args[0], args[1]),
            _ => line.Code
        };
    }

    /// <summary>
    /// Maps a field id to the group stored in `_trayLastFieldGroup`. `basis` is read from the new
    /// values, so `inner` gives `space` and anything else gives `outline`. Ids starting with `fl`
    /// or `fr` count as detail, and any unlisted id falls back to `outline`.
    /// </summary>
    private static string DeskTrayFieldGroup(string field,
        IReadOnlyDictionary<string, TemplateParameterValue> values) => field switch
        {
            "tw" or "rf" or "Wf" or "Df" or "Sf" or "t" or "Dmf" => "space",
            "basis" => DeskTrayParameterResolver.E(values, "basis") == "inner"
                ? "space" : "outline",
            "td" or "Wm" or "m2" or "p2" or "s2" or "w2" or "Ls"
                or "ax2" or "side3" or "side4" or "layout" => "zone",
            "tr" or "eo" or "al" or "rim" or "ntW" or "ntD" or "ntOff" or "ntEdge" or "ntOn" => "detail",
            _ when field.StartsWith("fl", StringComparison.Ordinal)
                || field.StartsWith("fr", StringComparison.Ordinal) => "detail",
            _ => "outline"
        };

    private void DeskTrayPanelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        // Only a tab change raised by the current panel is handled.
        if (args.PropertyName != nameof(TemplateSettingsViewModel.SelectedTab)
            || sender != _trayPanel || _trayPanel?.SelectedTab is not { } tab)
        {
            return;
        }

        // Tab `zone` maps to zone and `deco` to detail. Any other tab follows the basis, as in
        // DeskTrayFieldGroup.
        _trayLastFieldGroup = tab.Id switch
        {
            "zone" => "zone",
            "deco" => "detail",
            _ => DeskTrayParameterResolver.E(DeskTrayValues(), "basis") == "inner"
                ? "space" : "outline"
        };
        RefreshViewportDimensions();
    }

    private void DeskTrayDraftChanged(object sender, (string Id, bool Changed, string Message) draft)
    {
        if (_trayUpdating || _trayEdit is not { } edit)
        {
            return;
        }

        // A field that became invalid gets its message recorded, the pending build is cancelled
        // and the panel stops showing a build.
        if (draft.Changed)
        {
            edit.ChangeDraft(draft.Id, draft.Message);
            _trayDelay?.Cancel();
            if (_trayPanel is not null)
            {
                _trayPanel.IsBuilding = false;
            }
        }
        else if (edit.DraftErrors.ContainsKey(draft.Id))
        {
            edit.ResolveDraft(draft.Id);
            // When a field stops being invalid and the values match the committed state again, no
            // build is scheduled.
            if (RestoreCommittedIfUnchanged(edit,
                    DeskTrayModelInput(DeskTrayValues(), edit.Committed?.Parameters),
                    edit.Committed?.Parameters))
            {
                UpdateDeskTrayEligibility();
                return;
            }

            ScheduleDeskTrayBuild();
        }

        // Eligibility is refreshed on both paths, including a draft event that changes nothing.
        UpdateDeskTrayEligibility();
    }

    private void DeskTrayEditEnded(object? sender, EventArgs args)
    {
        if (_trayEdit is not { } edit)
        {
            return;
        }

        // A rebuild starts only when no field is invalid and the session is in the Draft or Stale
        // state. It starts before the session is ended.
        var settled = edit.DraftErrors.Count == 0
            && edit.State is TemplateEditState.Draft or TemplateEditState.Stale;
        if (settled)
        {
            RebuildDeskTrayAsync();
        }
        edit.EndEdit();
    }

    private void DeskTrayFontSelected(object? sender, DesktopTemplateFontFace face)
    {
        if (_trayUpdating || _trayPanel is not { } vm || _trayEdit is not { } edit
            || sender is not TemplateSettingsFieldViewModel field)
        {
            return;
        }

        var id = field.Parameter.Id;
        // `flFont` sets the floor face. Every other font field sets the front face.
        if (id == "flFont")
        {
            _trayFloorFace = face;
        }
        else
        {
            _trayFrontFace = face;
        }

        RememberTemplateFont(face);
        RefreshDeskTrayFontFields(vm);
        edit.ChangeDraft(id);
        UpdateDeskTrayEligibility();
        // Each pick gets a new serial, stored with its apply task under the field id, so a later
        // pick for the same field replaces the earlier entry.
        var serial = ++_trayFontRequestSeed;
        _trayFontRequests[id] = (serial, ApplyDeskTrayFontAsync(id, face, vm, edit, serial));
    }

    // An edit is cancelled once the desk tray session that started it is closed or replaced.
    private bool CancelPendingEdit(TemplateEditSession<CadPartSetTemplateInstance> edit) => !ReferenceEquals(edit, _trayEdit);
}
