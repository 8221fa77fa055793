// STAND-IN: not the product's online modeling service. It answers the calls of part 020's
// ModelingCatalogClient and ModelingTaskClient (part 015's online templates and template tasks),
// under modeling-service/:
//   GET  api/v2/modeling/templates?lang=   the template catalogue ([{name, text, templates: [...]}]) with
//        ETag and Last-Modified; a matching If-None-Match or If-Modified-Since -> 304
//   POST api/v2/modeling/tasks   multipart: jsonString {name, userId, category, templateName, text, font,
//        srcMeshName, ...} and up to two files -> {taskId}; needs the sign-in service's access token of userId
//   GET  api/v2/modeling/tasks/{taskId}    -> {status, result: {unit: "mm", meshUrls}} for the task's owner
//   GET  files/{**path}                    catalogue images and task results
// The catalogue is <DataDirectory>/modeling/templates.<lang>.json, else templates.json; a string
// value there starting with "files/" is answered as a link under this service. A task runs in the
// background (Waiting, Executing, then Completed or Failed) and builds in millimetres a relief
// plate: of the QR code of its text for the QRCode template, else of its text set in its font (or
// of its first uploaded image when it has no text); the template's source mesh
// <DataDirectory>/modeling/meshes/<templateName>/<srcMeshName>.stl, where there is one, is
// returned beside it. A task with nothing to build fails. A task's settings, uploads and results
// are kept under <DataDirectory>/modeling/tasks/<taskId>/, its state in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Net.Http.Headers;
using QRCoder;
using SkiaSharp;

namespace Brinelor.CloudStandIn;

public sealed class ModelingService(string dataDirectory, DoorService door, ILogger logger)
{
    private const float CellMillimetres = 0.5f;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly string _root = Path.Combine(dataDirectory, "modeling");
    private readonly ConcurrentDictionary<Guid, ModelingTask> _tasks = new();

    public void Map(IEndpointRouteBuilder app)
    {
        var modeling = app.MapGroup("/modeling-service");
        modeling.MapGet("/api/v2/modeling/templates", (HttpContext context, string? lang) =>
        {
            var path = new[] { $"templates.{lang}.json", "templates.json" }.Select(name => Path.Combine(_root, name))
                .FirstOrDefault(File.Exists);
            if (path is null || lang?.IndexOfAny(['/', '\\']) >= 0)
            {
                return Results.NotFound();
            }
            var catalog = JsonNode.Parse(File.ReadAllBytes(path));
            Link(catalog, ServiceRoot(context.Request));
            var body = JsonSerializer.SerializeToUtf8Bytes(catalog);
            var etag = new EntityTagHeaderValue("\"" + Convert.ToHexStringLower(SHA256.HashData(body))[..32] + "\"");
            var modified = new DateTimeOffset(File.GetLastWriteTimeUtc(path)).AddTicks(-(File.GetLastWriteTimeUtc(path).Ticks % TimeSpan.TicksPerSecond));
            var headers = context.Request.GetTypedHeaders();
            context.Response.GetTypedHeaders().ETag = etag;
            context.Response.GetTypedHeaders().LastModified = modified;
            if (headers.IfNoneMatch.Count > 0 ? headers.IfNoneMatch.Any(tag => tag.Compare(etag, useStrongComparison: false))
                : headers.IfModifiedSince is { } since && since >= modified)
            {
                return Results.StatusCode(StatusCodes.Status304NotModified);
            }
            return Results.Bytes(body, "application/json");
        });

        modeling.MapPost("/api/v2/modeling/tasks", async (HttpRequest request) =>
        {
            var userId = door.UserIdOf(request);
            if (userId is null)
            {
                return Results.Json(new { message = "sign-in required" }, statusCode: 401);
            }
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { message = "multipart form expected" });
            }
            var form = await request.ReadFormAsync();
            TaskSettings? settings;
            try
            {
                settings = JsonSerializer.Deserialize<TaskSettings>(form["jsonString"].ToString(), Json);
            }
            catch (JsonException)
            {
                settings = null;
            }
            if (settings?.TemplateName is null || form.Files.Count > 2)
            {
                return Results.BadRequest(new { message = "jsonString with templateName and at most two files expected" });
            }
            if (settings.UserId != userId)
            {
                return Results.Json(new { message = "the task's user is not the signed-in user" }, statusCode: 403);
            }
            var id = Guid.NewGuid();
            var folder = Path.Combine(_root, "tasks", id.ToString("D"));
            Directory.CreateDirectory(folder);
            var uploads = new List<string>();
            foreach (var file in form.Files)
            {
                var target = Path.Combine(folder, "upload-" + uploads.Count + Path.GetExtension(Path.GetFileName(file.FileName)));
                await using (var stream = File.Create(target))
                {
                    await file.CopyToAsync(stream);
                }
                uploads.Add(target);
            }
            await File.WriteAllTextAsync(Path.Combine(folder, "task.json"), form["jsonString"].ToString());
            var task = new ModelingTask(userId, folder);
            _tasks[id] = task;
            _ = Task.Run(() => Execute(task, settings, uploads));
            return Results.Json(new { taskId = id.ToString("D") });
        });

        modeling.MapGet("/api/v2/modeling/tasks/{taskId:guid}", (HttpRequest request, Guid taskId) =>
        {
            if (!_tasks.TryGetValue(taskId, out var task) || task.UserId != door.UserIdOf(request))
            {
                return Results.NotFound();
            }
            var root = ServiceRoot(request);
            return Results.Json(new
            {
                status = task.Status,
                result = task.Status == "Completed"
                    ? new { unit = "mm", meshUrls = task.Results.Select(name => $"{root}files/tasks/{taskId:D}/{name}").ToArray() }
                    : null,
                message = task.Message
            });
        });

        modeling.MapGet("/files/{**path}", (string path) =>
        {
            var root = Path.GetFullPath(_root) + Path.DirectorySeparatorChar;
            var file = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
            var type = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".svg" => "image/svg+xml",
                ".stl" => "model/stl",
                _ => null
            };
            return type is not null && file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file)
                && !Path.GetFileName(file).StartsWith("upload-", StringComparison.Ordinal)
                ? Results.File(file, type)
                : Results.NotFound();
        });
    }

    private void Execute(ModelingTask task, TaskSettings settings, IReadOnlyList<string> uploads)
    {
        try
        {
            task.Status = "Executing";
            var results = new List<string>();
            bool[,]? relief = null;
            if (settings.TemplateName == "QRCode" && !string.IsNullOrWhiteSpace(settings.Text))
            {
                using var generator = new QRCodeGenerator();
                using var code = generator.CreateQrCode(settings.Text, QRCodeGenerator.ECCLevel.M);
                var matrix = code.ModuleMatrix;
                relief = new bool[matrix.Count * 2, matrix.Count * 2];
                for (var row = 0; row < relief.GetLength(0); row++)
                {
                    for (var column = 0; column < relief.GetLength(1); column++)
                    {
                        relief[row, column] = matrix[row / 2][column / 2];
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(settings.Text))
            {
                relief = RasterText(settings.Text, settings.Font);
            }
            else if (uploads.FirstOrDefault() is { } image && SKBitmap.Decode(image) is { } bitmap)
            {
                using (bitmap)
                {
                    relief = RasterImage(bitmap);
                }
            }
            if (relief is not null)
            {
                File.WriteAllBytes(Path.Combine(task.Folder, "result-0.stl"), ReliefStl(relief));
                results.Add("result-0.stl");
            }
            var meshes = Path.Combine(_root, "meshes", settings.TemplateName!);
            var source = settings.SrcMeshName is { } name && Directory.Exists(meshes)
                ? Directory.GetFiles(meshes, "*.stl").FirstOrDefault(file => Path.GetFileNameWithoutExtension(file) == name)
                : null;
            if (source is not null)
            {
                File.Copy(source, Path.Combine(task.Folder, "result-1.stl"), overwrite: true);
                results.Add("result-1.stl");
            }
            task.Results = results;
            task.Status = results.Count > 0 ? "Completed" : "Failed";
            task.Message = results.Count > 0 ? null : "nothing to build: no text, image or source mesh for " + settings.TemplateName;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "modeling task failed");
            task.Message = exception.Message;
            task.Status = "Failed";
        }
    }

    /// <summary>The text set in the font (the default one when it is unknown), one cell a pixel.</summary>
    private static bool[,] RasterText(string text, string? font)
    {
        using var typeface = SKTypeface.FromFamilyName(font) ?? SKTypeface.Default;
        using var skFont = new SKFont(typeface, 40);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false };
        var lines = text.Split('\n');
        var width = (int)Math.Ceiling(lines.Max(line => skFont.MeasureText(line))) + 8;
        var lineHeight = (int)Math.Ceiling(skFont.Spacing);
        using var bitmap = new SKBitmap(Math.Max(width, 8), lineHeight * lines.Length + 8);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            for (var index = 0; index < lines.Length; index++)
            {
                canvas.DrawText(lines[index], 4, 4 - skFont.Metrics.Ascent + index * lineHeight, SKTextAlign.Left, skFont, paint);
            }
        }
        return RasterImage(bitmap);
    }

    /// <summary>Dark pixels of the image (at most 400 cells a side) are raised cells.</summary>
    private static bool[,] RasterImage(SKBitmap bitmap)
    {
        var step = Math.Max(1, (int)Math.Ceiling(Math.Max(bitmap.Width, bitmap.Height) / 400.0));
        var cells = new bool[bitmap.Height / step, bitmap.Width / step];
        for (var row = 0; row < cells.GetLength(0); row++)
        {
            for (var column = 0; column < cells.GetLength(1); column++)
            {
                var pixel = bitmap.GetPixel(column * step, row * step);
                cells[row, column] = pixel.Alpha > 127 && pixel.Red * 0.299 + pixel.Green * 0.587 + pixel.Blue * 0.114 < 128;
            }
        }
        return cells;
    }

    /// <summary>
    /// A binary STL: a 2 mm plate under the cells with a 2 mm margin, and each row's runs of set
    /// cells raised 1.5 mm above it (row 0 at the back, so the relief reads as drawn).
    /// </summary>
    private static byte[] ReliefStl(bool[,] cells)
    {
        var boxes = new List<(float X0, float Y0, float Z0, float X1, float Y1, float Z1)>();
        var rows = cells.GetLength(0);
        var columns = cells.GetLength(1);
        boxes.Add((-2, -2, 0, columns * CellMillimetres + 2, rows * CellMillimetres + 2, 2));
        for (var row = 0; row < rows; row++)
        {
            var y0 = (rows - row - 1) * CellMillimetres;
            for (var column = 0; column < columns; column++)
            {
                if (!cells[row, column])
                {
                    continue;
                }
                var start = column;
                while (column + 1 < columns && cells[row, column + 1])
                {
                    column++;
                }
                boxes.Add((start * CellMillimetres, y0, 2, (column + 1) * CellMillimetres, y0 + CellMillimetres, 3.5f));
            }
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(new byte[80]);
        writer.Write((uint)(boxes.Count * 12));
        foreach (var (x0, y0, z0, x1, y1, z1) in boxes)
        {
            var corner = new[]
            {
                (x0, y0, z0), (x1, y0, z0), (x1, y1, z0), (x0, y1, z0),
                (x0, y0, z1), (x1, y0, z1), (x1, y1, z1), (x0, y1, z1)
            };
            // Two outward-facing triangles for each face (counter-clockwise seen from outside).
            int[][] faces = [[0, 2, 1], [0, 3, 2], [4, 5, 6], [4, 6, 7], [0, 1, 5], [0, 5, 4], [1, 2, 6], [1, 6, 5], [2, 3, 7], [2, 7, 6], [3, 0, 4], [3, 4, 7]];
            float[][] normals = [[0, 0, -1], [0, 0, -1], [0, 0, 1], [0, 0, 1], [0, -1, 0], [0, -1, 0], [1, 0, 0], [1, 0, 0], [0, 1, 0], [0, 1, 0], [-1, 0, 0], [-1, 0, 0]];
            for (var face = 0; face < faces.Length; face++)
            {
                foreach (var value in normals[face])
                {
                    writer.Write(value);
                }
                foreach (var index in faces[face])
                {
                    writer.Write(corner[index].Item1);
                    writer.Write(corner[index].Item2);
                    writer.Write(corner[index].Item3);
                }
                writer.Write((ushort)0);
            }
        }
        writer.Flush();
        return stream.ToArray();
    }

    private static string ServiceRoot(HttpRequest request) => $"{request.Scheme}://{request.Host}/modeling-service/";

    /// <summary>Makes the catalogue's "files/..." values links under this service.</summary>
    private static void Link(JsonNode? node, string root)
    {
        switch (node)
        {
            case JsonObject item:
                foreach (var (key, value) in item.ToArray())
                {
                    if (value is JsonValue text && text.TryGetValue<string>(out var path) && path.StartsWith("files/", StringComparison.Ordinal))
                    {
                        item[key] = root + path;
                    }
                    else
                    {
                        Link(value, root);
                    }
                }
                break;
            case JsonArray list:
                for (var index = 0; index < list.Count; index++)
                {
                    if (list[index] is JsonValue text && text.TryGetValue<string>(out var path) && path.StartsWith("files/", StringComparison.Ordinal))
                    {
                        list[index] = root + path;
                    }
                    else
                    {
                        Link(list[index], root);
                    }
                }
                break;
        }
    }

    private sealed class ModelingTask(string userId, string folder)
    {
        public string UserId { get; } = userId;
        public string Folder { get; } = folder;
        public volatile string Status = "Waiting";
        public volatile string? Message;
        public IReadOnlyList<string> Results { get; set; } = [];
    }

    private sealed record TaskSettings(string? Name, string? UserId, string? Category, string? TemplateName, string? Text, string? Font,
        string? SrcMeshName);
}
