/*
 * Works out whether CAD output can carry a second colour, either as an accent overlay on items
 * built from templates or as a colour-change pause at a print height, and turns that into UI state
 * and text. RefreshCadOutputColorChoice rebuilds the per-item pause hints, the merged pause hint,
 * the member heights and the accent block reasons from a document snapshot and projected meshes,
 * then raises change notifications. ResetCadOutputColorChoice clears the same state. The computed
 * properties read these fields, with the selected STL and colour modes, to decide enablement, the
 * disabled reason and the summary. The static helpers prepare accent faces and colour-change hints
 * for slicing and shift accent triangle indices when meshes are concatenated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>
    /// Only its length is read here: with more than one id and the "merged" STL mode, pause logic
    /// switches to the single merged hint.
    /// </summary>
    private Guid[] _cadOutputItemIds = [];
    /// <summary>
    /// Supplies item names for blocked-item lines; when null, names fall back to an empty string.
    /// </summary>
    private CadDocument? _cadOutputItemDocument;
    /// <summary>
    /// Set only when more than one item is projected, otherwise null.
    /// </summary>
    private CadSliceColorChangeHint? _cadOutputMergedPauseHint;

    private bool IsMergedPauseOutput =>
        SelectedCadItemStlMode?.Key == "merged" && _cadOutputItemIds is { Length: > 1 };

    public bool IsCadOutputColorChoiceEnabled
    {
        get
        {
            // In pause mode, separate output is enabled if any item has a pause height, while
            // merged output needs the merged hint itself to have one; every other mode is enabled.
            if (IsPauseColorChoice)
            {
                if (!IsMergedPauseOutput)
                    return _cadOutputPauseHints.Values.Any(static hint => hint.Height.HasValue);
                return _cadOutputMergedPauseHint is { Height: not null };
            }

            return true;
        }
    }

    public string CadOutputColorDisabledReason
    {
        get
        {
            // An empty reason means either that there is nothing to choose or that the choice is
            // usable.
            if (!HasCadOutputColorChoice || IsCadOutputColorChoiceEnabled)
                return string.Empty;

            // A "Mixed" merged hint is explained member by member instead of with the generic
            // no-pause message.
            if (IsMergedPauseOutput && _cadOutputMergedPauseHint?.ReasonKey == "Cad.Output.ColorChange.Mixed")
            {
                return string.Join("\n",
                    new[] { CadTexts["Design.Output.ColorMode.PauseMerged"] }
                        .Concat(MergedPauseMemberLines()));
            }

            return CadTexts["Design.Output.ColorMode.PauseNone"] + "\n" +
                string.Join("\n", PauseBlockedLines());
        }
    }

    public bool IsAccentOutput =>
        HasCadOutputColorChoice && IsCadOutputColorChoiceEnabled &&
        !IsPauseColorChoice && SelectedCadOutputColorMode?.Key == "accent";

    public bool IsPauseOutput =>
        HasCadOutputColorChoice && IsCadOutputColorChoiceEnabled &&
        IsPauseColorChoice && SelectedCadOutputColorMode?.Key == "pause";

    public string CadOutputColorSummary
    {
        get
        {
            if (IsPauseOutput)
            {
                if (IsMergedPauseOutput && _cadOutputMergedPauseHint is { Height: { } mergedHeight })
                {
                    return CadTexts.Format(
                        "Design.Output.ColorMode.Hint.PauseMerged",
                        mergedHeight.ToString("0.##", CultureInfo.CurrentCulture));
                }

                // Distinct pause heights in ascending order, where values closer than 0.001 count
                // as one: 2.0, 2.0004 and 3.5 give 2.0 and 3.5, because 2.0004 is within 0.0004 of
                // the 2.0 already kept.
                var heights = _cadOutputPauseHints.Values
                    .Where(static hint => hint.Height.HasValue)
                    .Select(static hint => hint.Height!.Value)
                    .Order()
                    .Aggregate(new List<double>(), static (all, height) =>
                    {
                        if (!all.Any(existing => Math.Abs(existing - height) < 0.001))
                            all.Add(height);
                        return all;
                    });

                // The heights line comes first, followed by one line for each item whose pause is
                // blocked.
                return string.Join(Environment.NewLine,
                    new[]
                    {
                        CadTexts.Format(
                            "Design.Output.ColorMode.Hint.Pause",
                            string.Join(CadTexts["Cad.Output.Item.NameSeparator"],
                                heights.Select(static height => height.ToString("0.##", CultureInfo.CurrentCulture))))
                    }.Concat(PauseBlockedLines()));
            }

            if (!IsAccentOutput) return string.Empty;

            // The first line depends on the output intent, and any intent other than 3MF or slice
            // gets the STL hint.
            var lines = new List<string>
            {
                CurrentCadOutputIntent switch
                {
                    CadOutputIntent.Export3mf => CadTexts["Design.Output.ColorMode.Hint.ThreeMf"],
                    CadOutputIntent.SendToSlice => CadTexts["Design.Output.ColorMode.Hint.Slice"],
                    _ => CadTexts["Design.Output.ColorMode.Hint.Stl"]
                }
            };

            // ToDictionary throws on a repeated id, so document item ids must be unique here.
            var names = _cadOutputItemDocument?.Items.ToDictionary(static item => item.Id, static item => item.Name) ?? new Dictionary<Guid, string>();
            // Only accent items with a block reason produce a line, and the reason key is
            // localised through CadTexts.
            foreach (var (itemId, (reason, _)) in _cadOutputAccentItems.Where(static entry => entry.Value.BlockReason is not null))
            {
                lines.Add(CadTexts.Format(
                    "Design.Output.ColorMode.Blocked",
                    names.GetValueOrDefault(itemId, ""),
                    CadTexts[reason!]));
            }

            // The engraved hint applies only when sending to the slicer and at least one item is
            // manually engraved.
            if (CurrentCadOutputIntent == CadOutputIntent.SendToSlice &&
                _cadOutputAccentItems.Values.Any(static entry => entry.ManualEngraved))
            {
                lines.Add(CadTexts["Design.Output.ColorMode.EngravedHint"]);
            }

            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Each name comes from OutputItemName when that is non-empty, otherwise from the document,
    /// otherwise an empty string.
    /// </summary>
    private IEnumerable<string> PauseBlockedLines()
    {
        var names = _cadOutputItemDocument?.Items.ToDictionary(static item => item.Id, static item => item.Name) ?? new Dictionary<Guid, string>();
        return _cadOutputPauseHints
            .Where(static entry => entry.Value.ReasonKey is not null)
            .Select(entry => CadTexts.Format(
                "Design.Output.ColorMode.PauseBlocked",
                OutputItemName(entry.Key) is { Length: > 0 } name ? name : names.GetValueOrDefault(entry.Key, ""),
                CadTexts[entry.Value.ReasonKey!]));
    }

    /// <summary>
    /// Each member shows its height to three decimals, or else its note key, defaulting to the
    /// no-suggestion text.
    /// </summary>
    private IEnumerable<string> MergedPauseMemberLines() =>
        _cadOutputMergedPauseMembers.Select(member => CadTexts.Format(
            "Design.Output.ColorMode.PauseMember.Line",
            OutputItemName(member.ItemId),
            member.Height is { } memberHeight
                ? CadTexts.Format("Design.Output.ColorMode.PauseMember.Height",
                    memberHeight.ToString("0.###", CultureInfo.CurrentCulture))
                : CadTexts[member.Note ?? "Design.Output.ColorMode.PauseMember.NoSuggestion"]));

    /// Evaluates, per item, whether the chosen output can use the item's accent overlay
    /// or a colour-change pause.
    internal void RefreshCadOutputColorChoice(
        CadDocument snapshot,
        IReadOnlyList<DesktopDesignItemMesh> projected,
        CadOutputIntent intent)
    {
        // Items whose hint is null are left out, so a missing key means no hint at all.
        _cadOutputPauseHints = projected
            .Select(item => (item.ItemId, Hint: DesktopTemplateAccentOutput.ColorChangeHint(snapshot, item.ItemId, item.Mesh)))
            .Where(static x => x.Hint is not null)
            .ToDictionary(static x => x.ItemId, static x => x.Hint!);
        // The merged hint is computed from converted copies of the per-item hints.
        _cadOutputMergedPauseHint = projected.Count > 1
            ? MergedColorChangeHint(projected, _cadOutputPauseHints.ToDictionary(
                static x => x.Key,
                static x => new CadSliceColorChangeHint(x.Value.Height, x.Value.ReasonKey)))
            : null;
        // The lowest vertex Z across all projected meshes, or 0 when nothing is projected.
        var minimumZ = projected.Count == 0
            ? 0
            : projected.Min(static item => item.Mesh.Vertices.Min(static v => v.Position.Z));
        _cadOutputMergedPauseMembers = projected
            .Select(item =>
            {
                var hint = _cadOutputPauseHints.GetValueOrDefault(item.ItemId);
                // The hint height is moved into the shared frame as the item's own lowest Z plus
                // the height minus the global lowest Z; for example, an item base at 5, a hint of
                // 2 and a global minimum of 1 give 6.
                return (
                    item.ItemId,
                    Height: hint?.Height is { } height
                        ? item.Mesh.Vertices.Min(static v => v.Position.Z) + height - minimumZ
                        : (double?)null,
                    hint?.ReasonKey);
            })
            .ToArray();
        var accents = new Dictionary<Guid, (string? BlockReason, bool ManualEngraved)>();
        foreach (var item in projected)
        {
            // Items without an accent source get no entry, so they are neither blocked nor
            // engraved.
            var source = DesktopTemplateAccentOutput.SourceForItem(snapshot, item.ItemId);
            if (source is null) continue;

            string? reason = null;
            // The accent is blocked as changed when the mesh no longer matches its template, and
            // otherwise blocked for slicing when the source has no planes.
            if (!DesktopTemplateAccentOutput.TryMatchOutput(source.TemplateMesh, item.Mesh, out _))
                reason = "Cad.Output.Accent.Changed";
            else if (intent == CadOutputIntent.SendToSlice
                && source.Planes is not { Count: > 0 })
                reason = "Cad.Output.Accent.NoPlanes";

            accents[item.ItemId] = (reason, source.Engraved);
        }

        _cadOutputAccentItems = accents;
        NotifyCadOutputColorChoice();
    }

    /// <summary>
    /// Every listed property is computed from shared fields, so all of them are raised together
    /// after any change.
    /// </summary>
    private void NotifyCadOutputColorChoice()
    {
        OnPropertyChanged(nameof(CadOutputColorModes));
        OnPropertyChanged(nameof(SelectedCadOutputColorMode));
        OnPropertyChanged(nameof(HasCadOutputColorChoice));
        OnPropertyChanged(nameof(IsCadOutputColorChoiceEnabled));
        OnPropertyChanged(nameof(CadOutputColorDisabledReason));
        OnPropertyChanged(nameof(IsAccentOutput));
        OnPropertyChanged(nameof(IsPauseOutput));
        OnPropertyChanged(nameof(HasCadOutputColorSummary));
        OnPropertyChanged(nameof(CadOutputColorSummary));
    }

    /// <summary>
    /// The selected colour key returns to "single" only when opening; otherwise the user's choice
    /// is kept.
    /// </summary>
    private void ResetCadOutputColorChoice(bool opening)
    {
        _cadOutputAccentItems = new Dictionary<Guid, (string?, bool)>();
        _cadOutputPauseHints = new Dictionary<Guid, DesktopColorChangeHint>();
        _cadOutputMergedPauseHint = null;
        _cadOutputMergedPauseMembers = [];
        if (opening) _selectedCadOutputColorKey = "single";
        NotifyCadOutputColorChoice();
    }

    /// Per-item accent faces for send-to-slice; items without accent triangles are left out.
    private static Dictionary<Guid, DesktopAccentFaces> SliceAccents(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> projected) =>
        projected
            .Select(item => (item.ItemId, Faces: DesktopTemplateAccentOutput.Faces(document, item.ItemId, item.Mesh)))
            .Where(static x => x.Faces is { Triangles.Length: > 0 })
            .ToDictionary(static x => x.ItemId, static x => x.Faces!);

    /// Offsets each accented item's triangle indices into the concatenated mesh built in
    /// projection order, so the accents apply to the merged result.
    internal static DesktopAccentFaces? MergedAccents(
        IReadOnlyList<DesktopDesignItemMesh> projected,
        IReadOnlyDictionary<Guid, DesktopAccentFaces> accents)
    {
        // Triangle indices are collected into one list, and manually engraved triangles into a
        // separate list.
        var merged = new List<int>();
        var manualEngraved = new List<int>();
        var offset = 0;
        var engraved = false;
        foreach (var item in projected)
        {
            if (accents.TryGetValue(item.ItemId, out var faces))
            {
                merged.AddRange(faces.Triangles.Select(t => t + offset));
                if (faces.EngravedTriangles is { } manual)
                    manualEngraved.AddRange(manual.Select(t => t + offset));
                // The merged result is engraved if any contributing item is engraved.
                engraved |= faces.Engraved;
            }

            // The offset grows by the triangle count of every item, accented or not; after a first
            // mesh of 30 indices (10 triangles), the second item's triangle 4 becomes 14.
            offset += item.Mesh.TriangleIndices.Length / 3;
        }

        // Returns null when no item contributed a triangle, and the manual list is null when it is
        // empty.
        return merged.Count == 0
            ? null
            : new DesktopAccentFaces(merged.ToArray(), engraved, manualEngraved.Count == 0 ? null : manualEngraved.ToArray());
    }

    /// <summary>
    /// Uses the same per-item hint as the refresh step, converted to the slice hint type, and omits
    /// items that have no hint.
    /// </summary>
    private static Dictionary<Guid, CadSliceColorChangeHint> SliceColorChangeHints(
        CadDocument document,
        IReadOnlyList<DesktopDesignItemMesh> prepared) =>
        prepared
            .Select(item => (item.ItemId, Hint: DesktopTemplateAccentOutput.ColorChangeHint(document, item.ItemId, item.Mesh)))
            .Where(static x => x.Hint is not null)
            .ToDictionary(static x => x.ItemId, static x => new CadSliceColorChangeHint(x.Hint!.Height, x.Hint.ReasonKey));
}
