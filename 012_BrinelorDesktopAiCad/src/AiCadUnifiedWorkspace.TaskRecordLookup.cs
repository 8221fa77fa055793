using TorviNia.AiServer.Contracts;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace
{
    /// <summary>The id of the local record of an online library design's task, found among the
    /// account's records or created for it.</summary>
    public Task<string> OpenLibraryTaskAsync(CadDesignLibraryItem item, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new TaskRecordLookup(this, item, token).FindOrCreateRecordIdAsync();
    }

    /// <summary>Finds or creates the local record of one online library design (the other part is in AiCadUnifiedWorkspace.MatchClosures.cs).</summary>
    private sealed partial class TaskRecordLookup(AiCadUnifiedWorkspace workspace, CadDesignLibraryItem design, CancellationToken cancellation)
    {
        private readonly AiCadUnifiedWorkspace arf = workspace;
        private readonly CadDesignLibraryItem item = design;
        private readonly CancellationToken token = cancellation;
    }
}
