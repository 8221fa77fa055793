/*
 * Tests CadUnifiedGateway against a handler that answers each request through a test-supplied
 * delegate. It covers how error bodies become exceptions, how the server-sent event stream handles
 * repeats and gaps, and the validation rules of CadModelTaskBudget.
 */
using System.Net;
using System.Text;
using TorviNia.AiClient.Native;
using TorviNia.AiClient.Unified;

namespace TorviNia.Tests;

public sealed class CadUnifiedGatewayTests
{
    /// <summary>
    /// The token delegate always yields "token".
    /// </summary>
    private static CadUnifiedGateway Gateway(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new HttpClient(new Server(answer)) { BaseAddress = new Uri("https://cad.test/") }, _ => Task.FromResult<string?>("token"));

    [Fact]
    public async Task Failed_call_raises_the_service_code_and_status()
    {
        var gateway = Gateway(_ => new(HttpStatusCode.Conflict) { Content = new StringContent("{\"code\":\"PROJECT_HEAD_CONFLICT\",\"retryable\":true}", Encoding.UTF8, "application/json") });

        var error = await Assert.ThrowsAsync<CadUnifiedException>(() => gateway.QuotaAsync(default));

        // The code and retryable flag come from the JSON body, and the status is the 409 of the
        // Conflict response.
        Assert.Equal(("PROJECT_HEAD_CONFLICT", 409, true), (error.Code, error.Status, error.Retryable));
    }

    [Fact]
    public async Task Event_stream_drops_repeats_and_ends_with_a_resync_at_a_gap()
    {
        var job = Guid.NewGuid();
        // Each frame carries an id of the form job/<guid>/<sequence>.
        string Frame(int sequence) => $"id: job/{job:D}/{sequence}\nevent: change\ndata: {{\"sequence\":{sequence}}}\n\n";
        // The stream begins with a comment line, then sends 1, a repeat of 1, and then 3 and 4
        // with 2 missing.
        var gateway = Gateway(_ => new(HttpStatusCode.OK) { Content = new StringContent(": keep-alive\n" + Frame(1) + Frame(1) + Frame(3) + Frame(4), Encoding.UTF8, "text/event-stream") });

        var notices = new List<CadEventNotice>();
        await foreach (var notice in gateway.ObserveEventsAsync("job", job, 0, default)) notices.Add(notice);

        // The repeat is dropped, and 3 arrives flagged true because it follows a gap. Frame 4 is
        // never delivered, because the stream ends there.
        Assert.Equal([new(1, false), new(3, true)], notices);
    }

    /// <summary>
    /// The cases are valid limits, zero requests, too few tokens, and a cost limit without prices,
    /// which passes only once prices are given.
    /// </summary>
    [Theory]
    [InlineData(16, 100000, null, false, true)]
    [InlineData(0, 100000, null, false, false)]
    [InlineData(16, 100, null, false, false)]
    [InlineData(16, 100000, 5.0, false, false)]
    [InlineData(16, 100000, 5.0, true, true)]
    public void Task_budget_needs_sane_limits_and_prices_for_a_cost_limit(int requests, long tokens, double? cost, bool priced, bool valid)
    {
        var budget = new CadModelTaskBudget(requests, tokens, (decimal?)cost);
        var validate = () => budget.Validate(priced ? new CadModelTokenPrices("CNY", 2m, 8m) : null);
        if (valid) validate();
        else Assert.Throws<InvalidDataException>(validate);
    }

    private sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
