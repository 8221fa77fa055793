/*
 * Maps pen-holder argument pieces to localized display text, keeps an open pen-holder edit in step
 * with changes to the session document, decides whether a new item selection may leave the edit,
 * and supplies the dimension overlay with its target item, groups and banner. Argument text is
 * matched against fixed phrase patterns through cached regexes. Synchronization compares the
 * current document with the last one it saw, then with the edit's committed result, and does the
 * least work that fits: nothing, a viewport refresh, a panel refresh, a reload, or closing the
 * edit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// While true, SynchronizePenHolderSession returns at once without touching the edit.
    /// </summary>
    private bool _penCommitting;

    /// <summary>
    /// The last document that synchronization handled, compared by reference so that an unchanged
    /// document costs nothing.
    /// </summary>
    private CadDocument? _penObservedDocument;
    /// <summary>
    /// Its key is what LocatePenHolderOutputProblem jumps to when the edit is Invalid and has no
    /// draft errors.
    /// </summary>
    private (string Key, Func<string>? Detail, IReadOnlyList<string>? Ids)? _penFailure;

    /// <summary>
    /// Tries the known piece shapes in a fixed order and returns the first hit, so a piece matching
    /// two shapes gets the earlier text. Returns null when nothing matches.
    /// </summary>
    internal static string? PenHolderArgument(string piece)
    {
        foreach (var target in PenHolderTemplateDefinition.LabelTargets)
        {
            if (PenHolderTemplateDefinition.TargetName(target) == piece)
                return PenHolderTargetName(target);
        }

        var rowKey = PenRowKey(piece);
        if (rowKey != null)
            return UiTexts[rowKey];

        // Cells are looked up for every structure except S02.
        foreach (var structure in PenHolderTemplateDefinition.Structures.Where(st => st != "S02"))
        {
            foreach (var cell in PenHolderTemplateDefinition.AllCells(structure))
            {
                if (PenHolderParameterResolver.CellName(structure, cell) == piece)
                    return UiTexts.Format(PenCellKey(structure, cell), cell);
            }
        }

        var parts = PenPhrase("按占比 {0}%", piece);
        if (parts is { Length: 1 })
            return UiTexts.Format("PenHolder.Arg.ByRatio", parts[0]);

        // The text before the lock word must be a known row name. Otherwise the piece falls
        // through to the later patterns.
        parts = PenPhrase("{0}锁定 {1}", piece);
        if (parts is { Length: 2 })
        {
            var lockedRowKey = PenRowKey(parts[0]);
            if (lockedRowKey != null)
                return UiTexts.Format("PenHolder.Arg.RowLocked", UiTexts[lockedRowKey], parts[1]);
        }

        parts = PenPhrase(" − 锁定 {0}", piece);
        if (parts is { Length: 1 })
            return UiTexts.Format("PenHolder.Arg.LockedList", PenList(parts[0]));

        if (PenIdList.IsMatch(piece))
            return PenList(piece);

        if (piece == "图案")
            return UiTexts["PenHolder.Arg.Pattern"];

        parts = PenPhrase("「{0}」＋图案", piece);
        if (parts is { Length: 1 })
            return UiTexts.Format("PenHolder.Arg.TextPattern", parts[0]);

        parts = PenPhrase("「{0}」", piece);
        if (parts is { Length: 1 })
            return UiTexts.Format("PenHolder.Panel.Label.Text", parts[0]);

        // Index 0 gives W and 1 gives D. Any other index found gives H.
        var axis = PenHolderParameterResolver.AxisNames.ToList().IndexOf(piece);
        if (axis < 0)
            return null;

        return UiTexts[axis switch
        {
            0 => "PenHolder.Panel.Axis.W",
            1 => "PenHolder.Panel.Axis.D",
            _ => "PenHolder.Panel.Axis.H",
        }];
    }

    /// <summary>
    /// The first of the five structure and row pairs whose resolver row name equals the given name
    /// wins.
    /// </summary>
    private static string? PenRowKey(string name)
    {
        var rows = new (string Structure, char Row, string Key)[]
        {
            ("S02", 'A', "PenHolder.Arg.Row.S02"),
            ("S03", 'A', "PenHolder.Arg.Row.Front"),
            ("S03", 'B', "PenHolder.Arg.Row.Back"),
            ("S04", 'B', "PenHolder.Arg.Row.BackTube"),
            ("S04", 'T', "PenHolder.Arg.Row.Tray"),
        };

        foreach (var (structure, row, key) in rows)
        {
            if (PenHolderParameterResolver.RowName(structure, row) == name)
                return key;
        }

        return null;
    }

    /// <summary>
    /// Example: ("S03", "A1") gives Front, ("S04", "B2") gives BackTube, and any S01 cell gives
    /// Cavity. A T1 cell gives Tray unless the structure is S01.
    /// </summary>
    private static string PenCellKey(string structure, string cell)
    {
        if (structure == "S01")
            return "PenHolder.Arg.Cell.Cavity";
        if (cell == "T1")
            return "PenHolder.Arg.Cell.Tray";
        if (structure == "S03")
            return cell[0] == 'A' ? "PenHolder.Arg.Cell.Front" : "PenHolder.Arg.Cell.Back";
        return "PenHolder.Arg.Cell.BackTube";
    }

    /// <summary>
    /// Splits on the list mark and rejoins with the localized separator, so "a、b" becomes "a", the
    /// separator, then "b".
    /// </summary>
    private static string PenList(string text)
        => string.Join(UiTexts["StorageLabel.Rules.NameSeparator"], text.Split("、", StringSplitOptions.None));

    private static string PenRowText(string name)
        => PenHolderArgument(name) ?? name;

    /// <summary>
    /// Escapes each literal stretch of the format, turns each placeholder into a lazy group and
    /// anchors both ends. The regex is built once per format and cached, with a 200 ms timeout.
    /// Example: "按占比 30%" against "按占比 {0}%" returns ["30"]. Groups come back in the order they
    /// appear in the text.
    /// </summary>
    private static string[]? PenPhrase(string format, string piece)
    {
        var match = PenPhrases.GetOrAdd(format, f => new Regex(
                "^" + string.Join("(.+?)", f.Split(new[] { "{0}", "{1}" }, StringSplitOptions.None).Select(Regex.Escape)) + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200)))
            .Match(piece);
        if (!match.Success)
            return null;

        return match.Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray();
    }

    /// <summary>
    /// Returns true whenever the item is the one being edited, even when there is nothing to
    /// locate. Draft errors take precedence, and the stored failure key is used only in the Invalid
    /// state.
    /// </summary>
    private bool LocatePenHolderOutputProblem(Guid itemId)
    {
        var edit = _penEdit;
        if (edit is null || _penPanel is null || itemId != _penItemId)
            return false;

        var key = edit.DraftErrors.Keys.FirstOrDefault()
            ?? (edit.State == TemplateEditState.Invalid ? _penFailure?.Key : null);
        if (key != null)
            PenHolderLocate(key);
        return true;
    }

    private void SynchronizePenHolderSession()
    {
        if (_penCommitting)
            return;
        var edit = _penEdit;
        if (edit is null || _penPanel is null)
            return;

        var document = _session.Document;
        if (document.ProjectId != edit.ProjectId)
        {
            ClosePenHolder();
            return;
        }

        if (ReferenceEquals(document, _penObservedDocument))
            return;

        var previous = _penObservedDocument;
        _penObservedDocument = document;
        // If the object, procedural and item collections are the same instances as before, only
        // the viewport dimensions can have changed.
        if (previous is not null
            && ReferenceEquals(previous.Objects, document.Objects)
            && ReferenceEquals(previous.Procedural, document.Procedural)
            && ReferenceEquals(previous.Items, document.Items))
        {
            RefreshViewportDimensions();
            return;
        }

        var current = _session.PartSets.FirstOrDefault(x => x.Instance.InstanceId == edit.InstanceId)?.Instance;
        // An unapplied preview is re-anchored only once its instance has disappeared. The returned
        // task is not awaited.
        if (!edit.IsApplied)
        {
            if (current is null)
                ReanchorPenHolderPreviewAsync(edit);
            return;
        }

        if (current is null)
        {
            // Read before ClosePenHolder so that the status can say whether pending changes were
            // lost.
            var pending = !edit.CanOutput;
            ClosePenHolder();
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(pending ? CadTexts["PenHolder.Host.RemovedPending"] : CadTexts["PenHolder.Host.Removed"]), false);
            return;
        }

        var committed = edit.Committed;
        // The instance still matches what the edit committed, so only the eligibility, panel and
        // dimensions are refreshed.
        if (committed is not null
            && current.InputFingerprint == committed.InputFingerprint
            && current.ResultVersion == committed.ResultVersion)
        {
            UpdatePenHolderEligibility();
            RefreshPenHolderPanel();
            RefreshViewportDimensions();
            return;
        }

        // Captured before the pending steps are dropped, because it picks the status message for
        // the reload.
        var dropDraft = !edit.CanOutput;
        DropPenHolderPendingSteps();
        ReloadPenHolderFrom(current, dropDraft ? "PenHolder.Host.SyncedDraftDropped" : "Template.Host.Synced");
    }

    /// <summary>
    /// Returns true when the selection may change now. The Count check matters because All is true
    /// for an empty set, so an empty selection does not count as staying on the edited item. When
    /// there are unsaved changes, it returns false and the dialog result decides later.
    /// </summary>
    private bool TryLeavePenHolderForItems(IReadOnlyCollection<Guid> itemIds)
    {
        var edit = _penEdit;
        if (edit is null)
            return true;

        if (itemIds.Count > 0 && itemIds.All(id => id == _penItemId))
            return true;

        if (!edit.IsApplied)
        {
            _penPanel!.SetStatusResource("PenHolder.Host.PreviewSwitchBlocked");
            return false;
        }

        if (edit.CanOutput)
        {
            ClosePenHolder();
            return true;
        }

        AskLeavePenHolderAsync(itemIds.ToArray());
        return false;
    }

    /// <summary>
    /// Only "discard" proceeds. The requested items are selected only if every one still exists in
    /// the session; otherwise the selection is cleared.
    /// </summary>
    private async Task AskLeavePenHolderAsync(Guid[] targetItems)
    {
        var choice = await DeskPlateDialog.AskAsync(
            CadTexts["Template.Host.PendingTitle.PenHolder"],
            CadTexts["PenHolder.Host.SwitchBody"],
            "continue",
            CadTexts["Template.Host.ContinueFix"],
            [("discard", CadTexts["Template.Host.DiscardSwitch"], "danger")],
            null,
            null,
            true,
            null);
        if (choice != "discard")
            return;

        ClosePenHolder();
        if (targetItems.Length != 0 && targetItems.All(id => _session.Items.Any(i => i.Id == id)))
            SelectDesignItems(targetItems);
        else
            ClearDesignItemSelection();
        RefreshObjectTree();
        SchedulePreviewRefresh(true);
    }

    private static ViewportDimensionGroupOption[] PenHolderDimensionGroups
        => DimensionGroups("penholder", new (string, string)[]
        {
            ("auto", "Template.Dim.Group.AutoShort"),
            ("overall", "PenHolder.Dim.Group.Overall"),
            ("region", "PenHolder.Dim.Group.Region"),
            ("structure", "PenHolder.Dim.Group.Structure"),
            ("label", "PenHolder.Dim.Group.Label"),
        });

    /// <summary>
    /// With a pen-holder edit open, its item is the target. Otherwise a target exists only when no
    /// other template edit is open and exactly one selected item belongs to a containers.pen-holder
    /// part set.
    /// </summary>
    private Guid? PenHolderDimensionTarget()
    {
        if (_penEdit is not null)
            return _penItemId;

        var otherTemplateOpen = _pcoEdit is not null || _plqEdit is not null || _hpdEdit is not null
            || _pfrEdit is not null || _ffgEdit is not null || _pclEdit is not null || _plnEdit is not null
            || _pltEdit is not null || _shwEdit is not null || _tcapEdit is not null || _kplEdit is not null
            || _lhkEdit is not null || _bgcEdit is not null || _tbrEdit is not null || _srkEdit is not null
            || _sdhEdit is not null || _hphEdit is not null || _windEdit is not null || _clipEdit is not null
            || _standEdit is not null || _lidEdit is not null || _trayEdit is not null || _boxEdit is not null
            || _doorEdit is not null || _labelEdit is not null || _deskEdit is not null || _nameplateEdit is not null;
        if (otherTemplateOpen || _selectedDesignItemIds is not { Length: 1 } selected)
            return null;

        var itemId = selected[0];
        return _session.FindPartSetByItem(itemId, true)?.Instance.TemplateId == "containers.pen-holder"
            ? itemId
            : null;
    }

    private string PenHolderAutoGroup
        => _penEdit is null ? "overall" : _penLastFieldGroup;

    /// <summary>
    /// Null when there is no edit or its current result is usable. Otherwise the building state
    /// wins, then a committed version, then a preview result if one exists.
    /// </summary>
    private string? PenHolderDimensionBanner()
    {
        var edit = _penEdit;
        if (edit is null || edit.CanUseCurrentResult)
            return null;

        if (edit.State == TemplateEditState.Building)
            return CadTexts["PenHolder.Dim.Banner.Building"];

        var committed = edit.Committed;
        if (committed is not null)
            return CadTexts.Format("PenHolder.Dim.Banner.Committed", committed.ResultVersion);

        return _penResult is null ? null : CadTexts["PenHolder.Dim.Banner.Preview"];
    }
}
