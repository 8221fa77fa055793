/*
 * Evaluates the rows of a napkin ring batch one at a time, validates a batch before its results
 * are committed, and builds the warning and info lines shown for a batch; it also adopts a bushing
 * compensation plan. The current batch lives in the shared `_nkrBatch` field. Each row evaluation
 * re-checks after every await that the batch is still live, so work from a replaced batch or an
 * older generation is dropped rather than written. Per-row results and evaluations are collected
 * in dictionaries keyed by row id, and batch progress is updated from their count.
 */
using Brinelor.Desktop.App.Controls;
using Brinelor.Desktop.App.Services;
using TorviNia.Core.Templates.Engineering;
using TorviNia.Geometry.Templates.Bushing;
using TorviNia.Geometry.Templates.NapkinRing;

namespace Brinelor.Desktop.App.ViewModels;

using TorviNia.Core.Templates;

public sealed partial class CadEditorViewModel
{
    /// <summary>
    /// The field is read into a local once, so the null test and the `IsLive` call see the same
    /// batch even if `_nkrBatch` is replaced in between.
    /// </summary>
    private bool IsNapkinRingBatchLive(NapkinRingBatchContext context)
    {
        NapkinRingBatch? batch = _nkrBatch;
        return batch is not null && batch.IsLive(context, NapkinRingBatchGeneration);
    }

    /// <summary>
    /// Returns false, without recording anything, as soon as the batch stops being live; otherwise
    /// it stores a result for the row (success or internal error), updates progress and returns
    /// true.
    /// </summary>
    private async Task<bool> NapkinRingBatchRowAsync(NapkinRingBatchContext context, NapkinRingBatch begun, CancellationToken token, NapkinRingDevice device, Dictionary<string, NapkinRingBatchRowResult> results, bool textOff, Dictionary<string, NapkinRingBatchRowEvaluation> evaluations, NapkinRingBatchRow row, double? height)
    {
        // A test hook, when set, receives the row id and may hold the row; otherwise `Task.Yield`
        // makes the rest of the method run as a later continuation.
        Func<string, Task>? hold = NapkinRingBatchHoldForTests;
        if (hold != null)
        {
            await hold(row.Rid);
        }
        else
        {
            await Task.Yield();
        }
        if (!IsNapkinRingBatchLive(context))
        {
            return false;
        }
        Dictionary<string, TemplateParameterValue> parameters = begun.RowParameters(row, height);
        try
        {
            NapkinRingTextBundle text = await NapkinRingTextAsync(parameters, token);
            if (!IsNapkinRingBatchLive(context))
            {
                return false;
            }
            NapkinRingEvaluation evaluation = await NapkinRingEvaluator.EvaluateAsync(NapkinRingBatchInputs(parameters, text), device, token);
            if (!IsNapkinRingBatchLive(context))
            {
                return false;
            }
            // Entries are keyed by row id, so evaluating the same row again overwrites its earlier
            // entries instead of adding new ones.
            results[row.Rid] = NapkinRingBatchRowResultOf(row.Name, textOff, evaluation);
            evaluations[row.Rid] = new NapkinRingBatchRowEvaluation(evaluation, text);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // Cancellation is let through; any other failure is reported only if the batch is
            // still live, since a stale batch's errors are discarded like its results.
            if (!IsNapkinRingBatchLive(context))
            {
                return false;
            }
            CadFailureDiagnostics.ReportTemplateFailure("NapkinRing", failure);
            results[row.Rid] = NapkinRingBatch.RowResult(row.Name, textOff, [("internal", "error", NapkinRingGenerator.Fail())]);
            // The row's previous evaluation is removed so the evaluations dictionary never keeps a
            // success for a row whose result is now an error.
            evaluations.Remove(row.Rid);
        }
        // Progress is `results.Count`, the number of distinct row ids recorded so far.
        SetNapkinRingBatch(_nkrBatch.WithProgress(context, NapkinRingBatchGeneration, results.Count), null);
        return true;
    }

    /// <summary>
    /// Returns null when the commit may proceed: the same batch (Bid, Token, ListRev and RawRev all
    /// equal), an unchanged generation and the same project as at the start. Otherwise it returns a
    /// rejection with reason "gen" (same batch, generation or project changed) or "gone" (batch
    /// replaced or cleared).
    /// </summary>
    private NapkinRingBatchCommitCheck? CheckNapkinRingBatchCommit(NapkinRingBatch batch, long startGeneration, Guid startProject)
    {
        NapkinRingBatch? current = _nkrBatch;
        bool sameBatch = current is not null && current.Bid == batch.Bid && current.Token == batch.Token && current.ListRev == batch.ListRev && current.RawRev == batch.RawRev;
        if (sameBatch && NapkinRingBatchGeneration == startGeneration && _session.Document.ProjectId == startProject)
        {
            return null;
        }
        string text = NapkinRingArgumentText(NapkinRingParameterResolver.Phrase(sameBatch ? "batch.reject.gen" : "batch.reject.gone"));
        // A rejection for the same batch is shown on that batch; one for a missing or replaced
        // batch goes to the general status.
        if (sameBatch)
        {
            SetNapkinRingBatchNotice(text);
        }
        else
        {
            SetCadDisplayStatus(DesktopDisplayMessage.Raw(text), false);
        }
        return new NapkinRingBatchCommitCheck(false, sameBatch ? "gen" : "gone", text, null, Array.Empty<NapkinRingBatchRow>());
    }

    private static void AddNapkinRingBatchWarning(List<NapkinRingBatchLine> lines, string id, string text)
    {
        lines.Add(new NapkinRingBatchLine(text, PpNoticeKind.Warning, true, "Design.NapkinRing.Batch.Line." + id));
    }

    private static void AddNapkinRingBatchInfo(List<NapkinRingBatchLine> lines, string id, string text)
    {
        lines.Add(new NapkinRingBatchLine(text, PpNoticeKind.Info, false, "Design.NapkinRing.Batch.Line." + id));
    }

    /// <summary>
    /// A row with no recorded result counts as failed, just as a row whose result is not Ok.
    /// </summary>
    private static bool NapkinRingBatchRowFailed(NapkinRingBatch batch, NapkinRingBatchRow row)
    {
        return !batch.Results.TryGetValue(row.Rid, out NapkinRingBatchRowResult result) || !result.Ok;
    }

    private async Task ResumeNapkinRingBatchAfterGateAsync(string target, bool allowKeep, Action resume)
    {
        if (!await PassNapkinRingBatchGateAsync(target, allowKeep))
        {
            return;
        }
        // The flag is set only while the resume callback runs, and `finally` clears it even if
        // `resume` throws.
        _nkrBatchResuming = true;
        try
        {
            resume();
        }
        finally
        {
            _nkrBatchResuming = false;
        }
    }

    private async Task AdoptBushingCompensationAsync(HoleShaftFitProfile profile, HoleShaftFitGrade grade)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(grade);
        TemplateEditSession<CadPartSetTemplateInstance>? edit = _bshEdit;
        TemplateSettingsViewModel? panel = edit is null ? null : _bshPanel;
        if (edit is null || panel is null)
        {
            return;
        }
        // Input that is still pending blocks adoption; the pending field is located instead.
        string? pending = BushingPendingInput(edit);
        if (pending != null)
        {
            BushingLocate(pending);
            return;
        }
        Dictionary<string, TemplateParameterValue> values = BushingValues();
        BushingSwitchPlan? plan = BushingParameterResolver.AdoptCompensationPlan(values, profile, grade);
        if (plan is null)
        {
            panel.SetLocalizedStatus(() => BshT("Design.Bushing.Preset.Same"));
            return;
        }
        BushingChain before = BushingParameterResolver.Resolve(values, null).Chain;
        BushingChain after = BushingParameterResolver.Resolve(plan.Draft, null).Chain;
        BushingInputs inputs = BushingInputsFor(plan.Draft, null, null) with { Store = false };
        // The error check runs on the thread pool. A null result means the check itself failed,
        // and that also leaves `Ok` false.
        IReadOnlyList<BushingIssue>? issues = await Task.Run(() => BushingAdoptErrors(inputs));
        // The edit session or panel may have been replaced during the await; if so, the plan is
        // dropped rather than applied to the new session.
        if (!ReferenceEquals(edit, _bshEdit) || !ReferenceEquals(panel, _bshPanel))
        {
            return;
        }
        // Shows at most the first two issue messages, joined by the localized separator.
        string check = issues == null
            ? BshT("Design.Bushing.J01.AdoptCheckFailed")
            : issues.Count > 0
                ? BshF("Design.Bushing.J01.AdoptCheckErrors", issues.Count, string.Join(BshT("Design.Bushing.Arg.ClauseSeparator"), issues.Take(2).Select(issue => BushingArgumentText(issue.Message))))
                : BshT("Design.Bushing.J01.AdoptCheckOk");
        BushingSwitchPlan adopted = plan with
        {
            Lines =
            [
                .. plan.Lines,
                BshF("Design.Bushing.J01.AdoptDh", BushingParameterResolver.R(before.Dh, 3), BushingParameterResolver.R(after.Dh, 3)),
                BshF("Design.Bushing.J01.AdoptWall", WallMinimumText(before), WallMinimumText(after)),
                check
            ],
            Ok = issues != null && issues.Count == 0
        };
        await ApplyBushingPlanAsync(edit, panel, values, adopted, "adopt", BushingArgumentText(plan.Title), "Design.Bushing.Adopt.", adopted.Ok);
    }
}
