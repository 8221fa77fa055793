// STAND-IN: not the product's academy service. It answers the one call part 015's
// DesktopAcademyService makes (base address <https root>/academy/, set by
// BRINELOR_DESKTOP_ACADEMY_BASE_URL):
//   GET academy/api/academy?machine=&lang=  -> {beginnerCourses, deviceVideos, manuals, stemLevels:
//        [{levelNumber, usesLegacyFallback, courses}], warnings}, each course a resource {id, kind,
//        title, subtitle, url, imageUrl, badge, lessonNumber, levelNumber}, kind one of Video, Lesson,
//        ChallengeLevel, ShowcaseVideo (part 015 refuses the whole answer for any other)
// Content is read on each call from <DataDirectory>/academy/academy[.<lang>].json (the language's
// file when there is one): {beginnerCourses, manuals, stemLevels, deviceVideos: {<machine>: [...]}}.
// Device videos are those listed under the machine's name (case-insensitive); a machine with none
// gets a warning.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.CloudStandIn;

public sealed class AcademyService(string dataDirectory)
{
    private readonly string _root = Path.Combine(dataDirectory, "academy");

    public void Map(IEndpointRouteBuilder app) =>
        app.MapGet("/academy/api/academy", (string? machine, string? lang) =>
        {
            var file = new[] { $"academy.{lang}.json", "academy.json" }.Select(name => Path.Combine(_root, name)).FirstOrDefault(File.Exists);
            if (file is null) return Results.NotFound();
            var content = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
            var videos = content["deviceVideos"]?.AsObject()
                .FirstOrDefault(entry => string.Equals(entry.Key, machine?.Trim(), StringComparison.OrdinalIgnoreCase)).Value;
            var warnings = new JsonArray();
            if (videos is null && !string.IsNullOrWhiteSpace(machine)) warnings.Add($"No device videos for {machine.Trim()}.");
            return Results.Json(new JsonObject
            {
                ["beginnerCourses"] = content["beginnerCourses"]?.DeepClone() ?? new JsonArray(),
                ["deviceVideos"] = videos?.DeepClone() ?? new JsonArray(),
                ["manuals"] = content["manuals"]?.DeepClone() ?? new JsonArray(),
                ["stemLevels"] = content["stemLevels"]?.DeepClone() ?? new JsonArray(),
                ["warnings"] = warnings,
            });
        });
}
