/*
 * Runs a self-contained check of the parameter pipeline when the diagnostic flag is on the command
 * line, and writes a JSON verdict to a file named by an environment variable. TryRunAsync returns
 * false only when the flag is absent, so the caller can go on with normal startup; with the flag
 * present it returns true whether or not a report was written. The check loads one fixed profile
 * set and runs four filter passes over it. It then compiles a two-material profile into a
 * temporary directory and drives a preset store and a package service through save, update,
 * reload, export, import and delete. Each stage becomes a boolean, and together they form one
 * Passed flag; any exception other than cancellation produces an all-false report instead.
 */
using System.Text.Json;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.App.Services;

/// <summary>专业参数诊断；正常用户启动路径不执行切片近似预览。</summary>
public static class ParameterRuntimeDiagnostics
{
    /// <summary>
    /// Matched with ordinal comparison, so the argument must appear exactly in this case.
    /// </summary>
    private const string DiagnosticArgument = "--parameter-diagnostic";

    /// <summary>在 Avalonia 启动前运行确定性专业参数链路诊断。</summary>
    public static async Task<bool> TryRunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
    {
        if (!arguments.Contains(DiagnosticArgument, StringComparer.Ordinal)) return false;
        // 业务链路验证必须写入显式诊断文件；发布后托管宿主可能接管标准输出/标准错误，不能仅依赖静默的终端输出。
        var outputPath = Environment.GetEnvironmentVariable("BRINELOR_DESKTOP_PARAMETER_STATUS_FILE");
        // A missing or relative output path ends the run here: the flag counts as handled and
        // returns true, but nothing is checked and no file is written.
        if (string.IsNullOrWhiteSpace(outputPath) || !Path.IsPathFullyQualified(outputPath)) return true;
        // The GUID in "N" form gives every run its own folder, so parallel runs never share preset
        // files. The folder is only created after the filter passes.
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "brinelor-parameter-diagnostic-" + Guid.NewGuid().ToString("N"));
        object result;
        try
        {
            var registry = new SlicerRuntimeRegistry();
            // If no complete local installation resolves, this throw lands in the catch block and
            // produces a failure report naming the exception type.
            if (!registry.TryCreateInstallation(null, null, out var installation))
                throw new DirectoryNotFoundException("未找到完整的项目本地切片资源。");
            var profileDirectory = installation.OrcaProfilesDirectory;
            var catalog = new EngineSettingCatalog();
            // Every filter pass and both override compilations below validate against this one
            // loaded settings list.
            var settings = catalog.LoadOrca(profileDirectory, "0.20mm Normal @TINA2S", "Generic PLA @TINA2S", "TINA2S");
            // Empty key sets and neutral criteria must return everything: success needs ScopeCount
            // equal to settings.Count and at least six categories.
            var full = EngineSettingFilter.Apply(settings, new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal), new EngineSettingFilterCriteria(string.Empty, string.Empty, false, false), null);
            // The per-object pass must be non-empty, and every returned setting must report
            // SettablePerMesh.
            var objectScope = EngineSettingFilter.Apply(settings, new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal), new EngineSettingFilterCriteria(string.Empty, string.Empty, false, PerMeshOnly: true), null);
            // The free-text search "wall line" must match at least one setting.
            var search = EngineSettingFilter.Apply(settings, new HashSet<string>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal), new EngineSettingFilterCriteria("wall line", string.Empty, false, false), null);
            // The first per-object key stands in as the only modified key. If there is none, the
            // set is empty and the ModifiedOnly pass below must return 0 settings instead of 1.
            var modifiedKey = objectScope.Settings.FirstOrDefault()?.NativeKey;
            var modifiedKeys = modifiedKey is null ? (IReadOnlySet<string>)new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>([modifiedKey], StringComparer.Ordinal);
            var modified = EngineSettingFilter.Apply(settings, modifiedKeys, new HashSet<string>(StringComparer.Ordinal), new EngineSettingFilterCriteria(string.Empty, string.Empty, ModifiedOnly: true, PerMeshOnly: true), null);
            // Created only now; an exception before this point leaves no folder, which is why the
            // finally block checks that it exists.
            Directory.CreateDirectory(temporaryDirectory);
            var multiFilament = new OrcaProfileCompiler().Compile(
                profileDirectory,
                "0.20mm Normal @X40",
                "Generic PLA+TPU @X40",
                "X40",
                Path.Combine(temporaryDirectory, "x40-profiles"));
            // Passes only when compilation yields exactly two filament files and each one exists
            // on disk.
            var multiFilamentProfileRevalidation = multiFilament.FilamentPaths.Count == 2
                && multiFilament.FilamentPaths.All(File.Exists);
            var presetPath = Path.Combine(temporaryDirectory, "slicer-parameter-presets.json");
            var presetStore = new SlicerParameterPresetStore(presetPath);
            var presetCompiler = new SlicerSettingOverrideCompiler();
            // Both saves use the same name and profile triple with different layer_height values.
            // presetStableId requires the second save to keep the first save's Id, so it must
            // update in place rather than add a second preset.
            var firstPreset = await presetStore.SaveAsync(
                new SlicerParameterPresetDraft(
                    "发布诊断精细模式",
                    SlicerEngineKind.Orca,
                    "TINA2S",
                    "Generic PLA @TINA2S",
                    "0.20mm Normal @TINA2S",
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["layer_height"] = "0.16" }),
                cancellationToken);
            var updatedPreset = await presetStore.SaveAsync(
                new SlicerParameterPresetDraft(
                    "发布诊断精细模式",
                    SlicerEngineKind.Orca,
                    "TINA2S",
                    "Generic PLA @TINA2S",
                    "0.20mm Normal @TINA2S",
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["layer_height"] = "0.18" }),
                cancellationToken);
            // A new store instance on the same path forces this result to come from the file, not
            // from the first store's memory.
            var persistedPresets = await new SlicerParameterPresetStore(presetPath).LoadAsync(cancellationToken);
            // Single() throws if the file holds zero or several presets, which turns the whole run
            // into a failure report.
            var revalidatedOverrides = presetCompiler.Compile(settings, persistedPresets.Single().Overrides);
            var packagePath = Path.Combine(temporaryDirectory, "diagnostic.polopreset");
            var packageService = new SlicerParameterPresetPackageService();
            await packageService.ExportAsync(updatedPreset, packagePath, cancellationToken);
            var importedPackage = await packageService.ImportAsync(
                packagePath,
                new SlicerParameterPresetImportContext("TINA2S", "Generic PLA @TINA2S", "0.20mm Normal @TINA2S"),
                cancellationToken);
            // The imported overrides are compiled against the same settings list, and layer_height
            // must come back as 0.18.
            var importedRevalidatedOverrides = presetCompiler.Compile(settings, importedPackage.Overrides);
            // The raw package text is checked below: it must contain neither the preset Id nor the
            // temporary folder path.
            var packageJson = await File.ReadAllTextAsync(packagePath, cancellationToken);
            // Deleting happens after export, so the package file is not affected.
            // presetCatalogReset needs this to return true and a reload to return zero presets.
            var deleted = await presetStore.DeleteAsync(updatedPreset.Id, cancellationToken);
            var presetRoundTrip = persistedPresets.Count == 1
                && persistedPresets[0].Overrides.TryGetValue("layer_height", out var layerHeight)
                && layerHeight == "0.18";
            var presetStableId = firstPreset.Id == updatedPreset.Id;
            var presetDefinitionRevalidation = revalidatedOverrides.TryGetValue("layer_height", out var revalidatedLayerHeight)
                && revalidatedLayerHeight == "0.18";
            var presetPackageRoundTrip = importedPackage.Engine == SlicerEngineKind.Orca
                && importedPackage.PrinterProfileDirectoryName == "TINA2S"
                && importedRevalidatedOverrides.TryGetValue("layer_height", out var importedLayerHeight)
                && importedLayerHeight == "0.18"
                && !packageJson.Contains(updatedPreset.Id.ToString(), StringComparison.OrdinalIgnoreCase)
                && !packageJson.Contains(temporaryDirectory, StringComparison.OrdinalIgnoreCase);
            var presetCatalogReset = deleted && (await presetStore.LoadAsync(cancellationToken)).Count == 0;
            // Every stage must pass. The report also keeps each stage's boolean separately, so a
            // failing stage can be found.
            var success = full.ScopeCount == settings.Count
                && full.Categories.Count >= 6
                && objectScope.ScopeCount > 0
                && objectScope.Settings.All(setting => setting.SettablePerMesh)
                && search.Settings.Count > 0
                && modified.Settings.Count == (modifiedKey is null ? 0 : 1)
                && presetRoundTrip
                && presetStableId
                && presetDefinitionRevalidation
                && presetPackageRoundTrip
                && presetCatalogReset
                && multiFilamentProfileRevalidation;
            // This anonymous object is serialized with its property names as JSON keys. The
            // failure branch keeps the same property set, so readers of the report always see one
            // shape.
            result = new
            {
                Passed = success,
                PrinterProfile = "TINA2S / PLA / Normal",
                FullScopeCount = full.ScopeCount,
                ObjectScopeCount = objectScope.ScopeCount,
                SearchCount = search.Settings.Count,
                ModifiedCount = modified.Settings.Count,
                PresetRoundTrip = presetRoundTrip,
                PresetStableId = presetStableId,
                PresetDefinitionRevalidation = presetDefinitionRevalidation,
                PresetPackageRoundTrip = presetPackageRoundTrip,
                PresetCatalogReset = presetCatalogReset,
                MultiFilamentProfileRevalidation = multiFilamentProfileRevalidation,
                Categories = full.Categories.Select(category => new { category.Name, category.Count }),
                Message = success ? "真实 Orca Profile 的分类、筛选、多材料编译及自定义 Preset 原子存储与重校验均通过。" : "专业参数诊断结果不完整。"
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type name is reported, not its message.
            // OperationCanceledException is excluded from the catch, so cancellation propagates
            // after cleanup and no report is written.
            result = new
            {
                Passed = false,
                PrinterProfile = string.Empty,
                FullScopeCount = 0,
                ObjectScopeCount = 0,
                SearchCount = 0,
                ModifiedCount = 0,
                PresetRoundTrip = false,
                PresetStableId = false,
                PresetDefinitionRevalidation = false,
                PresetPackageRoundTrip = false,
                PresetCatalogReset = false,
                MultiFilamentProfileRevalidation = false,
                Categories = Array.Empty<object>(),
                Message = "专业参数诊断失败：" + exception.GetType().Name
            };
        }
        finally
        {
            // Runs on success, failure and cancellation alike.
            if (Directory.Exists(temporaryDirectory)) Directory.Delete(temporaryDirectory, recursive: true);
        }
        var fullPath = Path.GetFullPath(outputPath);
        // GetDirectoryName returns null for a root path, which cannot hold a file name, so that
        // case throws.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("专业参数诊断路径缺少目录。"));
        await File.WriteAllTextAsync(fullPath, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        return true;
    }
}
