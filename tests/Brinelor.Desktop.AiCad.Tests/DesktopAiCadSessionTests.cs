/*
 * Drives DesktopAiCadSession and AiCadDesignLibrary over an HttpMessageHandler that answers CAD
 * API paths in-process, so the whole request path runs without a network. The first test lists
 * designs, sends an answer turn and reads the view back. It checks the POST body, its
 * Idempotency-Key header and how the reply maps to stage and note. The second test reads one
 * library page and checks the entry's title. Each test builds a Host over a fresh temp directory,
 * then the printer context, project store and workspace that take it, in that order.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad.Tests;

public class DesktopAiCadSessionTests
{
    /// <summary>
    /// Session names the recovered design and forms the messages path the handler matches; Reply is
    /// the id returned for the sent message.
    /// </summary>
    private static readonly Guid Session = Guid.NewGuid(), Reply = Guid.NewGuid();

    [Fact]
    public async Task A_message_turn_is_sent_to_the_recovered_design_and_its_reply_is_read()
    {
        // Each request is kept as "METHOD path", its Idempotency-Key and its body, so the one
        // message POST can be picked out afterwards.
        var requests = new List<(string Line, string? Key, string Body)>();
        var server = new Server(async request =>
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
            // TryGetValues leaves keys null when the header is absent, giving a null key; Single
            // would throw if a request carried more than one value.
            request.Headers.TryGetValues("Idempotency-Key", out var keys);
            requests.Add(($"{request.Method} {request.RequestUri!.AbsolutePath}", keys?.Single(), body));
            // Stripping the prefix leaves e.g. capabilities, designs/recovery or
            // sessions/{id}/messages; every other path gets a 404 with a NOT_FOUND code body.
            return request.RequestUri.AbsolutePath.Replace("/api/v1/cad/", "") switch
            {
                "capabilities" => Json(new { singleActiveDesign = true }),
                "designs/recovery" => Json(new { active = new { sessionId = Session, version = 3, state = "active", currentJobId = (Guid?)null },
                    session = new { id = Session, version = 3, state = "active" }, userMessages = new[] { "a cup" } }),
                var path when path == $"sessions/{Session:D}/messages" => Json(new { id = Reply, sessionId = Session, state = "completed",
                    reply = "How tall should the cup be?", sessionVersion = 4 }),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("""{"code":"NOT_FOUND"}""") }
            };
        });
        var host = new Host(Directory.CreateTempSubdirectory().FullName);
        var printers = new DesktopAiCadPrinterContext(host);
        using var workspace = new AiCadUnifiedWorkspace(host.Options, new AiCadProjectStore(host), host, server, printers.CurrentPrinter, printers.CurrentBuildSpace);
        var session = new DesktopAiCadSession(host, workspace, printers);

        // Recovery reports one active design at version 3 with the user message "a cup", so
        // ListAsync yields exactly one entry.
        var design = Assert.Single(await session.ListAsync()).DesignId;
        var receipt = await session.SendAsync(AiCadCommandType.Answer, design, new AiCadCommandPayload(Text: "10 cm tall"));
        var view = await session.ReadAsync(design);

        Assert.True(receipt.Accepted);
        var sent = Assert.Single(requests, r => r.Line == $"POST /api/v1/cad/sessions/{Session:D}/messages");
        // The command id in the receipt is the same value the session sent as the Idempotency-Key
        // header.
        Assert.Equal(receipt.CommandId, sent.Key);
        using var message = JsonDocument.Parse(sent.Body);
        Assert.Equal("10 cm tall", message.RootElement.GetProperty("prompt").GetString());
        // The prompt is sent against the version recovery reported, 3, not the 4 that comes back
        // in the reply.
        Assert.Equal(3, message.RootElement.GetProperty("sessionVersion").GetInt64());
        // The view joins the recovered user message and the new answer, in that order.
        Assert.Equal(["a cup", "10 cm tall"], view.Messages.Select(m => m.Text));
        Assert.Equal("How tall should the cup be?", view.AiNote);
        // A completed reply that asks a question is expected to leave the design in NeedsInfo,
        // with the reply text as AiNote.
        Assert.Equal(AiCadStage.NeedsInfo, view.Stage);
    }

    [Fact]
    public async Task A_read_library_page_lists_an_online_design_under_its_title_without_the_file_suffix()
    {
        // The file name Cup.selritia is the title source; the check below expects the suffix
        // dropped, giving Cup.
        var item = new CadDesignLibraryItem("p-" + Guid.NewGuid().ToString("N"), Guid.NewGuid(), null, null, null, "Cup.selritia",
            "completed", DateTimeOffset.UtcNow, null, null, true, false, "", false);
        // Only paths ending in /library are answered, with a page holding this one item.
        var server = new Server(request => Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith("/library")
            ? Json(new CadDesignLibraryPage([item], null))
            : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("""{"code":"NOT_FOUND"}""") }));
        var host = new Host(Directory.CreateTempSubdirectory().FullName);
        var printers = new DesktopAiCadPrinterContext(host);
        var projects = new AiCadProjectStore(host);
        using var workspace = new AiCadUnifiedWorkspace(host.Options, projects, host, server, printers.CurrentPrinter, printers.CurrentBuildSpace);
        var library = new AiCadDesignLibrary(projects, workspace);

        await library.ReadAsync(true, CancellationToken.None);

        Assert.Equal("Cup", Assert.Single(library.Entries()).Title);
    }

    /// <summary>
    /// The web serializer options write camelCase names, so e.g. sessionVersion and
    /// singleActiveDesign reach the client under those names.
    /// </summary>
    private static HttpResponseMessage Json(object value) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value, JsonSerializerOptions.Web), Encoding.UTF8, "application/json") };

    /// <summary>
    /// Routes every send of the HttpClient built on it to the given delegate, so each response is
    /// chosen per request without a socket.
    /// </summary>
    private sealed class Server(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
    }

    /// <summary>
    /// Fixed account scope and token, with options on the local development address and a
    /// preferences file in the given directory; the members that throw NotSupportedException would
    /// fail any test that called them.
    /// </summary>
    private sealed class Host(string directory) : IDesktopAiCadHost
    {
        public string AppDataDirectory => directory;
        public DesktopAiCadPreferences Preferences { get; } = new(Path.Combine(directory, "preferences.json"));
        public DesktopAiCadOptions Options { get; } = new(DesktopAiCadOptions.LocalDevelopmentBaseAddress, "1", "1");
        public string CurrentAccountScope => "account-1";
        public string? CurrentAccessToken => "token-1";
        /// <summary>
        /// Add and remove do nothing, so no handler is ever stored and the event never fires.
        /// </summary>
        public event EventHandler? AuthenticationRequired { add { } remove { } }
        public Task<string> GetTokenAsync(CancellationToken cancellationToken) => Task.FromResult("token-1");
        public Task<HttpResponseMessage> AuthorizedSendAsync(HttpClient transport, Func<CancellationToken, Task<HttpRequestMessage>> createRequest, CancellationToken cancellationToken) => throw new NotSupportedException();
        public string Localize(string text) => text;
        public Task<CadProjectSnapshot> LoadProjectAsync(string location, CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
