// STAND-IN: the stand-in printer's maintenance (see Program.cs). filament.load/unload/change heat
// the hotend to the command's target and then run their steps (load: loading, purging; unload:
// unloading; change: unloading, loading, purging), FilamentStepSeconds each, reported under the
// state's activities.filament; filament.cancel stops the running one and turns the hotend off.
// firmware.update downloads the image at its url (at FirmwareBytesPerSecond, reporting progress
// under activities.firmware_update), checks its SHA-256, keeps it under <DataDirectory>/firmware/,
// and waits for its restart to be confirmed on the printer (download_ok); from then on the printer
// reports the new version for that channel (core or wifi; kept in <DataDirectory>/firmware.json).
// A fault is set on the printer by writing <DataDirectory>/fault.json (the fault's fields: code,
// severity, category, component, recoverability, help_id, context); while that file is there the
// state reports it as its primary fault and the printer is in error; deleting it clears the fault.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brinelor.PrinterStandIn;

public sealed partial class StandInPrinter
{
    private const double FilamentStepSeconds = 10;
    private static readonly HttpClient FirmwareDownloads = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly int _firmwareBytesPerSecond;
    private readonly Dictionary<string, string> _firmwareVersions;
    private uint _filamentSession;
    private string? _filamentAction;
    private string _filamentState = "idle";
    private string _filamentPhase = "idle";
    private bool _filamentActive;
    private Queue<string> _filamentSteps = new();
    private DateTimeOffset _filamentStepSince;
    private FirmwareActivity? _firmwareUpdate;

    /// <summary>The versions the printer reports for its core (motor) and wifi firmware.</summary>
    public IReadOnlyDictionary<string, string> FirmwareVersions
    {
        get { lock (_gate) return new Dictionary<string, string>(_firmwareVersions); }
    }

    private bool IsUpdatingFirmware => _firmwareUpdate?.State is "accepted" or "downloading" or "verifying";

    /// <summary>The printer's state as it reports it: a fault, a filament operation or a firmware download shows over the job's state.</summary>
    private string ReportedState() =>
        File.Exists(FaultFile) ? "error"
        : _filamentActive ? "filament"
        : IsUpdatingFirmware ? "downloading"
        : _state;

    private Dictionary<string, object?> Activities()
    {
        var activities = new Dictionary<string, object?>();
        if (_filamentAction is not null)
        {
            activities["filament"] = new
            {
                state = _filamentState,
                phase = _filamentPhase,
                action = _filamentAction,
                session_id = _filamentSession,
                active = _filamentActive,
                can_cancel = _filamentActive,
                can_confirm = false,
                can_purge_more = false,
                can_resume = false,
                nozzle_current = Math.Round(_hotendCurrent, 1),
                nozzle_target = _hotendTarget,
                error_code = ""
            };
        }
        if (_firmwareUpdate is { } update)
        {
            activities["firmware_update"] = new
            {
                state = update.State,
                progress_pct = Math.Round(update.Progress, 1),
                error_code = update.Error ?? "",
                channel = update.Channel,
                version = update.Version
            };
        }
        return activities;
    }

    private (string Status, string? Error) ExecuteFilament(string command, JsonElement parameters)
    {
        if (command == "filament.cancel")
        {
            if (!_filamentActive)
                return ("rejected", "No filament operation is running.");
            (_filamentActive, _filamentState, _filamentPhase) = (false, "cancelled", "idle");
            _filamentSteps.Clear();
            _hotendTarget = 0;
            return ("completed", null);
        }
        if (ReportedState() is not ("idle" or "finished"))
            return ("busy", $"The printer is {ReportedState()}.");
        if (Number(parameters, "target") is not { } target || target <= 0 || target > HotendMaximum)
            return ("invalid_param", $"The target must be above 0 and at most {HotendMaximum} °C.");
        _filamentAction = command["filament.".Length..];
        _filamentSteps = new Queue<string>(_filamentAction switch
        {
            "load" => ["loading", "purging"],
            "unload" => ["unloading"],
            _ => ["unloading", "loading", "purging"]
        });
        (_filamentSession, _filamentActive, _filamentState, _filamentPhase) = (_filamentSession + 1, true, "running", "heating");
        _filamentStepSince = DateTimeOffset.UtcNow;
        _hotendTarget = target;
        return ("accepted", null);
    }

    /// <summary>A heating operation goes on once the hotend is within a degree of its target; each step then takes FilamentStepSeconds.</summary>
    private void AdvanceFilament(DateTimeOffset now)
    {
        while (_filamentActive)
        {
            if (_filamentPhase == "heating" ? _hotendCurrent < _hotendTarget - 1 : (now - _filamentStepSince).TotalSeconds < FilamentStepSeconds)
                return;
            _filamentStepSince = _filamentPhase == "heating" ? now : _filamentStepSince.AddSeconds(FilamentStepSeconds);
            if (_filamentSteps.TryDequeue(out var next))
            {
                _filamentPhase = next;
                continue;
            }
            (_filamentActive, _filamentState, _filamentPhase) = (false, "succeeded", "completed");
            _hotendTarget = 0;
        }
    }

    private (string Status, string? Error) StartFirmwareUpdate(JsonElement parameters)
    {
        var channel = Text(parameters, "channel");
        var url = Text(parameters, "url");
        var sha256 = Text(parameters, "sha256");
        var version = Text(parameters, "version");
        if (channel is not ("core" or "wifi") || !Uri.TryCreate(url, UriKind.Absolute, out var source)
            || string.IsNullOrWhiteSpace(sha256) || string.IsNullOrWhiteSpace(version))
            return ("invalid_param", "firmware.update takes channel (core or wifi), url, sha256 and version.");
        if (IsUpdatingFirmware || ReportedState() is not ("idle" or "finished"))
            return ("busy", $"The printer is {ReportedState()}.");
        var update = new FirmwareActivity(channel, version) { State = "accepted" };
        _firmwareUpdate = update;
        _ = Task.Run(() => DownloadFirmwareAsync(update, source, sha256));
        return ("accepted", null);
    }

    private async Task DownloadFirmwareAsync(FirmwareActivity update, Uri source, string sha256)
    {
        try
        {
            using var response = await FirmwareDownloads.GetAsync(source, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var image = new MemoryStream();
            var buffer = new byte[4096];
            var started = DateTimeOffset.UtcNow;
            int read;
            lock (_gate) update.State = "downloading";
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                image.Write(buffer, 0, read);
                lock (_gate) update.Progress = total > 0 ? 100.0 * image.Length / total : 0;
                // The printer's link takes the image at FirmwareBytesPerSecond.
                var due = started.AddSeconds((double)image.Length / _firmwareBytesPerSecond) - DateTimeOffset.UtcNow;
                if (due > TimeSpan.Zero)
                    await Task.Delay(due);
            }
            lock (_gate) update.State = "verifying";
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase))
            {
                lock (_gate) (update.State, update.Error) = ("data_crc_error", "sha256_mismatch");
                return;
            }
            var folder = Directory.CreateDirectory(Path.Combine(_dataDirectory, "firmware")).FullName;
            await File.WriteAllBytesAsync(Path.Combine(folder, $"{update.Channel}-{update.Version}.bin"), image.ToArray());
            lock (_gate)
            {
                _firmwareVersions[update.Channel] = update.Version;
                File.WriteAllText(FirmwareFile, JsonSerializer.Serialize(_firmwareVersions));
                (update.State, update.Progress) = ("download_ok", 100);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
        {
            lock (_gate) (update.State, update.Error) = ("download_fail", exception.Message);
        }
    }

    private string FirmwareFile => Path.Combine(_dataDirectory, "firmware.json");

    private Dictionary<string, string> ReadFirmwareVersions()
    {
        var versions = File.Exists(FirmwareFile)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FirmwareFile)) ?? []
            : [];
        versions.TryAdd("core", "1.0.0");
        versions.TryAdd("wifi", "1.0.0");
        return versions;
    }

    private string FaultFile => Path.Combine(_dataDirectory, "fault.json");

    /// <summary>
    /// The fault written to fault.json as the state's error: its fields, with the event id and
    /// journal cursor taken from the time it was written (so one written fault is one event).
    /// </summary>
    private Dictionary<string, object?>? ReadFault()
    {
        if (!File.Exists(FaultFile))
            return null;
        Dictionary<string, JsonElement> fields;
        try
        {
            fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FaultFile)) ?? [];
        }
        catch (Exception exception) when (exception is JsonException or IOException)
        {
            return null;
        }
        var written = File.GetLastWriteTimeUtc(FaultFile).Ticks.ToString(CultureInfo.InvariantCulture);
        var primary = fields.ToDictionary(field => field.Key, field => (object?)field.Value);
        primary["schema"] = "brinelor.fault.v1";
        primary["event_id"] = "standin-" + written;
        primary["journal_cursor"] = written;
        primary.TryAdd("lifecycle", "raised");
        primary.TryAdd("origin", "standin");
        return new Dictionary<string, object?>
        {
            ["active"] = true,
            ["count"] = 1,
            ["journal_cursor"] = written,
            ["health_status"] = "fault",
            ["primary"] = primary
        };
    }

    private sealed class FirmwareActivity(string channel, string version)
    {
        public string Channel { get; } = channel;
        public string Version { get; } = version;
        public string State { get; set; } = "accepted";
        public double Progress { get; set; }
        public string? Error { get; set; }
    }
}
