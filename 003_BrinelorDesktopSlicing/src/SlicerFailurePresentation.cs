/*
 * Turns a failed slicer run or a thrown exception into a presentation record with a stable code, a
 * title, advice and trimmed technical details. For process failures, engine diagnostics, standard
 * error and standard output are merged into whitespace-collapsed lines with case-insensitive
 * duplicates removed. Those lines are then tested against ordered keyword groups in English and
 * Chinese. The first category that matches wins, and a generic unknown result is the fallback. For
 * exceptions, the inner-exception chain is walked: typed exceptions are checked first, then the
 * same keyword groups. The plate number is passed only for the three print-space categories.
 */
namespace Brinelor.Desktop.Slicing;

/// <summary>
/// PlateNumber defaults to 0, the same value the translator uses when the output names no plate.
/// </summary>
public sealed record SlicerFailurePresentation(
    string Code,
    string Title,
    string Message,
    string TechnicalDetails,
    int PlateNumber = 0);

public static partial class SlicerFailureTranslator
{
    /// <summary>
    /// Technical details keep at most the last six lines, and each line is cut to 240 characters
    /// plus "..." when longer.
    /// </summary>
    private const int MaximumTechnicalLines = 6;
    private const int MaximumTechnicalLineLength = 240;

    /// <summary>
    /// Categories are tested in a fixed order, so text matching several groups gets the earliest
    /// one. For example, output containing both "out of bed" and "non-manifold" becomes
    /// print_area_exceeded. Temperature incompatibility is tested before everything else.
    /// </summary>
    public static SlicerFailurePresentation TranslateProcessFailure(
        SlicerProcessResult process,
        IReadOnlyList<string>? engineDiagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(process);
        // Diagnostics come first, then standard error, then standard output. De-duplication keeps
        // the first copy of a repeated line, and the technical details keep only the last lines,
        // so the order decides what the user sees.
        string[] lines = NormalizeAllLines(
            (engineDiagnostics ?? Array.Empty<string>()).Concat(process.StandardError).Concat(process.StandardOutput));
        // Keywords contain no newline, so a phrase split across two lines is not found.
        string text = string.Join("\n", lines);
        string technical = CreateProcessTechnicalDetails(process.ExitCode, lines);

        if (HasIncompatibleFilamentTemperatures(text))
        {
            return IncompatibleFilamentTemperatures(technical);
        }

        // Only the first "plate N" match is used, and 0 means none was found.
        int plateNumber = TryReadPlateNumber(text);
        int gcodeCheckErrorMask = ReadGCodeCheckErrorMask(text);
        // This is true whenever any error_code line exists, whatever its value. In that case the
        // keyword fallbacks below are skipped and only the mask decides. For example, "error_code
        // = 16" gives mask 16, which matches neither 0x05 nor 0x0a, so "out of bed" elsewhere in
        // the output is ignored.
        bool hasUnknownGCodeErrorBit = GCodeErrorCodeRegex().IsMatch(text);
        // Bits 1 and 4 mean area. Because && binds tighter than ||, the keyword test runs only
        // when no error_code line is present. Example: error_code = 4 gives 4 & 0x05 = 4, which
        // raises the area signal.
        bool hasPrintAreaSignal = (gcodeCheckErrorMask & 0x05) != 0
                                  || !hasUnknownGCodeErrorBit && ContainsAny(
                                      text,
                                      "unprintable area",
                                      "outside the printable area",
                                      "outside printable area",
                                      "out of the bed",
                                      "outside the bed",
                                      "out of bed",
                                      "beyond the bed",
                                      "超出打印区域",
                                      "超出平台",
                                      "打印区域外");
        // Bits 2 and 8 mean height. Example: error_code = 3 sets bit 1 and bit 2, raising both
        // signals and giving print_space_exceeded.
        bool hasPrintHeightSignal = (gcodeCheckErrorMask & 0x0a) != 0
                                    || !hasUnknownGCodeErrorBit && ContainsAny(
                                        text,
                                        "over height",
                                        "exceeds printable height",
                                        "exceed printable height",
                                        "outside printable height",
                                        "too tall",
                                        "max_print_z",
                                        "print height error",
                                        "超出机器高度",
                                        "超出打印高度",
                                        "超过最大成型高度");

        if (hasPrintAreaSignal && hasPrintHeightSignal)
        {
            return new SlicerFailurePresentation(
                "print_space_exceeded",
                "Content exceeds the print space",
                "Move the model inside the build volume or reduce its size, brim, and supports, then slice again.",
                technical,
                plateNumber);
        }

        if (hasPrintAreaSignal)
        {
            return new SlicerFailurePresentation(
                "print_area_exceeded",
                "Content is outside the print area",
                "Move the model fully onto the bed or reduce its brim and supports, then slice again.",
                technical,
                plateNumber);
        }

        if (hasPrintHeightSignal)
        {
            return new SlicerFailurePresentation(
                "print_height_exceeded",
                "Model exceeds the printer height",
                "Reduce the model height or select a printer with a suitable build volume, then slice again.",
                technical,
                plateNumber);
        }

        // This is tested before the broader "no layers" phrases, so the more specific empty-layer
        // message wins.
        if (HasDisconnectedPrintableLayers(text))
        {
            return new SlicerFailurePresentation(
                "disconnected_print_layers",
                "The model contains unprintable empty layers",
                "Place the model on the bed or add supports. Also check raft spacing, support contact distance, and very thin features.",
                technical);
        }

        if (ContainsAny(
                text,
                "nothing to print",
                "no printable",
                "no layers",
                "zero layers",
                "empty print",
                "no extrusions",
                "no extrusion",
                "model is empty",
                "没有可打印",
                "无可打印",
                "未生成有效层",
                "模型为空"))
        {
            return new SlicerFailurePresentation(
                "no_printable_layers",
                "No printable layers were generated",
                "Check that the model is solid, has thickness, is on the bed, and is large enough to print.",
                technical);
        }

        if (IsMeshFailure(text))
        {
            return new SlicerFailurePresentation(
                "mesh_invalid",
                "The model mesh is invalid",
                "Run mesh diagnostics and repair, then slice again.",
                technical);
        }

        // Text containing both "no space left" and "failed to write" is reported as storage_full,
        // because storage is tested before access.
        if (IsStorageFull(text))
        {
            return new SlicerFailurePresentation(
                "storage_full",
                "Not enough disk space",
                "Free space on the system and output drives, then slice again.",
                technical);
        }

        if (IsAccessFailure(text))
        {
            return new SlicerFailurePresentation(
                "output_path_access_denied",
                "The slice output cannot be written",
                "Close programs using the file or choose a writable local folder.",
                technical);
        }

        if (IsRuntimeOrResourceMissing(text))
        {
            return new SlicerFailurePresentation(
                "slicer_runtime_missing",
                "The slicer or profile is incomplete",
                "Repair or update the slicer resources in Update Manager, then try again.",
                technical);
        }

        // Parameter phrases come last, so "invalid value" next to "missing resource" reports
        // slicer_runtime_missing.
        if (IsParameterFailure(text))
        {
            return new SlicerFailurePresentation(
                "slicing_parameters_invalid",
                "The slicing parameters are invalid",
                "Reset the latest parameter changes or select another preset, then slice again.",
                technical);
        }

        return Unknown(technical);
    }

    /// <summary>
    /// The search text holds every exception in the chain as "TypeName: Message", so keywords can
    /// match type names too. Typed checks come before text checks, and access is tested before
    /// storage here, the reverse of the process path.
    /// </summary>
    public static SlicerFailurePresentation TranslateException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // GetBaseException gives the innermost exception. The root type checks below look only at
        // it, while layer and resource exceptions are found anywhere in the chain.
        Exception root = exception.GetBaseException();
        string text = string.Join(
            "\n",
            EnumerateExceptionChain(exception).Select(item => item.GetType().Name + ": " + item.Message));
        // Multi-line messages are split so each line is normalized and capped separately before
        // only the last six are kept.
        string technical = string.Join(
            Environment.NewLine,
            CreateTechnicalLines(NormalizeAllLines(text.Split('\n'))));
        // If several are present, the outermost one in the chain is used.
        var layerException = EnumerateExceptionChain(exception).OfType<SliceLayerEventException>().FirstOrDefault();
        if (layerException is not null)
        {
            // Any rejection value not listed maps to layer_event_invalid.
            string code = layerException.Rejection switch
            {
                SliceLayerEventRejection.Raft => "layer_event_raft",
                SliceLayerEventRejection.ByObject => "layer_event_by_object",
                SliceLayerEventRejection.SameLayer => "layer_event_same_layer",
                _ => "layer_event_invalid"
            };
            return new SlicerFailurePresentation(
                code,
                "Pause at height is not supported here",
                "Adjust the pause heights or process settings, then slice again.",
                technical);
        }
        var resourceException = EnumerateExceptionChain(exception).OfType<Brinelor.Desktop.Resources.ResourceBudgetException>().FirstOrDefault();
        if (resourceException is not null)
        {
            // When a diagnostic exists, the exception text is replaced by a one-line summary of
            // the budget fields.
            if (resourceException.Diagnostic is { } d)
            {
                technical = $"Resource: {resourceException.Reason}; phase={d.Phase}; pressure={d.Pressure}; rejection={d.RejectionCondition}; required={resourceException.RequiredBytes}; available={resourceException.AvailableBytes}.";
            }
            // The suffix is the Reason enum name, unless Reason is None; then it comes from
            // MemoryAttribution.
            string code = "resource_" + (resourceException.Reason != Brinelor.Desktop.Resources.ResourceFailureReason.None ? resourceException.Reason.ToString() : Brinelor.Desktop.Resources.ResourceFailurePolicy.MemoryAttribution(resourceException));
            return new SlicerFailurePresentation(code, "Resource unavailable", "Check available resources and retry.", technical);
        }
        if (root is OutOfMemoryException)
        {
            return new SlicerFailurePresentation(
                "resource_AllocationFailed",
                "Memory allocation failed",
                "Close other applications and retry.",
                technical);
        }

        if (root is OperationCanceledException)
        {
            return new SlicerFailurePresentation(
                "slicing_cancelled",
                "Slicing was cancelled",
                "No G-code was produced. Adjust the model or settings and slice again when ready.",
                technical);
        }

        // "timeout" also matches the type name: a TimeoutException anywhere in the chain appears
        // as "TimeoutException: ..." and contains it.
        if (root is TimeoutException || ContainsAny(text, "timed out", "timeout", "exceeded timeout", "超时"))
        {
            return new SlicerFailurePresentation(
                "slicing_timeout",
                "Slicing timed out",
                "Reduce model complexity, supports, or infill, then slice again.",
                technical);
        }

        if (HasIncompatibleFilamentTemperatures(text))
        {
            return IncompatibleFilamentTemperatures(technical);
        }

        if (root is UnauthorizedAccessException || IsAccessFailure(text))
        {
            return new SlicerFailurePresentation(
                "output_path_access_denied",
                "The slice output cannot be written",
                "Close programs using the file or move the project and output to a writable local folder.",
                technical);
        }

        if (IsStorageFull(text) || IsDiskFullException(root))
        {
            return new SlicerFailurePresentation(
                "storage_full",
                "Not enough disk space",
                "Free space on the system and output drives, then slice again.",
                technical);
        }

        if (root is FileNotFoundException or DirectoryNotFoundException || IsRuntimeOrResourceMissing(text))
        {
            return new SlicerFailurePresentation(
                "slicer_runtime_missing",
                "The slicer or profile is incomplete",
                "Repair or update the slicer resources in Update Manager, then try again.",
                technical);
        }

        if (IsMeshFailure(text))
        {
            return new SlicerFailurePresentation(
                "mesh_invalid",
                "The model mesh is invalid",
                "Run mesh diagnostics and repair, then slice again.",
                technical);
        }

        // ArgumentNullException derives from ArgumentException, so a root ArgumentNullException
        // ends up here unless an earlier check matched.
        if (root is ArgumentException or FormatException || IsParameterFailure(text))
        {
            return new SlicerFailurePresentation(
                "slicing_parameters_invalid",
                "The slicing parameters are invalid",
                "Reset the latest parameter changes or select another preset, then slice again.",
                technical);
        }

        return Unknown(technical);
    }

    /// <summary>
    /// A single phrase is used, and both translation paths test it before the other keyword
    /// categories.
    /// </summary>
    private static bool HasIncompatibleFilamentTemperatures(string text)
    {
        return ContainsAny(text, "Selected nozzle temperatures are incompatible");
    }

    private static SlicerFailurePresentation IncompatibleFilamentTemperatures(string technical)
    {
        return new SlicerFailurePresentation(
            "filament_temperature_incompatible",
            "Filament temperatures are incompatible",
            "Check the material and nozzle temperature range of every filament slot. Materials sharing one nozzle must have compatible temperatures.",
            technical);
    }

    private static SlicerFailurePresentation Unknown(string technical)
    {
        return new SlicerFailurePresentation(
            "slicing_unknown",
            "Slicing did not finish",
            "Check that the model is inside the build volume and restore the default process settings, then try again.",
            technical);
    }

    private static bool IsMeshFailure(string text)
    {
        return ContainsAny(
            text,
            "non-manifold",
            "non manifold",
            "self-intersection",
            "self intersection",
            "invalid mesh",
            "broken mesh",
            "corrupt mesh",
            "mesh error",
            "mesh repair",
            "invalid triangle",
            "degenerate facet",
            "网格损坏",
            "网格无效",
            "非流形",
            "自相交",
            "破面");
    }

    private static bool IsParameterFailure(string text)
    {
        return ContainsAny(
            text,
            "invalid config",
            "invalid configuration",
            "configuration error",
            "profile error",
            "invalid profile",
            "invalid value",
            "bad option",
            "unknown option",
            "parse config",
            "failed to load profile",
            "cannot load profile",
            "参数无效",
            "配置无效",
            "配置解析失败",
            "工艺参数错误");
    }

    private static bool HasDisconnectedPrintableLayers(string text)
    {
        return ContainsAny(
            text,
            "object can't be printed for empty layer",
            "object cannot be printed for empty layer",
            "empty layer between",
            "无法打印的空层",
            "打印层不连续");
    }

    private static bool IsRuntimeOrResourceMissing(string text)
    {
        return ContainsAny(
            text,
            "slicer executable was not found",
            "slicer process could not be started",
            "runtime not found",
            "missing runtime",
            "missing resource",
            "required resource",
            "failed to load dll",
            "cannot load dll",
            "profile pack",
            "no such file or directory",
            "切片引擎不存在",
            "运行时缺失",
            "资源缺失",
            "配置文件不存在");
    }

    private static bool IsStorageFull(string text)
    {
        return ContainsAny(
            text,
            "no space left",
            "disk full",
            "insufficient disk",
            "not enough space",
            "磁盘空间不足",
            "磁盘已满",
            "空间不足");
    }

    /// <summary>
    /// Only IOException and its subclasses can qualify, whatever their message says.
    /// </summary>
    private static bool IsDiskFullException(Exception exception)
    {
        if (exception is not IOException)
        {
            return false;
        }

        // Masking keeps the low 16 bits, which gives a non-negative value even for a negative
        // HResult. Example: 0x80070070 & 0xffff = 0x70 = 112, so this returns true.
        int code = unchecked(exception.HResult & 0xffff);
        return code is 39 or 112;
    }

    private static bool IsAccessFailure(string text)
    {
        return ContainsAny(
            text,
            "access denied",
            "permission denied",
            "unauthorized",
            "read-only file system",
            "cannot write",
            "failed to write",
            "could not write",
            "sharing violation",
            "拒绝访问",
            "没有权限",
            "无权访问",
            "只读文件",
            "文件被占用",
            "无法写入");
    }

    /// <summary>
    /// Yields from the outermost exception inward and runs lazily, so each call walks the chain
    /// again.
    /// </summary>
    private static IEnumerable<Exception> EnumerateExceptionChain(Exception exception)
    {
        Exception? current = exception;
        while (current is not null)
        {
            yield return current;
            current = current.InnerException;
        }
    }

    /// <summary>
    /// Splitting on a null separator breaks on any whitespace, and rejoining collapses runs to
    /// single spaces. Distinct keeps the first copy, ignoring case. For example, "Error:  Disk
    /// full" and a later "error: disk full" become one line, "Error: Disk full".
    /// </summary>
    private static string[] NormalizeAllLines(IEnumerable<string> source)
    {
        return source
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => string.Join(" ", line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Lines are truncated first and then the last six are taken. For example, ten lines leave
    /// lines five to ten, and a 300-character line becomes 240 characters plus "...", 243 in all.
    /// </summary>
    private static string[] CreateTechnicalLines(IEnumerable<string> source)
    {
        return source
            .Select(line => line.Length <= MaximumTechnicalLineLength
                ? line
                : line[..MaximumTechnicalLineLength] + "...")
            .TakeLast(MaximumTechnicalLines)
            .ToArray();
    }

    /// <summary>
    /// Generic exit lines are always removed. Preset warnings are removed only when an empty-layer
    /// message is present. The exit code is always the first line, and it stands alone when nothing
    /// else remains.
    /// </summary>
    private static string CreateProcessTechnicalDetails(int exitCode, IReadOnlyList<string> lines)
    {
        bool hasDisconnectedLayers = lines.Any(HasDisconnectedPrintableLayers);
        IEnumerable<string> filtered = CreateTechnicalLines(lines
            .Where(line => !IsGenericExitLine(line))
            .Where(line => !hasDisconnectedLayers || !IsNonFatalOrcaPresetWarning(line)));
        string detail = string.Join(Environment.NewLine, filtered);
        return string.IsNullOrWhiteSpace(detail)
            ? $"Engine exit code: {exitCode}"
            : $"Engine exit code: {exitCode}{Environment.NewLine}{detail}";
    }

    private static bool IsGenericExitLine(string line)
    {
        // "error" is dropped only as a whole line; longer lines containing it stay.
        return line.Contains("Slic3r::CLI::run found error", StringComparison.OrdinalIgnoreCase)
               || line.Equals("error", StringComparison.OrdinalIgnoreCase)
               || line.StartsWith("exit code", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNonFatalOrcaPresetWarning(string line)
    {
        return ContainsAny(
            line,
            "can not find system preset file",
            "cannot find system preset file",
            "no filament colors found in projects",
            "disable_wipe_tower_after_mapping");
    }

    private static int TryReadPlateNumber(string text)
    {
        // With no match, Groups[1].Value is empty, so TryParse fails and 0 is returned. A number
        // too large for int also gives 0.
        return int.TryParse(PlateNumberRegex().Match(text).Groups[1].Value, out int value) ? value : 0;
    }

    private static int ReadGCodeCheckErrorMask(string text)
    {
        int mask = 0;
        // All error_code values are ORed together. Values too large for int fail to parse and add
        // nothing to the mask.
        foreach (System.Text.RegularExpressions.Match match in GCodeErrorCodeRegex().Matches(text))
        {
            if (int.TryParse(match.Groups[1].Value, out int value) && value >= 0)
            {
                mask |= value;
            }
        }

        return mask;
    }

    /// <summary>
    /// Comparison is ordinal and ignores case. The Chinese phrases have no case, so they match
    /// exactly.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
    {
        return values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The word boundaries let "Plate 3" match but not "template 3", since "m" before "p" leaves no
    /// boundary.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\bplate\s+(\d+)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex PlateNumberRegex();

    /// <summary>
    /// Only unsigned digit runs are captured, so a signed value such as "-1" does not match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"gcode_check_result\.error_code\s*=\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex GCodeErrorCodeRegex();
}
