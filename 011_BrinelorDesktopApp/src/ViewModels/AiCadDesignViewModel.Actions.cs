/*
 * Dispatches an action-bar or menu action for the current design. Sheet and view actions change
 * view-model state directly. The remaining actions become backend commands through
 * SendCommandAsync, or open the saved project through the editor. _primaryRunning is set before
 * dispatch and cleared in finally, so an invocation that arrives while another is in progress
 * returns immediately.
 */
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Models;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class AiCadDesignViewModel
{
    /// <summary>
    /// Runs a stage action from the action bar or the menu. Only the actions that map onto a sheet,
    /// a view or a command this view model already has are dispatched; any other action does nothing.
    /// </summary>
    private async Task RunActionAsync(AiCadUiAction action)
    {
        AiCadDesignView? d = Design;
        // With no design, or while an earlier action is still awaiting, the action is dropped
        // rather than queued.
        if (d is null || _primaryRunning)
        {
            return;
        }
        _primaryRunning = true;
        try
        {
            switch (action)
            {
                case AiCadUiAction.OpenRevise:
                    OpenRevise(d);
                    break;
                case AiCadUiAction.OpenRerunSheet:
                    IsRerunOpen = true;
                    break;
                // The when guard keeps the index from failing on an empty list. With no current
                // candidate, the last candidate's version is shown; with three candidates that is
                // Candidates[2].
                case AiCadUiAction.ViewCurrentCandidate when d.Candidates.Count > 0:
                    ShowVersion(d.CurrentCandidate ?? d.Candidates[^1].Version);
                    break;
                case AiCadUiAction.SendAnswer when d.Question is { } question:
                    // The same answer string goes out as both Text and Value, tied to the id of
                    // the open question.
                    string? answer = AnswerValue();
                    await SendCommandAsync(AiCadCommandType.Answer,
                                           new AiCadCommandPayload(Text: answer, QuestionId: question.QuestionId, Value: answer));
                    break;
                case AiCadUiAction.ConfirmPlan:
                    await SendCommandAsync(AiCadCommandType.Confirm, new AiCadCommandPayload(PlanRev: d.Plan?.Rev));
                    break;
                case AiCadUiAction.ResumeUpload:
                    await SendCommandAsync(AiCadCommandType.ResumeUpload, new AiCadCommandPayload());
                    break;
                case AiCadUiAction.Readapt:
                    await SendCommandAsync(AiCadCommandType.Readapt, new AiCadCommandPayload());
                    break;
                case AiCadUiAction.RetryService:
                    await SendCommandAsync(AiCadCommandType.RetryService, new AiCadCommandPayload());
                    break;
                case AiCadUiAction.RefreshUnknown:
                    await SendCommandAsync(AiCadCommandType.QueryUnknown, new AiCadCommandPayload());
                    break;
                case AiCadUiAction.OpenProject when d.Saved is { } saved:
                    // ConfigureAwait(true) resumes on the captured context, so the finally block
                    // clears the flag there.
                    await _editor.OpenLocalProjectAsync(saved.ProjectId).ConfigureAwait(true);
                    break;
            }
        }
        finally
        {
            _primaryRunning = false;
        }
    }
}
