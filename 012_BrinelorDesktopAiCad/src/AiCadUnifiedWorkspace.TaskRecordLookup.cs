using TorviNia.AiServer.Contracts;

namespace Brinelor.Desktop.AiCad;

public sealed partial class AiCadUnifiedWorkspace
{
    /// <summary>Finds or creates the local record of one online library design (the other part is in AiCadUnifiedWorkspace.7.cs).</summary>
    private sealed partial class TaskRecordLookup(AiCadUnifiedWorkspace workspace, CadDesignLibraryItem design, CancellationToken cancellation)
    {
        private readonly AiCadUnifiedWorkspace arf = workspace;
        private readonly CadDesignLibraryItem item = design;
        private readonly CancellationToken token = cancellation;
    }
}
