/*
 * Replaces the AI server with an HTTP handler that records every request in _calls and builds each
 * reply with the current _answer delegate. Each test sets _answer before it uses a gateway, a
 * coordinator, the plan-event outbox or the file record store. Every gateway shares this one
 * handler, so call counts cover all of them. Files live under a temporary root that is deleted
 * after each test.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.App.Ai;
using TorviNia.Core.Models;
using TorviNia.Core.Printing;

namespace TorviNia.Tests;

/// <summary>The AI server is a host: each test answers the client's HTTP calls itself.</summary>
public sealed class AiModelingTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own directory, call list
    /// and answer.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torvinia-ai-").FullName;
    private readonly List<HttpRequestMessage> _calls = [];
    /// <summary>
    /// Until a test replaces it, every call gets 404, so a request the test did not plan for fails.
    /// </summary>
    private Func<HttpRequestMessage, HttpResponseMessage> _answer = _ => new(HttpStatusCode.NotFound);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// local decides whether a plain-http loopback address is allowed. Every gateway built here
    /// sends through the same recording Server.
    /// </summary>
    private HttpAiModelingGateway Gateway(string address = "https://ai.test/", bool local = false) =>
        new(new Factory(new Server(this), new Uri(address)), new Identity(), local);

    [Fact]
    public async Task Generate_creates_one_conversation_submits_and_records_locally()
    {
        var conversationId = Guid.NewGuid();
        // Capabilities, access and conversation creation get fixed replies. Any other path, such
        // as a message submission, echoes the sceneRevision that the request sent.
        _answer = request => request.RequestUri!.AbsolutePath switch
        {
            "/v1/ai/capabilities" => Json(new AiCapabilitiesResponse(3, "torvinia-ai-v3", true, 2000, 64, [], [.. AiClientCapability.SupportedOperations]), AiContractsJsonContext.Default.AiCapabilitiesResponse),
            "/v1/ai/access" => Json(new AiAccessResponse(true, "OK", "p1"), AiContractsJsonContext.Default.AiAccessResponse),
            "/v1/ai/conversations" => Json(new CreateConversationResponse(conversationId, DateTimeOffset.UtcNow, Quota), AiContractsJsonContext.Default.CreateConversationResponse),
            _ => Json(Reply(conversationId, SceneRevisionOf(request)), AiContractsJsonContext.Default.SubmitModelingMessageResponse),
        };
        using var store = new FileAiConversationRecordStore(Path.Combine(_root, "history.json"));
        // The coordinator and its outbox each get their own gateway over the same handler, so
        // calls from both appear in _calls.
        using var coordinator = new AiModelingCoordinator(Gateway(), new AiPlanEventOutbox(Gateway(), new Outbox(_root)), new Alias(), store);

        var first = await coordinator.GenerateAsync(CadDocument.Empty, PrinterProfile.Default, "a cube", "newModel", "zh-CN", default);
        // The second prompt must reuse the conversation from the first. That is why the test
        // expects exactly one create call but two message posts, and one local record holding both
        // texts.
        await coordinator.GenerateAsync(CadDocument.Empty, PrinterProfile.Default, "taller", "newModel", "zh-CN", default);

        Assert.Equal(conversationId, first.ConversationId);
        Assert.Single(_calls, call => call.RequestUri!.AbsolutePath == "/v1/ai/conversations");
        Assert.Equal(2, _calls.Count(call => call.RequestUri!.AbsolutePath.EndsWith("/messages")));
        var record = Assert.Single(await store.ListAsync("project", default));
        Assert.Equal(["a cube", "taller"], record.Messages.Select(message => message.UserText));
    }

    [Fact]
    public async Task Plan_event_is_kept_while_offline_and_sent_on_flush()
    {
        // While every call throws, SendOrQueueAsync must keep the event in the outbox folder under
        // _root.
        _answer = _ => throw new HttpRequestException("offline");
        using var outbox = new AiPlanEventOutbox(Gateway(), new Outbox(_root));
        var planId = Guid.NewGuid();
        var planEvent = new PlanEventRequest(Guid.NewGuid(), "applied", "r1", "r2", 1, 0, "");

        await outbox.SendOrQueueAsync(planId, planEvent, default);
        // Clearing the list leaves only the calls made by the flushes.
        _calls.Clear();
        _answer = _ => new(HttpStatusCode.NoContent);
        await outbox.FlushAsync(default);
        // A second flush must send nothing, because the first one's success removes the queued
        // event.
        await outbox.FlushAsync(default);

        var sent = Assert.Single(_calls);
        Assert.Equal($"/v1/ai/plans/{planId:D}/events", sent.RequestUri!.AbsolutePath);
        // The event's id is sent as the idempotency key, so the server can spot a repeated
        // delivery.
        Assert.Equal(planEvent.EventId.ToString("D"), sent.Headers.GetValues("Idempotency-Key").Single());
    }

    [Theory]
    [InlineData(401, null, "AI_AUTH_REQUIRED")]
    [InlineData(429, null, "AI_GATEWAY_RATE_LIMITED")]
    [InlineData(500, "{\"errorCode\":\"AI_MODEL_UNAVAILABLE\",\"detail\":\"busy\"}", "AI_MODEL_UNAVAILABLE")]
    public async Task Failed_call_takes_its_code_from_the_problem_body_or_the_status(int status, string? body, string code)
    {
        // Every response carries Retry-After of five seconds. Only the 500 case has a problem
        // body, and its errorCode wins over the code that the status alone maps to.
        _answer = _ =>
        {
            var response = new HttpResponseMessage((HttpStatusCode)status);
            response.Headers.RetryAfter = new(TimeSpan.FromSeconds(5));
            if (body is not null) response.Content = new StringContent(body, Encoding.UTF8, "application/problem+json");
            return response;
        };

        var error = await Assert.ThrowsAsync<AiGatewayException>(() => Gateway().GetQuotaAsync(default));

        Assert.Equal(code, error.ErrorCode);
        Assert.Equal((HttpStatusCode)status, error.StatusCode);
        Assert.Equal(TimeSpan.FromSeconds(5), error.RetryAfter);
    }

    /// <summary>
    /// HTTPS is always accepted. Plain http is accepted only for a loopback address when local is
    /// true.
    /// </summary>
    [Theory]
    [InlineData("https://ai.test/", false, true)]
    [InlineData("http://127.0.0.1:5000/", true, true)]
    [InlineData("http://127.0.0.1:5000/", false, false)]
    [InlineData("http://ai.test/", true, false)]
    public void Gateway_takes_https_or_loopback_http_in_local_development(string address, bool local, bool accepted)
    {
        var create = () => Gateway(address, local);
        if (accepted) create();
        else Assert.Throws<InvalidOperationException>(create);
    }

    [Fact]
    public async Task Record_store_keeps_the_newest_fifty_messages_of_a_conversation()
    {
        using var store = new FileAiConversationRecordStore(Path.Combine(_root, "history.json"));
        var id = Guid.NewGuid();
        // After 52 appends the two oldest messages are dropped, so m3 comes first.
        for (var index = 1; index <= 52; index++)
            await store.AppendAsync("project", id, $"m{index}", Reply(id, "r"), default);

        var messages = Assert.Single(await store.ListAsync("project", default)).Messages;
        Assert.Equal(50, messages.Count);
        Assert.Equal("m3", messages[0].UserText);
    }

    [Fact]
    public async Task Record_store_keeps_earlier_history_when_one_message_exceeds_the_size_limit()
    {
        using var store = new FileAiConversationRecordStore(Path.Combine(_root, "history.json"));
        var kept = Guid.NewGuid();
        await store.AppendAsync("project", kept, "small", Reply(kept, "r"), default);

        var large = Guid.NewGuid();
        // A message of MaximumBytes characters cannot fit within the limit once it is stored. The
        // append must fail with IOException and leave the earlier conversation in place.
        await Assert.ThrowsAsync<IOException>(() =>
            store.AppendAsync("project", large, new string('x', FileAiConversationRecordStore.MaximumBytes), Reply(large, "r"), default));

        Assert.Equal(kept, Assert.Single(await store.ListAsync("project", default)).ConversationId);
    }

    private static readonly AiQuotaResponse Quota = new(10, 1, 9, DateTimeOffset.UtcNow.AddDays(1));

    private static SubmitModelingMessageResponse Reply(Guid conversationId, string sceneRevision) =>
        new(Guid.NewGuid(), conversationId, "clarification", 3, "torvinia-ai-v3", "p1", "m1", sceneRevision, Quota);

    /// <summary>
    /// Reads the request's JSON body so that the reply echoes its sceneRevision.
    /// </summary>
    private static string SceneRevisionOf(HttpRequestMessage request) =>
        JsonDocument.Parse(request.Content!.ReadAsStringAsync().Result).RootElement.GetProperty("sceneRevision").GetString()!;

    private static HttpResponseMessage Json<T>(T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value, type), Encoding.UTF8, "application/json") };

    private sealed class Server(AiModelingTests test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The request is recorded before _answer runs, so calls whose answer throws are still
            // counted.
            test._calls.Add(request);
            return Task.FromResult(test._answer(request));
        }
    }

    /// <summary>
    /// disposeHandler is false, so disposing one client leaves the shared handler usable by the
    /// others.
    /// </summary>
    private sealed class Factory(HttpMessageHandler server, Uri address) : IHttpClientFactory { public HttpClient CreateClient(string name) => new(server, false) { BaseAddress = address }; }

    private sealed class Identity : IAiClientIdentityProvider
    {
        public Task<AiClientIdentity> GetIdentityAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new AiClientIdentity("install-1", "desktop", "linux", "test", "test", "1.0", BearerToken: "token"));
    }

    /// <summary>
    /// The outbox lives under the test's temporary root.
    /// </summary>
    private sealed class Outbox(string root) : IAiOutboxPathProvider { public string GetOutboxPath() => Path.Combine(root, "outbox"); }

    /// <summary>
    /// Every project maps to the alias "project", which is the key the record store lists by.
    /// </summary>
    private sealed class Alias : IAiProjectAliasProvider
    {
        public Task<string> GetProjectAliasAsync(Guid projectId, CancellationToken cancellationToken) => Task.FromResult("project");
    }
}
