namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace
{
    /// <summary>
    /// Ties a design to the local project it was saved as (a save-as gives the copy a new project
    /// id): the record's ProjectId, SavedName and SavedAt, which the design view shows, follow the
    /// save, as ApplyAsync ties the record to the project it applied into. Designs this workspace
    /// does not own have no record and are left alone.
    /// </summary>
    public async Task BindSavedProjectAsync(string id, string projectId, string savedName, CancellationToken token = default)
    {
        if (!Owns(id)) return;
        await gate.WaitAsync(token);
        try
        {
            requestAccount = Account;
            var record = await Load(id, token, true);
            Check(record);
            record.ProjectId = projectId;
            record.SavedName = savedName;
            record.SavedAt = DateTimeOffset.UtcNow;
            record.Updated = DateTimeOffset.UtcNow;
            await Save(record, token);
        }
        finally { gate.Release(); }
    }
}
