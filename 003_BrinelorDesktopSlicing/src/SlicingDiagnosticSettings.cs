/*
 * Writes a trimmed copy of a slicing job's profile settings and per-object overrides to
 * safe-settings.json in the job directory. Save reads the printer profile, the process profile and
 * each filament profile, keeps only allow-listed keys with short values, and serialises the result
 * with a schema version. I/O, access and JSON errors are swallowed, so writing diagnostics does
 * not replace the failure being reported. SlicingJobException pairs an error with the job id and
 * the diagnostic directory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brinelor.Desktop.Slicing;

internal static class SlicingDiagnosticSettings
{
    /// <summary>
    /// Allow-list of setting names copied into the diagnostic file. Keys not listed here are
    /// dropped, and matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
    {
        "layer_height", "initial_layer_print_height", "enable_support", "support_type", "brim_type", "brim_width",
        "sparse_infill_density", "nozzle_temperature", "nozzle_temperature_initial_layer", "bed_temperature",
        "hot_plate_temp", "hot_plate_temp_initial_layer", "textured_plate_temp", "textured_plate_temp_initial_layer",
        "wall_loops", "printable_height", "filament_type", "nozzle_diameter", "printable_area",
        "curr_bed_type", "printer_settings_id", "print_settings_id",
        "inner_wall_speed", "sparse_infill_speed", "internal_solid_infill_speed",
        "default_acceleration", "travel_acceleration", "machine_max_speed_x", "machine_max_speed_y",
        "machine_max_acceleration_x", "machine_max_acceleration_y", "machine_max_acceleration_extruding",
        "machine_max_acceleration_travel", "filament_max_volumetric_speed"
    };

    internal static void Save(string jobDirectory, OrcaProfileCompilation compilation, SliceRequest request)
    {
        try
        {
            // Filament entries are labelled by position, for example filament-0 and filament-1.
            var profilePaths = new[]
            {
                ("printer", compilation.PrinterPath),
                ("process", compilation.ProcessPath)
            }.Concat(compilation.FilamentPaths.Select((path, index) => ($"filament-{index}", path)));

            var inputs = new List<object>();
            foreach (var (role, path) in profilePaths)
            {
                // Profile files larger than 4 MiB are skipped and not read.
                if (new FileInfo(path).Length > 4 * 1024 * 1024) continue;

                using var document = JsonDocument.Parse(File.ReadAllText(path));
                // Values are cloned because the document is disposed at the end of each iteration.
                // Values whose raw JSON exceeds 1024 characters are left out.
                var settings = document.RootElement.EnumerateObject()
                    .Where(pair => Keys.Contains(pair.Name) && pair.Value.GetRawText().Length <= 1024)
                    .ToDictionary(pair => pair.Name, pair => pair.Value.Clone());
                inputs.Add(new { role, settings });
            }

            var objectSettings = request.ObjectInputs?.Select(input => new
            {
                input.ObjectId,
                input.ExtruderIndex,
                Values = input.Overrides?.Where(pair => Keys.Contains(pair.Key) && pair.Value.Length <= 256)
                    .ToDictionary(pair => pair.Key, pair => pair.Value)
            });
            var target = Path.Combine(jobDirectory, "safe-settings.json");
            // The content goes to a .tmp file first and then replaces the target in a single move,
            // instead of being written into the target in place.
            File.WriteAllText(target + ".tmp", JsonSerializer.Serialize(new { schemaVersion = 1, inputs, objectSettings }));
            File.Move(target + ".tmp", target, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Diagnostic settings must not overwrite the original failure.
        }
    }
}

/// <summary>
/// Exception that carries the job id and the diagnostic directory together with the underlying
/// error.
/// </summary>
public sealed class SlicingJobException(string message, string jobId, string diagnosticDirectory, Exception innerException)
    : Exception(message, innerException)
{
    public string JobId { get; } = jobId;
    public string DiagnosticDirectory { get; } = diagnosticDirectory;
}
