/*
 * Runs AI modeling requests through the gateway. Each generation checks server capabilities and
 * device access, then builds a schema-3 scene snapshot. It submits that snapshot on a conversation
 * that is reused per project alias. A semaphore serializes conversation creation and message
 * submission, so concurrent GenerateAsync calls cannot both attach a session. Each response is
 * checked for schema and scene revision before an optional local record store keeps it. Plan
 * outcomes are later reported through the outbox from the returned AiGenerationResult. IO or
 * permission failures in the local store are swallowed so they never undo a completed step.
 */
using System.Linq;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;

namespace TorviNia.App.Ai;

public sealed class AiModelingCoordinator : IDisposable
{
    private readonly IAiModelingGateway _gateway;
    private readonly AiPlanEventOutbox _outbox;
    private readonly IAiProjectAliasProvider _projectAliasProvider;
    /// <summary>
    /// When null, local history is skipped entirely and GetLocalConversationsAsync returns an empty
    /// list.
    /// </summary>
    private readonly IAiConversationRecordStore? _recordStore;
    /// <summary>
    /// Holds the reused conversation. GenerateAsync changes it only under _conversationGate, but
    /// StartNewConversation and DeleteConversationAsync reset it without taking the gate.
    /// </summary>
    private readonly AiConversationSession _conversationSession = new();
    private readonly SemaphoreSlim _conversationGate = new(1, 1);

    public AiModelingCoordinator(
        IAiModelingGateway gateway,
        AiPlanEventOutbox outbox,
        IAiProjectAliasProvider projectAliasProvider,
        IAiConversationRecordStore? recordStore = null)
    {
        _gateway = gateway;
        _outbox = outbox;
        _projectAliasProvider = projectAliasProvider;
        _recordStore = recordStore;
    }

    /// <summary>
    /// Checks run in a fixed order: capabilities, then access, then quota. The quota is requested
    /// only after the first two pass, and each failure surfaces as AiGatewayException.
    /// </summary>
    public async Task<AiQuotaResponse> GetAvailabilityAsync(CancellationToken cancellationToken)
    {
        EnsureCapabilities(await _gateway.GetCapabilitiesAsync(cancellationToken));
        var access = await _gateway.GetAccessAsync(cancellationToken);
        if (!access.Allowed)
        {
            throw new AiGatewayException(access.ReasonCode, "当前设备暂未开放 AI 建模。");
        }
        return await _gateway.GetQuotaAsync(cancellationToken);
    }

    public async Task<AiCapabilitiesResponse> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        var capabilities = await _gateway.GetCapabilitiesAsync(cancellationToken);
        EnsureCapabilities(capabilities);
        return capabilities;
    }

    public async Task<AiGenerationResult> GenerateAsync(
        CadDocument document,
        PrinterProfile printer,
        string userText,
        string scope,
        string locale,
        CancellationToken cancellationToken)
    {
        // Delegates with options built from the single argument "modeling", so callers get the
        // same checks and conversation handling as the full overload.
        return await GenerateAsync(
            document,
            printer,
            userText,
            scope,
            locale,
            new AiGenerationOptions("modeling"),
            cancellationToken);
    }

    public async Task<AiGenerationResult> GenerateAsync(
        CadDocument document,
        PrinterProfile printer,
        string userText,
        string scope,
        string locale,
        AiGenerationOptions options,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Capabilities are fetched fresh on every generation rather than cached, so a server-side
        // change takes effect on the next request.
        var capabilities = await _gateway.GetCapabilitiesAsync(cancellationToken);
        EnsureCapabilities(capabilities);
        // A null Features object counts as disabled. For example, Variants = 3 with Features null
        // throws AI_FEATURE_DISABLED before any access or conversation call is made.
        if (options.Variants > 1 && capabilities.Features?.Variants != true)
        {
            throw new AiGatewayException("AI_FEATURE_DISABLED", "当前服务尚未开放多方案候选。");
        }

        var access = await _gateway.GetAccessAsync(cancellationToken);
        if (!access.Allowed)
        {
            throw new AiGatewayException(access.ReasonCode, "当前设备暂未开放 AI 建模。");
        }

        // The schema version of 3 here must match both the request's version field and the
        // response check further down.
        var snapshot = AiSceneContextBuilder.Build(
            document,
            printer,
            scope,
            schemaVersion: 3,
            options.Workplane,
            options.GridStepMm);
        // Intersect keeps the server's order and drops duplicates. For example, server [a, b, b,
        // c] against client [b, c, d] gives [b, c].
        var negotiatedOperations = capabilities.Operations.Intersect(AiClientCapability.SupportedOperations, StringComparer.Ordinal).ToArray();
        if (negotiatedOperations.Length == 0)
        {
            throw new AiGatewayException("AI_CAPABILITY_INCOMPATIBLE", "服务器与当前客户端没有共同的 AI 建模操作。");
        }
        // The alias, not document.ProjectId itself, keys both the server conversation and the
        // local record store.
        var projectAlias = await _projectAliasProvider.GetProjectAliasAsync(document.ProjectId, cancellationToken);
        // The workplane is sent only when the server explicitly reports Features.Workplane as
        // true; otherwise it is null even if the snapshot has one.
        var request = new SubmitModelingMessageRequest(
            3,
            snapshot.SceneRevision,
            locale,
            scope,
            userText,
            new AiPrinterDto(printer.DisplayName, new AiBuildVolumeDto(
                printer.BuildVolume.Width,
                printer.BuildVolume.Depth,
                printer.BuildVolume.Height)),
            snapshot.Selection,
            snapshot.Objects,
            options.RequestType,
            options.Checks,
            capabilities.Features?.Workplane == true ? snapshot.Workplane : null,
            snapshot.GridStepMm,
            options.Variants,
            negotiatedOperations);

        // The gate is taken only after all preparation, so slow capability or access checks do not
        // block other callers. If the wait is cancelled, it throws before the try, so nothing is
        // released that was never acquired.
        await _conversationGate.WaitAsync(cancellationToken);
        Guid conversationId;
        SubmitModelingMessageResponse response;
        try
        {
            conversationId = await EnsureConversationAsync(
                projectAlias,
                snapshot.SceneRevision,
                locale,
                scope,
                cancellationToken);
            try
            {
                response = await _gateway.SubmitMessageAsync(
                    conversationId,
                    Guid.NewGuid(),
                    request,
                    cancellationToken);
            }
            catch (AiGatewayException exception) when (exception.ErrorCode == "AI_CONVERSATION_FULL")
            {
                _conversationSession.Reset();
                conversationId = await EnsureConversationAsync(
                    projectAlias,
                    snapshot.SceneRevision,
                    locale,
                    scope,
                    cancellationToken);
                response = await _gateway.SubmitMessageAsync(
                    conversationId,
                    Guid.NewGuid(),
                    request,
                    cancellationToken);
            }
        }
        finally
        {
            // Releasing in finally keeps a failed create or submit from leaving the gate held and
            // blocking every later generation.
            _conversationGate.Release();
        }

        // Validation happens outside the gate. On a mismatch, the conversation stays attached for
        // reuse and nothing is written to the local record store.
        if (response.SchemaVersion != 3)
        {
            throw new AiGatewayException("AI_SCHEMA_MISMATCH", "服务器返回的 AI Schema 与当前客户端不一致。");
        }
        // The reply must reference exactly the revision that was sent, so a plan computed against
        // another scene state is rejected.
        if (!string.Equals(response.SourceSceneRevision, snapshot.SceneRevision, StringComparison.Ordinal))
        {
            throw new AiGatewayException("AI_SCENE_STALE", "服务器返回的场景版本与请求不一致。");
        }
        if (_recordStore is not null)
        {
            try
            {
                await _recordStore.AppendAsync(
                    projectAlias,
                    conversationId,
                    userText,
                    response,
                    cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // 本地历史是可随时重建的辅助设施；写入失败不能影响已成功收到的
                // 建模响应，也不能把文件系统路径暴露给 AI 对话状态。
            }
        }

        return new AiGenerationResult(conversationId, scope, snapshot, response);
    }

    public async Task RecordEventAsync(
        AiGenerationResult generation,
        string status,
        string? resultRevision,
        int createdCount,
        int modifiedCount,
        string? errorCode,
        CancellationToken cancellationToken,
        int? expandedOperationCount = null,
        IReadOnlyDictionary<string, double>? parameterValues = null)
    {
        // Only responses carrying a plan can be reported; calling this for a plan-less response
        // throws InvalidOperationException.
        var planId = generation.Response.Plan?.PlanId ?? throw new InvalidOperationException("当前响应没有可回执计划。");
        // The scene revision comes from the snapshot stored with the generation, tying the outcome
        // to the state the plan was requested against.
        var request = new PlanEventRequest(
            Guid.NewGuid(),
            status,
            generation.SceneContext.SceneRevision,
            resultRevision,
            createdCount,
            modifiedCount,
            errorCode,
            expandedOperationCount,
            parameterValues);
        // The outbox call comes first and is not guarded, so its failure stops the method before
        // any local parameter update.
        await _outbox.SendOrQueueAsync(planId, request, cancellationToken);

        // Local parameter values are updated only when at least one value was supplied.
        if (_recordStore is not null && parameterValues is { Count: > 0 })
        {
            try
            {
                await _recordStore.UpdateParameterValuesAsync(
                    generation.ConversationId,
                    parameterValues,
                    cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // 本地历史回执不是幂等 outbox 的一部分。建模结果已经完成，
                // 不能因为辅助缓存或用户目录暂时不可写而让成功操作逆转。
            }
        }
    }

    public Task FlushOutboxAsync(CancellationToken cancellationToken)
        => _outbox.FlushAsync(cancellationToken);
    /// <summary>
    /// The next GenerateAsync then creates a new server conversation instead of reusing the current
    /// one.
    /// </summary>
    public void StartNewConversation()
    {
        _conversationSession.Reset();
    }

    /// <summary>
    /// 返回当前客户端记住的 AI 会话。服务器会话可过期，因此该值只用于复用而不作授权判断。
    /// </summary>
    public Guid? CurrentConversationId => _conversationSession.ConversationId;

    public async Task<IReadOnlyList<AiLocalConversationRecord>> GetLocalConversationsAsync(
        CadDocument document,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (_recordStore is null)
        {
            return [];
        }

        var projectAlias = await _projectAliasProvider.GetProjectAliasAsync(document.ProjectId, cancellationToken);
        return await _recordStore.ListAsync(projectAlias, cancellationToken);
    }

    public async Task DeleteConversationAsync(Guid conversationId, CancellationToken cancellationToken)
    {
        try
        {
            // A conversation the server no longer knows is treated as already deleted, so local
            // cleanup still runs. Any other gateway error propagates and leaves the local record
            // in place.
            await _gateway.DeleteConversationAsync(conversationId, Guid.NewGuid(), cancellationToken);
        }
        catch (AiGatewayException exception) when (exception.ErrorCode == "AI_CONVERSATION_NOT_FOUND")
        {
        }

        if (_recordStore is not null)
        {
            await _recordStore.DeleteAsync(conversationId, cancellationToken);
        }

        // The session is cleared only when it refers to the deleted conversation; otherwise the
        // active conversation keeps being reused.
        if (_conversationSession.ConversationId == conversationId)
        {
            _conversationSession.Reset();
        }
    }

    /// <summary>
    /// Called only while _conversationGate is held. The projectId parameter receives the project
    /// alias, not the raw document project id.
    /// </summary>
    private async Task<Guid> EnsureConversationAsync(
        string projectId,
        string sceneRevision,
        string locale,
        string scope,
        CancellationToken cancellationToken)
    {
        if (_conversationSession.CanReuse(projectId))
        {
            // If CanReuse returned true with no id stored, .Value would throw
            // InvalidOperationException.
            return _conversationSession.ConversationId!.Value;
        }

        // A newly created conversation is attached to the session, so later calls with the same
        // alias can reuse it.
        var response = await _gateway.CreateConversationAsync(
            Guid.NewGuid(),
            new CreateConversationRequest(projectId, sceneRevision, locale, scope),
            cancellationToken);
        _conversationSession.Attach(projectId, response.ConversationId);
        return response.ConversationId;
    }

    /// <summary>
    /// The server must enable modelling, use schema 3, report exactly "torvinia-ai-v3" with ordinal
    /// comparison, and offer at least one operation this client supports.
    /// </summary>
    private static void EnsureCapabilities(AiCapabilitiesResponse capabilities)
    {
        if (!capabilities.AiModelingEnabled
            || capabilities.SchemaVersion != 3
            || !string.Equals(
                capabilities.CapabilityVersion,
                "torvinia-ai-v3",
                StringComparison.Ordinal)
            || !capabilities.Operations.Any(operation => AiClientCapability.SupportedOperations.Contains(
                operation,
                StringComparer.Ordinal)))
        {
            throw new AiGatewayException("AI_CAPABILITY_INCOMPATIBLE", "服务器能力与当前客户端不兼容。");
        }
    }

    public void Dispose()
    {
        // After disposal, any GenerateAsync call will fail when it tries to wait on the disposed
        // semaphore.
        _conversationGate.Dispose();
        GC.SuppressFinalize(this);
    }
}
