using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Exports a saved parameter preset as a file and reads one back as a draft. Orca presets are
/// written as native OrcaSlicer process files; presets of any other engine as a ".polopreset"
/// package. Neither form carries the local preset id or any local path.
/// </summary>
public sealed class SlicerParameterPresetPackageService
{
    private const int MaximumImportBytes = 512 * 1024;
    private const string PackageFormat = "brinelor-parameter-preset";
    private const int PackageVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task ExportAsync(SlicerParameterPreset preset, string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var fullPath = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)
            ?? throw new ArgumentException("导出路径没有有效的父目录。", nameof(destinationPath)));

        JsonObject root;
        if (preset.Engine == SlicerEngineKind.Orca)
        {
            // A native process file: the quality profile is its parent, overrides in ordinal order.
            root = new JsonObject
            {
                ["type"] = "process",
                ["name"] = preset.Name.Trim(),
                ["from"] = "Brinelor Desktop",
                ["inherits"] = preset.QualityProfile,
            };
            foreach (var (key, value) in preset.Overrides.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                root[key] = OrcaUserProfileConfigurationStore.ToJsonNode(value);
            }
        }
        else
        {
            root = new JsonObject
            {
                ["format"] = PackageFormat,
                ["version"] = PackageVersion,
                ["name"] = preset.Name.Trim(),
                ["engine"] = preset.Engine.ToString(),
                ["printerProfileDirectoryName"] = preset.PrinterProfileDirectoryName,
                ["materialProfile"] = preset.MaterialProfile,
                ["qualityProfile"] = preset.QualityProfile,
                ["baseMaterialProfile"] = preset.BaseMaterialProfile,
                ["overrides"] = ToObject(preset.Overrides),
                ["printerOverrides"] = preset.PrinterOverrides is null ? null : ToObject(preset.PrinterOverrides),
                ["filamentOverrides"] = preset.FilamentOverrides is null ? null : ToObject(preset.FilamentOverrides),
            };
        }

        var temporaryPath = fullPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, root.ToJsonString(JsonOptions), cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// A native Orca process file takes printer, material and quality from the import context; a
    /// package names its own engine, printer and profiles, and the caller rejects a foreign one.
    /// </summary>
    public async Task<SlicerParameterPresetDraft> ImportAsync(
        string sourcePath,
        SlicerParameterPresetImportContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(context);
        var file = new FileInfo(Path.GetFullPath(sourcePath));
        if (!file.Exists)
        {
            throw new FileNotFoundException("找不到要导入的参数预设。", file.FullName);
        }
        if (file.Length <= 0 || file.Length > MaximumImportBytes)
        {
            throw new InvalidDataException($"参数预设必须大于 0 字节且不超过 {MaximumImportBytes / 1024} KB。");
        }

        await using var stream = file.OpenRead();
        using var document = await JsonDocument.ParseAsync(stream, new JsonDocumentOptions { MaxDepth = 64 }, cancellationToken)
            .ConfigureAwait(false);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("参数预设根节点必须是 JSON 对象。");
        }

        if (root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String)
        {
            if (!string.Equals(type.GetString(), "process", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("所选文件不是 OrcaSlicer 工艺配置。");
            }
            var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                if (!OrcaUserProfileConfigurationStore.MetadataKeys.Contains(property.Name))
                {
                    overrides[property.Name] = OrcaUserProfileConfigurationStore.ToSettingValue(property.Value);
                }
            }
            return new SlicerParameterPresetDraft(
                RequiredString(root, "name"),
                SlicerEngineKind.Orca,
                context.PrinterProfileDirectoryName,
                context.MaterialProfile,
                context.QualityProfile,
                overrides);
        }

        if (OptionalString(root, "format") != PackageFormat
            || !root.TryGetProperty("version", out var version)
            || version.ValueKind != JsonValueKind.Number
            || version.GetInt32() != PackageVersion)
        {
            throw new InvalidDataException("参数预设包格式或版本不受支持。");
        }
        if (!Enum.TryParse<SlicerEngineKind>(RequiredString(root, "engine"), ignoreCase: false, out var engine))
        {
            throw new InvalidDataException("参数预设包的切片引擎无效。");
        }
        return new SlicerParameterPresetDraft(
            RequiredString(root, "name"),
            engine,
            RequiredString(root, "printerProfileDirectoryName"),
            RequiredString(root, "materialProfile"),
            RequiredString(root, "qualityProfile"),
            ReadMap(root, "overrides") ?? throw new InvalidDataException("参数预设包缺少 overrides。"),
            ReadMap(root, "printerOverrides"),
            ReadMap(root, "filamentOverrides"),
            OptionalString(root, "baseMaterialProfile"));
    }

    private static JsonObject ToObject(IReadOnlyDictionary<string, string> values)
    {
        var result = new JsonObject();
        foreach (var (key, value) in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            result[key] = value;
        }
        return result;
    }

    private static IReadOnlyDictionary<string, string>? ReadMap(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var map) || map.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (map.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"参数预设包的 {name} 必须是对象。");
        }
        return map.EnumerateObject().ToDictionary(
            property => property.Name,
            property => property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString()!
                : throw new InvalidDataException($"参数预设包的 {name}.{property.Name} 必须是文字。"),
            StringComparer.Ordinal);
    }

    private static string RequiredString(JsonElement root, string name) =>
        OptionalString(root, name) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : throw new InvalidDataException($"参数预设缺少 {name}。");

    private static string? OptionalString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
