/*
 * Remembers one server conversation for one project alias: Attach stores both, Reset clears both,
 * and CanReuse is true only when an id is stored and the alias matches by ordinal comparison.
 */
namespace TorviNia.App.Ai;

public sealed class AiConversationSession
{
    public Guid? ConversationId { get; private set; }
    public string? ProjectAlias { get; private set; }

    public bool CanReuse(string projectAlias) =>
        ConversationId.HasValue && string.Equals(ProjectAlias, projectAlias, StringComparison.Ordinal);

    public void Attach(string projectAlias, Guid conversationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectAlias);
        // Guid.Empty is rejected, so a stored id never means an empty conversation.
        ArgumentOutOfRangeException.ThrowIfEqual(conversationId, Guid.Empty);
        ProjectAlias = projectAlias;
        ConversationId = conversationId;
    }

    public void Reset()
    {
        ProjectAlias = null;
        ConversationId = null;
    }
}
