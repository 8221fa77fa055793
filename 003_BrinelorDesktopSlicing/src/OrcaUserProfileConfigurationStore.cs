/*
 * Keeps a per-user library of printer and filament profile configurations in one JSON file, and
 * converts single profiles to and from standalone JSON files. Load, add, overwrite and rename each
 * hold a process-wide semaphore while they read and validate the whole store through
 * LoadCoreAsync, change the list in memory, and write it back through SaveCoreAsync, which writes
 * a temporary file and moves it over the store. A store that fails to parse or validate is renamed
 * aside and read as empty. ImportAsync checks an external file against the import context and
 * yields a draft, and ExportAsync writes a draft out; neither touches the store or the semaphore.
 * Drafts pass the same rules before being stored or exported as stored items do on load.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// 将 OrcaSlicer 官方用户配置作为完整快照保存到应用本地数据目录。
/// 该存储只保存桌面端明确支持的文本参数，不会改写用户原有配置文件。
/// </summary>
public sealed class OrcaUserProfileConfigurationStore
{
    /// <summary>
    /// A stored document must carry exactly this value; any other value makes LoadCoreAsync
    /// quarantine the file.
    /// </summary>
    private const int SchemaVersion = 1;
    /// <summary>
    /// 2 MiB (2,097,152 bytes), checked against the file length on load and against the written
    /// length on save.
    /// </summary>
    private const int MaximumStoreBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 512 KiB (524,288 bytes); the error message divides by 1024 and shows 512 KB.
    /// </summary>
    private const int MaximumImportBytes = 512 * 1024;
    private const int MaximumConfigurationCount = 256;
    /// <summary>
    /// Measured after trimming, so "  abc  " counts as 3 characters.
    /// </summary>
    private const int MaximumNameLength = 80;

    /// <summary>
    /// Static, so every instance in the process shares it, even instances with different store
    /// paths. It is held across the whole load-modify-save sequence so two concurrent writes cannot
    /// both read the old list and lose one update.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Keys skipped during import so that profile metadata never becomes a setting override;
    /// matching is ordinal and case-sensitive.
    /// </summary>
    internal static readonly HashSet<string> MetadataKeys = new(StringComparer.Ordinal)
    {
        "type",
        "name",
        "from",
        "inherits",
        "setting_id",
        "version",
        "instantiation",
        "compatible_printers",
        "compatible_printers_condition",
        "filament_settings_id",
        "printer_settings_id",
    };

    private readonly string _storePath;
    /// <summary>
    /// Used both for the store file and for exported profiles; WriteIndented makes both multi-line.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public OrcaUserProfileConfigurationStore(string? storePath = null)
    {
        // With no explicit path the store lives under the per-user local application data folder;
        // the directory is only created when SaveCoreAsync first writes.
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global",
            "orca-user-profile-configurations.json");
    }

    /// <summary>
    /// Returns items newest UpdatedAt first; a missing or damaged store yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<OrcaUserProfileConfiguration>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<OrcaUserProfileConfiguration> AddAsync(
        OrcaUserProfileConfigurationDraft draft,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before waiting on the gate, so an invalid draft fails without blocking
        // other callers.
        ValidateDraft(draft);

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var items = (await LoadCoreAsync(cancellationToken).ConfigureAwait(false)).ToList();
            // The name check runs before the count check, so a duplicate name is reported even
            // when the library is full.
            ThrowIfNameExists(items, draft.Domain, draft.Name, null);
            if (items.Count >= MaximumConfigurationCount)
            {
                throw new InvalidOperationException(
                    $"用户配置最多允许保存 {MaximumConfigurationCount} 份。请先删除不再使用的配置。");
            }

            // A new random id; CreateConfiguration trims the text fields and stamps the current
            // UTC time.
            var created = CreateConfiguration(Guid.NewGuid(), draft);
            items.Add(created);
            await SaveCoreAsync(items, cancellationToken).ConfigureAwait(false);
            return created;
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<OrcaUserProfileConfiguration> OverwriteAsync(
        Guid id,
        OrcaUserProfileConfigurationDraft draft,
        CancellationToken cancellationToken = default)
    {
        ValidateDraft(draft);

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var items = (await LoadCoreAsync(cancellationToken).ConfigureAwait(false)).ToList();
            // The id is kept and the item replaced in place, so the entry stays the same record
            // for callers holding its id.
            var index = items.FindIndex(item => item.Id == id);
            if (index < 0)
            {
                throw new InvalidOperationException("要覆盖的用户配置已经不存在，请刷新后重试。");
            }

            // The item being replaced is excluded, so overwriting without changing the name
            // passes; the check uses the draft's domain, which may differ from the stored one.
            ThrowIfNameExists(items, draft.Domain, draft.Name, id);
            var updated = CreateConfiguration(id, draft);
            items[index] = updated;
            await SaveCoreAsync(items, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally
        {
            Gate.Release();
        }
    }

    public async Task<OrcaUserProfileConfiguration> RenameAsync(
        Guid id,
        string newName,
        CancellationToken cancellationToken = default)
    {
        ValidateName(newName);

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var items = (await LoadCoreAsync(cancellationToken).ConfigureAwait(false)).ToList();
            var index = items.FindIndex(item => item.Id == id);
            if (index < 0)
            {
                throw new InvalidOperationException("要重命名的用户配置已经不存在，请刷新后重试。");
            }

            var current = items[index];
            // The domain comes from the stored item because a rename never changes domain.
            ThrowIfNameExists(items, current.Domain, newName, id);

            // The with expression copies every other field unchanged, including the overrides
            // dictionary reference.
            var renamed = current with
            {
                Name = newName.Trim(),
                UpdatedAt = DateTimeOffset.UtcNow,
            };
            items[index] = renamed;
            await SaveCoreAsync(items, cancellationToken).ConfigureAwait(false);
            return renamed;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// 导出与 OrcaSlicer 兼容的配置文件。
    /// 入参必须是已经由 Orca 定义模型校验过的完整草稿。
    /// </summary>
    public async Task ExportAsync(
        OrcaUserProfileConfigurationDraft draft,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        ValidateDraft(draft);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // Relative paths resolve against the current directory; a bare root has no parent
        // directory and is rejected below.
        var fullPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("另存为路径没有有效的父目录。", nameof(destinationPath));
        }
        Directory.CreateDirectory(directory);

        var root = new JsonObject
        {
            ["type"] = draft.Domain == OrcaSettingDomain.Printer ? "machine" : "filament",
            ["name"] = draft.Name.Trim(),
            ["from"] = "Brinelor Desktop",
            ["inherits"] = draft.BaseProfile,
        };
        if (draft.Domain == OrcaSettingDomain.Filament)
        {
            // A one-element array holding the draft's compatible printer.
            root["compatible_printers"] = new JsonArray(draft.CompatiblePrinter);
        }

        // Ordinal key order makes repeated exports of the same draft produce identical text; each
        // value is turned back into a JSON node by ToJsonNode.
        foreach (var (key, value) in draft.Overrides.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            root[key] = ToJsonNode(value);
        }

        // The temporary file sits beside the target with a random suffix, so the following move
        // stays in one directory.
        var temporaryPath = fullPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllTextAsync(temporaryPath, root.ToJsonString(_jsonOptions), cancellationToken)
                .ConfigureAwait(false);
            // The target is replaced only after the full text is written, so a failed write leaves
            // any existing file as it was.
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists and this does nothing;
            // after a failure it removes the partial file.
            TryDelete(temporaryPath);
        }
    }

    /// <summary>
    /// 读取并解析 OrcaSlicer 配置文件。此方法只读取、校验本地文件，
    /// 不会把任何用户数据发送到第三方。
    /// </summary>
    public async Task<OrcaUserProfileConfigurationDraft> ImportAsync(
        string sourcePath,
        OrcaUserProfileImportContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(context);

        if (context.Domain is not (OrcaSettingDomain.Printer or OrcaSettingDomain.Filament))
        {
            throw new ArgumentException("只允许导入打印机或耗材配置。", nameof(context));
        }

        var fullPath = Path.GetFullPath(sourcePath);
        var file = new FileInfo(fullPath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("找不到要导入的配置文件。", fullPath);
        }
        // Empty and oversized files are rejected before any parsing.
        if (file.Length <= 0 || file.Length > MaximumImportBytes)
        {
            throw new InvalidDataException($"配置文件必须大于 0 字节且不超过 {MaximumImportBytes / 1024} KB。");
        }

        await using var stream = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // Strict JSON: no comments, no trailing commas, nesting at most 64 levels, otherwise a
        // JsonException escapes.
        using var document = await JsonDocument.ParseAsync(
            stream,
            new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 64,
            },
            cancellationToken).ConfigureAwait(false);

        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("配置文件根节点必须是 JSON 对象。");
        }

        var root = document.RootElement;
        var type = GetRequiredString(root, "type");
        var expectedType = context.Domain == OrcaSettingDomain.Printer ? "machine" : "filament";
        // Comparison ignores case, and the printer domain also accepts "printer"; for example type
        // "Printer" passes for a printer import, while a filament import accepts only "filament".
        if (!string.Equals(type, expectedType, StringComparison.OrdinalIgnoreCase)
            && !(context.Domain == OrcaSettingDomain.Printer
                && string.Equals(type, "printer", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(context.Domain == OrcaSettingDomain.Printer
                ? "所选文件不是打印机配置。"
                : "所选文件不是耗材配置。");
        }

        var name = GetRequiredString(root, "name");
        ValidateImportCompatibility(root, name, context);

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Metadata keys are dropped; if the file repeats a property, the last occurrence wins
        // because the dictionary indexer overwrites.
        foreach (var property in root.EnumerateObject())
        {
            if (MetadataKeys.Contains(property.Name))
            {
                continue;
            }
            // ToSettingValue throws for a null value, which aborts the whole import.
            values[property.Name] = ToSettingValue(property.Value);
        }

        // The raw string map is passed with the context's definitions to the compiler, and its
        // result becomes the draft's overrides.
        var overrides = new SlicerSettingOverrideCompiler().Compile(context.Definitions, values);
        // Base profile and compatible printer come from the context, not from the file's inherits
        // or compatible_printers fields.
        return new OrcaUserProfileConfigurationDraft(
            name.Trim(),
            context.Domain,
            context.BaseProfile,
            context.CompatiblePrinter,
            overrides);
    }

    private async Task<IReadOnlyList<OrcaUserProfileConfiguration>> LoadCoreAsync(
        CancellationToken cancellationToken)
    {
        // A missing store is an empty library and is not quarantined.
        if (!File.Exists(_storePath))
        {
            return [];
        }

        try
        {
            var file = new FileInfo(_storePath);
            // A zero-length file counts as damaged and is quarantined like a parse failure.
            if (file.Length <= 0 || file.Length > MaximumStoreBytes)
            {
                throw new InvalidDataException("用户配置存档大小异常。");
            }

            await using var stream = new FileStream(
                _storePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            var document = await JsonSerializer.DeserializeAsync<StoreDocument>(
                    stream,
                    _jsonOptions,
                    cancellationToken)
                .ConfigureAwait(false);
            // A null document, a null item list or a different schema version all count as damage.
            if (document is null || document.SchemaVersion != SchemaVersion || document.Items is null)
            {
                throw new InvalidDataException("用户配置存档版本无效。");
            }
            if (document.Items.Count > MaximumConfigurationCount)
            {
                throw new InvalidDataException("用户配置存档条目过多。");
            }

            // The name key joins domain and trimmed name case-insensitively, so "Printer:PLA Fast"
            // and "Printer:pla fast " collide, while the same name under Printer and Filament does
            // not.
            var ids = new HashSet<Guid>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in document.Items)
            {
                ValidateConfiguration(item);
                // Each item must pass the same rules as a draft; a failure there throws
                // ArgumentException, which the filter below treats as damage.
                if (!ids.Add(item.Id) || !names.Add($"{item.Domain}:{item.Name.Trim()}"))
                {
                    throw new InvalidDataException("用户配置存档包含重复标识或名称。");
                }
            }

            // Sorted on every load, so the order in which SaveCoreAsync wrote items does not
            // matter.
            return document.Items
                .OrderByDescending(item => item.UpdatedAt)
                .ToArray();
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without quarantining the store.
            throw;
        }
        catch (IOException)
        {
            // I/O failures such as a locked file propagate and leave the store file in place.
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or InvalidDataException or ArgumentException)
        {
            // Any parse, size, version or duplicate failure moves the store aside and
            // reports an empty library, so the next save starts a fresh file instead of failing
            // forever on the damaged one.
            QuarantineCorruptStore();
            return [];
        }
    }

    private async Task SaveCoreAsync(
        IReadOnlyList<OrcaUserProfileConfiguration> items,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_storePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("用户配置存档路径无效。");
        }
        Directory.CreateDirectory(directory);

        var temporaryPath = _storePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew fails if the name already exists, and FileShare.None keeps other readers
            // out of the half-written file.
            await using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    new StoreDocument(SchemaVersion, items.ToList()),
                    _jsonOptions,
                    cancellationToken).ConfigureAwait(false);
                // Flushed before reading the length so the size check covers every serialized
                // byte.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Throwing here skips the move, so the previous store stays intact and the finally
                // block deletes the oversized temporary file.
                if (stream.Length > MaximumStoreBytes)
                {
                    throw new InvalidOperationException("用户配置存档超过大小上限。请先删除不再使用的配置。");
                }
            }

            // Only a complete, size-checked file replaces the store.
            File.Move(temporaryPath, _storePath, overwrite: true);
        }
        finally
        {
            TryDelete(temporaryPath);
        }
    }

    private static OrcaUserProfileConfiguration CreateConfiguration(
        Guid id,
        OrcaUserProfileConfigurationDraft draft)
    {
        // The overrides are copied into a new ordinal dictionary, so later changes to the draft's
        // map do not reach the stored record.
        return new OrcaUserProfileConfiguration(
            id,
            draft.Name.Trim(),
            draft.Domain,
            draft.BaseProfile.Trim(),
            draft.CompatiblePrinter.Trim(),
            new Dictionary<string, string>(draft.Overrides, StringComparer.Ordinal),
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Stored items reuse the draft rules plus a non-empty id; every failure here surfaces as an
    /// ArgumentException or InvalidDataException, both of which LoadCoreAsync treats as damage.
    /// </summary>
    private static void ValidateConfiguration(OrcaUserProfileConfiguration configuration)
    {
        if (configuration.Id == Guid.Empty)
        {
            throw new InvalidDataException("用户配置标识无效。");
        }
        ValidateDraft(new OrcaUserProfileConfigurationDraft(
            configuration.Name,
            configuration.Domain,
            configuration.BaseProfile,
            configuration.CompatiblePrinter,
            configuration.Overrides));
    }

    private static void ValidateDraft(OrcaUserProfileConfigurationDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ValidateName(draft.Name);
        if (draft.Domain is not (OrcaSettingDomain.Printer or OrcaSettingDomain.Filament))
        {
            throw new ArgumentException("只允许保存打印机或耗材配置。", nameof(draft));
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(draft.BaseProfile);
        ArgumentException.ThrowIfNullOrWhiteSpace(draft.CompatiblePrinter);
        ArgumentNullException.ThrowIfNull(draft.Overrides);
        if (draft.Overrides.Count > 2048)
        {
            throw new ArgumentException("配置参数数量超过 2048 项。", nameof(draft));
        }

        // Every key must be non-blank, and each pair goes through the compiler's value check,
        // whose exception propagates to the caller.
        foreach (var (key, value) in draft.Overrides)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(key);
            SlicerSettingOverrideCompiler.ValidateValue(key, value);
        }
    }

    private static void ValidateName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var trimmed = name.Trim();
        // Invalid file-name characters depend on the platform; on Windows, for example, "PLA/Fast"
        // is rejected.
        if (trimmed.Length > MaximumNameLength
            || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException(
                $"配置名称不能超过 {MaximumNameLength} 个字符，也不能包含文件名非法字符。",
                nameof(name));
        }
    }

    private static void ThrowIfNameExists(
        IEnumerable<OrcaUserProfileConfiguration> items,
        OrcaSettingDomain domain,
        string name,
        Guid? exceptId)
    {
        // Names compare trimmed and case-insensitively within one domain only; Add passes null,
        // and no Guid equals null, so no item is excluded.
        if (items.Any(item => item.Domain == domain
            && item.Id != exceptId
            && string.Equals(item.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            throw new OrcaUserProfileNameConflictException(name.Trim());
        }
    }

    /// <summary>
    /// Import 第三方为 Orca 兼容预设。已经作为 Orca 配置导出的文件会产出相同字段；
    /// 只额外校验这两个强关联字段，避免把打印机配置套到错误耗材或机型上。
    /// </summary>
    private static void ValidateImportCompatibility(
        JsonElement root,
        string name,
        OrcaUserProfileImportContext context)
    {
        if (context.Domain == OrcaSettingDomain.Printer)
        {
            // A missing or non-string inherits field is treated as empty, leaving only the name
            // check.
            var inherits = root.TryGetProperty("inherits", out var inheritsElement)
                && inheritsElement.ValueKind == JsonValueKind.String
                ? inheritsElement.GetString() ?? string.Empty
                : string.Empty;
            // A printer file passes if either its own name or its inherits field equals the
            // current base profile, ignoring case.
            if (!string.Equals(name, context.BaseProfile, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(inherits, context.BaseProfile, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"该打印机配置不继承当前机型“{context.BaseProfile}”，不能导入到当前机型。");
            }
            return;
        }

        // A filament file without a compatible_printers array is accepted without any printer
        // check.
        if (!root.TryGetProperty("compatible_printers", out var compatibility)
            || compatibility.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var compatible = compatibility
            .EnumerateArray()
            .Any(value => value.ValueKind == JsonValueKind.String
                && string.Equals(
                    value.GetString(),
                    context.CompatiblePrinter,
                    StringComparison.OrdinalIgnoreCase));
        // An empty array also fails here, because Any finds no match.
        if (!compatible)
        {
            throw new InvalidDataException(
                $"该耗材配置不支持当前打印机“{context.CompatiblePrinter}”。");
        }
    }

    private static string GetRequiredString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value)
            || value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException($"配置文件缺少有效的 {propertyName} 字段。");
        }
        // Returned untrimmed; callers trim where they store the value.
        return value.GetString()!;
    }

    internal static string ToSettingValue(JsonElement value)
    {
        // Strings lose their quotes, booleans become lowercase "true"/"false", and numbers, arrays
        // and objects keep their raw JSON text, so 0.20 stays "0.20".
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Number or JsonValueKind.Array or JsonValueKind.Object => value.GetRawText(),
            _ => throw new InvalidDataException("配置参数不能使用 null 或未定义值。"),
        };
    }

    internal static JsonNode ToJsonNode(string value)
    {
        // Only exact lowercase "true" and "false" become booleans; "True" goes on to the parse
        // attempt.
        if (string.Equals(value, "true", StringComparison.Ordinal))
        {
            return JsonValue.Create(true);
        }
        if (string.Equals(value, "false", StringComparison.Ordinal))
        {
            return JsonValue.Create(false);
        }
        try
        {
            // Any text that parses as JSON is written as that node, so "0.2" becomes a number and
            // "[\"a\"]" an array, even if the imported value was a JSON string; the text "null"
            // parses to null and falls through to a string.
            var node = JsonNode.Parse(value);
            return node is JsonArray or JsonObject or JsonValue ? node : JsonValue.Create(value);
        }
        catch (JsonException)
        {
            // Text that is not JSON, such as PLA, is written as a plain string.
            return JsonValue.Create(value);
        }
    }

    private void QuarantineCorruptStore()
    {
        try
        {
            // The UTC timestamp has one-second resolution, so a second quarantine within the same
            // second overwrites the first.
            var corruptPath = _storePath + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
            File.Move(_storePath, corruptPath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // If the damaged file cannot be moved, deleting it is tried instead so the next save
            // can start fresh.
            TryDelete(_storePath);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Serialized with Web defaults, so its properties appear as "schemaVersion" and "items" in the
    /// file.
    /// </summary>
    private sealed record StoreDocument(
        int SchemaVersion,
        List<OrcaUserProfileConfiguration> Items);
}
