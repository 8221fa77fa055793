/*
 * Posts a consent agreement, then reads back the resulting status. After each await it checks
 * again that the session context is still current, so a result from a changed session is reported
 * as SessionChanged.
 */
namespace PriraFen.Core.Compliance;

public static class ConsentSubmission
{
    public static async Task<ConsentStatus> ExecuteAsync(
        bool agreed, bool ageConfirmed, Func<bool> contextCurrent,
        Func<Task> post, Func<Task<ConsentStatus>> read,
        CancellationToken token = default)
    {
        if (!agreed || !ageConfirmed) return ConsentStatus.PendingConsent;
        token.ThrowIfCancellationRequested();
        if (!contextCurrent()) return ConsentStatus.SessionChanged;
        // Posting errors other than caller cancellation are swallowed, and the read below decides
        // the outcome.
        try { await post().WaitAsync(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch {}
        if (!contextCurrent()) return ConsentStatus.SessionChanged;
        ConsentStatus decision;
        try { decision = await read().WaitAsync(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { return contextCurrent() ? ConsentStatus.Failed : ConsentStatus.SessionChanged; }
        if (!contextCurrent()) return ConsentStatus.SessionChanged;
        // Any read status other than Satisfied, including PendingConsent, becomes Failed.
        return decision == ConsentStatus.Satisfied ? decision : ConsentStatus.Failed;
    }
}
