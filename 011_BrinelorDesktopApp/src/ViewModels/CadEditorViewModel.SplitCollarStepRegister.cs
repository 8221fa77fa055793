/*
 * Stages queued split-collar edit steps and plans structure or dimension switches for a
 * split-collar part set. Registration works through shared pass state: the `_satellitePass*`
 * flags, the pending commit tasks, the token that locates the step in `_sclQueuedSteps`, and the
 * snapshot values. Pending commits are awaited first, then queued values are replayed, a rebuild
 * runs if needed, and only then is the step staged and released. A switch builds a plan through
 * the resolver, stages only the values that differ from the prior ones, and returns a combined
 * note.
 */
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Linq;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content.Templates;
using Brinelor.Desktop.Content.Templates.Validation;
using Brinelor.Desktop.AiCad;
using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Cad;
using TorviNia.Core.Commands;
using TorviNia.Core.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.App.Rendering;
using Brinelor.Desktop.Update.Contracts;
using Avalonia.Threading;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Slicing;
using Brinelor.Desktop.Workspace;
using TorviNia.AiClient;
using TorviNia.Core.Templates;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.SplitCollar;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.SplitCollar;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    /// <summary>Stages a queued step once: waits for the pending commits, replays the
    /// queued values from the step onward, rebuilds when the edit needs a prior commit,
    /// then stages and releases the step. Returns false when the preview commits were
    /// superseded meanwhile.</summary>
    private async Task<bool> RegisterSplitCollarStepAsync(SplitCollarPartSetEdit edit,
        string field, bool structural, SplitCollarEditStepHold hold)
    {
        // Once the pass is marked registered, later calls return true at once without staging the
        // draft or releasing the hold again.
        if (_satellitePassRegistered)
        {
            return true;
        }
        if (_satellitePassQueued)
        {
            // The field is cleared before the await, so a call that re-enters during the wait does
            // not await the same commit a second time.
            if (_satellitePassPriorCommit is { } priorCommit)
            {
                _satellitePassPriorCommit = null;
                await priorCommit;
                if (ArePreviewCommitsSuperseded())
                {
                    return false;
                }
            }
            if (_satellitePassEarlier is { IsCompleted: false } earlier)
            {
                _satellitePassEarlier = null;
                await earlier;
                if (ArePreviewCommitsSuperseded())
                {
                    return false;
                }
            }
            var values = SplitCollarValues();
            // FindIndex gives -1 when no queued step carries the pass token. The Math.Max below
            // then makes the loop replay every queued step.
            var index = _sclQueuedSteps.FindIndex(queued =>
                ReferenceEquals(queued.Token, _satellitePassToken));
            // Steps are walked from newest to oldest, so earlier steps overwrite later ones. If
            // step 1 sets width=5 and step 2 sets width=7, step 2 is applied first and step 1
            // last, leaving width=5. Keys a step lists in Values but not in Set are removed.
            for (var later = _sclQueuedSteps.Count - 1;
                later >= Math.Max(index, 0); later--)
            {
                foreach (var key in _sclQueuedSteps[later].Values.Keys
                    .Where(key => !_sclQueuedSteps[later].Set.ContainsKey(key)))
                {
                    values.Remove(key);
                }
                foreach (var (key, value) in _sclQueuedSteps[later].Set)
                {
                    values[key] = value;
                }
            }
            // When the step was not found and the field holds a single value, the field is reset
            // to the value captured before the pass.
            if (index < 0 && !IsSplitCollarMultiField(field)
                && _satellitePassBefore.TryGetValue(field, out var base0))
            {
                values[field] = base0;
            }
            // By De Morgan, a rebuild runs only when NeedsSplitCollarPriorCommit is true and the
            // case is not an unfound multi-field step.
            if (!((index < 0 && IsSplitCollarMultiField(field))
                || !NeedsSplitCollarPriorCommit(edit, values)))
            {
                await RebuildSplitCollarAsync(values, prior: null);
                if (ArePreviewCommitsSuperseded())
                {
                    return false;
                }
            }
            // The snapshot is re-read after any rebuild, not taken from the local values.
            _satellitePassValues = SplitCollarValues();
        }
        _satellitePassRegistered = true;
        // The field's draft is cleared to null and then resolved, before any structural edit is
        // ended.
        edit.ChangeDraft(field, null);
        edit.ResolveDraft(field);
        if (structural)
        {
            edit.EndEdit();
        }
        _sclLastStepStructural = structural;
        // The hold is released last, after the structural flag has been recorded.
        edit.ReleaseStep(hold);
        return true;
    }

    /// <summary>Plans a switch of <paramref name="field"/> to <paramref name="to"/>: the
    /// structure field switches the structure, any other field a dimension. Every value
    /// the plan changes, other than the field itself, is staged into the draft; the note
    /// names the dormant roles and member lines.</summary>
    private TorviNia.Core.Templates.SplitCollarSwitchPlan PerformSplitCollarSwitch(
        SplitCollarPartSetEdit edit, Dictionary<string, TorviNia.Core.Templates.TemplateParameterValue> prior,
        Dictionary<string, string?> raw, string field, string to,
        SplitCollarMemberSet? members, string from, out string note)
    {
        TorviNia.Core.Templates.SplitCollarSwitchPlan plan;
        // Only the literal "structure" selects StructureSwitch. Every other field name goes to
        // DimensionSwitch.
        if (field == "structure")
        {
            plan = TorviNia.Core.Templates.SplitCollarParameterResolver.StructureSwitch(
                prior, to, members?.Table, members?.ActivePrint,
                SplitCollarSwitchEvaluate, raw);
        }
        else
        {
            plan = TorviNia.Core.Templates.SplitCollarParameterResolver.DimensionSwitch(
                prior, field, to, SplitCollarSwitchEvaluate, raw, members?.Table);
        }
        var hostNote = SplitCollarSwitchNote(field, from, to, plan.DormantRoles, plan.MemberLines);
        foreach (var (key, value) in plan.Values)
        {
            // A key is staged when it is missing from prior or its value differs by Equals. The
            // switched field itself is never staged here.
            if (key != field && (!prior.TryGetValue(key, out var before) || !Equals(before, value)))
            {
                edit.Edit.ChangeDraft(key, SplitCollarParameterResolver.WireText(key, value));
                edit.Edit.ResolveDraft(key);
            }
        }
        // Member lines are copied into the draft only when the plan has lines and the draft is a
        // part-set plan.
        if (plan.MemberLines.Count > 0 && edit.Edit.Draft is SplitCollarPartSetEditPlan draft)
        {
            edit.Edit.ChangeDraft(draft with { MemberLines = plan.MemberLines });
        }
        // The note is the host note, a newline, and then the switched-draft text. That text takes
        // the plan's last line, or its title when the plan has no lines.
        note = String.Concat(hostNote, "\n",
            SclF("Design.SplitCollar.Host.SwitchedDraft",
                SplitCollarSwitchName(field, to),
                SplitCollarArgumentText(plan.Lines.Count > 0
                    ? plan.Lines[plan.Lines.Count - 1] : plan.Title)));
        return plan;
    }
}
