/*
 * Tracks whether the customer's latest sent support message still awaits a public reply and turns
 * that into a status resource key. A scope set by Reset tags all state, and receipts or replies
 * from another scope are ignored. Send receipts become the single pending item, and observed
 * public replies raise a per-conversation high-water mark that clears the pending item once a
 * newer reply appears. Each method holds the same lock while it reads or changes state.
 */
namespace PriraFen.Core.Support;

public sealed record SupportSendReceipt(
    string Scope,
    int ConversationId,
    int MessageId,
    long CreatedAt,
    bool HumanRequested);

public sealed class SupportReplyState
{
    private readonly object gate = new();
    /// <summary>
    /// Highest public reply message id seen per conversation in the current scope.
    /// </summary>
    private readonly Dictionary<int, int> latestReplies = [];
    private string scope = string.Empty;
    private SupportSendReceipt? pending;

    public void Reset(string newScope)
    {
        lock (gate)
        {
            scope = newScope;
            pending = null;
            latestReplies.Clear();
        }
    }

    public void Accept(SupportSendReceipt receipt)
    {
        lock (gate)
        {
            if (receipt.Scope != scope
                || receipt.MessageId <= 0
                || receipt.ConversationId <= 0)
                return;

            // Ignores a receipt not newer than the one already pending in the same conversation.
            if (pending?.ConversationId == receipt.ConversationId
                && pending.MessageId >= receipt.MessageId)
                return;

            // A receipt older than a reply already seen counts as answered; an equal id still
            // becomes pending.
            if (latestReplies.GetValueOrDefault(receipt.ConversationId) > receipt.MessageId)
                return;

            pending = receipt;
        }
    }

    public void Observe(
        string messageScope,
        int conversationId,
        int messageId,
        bool publicReply)
    {
        lock (gate)
        {
            if (messageScope != scope
                || !publicReply
                || messageId <= 0)
                return;

            latestReplies[conversationId] = Math.Max(
                latestReplies.GetValueOrDefault(conversationId),
                messageId);
            // Only a strictly newer reply clears the pending receipt: pending 10 is cleared by
            // reply 11, not by reply 10.
            if (pending?.ConversationId == conversationId
                && messageId > pending.MessageId)
                pending = null;
        }
    }

    public string StatusKey(bool connected, long now)
    {
        lock (gate)
        {
            if (!connected)
                return "SupportReply_Disconnected";
            if (pending is null)
                return "SupportReply_Describe";

            // A now earlier than CreatedAt counts as zero elapsed.
            var elapsed = Math.Max(0, now - pending.CreatedAt);
            // The long wait outranks the human-request state: elapsed 95 gives LongWait even when
            // HumanRequested, while elapsed 45 without it gives Waiting.
            if (elapsed >= 90)
                return "SupportReply_LongWait";
            if (pending.HumanRequested)
                return "SupportReply_HumanSent";
            return elapsed >= 30
                ? "SupportReply_Waiting"
                : "SupportReply_Received";
        }
    }
}
