/*
 * Keeps the current slicer parameter snapshots in one JSON file, at most one per engine and
 * printer directory name, with names compared ignoring case. Each public call holds a one-slot
 * semaphore for this instance while it reads the whole file. Save and Reset then rewrite the file
 * through a temporary file that is moved over the target. A file that fails the size, JSON,
 * schema, count, field or duplicate checks is renamed aside and treated as empty. Every entry
 * passes through Validate on load and before writing, so the stored fields are the normalized
 * values and not the caller's.
 */
using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

/// <summary>Tracked current workspace, one independent snapshot per engine/printer key.</summary>
public sealed class CurrentSlicerParameterStore
{
    /// <summary>
    /// Any file whose schemaVersion differs from this value is rejected as invalid and goes to
    /// quarantine.
    /// </summary>
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Caps the entries read from the file, the new keys SaveAsync may add and the defaults
    /// ResetAsync may take.
    /// </summary>
    private const int MaximumMachineCount = 128;
    /// <summary>
    /// 4 MiB is 4,194,304 bytes; a file that is empty or larger than this is treated as invalid.
    /// </summary>
    private const long MaximumFileBytes = 4L * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CurrentSlicerParameterStore(string? path = null)
    {
        // The path is made absolute so that StoragePath and the temporary and quarantine names
        // built from it all point to one location.
        _path = Path.GetFullPath(path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor Desktop Global", "current-slicer-parameters.json"));
    }

    public string StoragePath => _path;

    public async Task<IReadOnlyList<CurrentSlicerParameterState>> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await LoadCoreWithRecoveryAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(CurrentSlicerParameterState state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Validation runs before the gate is taken, so bad input throws ArgumentException without
        // reading or writing the file.
        var validated = Validate(state);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var values = (await LoadCoreWithRecoveryAsync(cancellationToken).ConfigureAwait(false)).ToList();
            // A match needs the same engine and the same directory name ignoring case; an existing
            // match is replaced in place and does not add to the count.
            var index = values.FindIndex(item => item.Engine == validated.Engine
                && string.Equals(item.PrinterProfileDirectoryName, validated.PrinterProfileDirectoryName, StringComparison.OrdinalIgnoreCase));
            // With 128 stored entries, updating an existing key still succeeds, but a 129th new
            // key throws.
            if (index < 0 && values.Count >= MaximumMachineCount)
                throw new InvalidOperationException($"当前参数最多保存 {MaximumMachineCount} 个机型。");
            if (index >= 0) values[index] = validated; else values.Add(validated);
            await WriteCoreAsync(values, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task ResetAsync(SlicerEngineKind? engine = null, string? printer = null, CancellationToken cancellationToken = default,
        IReadOnlyList<CurrentSlicerParameterState>? defaults = null)
    {
        // Engine and printer must be given together; omitting both resets every entry.
        if (engine.HasValue != (printer is not null)) throw new ArgumentException("引擎和机型必须同时指定。");
        var replacement = (defaults ?? []).Select(Validate).ToArray();
        // Defaults must number at most 128 and be unique by key, and a scoped reset needs every
        // default to match that engine and printer. The NUL separator keeps the engine and the
        // name from merging into one ambiguous key.
        if (replacement.Length > MaximumMachineCount
            || replacement.Select(s => $"{s.Engine}\0{s.PrinterProfileDirectoryName}")
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != replacement.Length
            || engine.HasValue && replacement.Any(s => s.Engine != engine.Value
                || !string.Equals(s.PrinterProfileDirectoryName, printer, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("默认快照与恢复范围不一致。");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var values = await LoadCoreWithRecoveryAsync(cancellationToken).ConfigureAwait(false);
            // Without an engine this predicate is false for every entry, so all are dropped and
            // only the defaults remain; with a scope, only the matching entry is removed.
            var kept = values.Where(s => engine.HasValue && (s.Engine != engine.Value
                || !string.Equals(s.PrinterProfileDirectoryName, printer, StringComparison.OrdinalIgnoreCase)));
            await WriteCoreAsync(kept.Concat(replacement).ToArray(), cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task<IReadOnlyList<CurrentSlicerParameterState>> LoadCoreWithRecoveryAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await LoadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException)
        {
            // If cancellation was requested, this throws before the file is renamed, so the
            // invalid file stays where it is.
            cancellationToken.ThrowIfCancellationRequested();
            QuarantineInvalidStore();
            return [];
        }
    }

    private void QuarantineInvalidStore()
    {
        if (!File.Exists(_path)) return;
        // The suffix is 17 digits of UTC time, from the year down to milliseconds, so each
        // quarantined copy gets a different name.
        var quarantinePath = _path + ".corrupt-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        File.Move(_path, quarantinePath);
    }

    private async Task<IReadOnlyList<CurrentSlicerParameterState>> LoadCoreAsync(CancellationToken cancellationToken)
    {
        // A missing file means no snapshots were saved and is not treated as an error.
        if (!File.Exists(_path)) return [];
        var fileInfo = new FileInfo(_path);
        if (fileInfo.Length <= 0 || fileInfo.Length > MaximumFileBytes)
            throw new InvalidDataException("当前参数存档大小无效。");

        await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        CurrentParameterEnvelope envelope;
        // A JSON literal null deserializes to null and is rejected here like malformed JSON.
        try { envelope = await JsonSerializer.DeserializeAsync<CurrentParameterEnvelope>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("当前参数存档为空。"); }
        catch (JsonException exception) { throw new InvalidDataException("当前参数存档 JSON 无效。", exception); }
        if (envelope.SchemaVersion != CurrentSchemaVersion || envelope.States is null || envelope.States.Length > MaximumMachineCount)
            throw new InvalidDataException("当前参数存档 schema 或数量无效。");
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var values = new List<CurrentSlicerParameterState>();
        foreach (var state in envelope.States)
        {
            CurrentSlicerParameterState validated;
            // ArgumentException from Validate and null entries are both turned into
            // InvalidDataException, so the recovery path quarantines the file.
            try { validated = Validate(state ?? throw new InvalidDataException("当前参数存档包含空条目。")); }
            catch (ArgumentException exception) { throw new InvalidDataException("当前参数存档包含无效字段。", exception); }
            // Uses the same key shape as the duplicate check in ResetAsync.
            var key = $"{validated.Engine}\0{validated.PrinterProfileDirectoryName}";
            if (!keys.Add(key)) throw new InvalidDataException("当前参数存档包含重复机型。");
            values.Add(validated);
        }
        return values;
    }

    private async Task WriteCoreAsync(IReadOnlyList<CurrentSlicerParameterState> states, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("当前参数存档路径缺少目录。"));
        // A fresh GUID per write gives each write its own temporary name, and CreateNew fails
        // instead of overwriting an existing file.
        var temporaryPath = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                // Entries are sorted by engine and then by directory name ignoring case, so the
                // output order does not depend on insertion order.
                await JsonSerializer.SerializeAsync(stream, new CurrentParameterEnvelope(CurrentSchemaVersion,
                        states.OrderBy(item => item.Engine).ThenBy(item => item.PrinterProfileDirectoryName, StringComparer.OrdinalIgnoreCase).ToArray()),
                    JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // The move replaces the target in one step. After it succeeds the temporary file is
            // gone, so the finally block deletes only leftovers from failed writes.
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    private static CurrentSlicerParameterState Validate(CurrentSlicerParameterState state)
    {
        // A default update time is rejected, and infill must be finite and between 0 and 100
        // inclusive.
        if (!Enum.IsDefined(state.Engine) || state.UpdatedAtUtc == default || !double.IsFinite(state.InfillPercent)
            || state.InfillPercent is < 0 or > 100)
            throw new ArgumentException("当前参数存档的引擎或更新时间无效。", nameof(state));
        // Reuses preset validation under the fixed name "current". Only the profile and override
        // fields come back from it; Engine, UpdatedAtUtc and InfillPercent are kept from the
        // input.
        var validated = SlicerParameterPresetStore.ValidateForPersistence(new SlicerParameterPresetDraft("current", state.Engine,
            state.PrinterProfileDirectoryName, state.MaterialProfile, state.QualityProfile, state.Overrides,
            state.PrinterOverrides, state.FilamentOverrides, state.BaseMaterialProfile));
        return state with {
            PrinterProfileDirectoryName = validated.PrinterProfileDirectoryName, MaterialProfile = validated.MaterialProfile,
            QualityProfile = validated.QualityProfile, Overrides = validated.Overrides, PrinterOverrides = validated.PrinterOverrides,
            FilamentOverrides = validated.FilamentOverrides, BaseMaterialProfile = validated.BaseMaterialProfile
        };
    }

    /// <summary>
    /// With the camelCase policy this serializes as schemaVersion and states.
    /// </summary>
    private sealed record CurrentParameterEnvelope(int SchemaVersion, CurrentSlicerParameterState[] States);
}
