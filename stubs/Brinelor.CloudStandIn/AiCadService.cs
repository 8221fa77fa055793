// STAND-IN: not the product's AI CAD ("unified CAD") service; it has no CAD model and generates
// nothing. It answers, under api/v1/cad/, the account-level calls of part 005's CadUnifiedGateway
// that part 012's AI CAD pages make on opening (reached at http://127.0.0.1:5098/, part 012's local
// development address, or over the stand-in's HTTPS port):
//   GET  capabilities, drawings/capabilities, service   what this stand-in serves
//   GET  quota                     {day, allowance, reserved, charged}: no allowance, none charged
//   GET  designs/recovery          {active, session, interactionId, userMessages}: the caller's open design
//                                  session with its turns (its latest turn's id and prompts), or null
//   POST sessions                  a design session (one per Idempotency-Key), the caller's open design
//   GET  sessions/{id}
//   POST designs/{id}/end {expectedVersion}   ends it; another version -> 409 VERSION_CONFLICT
//   POST sessions/{id}/messages, POST tasks   402 DAILY_QUOTA_EXHAUSTED: the stand-in grants no allowance
//                                  (it stands in for a paid service, so it answers unpaid; nothing is generated)
//   GET  interactions/{id}         a turn of the caller's sessions, or a task of the caller's designs
//   GET  library?hidden=&search=&cursor=      the caller's designs, filtered by every search word, 20 a page
//   POST library/{id} {title, hidden}, DELETE library/{id}, GET library/{id}/history, GET library/storage
//   GET  library/resolve?project=&origin=     {state, item}: the caller's design of that project or task/session, else unlinked
//   GET  tasks?before=             the task history of the caller's designs, newest first
// Every call needs an access token of the stand-in's sign-in service (else 401 LOGIN_REQUIRED).
// Designs are files <DataDirectory>/aicad/users/<userId>/library/<id>.json ({title, state,
// updatedAt, hidden, projectId, sessionId, taskId, jobId, fileId, acceptedFile, partial,
// thumbnailHash, active, tasks: [{taskId, sessionId, state, prompt, createdAt, updatedAt}]}), <id> being
// p- and the design's projectId as 32 lowercase hex digits (part 005's gateway takes only p- or s-
// and 32 lowercase hex digits), e.g. p-0f8e2c4a9b1d4e6f8a2b3c4d5e6f7a8b.json; the storage
// used is the size of the user's folder. Design sessions are kept in memory; a design whose file
// says "active": true with a sessionId is the user's open design session (version 1, its turns the
// file's tasks of that session) until it is ended, which writes "active": false to the file. Errors
// carry the service's JSON error body {code, retryable}.
using System.Collections.Concurrent;
using System.Text.Json;
using TorviNia.AiServer.Contracts;

namespace Brinelor.CloudStandIn;

public sealed class AiCadService(IConfigurationSection settings, string dataDirectory, DoorService door)
{
    private const int LibraryPageSize = 20;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root = Path.Combine(dataDirectory, "aicad", "users");
    private readonly ConcurrentDictionary<string, DesignSession> _sessions = new();

    public void Map(IEndpointRouteBuilder app)
    {
        var cad = app.MapGroup("/api/v1/cad");
        cad.AddEndpointFilter(async (context, next) =>
            door.UserIdOf(context.HttpContext.Request) is { } userId && SafeName(userId)
                ? await next(context)
                : Error("LOGIN_REQUIRED", StatusCodes.Status401Unauthorized));

        cad.MapGet("/capabilities", () => Results.Json(new
        {
            singleActiveDesign = true,
            cloudProjects = false,
            projectFilesV8 = false,
            taskSnapshotsV1 = false,
            clientReceipts = false,
            legacyPythonEnabled = false,
            designSourceRecovery = false,
            parameterSourceRecovery = false,
            frozenPrinterContext = false
        }));
        cad.MapGet("/drawings/capabilities", () => Results.Json(new { enabled = false }));
        cad.MapGet("/service", () => Results.Json(new { objectDownloadsV1 = false }));
        cad.MapGet("/quota", () => Results.Json(Quota()));

        cad.MapGet("/designs/recovery", (HttpRequest request) =>
        {
            var open = OpenSession(User(request));
            return Results.Json(open is null
                ? new CadDesignRecovery(null!, null)
                : new CadDesignRecovery(Active(open), Session(open), open.Turns.LastOrDefault()?.Id, UserMessages: open.Prompts.ToArray()), Json);
        });
        cad.MapPost("/sessions", (HttpRequest request) =>
        {
            var userId = User(request);
            var key = request.Headers["Idempotency-Key"].ToString();
            if (!Guid.TryParse(key, out _))
            {
                return Error("IDEMPOTENCY_KEY_REQUIRED", StatusCodes.Status400BadRequest);
            }
            var session = _sessions.GetOrAdd(userId + "/" + key, _ =>
            {
                foreach (var open in _sessions.Values.Where(item => item.UserId == userId && item.State == "open"))
                {
                    End(open);
                }
                return new DesignSession(Guid.NewGuid(), userId);
            });
            return Results.Json(Session(session), Json);
        });
        cad.MapGet("/sessions/{id:guid}", (HttpRequest request, Guid id) =>
            Find(User(request), id) is { } session ? Results.Json(Session(session), Json) : Error("SESSION_NOT_FOUND", StatusCodes.Status404NotFound));
        cad.MapPost("/designs/{id:guid}/end", (HttpRequest request, Guid id, CadEndDesignRequest body) =>
        {
            if (Find(User(request), id) is not { } session)
            {
                return Error("SESSION_NOT_FOUND", StatusCodes.Status404NotFound);
            }
            if (session.State == "open" && session.Version != body.ExpectedVersion)
            {
                return Error("VERSION_CONFLICT", StatusCodes.Status409Conflict);
            }
            End(session);
            return Results.Json(Active(session), Json);
        });
        cad.MapPost("/sessions/{id:guid}/messages", Generate);
        cad.MapPost("/tasks", Generate);
        cad.MapGet("/interactions/{id:guid}", (HttpRequest request, Guid id) =>
        {
            var userId = User(request);
            if (_sessions.Values.Where(session => session.UserId == userId).SelectMany(session => session.Turns)
                    .FirstOrDefault(turn => turn.Id == id) is { } turn)
            {
                return Results.Json(turn, Json);
            }
            var design = Designs(userId).Select(design => design.File)
                .FirstOrDefault(file => file.TaskId == id || file.Tasks?.Any(task => task.TaskId == id) == true);
            var task = design?.Tasks?.FirstOrDefault(task => task.TaskId == id);
            return design is null
                ? Error("INTERACTION_NOT_FOUND", StatusCodes.Status404NotFound)
                : Results.Json(new CadUnifiedInteraction(id, task?.SessionId ?? design.SessionId ?? Guid.Empty,
                    task?.State ?? design.State ?? "saved", string.Empty, null, null, 0, null), Json);
        });

        cad.MapGet("/library", (HttpRequest request, bool hidden, string? search, string? cursor) =>
        {
            var words = (search ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var designs = Designs(User(request))
                .Where(design => design.File.Hidden == hidden
                    && words.All(word => design.File.Title?.Contains(word, StringComparison.OrdinalIgnoreCase) == true))
                .OrderByDescending(design => design.File.UpdatedAt).ThenBy(design => design.Id, StringComparer.Ordinal)
                .ToArray();
            var start = int.TryParse(cursor, out var offset) ? Math.Max(0, offset) : 0;
            return Results.Json(new CadDesignLibraryPage(
                designs.Skip(start).Take(LibraryPageSize).Select(design => Item(design, User(request))).ToArray(),
                start + LibraryPageSize < designs.Length ? (start + LibraryPageSize).ToString() : null), Json);
        });
        cad.MapGet("/library/resolve", (HttpRequest request, Guid? project, Guid? origin) =>
            Designs(User(request)).FirstOrDefault(design => (project is not null && design.File.ProjectId == project)
                || (origin is not null && (design.File.TaskId == origin || design.File.SessionId == origin))) is { } found
                ? Results.Json(new CadDesignLibraryAssociation("linked", Item(found, User(request))), Json)
                : Results.Json(new CadDesignLibraryAssociation("unlinked", null), Json));
        cad.MapGet("/library/storage", (HttpRequest request) => Results.Json(Storage(User(request)), Json));
        cad.MapGet("/library/{id}/history", (HttpRequest request, string id) =>
            Designs(User(request)).FirstOrDefault(design => design.Id == id) is { } design
                ? Results.Json((design.File.Tasks ?? []).OrderByDescending(task => task.UpdatedAt).ToArray(), Json)
                : Error("DESIGN_NOT_FOUND", StatusCodes.Status404NotFound));
        cad.MapPost("/library/{id}", (HttpRequest request, string id, CadDesignLibraryEdit edit) =>
        {
            if (Designs(User(request)).FirstOrDefault(design => design.Id == id) is not { } design)
            {
                return Error("DESIGN_NOT_FOUND", StatusCodes.Status404NotFound);
            }
            var title = edit.Title?.Trim();
            if (title is { Length: 0 or > 200 })
            {
                return Error("TITLE_INVALID", StatusCodes.Status400BadRequest);
            }
            File.WriteAllBytes(design.Path, JsonSerializer.SerializeToUtf8Bytes(design.File with
            {
                Title = title ?? design.File.Title,
                Hidden = edit.Hidden ?? design.File.Hidden,
                UpdatedAt = DateTimeOffset.UtcNow
            }, Json));
            return Results.Json(edit, Json);
        });
        cad.MapDelete("/library/{id}", (HttpRequest request, string id) =>
        {
            if (Designs(User(request)).FirstOrDefault(design => design.Id == id) is not { } design)
            {
                return Error("DESIGN_NOT_FOUND", StatusCodes.Status404NotFound);
            }
            File.Delete(design.Path);
            return Results.NoContent();
        });
        cad.MapGet("/tasks", (HttpRequest request, Guid? before) =>
        {
            var tasks = Designs(User(request)).SelectMany(design => design.File.Tasks ?? [])
                .OrderByDescending(task => task.UpdatedAt).ThenBy(task => task.TaskId).ToList();
            var start = before is { } last ? tasks.FindIndex(task => task.TaskId == last) + 1 : 0;
            return Results.Json(tasks.Skip(start).Take(LibraryPageSize).ToArray(), Json);
        });
    }

    /// <summary>Nothing is generated here, and the stand-in grants no allowance: the quota refuses every turn.</summary>
    private static IResult Generate() => Error("DAILY_QUOTA_EXHAUSTED", StatusCodes.Status402PaymentRequired);

    /// <summary>Ends a session; one placed in a design file is written back as no longer active.</summary>
    private static void End(DesignSession session)
    {
        session.End();
        if (session.PlacedIn is { } path && File.Exists(path))
        {
            var file = JsonSerializer.Deserialize<DesignFile>(File.ReadAllBytes(path), Json)!;
            File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(file with { Active = false }, Json));
        }
    }

    /// <summary>The open design sessions placed in the user's design files, taken in with their turns.</summary>
    private void TakePlaced(string userId)
    {
        foreach (var design in Designs(userId).Where(design => design.File is { Active: true, SessionId: not null }))
        {
            var id = design.File.SessionId!.Value;
            _sessions.GetOrAdd(userId + "/placed/" + id, _ =>
            {
                var session = new DesignSession(id, userId, design.Path);
                foreach (var task in (design.File.Tasks ?? []).Where(task => task.SessionId == id).OrderBy(task => task.CreatedAt))
                {
                    session.Prompts.Add(task.Prompt);
                    session.Turns.Add(new CadUnifiedInteraction(task.TaskId, id, task.State, string.Empty, null, null, session.Version, null));
                }
                return session;
            });
        }
    }

    private CadUnifiedQuota Quota() =>
        new(DateOnly.FromDateTime(DateTime.UtcNow), 0, 0, 0);

    private CadDesignStorage Storage(string userId)
    {
        var folder = Path.Combine(_root, userId);
        var used = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length)
            : 0;
        return new CadDesignStorage(used, 0, 0, settings.GetValue<long?>("StorageLimitBytes", 512L * 1024 * 1024),
            settings.GetValue("MaximumFileBytes", 64L * 1024 * 1024), settings.GetValue("RetentionDays", 30))
        {
            ProjectCount = Designs(userId).Count()
        };
    }

    private CadDesignLibraryItem Item(Design design, string userId)
    {
        var file = design.File;
        return new CadDesignLibraryItem(design.Id, file.ProjectId, file.SessionId, file.TaskId, file.JobId, file.Title ?? design.Id,
            file.State ?? "saved", file.UpdatedAt, file.UpdatedAt.AddDays(settings.GetValue("RetentionDays", 30)), file.FileId,
            file.AcceptedFile, file.Partial, file.ThumbnailHash ?? string.Empty,
            file.SessionId is { } session && OpenSession(userId)?.Id == session);
    }

    private IEnumerable<Design> Designs(string userId)
    {
        var folder = Path.Combine(_root, userId, "library");
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal)
                .Select(path => (Path: path, File: JsonSerializer.Deserialize<DesignFile>(File.ReadAllBytes(path), Json)))
                .Where(item => item.File is not null)
                .Select(item => new Design(System.IO.Path.GetFileNameWithoutExtension(item.Path), item.Path, item.File!))
            : [];
    }

    private DesignSession? OpenSession(string userId)
    {
        TakePlaced(userId);
        return _sessions.Values.Where(session => session.UserId == userId && session.State == "open").MaxBy(session => session.CreatedAt);
    }

    private DesignSession? Find(string userId, Guid id)
    {
        TakePlaced(userId);
        return _sessions.Values.FirstOrDefault(session => session.UserId == userId && session.Id == id);
    }

    private static CadUnifiedSession Session(DesignSession session) => new(session.Id, session.Version, session.State);

    private static CadActiveDesign Active(DesignSession session) => new(session.Id, session.Version, session.State, null);

    private string User(HttpRequest request) => door.UserIdOf(request)!;

    private static IResult Error(string code, int status) => Results.Json(new { code, retryable = status == 503 }, statusCode: status);

    private static bool SafeName(string name) =>
        name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(['/', '\\']) < 0;

    private sealed class DesignSession(Guid id, string userId, string? placedIn = null)
    {
        public Guid Id { get; } = id;
        public string UserId { get; } = userId;
        public string? PlacedIn { get; } = placedIn;
        public List<string> Prompts { get; } = [];
        public List<CadUnifiedInteraction> Turns { get; } = [];
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public long Version { get; private set; } = 1;
        public string State { get; private set; } = "open";

        public void End()
        {
            if (State == "open")
            {
                State = "ended";
                Version++;
            }
        }
    }

    private sealed record Design(string Id, string Path, DesignFile File);

    private sealed record DesignFile(string? Title, string? State, DateTimeOffset UpdatedAt, bool Hidden, Guid? ProjectId, Guid? SessionId,
        Guid? TaskId, Guid? JobId, Guid? FileId, bool AcceptedFile, bool Partial, string? ThumbnailHash, CadUnifiedTaskSummary[]? Tasks,
        bool Active = false);
}
