/*
 * Defines operations on CAD design sessions keyed by a Guid, covering a support check, creation,
 * reads, messages, confirmation, events and adaptation; most calls return a CadDesignSession.
 */
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

public interface ICadDesignGateway
{
    Task<bool> SupportsDesignAsync(CancellationToken token);
    Task<CadDesignSession> CreateDesignAsync(CadDesignCreate request, CancellationToken token);
    Task<CadDesignSession> ReadDesignAsync(Guid id, CancellationToken token);
    Task<CadDesignSession> SendDesignMessageAsync(Guid id, CadDesignMessageRequest request, CancellationToken token);
    Task<CadDesignSession> ConfirmDesignAsync(Guid id, CadDesignConfirm request, CancellationToken token);
    Task<CadDesignSession> RecordDesignEventAsync(Guid id, CadDesignEvent request, CancellationToken token);
    /// <summary>
    /// By default an implementation lists no sessions: it returns an empty array, not null.
    /// </summary>
    Task<CadDesignSession[]> ListDesignsAsync(CancellationToken token) => Task.FromResult(Array.Empty<CadDesignSession>());
    /// <summary>
    /// Null by default means no capability text is available.
    /// </summary>
    Task<string?> ReadDesignCapabilitiesAsync(CancellationToken token) => Task.FromResult<string?>(null);
    /// <summary>
    /// Throws NotSupportedException unless an implementation overrides it.
    /// </summary>
    Task<CadDesignSession> AdaptDesignAsync(Guid id, CadDesignConfirm request, CancellationToken token) => throw new NotSupportedException();
}
