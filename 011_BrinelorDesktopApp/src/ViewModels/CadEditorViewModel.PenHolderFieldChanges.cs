using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Slicing;
using TorviNia.Geometry;
using TorviNia.Importing;
using System.Numerics;
using TorviNia.Core.Templates;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private global::System.Threading.Tasks.Task? _penStepQueue;
    private bool _penLastStepStructural;
    private bool _penUpdating;
    private string? _penRegion;
    private bool _penSoloCell;

    // Whether the selected instance's every text slot is backed by a loaded font. One without a
    // face cannot be measured, drawn or turned into letterforms, so the header warns with the
    // same missing-font line as the host before the file ever leaves the machine.
    private bool PenHolderFontsAvailable(CadPartSetTemplateInstance instance)
    {
        // A slot with no face loaded, or one mapped to null, counts as missing; an instance with
        // no text slots passes.
        return instance.TextOutlines.Keys.All(slot => _penFaces.GetValueOrDefault(FontSlotOf(slot)) is not null);
    }

    /// <summary>
    /// Returns null when every face is loaded, so callers can test the result alone; otherwise a
    /// deferred formatter, so the status text is built from the current language when shown.
    /// </summary>
    private Func<string?>? PenHolderMissingFontStatus(CadPartSetTemplateInstance instance)
    {
        // Several slots can share one family, so Distinct keeps each family named once in the
        // status line.
        var missing = instance.TextOutlines
            .Where(p => _penFaces.GetValueOrDefault(FontSlotOf(p.Key)) is null)
            .Select(p => p.Value.Font.Family)
            .Distinct()
            .ToArray();
        if (missing.Length == 0)
        {
            return null;
        }

        var families = string.Join(CadTexts["Template.Host.ListSeparator"], missing);
        return () => CadTexts.Format("PenHolder.Host.FontMissingStatus", families);
    }

    /// <summary>
    /// Assumes a slot ending in ".text"; "c1.a.text" becomes "c1.a.font". A shorter slot makes the
    /// range throw.
    /// </summary>
    private static string FontSlotOf(string textSlot) =>
        textSlot[..^".text".Length] + ".font";

    /// <summary>
    /// The inverse of FontSlotOf: "c1.a.font" becomes "c1.a.text".
    /// </summary>
    private static string TextSlotOf(string fontSlot) =>
        fontSlot[..^".font".Length] + ".text";

    /// <summary>
    /// Takes the second dot-separated segment, so "c1.a.font" gives "a"; a slot without a dot
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static string TargetOf(string slot) => slot.Split('.')[1];

    private void SelectPenHolderTab(string? tab)
    {
        if (_penPanel is not { } panel)
        {
            return;
        }
        // The layout is refreshed first so VisibleTabs reflects the current values before a tab is
        // picked from it.
        panel.RefreshLayout();
        // A null tab means "style"; an id that is not visible falls back to the first visible tab,
        // which throws if none is visible.
        panel.SelectedTab = panel.VisibleTabs.FirstOrDefault(t => t.Id == (tab ?? "style")) ?? panel.VisibleTabs.First();
        RefreshPenHolderPanel();
    }

    /// <summary>
    /// Ordinal keys match the field names used by the resolver and the queue; only called while a
    /// panel is open.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> PenHolderValues() => _penPanel!.Fields.ToDictionary(
        p => p.Key,
        p => p.Value.Parameter.ToContractValue(),
        StringComparer.Ordinal);

    /// <summary>
    /// Fields the panel does not know are skipped, and equal values are not written, so no change
    /// notification fires for them.
    /// </summary>
    private void SetPenHolderValues(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // Suppresses PenHolderFieldChanged while values are pushed in, so loading them never
        // queues edit steps of its own.
        _penUpdating = true;
        try
        {
            foreach (var (name, value) in values)
            {
                if (!_penPanel!.Fields.TryGetValue(name, out var field))
                {
                    continue;
                }
                var parameter = field.Parameter;
                switch (value)
                {
                    case TemplateNumberValue n when parameter.NumericValue != n.Value:
                        parameter.NumericValue = n.Value;
                        break;
                    case TemplateIntegerValue i when parameter.NumericValue != i.Value:
                        parameter.NumericValue = i.Value;
                        break;
                    case TemplateTextValue t when parameter.TextValue != t.Value:
                        parameter.TextValue = t.Value;
                        break;
                    case TemplateEnumValue e when parameter.SelectedOption != e.Value:
                        parameter.SelectedOption = e.Value;
                        break;
                    case TemplateBooleanValue b when parameter.BooleanValue != b.Value:
                        parameter.BooleanValue = b.Value;
                        break;
                }
            }
        }
        finally
        {
            // Reset in finally so an exception thrown by a setter cannot leave the panel ignoring
            // every later edit.
            _penUpdating = false;
        }
        // Runs once after all fields are set rather than per field.
        _penPanel!.RefreshResolution();
    }

    public void SelectPenHolderRegion(string region)
    {
        // A region is accepted only if it is a cell of the current values; structure "S01" has no
        // selectable regions.
        if (_penPanel is not { } panel
            || region is null
            || !PenHolderParameterResolver.CellIds(PenHolderValues()).Contains(region)
            || PenHolderParameterResolver.Structure(PenHolderValues()) == "S01")
        {
            return;
        }

        // Resolution is refreshed only on an actual change, but the panel and viewport refresh
        // every time so the region group comes to the front.
        if (_penRegion != region)
        {
            _penRegion = region;
            panel.RefreshResolution();
        }
        _penLastFieldGroup = "region";
        RefreshPenHolderPanel();
        RefreshViewportDimensions();
    }

    /// <summary>A point in the plan chooses the label under it (CAD design §2.9.3).</summary>
    public void SelectPenHolderTarget(string target)
    {
        if (_penPanel is not { } panel || target is null
            || !PenHolderParameterResolver.Targets(PenHolderValues()).Any(t => t.Id == target))
        {
            return;
        }

        // As with regions, a repeated click skips re-resolution yet still brings the label group
        // forward.
        if (_penTarget != target)
        {
            _penTarget = target;
            panel.RefreshResolution();
        }
        _penLastFieldGroup = "label";
        // Font fields follow the chosen label, so they are refreshed before the panel redraws.
        RefreshPenHolderFontFields(panel);
        RefreshPenHolderPanel();
        RefreshViewportDimensions();
    }

    public void SetPenHolderSoloCell(bool on)
    {
        if (_penPanel is null || _penSoloCell == on)
        {
            return;
        }

        // Solo view is forced off under structure "S01"; the early return compares the request,
        // not the stored result, so a refused request repeats this check.
        _penSoloCell = on && PenHolderParameterResolver.Structure(PenHolderValues()) != "S01";
        RefreshPenHolderPanel();
        RefreshViewportDimensions();
        OnPropertyChanged(nameof(IsPenHolderSoloCell));
    }

    /// <summary>
    /// Called with new values to keep the region and label valid: a vanished selection falls back
    /// to the first available one.
    /// </summary>
    private void KeepPenHolderContext(IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        var cells = PenHolderParameterResolver.CellIds(values);
        if (PenHolderParameterResolver.Structure(values) == "S01")
        {
            _penRegion = null;
            _penSoloCell = false;
        }
        else if (_penRegion is null || !cells.Contains(_penRegion))
        {
            _penRegion = cells.FirstOrDefault();
        }

        var targets = PenHolderParameterResolver.Targets(values);
        if (_penTarget is null || targets.All(t => t.Id != _penTarget))
        {
            // With no targets, FirstOrDefault yields the default element and its Target is stored
            // as-is.
            _penTarget = targets.FirstOrDefault().Id;
        }
    }

    private void PenHolderFieldChanged(object? sender, string field)
    {
        if (_penUpdating || _penEdit is null || _penPanel is null)
        {
            return;
        }
        if (field == "refKind")
        {
            // The mark fits anywhere (CAD design §4.1.3), so refKind changes nothing else.
            // Direct assignment, not the command path: no undo step, no structural commit.
            var after = PenHolderValues()["refKind"];
            // Also written into _penBefore so the next queued step does not see refKind as a
            // pending change.
            _penReferences[_penEdit.InstanceId] = ((TemplateEnumValue)after).Value;
            _penBefore?["refKind"] = after;
            RefreshPenHolderPanel();
            RefreshViewportDimensions();
            return;
        }
        // Fire-and-forget; the async handler catches its own expected failures so none goes
        // unobserved.
        _ = HandlePenHolderFieldChangedAsync(field);
    }

    private async global::System.Threading.Tasks.Task HandlePenHolderFieldChangedAsync(string field)
    {
        try
        {
            await HandlePenHolderFieldCoreAsync(field);
        }
        // The same trigger everywhere: a backend or network pass naming its failure is a failed
        // rebuild, not a broken editor.
        catch (Exception ex) when (ex is InvalidOperationException or global::System.IO.InvalidDataException
            or ArgumentException or NotSupportedException)
        {
            _penPanel?.SetFailureStatus(ex);
        }
    }

    // A field enables others (CAD design §2.2.1) and the number of dependent fields differs, so
    // the commit gets to say yes first — declined, the change is never applied at all.
    private static bool PenHolderSwitchMayConfirm(string field) => field switch
    {
        "struct" or "s3.hmF" or "s3.hmB" or "s4.hmB" or "shape"
            or "s3.nF" or "s3.nB" or "s4.nB" or "s2.hm" or "s2.n" => true,
        _ => false,
    };

    /// <summary>
    /// A value whose change re-reads the layout, the lockets or the drafting legend, so a change
    /// in the queue behind it must wait. Size, text, font, image and color change only what
    /// their own cell draws; those run behind the pen (CAD design §2.2).
    /// </summary>
    private static bool IsPenHolderStructuralField(string field) => field switch
    {
        "struct" or "s3.hmF" or "s3.hmB" or "s4.hmB" or "shape"
            or "basis" or "fitOn" or "s3.nF" or "s3.nB" or "s3.dm" or "s4.nB" or "s4.dm"
            or "s2.hm" or "surf" or "s2.n" or "rim" or "s4.ntOn" => true,
        _ => field.Contains(".lkOn.", StringComparison.Ordinal)
            || field.EndsWith(".mode", StringComparison.Ordinal)
            || field.EndsWith(".lay", StringComparison.Ordinal)
            || field.EndsWith(".hm", StringComparison.Ordinal)
            || field == "correction",
    };

    /// <summary>
    /// The panel's change-point while steps are waiting behind the pen: the last value that
    /// reached the instance, or the last value the panel asked for if it asked for more since.
    /// The steps still in flight move nothing — their changes arrive from the session.
    /// </summary>
    private Dictionary<string, TemplateParameterValue> PenHolderInputBeforeClick(
        Dictionary<string, TemplateParameterValue> values)
    {
        // With no recorded baseline, the panel's current values stand in as the accepted state.
        var accepted = _penBefore ?? values;
        if (_penQueuedSteps.Count == 0)
        {
            return accepted;
        }
        // A copy, so overlaying queued values never alters _penBefore itself.
        var begin = new Dictionary<string, TemplateParameterValue>(accepted, StringComparer.Ordinal);
        // Later queued steps for the same field overwrite earlier ones, so the newest request
        // wins.
        foreach (var pending in _penQueuedSteps)
        {
            begin[pending.Field] = pending.Value;
        }
        return begin;
    }

    /// <summary>
    /// A change the panel asked for that the session has not taken in yet still counts as
    /// pending — some steps only become new commands once the ones before them are done.
    /// </summary>
    private bool PenHolderQueueBusy => _penQueuedSteps.Count > 0 || _penStepQueue is { IsCompleted: false };

    /// <summary>
    /// Whether the panel has changes it cannot act on yet: the backend still owes a rebuild for
    /// a structural step, or queued changes must be folded into the instance first. A new
    /// click takes that wait instead of starting another one (CAD design §2.2.1).
    /// </summary>
    private bool PenHolderStepPending(
        TemplateEditSession<CadPartSetTemplateInstance> edit,
        IReadOnlyDictionary<string, TemplateParameterValue> before)
        => PenHolderQueueBusy || (_penLastStepStructural && NeedsPenHolderPriorCommit(edit, before));
}
