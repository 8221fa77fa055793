using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Named parameter presets in one JSON file. A save with the name, engine and printer of an
/// existing preset updates it and keeps its id.
/// </summary>
public sealed class SlicerParameterPresetStore
{
    private const int CurrentSchemaVersion = 1;
    private const int MaximumPresetCount = 256;
    private const int MaximumNameLength = 80;
    private const int MaximumOverrideCount = 2048;
    private const long MaximumFileBytes = 8L * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SlicerParameterPresetStore(string? path = null)
    {
        _path = Path.GetFullPath(path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor Desktop Global", "slicer-parameter-presets.json"));
    }

    public async Task<IReadOnlyList<SlicerParameterPreset>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await LoadCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task<SlicerParameterPreset> SaveAsync(SlicerParameterPresetDraft draft, CancellationToken cancellationToken = default)
    {
        var validated = ValidateForPersistence(draft);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var presets = (await LoadCoreAsync(cancellationToken).ConfigureAwait(false)).ToList();
            var index = presets.FindIndex(item => item.Engine == validated.Engine
                && string.Equals(item.Name, validated.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.PrinterProfileDirectoryName, validated.PrinterProfileDirectoryName, StringComparison.OrdinalIgnoreCase));
            if (index < 0 && presets.Count >= MaximumPresetCount)
                throw new InvalidOperationException($"参数预设最多保存 {MaximumPresetCount} 个。");
            var saved = new SlicerParameterPreset(
                index >= 0 ? presets[index].Id : Guid.NewGuid(),
                validated.Name,
                validated.Engine,
                validated.PrinterProfileDirectoryName,
                validated.MaterialProfile,
                validated.QualityProfile,
                validated.Overrides,
                DateTimeOffset.UtcNow,
                validated.PrinterOverrides,
                validated.FilamentOverrides,
                validated.BaseMaterialProfile);
            if (index >= 0) presets[index] = saved; else presets.Add(saved);
            await WriteCoreAsync(presets, cancellationToken).ConfigureAwait(false);
            return saved;
        }
        finally { _gate.Release(); }
    }

    /// <summary>False when no preset has the id.</summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var presets = (await LoadCoreAsync(cancellationToken).ConfigureAwait(false)).ToList();
            if (presets.RemoveAll(item => item.Id == id) == 0) return false;
            await WriteCoreAsync(presets, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the draft with trimmed names and ordinal copies of its override maps (missing maps
    /// become empty); throws ArgumentException for a blank or overlong name, an unknown engine, a
    /// printer directory that is not a bare folder name, blank profiles or invalid override keys.
    /// </summary>
    public static SlicerParameterPresetDraft ValidateForPersistence(SlicerParameterPresetDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var name = draft.Name?.Trim() ?? string.Empty;
        if (name.Length is 0 or > MaximumNameLength)
            throw new ArgumentException("参数预设名称为空或过长。", nameof(draft));
        if (!Enum.IsDefined(draft.Engine))
            throw new ArgumentException("参数预设引擎无效。", nameof(draft));
        var printer = draft.PrinterProfileDirectoryName?.Trim() ?? string.Empty;
        if (printer.Length == 0 || printer is "." or ".." || printer != Path.GetFileName(printer)
            || printer.IndexOfAny(['/', '\\', ':']) >= 0)
            throw new ArgumentException("参数预设的机型目录无效。", nameof(draft));
        var material = draft.MaterialProfile?.Trim() ?? string.Empty;
        var quality = draft.QualityProfile?.Trim() ?? string.Empty;
        if (material.Length == 0 || quality.Length == 0)
            throw new ArgumentException("参数预设的材料或质量配置为空。", nameof(draft));
        var baseMaterial = string.IsNullOrWhiteSpace(draft.BaseMaterialProfile) ? null : draft.BaseMaterialProfile.Trim();
        return draft with
        {
            Name = name,
            PrinterProfileDirectoryName = printer,
            MaterialProfile = material,
            QualityProfile = quality,
            Overrides = CopyOverrides(draft.Overrides),
            PrinterOverrides = CopyOverrides(draft.PrinterOverrides),
            FilamentOverrides = CopyOverrides(draft.FilamentOverrides),
            BaseMaterialProfile = baseMaterial,
        };
    }

    private static IReadOnlyDictionary<string, string> CopyOverrides(IReadOnlyDictionary<string, string>? overrides)
    {
        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in overrides ?? new Dictionary<string, string>())
        {
            if (string.IsNullOrWhiteSpace(key) || key != key.Trim() || value is null)
                throw new ArgumentException("参数覆盖包含无效的键或值。", nameof(overrides));
            copy[key] = value;
        }
        if (copy.Count > MaximumOverrideCount)
            throw new ArgumentException("参数覆盖数量过多。", nameof(overrides));
        return copy;
    }

    private async Task<IReadOnlyList<SlicerParameterPreset>> LoadCoreAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path)) return [];
        var length = new FileInfo(_path).Length;
        if (length <= 0 || length > MaximumFileBytes)
            throw new InvalidDataException("参数预设文件大小无效。");
        await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        PresetEnvelope envelope;
        try
        {
            envelope = await JsonSerializer.DeserializeAsync<PresetEnvelope>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("参数预设文件为空。");
        }
        catch (JsonException exception) { throw new InvalidDataException("参数预设文件 JSON 无效。", exception); }
        if (envelope.SchemaVersion != CurrentSchemaVersion || envelope.Presets is null || envelope.Presets.Length > MaximumPresetCount)
            throw new InvalidDataException("参数预设文件 schema 或数量无效。");
        return envelope.Presets;
    }

    private async Task WriteCoreAsync(IReadOnlyList<SlicerParameterPreset> presets, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, new PresetEnvelope(CurrentSchemaVersion, presets.ToArray()), JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    private sealed record PresetEnvelope(int SchemaVersion, SlicerParameterPreset[] Presets);
}
