/*
 * Submits an online design-template job and waits for its result, recording progress in a task
 * journal so an interrupted wait can be picked up later. ExecuteAsync validates the request, turns
 * template parameters into a settings dictionary, checks that the journal is writable, creates the
 * remote task, saves a journal entry and then polls. ResumeAsync skips submission and polls an
 * entry that was already saved. Both paths share PollAsync, which rewrites the journal entry with
 * each observed status and ends on a terminal status or once the maximum wait has passed.
 */
using System.IO;
using PriraFen.Modeling.Contracts;
using PriraFen.Modeling.Http;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.Modeling;

public sealed class DesignTemplateExecutionCoordinator
{
    private readonly IModelingTaskGateway _gateway;
    private readonly ModelingTaskJournalStore _journal;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Pause between status requests; zero is allowed and makes polling back-to-back, while a
    /// negative value is rejected by the constructor.
    /// </summary>
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _maximumWait;

    public DesignTemplateExecutionCoordinator(
        IModelingTaskGateway gateway,
        ModelingTaskJournalStore journal,
        TimeProvider? timeProvider = null,
        TimeSpan? pollInterval = null,
        TimeSpan? maximumWait = null)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        // The injected time source drives both the elapsed-time checks and the delays, so a fake
        // clock can run the polling loop without real waiting.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _pollInterval = pollInterval ?? TimeSpan.FromSeconds(2);
        _maximumWait = maximumWait ?? TimeSpan.FromMinutes(8);
        if (_pollInterval < TimeSpan.Zero || _maximumWait <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
    }

    public async Task<ModelingTaskContract> ExecuteAsync(
        OnlineTemplateExecutionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before anything is built, so OnlineExecution is known to be non-null
        // when it is dereferenced with ! on the next line.
        Validate(request);
        var execution = request.Definition.OnlineExecution!;
        // The name falls back to the template's server name when modelName is absent or is not a
        // text value.
        var settings = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["name"] = ReadText(request.Parameters, "modelName") ?? execution.ServerName,
            ["userId"] = request.UserId,
            ["category"] = execution.CategoryNode,
            ["templateName"] = execution.ServerName
        };
        // Text is preferred over content; if text holds only whitespace it still wins the ?? and
        // AddIfPresent then drops the key, so content is not used in that case.
        AddIfPresent(settings, "text", ReadText(request.Parameters, "text")
            ?? ReadText(request.Parameters, "content"));
        AddIfPresent(settings, "font", ReadEnum(request.Parameters, "font"));
        AddIfPresent(settings, "srcMeshName", ReadEnum(request.Parameters, "sourceMesh"));
        // Each path becomes a flat array of alternating coordinates cast to float, e.g. points (1,
        // 2) and (3.5, 4) give [1, 2, 3.5, 4].
        if (request.Parameters.GetValueOrDefault("paths") is TemplatePathSetValue paths)
        {
            settings["paths"] = paths.Paths
                .Select(path => path.Points.SelectMany(point =>
                    new float[] { (float)point.X, (float)point.Y }).ToArray())
                .ToArray();
        }
        // Each part selection becomes a two-key object whose name comes from the selection key and
        // whose value comes from the selection value.
        if (request.Parameters.GetValueOrDefault("parts") is TemplatePartSelectionValue parts)
        {
            settings["parts"] = parts.Selections
                .Select(item => new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = item.Key,
                    ["value"] = item.Value
                })
                .ToArray();
        }

        // The journal is checked before submission, so an unwritable journal fails the call before
        // a remote task exists that could not be recorded for resumption.
        await _journal.EnsureWritableAsync(cancellationToken).ConfigureAwait(false);
        var submitted = await _gateway.CreateAsync(
            request.Region,
            settings,
            request.Uploads,
            request.BearerToken,
            cancellationToken).ConfigureAwait(false);
        // Wait timing starts after submission returns, so upload and create time do not count
        // toward the maximum wait.
        var submittedAt = _timeProvider.GetUtcNow();
        // The entry starts as Waiting and keeps the region and account fingerprint that
        // ResumeAsync later checks, plus the SHA-256 of each upload.
        var entry = new ModelingTaskJournalEntry(
            submitted.Id,
            request.Definition.Id,
            submittedAt,
            request.Region,
            request.AccountFingerprint,
            ModelingStatus.Waiting,
            request.Uploads.Select(upload => upload.Sha256).ToArray());
        // The entry is saved before the first poll, so a timeout or failure while polling still
        // leaves an entry that ResumeAsync can take.
        await PersistEntryAsync(entry).ConfigureAwait(false);
        return await PollAsync(entry, request.BearerToken, submittedAt, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ModelingTaskContract> ResumeAsync(
        ModelingTaskJournalEntry entry,
        string region,
        string accountFingerprint,
        string bearerToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Resumption needs the same region (exact match), the same account fingerprint (hex case
        // ignored) and a non-blank token; otherwise it throws before any network call.
        if (!string.Equals(entry.Region, region, StringComparison.Ordinal) ||
            !string.Equals(entry.AccountFingerprint, accountFingerprint, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(bearerToken))
        {
            throw new InvalidOperationException("建模任务不能跨区域、跨账号或在未登录状态恢复。");
        }
        // The wait window restarts at the moment of resumption, so a resumed task gets the full
        // maximum wait again.
        return await PollAsync(entry, bearerToken, _timeProvider.GetUtcNow(), cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<ModelingTaskContract> PollAsync(
        ModelingTaskJournalEntry entry,
        string bearerToken,
        DateTimeOffset waitStartedAt,
        CancellationToken cancellationToken)
    {
        // Elapsed time is checked before each poll. With the defaults of 2 s and 8 min and instant
        // responses, polls fall at 0, 2, …, 480 s, about 241 requests, after which
        // TimeoutException is thrown.
        while (_timeProvider.GetUtcNow() - waitStartedAt <= _maximumWait)
        {
            // Checked on each iteration so that a cancelled token stops before another request,
            // even when the poll interval is zero.
            cancellationToken.ThrowIfCancellationRequested();
            var snapshot = await _gateway.GetAsync(
                entry.Region,
                entry.TaskId,
                bearerToken,
                cancellationToken).ConfigureAwait(false);
            // Each write starts from the entry passed in with only LastStatus replaced, so the
            // journal holds the latest status seen.
            await PersistEntryAsync(entry with { LastStatus = snapshot.Status }).ConfigureAwait(false);
            // Completed with a result is the only successful exit. Completed without a result,
            // Failed, Cancelled and Unknown all throw, and any other status falls through to the
            // delay and another poll.
            switch (snapshot.Status)
            {
                case ModelingStatus.Completed when snapshot.Result is not null:
                    return snapshot;
                case ModelingStatus.Completed:
                    throw new InvalidDataException("建模任务已完成但没有结果。");
                case ModelingStatus.Failed:
                case ModelingStatus.Cancelled:
                    throw new InvalidOperationException($"建模任务终止：{snapshot.Status}。");
                case ModelingStatus.Unknown:
                    throw new InvalidDataException("建模服务返回未知状态；未触发结果导入。");
            }
            // A zero interval skips Task.Delay entirely.
            if (_pollInterval > TimeSpan.Zero)
                await Task.Delay(_pollInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
        throw new TimeoutException("建模任务等待超时；任务仍保留在 journal，可稍后恢复。");
    }

    private async Task PersistEntryAsync(ModelingTaskJournalEntry entry)
    {
        try
        {
            // CancellationToken.None keeps a status write, once started, from being abandoned
            // because the caller cancelled.
            await _journal.UpsertAsync(entry, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException
                or System.Text.Json.JsonException or NotSupportedException)
        {
            throw new ModelingTaskPersistenceException(entry.TaskId, exception);
        }
    }

    private static void Validate(OnlineTemplateExecutionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var execution = request.Definition.OnlineExecution
            ?? throw new InvalidOperationException("模板没有在线执行合同。");
        // Rejected when the template prefers local execution, is not Available, or requires login
        // but the bearer token is blank.
        if (execution.PreferLocalExecution ||
            execution.Availability != OnlineTemplateAvailability.Available ||
            execution.RequiresLogin && string.IsNullOrWhiteSpace(request.BearerToken))
        {
            throw new InvalidOperationException("在线模板当前不可提交，或应由本地执行器处理。");
        }
        // All parameter issues are reported together in one ArgumentException, their messages
        // joined in order.
        var validation = TemplateParameterValidator.Validate(request.Definition, request.Parameters);
        if (!validation.IsValid)
        {
            throw new ArgumentException(
                string.Join("；", validation.Issues.Select(issue => issue.Message)),
                nameof(request));
        }
        // The fingerprint must be exactly 64 hex characters in either case; 63 characters, or any
        // non-hex character, fails.
        if (request.AccountFingerprint.Length != 64 || !request.AccountFingerprint.All(Uri.IsHexDigit))
            throw new ArgumentException("账号指纹无效。", nameof(request));
        if (string.IsNullOrWhiteSpace(request.UserId) || request.UserId.Length > 128)
            throw new ArgumentException("在线任务用户 ID 无效。", nameof(request));
        // The region must equal one of the two constants exactly; the match is case-sensitive, so
        // "China" is rejected here.
        if (request.Region is not (DesktopModelingRegion.China or DesktopModelingRegion.Global))
            throw new ArgumentException("在线任务区域无效。", nameof(request));
    }

    /// <summary>
    /// Returns null when the id is absent or maps to a value of another parameter type.
    /// </summary>
    private static string? ReadText(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id)
        => values.GetValueOrDefault(id) is TemplateTextValue { Value: var value } ? value : null;

    private static string? ReadEnum(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        string id)
        => values.GetValueOrDefault(id) is TemplateEnumValue { Value: var value } ? value : null;

    /// <summary>
    /// Null, empty or whitespace values leave the key unset, so no empty setting is sent.
    /// </summary>
    private static void AddIfPresent(IDictionary<string, object?> settings, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            settings[key] = value;
    }
}
