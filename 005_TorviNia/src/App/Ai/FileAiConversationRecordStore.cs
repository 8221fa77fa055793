/*
 * Keeps a bounded history of AI modeling conversations in one JSON file, keyed by conversation id
 * and filtered by project alias. Each public operation waits on a single-permit semaphore, reads
 * the whole file, changes the list in memory and writes the whole list back, so calls on one
 * instance run one at a time. A write keeps the 20 most recently updated conversations and the
 * newest 50 messages of each. It then trims further until the JSON fits in 2 MB and writes through
 * a temporary sibling file. A missing, oversized or unparsable file reads as an empty list, and
 * the next write replaces it.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

public sealed class FileAiConversationRecordStore : IAiConversationRecordStore, IDisposable
{
    public const int MaximumConversations = 20;
    public const int MaximumMessagesPerConversation = 50;
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes, checked against the file length when reading and against
    /// the serialized UTF-8 length when writing.
    /// </summary>
    public const int MaximumBytes = 2 * 1024 * 1024;

    private readonly string _path;
    /// <summary>
    /// ReadUnsafeAsync, WriteBoundedAsync and WriteAtomicAsync expect the caller to hold this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public FileAiConversationRecordStore(string path) { ArgumentException.ThrowIfNullOrWhiteSpace(path); _path = Path.GetFullPath(path); }

    /// <summary>
    /// An existing conversation gets its alias overwritten, so it moves to the alias of its latest
    /// append. The refreshed timestamp sorts it first, which keeps it inside the 20-conversation
    /// cap.
    /// </summary>
    public async Task AppendAsync(
        string projectAlias,
        Guid conversationId,
        string userText,
        SubmitModelingMessageResponse response,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectAlias);
        ArgumentException.ThrowIfNullOrWhiteSpace(userText);
        ArgumentNullException.ThrowIfNull(response);
        // The wait comes before the try, so a cancelled wait never releases a permit it did not
        // take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var conversations = await ReadUnsafeAsync(cancellationToken);
            var conversation = conversations.FirstOrDefault(item => item.ConversationId == conversationId);
            if (conversation is null)
            {
                conversation = new AiLocalConversationRecord(projectAlias, conversationId, DateTimeOffset.UtcNow, new List<AiLocalConversationMessage>());
                conversations.Add(conversation);
            }
            conversation.ProjectAlias = projectAlias;
            conversation.UpdatedAtUtc = DateTimeOffset.UtcNow;
            conversation.Messages.Add(new AiLocalConversationMessage(DateTimeOffset.UtcNow, userText, response));
            // Messages are stored oldest first. With 51 messages, RemoveRange(0, 1) drops the
            // oldest and keeps the newest 50.
            if (conversation.Messages.Count > MaximumMessagesPerConversation)
            {
                conversation.Messages.RemoveRange(
                    0,
                    conversation.Messages.Count - MaximumMessagesPerConversation);
            }
            await WriteBoundedAsync(conversations, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Alias matching is ordinal and case-sensitive. Each call deserializes fresh objects, so
    /// changing the returned records does not save anything.
    /// </summary>
    public async Task<IReadOnlyList<AiLocalConversationRecord>> ListAsync(string projectAlias, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectAlias);
        await _gate.WaitAsync(cancellationToken);
        try { return (await ReadUnsafeAsync(cancellationToken)).Where(item => string.Equals(
            item.ProjectAlias, projectAlias, StringComparison.Ordinal)).OrderByDescending(item => item.UpdatedAtUtc)
            .ToArray(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only the last message changes. The values are copied into a new ordinal dictionary on a
    /// record copy. An unknown id or an empty conversation returns without writing.
    /// </summary>
    public async Task UpdateParameterValuesAsync(
        Guid conversationId,
        IReadOnlyDictionary<string, double> parameterValues,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parameterValues);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var conversations = await ReadUnsafeAsync(cancellationToken);
            var conversation = conversations.FirstOrDefault(item => item.ConversationId == conversationId);
            if (conversation is null || conversation.Messages.Count == 0) return;
            var lastIndex = conversation.Messages.Count - 1;
            conversation.Messages[lastIndex] = conversation.Messages[lastIndex] with
            {
                ParameterValues = new Dictionary<string, double>(parameterValues, StringComparer.Ordinal)
            };
            conversation.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await WriteBoundedAsync(conversations, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    public async Task DeleteAsync(Guid conversationId, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var conversations = await ReadUnsafeAsync(cancellationToken);
            // The file is rewritten only when something was removed.
            if (conversations.RemoveAll(item => item.ConversationId == conversationId) == 0) {
                return; }
            await WriteBoundedAsync(conversations, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Must be called with _gate held. Returns an empty list for a missing file, an oversized file,
    /// null JSON or a JsonException. Other I/O errors propagate to the caller.
    /// </summary>
    private async Task<List<AiLocalConversationRecord>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path)) {
            return new(); }
        // Verify file size before attempting deserialization so a file that grew beyond the
        // safety bound (e.g. manually written) does not cause a large allocation.
        var fileInfo = new FileInfo(_path);
        if (fileInfo.Length > MaximumBytes) {
            return new(); }
        await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 16 * 1024, true);
        try { return await JsonSerializer.DeserializeAsync(
            stream, AiConversationRecordJsonContext.Default.ListAiLocalConversationRecord, cancellationToken) ?? new(); }
        catch (JsonException) { return new(); }
    }

    private async Task WriteBoundedAsync(List<AiLocalConversationRecord> conversations, CancellationToken cancellationToken)
    {
        // Newest first matters, because CreateTrimmedCopy trims from the end of the list, so the
        // oldest conversations shrink first.
        conversations = conversations.OrderByDescending(item => item.UpdatedAtUtc).Take(MaximumConversations).ToList();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(conversations, AiConversationRecordJsonContext.Default.ListAiLocalConversationRecord);
        if (bytes.Length > MaximumBytes && conversations.Count > 0) {
            // Binary search for the smallest trim count whose serialized output fits in
            // MaximumBytes. Each unit removes one message, or drops a whole conversation once only
            // its last message is left. Example: 3 conversations with 50, 10 and 0 messages give
            // 50 + 10 + 1 = 61 units and an upper bound of 60.
            var lower = 0;
            // A conversation with no messages still counts as 1, because dropping it takes one
            // unit in CreateTrimmedCopy. Trimming by one unit less than the total keeps only the
            // last message of the most recent conversation; if even that does not fit, the search
            // ends there and the check below throws.
            var upper = conversations.Sum(item => Math.Max(item.Messages.Count, 1)) - 1;
            // The search assumes output only shrinks as the trim count grows. It ends with lower
            // equal to upper.
            while (lower < upper)
            {
                // Example: with lower 0 and upper 60, the first probe trims 30 units.
                var middle = lower + (upper - lower) / 2;
                var candidateBytes = JsonSerializer.SerializeToUtf8Bytes(
                    CreateTrimmedCopy(conversations, middle), AiConversationRecordJsonContext.Default.ListAiLocalConversationRecord);
                if (candidateBytes.Length <= MaximumBytes) {
                    upper = middle; }
                else {
                    lower = middle + 1; }
            }
            // If no probed count fits, lower reaches the upper bound, which leaves a single
            // message, and the check below then throws.
            conversations = CreateTrimmedCopy(conversations, lower);
            bytes = JsonSerializer.SerializeToUtf8Bytes(
                conversations, AiConversationRecordJsonContext.Default.ListAiLocalConversationRecord);
        }
        // Also covers the untrimmed case. Throwing here leaves the existing file unchanged.
        if (bytes.Length > MaximumBytes) {
            throw new IOException("AI 本地对话记录超过 2 MB 安全上限。"); }
        await WriteAtomicAsync(bytes, cancellationToken);
    }

    /// <summary>
    /// Each record gets its own message list, so trimming the copy never alters the caller's lists.
    /// The message records themselves are shared.
    /// </summary>
    private static List<AiLocalConversationRecord> CreateTrimmedCopy(
        IReadOnlyList<AiLocalConversationRecord> source,
        int removalCount)
    {
        var copy = source.Select(item => new AiLocalConversationRecord(
            item.ProjectAlias,
            item.ConversationId,
            item.UpdatedAtUtc,
            item.Messages.ToList())).ToList();
        // Example: the last conversation has 10 messages and the count is 12. Nine messages are
        // removed, leaving 3; the conversation is dropped, leaving 2; the loop then continues on
        // the previous conversation.
        while (removalCount > 0 && copy.Count > 0)
        {
            var last = copy[^1];
            // An empty conversation has nothing removable, so it is dropped for a single unit.
            var removableMessages = Math.Max(last.Messages.Count - 1, 0);
            var removeMessages = Math.Min(removalCount, removableMessages);
            if (removeMessages > 0)
            {
                last.Messages.RemoveRange(0, removeMessages);
                removalCount -= removeMessages;
            }
            else
            {
                copy.RemoveAt(copy.Count - 1);
                removalCount--;
            }
        }
        return copy;
    }

    /// <summary>
    /// The bytes go to a ".tmp" sibling first and then replace the target. A failure while writing
    /// therefore leaves the previous file in place.
    /// </summary>
    private async Task WriteAtomicAsync(byte[] json, CancellationToken cancellationToken)
    {
        // GetDirectoryName returns null for a root path, which is rejected here.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("AI 对话记录目录无效。"));
        var tempPath = _path + ".tmp";
        await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 16 * 1024, true))
        {
            await stream.WriteAsync(json, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        File.Move(tempPath, _path, true);
    }
    public void Dispose() { _gate.Dispose(); GC.SuppressFinalize(this); }
}

/// <summary>
/// ProjectAlias and UpdatedAtUtc are settable, and Messages is mutated in place, because the store
/// edits records it has read before writing them back.
/// </summary>
public sealed class AiLocalConversationRecord
{
    public AiLocalConversationRecord(
        string projectAlias,
        Guid conversationId,
        DateTimeOffset updatedAtUtc,
        List<AiLocalConversationMessage> messages)
    {
        ProjectAlias = projectAlias;
        ConversationId = conversationId;
        UpdatedAtUtc = updatedAtUtc;
        Messages = messages;
    }
    public string ProjectAlias { get; set; }
    public Guid ConversationId { get; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public List<AiLocalConversationMessage> Messages { get; }
}
/// <summary>
/// ParameterValues stays null until UpdateParameterValuesAsync sets it on the newest message.
/// </summary>
public sealed record AiLocalConversationMessage(
    DateTimeOffset CreatedAtUtc,
    string UserText,
    SubmitModelingMessageResponse Response,
    Dictionary<string, double>? ParameterValues = null);
