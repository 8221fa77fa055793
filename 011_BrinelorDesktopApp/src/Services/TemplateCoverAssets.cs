/*
 * Loads the prebuilt template cover table from an embedded JSON resource once, on a background
 * task, and then answers lookups from it. Until the load finishes, Get returns null and Contains
 * returns false, so callers that need covers should await EnsureLoadedAsync first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Brinelor.Desktop.App.Services;
internal static class TemplateCoverAssets
{
    /// <summary>
    /// Lazy in its default thread-safe mode creates the task only once; if Load throws, every await
    /// of that same task rethrows the error.
    /// </summary>
    private static readonly Lazy<Task> Loading = new(() => Task.Run(Load));
    /// <summary>
    /// Published with Volatile.Write and read with Volatile.Read, so readers on other threads see
    /// either null or the fully built dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, DoorSignCover>? _covers;
    internal static Task EnsureLoadedAsync() => Loading.Value;
    internal static DoorSignCover? Get(string templateId)
    {
        var covers = Volatile.Read(ref _covers);
        return covers?.GetValueOrDefault(templateId);
    }
    internal static bool Contains(string templateId) => Volatile.Read(
        ref _covers)?.ContainsKey(templateId) == true;
    /// <summary>
    /// A missing resource or a JSON document that deserializes to null raises InvalidDataException.
    /// IncludeFields lets public fields of DoorSignCover be filled, not only properties.
    /// </summary>
    private static void Load()
    {
        using var stream = typeof(TemplateCoverAssets).Assembly.GetManifestResourceStream("Design.TemplateCovers.json")
            ?? throw new InvalidDataException("缺少预生成模板封面资产。");
        var covers = JsonSerializer.Deserialize<Dictionary<string, DoorSignCover>>(stream,
                new JsonSerializerOptions { IncludeFields = true })
            ?? throw new InvalidDataException("模板封面资产无效。");
        Volatile.Write(ref _covers, covers);
    }
}
