/*
 * Builds sorted lists of EngineSettingDefinition records from slicer profile JSON files kept under
 * a machine directory, in two formats: Cura and Orca. For Cura, the quality profile's "inherits"
 * chain is applied parent-first and the material profile's own overrides go on top of it. Each key
 * is then dressed with metadata collected from fdmprinter/fdmextruder definition files, and
 * definition defaults fill in keys that no profile set. For Orca, one process, printer or filament
 * profile is read, internal bookkeeping keys are dropped, and each remaining key gets a label,
 * category, type, unit and range. These come from an optional presentation catalog or, failing
 * that, from key-name heuristics. LoadOrca and LoadOrcaPrinter then rewrite selected values
 * through filament process overrides and OrcaProcessJobConstraints.
 */
namespace Brinelor.Desktop.Slicing;

/// <summary>
/// Holds no instance state. Every lookup table below is static and is only read after
/// initialization, so the loaders' results depend only on their arguments and the files on disk.
/// </summary>
public sealed class EngineSettingCatalog
{
    /// <summary>
    /// Looked up in the machine directory root rather than in a category folder by
    /// LoadOrcaPresentation. When the file is absent, every Orca key falls back to the heuristics
    /// in CreateOrcaSetting.
    /// </summary>
    private const string OrcaPresentationFileName = "setting-presentation.zh-CN.json";
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes. A catalog of zero bytes or larger than this is rejected
    /// with InvalidDataException before it is parsed.
    /// </summary>
    private const int MaximumOrcaPresentationBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Choice labels forced onto internal_solid_infill_pattern whatever the catalog says.
    /// MergeRequiredOrcaChoiceLabels adds these four values and lets their labels win over catalog
    /// labels for the same value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>
        RequiredOrcaChoiceLabels = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal)
        {
            ["internal_solid_infill_pattern"] = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["monotonic"] = "单调填充",
                ["rectilinear"] = "直线填充",
                ["zigzag"] = "锯齿填充",
                ["line"] = "线条填充"
            }
        };
    /// <summary>
    /// Keys skipped when enumerating an Orca profile: identity, inheritance, compatibility and
    /// brinelor_* extension entries. They never become editable settings. Matching is ordinal, so
    /// "Type" would not be skipped.
    /// </summary>
    private static readonly HashSet<string> InternalOrcaKeys =
        new(StringComparer.Ordinal)
        {
            "type", "from", "name", "inherits", "version", "setting_id",
            "printer_settings_id", "print_settings_id", "filament_settings_id",
            "compatible_printers", "compatible_printers_condition",
            "compatible_prints", "compatible_prints_condition",
            "instantiation", "renamed_from", "brinelor_hidden",
            "brinelor_material_label",
            "brinelor_filament_slots",
            "brinelor_process_overrides",
            "brinelor_job_constraints"
        };
    /// <summary>
    /// Extra keys treated as boolean when their value is the string "0" or "1", on top of the
    /// prefix and suffix rules in IsBooleanLikeOrcaKey.
    /// </summary>
    private static readonly HashSet<string> OrcaBooleanKeys =
        new(StringComparer.Ordinal)
        {
            "adaptive_layer_height", "bridge_no_support",
            "infill_combination", "interface_shells",
            "reduce_crossing_wall", "reduce_infill_retraction",
            "slowdown_for_curled_perimeters", "spiral_mode",
            "support_interface_loop_pattern",
            "support_on_build_plate_only", "tree_support_with_infill",
            "wipe_tower_no_sparse_layers"
        };
    /// <summary>
    /// Precedence comes from the order of writes into one dictionary. The quality chain is written
    /// first, ancestors before descendants, and the material file's overrides come last. Example:
    /// if quality sets infill_sparse_density to 20 and the material sets 15, the result holds 15.
    /// Both names get ".def.json" appended when missing and must be bare file names inside
    /// machineDirectory. Otherwise SafeChildFile throws before any file is parsed.
    /// </summary>
    public IReadOnlyList<EngineSettingDefinition> LoadCura(
        string machineDirectory,
        string materialProfile,
        string qualityProfile)
    {
        var materialPath = SafeChildFile(
            machineDirectory,
            EnsureDefinitionExtension(materialProfile));
        var qualityPath = SafeChildFile(
            machineDirectory,
            EnsureDefinitionExtension(qualityProfile));

        // Keyed by native setting key with ordinal comparison. Any later ResolveCuraFile write for
        // the same key replaces the earlier definition.
        var settings = new Dictionary<string, EngineSettingDefinition>(
            StringComparer.Ordinal);
        // Each call gets its own visited set, so the cycle check only covers files reached within
        // that one chain.
        ResolveCuraFile(
            qualityPath,
            machineDirectory,
            settings,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            followInheritance: true);
        // With followInheritance false, only this file's own overrides are applied; any parents it
        // names are ignored.
        ResolveCuraFile(
            materialPath,
            machineDirectory,
            settings,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            followInheritance: false);

        // Metadata is keyed by setting name. Keys with no metadata entry keep their raw value and
        // get no label, unit or range.
        var metadata = LoadCuraMetadata(machineDirectory);
        // This query is deferred and only runs when ToArray below enumerates it.
        var resolved = settings.Values
            .Select(setting =>
                metadata.TryGetValue(setting.NativeKey, out var setting_metadata)
                    ? ApplyMetadata(setting, setting_metadata)
                    : setting);
        // Adds every definition key that has a scalar default_value but that neither profile set,
        // so the list covers such definitions too. Example: a definition with default_value 0.4
        // that no profile overrides appears with Value "0.4" and its definition file as Source.
        // Definitions without a scalar default are left out.
        var unresolvedDefaults = metadata
            .Where(item =>
                !settings.ContainsKey(item.Key) &&
                item.Value.DefaultValue != null)
            .Select(item => ApplyMetadata(
                new EngineSettingDefinition(
                    item.Key,
                    item.Value.DefaultValue!,
                    Category: EngineSettingCategoryClassifier.Classify(
                        item.Key),
                    Source: item.Value.Source),
                item.Value));

        // Sorts ordinally by category, then by key. ToArray materializes both deferred queries
        // exactly once.
        return resolved
            .Concat(unresolvedDefaults)
            .OrderBy(setting => setting.Category, StringComparer.Ordinal)
            .ThenBy(setting => setting.NativeKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Runs in three stages. First the process profile is loaded, with defaults chosen for the
    /// printer. Next, up to four raft/support keys are replaced from the filament's
    /// brinelor_process_overrides. Finally, for one exact printer profile name only, speed and
    /// acceleration values are re-derived through OrcaProcessJobConstraints. Any other
    /// printerProfile returns right after the second stage.
    /// </summary>
    public IReadOnlyList<EngineSettingDefinition> LoadOrca(
        string machineDirectory,
        string processProfile,
        string filamentProfile,
        string printerProfile,
        IReadOnlyDictionary<string, string>? processOverrides = null)
    {
        // The per-printer defaults fill in process keys that the file lacks. Keys present in the
        // file keep their file values.
        var loadedProcess = LoadOrcaProfile(
            machineDirectory,
            "process",
            processProfile,
            OrcaSettingDomain.Process,
            OrcaProcessSettingDefaults.GetForPrinter(printerProfile));
        // Material-specific raft and support-gap overrides are applied only when the loaded
        // process contains raft_contact_distance. Of the four keys below, only those that also
        // appear in the filament's brinelor_process_overrides object are replaced; the rest keep
        // their process values.
        if (loadedProcess.Any(setting =>
                setting.NativeKey == "raft_contact_distance"))
        {
            // ".json" is added when missing. The name must be a bare file name inside the machine
            // directory's "filament" folder, or SafeChildFile throws.
            var filamentKey = filamentProfile.EndsWith(
                ".json",
                StringComparison.OrdinalIgnoreCase)
                ? filamentProfile
                : filamentProfile + ".json";
            var materialPath = SafeChildFile(
                Path.Combine(Path.GetFullPath(machineDirectory), "filament"),
                filamentKey);
            // The filament file is read and parsed again on every call; nothing is cached.
            var materialDocument = System.Text.Json.Nodes.JsonNode
                .Parse(File.ReadAllText(materialPath))!
                .AsObject();
            // Without an object under brinelor_process_overrides, loadedProcess is left exactly as
            // loaded.
            if (materialDocument["brinelor_process_overrides"]
                    is System.Text.Json.Nodes.JsonObject materialOverrides)
            {
                // JsonNode.ToString returns a string node's text without quotes and a number's
                // text as written. So {"raft_contact_distance": 0.15} yields Value "0.15". A key
                // that is missing or JSON null keeps the process value, because the
                // null-conditional yields null there.
                loadedProcess = loadedProcess.Select(setting =>
                    setting.NativeKey is
                        "raft_contact_distance" or
                        "support_top_z_distance" or
                        "raft_contact_flow_height" or
                        "raft_model_second_layer_overlap" ?
                        materialOverrides[setting.NativeKey]?.ToString() is { }
                            overridden ?
                            setting with { Value = overridden } :
                            setting :
                        setting).ToArray();
            }
        }
        // Ordinal, case-sensitive comparison against one fixed profile name. Only that printer
        // reaches the constraint stage below.
        if (printerProfile != "NANJIN Plus V4 0.4 nozzle")
            return loadedProcess;

        // Path.GetFileName drops any directory part of processProfile before ".json" is appended.
        var resolvedProcess = Path.GetFileName(processProfile);
        if (!resolvedProcess.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            resolvedProcess += ".json";
        var processPath = Path.Combine(
            machineDirectory,
            "process",
            resolvedProcess);
        // A mutable JsonNode copy of the process file. The loaded list came from a read-only
        // JsonDocument, while the calls below edit this object in place and the speeds are read
        // back from it at the end.
        var processConfiguration = System.Text.Json.Nodes.JsonNode
            .Parse(File.ReadAllText(processPath))!
            .AsObject();
        // Constraints are read for this printer and narrowed to the chosen filament and process
        // overrides. No per-object overrides are passed here.
        var appliedConstraints = OrcaProcessJobConstraints
            .Read(processConfiguration, printerProfile)
            .ForSelection(
                filamentProfile,
                processOverrides,
                objectOverrides: null)
            ;
        // Writes filament-dependent defaults into processConfiguration in place before the
        // constraints are applied to it.
        OrcaProcessJobConstraints.ApplyFilamentDefaults(
            processConfiguration,
            filamentProfile);
        // Printer-side input for the constraints. It starts with emit_machine_limits_to_gcode set
        // to "0" and gains one entry per PrinterKeys item.
        var printerResolutionOverrides = new System.Text.Json.Nodes.JsonObject
        {
            ["emit_machine_limits_to_gcode"] = "0"
        };
        foreach (var key in OrcaProcessJobConstraints.PrinterKeys)
        {
            // Each resolved value becomes a one-element array holding its text, formatted as "G"
            // in the invariant culture so the decimal separator is always a dot. For example, 0.5
            // becomes ["0.5"] and 500 becomes ["500"].
            printerResolutionOverrides[key] =
                new System.Text.Json.Nodes.JsonArray(
                    appliedConstraints
                        .ResolveValue(key)
                        .ToString("G", System.Globalization.CultureInfo.InvariantCulture));
        }
        // Modifies processConfiguration in place. Only that object is read afterwards.
        appliedConstraints.ApplyProcessAndStart(
            printerResolutionOverrides,
            processConfiguration);
        // Only keys ending in "_speed" or "_acceleration", plus max_print_speed, are refreshed
        // from the modified configuration. Every other value, including the raft overrides above,
        // stays as loaded. A matched key absent from the configuration, such as one supplied only
        // by defaults, also keeps its loaded value.
        return loadedProcess.Select(setting =>
                setting.NativeKey.EndsWith("_speed", StringComparison.Ordinal) ||
                setting.NativeKey.EndsWith("_acceleration", StringComparison.Ordinal) ||
                setting.NativeKey == "max_print_speed"
                    ? processConfiguration[setting.NativeKey]?.ToString() is { } value
                        ? setting with { Value = value }
                        : setting
                    : setting)
            .ToArray();
    }

    /// <summary>
    /// Without a processProfile this returns the printer profile as loaded. With one, the process
    /// file's job constraints may rewrite the printer values whose keys are in
    /// OrcaProcessJobConstraints.PrinterKeys, and all other printer settings pass through
    /// unchanged.
    /// </summary>
    public IReadOnlyList<EngineSettingDefinition> LoadOrcaPrinter(
        string machineDirectory,
        string printerProfile,
        string? processProfile = null,
        string? filamentProfile = null,
        IReadOnlyDictionary<string, string>? processOverrides = null,
        IEnumerable<IReadOnlyDictionary<string, string>>? objectOverrides = null)
    {
        var printer = LoadOrcaProfile(
            machineDirectory,
            "printer",
            printerProfile,
            OrcaSettingDomain.Printer);
        if (processProfile is null)
            return printer;
        // The process name must be a bare file name inside the "process" folder; ".json" is added
        // when missing.
        var processPath = SafeChildFile(
            Path.Combine(Path.GetFullPath(machineDirectory), "process"),
            processProfile.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? processProfile
                : processProfile + ".json");
        var process = System.Text.Json.Nodes.JsonNode
            .Parse(File.ReadAllText(processPath))!
            .AsObject();
        // The null-conditional lets Read return null. In that case no constraints apply and the
        // loaded printer list is returned below.
        var constraints = OrcaProcessJobConstraints
            .Read(process, printerProfile)?.ForSelection(
                filamentProfile,
                processOverrides,
                objectOverrides);
        if (constraints is null)
            return printer;
        // Seeds the constraint input with emit_machine_limits_to_gcode "0" plus the current values
        // of the constrained printer keys.
        var printerSettings = new System.Text.Json.Nodes.JsonObject
        {
            ["emit_machine_limits_to_gcode"] = "0"
        };
        // Each Value string is parsed back into JSON. A value such as "500" becomes a JSON number
        // node here.
        foreach (var setting in printer.Where(item =>
                     OrcaProcessJobConstraints.PrinterKeys.Contains(item.NativeKey)))
            printerSettings[setting.NativeKey] =
                System.Text.Json.Nodes.JsonNode.Parse(setting.Value)!;
        // Returns a key-to-text map. Keys present in it replace the matching printer values, and
        // keys absent from it leave the printer value untouched.
        var effective = constraints.ApplyTo(printerSettings, null);
        return printer.Select(item =>
                effective.TryGetValue(
                        item.NativeKey,
                        out var value)
                    ? item with { Value = value }
                    : item)
            .ToArray();
    }

    /// <summary>
    /// Reads a filament profile alone, with no defaults and no overrides applied.
    /// </summary>
    public IReadOnlyList<EngineSettingDefinition> LoadOrcaFilament(
        string machineDirectory,
        string filamentProfile)
        => LoadOrcaProfile(
            machineDirectory,
            "filament",
            filamentProfile,
            OrcaSettingDomain.Filament);

    /// <summary>
    /// Shared Orca loader. It checks the category folder, parses the profile strictly and keeps the
    /// non-internal keys in file order. The process domain alone is then topped up with defaults
    /// for missing keys, and the result is sorted by category rank and then by key. Syntax errors,
    /// a non-object root or a bad catalog surface as exceptions rather than partial results.
    /// </summary>
    private static IReadOnlyList<EngineSettingDefinition> LoadOrcaProfile(
        string machineDirectory,
        string categoryDirectory,
        string profileName,
        OrcaSettingDomain domain,
        IReadOnlyDictionary<string, string>? processDefaults = null)
    {
        var root = Path.GetFullPath(machineDirectory);
        var categoryPath = Path.GetFullPath(Path.Combine(root, categoryDirectory));
        // The category path must start with the root plus a separator (case-insensitive) and must
        // exist. Example: root C:\m with "process" gives C:\m\process, which passes. A category
        // resolving to a path outside the root throws DirectoryNotFoundException.
        if (!categoryPath.StartsWith(
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                    Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(categoryPath))
        {
            throw new DirectoryNotFoundException(categoryPath);
        }

        var fileName = profileName.EndsWith(
            ".json",
            StringComparison.OrdinalIgnoreCase)
            ? profileName
            : profileName + ".json";
        var path = SafeChildFile(categoryPath, fileName);
        // Strict parsing: no comments, no trailing commas, and at most 64 levels of nesting. Any
        // violation throws a JsonException.
        using var document = System.Text.Json.JsonDocument.Parse(
            File.ReadAllText(path),
            new System.Text.Json.JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = System.Text.Json.JsonCommentHandling.Disallow,
                MaxDepth = 64
            });
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new InvalidDataException("Orca Profile 根节点必须是对象：" + path);

        // The catalog is re-read and re-validated on every profile load.
        var presentation = LoadOrcaPresentation(root, domain);
        var result = document.RootElement
            .EnumerateObject()
            .Where(property =>
                !InternalOrcaKeys.Contains(property.Name))
            .Select(property => CreateOrcaSetting(
                property,
                path,
                domain,
                presentation))
            .ToList();
        if (domain == OrcaSettingDomain.Process)
        {
            // Keys already in the file are collected first, so file values always win over
            // defaults.
            var existing = result.Select(setting => setting.NativeKey)
                .ToHashSet(StringComparer.Ordinal);
            // A null processDefaults falls back to OrcaProcessSettingDefaults.All; LoadOrca passes
            // the per-printer set instead.
            foreach (var item in (processDefaults
                         ?? OrcaProcessSettingDefaults.All)
                     .Where(item => !existing.Contains(item.Key)))
                result.Add(CreateOrcaDefaultSetting(
                    item.Key,
                    item.Value,
                    domain,
                    presentation));
        }
        // Category ids not known to OrcaCategoryRank sort after the known ones in their domain.
        // Ties are broken by ordinal key order.
        return result
            .OrderBy(setting => OrcaCategoryRank(setting.CategoryId, domain))
            .ThenBy(setting => setting.NativeKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Turns a key/value default into a one-property JSON object so it follows the same
    /// CreateOrcaSetting path as file values. Both parts are serialized as JSON strings. Example:
    /// ("wall_loops", "3") becomes {"wall_loops":"3"}, so without a catalog type the inferred type
    /// is "number-string", not "number".
    /// </summary>
    private static EngineSettingDefinition CreateOrcaDefaultSetting(
        string key,
        string value,
        OrcaSettingDomain domain,
        IReadOnlyDictionary<string, OrcaSettingPresentation> presentation)
    {
        using var singleDocument = System.Text.Json.JsonDocument.Parse(
            $"{{{System.Text.Json.JsonSerializer.Serialize(key)}:{System.Text.Json.JsonSerializer.Serialize(value)}}}");
        // Single() holds because the text built above always contains exactly one property.
        var property = singleDocument.RootElement.EnumerateObject().Single();
        // The fixed label stands in for a file path. It contains no separator, so Path.GetFileName
        // returns it unchanged and it becomes the Source.
        return CreateOrcaSetting(
            property,
            "OrcaSlicer-2.4.2-defaults",
            domain,
            presentation);
    }

    /// <summary>
    /// Every attribute is resolved with the same precedence. The raft geometry contract comes first
    /// (process domain only), then the presentation catalog entry, then heuristics from the key
    /// name and value. Keys missing from the catalog therefore still get a category, type, unit,
    /// label and description.
    /// </summary>
    private static EngineSettingDefinition CreateOrcaSetting(
        System.Text.Json.JsonProperty property,
        string path,
        OrcaSettingDomain domain,
        IReadOnlyDictionary<string, OrcaSettingPresentation> presentation)
    {
        // presented stays null for keys the catalog lacks. Every ?. below then falls through to
        // the heuristic branch.
        presentation.TryGetValue(
            property.Name,
            out var presented);
        RequiredOrcaChoiceLabels.TryGetValue(
            property.Name,
            out var requiredChoiceLabels);
        var choiceLabels = MergeRequiredOrcaChoiceLabels(
            presented?.ChoiceLabels,
            requiredChoiceLabels);
        // The value is unwrapped first and normalized second. For example, ["zig-zag"] becomes
        // "zig-zag" and then "zigzag".
        var rawValue = NormalizeOrcaChoiceValue(
            property.Name,
            ExtractOrcaEditorValue(
                property.Value,
                presented?.ValueType));
        // Display category name. Only the Printer and Filament domains use their own classifiers;
        // every other domain uses EngineSettingCategoryClassifier.
        var category = presented?.Category ?? domain switch
        {
            OrcaSettingDomain.Printer =>
                ClassifyOrcaPrinter(property.Name),
            OrcaSettingDomain.Filament =>
                ClassifyOrcaFilament(property.Name),
            _ => EngineSettingCategoryClassifier.Classify(property.Name)
        };
        // Fallback ids are fixed per domain, and all of them are ones that OrcaCategoryRank ranks
        // explicitly.
        var categoryId = presented?.CategoryId ?? domain switch
        {
            OrcaSettingDomain.Printer => "printer.basic-information",
            OrcaSettingDomain.Filament => "filament.basic",
            _ => "process.other"
        };
        var raftGeometry = domain == OrcaSettingDomain.Process
            ? OrcaRaftGeometryContract.NumericContract(property.Name)
            : null;
        // Type precedence: raft contract, then catalog valueType, then "enum" when choice labels
        // exist, then inference. The Count check is needed because a catalog entry without choices
        // yields an empty, non-null dictionary.
        var valueType = raftGeometry?.Type ?? presented?.ValueType ??
            (choiceLabels is { Count: > 0 }
                ? "enum"
                : InferOrcaValueType(property.Name, property.Value, rawValue));
        // The catalog unit, or an inferred one, is passed through
        // EngineSettingDisplayUnits.CompleteOrca, which has the final say on the displayed unit.
        var unit = EngineSettingDisplayUnits.CompleteOrca(
            property.Name,
            presented?.Unit ?? InferOrcaUnit(property.Name, rawValue));
        var label = presented?.Label ?? HumanizeKey(property.Name);
        // A blank catalog description falls back to the generated English text.
        var description = !string.IsNullOrWhiteSpace(presented?.Description)
            ? presented!.Description
            : BuildOrcaDescription(
                property.Name,
                label,
                categoryId,
                valueType,
                unit);
        // AllowedValues is empty rather than null when a catalog entry had no choices. Only
        // process settings are marked per-mesh or eligible for the simplified view.
        return new EngineSettingDefinition(
            property.Name,
            rawValue,
            category,
            Path.GetFileName(path),
            Unit: unit,
            Label: label,
            Description: description,
            MinimumValue: raftGeometry?.Min ?? presented?.MinimumValue,
            MaximumValue: raftGeometry?.Max ?? presented?.MaximumValue,
            AllowedValues: choiceLabels is null
                ? null
                : [.. choiceLabels.Keys],
            ValueType: valueType,
            SettablePerMesh: domain == OrcaSettingDomain.Process,
            ShowInSimplified: domain == OrcaSettingDomain.Process &&
                IsSimplifiedOrcaKey(property.Name),
            Domain: domain,
            AllowedValueLabels: choiceLabels,
            CategoryId: categoryId)
        { DisplayCatalog = "orca" };
    }

    /// <summary>
    /// Only internal_solid_infill_pattern is touched. Two alternate spellings are matched
    /// case-insensitively, so "Monoton" becomes "monotonic". Every other value is returned with its
    /// original case.
    /// </summary>
    private static string NormalizeOrcaChoiceValue(string key, string value)
    {
        if (key == "internal_solid_infill_pattern")
        {
            if (string.Equals(value, "monoton", StringComparison.OrdinalIgnoreCase))
                return "monotonic";
            if (string.Equals(value, "zig-zag", StringComparison.OrdinalIgnoreCase))
                return "zigzag";
        }
        return value;
    }

    /// <summary>
    /// With no required labels, the catalog labels are returned as they are, possibly null.
    /// Otherwise the result holds catalog entries except any "zig-zag" value (case-insensitive),
    /// and the required entries then overwrite matching values. Example: catalog {monotonic,
    /// zig-zag, gyroid} becomes monotonic with the required label, gyroid, rectilinear, zigzag and
    /// line.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? MergeRequiredOrcaChoiceLabels(
        IReadOnlyDictionary<string, string>? presentedChoiceLabels,
        IReadOnlyDictionary<string, string>? requiredChoiceLabels)
    {
        if (requiredChoiceLabels is not { Count: > 0 })
            return presentedChoiceLabels;

        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        if (presentedChoiceLabels is not null)
            foreach (var (value, label) in presentedChoiceLabels)
            {
                if (!string.Equals(value, "zig-zag", StringComparison.OrdinalIgnoreCase))
                    merged[value] = label;
            }
        foreach (var (value, label) in requiredChoiceLabels)
            merged[value] = label;
        return merged;
    }

    private static string ExtractOrcaEditorValue(
        System.Text.Json.JsonElement value,
        string? presentedValueType)
    {
        // Orca's config UI edits a one-element overloaded field as one value,
        // while the full config still serializes the field as an array.
        if (value.ValueKind == System.Text.Json.JsonValueKind.Array &&
            !string.Equals(
                presentedValueType,
                "array",
                StringComparison.OrdinalIgnoreCase) &&
            value.GetArrayLength() == 1)
        {
            // A one-element array is unwrapped unless the catalog marks the key as "array".
            // ["0.4"] gives 0.4 without quotes, and [0.4] gives its raw text 0.4.
            var item = value[0];
            return item.ValueKind == System.Text.Json.JsonValueKind.String
                ? item.GetString() ?? string.Empty
                : item.GetRawText();
        }
        // String values come back without quotes. Anything else, including arrays of two or more
        // items, comes back as raw JSON text, such as ["0.4","0.6"].
        return value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : value.GetRawText();
    }

    /// <summary>
    /// A missing catalog gives an empty map, so every key uses heuristics. A present catalog must
    /// be fully valid for the requested domain's section: one bad entry throws InvalidDataException
    /// and nothing from the catalog is used.
    /// </summary>
    private static IReadOnlyDictionary<string, OrcaSettingPresentation>
        LoadOrcaPresentation(
            string root,
            OrcaSettingDomain domain)
    {
        var path = Path.GetFullPath(Path.Combine(
            root,
            OrcaPresentationFileName));
        if (!File.Exists(path))
            return new Dictionary<string, OrcaSettingPresentation>(StringComparer.Ordinal);
        var file = new FileInfo(path);
        // Size is checked on disk before the text is read. An empty file counts as invalid, unlike
        // an absent one.
        if (file.Length is <= 0 or > MaximumOrcaPresentationBytes)
            throw new InvalidDataException("Orca 中文参数目录大小无效：" + path);
        using var document = System.Text.Json.JsonDocument.Parse(
            File.ReadAllText(path),
            new System.Text.Json.JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = System.Text.Json.JsonCommentHandling.Disallow,
                MaxDepth = 8
            });
        // Only the three known domains map to a section name; any other enum value throws
        // ArgumentOutOfRangeException.
        var categoryName = domain switch
        {
            OrcaSettingDomain.Process => "process",
            OrcaSettingDomain.Printer => "printer",
            OrcaSettingDomain.Filament => "filament",
            _ => throw new ArgumentOutOfRangeException(nameof(domain), domain, null)
        };
        if (!document.RootElement.TryGetProperty(
                categoryName, out var category) ||
            category.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new InvalidDataException("Orca 中文参数目录缺少 " + categoryName + " 域：" + path);
        var result = new Dictionary<string, OrcaSettingPresentation>(
            StringComparer.Ordinal);
        // Each entry must be an object whose label, category and categoryId are all non-blank
        // strings.
        foreach (var property in category.EnumerateObject())
        {
            if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !property.Value.TryGetProperty("label", out var label) ||
                !property.Value.TryGetProperty("category", out var categoryLabel) ||
                !property.Value.TryGetProperty("categoryId", out var categoryIdentifier) ||
                label.ValueKind != System.Text.Json.JsonValueKind.String ||
                categoryLabel.ValueKind != System.Text.Json.JsonValueKind.String ||
                categoryIdentifier.ValueKind != System.Text.Json.JsonValueKind.String ||
                string.IsNullOrWhiteSpace(label.GetString()) ||
                string.IsNullOrWhiteSpace(categoryLabel.GetString()) ||
                string.IsNullOrWhiteSpace(categoryIdentifier.GetString()))
                throw new InvalidDataException("Orca 中文参数目录条目无效：" + property.Name);
            var choiceLabels = ReadPresentationChoices(
                property.Value,
                property.Name);
            // Assignment rather than Add, so a repeated key in the catalog keeps its last entry.
            result[property.Name] = new OrcaSettingPresentation(
                label.GetString()!,
                categoryLabel.GetString()!,
                categoryIdentifier.GetString()!,
                ReadOptionalPresentationString(
                    property.Value,
                    "valueType",
                    property.Name),
                ReadOptionalPresentationString(
                    property.Value,
                    "unit",
                    property.Name),
                ReadOptionalPresentationString(
                    property.Value,
                    "description",
                    property.Name),
                ReadOptionalPresentationString(
                    property.Value,
                    "minimumValue",
                    property.Name),
                ReadOptionalPresentationString(
                    property.Value,
                    "maximumValue",
                    property.Name),
                choiceLabels);
        }
        return result;
    }

    /// <summary>
    /// An absent property gives null. A present one must be a non-blank JSON string, so a numeric
    /// minimumValue such as 0 throws and has to be written as "0".
    /// </summary>
    private static string? ReadOptionalPresentationString(
        System.Text.Json.JsonElement setting,
        string propertyName,
        string nativeKey)
    {
        if (!setting.TryGetProperty(propertyName, out var value))
            return null;
        if (value.ValueKind != System.Text.Json.JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidDataException(
                $"Orca 中文参数目录 {nativeKey}.{propertyName} 必须是非空字符串。");
        return value.GetString();
    }

    /// <summary>
    /// Returns an empty dictionary, not null, when "choices" is absent. Choice names map to
    /// non-blank string labels. A repeated choice name makes Dictionary.Add throw
    /// ArgumentException.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ReadPresentationChoices(
        System.Text.Json.JsonElement setting,
        string nativeKey)
    {
        if (!setting.TryGetProperty("choices", out var choices))
            return new Dictionary<string, string>(StringComparer.Ordinal);
        if (choices.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new InvalidDataException(
                $"Orca 中文参数目录 {nativeKey}.choices 必须是对象。");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var choice in choices.EnumerateObject())
        {
            if (choice.Value.ValueKind != System.Text.Json.JsonValueKind.String ||
                string.IsNullOrWhiteSpace(choice.Value.GetString()))
                throw new InvalidDataException(
                    $"Orca 中文参数目录 {nativeKey}.choices.{choice.Name} 无效。");
            values.Add(choice.Name, choice.Value.GetString()!);
        }
        return values;
    }

    /// <summary>
    /// Returns a fixed display name for each of the three domains and an empty string for any other
    /// value.
    /// </summary>
    private static string GetOrcaDomainDisplayName(OrcaSettingDomain domain)
        => domain switch
        {
            OrcaSettingDomain.Process => "工艺",
            OrcaSettingDomain.Printer => "打印机",
            OrcaSettingDomain.Filament => "耗材",
            _ => string.Empty
        };

    /// <summary>
    /// Case-insensitive substring rules; the first match wins, so order matters. Example:
    /// tool_change_gcode hits the G-code rule before the "tool" rule, and wipe_speed hits the
    /// extruder rule before the speed rule. Keys matching no rule fall into the last, basic group.
    /// </summary>
    private static string ClassifyOrcaPrinter(string key)
    {
        if (key.Contains("gcode", StringComparison.OrdinalIgnoreCase))
            return "打印机G-code";
        if (key.Contains("retract", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("extruder", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("nozzle", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("wipe", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("z_hop", StringComparison.OrdinalIgnoreCase))
            return "挤出机";
        if (key.Contains("speed", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("acceleration", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("jerk", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("junction", StringComparison.OrdinalIgnoreCase))
            return "运动能力";
        if (key.Contains("multi", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("tool", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("purge", StringComparison.OrdinalIgnoreCase))
            return "多材料";
        return "基本信息";
    }

    /// <summary>
    /// The first match wins. nozzle_temperature lands in the temperature group through "temp",
    /// overhang_fan_speed in the cooling group, and filament_retraction_length in the override
    /// group. Unmatched keys go to the general material group.
    /// </summary>
    private static string ClassifyOrcaFilament(string key)
    {
        if (key.Contains("temp", StringComparison.OrdinalIgnoreCase))
            return "材料温度";
        if (key.Contains("cool", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("fan", StringComparison.OrdinalIgnoreCase))
            return "冷却";
        if (key.Contains("retract", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("wipe", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("override", StringComparison.OrdinalIgnoreCase))
            return "参数覆盖";
        if (key.Contains("volumetric", StringComparison.OrdinalIgnoreCase))
            return "最大体积流量";
        if (key.Contains("multi", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("flush", StringComparison.OrdinalIgnoreCase))
            return "多材料";
        return "材料设置";
    }

    /// <summary>
    /// Checks run in order. Example results: any key containing "gcode" gives "gcode"; layer_height
    /// 0.2 gives "number"; "15%" gives "percent"; "1" under enable_support gives "bool-int"; "3"
    /// under wall_loops gives "number-string". The original element is inspected, so a one-element
    /// array still gives "array" even though its value was unwrapped.
    /// </summary>
    private static string InferOrcaValueType(
        string key,
        System.Text.Json.JsonElement element,
        string value)
    {
        if (key.Contains("gcode", StringComparison.OrdinalIgnoreCase))
            return "gcode";
        if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
            return "array";
        if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
            return "object";
        if (element.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            return "bool";
        if (element.ValueKind == System.Text.Json.JsonValueKind.Number)
            return "number";
        if (value.EndsWith('%'))
            return "percent";
        if ((value == "0" || value == "1") && IsBooleanLikeOrcaKey(key))
            return "bool-int";
        return double.TryParse(
            value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out _)
            ? "number-string"
            : "string";
    }

    /// <summary>
    /// The first matching rule wins. Examples: any value ending in % gives "%"; nozzle_temperature
    /// gives °C; fan_max_speed gives "%" before the generic speed rule; outer_wall_speed gives
    /// mm/s; initial_layer_print_height gives mm; wall_loops gives the loop unit. Keys matching
    /// nothing get an empty unit.
    /// </summary>
    private static string InferOrcaUnit(string key, string value)
    {
        if (value.EndsWith('%'))
            return "%";
        if (key.Contains("temperature", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_temp", StringComparison.OrdinalIgnoreCase))
            return "°C";
        if (key.Contains("fan", StringComparison.OrdinalIgnoreCase) &&
            key.Contains("speed", StringComparison.OrdinalIgnoreCase))
            return "%";
        if (key.Contains("volumetric", StringComparison.OrdinalIgnoreCase) &&
            (key.Contains("speed", StringComparison.OrdinalIgnoreCase) ||
             key.Contains("flow", StringComparison.OrdinalIgnoreCase)))
            return "mm³/s";
        if (key.Contains("acceleration", StringComparison.OrdinalIgnoreCase))
            return "mm/s²";
        if (key.Contains("speed", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("jerk", StringComparison.OrdinalIgnoreCase))
            return "mm/s";
        if (key.Contains("frequency", StringComparison.OrdinalIgnoreCase))
            return "Hz";
        if (key.EndsWith("_time", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("duration", StringComparison.OrdinalIgnoreCase))
            return "s";
        // These area-named keys get no unit. They are listed before the generic "area" rule so
        // they do not receive mm².
        if (key is "printable_area" or "bed_exclude_area" or
            "extruder_printable_area" or "parallel_printheads_bed_exclude_areas")
            return string.Empty;
        if (key.Contains("area", StringComparison.OrdinalIgnoreCase))
            return "mm²";
        if (key.Contains("angle", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("direction", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("rotation", StringComparison.OrdinalIgnoreCase))
            return "°";
        if (key.Contains("height", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("width", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("diameter", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("distance", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("spacing", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("radius", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("compensation", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("thickness", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("gap", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("length", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("offset", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("clearance", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("resolution", StringComparison.OrdinalIgnoreCase))
            return "mm";
        // Reached only by keys not caught above. top_shell_layers gets the layer unit here, while
        // initial_layer_print_height was already given mm.
        if (key.Contains("layer", StringComparison.OrdinalIgnoreCase) &&
            (key.EndsWith("layers", StringComparison.OrdinalIgnoreCase) ||
             key.EndsWith("layer_count", StringComparison.OrdinalIgnoreCase)))
            return "层";
        if (key.Contains("loop", StringComparison.OrdinalIgnoreCase))
            return "圈";
        if (key.EndsWith("_count", StringComparison.OrdinalIgnoreCase))
            return "个";
        if (key.EndsWith("_filament", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("filament_id", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("extruder_id", StringComparison.OrdinalIgnoreCase))
            return "号";
        if (key.Contains("density", StringComparison.OrdinalIgnoreCase))
            return "%";
        if (key.Contains("flow", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_ratio", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_factor", StringComparison.OrdinalIgnoreCase))
            return "×";
        return string.Empty;
    }

    /// <summary>
    /// Consulted only by InferOrcaValueType, and only when the value is exactly "0" or "1". Prefix
    /// and suffix checks are case-insensitive; the explicit set is ordinal.
    /// </summary>
    private static bool IsBooleanLikeOrcaKey(string key)
        => OrcaBooleanKeys.Contains(key) ||
            key.StartsWith("enable_", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("detect_", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("avoid_", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("reduce_", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("use_", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("has_", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_enable", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_enabled", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_only", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Chooses an English template by the first match. Boolean types are checked first, then key
    /// substrings in a fixed order, then the category id. Example: outer_wall_speed without a
    /// catalog entry has the label "Outer Wall Speed" and gets the speed text, while
    /// outer_wall_acceleration is caught by the earlier acceleration test.
    /// </summary>
    private static string BuildOrcaDescription(
        string key,
        string label,
        string categoryId,
        string valueType,
        string unit)
    {
        var subject = string.IsNullOrWhiteSpace(label) ? key : label;
        if (valueType.Contains("bool", StringComparison.OrdinalIgnoreCase))
            return "Enables or disables " + subject +
                   ". Slice again and review the preview after changing it.";
        if (key.Contains("acceleration", StringComparison.OrdinalIgnoreCase))
            return "Sets acceleration for " + subject +
                   ". Higher values can reduce travel time but may increase vibration.";
        if (key.Contains("speed", StringComparison.OrdinalIgnoreCase))
            return "Sets the speed for " + subject +
                   ". Higher speeds may reduce print time but can affect stability and finish.";
        if (key.Contains("temperature", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_temp", StringComparison.OrdinalIgnoreCase))
            return "Sets the temperature for " + subject +
                   ". Keep it within the recommended range for the selected filament.";
        if (key.Contains("density", StringComparison.OrdinalIgnoreCase))
            return "Sets the density for " + subject +
                   ". Higher values usually add strength, material, and print time.";
        if (key.Contains("flow", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_ratio", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_factor", StringComparison.OrdinalIgnoreCase))
            return "Sets " + subject +
                   " relative to its baseline. 1× keeps the baseline; review for over- or under-extrusion.";
        if (key.Contains("angle", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("direction", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("rotation", StringComparison.OrdinalIgnoreCase))
            return "Sets the direction or angle for " + subject +
                   ". This can change toolpaths, supports, or part strength.";
        if (key.Contains("layer", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("loop", StringComparison.OrdinalIgnoreCase) ||
            key.EndsWith("_count", StringComparison.OrdinalIgnoreCase))
            return "Sets the count for " + subject +
                   ". Higher values usually add strength, material, and print time.";
        // The unit is inserted in parentheses only when it is non-blank. Example: "Sets the size
        // of Layer Height (mm). …"
        if (key.Contains("height", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("width", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("thickness", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("diameter", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("area", StringComparison.OrdinalIgnoreCase))
            return "Sets the size of " + subject +
                   (string.IsNullOrWhiteSpace(unit) ? string.Empty : " (" + unit + ")") +
                   ". This affects accuracy, strength, or material use.";
        if (key.Contains("distance", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("spacing", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("gap", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("offset", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("compensation", StringComparison.OrdinalIgnoreCase))
            return "Sets spacing or compensation for " + subject +
                   ". Too little may fuse parts; too much may weaken support.";
        if (key.Contains("pattern", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("style", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("type", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("sequence", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("order", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("position", StringComparison.OrdinalIgnoreCase))
            return "Selects how " + subject +
                   " is applied. The choice may change toolpaths, appearance, supports, or order.";
        // Only process category ids have their own sentence. Printer and filament ids, and any
        // unknown id, get the generic advanced-setting text.
        return categoryId switch
        {
            "process.quality" => subject +
                " affects dimensional accuracy, toolpaths, or surface finish. Review the sliced preview after changes.",
            "process.strength" => subject +
                " affects walls, solid layers, or infill, and may change material use and print time.",
            "process.speed" => subject +
                " affects print timing and motion stability. Review print quality when increasing speed.",
            "process.support" => subject +
                " affects support generation, contact, or removal. Review overhangs in the sliced preview.",
            "process.multi-material" => subject +
                " affects filament assignment, changes, or purge behavior. Check printer and slot compatibility.",
            _ => subject +
                " is an advanced slicing setting. Slice again and review the preview after changing it."
        };
    }

    /// <summary>
    /// Splits on underscores and drops empty pieces. Words of three characters or fewer are fully
    /// uppercased; longer ones get only their first letter uppercased. Example: top_shell_layers
    /// becomes "TOP Shell Layers".
    /// </summary>
    private static string HumanizeKey(string key)
        => string.Join(' ', key
            .Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Length <= 3
                ? word.ToUpperInvariant()
                : char.ToUpperInvariant(word[0]) + word[1..]));

    /// <summary>
    /// The fourteen process keys shown in the simplified view. CreateOrcaSetting consults this for
    /// the process domain only.
    /// </summary>
    private static bool IsSimplifiedOrcaKey(string key)
        => key is
            "layer_height" or "support_type" or
            "initial_layer_print_height" or "wall_loops" or
            "brim_width" or "top_shell_layers" or
            "outer_wall_speed" or "bottom_shell_layers" or
            "initial_layer_speed" or "sparse_infill_pattern" or
            "sparse_infill_density" or "enable_support" or
            "support_threshold_angle" or "brim_type";

    /// <summary>
    /// Gives the display order of category ids per domain. Ids not listed sort after all listed
    /// ones: 6 for process and printer, 7 for filament.
    /// </summary>
    private static int OrcaCategoryRank(
        string categoryId,
        OrcaSettingDomain domain)
        => domain switch
        {
            OrcaSettingDomain.Process => categoryId switch
            {
                "process.quality" => 0,
                "process.strength" => 1,
                "process.speed" => 2,
                "process.support" => 3,
                "process.multi-material" => 4,
                "process.other" => 5,
                _ => 6
            },
            OrcaSettingDomain.Printer => categoryId switch
            {
                "printer.basic-information" => 0,
                "printer.machine-gcode" => 1,
                "printer.multi-material" => 2,
                "printer.extruder" => 3,
                "printer.motion" => 4,
                "printer.notes" => 5,
                _ => 6
            },
            OrcaSettingDomain.Filament => categoryId switch
            {
                "filament.basic" => 0,
                "filament.cooling" => 1,
                "filament.overrides" => 2,
                "filament.advanced" => 3,
                "filament.multi-material" => 4,
                "filament.dependencies" => 5,
                "filament.notes" => 6,
                _ => 7
            },
            _ => 7
        };

    /// <summary>
    /// Recursive and parent-first: the parent chain is applied before this file's overrides, so
    /// descendants overwrite ancestors key by key. visited holds full paths compared
    /// case-insensitively, and seeing one twice throws InvalidDataException. A parent that cannot
    /// be found silently ends the chain.
    /// </summary>
    private static void ResolveCuraFile(
        string path,
        string machineDirectory,
        IDictionary<string, EngineSettingDefinition> settings,
        ISet<string> visited,
        bool followInheritance)
    {
        var fullPath = Path.GetFullPath(path);
        if (!visited.Add(fullPath))
            throw new InvalidDataException("Cura profile inheritance cycle: " + fullPath);
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(fullPath));
        var root = document.RootElement;
        if (followInheritance &&
            root.TryGetProperty("inherits", out var inherits) &&
            inherits.ValueKind == System.Text.Json.JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(inherits.GetString()))
        {
            // Returns null when none of the candidate locations exist, which stops inheritance at
            // this file.
            var parent = ResolveCuraParent(
                fullPath,
                machineDirectory,
                inherits.GetString()!);
            if (parent is not null)
                ResolveCuraFile(parent, machineDirectory, settings, visited, followInheritance: true);
        }

        // Ancestors were already written above, so a file without an overrides object still
        // contributes its parents' values.
        if (!root.TryGetProperty("overrides", out var overrides) ||
            overrides.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return;
        }

        foreach (var setting in overrides.EnumerateObject())
        {
            // Only value, category and source are set here. Label, unit and range come later from
            // ApplyMetadata in LoadCura.
            var value = ExtractCuraValue(setting.Value);
            settings[setting.Name] = new EngineSettingDefinition(
                setting.Name,
                value,
                Category: EngineSettingCategoryClassifier.Classify(
                    setting.Name),
                Source: Path.GetFileName(fullPath));
        }
    }

    /// <summary>
    /// Candidate order: beside the current file (keeping any subpath in inherits), then the machine
    /// directory with the bare file name, then the machine directory's parent. The first existing
    /// file wins. Example: inherits "fdmprinter" is looked up as fdmprinter.def.json in those three
    /// places.
    /// </summary>
    private static string? ResolveCuraParent(
        string currentPath,
        string machineDirectory,
        string inherits)
    {
        var fileName = inherits.EndsWith(".def.json", StringComparison.OrdinalIgnoreCase)
            ? inherits
            : inherits + ".def.json";
        var currentDirectory = Path.GetDirectoryName(currentPath)!;
        var candidates = new[]
        {
            Path.GetFullPath(Path.Combine(currentDirectory, fileName)),
            Path.GetFullPath(Path.Combine(machineDirectory, Path.GetFileName(fileName))),
            Path.GetFullPath(Path.Combine(
                Directory.GetParent(machineDirectory)?.FullName ?? machineDirectory,
                fileName))
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Appends ".def.json" unless already present, case-insensitively. So "abc" becomes
    /// "abc.def.json", while "abc.json" becomes "abc.json.def.json".
    /// </summary>
    private static string EnsureDefinitionExtension(string profile)
        => profile.EndsWith(".def.json", StringComparison.OrdinalIgnoreCase)
            ? profile
            : profile + ".def.json";

    /// <summary>
    /// A non-object element gives its string text or raw JSON. For an object, "value" is preferred
    /// over "default_value": {"default_value": 0.2} gives "0.2". An object with neither gives its
    /// whole raw text.
    /// </summary>
    private static string ExtractCuraValue(System.Text.Json.JsonElement setting)
    {
        if (setting.ValueKind != System.Text.Json.JsonValueKind.Object)
            return setting.ToString();
        if (setting.TryGetProperty("value", out var value) ||
            setting.TryGetProperty("default_value", out value))
        {
            return value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : value.GetRawText();
        }
        return setting.GetRawText();
    }

    /// <summary>
    /// Checks up to four definition files in the machine directory and its parent, deduplicated
    /// case-insensitively and limited to files that exist. Files are processed in list order and
    /// write into one map, so a key defined in several files keeps the entry from the last one.
    /// Parent-directory files therefore override machine-directory ones.
    /// </summary>
    private static IReadOnlyDictionary<string, CuraSettingMetadata> LoadCuraMetadata(
        string machineDirectory)
    {
        var metadata = new Dictionary<string, CuraSettingMetadata>(StringComparer.Ordinal);
        var searchDirectory = Directory.GetParent(Path.GetFullPath(machineDirectory))?.FullName
            ?? machineDirectory;
        var files = new[]
            {
                Path.Combine(machineDirectory, "fdmprinter.def.json"),
                Path.Combine(machineDirectory, "fdmextruder.def.json"),
                Path.Combine(searchDirectory, "fdmprinter.def.json"),
                Path.Combine(searchDirectory, "fdmextruder.def.json")
            }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(File.Exists);
        foreach (var file in files)
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
            CollectCuraMetadata(
                document.RootElement,
                metadata,
                Path.GetFileName(file));
        }

        return metadata;
    }

    /// <summary>
    /// Walks every nested object. Any property whose value is an object with a string "type" is
    /// recorded as a setting under its property name, and recursion then continues into it, so
    /// child settings nested inside settings are collected too. A repeated name keeps its last
    /// definition.
    /// </summary>
    private static void CollectCuraMetadata(
        System.Text.Json.JsonElement element,
        IDictionary<string, CuraSettingMetadata> metadata,
        string source)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;
        foreach (var property in element.EnumerateObject())
        {
            if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Object &&
                property.Value.TryGetProperty("type", out var type) &&
                type.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                metadata[property.Name] = new CuraSettingMetadata(
                    type.GetString() ?? "native",
                    ReadString(property.Value, "unit"),
                    ReadString(property.Value, "label"),
                    ReadString(property.Value, "description"),
                    ReadScalar(property.Value, "minimum_value"),
                    ReadScalar(property.Value, "maximum_value"),
                    ReadOptionKeys(property.Value),
                    ReadBoolean(property.Value, "settable_per_mesh"),
                    ReadScalar(property.Value, "default_value"),
                    source);
            }
            if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                CollectCuraMetadata(property.Value, metadata, source);
        }
    }

    /// <summary>
    /// Returns an empty string, never null, when the property is missing or is not a string.
    /// </summary>
    private static string ReadString(System.Text.Json.JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var value) &&
           value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// A string gives its text; numbers and booleans give raw JSON, such as 0.2 giving "0.2" and
    /// true giving "true". Arrays, objects, null or a missing property give null, which keeps such
    /// definitions out of LoadCura's default list.
    /// </summary>
    private static string? ReadScalar(System.Text.Json.JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var value)
            ? value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()
                : value.ValueKind is System.Text.Json.JsonValueKind.Number or
                    System.Text.Json.JsonValueKind.True or
                    System.Text.Json.JsonValueKind.False
                    ? value.GetRawText()
                    : null
            : null;

    /// <summary>
    /// Returns the option names in document order, or an empty array when "options" is missing or
    /// not an object.
    /// </summary>
    private static IReadOnlyList<string> ReadOptionKeys(
        System.Text.Json.JsonElement element)
    {
        if (!element.TryGetProperty("options", out var options) ||
            options.ValueKind != System.Text.Json.JsonValueKind.Object)
            return Array.Empty<string>();
        return options.EnumerateObject()
            .Select(option => option.Name).ToArray();
    }

    /// <summary>
    /// True only for a literal JSON true; the string "true" counts as false.
    /// </summary>
    private static bool ReadBoolean(
        System.Text.Json.JsonElement element,
        string propertyName)
        => element.TryGetProperty(propertyName, out var value) &&
           value.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// Overwrites label, description, unit, range, allowed values and per-mesh flag from the
    /// metadata. Missing metadata text becomes an empty string, replacing whatever was there.
    /// NativeKey, Value, Category and Source are kept. The unit passes through
    /// EngineSettingDisplayUnits.CompleteCura.
    /// </summary>
    private static EngineSettingDefinition ApplyMetadata(
        EngineSettingDefinition setting,
        CuraSettingMetadata metadata)
        => setting with
        {
            ValueType = metadata.ValueType,
            Unit = EngineSettingDisplayUnits.CompleteCura(
                setting.NativeKey,
                metadata.Unit),
            Label = metadata.Label,
            Description = metadata.Description,
            MinimumValue = metadata.MinimumValue,
            MaximumValue = metadata.MaximumValue,
            AllowedValues = metadata.AllowedValues,
            SettablePerMesh = metadata.SettablePerMesh,
        };

    /// <summary>
    /// Two checks. First, the name must be a bare file name: "sub/x.json" differs from its
    /// GetFileName and throws ArgumentException. Second, the combined path must start with the
    /// directory plus a separator (case-insensitive) and the file must exist. ".." passes the first
    /// check but resolves outside the directory, so it throws FileNotFoundException.
    /// </summary>
    private static string SafeChildFile(string directory, string fileName)
    {
        if (!string.Equals(
                Path.GetFileName(fileName),
                fileName,
                StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Profile name must not contain a path.",
                nameof(fileName));
        }

        var root = Path.GetFullPath(directory);
        var path = Path.GetFullPath(Path.Combine(root, fileName));
        if (!path.StartsWith(
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                    Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(path))
        {
            throw new FileNotFoundException(
                "Cura profile was not found.",
                path);
        }
        return path;
    }

    /// <summary>
    /// One validated catalog entry. Label, Category and CategoryId are always non-blank. The
    /// optional strings are null when absent, and ChoiceLabels is empty rather than null when the
    /// entry has no choices.
    /// </summary>
    private sealed record OrcaSettingPresentation(
        string Label,
        string Category,
        string CategoryId,
        string? ValueType,
        string? Unit,
        string? Description,
        string? MinimumValue,
        string? MaximumValue,
        IReadOnlyDictionary<string, string>? ChoiceLabels);

    /// <summary>
    /// One Cura definition. Unit, Label and Description are empty strings when absent.
    /// MinimumValue, MaximumValue and DefaultValue are null unless scalar. Source is the definition
    /// file's name.
    /// </summary>
    private sealed record CuraSettingMetadata(
        string ValueType,
        string Unit,
        string Label,
        string Description,
        string? MinimumValue,
        string? MaximumValue,
        IReadOnlyList<string> AllowedValues,
        bool SettablePerMesh,
        string? DefaultValue,
        string Source);
}
