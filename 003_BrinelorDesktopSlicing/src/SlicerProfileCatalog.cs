/*
 * Builds the material and quality choice lists for a machine by scanning the preset files in its
 * directory. LoadCura lists definition files by name prefix and takes labels from file names
 * alone. The Orca loaders read each JSON preset in the filament and process subfolders, drop
 * hidden or printer-incompatible ones, expand combined filament slots recursively, and add
 * summaries, accent colours and process values. Every path goes through EnsureDirectory first, and
 * both lists are sorted by display name, then by id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Pairs the two sorted lists a loader returns: filament or material presets first, then quality or
/// process presets.
/// </summary>
public sealed record SlicerProfileOptions(
    IReadOnlyList<SlicerPresetOption> Materials,
    IReadOnlyList<SlicerPresetOption> Qualities);

public sealed class SlicerProfileCatalog
{
    /// <summary>
    /// Materials come from files named m_*.def.json and qualities from s_*.def.json, each labelled
    /// by CreateOption with that prefix dropped; file contents are never read here.
    /// </summary>
    public SlicerProfileOptions LoadCura(string machineDirectory)
    {
        string directory = EnsureDirectory(machineDirectory);
        return new SlicerProfileOptions(
            EnumerateFiles(directory, "m_*.def.json", "m_"),
            EnumerateFiles(directory, "s_*.def.json", "s_"));
    }

    /// <summary>
    /// With no printer given, the compatible_printers filter is off, so every non-hidden preset is
    /// listed.
    /// </summary>
    public SlicerProfileOptions LoadOrca(string machineDirectory) => LoadOrcaCore(machineDirectory, compatiblePrinter: null);

    public SlicerProfileOptions LoadOrca(string machineDirectory, string compatiblePrinter)
    {
        // A null, empty or whitespace printer throws ArgumentException instead of being treated as
        // no filter.
        ArgumentException.ThrowIfNullOrWhiteSpace(compatiblePrinter);
        return LoadOrcaCore(machineDirectory, compatiblePrinter);
    }

    public SlicerPresetOption? LoadLegacyQuality(string machineDirectory, string id, string printer)
    {
        const string tina4 = "NANJIN Plus V4 0.4 nozzle";
        // Only the three listed process ids for this one printer name qualify, compared
        // case-sensitively; any other pair returns null without touching the disk.
        bool hasLegacyPrint = string.Equals(printer, tina4, StringComparison.Ordinal) &&
            (string.Equals(id, "0.20mm Normal @TINA2PlusV4", StringComparison.Ordinal) ||
            string.Equals(id, "0.20mm Easy Peel Raft @TINA2PlusV4", StringComparison.Ordinal) ||
            string.Equals(id, "0.15mm 250 Speed @TINA2PlusV4", StringComparison.Ordinal));
        if (!hasLegacyPrint)
        {
            return null;
        }
        // slotReference: true skips the hidden-flag check, so a hidden legacy preset still loads
        // by id, but the compatibility check against printer still runs and can return null.
        return CreateOrcaOption(
            Path.Combine(EnsureDirectory(machineDirectory), "process", id + ".json"),
            OrcaPresetKind.Process, printer, slotReference: true);
    }

    private static SlicerProfileOptions LoadOrcaCore(string machineDirectory, string? compatiblePrinter)
    {
        string root = EnsureDirectory(machineDirectory);
        return new SlicerProfileOptions(
            EnumerateOrcaFiles(Path.Combine(root, "filament"), OrcaPresetKind.Filament, compatiblePrinter),
            EnumerateOrcaFiles(Path.Combine(root, "process"), OrcaPresetKind.Process, compatiblePrinter));
    }

    /// <summary>
    /// Presets that CreateOrcaOption rejects as hidden or incompatible come back as null and are
    /// filtered out before sorting; a malformed file throws and aborts the whole listing.
    /// </summary>
    private static IReadOnlyList<SlicerPresetOption> EnumerateOrcaFiles(
        string directory,
        OrcaPresetKind kind,
        string? compatiblePrinter) => Directory.EnumerateFiles(EnsureDirectory(directory), "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => CreateOrcaOption(path, kind, compatiblePrinter))
            .Where(option => option is not null)
            .Select(option => option!)
            .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(option => option.Id, StringComparer.Ordinal)
            .ToArray();

    private static IReadOnlyList<SlicerPresetOption> EnumerateFiles(
        string directory,
        string pattern,
        string displayPrefix)
    {
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException(directory);
        }

        return Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)
            .Select(path => CreateOption(path, displayPrefix))
            .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(option => option.Id, StringComparer.Ordinal)
            .ToArray();
    }

    private static SlicerPresetOption CreateOption(string path, string displayPrefix)
    {
        string fileName = Path.GetFileName(path);
        // The two-part .def.json suffix is stripped whole, which GetFileNameWithoutExtension would
        // not do; m_pla_basic.def.json gives m_pla_basic, while foo.json gives foo.
        string id = fileName.EndsWith(
            ".def.json",
            StringComparison.OrdinalIgnoreCase)
            ? fileName[..^".def.json".Length]
            : Path.GetFileNameWithoutExtension(fileName);
        // The prefix is removed case-insensitively and only when present; the Orca path passes an
        // empty prefix, so the id is kept intact.
        string displayCore = displayPrefix.Length > 0 &&
            id.StartsWith(displayPrefix, StringComparison.OrdinalIgnoreCase)
            ? id[displayPrefix.Length..]
            : id;
        // Words split on underscores and hyphens; words of three characters or fewer are
        // upper-cased and longer ones get a capital first letter, so pla_basic becomes PLA Basic.
        displayCore = string.Join(' ', displayCore
            .Split(['_', '-'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(word => word.Length > 3
                ? char.ToUpperInvariant(word[0]) + word[1..]
                : word.ToUpperInvariant()));
        // If splitting leaves nothing, as for an id made only of separators, the raw id becomes
        // the label; secondary text starts empty and the accent equals the default filament
        // accent.
        return new SlicerPresetOption(
            id,
            displayCore.Length == 0 ? id : displayCore,
            string.Empty,
            "#64748B");
    }

    private static SlicerPresetOption? CreateOrcaOption(
        string path,
        OrcaPresetKind kind,
        string? compatiblePrinter,
        bool slotReference = false)
    {
        // The name-derived option is built first and then refined with with-expressions, so every
        // field not set below keeps its file-name default.
        var fallback = CreateOption(path, string.Empty);
        string raw = File.ReadAllText(path);
        // Parsing is strict: trailing commas and comments are errors, and nesting deeper than 16
        // levels throws.
        using var document = JsonDocument.Parse(raw, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 16,
        });
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"Orca Profile 根节点必须是对象：{path}");
        }
        // Hidden presets are left out of listings, but slot and legacy lookups (slotReference)
        // still load them.
        if (!slotReference &&
            root.TryGetProperty("brinelor_hidden", out var hidden) &&
            hidden.ValueKind == JsonValueKind.True)
        {
            return null;
        }
        // When a printer is given, a preset without a matching compatible_printers entry returns
        // null.
        if (compatiblePrinter is not null && !IsCompatibleWithPrinter(root, compatiblePrinter))
        {
            return null;
        }
        if (kind == OrcaPresetKind.Filament &&
            root.TryGetProperty("brinelor_filament_slots", out var slots))
        {
            // A combined filament needs 2 to 8 slots and may not itself be a slot, so combined
            // presets cannot nest or refer to each other in a cycle.
            if (slotReference || slots.ValueKind != JsonValueKind.Array ||
                slots.GetArrayLength() is < 2 or > 8)
            {
                throw new InvalidDataException("组合耗材槽位无效或发生嵌套。");
            }
            var references = new List<SlicerPresetOption>();
            foreach (var slot in slots.EnumerateArray())
            {
                string fileId = slot.GetString() ?? string.Empty;
                // Each slot must be a bare file name with no directory part, drive colon or
                // separator, so a reference stays inside this filament folder; .json is appended
                // below.
                if (fileId.Length == 0 || fileId != Path.GetFileName(fileId) ||
                    fileId.IndexOfAny(['/', '\\', ':']) >= 0)
                {
                    throw new InvalidDataException("组合耗材引用路径无效。");
                }
                // Slots resolve recursively with slotReference set, and an incompatible slot
                // throws instead of being dropped, so a combined preset loads all of its slots or
                // fails.
                references.Add(CreateOrcaOption(
                    Path.Combine(Path.GetDirectoryName(path)!, fileId + ".json"),
                    kind,
                    compatiblePrinter,
                    slotReference: true)
                    ?? throw new InvalidDataException("组合耗材槽位与打印机不兼容。"));
            }
            fallback = fallback with { FilamentSlotProfiles = references };
        }
        // Only the two known kinds are refined. Filament accents follow filament_type, while every
        // process gets one fixed accent. JobConstraints are read only when
        // brinelor_job_constraints exists, from a JsonNode copy of the root, and are keyed to the
        // given printer or else to the first compatible_printers entry.
        return kind switch
        {
            OrcaPresetKind.Filament => fallback with
            {
                DisplayName = CreateOfficialFilamentDisplayName(fallback.DisplayName),
                SecondaryText = CreateFilamentSummary(root),
                AccentHex = ResolveFilamentAccent(ReadScalar(root, "filament_type")),
            },
            OrcaPresetKind.Process => fallback with
            {
                SecondaryText = CreateProcessSummary(root),
                LayerHeight = ReadScalar(root, "layer_height"),
                InfillDensity = ReadScalar(root, "sparse_infill_density"),
                AccentHex = "#2563EB",
                JobConstraints = root.TryGetProperty("brinelor_job_constraints", out _)
                    ? OrcaProcessJobConstraints.Read(
                        System.Text.Json.Nodes.JsonNode.Parse(root.GetRawText())!.AsObject(),
                        compatiblePrinter ?? root.GetProperty("compatible_printers")[0].GetString()!)
                    : null,
            },
            _ => fallback,
        };
    }

    private static string CreateOfficialFilamentDisplayName(string profileName)
    {
        int vendorSeparator = profileName.LastIndexOf(" @", StringComparison.Ordinal);
        string model = vendorSeparator <= 0 ? string.Empty : profileName[(vendorSeparator + 2)..].Trim();
        string material = vendorSeparator > 0
            ? profileName[..vendorSeparator].TrimEnd()
            : profileName;
        foreach (string prefix in new[] { "Generic ", "Official ", "WEEDO " })
        {
            if (material.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                material = material[prefix.Length..].TrimStart();
                break;
            }
        }
        string displayName = "Official " + material;
        return model.Equals("3DBenchy", StringComparison.OrdinalIgnoreCase)
            ? displayName + " (3DBenchy)"
            : displayName;
    }

    private static bool IsCompatibleWithPrinter(JsonElement root, string printerName)
    {
        // A missing, non-array or empty compatible_printers counts as incompatible; otherwise any
        // string entry equal to the name, case-sensitively, matches.
        if (!root.TryGetProperty("compatible_printers", out var printers) ||
            printers.ValueKind != JsonValueKind.Array || printers.GetArrayLength() == 0)
        {
            return false;
        }
        return printers.EnumerateArray().Any(item =>
            item.ValueKind == JsonValueKind.String &&
            string.Equals(item.GetString(), printerName, StringComparison.Ordinal));
    }

    /// <summary>
    /// Only non-empty pieces are joined, as in "PLA · Ø1.75 mm · 190–230 °C"; the single
    /// nozzle_temperature is used only when the low/high range is incomplete.
    /// </summary>
    private static string CreateFilamentSummary(JsonElement root)
    {
        string type = ReadScalar(root, "filament_type");
        string diameter = ReadScalar(root, "filament_diameter");
        string low = ReadScalar(root, "nozzle_temperature_range_low");
        string high = ReadScalar(root, "nozzle_temperature_range_high");
        string fixedTemperature = ReadScalar(root, "nozzle_temperature");
        var parts = new List<string>();
        if (type.Length > 0) parts.Add(type);
        if (diameter.Length > 0) parts.Add("Ø" + diameter + " mm");
        if (low.Length > 0 && high.Length > 0) parts.Add(low + "–" + high + " °C");
        else if (fixedTemperature.Length > 0) parts.Add(fixedTemperature + " °C");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Produces the layer height in mm followed by the infill value as stored, or an empty string
    /// when neither key is present.
    /// </summary>
    private static string CreateProcessSummary(JsonElement root)
    {
        string layer = ReadScalar(root, "layer_height");
        string infill = ReadScalar(root, "sparse_infill_density");
        var parts = new List<string>();
        if (layer.Length > 0) parts.Add(layer + " mm");
        if (infill.Length > 0) parts.Add(infill);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Preset values may be scalars or arrays, and a non-empty array contributes its first element.
    /// Strings return as they are, numbers as their raw JSON text, and anything else, including a
    /// missing key, as an empty string.
    /// </summary>
    private static string ReadScalar(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value)) return string.Empty;
        if (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0)
            value = value[0];
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Matching ignores case through ToUpperInvariant; an unknown or empty type falls back to the
    /// default accent that CreateOption also uses.
    /// </summary>
    private static string ResolveFilamentAccent(string type) => type.ToUpperInvariant() switch
    {
        "PLA" => "#2BAE9B",
        "PETG" => "#3B82F6",
        "ABS" or "ASA" => "#F59E0B",
        "TPU" => "#A855F7",
        "PA" or "PA-CF" => "#374151",
        _ => "#64748B",
    };

    /// <summary>
    /// Resolves to an absolute path, throws if it is blank or does not exist, and trims trailing
    /// separators before the base is passed to later Path.Combine calls.
    /// </summary>
    private static string EnsureDirectory(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        string full = Path.GetFullPath(directory);
        if (!Directory.Exists(full))
        {
            throw new DirectoryNotFoundException(full);
        }
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Chooses which subfolder is scanned and how CreateOrcaOption refines each preset.
    /// </summary>
    private enum OrcaPresetKind
    {
        Filament,
        Process,
    }
}
