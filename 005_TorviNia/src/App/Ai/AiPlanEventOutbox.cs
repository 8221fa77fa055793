using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.AiServer.Contracts;

namespace TorviNia.App.Ai;

/// <summary>
/// Sends plan events to the gateway, or keeps them in a file under the outbox directory when the
/// service cannot be reached, and sends the kept events again on <see cref="FlushAsync"/>. The
/// event id is the idempotency key, so a resent event is never recorded twice.
/// </summary>
public sealed class AiPlanEventOutbox : IDisposable
{
    private readonly IAiModelingGateway _gateway;
    private readonly IAiOutboxPathProvider _pathProvider;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AiPlanEventOutbox(IAiModelingGateway gateway, IAiOutboxPathProvider pathProvider)
    {
        _gateway = gateway;
        _pathProvider = pathProvider;
    }

    public async Task SendOrQueueAsync(Guid planId, PlanEventRequest request, CancellationToken cancellationToken)
    {
        try
        {
            await _gateway.RecordEventAsync(planId, request, cancellationToken);
        }
        catch (AiGatewayException exception) when (IsRetryable(exception))
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var pending = await ReadAsync(cancellationToken);
                if (!pending.Any(item => item.Request.EventId == request.EventId))
                {
                    pending.Add(new AiPlanEventOutboxEntry(planId, request));
                }
                await WriteAsync(pending, cancellationToken);
            }
            finally { _gate.Release(); }
        }
    }

    /// <summary>
    /// Sends the kept events in the order they were queued. It stops at the first event the
    /// service cannot take yet and keeps it and the ones after it; an event the service rejects
    /// for good is dropped.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var pending = await ReadAsync(cancellationToken);
            var sent = 0;
            for (; sent < pending.Count; sent++)
            {
                try
                {
                    await _gateway.RecordEventAsync(pending[sent].PlanId, pending[sent].Request, cancellationToken);
                }
                catch (AiGatewayException exception) when (IsRetryable(exception))
                {
                    break;
                }
                catch (AiGatewayException)
                {
                }
            }
            if (sent > 0)
            {
                await WriteAsync(pending.Skip(sent).ToList(), CancellationToken.None);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// No answer (offline, timeout), a server error, a rate limit or a request timeout is worth
    /// another try; any other answer is final.
    /// </summary>
    private static bool IsRetryable(AiGatewayException exception) =>
        exception.StatusCode is null
        or >= HttpStatusCode.InternalServerError
        or HttpStatusCode.TooManyRequests
        or HttpStatusCode.RequestTimeout;

    private string FilePath => Path.Combine(_pathProvider.GetOutboxPath(), "plan-events.json");

    private async Task<List<AiPlanEventOutboxEntry>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath))
        {
            return [];
        }
        await using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync(stream, AiPlanEventOutboxJsonContext.Default.ListAiPlanEventOutboxEntry, cancellationToken) ?? [];
    }

    private async Task WriteAsync(List<AiPlanEventOutboxEntry> pending, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_pathProvider.GetOutboxPath());
        var temporary = FilePath + ".tmp";
        await using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, pending, AiPlanEventOutboxJsonContext.Default.ListAiPlanEventOutboxEntry, cancellationToken);
        }
        File.Move(temporary, FilePath, overwrite: true);
    }

    public void Dispose()
    {
        _gate.Dispose();
        GC.SuppressFinalize(this);
    }
}

internal sealed record AiPlanEventOutboxEntry(Guid PlanId, PlanEventRequest Request);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(List<AiPlanEventOutboxEntry>))]
internal sealed partial class AiPlanEventOutboxJsonContext : JsonSerializerContext;
