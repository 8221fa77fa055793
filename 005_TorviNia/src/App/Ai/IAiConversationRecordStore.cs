/*
 * Declares local storage for AI conversation records. Records are appended and listed by project
 * alias, while parameter updates and deletion are addressed by conversation id alone.
 */
using System.Text.Json;
using TorviNia.AiClient.Native;
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

public interface IAiConversationRecordStore
{
    Task AppendAsync(string projectAlias, Guid conversationId, string userText, SubmitModelingMessageResponse response,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<AiLocalConversationRecord>> ListAsync(string projectAlias, CancellationToken cancellationToken);
    Task UpdateParameterValuesAsync(Guid conversationId, IReadOnlyDictionary<string, double> parameterValues,
        CancellationToken cancellationToken);
    Task DeleteAsync(Guid conversationId, CancellationToken cancellationToken);
}
