using Avalonia;
using CommunityToolkit.Mvvm.Input;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.SplitCollar;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Workspace;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel
{
    private (string Key, IReadOnlyList<(int Index, SplitCollarFix Fix)> Items)? _sclFixes;
    private CadPartSetTemplateInstance? _sclVersionBase;
    private CancellationTokenSource? _sclFixCancel;
    private string? _sclFixKey;
    private Task? _sclCardTask;
    private const string SplitCollarCardIdPrefix = "Design.SplitCollar.Card.";
    private TemplateEditSession<CadPartSetTemplateInstance>? _sclCardCommandsEdit;

    private async Task FindSplitCollarFixesAsync(
        TemplateSettingsViewModel vm,
        SplitCollarEvaluation model,
        string key,
        CancellationToken token)
    {
        // This task can outlive a project switch, so the owning project
        // is captured up front and compared once the search completes.
        var owner = CadProjectOwner;
        try
        {
            var items = await Task.Run<IReadOnlyList<(int, SplitCollarFix)>>(() =>
            {
                var list = new List<(int, SplitCollarFix)>();
                // Up to three fixes for each of the first three issues,
                // skipping any fix whose action is already listed.
                var targets = model.Errors.Take(3).ToList();
                for (var i = 0; i < targets.Count; i++)
                {
                    // Cancellation is checked only between issues. A single Candidates enumeration
                    // runs to completion once it has started.
                    token.ThrowIfCancellationRequested();
                    var taken = 0;
                    foreach (var fix in SplitCollarFixes.Candidates(model, targets[i]))
                    {
                        if (taken >= 3)
                        {
                            break;
                        }

                        // Deduplication works across all issues, not just within this one. A fix
                        // whose action an earlier issue already listed does not count toward this
                        // issue's three.
                        if (!list.Any(x => SplitCollarFixAction(x.Item2) == SplitCollarFixAction(fix)))
                        {
                            list.Add((i, fix));
                            taken++;
                        }
                    }
                }

                return list;
            }, token);
            // Results are dropped if the search was cancelled, if the panel it was started for has
            // since been replaced, or if a newer search key has taken over.
            if (token.IsCancellationRequested
                || vm != _sclPanel
                || _sclFixKey != key)
            {
                return;
            }

            var now = CadProjectOwner;
            // After a project switch the fixes belong to another project. The pending state is
            // cleared and the panel is refreshed without storing the fixes.
            if (owner.Item1 != now.Item1 || owner.Item2 != now.Item2)
            {
                _sclFixCancel = null;
                _sclFixKey = null;
                RefreshSplitCollarPanel();
                return;
            }

            _sclFixes = (key, items);
            _sclFixCancel = null;
            RefreshSplitCollarPanel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // superseded; the newer task owns the panel now
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException)
        {
            // A failed search only reports an empty fix list when it still owns the panel and the
            // key. A stale failure changes nothing.
            if (vm != _sclPanel
                || _sclFixKey != key)
            {
                return;
            }

            // An empty list stored under the key marks the search as finished, so it is not shown
            // as still running.
            _sclFixes = (key, Array.Empty<(int, SplitCollarFix)>());
            _sclFixCancel = null;
            RefreshSplitCollarPanel();
        }
    }

    /// <summary>
    /// If the message text resolves to nothing, the generic invalid-state key is used instead, so
    /// the failure status always has some text.
    /// </summary>
    private static string SplitCollarFailureKey
        => TemplateUiText.Resolve(
            "Design.SplitCollar.Host.MeshFailed",
            "The part could not be shown for checking. It still loads from your file.")
            .Length > 0
               ? "Design.SplitCollar.Host.MeshFailed"
               : "Error.Detail.InvalidState";

    /// <summary>
    /// A frozen snapshot of the current localized status, so the click
    /// refreshes (language change, state transitions) re-render it in
    /// the new language instead of keeping the first capture.
    /// </summary>
    private static void SclStatus(
        TemplateSettingsViewModel vm,
        string key,
        params object[] arguments)
    {
        // The arguments are copied so the deferred lambda formats with the values from the time of
        // the call, even if the caller's array is changed later.
        var frozen = arguments.ToArray();
        vm.SetLocalizedStatus(() => SclF(key, frozen));
    }

    private IReadOnlyList<DeskPlateLine> SplitCollarPlanDetails(
        SplitCollarSwitchPlan plan,
        string idPrefix)
    {
        var lines = new List<DeskPlateLine>();
        lines.AddRange(plan.Lines.Select((line, i) =>
            new DeskPlateLine(
                SclT("Design.SplitCollar.Switch.Line"),
                SplitCollarArgumentText(line),
                idPrefix + i.ToString(CultureInfo.InvariantCulture))
            { WrapLabel = true }));
        if (plan.ScopeConflict)
        {
            lines.Add(new DeskPlateLine(
                SclT("Design.SplitCollar.Switch.Blocked"),
                SclT("Design.SplitCollar.Switch.ScopeConflict"),
                idPrefix + "ScopeConflict")
            { WrapLabel = true });
        }

        lines.Add(new DeskPlateLine(
            SclT("Design.SplitCollar.Switch.Verify"),
            SplitCollarArgumentText(SplitCollarParameterResolver.Phrase("switch.cancel")),
            idPrefix + "Verify")
        { WrapLabel = true });
        return lines;
    }

    /// <summary>
    /// The device the running preview reports to the user: a recorded build
    /// machine keeps its confirmed slice profile; a device without one stays
    /// a reference size and is called that everywhere. The heuristic never
    /// applies here — a match the printer model did not confirm would turn
    /// the same volume into a wrong per-axis ceiling.
    /// </summary>
    internal SplitCollarDevice SplitCollarOutputDevice()
    {
        if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice
            && _currentSlicingTarget is { Width: { } width, Depth: { } depth, Height: { } height } target)
        {
            // The device id falls back to StableKey when the target has no SourceId, so the id is
            // never empty.
            var id = target.SourceId is { Length: > 0 }
                ? target.SourceId!
                : target.StableKey;
            var available = ReferenceWorkspaceOptions.Where(option =>
                    option.Mode == CadReferenceWorkspaceMode.PrinterProfile
                    && option.IsAvailable
                    && option.SourceId is { Length: > 0 }
                    && option.SourceId == target.SourceId)
                .ToArray();
            // A profile id is reported only when exactly one available build machine has the same
            // SourceId. Zero matches or several matches both leave the device unmapped.
            var profileId = available.Length == 1 ? available[0].SourceId : null;
            var status = profileId is not null
                ? SclT("Design.SplitCollar.Output.DeviceMapped")
                : SclT(target.SourceId is { Length: > 0 }
                    ? "Design.SplitCollar.Output.DeviceUnmapped"
                    : "Design.SplitCollar.Output.DeviceNoProfile");
            var display = target.SourceDisplayName ?? target.Name;
            return new SplitCollarDevice(id, display, profileId, status, width, depth, height);
        }

        // Without a slicing target that has all three dimensions, the preview build volume is used
        // as a reference size with no profile id. The display name also serves as the device id.
        var volume = _previewBuildVolume;
        var name = PreviewPrinterDisplayName
                   ?? SclT("Design.SplitCollar.Output.DesignReference");
        return new SplitCollarDevice(
            name,
            name,
            null,
            SclT("Design.SplitCollar.Output.DeviceReferenceOnly"),
            volume.Width,
            volume.Depth,
            volume.Height);
    }

    internal IReadOnlyDictionary<string, TemplateParameterValue>? SplitCollarDraftValues =>
        _sclPanel is null ? null : SplitCollarValues();

    internal static IReadOnlyList<string> SplitCollarStructureCardKeys { get; } =
        SplitCollarTemplateDefinition.Structures
            .ToArray();

    internal static IReadOnlyList<string> SplitCollarPresetCardKeys =>
        SplitCollarTemplateDefinition.PresetIds;

    /// <summary>
    /// The cache tag of the card drawings: the current theme variant and
    /// the current language.
    /// </summary>
    internal static string SplitCollarCardCacheKey =>
        Application.Current?.ActualThemeVariant?.ToString() + "|" + UiTexts.LanguageCode;

    /// <summary>
    /// Cover-generation input for one card. A preset key is used as is; a
    /// structure key uses the first manifest preset built on that structure.
    /// </summary>
    private static Dictionary<string, TemplateParameterValue> SplitCollarCardValues(string key)
    {
        return SplitCollarTemplateDefinition.CreatePreset(
            SplitCollarTemplateDefinition.IsStructure(key)
                ? SplitCollarTemplateDefinition.PresetIds.First(
                    p => SplitCollarTemplateDefinition.StructureKey(
                        SplitCollarTemplateDefinition.PresetStructure(p)) == key)
                : key);
    }

    /// <summary>
    /// The display name of a card shown without a label. A preset sits
    /// inside an anonymous group whose single header is its recommendation,
    /// so its name has to live in the button itself; resolving it through
    /// <see cref="SplitCollarPresetName"/> keeps one authored source while
    /// the recommended preset carries its contract tag.
    /// </summary>
    private static string SplitCollarCardName(string key)
    {
        if (SplitCollarTemplateDefinition.IsStructure(key))
        {
            return SplitCollarStructureName(key);
        }

        // Only the preset P01 gets the recommended bracket added to its name.
        return key == "P01"
            ? SplitCollarWithBracket(SplitCollarPresetName(key), "Design.SplitCollar.Preset.Recommended")
            : SplitCollarPresetName(key);
    }

    /// <summary>
    /// The floor plan of one solved part set: the sections of its parts
    /// with the bore as a reference outline. A value the resolver rejects,
    /// or a solve that throws for a degenerate combination of values,
    /// leaves the button empty.
    /// </summary>
    internal static DoorSignCover? SplitCollarCardCover(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The labelled plate and the anonymous grid must never disagree:
        // a display-equivalent edit resolves to a different cached cover
        // under the raw input key while both states show the same drawing.
        var canonicalKey = SplitCollarParameterResolver.Canonical(values);
        if (SplitCollarCardCovers.TryGetValue(canonicalKey, out var cached))
        {
            return cached;
        }

        // The cache is bounded; once it holds 16 covers it starts over.
        if (SplitCollarCardCovers.Count >= 16)
        {
            SplitCollarCardCovers.Clear();
        }

        var cover = BuildSplitCollarCardCover(values);
        // A null cover is cached too, so a combination that cannot be drawn is not solved again on
        // the next lookup.
        SplitCollarCardCovers[canonicalKey] = cover;
        return cover;
    }

    private static DoorSignCover? BuildSplitCollarCardCover(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        try
        {
            var spec = SplitCollarParameterResolver.Resolve(values);
            if (!spec.StructureSupported || spec.GeometryBlocked)
            {
                // A structure this release cannot solve is not drawn; the
                // card keeps its title and an empty button.
                return null;
            }

            var sections = SplitCollarSection.Members(spec.Chain);
            if (sections.Count == 0 || sections.Any(s => !s.Supported || s.Points.Count < 3))
            {
                // A degenerate section has no sound outline; the card falls
                // back to its empty button.
                return null;
            }

            var polygons = sections
                .Select(s => s.Points.Select(p => new Vector2((float)p.X, (float)p.Y)).ToArray())
                .ToArray();
            double minX = polygons.SelectMany(p => p).Min(p => p.X);
            double maxX = polygons.SelectMany(p => p).Max(p => p.X);
            double minY = polygons.SelectMany(p => p).Min(p => p.Y);
            double maxY = polygons.SelectMany(p => p).Max(p => p.Y);
            // The negated comparisons also reject NaN bounds, not only zero width or zero height.
            if (!(maxX > minX) || !(maxY > minY))
            {
                // A section without area is no floor plan worth drawing.
                return null;
            }

            // The bore is a reference circle, not a polygon section, so it
            // rides along as a 49-point outline.
            var bore = spec.Chain.BoreRadius;
            // 49 points over 48 steps make the last point equal to the first at angle 2π, which
            // closes the circle. A zero, negative or non-finite radius gives no reference line.
            var reference = bore > 0 && double.IsFinite(bore)
                ? Enumerable.Range(0, 49)
                    .Select(i => new Vector2(
                        (float)(bore * Math.Cos(2 * Math.PI * i / 48)),
                        (float)(bore * Math.Sin(2 * Math.PI * i / 48))))
                    .ToArray()
                : Array.Empty<Vector2>();
            return new DoorSignCover(
                polygons,
                Array.Empty<Vector2[]>(),
                null,
                minX,
                minY,
                maxX - minX,
                maxY - minY)
            {
                ReferenceLine = reference.Length > 0 ? reference : null
            };
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or InvalidDataException)
        {
            // A value the resolver could not reduce, or a section a solver
            // section class refused: this card is simply left without its
            // drawing rather than taking the grid down.
            return null;
        }
    }

    private IReadOnlyList<DeskPlateImage> SplitCollarCardImages(
        IReadOnlyList<string> keys)
    {
        // Only same-theme covers: the floor plan and how it reads differ
        // between themes, and a swapped-in stale drawing briefly shows the
        // wrong contrast. The tag is recomputed so a user-initiated theme
        // switch keeps its guarantee. A structure card keys by the catalog
        // name, a preset card by its id (they live in different namespaces).
        var imagesKey = string.Join(",", keys);
        var tag = SplitCollarCardCacheKey;
        if (_sclCardImages.TryGetValue(imagesKey, out var cached)
            && cached.Item1 == tag)
        {
            return cached.Item2;
        }

        var covered = new List<(string Key, DoorSignCover Cover)>();
        foreach (var key in keys)
        {
            // A key whose cover was cached as null still counts as found here and is only filtered
            // out later. Only a key that is completely missing starts a warm-up.
            if (!SplitCollarCardCovers.TryGetValue(
                    SplitCollarParameterResolver.Canonical(SplitCollarCardValues(key)),
                    out var cover))
            {
                // No drawing yet: warm every card once, off the UI
                // thread, and let the completed redraw refresh the grid.
                if (_sclCardTask is null || _sclCardTask.IsCompleted)
                {
                    // A new warm-up starts only when none is running, so repeated redraws do not
                    // pile up tasks.
                    _sclCardTask = WarmSplitCollarCardsAsync();
                }

                // As soon as any card is missing, the method returns nothing for the whole set
                // rather than showing a partial grid. The empty result is not cached.
                return Array.Empty<DeskPlateImage>();
            }
            else
            {
                covered.Add((key, cover));
            }
        }

        var images = covered
            .Where(candidate => candidate.Cover is not null)
            .Select(candidate => new DeskPlateImage(
                SplitCollarCardImage(candidate.Cover!),
                SplitCollarCardName(candidate.Key),
                SplitCollarCardIdPrefix + candidate.Key))
            .ToArray();
        // The images are cached together with the tag they were built under. A theme or language
        // change then misses the cache on the next call.
        _sclCardImages[imagesKey] = (tag, images);
        return images;
    }

    /// <summary>
    /// Attaches the current card command and selection to drawings already
    /// validated for this exact card set and cache tag. The unchanged list
    /// is returned as is when nothing differs.
    /// </summary>
    private IReadOnlyList<DeskPlateImage> SplitCollarCardButtons(
        IReadOnlyList<DeskPlateImage> kept,
        IReadOnlyList<string> keys,
        string? current)
    {
        // Cached commands are tied to the edit session that created them. When the session
        // changes, the whole cache is dropped so that no button keeps firing into an old session.
        if (!ReferenceEquals(_sclCardCommandsEdit, _sclEdit))
        {
            _sclCardCommands.Clear();
            _sclCardCommandsEdit = _sclEdit;
        }

        var images = SplitCollarCardImages(keys)
            .Select(image =>
            {
                // The key is recovered by stripping the prefix that SplitCollarCardImages put on
                // the AutomationId. Both sides have to use the same SplitCollarCardIdPrefix.
                var key = image.AutomationId[SplitCollarCardIdPrefix.Length..];
                return image with { Command = SplitCollarCardCommand(key), IsSelected = key == current };
            }).ToArray();
        // SequenceEqual relies on the record equality of DeskPlateImage. When every card still has
        // the same command and selection, the original list instance comes back, so a caller can
        // detect "no change" by reference.
        return kept.SequenceEqual(images) ? kept : images;
    }

    private ICommand SplitCollarCardCommand(string key)
    {
        if (_sclCardCommands.TryGetValue(key, out var command))
        {
            return command;
        }

        var edit = _sclEdit;
        // The command captures the session that is current when it is created. A click that
        // arrives after the session has been replaced becomes a completed no-op instead of editing
        // the new session.
        command = new AsyncRelayCommand(() =>
            ReferenceEquals(edit, _sclEdit)
                ? ClickSplitCollarCardAsync(key)
                : Task.CompletedTask);
        _sclCardCommands[key] = command;
        return command;
    }

    internal Task ClickSplitCollarCardAsync(string key)
    {
        return SplitCollarTemplateDefinition.IsStructure(key)
            ? ChangeSplitCollarDimensionAsync("structure", key)
            : ChangeSplitCollarPresetAsync(key);
    }

    internal string? SplitCollarCardImagesKey(IReadOnlyList<string> keys) =>
        _sclCardImages.TryGetValue(string.Join(",", keys), out var cached)
            ? cached.Item1
            : null;

    internal SplitCollarEvaluation? SplitCollarLastEvaluation => _sclLastEvaluation;
    internal (SplitCollarEvaluation Model,
              IReadOnlyDictionary<string, CadMeshData> Meshes,
              IReadOnlyDictionary<string, CadRigidPose> Poses)? SplitCollarDiagnostic => _sclDiagnostic;
    internal SplitCollarLockBlock SplitCollarLockBlockNow => _sclLockBlock;

    /// <summary>Applies a set of values to the current panel as a
    /// correction, the way the panel itself does.</summary>
    /// <param name="values">The fields to set.</param>
    internal void ApplySplitCollarTestSet(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        ApplySplitCollarSet(values, "correction");
    }

    /// <summary>Settles every fire-and-forget piece of the template panel's
    /// work: the live check, the suggestion search and the card covers. The
    /// test seam is tracked directly, not by scraping the localized status
    /// line; an extra pass catches a card start that raced the first await.</summary>
    internal async Task WaitSplitCollarBackgroundAsync()
    {
        // At most eight passes. Each pass waits for a snapshot of the three tasks and stops once
        // none of them was replaced during the wait. A task that keeps restarting ends the loop
        // after the eighth pass without throwing.
        for (var pass = 0; pass < 8; pass++)
        {
            var evaluation = _sclEvaluation;
            var fixes = _sclFixTask;
            var cards = _sclCardTask ?? Task.CompletedTask;
            // The empty continuation absorbs faults and cancellations from the awaited tasks, so
            // waiting never throws on their behalf.
            await Task.WhenAll(evaluation, fixes, cards)
                .ContinueWith(_ => { }, TaskScheduler.Default);
            // Yielding lets any continuation that has just been queued start its replacement task
            // before the references are compared.
            await Task.Yield();
            if (ReferenceEquals(evaluation, _sclEvaluation)
                && ReferenceEquals(fixes, _sclFixTask)
                && ReferenceEquals(
                    cards,
                    _sclCardTask ?? Task.CompletedTask))
            {
                break;
            }
        }
    }

    internal long SplitCollarEditRevision => _sclEdit?.Revision ?? -1;
    internal bool SplitCollarCanOutput => _sclEdit?.CanOutput == true;

    internal Func<CancellationToken, Task>? SplitCollarBuildGate { get; set; }

    internal CadPartSetTemplateInstance? SplitCollarVersionBase => _sclVersionBase;

    internal void ApplySplitCollarSet(
        IReadOnlyDictionary<string, TemplateParameterValue> set,
        string step)
    {
        if (_sclPanel is not { } vm
            || _sclEdit is not { } edit)
        {
            return;
        }

        try
        {
            var clickBefore = SplitCollarValues();
            var corrected = SplitCollarParameterResolver.Apply(
                clickBefore,
                set);
            // Only keys from the set whose corrected value actually differs are applied. The
            // resolver may also change other keys, but those are not written back.
            var changedKeys = set.Keys
                .Where(key => !Equals(clickBefore.GetValueOrDefault(key), corrected.GetValueOrDefault(key)))
                .ToArray();
            // A set that changes nothing writes nothing and does not report a step.
            if (changedKeys.Length == 0)
            {
                return;
            }

            // _sclUpdating is set while the drafts are discarded so that handlers reacting to
            // those field changes can tell the change came from here. The finally block clears it
            // even if discarding throws.
            _sclUpdating = true;
            try
            {
                // The step's own fields are being replaced; they must
                // not evaluate (or reject) the stale in-flight text first.
                foreach (var changed in changedKeys.Where(edit.DraftErrors.ContainsKey).Distinct())
                {
                    edit.ResolveDraft(changed);
                    DiscardSplitCollarFieldDraft(vm, changed);
                }
            }
            finally
            {
                _sclUpdating = false;
            }

            SetSplitCollarValues(changedKeys.ToDictionary(
                key => key,
                key => corrected.GetValueOrDefault(key)
                       ?? new TemplateNumberValue(double.NaN),
                StringComparer.Ordinal));
            // The step is reported with the values from before the change, so it can compare old
            // and new values.
            SplitCollarStepChanged(step, clickBefore);
        }
        catch (Exception error) when (error is NotSupportedException or FormatException
                                          or InvalidOperationException or ArgumentException)
        {
            // Failures from the resolver or from writing the values become a status on the panel
            // instead of propagating out of the click.
            vm.SetFailureStatus(error, false);
        }
    }
}
