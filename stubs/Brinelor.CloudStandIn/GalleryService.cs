// STAND-IN: not the product's model gallery. It answers the calls part 015's DesktopGalleryService
// makes (base address <https root>/gallery/, set by BRINELOR_DESKTOP_GALLERY_BASE_URL), under gallery/:
//   GET api/categories?lang=                                   -> [{id, index, text}]
//   GET api/v2/mesh-groups/search/public?pageIndex=&perPage=&sort=&categoryId=   public models
//   GET api/v2/mesh-groups/search/text/{text}?pageIndex=&perPage=&sort=           public models matching every word
//   GET api/v2/mesh-groups/search/collection/{userId}?...       the caller's collected models (signed in as userId)
//   GET api/v2/mesh-groups/search/owner?userId=&...             the caller's own models (signed in as userId)
//        -> {count, data: [{id, displayId, name, creator, images, meshes, collectedCount, categoryIds,
//            accessibility, uploadStatus, canDownload}]}, sort=popular | updateTimeDes
//   GET api/v2/mesh-groups/themes?pageIndex=&perPage=           -> {count, data: [{id, title, description, coverUrl, images}]}
//   GET api/v2/mesh-groups/themes/{id}                          -> the theme with its meshGroups (signed in)
//   GET api/v2/users/public-info?userId=                        -> {displayName, displayId, description, avatar, ...}
//   GET api/v1/user-score-records?pageIndex=&perPage=&userId=   -> {count, data: [{balance}]}, newest first (own only)
//   GET files/{models|themes|users}/{id}/{file}                 the images and STL files the answers link to
// Content is read on each call from <DataDirectory>/gallery/: categories.json ([{id, index, text,
// texts: {lang: text}}]); models/<id>/model.json ({displayId, name, description, tags, creatorId,
// creator, categoryIds, accessibility, uploadStatus, downloadable, collectedBy: [userId],
// downloadCount, updatedAt}) with the model's *.stl and images (*.png, *.jpg, *.webp) beside it;
// themes/<id>/theme.json ({index, title, description, meshGroups: [model id]}) with its images;
// users/<userId>/profile.json ({displayName, displayId, description, followingCount,
// followerCount, scoreRecords: [{balance, createdAt}]}) with avatar.*. A caller is signed in when
// it sends an access token of the stand-in's sign-in service; a model is downloadable only for a
// signed-in caller and only where its model.json says so. Links name this machine's host name (part
// 015 refuses loopback hosts for images and models), or Gallery:PublicBaseUrl when set.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

namespace Brinelor.CloudStandIn;

public sealed class GalleryService(IConfigurationSection settings, string dataDirectory, DoorService door)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".webp", ".gif"];
    private readonly string _root = Path.Combine(dataDirectory, "gallery");
    private readonly FileExtensionContentTypeProvider _contentTypes = new();

    public void Map(IEndpointRouteBuilder app)
    {
        var gallery = app.MapGroup("/gallery");
        gallery.MapGet("/api/categories", (string? lang) =>
            Results.Json(Read<CategoryFile[]>(Path.Combine(_root, "categories.json")) is { } categories
                ? categories.Select(category => new
                {
                    id = category.Id,
                    index = category.Index,
                    text = lang is not null && category.Texts?.GetValueOrDefault(lang) is { } text ? text : category.Text
                })
                : []));

        gallery.MapGet("/api/v2/mesh-groups/search/public", (HttpRequest request, int? categoryId) =>
            Page(request, Models(request).Where(model => model.IsPublic && (categoryId is null || model.File.CategoryIds?.Contains(categoryId.Value) == true))));
        gallery.MapGet("/api/v2/mesh-groups/search/text/{text}", (HttpRequest request, string text) =>
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return Page(request, Models(request).Where(model => model.IsPublic && words.All(model.Mentions)));
        });
        gallery.MapGet("/api/v2/mesh-groups/search/collection/{userId}", (HttpRequest request, string userId) =>
            door.UserIdOf(request) != userId
                ? Results.Json(new { message = "sign-in required" }, statusCode: 401)
                : Page(request, Models(request).Where(model => model.File.CollectedBy?.Contains(userId) == true)));
        gallery.MapGet("/api/v2/mesh-groups/search/owner", (HttpRequest request, string userId) =>
            door.UserIdOf(request) != userId
                ? Results.Json(new { message = "sign-in required" }, statusCode: 401)
                : Page(request, Models(request).Where(model => model.File.CreatorId == userId)));

        gallery.MapGet("/api/v2/mesh-groups/themes", (HttpRequest request, int pageIndex, int perPage) =>
        {
            var themes = Themes().ToArray();
            return Results.Json(new
            {
                count = themes.Length,
                data = themes.Skip(pageIndex * perPage).Take(perPage).Select(theme => ThemeJson(request, theme, null))
            });
        });
        gallery.MapGet("/api/v2/mesh-groups/themes/{id}", (HttpRequest request, string id) =>
        {
            if (door.UserIdOf(request) is null)
            {
                return Results.Json(new { message = "sign-in required" }, statusCode: 401);
            }
            var theme = Themes().FirstOrDefault(item => item.Id == id);
            if (theme is null)
            {
                return Results.NotFound();
            }
            var models = Models(request).ToDictionary(model => model.Id);
            return Results.Json(ThemeJson(request, theme, (theme.File.MeshGroups ?? [])
                .Where(models.ContainsKey).Select(modelId => ModelJson(request, models[modelId])).ToArray()));
        });

        gallery.MapGet("/api/v2/users/public-info", (HttpRequest request, string userId) =>
        {
            var folder = Path.Combine(_root, "users", userId);
            var profile = SafeName(userId) ? Read<ProfileFile>(Path.Combine(folder, "profile.json")) : null;
            if (profile is null)
            {
                return Results.NotFound();
            }
            var avatar = Images(folder).FirstOrDefault(image => Path.GetFileNameWithoutExtension(image) == "avatar");
            return Results.Json(new
            {
                displayName = profile.DisplayName,
                displayId = profile.DisplayId,
                description = profile.Description,
                avatar = avatar is null ? null : FileUrl(request, "users", userId, avatar),
                followingCount = profile.FollowingCount,
                followerCount = profile.FollowerCount,
                // Likes received: how often the user's models were collected.
                receivedLikeCount = Models(request).Where(model => model.File.CreatorId == userId).Sum(model => model.CollectedCount)
            });
        });
        gallery.MapGet("/api/v1/user-score-records", (HttpRequest request, string userId, int pageIndex, int perPage) =>
        {
            if (door.UserIdOf(request) != userId)
            {
                return Results.Json(new { message = "sign-in required" }, statusCode: 401);
            }
            var records = (SafeName(userId) ? Read<ProfileFile>(Path.Combine(_root, "users", userId, "profile.json"))?.ScoreRecords : null) ?? [];
            return Results.Json(new
            {
                count = records.Length,
                data = records.OrderByDescending(record => record.CreatedAt).Skip(pageIndex * perPage).Take(perPage)
                    .Select(record => new { balance = record.Balance, createdAt = record.CreatedAt })
            });
        });

        gallery.MapGet("/files/{kind}/{id}/{name}", (string kind, string id, string name) =>
        {
            var file = Path.Combine(_root, kind, id, name);
            return kind is "models" or "themes" or "users" && SafeName(id) && SafeName(name) && File.Exists(file)
                ? Results.File(file, _contentTypes.TryGetContentType(name, out var type) ? type : "application/octet-stream")
                : Results.NotFound();
        });
    }

    private IResult Page(HttpRequest request, IEnumerable<GalleryModel> models)
    {
        var pageIndex = int.TryParse(request.Query["pageIndex"], out var index) ? Math.Max(0, index) : 0;
        var perPage = int.TryParse(request.Query["perPage"], out var size) ? Math.Clamp(size, 1, 100) : 20;
        var sorted = request.Query["sort"] == "updateTimeDes"
            ? models.OrderByDescending(model => model.UpdatedAt)
            : models.OrderByDescending(model => model.CollectedCount + model.File.DownloadCount).ThenBy(model => model.File.DisplayId);
        var all = sorted.ToArray();
        return Results.Json(new
        {
            count = all.Length,
            data = all.Skip(pageIndex * perPage).Take(perPage).Select(model => ModelJson(request, model))
        });
    }

    private object ModelJson(HttpRequest request, GalleryModel model)
    {
        var userId = door.UserIdOf(request);
        return new
        {
            id = model.Id,
            displayId = model.File.DisplayId,
            name = model.File.Name,
            creator = new { name = model.File.CreatorId, displayName = model.File.Creator },
            images = Images(model.Folder).Select(image => new { url = FileUrl(request, "models", model.Id, image), buildType = "user" }),
            meshes = Directory.GetFiles(model.Folder, "*.stl").Order(StringComparer.Ordinal).Select(mesh => new
            {
                id = Path.GetFileNameWithoutExtension(mesh),
                name = Path.GetFileNameWithoutExtension(mesh),
                meshUrl = FileUrl(request, "models", model.Id, mesh),
                thumbnailUrl = (string?)null,
                format = "stl",
                length = new FileInfo(mesh).Length,
                downloadCount = model.File.DownloadCount
            }),
            collectedCount = model.CollectedCount,
            categoryIds = model.File.CategoryIds ?? [],
            accessibility = model.File.Accessibility ?? "public",
            uploadStatus = model.File.UploadStatus ?? "completed",
            canDownload = userId is not null && model.File.Downloadable
        };
    }

    private object ThemeJson(HttpRequest request, GalleryTheme theme, object[]? meshGroups)
    {
        var images = Images(theme.Folder).Select(image => FileUrl(request, "themes", theme.Id, image)).ToArray();
        return new
        {
            id = theme.Id,
            title = theme.File.Title,
            description = theme.File.Description,
            coverUrl = images.FirstOrDefault(),
            images = images.Select(url => new { url }),
            meshGroups
        };
    }

    private IEnumerable<GalleryModel> Models(HttpRequest request) =>
        Folders("models").Select(folder => (Folder: folder, File: Read<ModelFile>(Path.Combine(folder, "model.json"))))
            .Where(item => item.File is { Name: not null })
            .Select(item => new GalleryModel(Path.GetFileName(item.Folder), item.Folder, item.File!,
                item.File!.UpdatedAt ?? File.GetLastWriteTimeUtc(Path.Combine(item.Folder, "model.json"))));

    private IEnumerable<GalleryTheme> Themes() =>
        Folders("themes").Select(folder => (Folder: folder, File: Read<ThemeFile>(Path.Combine(folder, "theme.json"))))
            .Where(item => item.File is { Title: not null })
            .OrderBy(item => item.File!.Index).ThenBy(item => Path.GetFileName(item.Folder), StringComparer.Ordinal)
            .Select(item => new GalleryTheme(Path.GetFileName(item.Folder), item.Folder, item.File!));

    private IEnumerable<string> Folders(string kind) =>
        Directory.Exists(Path.Combine(_root, kind))
            ? Directory.GetDirectories(Path.Combine(_root, kind)).Order(StringComparer.Ordinal)
            : [];

    private static IEnumerable<string> Images(string folder) =>
        Directory.Exists(folder)
            ? Directory.GetFiles(folder).Where(file => ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())).Order(StringComparer.Ordinal)
            : [];

    /// <summary>A link to a file under gallery/files/, on this machine's host name (not loopback) and the request's port.</summary>
    private string FileUrl(HttpRequest request, string kind, string id, string file)
    {
        var configured = settings["PublicBaseUrl"];
        var root = string.IsNullOrWhiteSpace(configured)
            ? $"{request.Scheme}://{Dns.GetHostName()}:{request.Host.Port ?? (request.IsHttps ? 443 : 80)}/gallery/"
            : configured.TrimEnd('/') + "/";
        return $"{root}files/{kind}/{Uri.EscapeDataString(id)}/{Uri.EscapeDataString(Path.GetFileName(file))}";
    }

    private static bool SafeName(string name) =>
        name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(['/', '\\']) < 0;

    private static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) : null;

    private sealed record GalleryModel(string Id, string Folder, ModelFile File, DateTimeOffset UpdatedAt)
    {
        public bool IsPublic => (File.Accessibility ?? "public") == "public";

        public int CollectedCount => File.CollectedBy?.Length ?? 0;

        public bool Mentions(string word) =>
            new[] { File.Name, File.Description, File.Creator }.Concat(File.Tags ?? [])
                .Any(text => text?.Contains(word, StringComparison.OrdinalIgnoreCase) == true);
    }

    private sealed record GalleryTheme(string Id, string Folder, ThemeFile File);

    private sealed record CategoryFile(int Id, int Index, string? Text, Dictionary<string, string>? Texts);

    private sealed record ModelFile(int DisplayId, string? Name, string? Description, string[]? Tags, string? CreatorId, string? Creator,
        int[]? CategoryIds, string? Accessibility, string? UploadStatus, bool Downloadable, string[]? CollectedBy, int DownloadCount,
        DateTimeOffset? UpdatedAt);

    private sealed record ThemeFile(int Index, string? Title, string? Description, string[]? MeshGroups);

    private sealed record ProfileFile(string? DisplayName, int DisplayId, string? Description, int FollowingCount, int FollowerCount,
        ScoreRecord[]? ScoreRecords);

    private sealed record ScoreRecord(int Balance, DateTimeOffset CreatedAt);
}
