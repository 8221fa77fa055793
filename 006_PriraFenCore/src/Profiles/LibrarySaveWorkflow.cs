/*
 * Saves, then runs the return step, then runs optional cleanup; a cleanup that returns false or
 * throws gives SavedWithCleanupPending, never Failed.
 */
namespace PriraFen.Core.Profiles;

/// <summary>Executes cloud save independently from optional client-storage cleanup.</summary>
public sealed class LibrarySaveWorkflow
{
    /// <summary>
    /// Once a save succeeds the flag stays set, so later calls on this instance skip save and rerun
    /// only the return and cleanup steps.
    /// </summary>
    private bool saved;
    public async Task<LibrarySaveResult> ExecuteAsync(
        Func<Task<bool>> save,
        Func<Task> returnAfterSave,
        Func<Task<bool>>? cleanup = null)
    {
        if (!saved) saved = await save();
        if (!saved) return LibrarySaveResult.Failed;
        await returnAfterSave();
        if (cleanup is null) return LibrarySaveResult.Saved;
        try { return await cleanup() ? LibrarySaveResult.Saved : LibrarySaveResult.SavedWithCleanupPending; }
        catch { return LibrarySaveResult.SavedWithCleanupPending; }
    }
}
