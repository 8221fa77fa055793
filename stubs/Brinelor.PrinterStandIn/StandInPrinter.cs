// STAND-IN: the stand-in printer's own state (see Program.cs): the files on its card (tf) and its
// timelapse videos, kept as files under the data directory, and one print job. job.start prints a
// card file for PrintSeconds (heating to the M104/M109 and M140/M190 targets the file sets),
// job.pause/job.resume hold and continue it, job.cancel ends it; file.delete removes a file.
// thermal.set_hotend/thermal.set_bed set a heater's target, and its reported temperature moves
// toward it at a heater's rate (toward room temperature when the target is 0); a print's end turns
// both heaters off. motion.home homes the given axes to 0, motion.jog moves homed axes (not below
// 0), motion.motors.disable makes every axis unhomed; the state reports the homed axes and the
// position. Filament operations, firmware updates and faults are in StandInPrinter.Maintenance.cs,
// the G-code of the legacy (ESP) protocol in StandInPrinter.GCode.cs.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinelor.PrinterStandIn;

public sealed partial class StandInPrinter
{
    public static readonly string[] Commands = ["job.start", "job.pause", "job.resume", "job.cancel", "file.delete",
        "thermal.set_hotend", "thermal.set_bed", "motion.jog", "motion.home", "motion.motors.disable",
        "filament.load", "filament.unload", "filament.change", "filament.cancel", "firmware.update"];
    private const double RoomTemperature = 25;
    private const double HotendMaximum = 250;
    private const double BedMaximum = 120;
    // Degrees a heater's temperature moves each second toward its target.
    private const double HotendRate = 4;
    private const double BedRate = 1;
    private readonly object _gate = new();
    private readonly TimeSpan _printDuration;
    private readonly string _dataDirectory;
    private readonly string _cardDirectory;
    private readonly string _timelapseDirectory;
    private long _sequence;
    private string _state = "idle";
    private string? _jobFile;
    private TimeSpan _printedBefore;
    private DateTimeOffset _runningSince;
    private double _hotendTarget;
    private double _bedTarget;
    private double _hotendCurrent = RoomTemperature;
    private double _bedCurrent = RoomTemperature;
    private DateTimeOffset _heatersReadAt = DateTimeOffset.UtcNow;
    private readonly double[] _position = new double[3];
    private readonly bool[] _homed = new bool[3];

    public StandInPrinter(string dataDirectory, TimeSpan printDuration, int firmwareBytesPerSecond = 64 * 1024)
    {
        _dataDirectory = Directory.CreateDirectory(dataDirectory).FullName;
        _firmwareBytesPerSecond = firmwareBytesPerSecond;
        _firmwareVersions = ReadFirmwareVersions();
        _zOffset = ReadSavedZOffset();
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
            var state = new Dictionary<string, object?>
            {
                ["seq"] = ++_sequence,
                ["core_online"] = true,
                ["printer"] = new
                {
                    state = ReportedState(),
                    busy = false,
                    homed_axes = string.Concat("xyz".Where((_, axis) => _homed[axis])),
                    position_mm = new { x = _position[0], y = _position[1], z = _position[2] }
                },
                ["temperature_c"] = new
                {
                    hotend_current = Math.Round(_hotendCurrent, 1),
                    hotend_target = _hotendTarget,
                    bed_current = Math.Round(_bedCurrent, 1),
                    bed_target = _bedTarget
                },
                ["job"] = job,
                ["storage"] = new { present = true, mounted = true },
                ["activities"] = Activities()
            };
            if (ReadFault() is { } fault)
                state["error"] = fault;
            return state;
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
                    (_hotendTarget, _bedTarget) = (0, 0);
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
                case "thermal.set_hotend" or "thermal.set_bed":
                    var maximum = command == "thermal.set_hotend" ? HotendMaximum : BedMaximum;
                    if (Number(parameters, "target") is not { } target || target < 0 || target > maximum)
                        return ("invalid_param", $"The target must be 0 to {maximum} °C.");
                    if (command == "thermal.set_hotend") _hotendTarget = target;
                    else _bedTarget = target;
                    return ("completed", null);
                case "motion.home" or "motion.jog" or "motion.motors.disable" when _state is not ("idle" or "finished"):
                    return ("busy", "The printer is printing.");
                case "motion.home":
                    var axes = parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("axes", out var list) && list.ValueKind == JsonValueKind.Array
                        ? list.EnumerateArray().Select(axis => "xyz".IndexOf(axis.GetString() ?? "", StringComparison.OrdinalIgnoreCase)).ToArray()
                        : [];
                    if (axes.Length == 0 || axes.Any(axis => axis < 0))
                        return ("invalid_param", "Home takes the axes x, y and z.");
                    foreach (var axis in axes)
                        (_position[axis], _homed[axis]) = (0, true);
                    return ("completed", null);
                case "motion.jog":
                    var moves = new[] { Number(parameters, "xMillimeters") ?? 0, Number(parameters, "yMillimeters") ?? 0, Number(parameters, "zMillimeters") ?? 0 };
                    if (Enumerable.Range(0, 3).Any(axis => moves[axis] != 0 && !_homed[axis]))
                        return ("invalid_state", "Axis not homed: home axis first.");
                    for (var axis = 0; axis < 3; axis++)
                        _position[axis] = Math.Max(0, _position[axis] + moves[axis]);
                    return ("completed", null);
                case "motion.motors.disable":
                    Array.Clear(_homed);
                    return ("completed", null);
                case "filament.load" or "filament.unload" or "filament.change" or "filament.cancel":
                    return ExecuteFilament(command, parameters);
                case "firmware.update":
                    return StartFirmwareUpdate(parameters);
                default:
                    return ("unsupported", $"Unknown command {command}.");
            }
        }
    }

    private TimeSpan Printed() => _state == "printing"
        ? _printedBefore + (DateTimeOffset.UtcNow - _runningSince)
        : _printedBefore;

    /// <summary>
    /// A print that has run its full time is finished (its heaters turned off); the heaters'
    /// temperatures move toward their targets for the time since the last reading.
    /// </summary>
    private void Advance()
    {
        // A print ends by elapsed time alone. A real printer finishes when it has run the file's
        // G-code, but here only PrintSeconds of printing time is counted, with paused time left
        // out, whatever the file holds. Both heaters are then turned off.
        if (_state == "printing" && Printed() >= _printDuration)
        {
            _printedBefore = _printDuration;
            _state = "finished";
            (_hotendTarget, _bedTarget) = (0, 0);
        }
        var now = DateTimeOffset.UtcNow;
        var seconds = (now - _heatersReadAt).TotalSeconds;
        _heatersReadAt = now;
        // Each heater moves in a straight line at its fixed rate and stops exactly on its target,
        // or on room temperature when the target is lower, with none of the overshoot or lag of a
        // real heater. For example, the hotend heading from 25 toward 200 reads 65 after 10
        // seconds.
        _hotendCurrent = Approach(_hotendCurrent, Math.Max(_hotendTarget, RoomTemperature), HotendRate * seconds);
        _bedCurrent = Approach(_bedCurrent, Math.Max(_bedTarget, RoomTemperature), BedRate * seconds);
        AdvanceFilament(now);
    }

    private static double Approach(double current, double target, double step) =>
        current < target ? Math.Min(current + step, target) : Math.Max(current - step, target);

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

    private static double? Number(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : null;

    private static string? Text(JsonElement parameters, string name) =>
        parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    [GeneratedRegex(@"^\s*M(104|109|140|190)\b[^;]*?\bS(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)]
    private static partial Regex TemperatureLine();
}
