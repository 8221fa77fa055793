// STAND-IN: the stand-in printer's own state (see Program.cs): the files on its card (tf) and its
// timelapse videos, kept as files under the data directory, and one print job. job.start prints a
// card file for PrintSeconds (heating to the M104/M109 and M140/M190 targets the file sets),
// job.pause/job.resume hold and continue it, job.cancel ends it; file.delete removes a file.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinelor.PrinterStandIn;

public sealed partial class StandInPrinter
{
    public static readonly string[] Commands = ["job.start", "job.pause", "job.resume", "job.cancel", "file.delete"];
    private const double RoomTemperature = 25;
    private readonly object _gate = new();
    private readonly TimeSpan _printDuration;
    private readonly string _cardDirectory;
    private readonly string _timelapseDirectory;
    private long _sequence;
    private string _state = "idle";
    private string? _jobFile;
    private TimeSpan _printedBefore;
    private DateTimeOffset _runningSince;
    private double _hotendTarget;
    private double _bedTarget;

    public StandInPrinter(string dataDirectory, TimeSpan printDuration)
    {
        _cardDirectory = Directory.CreateDirectory(Path.Combine(dataDirectory, "tf")).FullName;
        _timelapseDirectory = Directory.CreateDirectory(Path.Combine(dataDirectory, "timelapse")).FullName;
        _printDuration = printDuration;
    }

    /// <summary>Files can be written or deleted only while no print holds the card.</summary>
    public bool CanWriteFiles
    {
        get { lock (_gate) { Advance(); return _state is "idle" or "finished"; } }
    }

    public string? StorageRoot(string? storage) => storage switch
    {
        "tf" => _cardDirectory,
        "timelapse" => _timelapseDirectory,
        _ => null
    };

    /// <summary>The file behind "/name" in a storage, or null for a path that leaves it.</summary>
    public string? Resolve(string? storage, string? path)
    {
        if (StorageRoot(storage) is not { } root || string.IsNullOrEmpty(path) || path[0] != '/')
            return null;
        var file = Path.GetFullPath(Path.Combine(root, path[1..]));
        return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? file : null;
    }

    public Dictionary<string, object?> ReadState()
    {
        lock (_gate)
        {
            Advance();
            var printed = Printed();
            var job = new Dictionary<string, object?>();
            if (_jobFile is not null)
            {
                job["file"] = Path.GetFileName(_jobFile);
                job["progress_pct"] = Math.Round(100 * printed / _printDuration, 1);
                job["elapsed_s"] = Math.Round(printed.TotalSeconds);
                job["remain_s"] = Math.Round((_printDuration - printed).TotalSeconds);
            }
            var heating = _state is "printing" or "paused";
            return new Dictionary<string, object?>
            {
                ["seq"] = ++_sequence,
                ["core_online"] = true,
                ["printer"] = new { state = _state, busy = false },
                ["temperature_c"] = new
                {
                    hotend_current = heating ? Math.Max(_hotendTarget, RoomTemperature) : RoomTemperature,
                    hotend_target = heating ? _hotendTarget : 0,
                    bed_current = heating ? Math.Max(_bedTarget, RoomTemperature) : RoomTemperature,
                    bed_target = heating ? _bedTarget : 0
                },
                ["job"] = job,
                ["storage"] = new { present = true, mounted = true }
            };
        }
    }

    /// <summary>Carries out one WPCP command: ("completed", null), or an error status and message.</summary>
    public (string Status, string? Error) Execute(string? command, JsonElement parameters)
    {
        lock (_gate)
        {
            Advance();
            var storage = Text(parameters, "storage");
            var path = Text(parameters, "path");
            switch (command)
            {
                case "job.start":
                    if (_state is not ("idle" or "finished"))
                        return ("busy", "A print is already running.");
                    if (storage != "tf" || Resolve(storage, path) is not { } file || !File.Exists(file))
                        return ("not_found", "No such card file to print.");
                    _jobFile = file;
                    (_hotendTarget, _bedTarget) = ReadTargets(file);
                    _printedBefore = TimeSpan.Zero;
                    _runningSince = DateTimeOffset.UtcNow;
                    _state = "printing";
                    return ("completed", null);
                case "job.pause" when _state == "printing":
                    _printedBefore = Printed();
                    _state = "paused";
                    return ("completed", null);
                case "job.resume" when _state == "paused":
                    _runningSince = DateTimeOffset.UtcNow;
                    _state = "printing";
                    return ("completed", null);
                case "job.cancel" when _state is "printing" or "paused":
                    _jobFile = null;
                    _state = "idle";
                    return ("completed", null);
                case "job.pause" or "job.resume" or "job.cancel":
                    return ("rejected", $"{command} does not apply while {_state}.");
                case "file.delete":
                    if (_state is not ("idle" or "finished"))
                        return ("busy", "The printer is printing.");
                    if (Resolve(storage, path) is not { } deleted || !File.Exists(deleted))
                        return ("not_found", "No such file.");
                    File.Delete(deleted);
                    return ("completed", null);
                default:
                    return ("unsupported", $"Unknown command {command}.");
            }
        }
    }

    private TimeSpan Printed() => _state == "printing"
        ? _printedBefore + (DateTimeOffset.UtcNow - _runningSince)
        : _printedBefore;

    /// <summary>A print that has run its full time is finished.</summary>
    private void Advance()
    {
        if (_state == "printing" && Printed() >= _printDuration)
        {
            _printedBefore = _printDuration;
            _state = "finished";
        }
    }

    private static (double Hotend, double Bed) ReadTargets(string file)
    {
        double? hotend = null, bed = null;
        foreach (var line in File.ReadLines(file))
        {
            var match = TemperatureLine().Match(line);
            if (!match.Success)
                continue;
            var value = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            if (match.Groups[1].Value is "104" or "109") hotend ??= value;
            else bed ??= value;
            if (hotend is not null && bed is not null)
                break;
        }
        return (hotend ?? 0, bed ?? 0);
    }

    private static string? Text(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    [GeneratedRegex(@"^\s*M(104|109|140|190)\b[^;]*?\bS(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex TemperatureLine();
}
