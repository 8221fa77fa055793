// STAND-IN: the G-code the stand-in printer takes over the legacy ESP protocol (see
// EspControlServer.cs), as a Marlin-style firmware answers it: G28 homes the named axes (all when
// none is named), G0/G1 move homed axes (G90 absolute, G91 relative, G92 sets the current position),
// G29 probes the bed (homed axes only), M104/M109 and M140/M190 set the heaters' targets, M18/M84
// turn the motors off, M851 Z sets the Z probe offset, M500 saves it (<DataDirectory>/eeprom.json,
// read again at start) and M503 reports it; G21, M82/M83 and the fan's M106/M107 are taken as they
// are. Every answer ends with "ok" unless the line is refused.
using System.Globalization;
using System.Text.Json;

namespace Brinelor.PrinterStandIn;

public sealed partial class StandInPrinter
{
    private readonly double[] _origin = new double[3];
    private bool _relative;
    private double _zOffset;

    /// <summary>The state digit of the ESP status answer (0 idle, 1 printing, 2 paused, 4 finished).</summary>
    public string EspStatus()
    {
        lock (_gate)
        {
            Advance();
            return _state switch { "printing" => "1", "paused" => "2", "finished" => "4", _ => "0" };
        }
    }

    public string EspTemperatures()
    {
        lock (_gate)
        {
            Advance();
            return string.Create(CultureInfo.InvariantCulture, $"T:{_hotendCurrent:0.0} B:{_bedCurrent:0.0}");
        }
    }

    /// <summary>The temperatures as Marlin reports them over USB: each heater's reading and target.</summary>
    public string MarlinTemperatures()
    {
        lock (_gate)
        {
            Advance();
            return string.Create(CultureInfo.InvariantCulture, $"T:{_hotendCurrent:0.0} /{_hotendTarget:0.0} B:{_bedCurrent:0.0} /{_bedTarget:0.0} @:0 B@:0");
        }
    }

    /// <summary>A heater still more than a degree below its target (what M109 and M190 wait for).</summary>
    public bool IsHeating(bool bed)
    {
        lock (_gate)
        {
            Advance();
            return bed ? _bedCurrent < _bedTarget - 1 : _hotendCurrent < _hotendTarget - 1;
        }
    }

    public string EspVersion()
    {
        lock (_gate) return "N:" + _firmwareVersions["core"];
    }

    public string ExecuteGCode(string line)
    {
        lock (_gate)
        {
            Advance();
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return "ok";
            double? Value(char letter) => words.Skip(1).FirstOrDefault(word => char.ToUpperInvariant(word[0]) == letter) is { } word
                ? word.Length == 1 ? 0 : double.TryParse(word[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null
                : null;
            var axes = Enumerable.Range(0, 3).Where(axis => Value("XYZ"[axis]) is not null).ToArray();
            var code = words[0].ToUpperInvariant();
            switch (code)
            {
                case "G28":
                    foreach (var axis in axes.Length == 0 ? [0, 1, 2] : axes)
                        (_position[axis], _origin[axis], _homed[axis]) = (0, 0, true);
                    return "ok";
                case "G0" or "G1" or "G29" when axes.Any(axis => !_homed[axis]) || code == "G29" && _homed.Any(homed => !homed):
                    return "echo:Home XYZ first";
                case "G0" or "G1":
                    foreach (var axis in axes)
                        _position[axis] = _relative ? _position[axis] + Value("XYZ"[axis])!.Value : _origin[axis] + Value("XYZ"[axis])!.Value;
                    return "ok";
                case "G29":
                    return "echo:Bed probed\nok";
                case "G90" or "G91":
                    _relative = code == "G91";
                    return "ok";
                case "G92":
                    foreach (var axis in axes)
                        _origin[axis] = _position[axis] - Value("XYZ"[axis])!.Value;
                    return "ok";
                case "M104" or "M109" or "M140" or "M190":
                    if (Value('S') is not { } target || target < 0 || target > (code is "M104" or "M109" ? HotendMaximum : BedMaximum))
                        return "echo:Invalid target";
                    if (code is "M104" or "M109") _hotendTarget = target;
                    else _bedTarget = target;
                    return "ok";
                case "M18" or "M84":
                    Array.Clear(_homed);
                    return "ok";
                case "M851":
                    if (Value('Z') is not { } offset || offset < -20 || offset > 20)
                        return "echo:Z offset out of range";
                    _zOffset = offset;
                    return "ok";
                case "M500":
                    File.WriteAllText(EepromFile, JsonSerializer.Serialize(new Dictionary<string, double> { ["z_offset"] = _zOffset }));
                    return "echo:Settings Stored\nok";
                case "M503":
                    return string.Create(CultureInfo.InvariantCulture, $"echo:; Z-Probe Offset (mm):\necho:  M851 Z{_zOffset:0.000}\nok");
                case "M1" or "G12" or "M410" or "G21" or "M82" or "M83" or "M106" or "M107":
                    return "ok";
                default:
                    return $"echo:Unknown command: \"{line}\"\nok";
            }
        }
    }

    private string EepromFile => Path.Combine(_dataDirectory, "eeprom.json");

    private double ReadSavedZOffset() =>
        File.Exists(EepromFile) && JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(EepromFile)) is { } saved
            && saved.TryGetValue("z_offset", out var offset)
            ? offset
            : 0;
}
