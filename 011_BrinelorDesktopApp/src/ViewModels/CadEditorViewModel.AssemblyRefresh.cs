/*
 * Rebuilds the assembly side panel from the session document and hosts the removal, shape-copy
 * confirmation and explosion playback commands. RefreshAssembly walks the occurrences into a flat,
 * depth-tagged list and reuses entries that have not changed. It then restores the part selection
 * and parent by id under the _selectingAssembly flag, and finishes by refreshing batches,
 * placement, steps, views and source choices. VisibleAssemblyParts caches the flattened tree with
 * collapsed subtrees hidden, and ToggleAssemblyTree clears that cache. The removal and shape-copy
 * dialogs record a baseline document and refuse to continue once the project id or revision (and,
 * for shape copy, the selection) has changed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Telrabex.SharpEngine.Common;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorviNia.AiClient;
using TorviNia.Core.Ai;
using TorviNia.Core.Editing;
using TorviNia.Core.Importing;
using TorviNia.Core.Models;
using TorviNia.Geometry;
using TorviNia.Importing;
using Clipper2Lib;
using AvApp = Avalonia.Application;
using System.Threading;
using Brinelor.Desktop.App.Services;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private void RefreshAssembly()
    {
        OnPropertyChanged(nameof(CanOutputAssemblyPart));
        OnPropertyChanged(nameof(CanUseManufacturingOutput));
        OnPropertyChanged(nameof(AssemblyOutputCardHint));
        // Set for the whole rebuild and restored to its previous value in finally, so a nested
        // call cannot clear it early.
        var selecting = _selectingAssembly;
        _selectingAssembly = true;
        try
        {
            var previousId = SelectedAssemblyPart?.Id;
            var parentId = AssemblyParent?.Id;
            var assembly = _session.Document.Assembly;
            // The part to select comes from the document's object selection: the first definition
            // owning any selected object, then the first occurrence of that definition. It does
            // not come from the previous SelectedAssemblyPart.
            var selectedDefinition = assembly?.Definitions.FirstOrDefault(definition => definition.OutputIds.Any(
                _session.Document.SelectedObjectIds.Contains));
            // The occurrence tree in plain form (the decompiled AssemblyTreeScope/AssemblyLevelScope
            // closures of the left-out CadEditorViewModel.PictureFrameIssueScopes.cs).
            var selectedId = assembly?.Occurrences.FirstOrDefault(p => p.DefinitionId == selectedDefinition?.Id)?.Id;
            // The walk starts at the top level, with no parent and depth 0.
            AssemblyPartChoice[] choices = Walk(null, 0).Select(ToChoice).ToArray();

            // Yields occurrences depth first, each parent directly before its subtree. An occurrence
            // with no parent connection belongs only to the top level. Recursion follows
            // connection parents only; a cycle in the connections would recurse without end.
            IEnumerable<(CadPartOccurrence Part, int Depth)> Walk(Guid? parent, int depth)
            {
                if (assembly is null) yield break;
                foreach (var part in assembly.Occurrences.Where(p =>
                    assembly.Connections.FirstOrDefault(c => c.ChildId == p.Id) is { } connection ? connection.ParentId == parent : parent is null))
                {
                    yield return (part, depth);
                    foreach (var child in Walk(part.Id, depth + 1)) yield return child;
                }
            }

            AssemblyPartChoice ToChoice((CadPartOccurrence Part, int Depth) entry)
            {
                var (part, depth) = entry;
                // Single throws when an occurrence's definition is missing or appears more than
                // once.
                var definition = assembly!.Definitions.Single(x => x.Id == part.DefinitionId);
                var parentOccurrence = assembly.Occurrences.FirstOrDefault(p => p.Id == assembly.Connections.FirstOrDefault(c => c.ChildId == part.Id)?.ParentId);
                // IsSourceLocked is true when any output object's item is locked, and IsVisible is
                // true when any output object is visible; GetRequiredObject is called for every
                // output id.
                var choice = new AssemblyPartChoice(part.Id, definition.Name, part.Purpose)
                {
                    Depth = depth,
                    IsGrounded = part.IsGrounded,
                    IsSourceLocked = definition.OutputIds.Any(id => _session.Items.Any(item => item.Id == _session.Document.GetRequiredObject(id).ItemId && item.IsLocked)),
                    ParentName = parentOccurrence is null ? "" : assembly.Definitions.Single(d => d.Id == parentOccurrence.DefinitionId).Name,
                    AnchorCount = assembly.Anchors.Count(a => a.OccurrenceId == part.Id),
                    RequiresReview = assembly.Anchors.Any(a => a.OccurrenceId == part.Id && a.RequiresReview),
                    ConnectionRequiresReview = Brinelor.Desktop.Cad.CadDesignSession.IsConnectionReviewPending(assembly, part.Id),
                    IsVisible = definition.OutputIds.Any(id => _session.Document.GetRequiredObject(id).IsVisible),
                    HasChildren = assembly.Connections.Any(c => c.ParentId == part.Id)
                };
                // An equal existing entry is reused, so the bound list keeps the same object when
                // nothing changed; every displayed field is compared.
                var existing = AssemblyParts.FirstOrDefault(x => x.Id == choice.Id);
                if (existing is not null && existing.Name == choice.Name && existing.Purpose == choice.Purpose && existing.Depth == choice.Depth && existing.IsGrounded == choice.IsGrounded && existing.IsSourceLocked == choice.IsSourceLocked && existing.ParentName == choice.ParentName && existing.AnchorCount == choice.AnchorCount && existing.RequiresReview == choice.RequiresReview && existing.ConnectionRequiresReview == choice.ConnectionRequiresReview && existing.IsVisible == choice.IsVisible && existing.HasChildren == choice.HasChildren)
                    choice = existing;
                // The language is refreshed even on reused entries.
                choice.RefreshLanguage(CadTexts);
                return choice;
            }
            // Because unchanged entries are the same objects, an unchanged tree passes
            // SequenceEqual and the property is not reassigned.
            if (!AssemblyParts.SequenceEqual(choices))
            {
                AssemblyParts = choices;
            }
            var selecting2 = _selectingAssembly;
            _selectingAssembly = true;
            try { SelectedAssemblyPart = AssemblyParts.FirstOrDefault(part => part.Id == selectedId); }
            finally { _selectingAssembly = selecting2; }
            // A newly chosen part loads its name, purpose and move fields; otherwise the move
            // fields are resynchronized with true.
            if (selectedId != previousId && SelectedAssemblyPart is { } selected)
            {
                AssemblyName = selected.Name;
                AssemblyPurpose = selected.Purpose;
                InitializeAssemblyMoveFields();
            }
            else
            {
                SynchronizeAssemblyMoveFields(true);
            }
            // The parent is restored by id and becomes null if that part is gone.
            AssemblyParent = AssemblyParts.FirstOrDefault(part => part.Id == parentId);
            // Outputs owned by any definition are excluded, so the count shows only unregistered
            // output roots.
            var owned = assembly?.Definitions.SelectMany(item => item.OutputIds).ToHashSet() ?? [];
            var outputRoots = CadAssemblyService.OutputRoots(_session.Document)
                .Where(id => !owned.Contains(id)).ToArray();
            // A failed registration preview does not stop the refresh; the summary shows the
            // reason and the root count instead.
            try
            {
                var regional = CadAssemblyService.RegistrationOutputs(_session.Document, _session.Document.SelectedObjectIds);
                SetAssemblyRegistrationSummary("Design.Assembly.Ui.Status.RegistrationPreview",
                    string.Join(", ", regional.Select(id => _session.Document.GetRequiredObject(id).Name)), outputRoots.Length);
            }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
            {
                SetAssemblyRegistrationSummary("Design.Assembly.Ui.Status.RegistrationUnavailable", outputRoots.Length,
                    AssemblyFailureText(error));
            }
            OnPropertyChanged(nameof(CanEditAssembly));
            OnPropertyChanged(nameof(CanRegisterAssembly));
            OnPropertyChanged(nameof(HasAssembly));
            RefreshAssemblyBatches();
            RefreshAssemblyPlacement();
            RefreshAssemblySteps();
            OnPropertyChanged(nameof(AssemblyViews));
            RefreshAssemblySourceChoices();
            NotifyAssemblyCompact();
        }
        finally { _selectingAssembly = selecting; }
    }

    /// <summary>零件三级树中可见的行；折叠已登记零件时附带的直接输出不会随父行藏起。</summary>
    public IReadOnlyList<AssemblyPartChoice> VisibleAssemblyParts
    {
        // Cached; a null cache forces a rebuild. collapsedDepth holds the depth of the nearest
        // collapsed row above, and deeper rows are skipped. For example, with depths 0,1,2,1 and
        // the first depth-1 row collapsed, the depth-2 row is hidden and the second depth-1 row is
        // shown. SetExpanded and SetTreeVisible run on every row, hidden ones included.
        get
        {
            if (_visibleAssemblyParts is not null)
            {
                return _visibleAssemblyParts;
            }
            var visible = new List<AssemblyPartChoice>();
            var collapsedDepth = int.MaxValue;
            foreach (var part in AssemblyParts)
            {
                part.SetExpanded(!_collapsedAssemblyParts.Contains(part.Id));
                part.SetTreeVisible(part.Depth <= collapsedDepth);
                if (part.Depth > collapsedDepth)
                {
                    continue;
                }
                // A row at or above the collapsed depth ends the hidden run; if this row is itself
                // collapsed, a new run starts just below.
                collapsedDepth = int.MaxValue;
                visible.Add(part);
                if (_collapsedAssemblyParts.Contains(part.Id))
                {
                    collapsedDepth = part.Depth;
                }
            }
            return _visibleAssemblyParts = visible;
        }
    }

    public void ToggleAssemblyTree(AssemblyPartChoice part)
    {
        // Add returns false when the id is already collapsed, so this toggles the membership.
        if (!_collapsedAssemblyParts.Add(part.Id))
        {
            _collapsedAssemblyParts.Remove(part.Id);
        }
        // The cache is rebuilt before the notification, so the row flags are already updated when
        // bindings read the list.
        _visibleAssemblyParts = null;
        _ = VisibleAssemblyParts;
        OnPropertyChanged(nameof(VisibleAssemblyParts));
    }

    /// <summary>位置与姿态是一个向量，但它们的单位和参考系不同，不能当作一组抽象数字展示。</summary>
    public IReadOnlyList<AssemblyVectorRow> AssemblyVectorRows
    {
        get
        {
            // Labels are picked by action id and matched to the triples of AssemblyValues by
            // position, so AssemblyValues must not hold more triples than the action has labels.
            // For example, 7 values give two vector rows and one scalar.
            var labels = AssemblyAction?.Id switch
            {
                "anchor" => new[] { CadTexts["Design.Assembly.Ui.Origin"], CadTexts["Design.Assembly.Ui.MainAxis"], CadTexts["Design.Assembly.Ui.Transverse"] },
                "rotate-step" => new[] { CadTexts["Design.Assembly.Ui.Origin"], CadTexts["Design.Assembly.Ui.Axis"] },
                "translate-step" => new[] { CadTexts["Design.Assembly.Ui.Translation"] },
                "mate" => new[] { CadTexts["Design.Assembly.Ui.Offset"], CadTexts["Design.Assembly.Ui.Rotation"] },
                _ => new[] { CadTexts["Design.Assembly.Ui.Position"], CadTexts["Design.Assembly.Ui.Rotation"] }
            };
            return Enumerable.Range(0, AssemblyValues.Count / 3)
                .Select(i => new AssemblyVectorRow(
                    labels[i],
                    string.IsNullOrEmpty(AssemblyValues[i * 3].Unit) ? "—" : AssemblyValues[i * 3].Unit,
                    AssemblyValues[i * 3], AssemblyValues[i * 3 + 1], AssemblyValues[i * 3 + 2])).ToArray();
        }
    }

    /// <summary>运动时间是标量，单独展示，避免绑定时混用矢量索引。</summary>
    public IReadOnlyList<AssemblyNumberField> AssemblyScalarValues =>
        AssemblyValues.Skip(AssemblyValues.Count / 3 * 3).ToArray();

    /// <summary>
    /// For the move action, values are editable only when the pose itself is editable.
    /// </summary>
    public bool CanEditAssemblyValues =>
        CanEditAssembly && (AssemblyAction?.Id != "move" || AssemblyPoseEditable);

    /// <summary>动作区只服务移动位姿；登记、限位、形状与说明由对应抽屉集中维护。</summary>
    public bool AssemblyPoseTask => AssemblyPlacementSection && SelectedAssemblyPart is not null && AssemblyAction?.Id == "move";

    /// <summary>行项删除是针对被选对象的显式动作；空选择时保持无操作，而不是改变树选择语义。</summary>
    public bool AssemblyHasSelectedPart => AssemblyPlacementSection && HasAssemblyPartSelection;

    public bool HasAssemblyPartSelection => SelectedAssemblyPart is not null;

    /// <summary>
    /// Only a part that is not grounded and is not the child of any connection has a freely
    /// editable pose; Single throws if the occurrence is missing.
    /// </summary>
    private bool AssemblyPoseEditable => SelectedAssemblyPart is { } part
        && _session.Document.Assembly?.Occurrences.Single(p => p.Id == part.Id) is { IsGrounded: false } occurrence
        && !(_session.Document.Assembly?.Connections.Any(connection => connection.ChildId == part.Id) ?? false);

    public string AssemblyPoseHint => SelectedAssemblyPart is null
        ? CadTexts["Design.Assembly.Ui.PoseHint1"]
        : AssemblyPoseEditable ? CadTexts["Design.Assembly.Ui.PoseHint2"] : CadTexts["Design.Assembly.Ui.PoseHint3"];

    /// <summary>这是非对话框任务的取消动作；只有移动位姿拥有待取消的独立输入。</summary>
    [RelayCommand]
    private void CancelAssemblyPoseInput()
    {
        // Only the move action has pending input; the fields are resynchronized with false and the
        // error is cleared.
        if (AssemblyAction?.Id != "move")
        {
            return;
        }
        SynchronizeAssemblyMoveFields(false);
        AssemblyError = "";
    }

    private void NotifyAssemblyCompact()
    {
        OnPropertyChanged(nameof(AssemblyShowOverview));
        OnPropertyChanged(nameof(AssemblyShowRegistration));
        OnPropertyChanged(nameof(AssemblyParametersSection));
        OnPropertyChanged(nameof(AssemblyHasSelectedPart));
        OnPropertyChanged(nameof(HasAssemblyPartSelection));
        OnPropertyChanged(nameof(CanEditAssemblyValues));
        OnPropertyChanged(nameof(AssemblyPoseHint));
        OnPropertyChanged(nameof(AssemblySelectionHint));
        OnPropertyChanged(nameof(AssemblyPoseTask));
    }

    public string AssemblyRemovalTitle => CadTexts["Design.Assembly.Ui.RemovalTitle1"];

    public string AssemblyRemovalMessage
    {
        get
        {
            // The counts come from the baseline captured for the dialog, not from the live
            // document, so they describe what the user saw.
            var assembly = _assemblyRemovalBaseline?.Assembly;
            if (assembly is null)
            {
                return "";
            }
            var id = _assemblyRemovalPartId;
            // Counts connections at either end, the part's anchors, steps targeting it, and print
            // placements across all layouts and batches.
            var connections = assembly.Connections.Count(c => c.ParentId == id || c.ChildId == id);
            var anchors = assembly.Anchors.Count(anchor => anchor.OccurrenceId == id);
            var steps = assembly.ExplosionSteps.Count(step => step.Targets.Contains(id));
            var placements = assembly.PrintLayouts.SelectMany(layout => layout.Batches)
                .SelectMany(batch => batch.Placements)
                .Count(placement => placement.OccurrenceId == id);
            return CadTexts.Format("Design.Assembly.Ui.Detail.Removal", connections, anchors, steps, placements);
        }
    }

    [RelayCommand]
    private void ConfirmAssemblyRemoval()
    {
        RunAssemblyEdit(() =>
        {
            // A document that changed since the dialog opened throws inside the edit action, so
            // impact counts that are out of date cannot be confirmed.
            if (_assemblyRemovalBaseline?.ProjectId != _session.Document.ProjectId
                || _assemblyRemovalBaseline.Revision != _session.Document.Revision)
            {
                throw new InvalidOperationException("工程已改变，请重新查看取消登记的影响。");
            }
            _session.UnregisterAssemblyPart(_assemblyRemovalPartId, true);
            CloseAssemblyRemoval();
        }, false);
    }

    [RelayCommand]
    private void CloseAssemblyRemoval()
    {
        IsAssemblyRemovalOpen = false;
        _assemblyRemovalBaseline = null;
    }

    public string AssemblyShapeNoticeTitle =>
        CadTexts["Design.Assembly.Ui.ShapeNoticeTitle1"];
    public string AssemblyShapeNoticeMessage =>
        CadTexts["Design.Assembly.Ui.ShapeNoticeMessage1"];

    /// <summary>
    /// Returns true to proceed when there is no assembly or when the copy was already confirmed.
    /// Otherwise it records the current document as the baseline, opens the notice and returns
    /// false.
    /// </summary>
    private bool ConfirmAssemblyShapeCopy()
    {
        if (_session.Document.Assembly is null || _assemblyShapeCopyConfirmed)
        {
            return true;
        }
        _assemblyShapeBaseline = _session.Document;
        IsAssemblyShapeNoticeOpen = true;
        return false;
    }

    /// <summary>选择同一对象复制时先保存输出对象；使用区域不会改变被选输出。</summary>
    private static IReadOnlySet<Guid> GetAssemblyShapeCopySelection(CadDocument document)
    {
        // Expands the selection with every output of any definition that owns a selected object,
        // then with whole groups that share a member with the set and contain a RawFileOriginal
        // object.
        var ids = document.SelectedObjectIds.ToHashSet();
        var assembly = document.Assembly;
        if (assembly is null)
        {
            return ids;
        }
        foreach (var definition in assembly.Definitions.Where(d => d.OutputIds.Any(ids.Contains)))
        {
            ids.UnionWith(definition.OutputIds);
        }
        bool grew;
        // Repeats until the set stops growing, because members added from one group can bring in
        // further groups.
        do
        {
            var count = ids.Count;
            foreach (var group in document.Groups.Where(g => g.MemberObjectIds.Any(ids.Contains)
                && g.MemberObjectIds.Any(id => document.Objects.Any(o => o.Id == id && o.Role == CadObjectRole.RawFileOriginal))))
            {
                ids.UnionWith(group.MemberObjectIds);
            }
            grew = count != ids.Count;
        } while (grew);
        return ids;
    }

    [RelayCommand]
    private async Task ConfirmAssemblyShapeNoticeAsync(CancellationToken token)
    {
        var baseline = _assemblyShapeBaseline;
        // Proceeds only when the baseline exists and its project id, revision and selected ids all
        // still match the live document.
        if (baseline is null
            || baseline.ProjectId != _session.Document.ProjectId
            || baseline.Revision != _session.Document.Revision
            || !baseline.SelectedObjectIds.SetEquals(_session.Document.SelectedObjectIds))
        {
            AssemblyError = CadTexts["Design.Assembly.Ui.Error.ShapeSourceChanged"];
            CloseAssemblyShapeNotice();
            return;
        }
        IsAssemblyShapeNoticeOpen = false;
        // While this flag is set, ConfirmAssemblyShapeCopy returns true without reopening the
        // notice; finally clears it together with the baseline.
        _assemblyShapeCopyConfirmed = true;
        try
        {
            await SaveCadSelectionAsCustomShapeAsync(token);
        }
        finally
        {
            _assemblyShapeCopyConfirmed = false;
            _assemblyShapeBaseline = null;
        }
    }

    [RelayCommand]
    private void CloseAssemblyShapeNotice()
    {
        IsAssemblyShapeNoticeOpen = false;
        _assemblyShapeBaseline = null;
    }

    public string AssemblyExplosionHint => CadTexts["Design.Assembly.Ui.ExplosionHint1"];
    /// <summary>
    /// Total of all step durations; 0 when there is no assembly.
    /// </summary>
    public double AssemblyExplosionDuration => _session.Document.Assembly?.ExplosionSteps.Sum(x => x.DurationSeconds) ?? 0;
    public string AssemblyPlayText => CadTexts["Design.Assembly.Ui.PlayText1"];
    public string AssemblyReverseText => CadTexts["Design.Assembly.Ui.ReverseText1"];
    public string AssemblyPauseText => CadTexts["Design.Assembly.Ui.PauseText1"];
    public string AssemblyResetText => CadTexts["Design.Assembly.Ui.ResetText1"];
    public string AssemblyPreviousText => CadTexts["Design.Assembly.Ui.PreviousText1"];
    public string AssemblyNextText => CadTexts["Design.Assembly.Ui.NextText1"];
    public string AssemblyDeleteStepText => CadTexts["Design.Assembly.Ui.DeleteStepText1"];
    public string AssemblyMoveStepText => CadTexts["Design.Assembly.Ui.MoveStepText1"];
    public string AssemblyRenameStepText => CadTexts["Design.Assembly.Ui.RenameStepText1"];
    public string AssemblyDescendantsText => CadTexts["Design.Assembly.Ui.DescendantsText1"];
    public string AssemblyDurationText => CadTexts["Design.Assembly.Ui.DurationText1"];
    public string AssemblyDescriptionText => CadTexts["Design.Assembly.Ui.DescriptionText1"];

    private void RefreshAssemblySteps()
    {
        // The selected step and the expanded rows are restored by id after the rebuild.
        var selected = AssemblyStep?.Id;
        AssemblySteps = _session.Document.Assembly?.ExplosionSteps
            .Select((x, i) => new AssemblyStepChoice(x.Id, x.Name)
            {
                DisplayMessage = DesktopDisplayMessage.Resource("Design.Assembly.Ui.Detail.Step",
                    i + 1, x.Name, x.DurationSeconds, x.Targets.Count)
            }).ToArray() ?? [];
        AssemblyStep = AssemblySteps.FirstOrDefault(x => x.Id == selected);
        var expanded = AssemblyStepRows.Where(row => row.IsExpanded).Select(row => row.Id).ToHashSet();
        var partNames = AssemblyParts.ToDictionary(part => part.Id, part => part.Name);
        // A target without a part name shows the first 8 hex digits of its id.
        AssemblyStepRows = _session.Document.Assembly?.ExplosionSteps
            .Select((x, i) => new AssemblyStepRow(x, _session.Document.Revision, i)
            {
                IsExpanded = expanded.Contains(x.Id),
                TargetNames = string.Join(", ", x.Targets.Select(j => partNames.GetValueOrDefault(j, j.ToString("N")[..8])))
            }).ToArray() ?? [];
        foreach (var step in AssemblySteps)
        {
            step.RefreshLanguage(CadTexts);
        }
        foreach (var row in AssemblyStepRows)
        {
            row.RefreshLanguage(CadTexts);
        }
        OnPropertyChanged(nameof(AssemblyExplosionDuration));
        OnPropertyChanged(nameof(AssemblyTimelineText));
        RefreshAssemblyPlaybackStep();
    }

    [RelayCommand] private void PlayAssembly() => BeginAssemblyPlayback(1);
    [RelayCommand] private void ReverseAssembly() => BeginAssemblyPlayback(-1);
    [RelayCommand]
    private void PauseAssembly()
    {
        // Stops both the playback and its clock.
        _assemblyPlayback?.Stop();
        _assemblyPlaybackClock.Stop();
        NotifyAssemblyPresentation();
    }

    [RelayCommand]
    private void ResetAssembly()
    {
        PauseAssembly();
        AssemblyExplosionTime = 0;
        AssemblyViewActive = true;
    }

    [RelayCommand] private void PreviousAssemblyStep() => JumpAssemblyStep(-1);
    [RelayCommand] private void NextAssemblyStep() => JumpAssemblyStep(1);

    /// <summary>
    /// Boundaries are running totals of step durations: durations 2 and 3 give 0, 2 and 5. Next
    /// from 2 goes to 5, and from 5 it falls back to the total of 5. Previous from 2 goes to 0, and
    /// from 0 it falls back to the default 0. The 1e-8 margin makes a time sitting on a boundary
    /// move on to the neighbouring boundary.
    /// </summary>
    private void JumpAssemblyStep(int direction)
    {
        PauseAssembly();
        var total = 0.0;
        var boundaries = new List<double> { 0 };
        foreach (var step in _session.Document.Assembly?.ExplosionSteps ?? [])
        {
            total += step.DurationSeconds;
            boundaries.Add(total);
        }
        AssemblyExplosionTime = direction > 0
            ? boundaries.FirstOrDefault(x => x > AssemblyExplosionTime + 1e-8, total)
            : boundaries.LastOrDefault(x => x < AssemblyExplosionTime - 1e-8);
    }
}
