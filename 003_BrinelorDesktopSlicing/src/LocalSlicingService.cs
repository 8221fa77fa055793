/*
 * Runs one slicing job from request to checked output. It validates the request, creates a per-job
 * directory, compiles profiles and builds a command line for either the Cura or the Orca engine,
 * then runs the native process through the process host with a memory estimate. Engine output
 * lines drive progress reports, and lines that look like warnings become issues. After a clean
 * exit the engine file is copied to the user's path and checked by metadata, preview,
 * motion-block, layer-event and inspection steps. A job.json diagnostic in the job directory is
 * rewritten at each outcome stage. Only a sendable result gets an artifact manifest.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Brinelor.Desktop.Slicing;

public sealed partial class LocalSlicingService
{
    /// <summary>
    /// Collaborators are fixed at construction. The constructor requires the first four, and the
    /// others fall back to fresh default instances.
    /// </summary>
    private readonly LocalSlicerInstallation _installation;
    private readonly OrcaProfileCompiler _orcaProfileCompiler;
    private readonly SlicerProcessHost _processHost;
    private readonly GCodeInspector _gcodeInspector;
    private readonly SliceArtifactManifestService _artifactManifestService;
    private readonly CuraProfileCompiler _curaProfileCompiler;
    private readonly OrcaJob3mfBuilder _orcaJob3mfBuilder;
    private readonly FirmwareGCodeMetadataWriter _firmwareMetadataWriter;

    // Per-layer object slicing makes Orca materialize many layer geometries at once. Keep the
    // native process inside a cheap limit that covers normal models, while preventing a complex
    // slice from taking the workstation down before our resource watchdog can observe it.
    private static long EstimateNativeProcessPeak(SliceRequest request, CancellationToken cancellationToken)
    {
        // Keep a generous native allotment for Cura so legitimate STL jobs are not mistaken for
        // runaway memory growth while the system still has a fixed upper bound.
        if (request.Engine == SlicerEngineKind.Cura)
        {
            // Sums the sizes of distinct input files, compared case-insensitively, so a mesh
            // shared by several objects counts once. With no object inputs, only the request's
            // single model is measured.
            var distinctInputBytes = (request.ObjectInputs is { Count: > 0 } objects
                    ? objects.Select(item => item.ModelPath)
                    : [request.ModelPath])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Sum(path => new FileInfo(path).Length);
            // Worked: a single 10 MiB STL gives 512 MiB + 10 MiB × 64 = 1152 MiB. Because the sum
            // is checked, an overflowing estimate throws OverflowException instead of wrapping to
            // a small or negative limit.
            return checked(512L * 1024 * 1024 + distinctInputBytes * 64L);
        }
        // Orca slices per-layer objects together. Its peak comes from the sum of loaded mesh
        // complexity, not from the STL file size, so estimate from actual triangle records.
        var objectInputs = request.ObjectInputs is { Count: > 0 } ? request.ObjectInputs : [
            new SliceObjectInput(Guid.Empty, request.ModelPath)
        ];
        // Each object input is counted separately, so a path reused by several objects adds its
        // triangles once per object, unlike the distinct-file sum in the Cura branch. Counting
        // reads the STL files and honours cancellation.
        var totalTriangles = objectInputs.Sum(input =>
            OrcaJob3mfBuilder.CountStlTriangles(input, cancellationToken));
        // Worked: 500,000 triangles give 1 GiB + 512,000,000 bytes, about 1.48 GiB. This value is
        // computed while the run call's arguments are evaluated, so a read failure here is
        // reported as a process failure.
        return checked(1L * 1024 * 1024 * 1024 + totalTriangles * 1024L);
    }

    /// <summary>
    /// The firmware metadata writer has no parameter and is always created here, unlike the
    /// optional collaborators, which are replaced by defaults when null.
    /// </summary>
    public LocalSlicingService(
        LocalSlicerInstallation installation,
        OrcaProfileCompiler orcaProfileCompiler,
        SlicerProcessHost processHost,
        GCodeInspector gcodeInspector,
        SliceArtifactManifestService? artifactManifestService = null,
        CuraProfileCompiler? curaProfileCompiler = null,
        OrcaJob3mfBuilder? orcaJob3mfBuilder = null)
    {
        _installation = installation;
        _orcaProfileCompiler = orcaProfileCompiler;
        _processHost = processHost;
        _gcodeInspector = gcodeInspector;
        _artifactManifestService = artifactManifestService ?? new SliceArtifactManifestService();
        _curaProfileCompiler = curaProfileCompiler ?? new CuraProfileCompiler();
        _orcaJob3mfBuilder = orcaJob3mfBuilder ?? new OrcaJob3mfBuilder();
        _firmwareMetadataWriter = new FirmwareGCodeMetadataWriter();
    }

    /// <summary>
    /// Engine exit failures and validation failures come back as a SliceResult with issues.
    /// Exceptions during preparation, process launch or post-processing are wrapped in
    /// SlicingJobException, which carries the job id and directory. Cancellation propagates
    /// unchanged. Only cancellation during the process run first writes a Cancelled diagnostic.
    /// </summary>
    public async Task<SliceResult> SliceAsync(
        SliceRequest request,
        IProgress<SliceProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any job directory exists, so a rejected request leaves no job
        // folder behind. ValidateRequest also creates the output file's parent directory, which
        // CreateJobDirectory relies on.
        ValidateRequest(request);
        progress?.Report(new SliceProgress(SliceStage.Preparing, 2, "正在准备切片配置"));

        var startedAtUtc = DateTimeOffset.UtcNow;
        var jobDirectory = CreateJobDirectory(request.OutputPath);
        // The job id is the leaf name of the job directory, a UTC timestamp plus a GUID.
        var jobId = Path.GetFileName(jobDirectory);
        // Orca is given only an output directory, and the file name it produces there is fixed
        // here. Cura receives this full path through -o.
        var engineOutputPath = request.Engine == SlicerEngineKind.Orca
            ? Path.Combine(jobDirectory, "orca-output", "plate_1.gcode")
            : Path.Combine(jobDirectory, "engine-output.gcode");
        // An initial Preparing diagnostic is written so that a job which fails before the engine
        // runs still leaves a job.json behind.
        await WriteJobDiagnosticAsync(jobDirectory, jobId, startedAtUtc, "Preparing", request, process: null,
            Array.Empty<SliceIssue>(), exception: null).ConfigureAwait(false);

        (string ExecutablePath, IReadOnlyList<string> Arguments, string ProfilePath) prepared;
        // Only PrepareOrca fills these out values. For Cura they stay null, which skips the
        // motion-block and layer-placement checks after slicing.
        IReadOnlyList<OrcaSnappedLayerEvent>? snappedLayerEvents = null;
        string? requiredMotionBlock = null;
        try
        {
            prepared = request.Engine switch
            {
                SlicerEngineKind.Cura => PrepareCura(request, jobDirectory, engineOutputPath),
                SlicerEngineKind.Orca => PrepareOrca(request, jobDirectory, engineOutputPath, cancellationToken,
                    out snappedLayerEvents, out requiredMotionBlock),
                _ => throw new ArgumentOutOfRangeException(nameof(request.Engine))
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Preparation errors other than cancellation, such as a missing extruder definition or
            // an invalid material slot, are recorded as PrepareFailed before being wrapped.
            await WriteJobDiagnosticAsync(jobDirectory, jobId, startedAtUtc, "PrepareFailed", request,
                process: null, Array.Empty<SliceIssue>(), exception).ConfigureAwait(false);
            throw new SlicingJobException("切片准备失败：" + exception.Message, jobId, jobDirectory, exception);
        }

        var executablePath = prepared.ExecutablePath;
        var arguments = prepared.Arguments;
        var profilePath = prepared.ProfilePath;

        var issues = new List<SliceIssue>();
        // Progress starts at 5 to match the Slicing report below, and it only ever rises from
        // there.
        double lastPercent = 5;
        // The line callback updates lastPercent and the issues list, neither of which is
        // synchronised. The lock serialises those updates and keeps progress reports in order if
        // lines arrive from more than one thread.
        var observerGate = new object();
        progress?.Report(new SliceProgress(SliceStage.Slicing, 5, $"正在运行 {request.Engine}"));
        SlicerProcessResult process;
        try
        {
            process = await _processHost.RunAsync(
                executablePath,
                arguments,
                jobDirectory,
                request.Timeout ?? TimeSpan.FromMinutes(10),
                line =>
                {
                    lock (observerGate)
                    {
                        if (TryParseProgress(request.Engine, line, out var percent))
                        {
                            // Worked: engine values are clamped to 0–96 so they never reach the
                            // 97, 98 and 100 used by the validation stages. A later line reporting
                            // 40 after 55 leaves the reported value at 55.
                            lastPercent = Math.Max(lastPercent, Math.Clamp(percent, 0, 96));
                            progress?.Report(new SliceProgress(SliceStage.Slicing, lastPercent, line));
                        }

                        // Any line containing "warning" or "potential problem" in any letter case
                        // becomes a warning issue. Repeated lines add repeated issues, and none of
                        // them blocks the result.
                        if (line.Contains("warning", StringComparison.OrdinalIgnoreCase)
                            || line.Contains("potential problem", StringComparison.OrdinalIgnoreCase))
                        {
                            issues.Add(new SliceIssue("engine_warning", SliceIssueSeverity.Warning, line.Trim()));
                        }
                    }
                },
                cancellationToken,
                estimatedPeakBytes: EstimateNativeProcessPeak(request, cancellationToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation during the run writes a Cancelled diagnostic; cancellation in the
            // other stages is rethrown without one.
            await WriteJobDiagnosticAsync(jobDirectory, jobId, startedAtUtc, "Cancelled", request, process: null,
                issues, exception: null).ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            await WriteJobDiagnosticAsync(jobDirectory, jobId, startedAtUtc, "ProcessFailed", request, process: null,
                issues, exception).ConfigureAwait(false);
            throw new SlicingJobException("切片引擎运行失败：" + exception.Message, jobId, jobDirectory, exception);
        }

        // Engine log lines are collected from the job directory. They are used only by the failure
        // translator when the exit code is non-zero.
        var diagnosticLines = ReadEngineDiagnosticLines(jobDirectory);
        // A non-zero exit is returned as a failed result with no summary. No output is promoted
        // and no exception is thrown.
        if (process.ExitCode != 0)
        {
            var failure = SlicerFailureTranslator.TranslateProcessFailure(process, diagnosticLines);
            issues.Add(new SliceIssue(failure.Code, SliceIssueSeverity.Error, failure.Message)
            {
                UserTitle = failure.Title,
                TechnicalDetails = failure.TechnicalDetails
            });
            var failedResult = new SliceResult(false, request.OutputPath, process, null, issues, profilePath)
            {
                JobId = jobId,
                DiagnosticDirectory = jobDirectory
            };
            await WriteJobDiagnosticAsync(jobDirectory, jobId, startedAtUtc, "EngineFailed", request, process, issues,
                exception: null).ConfigureAwait(false);
            return failedResult;
        }

        try
        {
            // Every later step, including inspection, both writers and both checks, works on the
            // promoted file at request.OutputPath rather than on the engine's copy.
            PromoteEngineOutput(engineOutputPath, request.OutputPath);
            progress?.Report(new SliceProgress(SliceStage.Validating, 97, "正在生成打印机文件信息"));
            // Inspection runs once, before the metadata and preview writers touch the file. Its
            // summary is reused later, with only the file size refreshed.
            var engineInspection = _gcodeInspector.Inspect(request.OutputPath);
            try
            {
                var metadataResult = await _firmwareMetadataWriter.ApplyAsync(
                    request, engineInspection, cancellationToken).ConfigureAwait(false);
                // Missing metadata fields only add a warning, so the result can still be valid.
                if (metadataResult.MissingFields.Count > 0)
                {
                    issues.Add(new SliceIssue(
                        "firmware_metadata_incomplete",
                        SliceIssueSeverity.Warning,
                        "切片已经完成，但打印机文件预览信息不完整；不影响导出或发送。")
                    {
                        UserTitle = "打印机文件预览信息不完整",
                        TechnicalDetails = "缺少字段：" + string.Join("、", metadataResult.MissingFields)
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown here so the catch-all below cannot downgrade it to a
                // warning.
                throw;
            }
            catch (Exception exception)
            {
                // Any other metadata failure is kept as a warning with the exception type and
                // message, and the slice continues.
                issues.Add(new SliceIssue(
                    "firmware_metadata_write_failed",
                    SliceIssueSeverity.Warning,
                    "切片已经完成，但打印机文件预览信息写入失败；不影响导出或发送。")
                {
                    UserTitle = "打印机文件预览信息生成失败",
                    TechnicalDetails = exception.GetType().Name + ": " + exception.Message
                });
            }
            progress?.Report(new SliceProgress(SliceStage.Validating, 98, "正在校验 G-code"));
            // The preview writer is not guarded like the metadata writer. Its exceptions reach the
            // outer catch, which records ValidationFailed and throws SlicingJobException.
            await FirmwareGCodePreviewWriter.ApplyAsync(request, cancellationToken).ConfigureAwait(false);
            // The motion check runs only for Orca jobs whose compiled profile produced a required
            // motion block. The output is streamed line by line rather than loaded whole.
            if (requiredMotionBlock is not null)
            {
                var motionError = Brinelor.Desktop.Shared.PlusV4MotionGCode.Validate(
                    File.ReadLines(request.OutputPath), requiredMotionBlock);
                if (motionError is not null)
                {
                    issues.Add(new SliceIssue("plusv4_motion_invalid", SliceIssueSeverity.Error, motionError)
                    {
                        UserTitle = "打印模式校验失败"
                    });
                }
            }
            // The placement check compares the output against the layer events as snapped by the
            // composer, not the heights in the request.
            if (snappedLayerEvents is { Count: > 0 })
            {
                var placementError = OrcaLayerEvents.VerifyPlacement(
                    File.ReadLines(request.OutputPath), snappedLayerEvents);
                if (placementError is not null)
                {
                    issues.Add(new SliceIssue("layer_event_misplaced", SliceIssueSeverity.Error,
                        "暂停换色位置核对未通过：" + placementError)
                    {
                        UserTitle = "暂停换色位置核对未通过",
                        TechnicalDetails = placementError
                    });
                }
            }
            // The file size is read again because the metadata and preview writers ran after
            // inspection and wrote to this file.
            var inspection = engineInspection with { Summary = engineInspection.Summary with
            {
                FileSizeBytes = new FileInfo(request.OutputPath).Length
            } };
            issues.AddRange(inspection.Issues);
            // The result is valid only when no issue from any source has Error severity. Sources
            // are the engine translator, motion and placement checks, and inspection.
            var isValid = issues.All(issue => issue.Severity != SliceIssueSeverity.Error);
            progress?.Report(new SliceProgress(
                isValid ? SliceStage.Completed : SliceStage.Failed,
                100,
                isValid ? "切片完成" : "G-code 校验未通过"));
            var result = new SliceResult(isValid, request.OutputPath, process, inspection.Summary, issues, profilePath)
            {
                JobId = jobId,
                DiagnosticDirectory = jobDirectory,
                RequiredMotionBlock = requiredMotionBlock
            };
            // Results that the result type marks as not sendable are returned after a
            // ValidationFailed diagnostic, without an artifact manifest.
            if (!result.CanSendToPrinter)
            {
                await WriteJobDiagnosticAsync(jobDirectory, jobId, startedAtUtc, "ValidationFailed", request,
                    process, issues, exception: null).ConfigureAwait(false);
                return result;
            }
            var engineExecutablePath = request.Engine == SlicerEngineKind.Cura
                ? _installation.CuraEnginePath
                : _installation.OrcaSlicerPath;
            // An installation without a Cura runtime makes a Cura request throw here. The outer
            // catch turns that into a ValidationFailed job exception.
            var runtimeDescriptor = request.Engine == SlicerEngineKind.Cura
                ? _installation.CuraRuntime ?? throw new InvalidOperationException("当前安装不包含 CuraEngine，不能执行历史 Cura 请求。")
                : _installation.OrcaRuntime;
            // The manifest is created only for sendable results, using the engine executable and
            // runtime that produced the output.
            var (manifest, manifestPath) = await _artifactManifestService.CreateReadyAsync(
                request, result, engineExecutablePath, runtimeDescriptor, cancellationToken).ConfigureAwait(false);
            var readyResult = result with
            {
                ArtifactManifest = manifest,
                ArtifactManifestPath = manifestPath
            };
            await WriteJobDiagnosticAsync(jobDirectory, jobId, startedAtUtc, "Ready", request, process, issues,
                exception: null).ConfigureAwait(false);
            return readyResult;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the post-processing steps propagates without a diagnostic.
            throw;
        }
        catch (Exception exception)
        {
            // A throwing post-processing step is logged together with the issues gathered so far,
            // then wrapped.
            await WriteJobDiagnosticAsync(jobDirectory, jobId, startedAtUtc, "ValidationFailed", request, process,
                issues, exception).ConfigureAwait(false);
            throw new SlicingJobException("切片产物校验失败：" + exception.Message, jobId, jobDirectory, exception);
        }
    }

    /// <summary>
    /// Builds the Cura command line in a fixed order. First come the compiled profile via -j and
    /// the global -s overrides. Then come extruder definitions, when any object uses an extruder
    /// above 0. Last, each staged model is added with -l after its -eN selector, followed by its
    /// own overrides.
    /// </summary>
    private (string ExecutablePath, IReadOnlyList<string> Arguments, string ProfilePath) PrepareCura(
        SliceRequest request,
        string jobDirectory,
        string engineOutputPath)
    {
        // Validate the seeded path before handing its relative name to Cura. An invalid or missing
        // profile must not fall back to CuraEngine's own profile discovery.
        _ = ResolveApprovedChildFile(request.PrinterProfileDirectory,
            EnsureExtension(request.MaterialProfile, ".def.json"));
        // The resolved paths are discarded. These calls only reject names that escape the machine
        // directory or do not exist there.
        _ = ResolveApprovedChildFile(request.PrinterProfileDirectory,
            EnsureExtension(request.QualityProfile, ".def.json"));
        // Profiles are compiled into a job-local folder, so the engine reads copies tied to this
        // job.
        var compiled = _curaProfileCompiler.Compile(request.PrinterProfileDirectory, request.QualityProfile,
            request.MaterialProfile, Path.Combine(jobDirectory, "cura-profiles"));
        var arguments = new List<string>
        {
            "slice", "-v", "-p", "-j", compiled.ResolvedProfilePath, "-o", engineOutputPath
        };
        AppendCuraOverrides(arguments, request.Overrides);

        // With no object inputs, the request model becomes a single object with an empty id on
        // extruder 0.
        var objectInputs = request.ObjectInputs is { Count: > 0 } ? request.ObjectInputs : [
            new SliceObjectInput(Guid.Empty, request.ModelPath)
        ];
        if (objectInputs.Any(input => input.ExtruderIndex > 0))
        {
            // Worked: objects on extruders 2 and 0 give [0, 2]. Extruder 0 is always included, and
            // a compiled profile lacking any listed definition throws before the engine starts.
            var usedExtruders = objectInputs.Select(input => input.ExtruderIndex)
                .Append(0)
                .Distinct()
                .Order()
                .ToArray();
            foreach (var extruderIndex in usedExtruders)
            {
                if (!compiled.ExtruderProfilePaths.TryGetValue(extruderIndex, out var extruderProfilePath))
                {
                    throw new InvalidOperationException(
                        $"当前 Cura Profile 没有喷头 {extruderIndex + 1} 的 extruder definition。");
                }
                arguments.Add($"-e{extruderIndex}");
                arguments.Add("-j");
                arguments.Add(extruderProfilePath);
            }
        }
        for (var objectIndex = 0; objectIndex < objectInputs.Count; objectIndex++)
        {
            var input = objectInputs[objectIndex];
            // Each object is staged as object-000.stl, object-001.stl and so on. Validation caps
            // objects at 256, so three digits always suffice.
            var stagedModelPath = StageModelForEngine(input.ModelPath, jobDirectory, $"object-{objectIndex:D3}.stl");
            arguments.Add($"-e{input.ExtruderIndex}");
            arguments.Add("-l");
            arguments.Add(stagedModelPath);
            AppendCuraOverrides(arguments, input.Overrides);
        }
        // The compiled profile path is returned as the job's profile path for the result and
        // diagnostics.
        return (_installation.CuraEnginePath, arguments, compiled.ResolvedProfilePath);
    }

    /// <summary>
    /// Compiles Orca printer, process and filament settings into the job directory and adjusts the
    /// object inputs from the compiled process JSON. It composes custom G-code when layer events
    /// exist, stages either a 3MF or a single STL, and returns the Orca command line.
    /// snappedLayerEvents is set only in the layer-event branch. requiredMotionBlock always comes
    /// from the compiled profile.
    /// </summary>
    private (string ExecutablePath, IReadOnlyList<string> Arguments, string ProfilePath) PrepareOrca(
        SliceRequest request,
        string jobDirectory,
        string engineOutputPath,
        CancellationToken cancellationToken,
        out IReadOnlyList<OrcaSnappedLayerEvent>? snappedLayerEvents,
        out string? requiredMotionBlock)
    {
        // This out value is assigned up front so it is defined on every path. Only the layer-event
        // branch below replaces it.
        snappedLayerEvents = null;
        // Orca needs a printer profile. The throw happens while Compile's arguments are evaluated,
        // before anything is compiled.
        var compiled = _orcaProfileCompiler.Compile(request.PrinterProfileDirectory, request.QualityProfile,
            request.MaterialProfile, request.PrinterProfile ?? throw new ArgumentException("Orca printer profile is required."),
            Path.Combine(jobDirectory, "orca-profiles"), request.Overrides, request.PrinterOverrides,
            request.FilamentOverrides, request.FilamentProfiles, request.FilamentColors,
            request.ObjectInputs?.Select(input => input.Overrides));
        requiredMotionBlock = compiled.RequiredMotionBlock;
        string? customGCodePath = null;
        var objectInputs = request.ObjectInputs;
        // The process JSON is parsed once and disposed at the end of this block. The raft-defaults
        // lookup delegate reads from it, so every use of it must happen inside the block.
        using (var process = JsonDocument.Parse(File.ReadAllText(compiled.ProcessPath)))
        {
            if (objectInputs is not null)
            {
                var jobConstraints = compiled.JobConstraints;
                if (jobConstraints is not null)
                {
                    // Job constraints are applied before raft defaults, so the raft step sees the
                    // already-constrained objects.
                    objectInputs = jobConstraints.ApplyToObjects(
                        objectInputs, process.RootElement);
                }
                // The lookup delegate returns a process property's ToString text, or null when the
                // key is absent.
                objectInputs = OrcaRaftDefaults.ApplyToObjects(
                    objectInputs,
                    request.Overrides,
                    key => process.RootElement.TryGetProperty(key, out var value)
                        ? value.ToString()
                        : null);
            }
            // The raft geometry is checked against the Orca runtime even when there are no object
            // inputs.
            OrcaRaftGeometryContract.Validate(
                process.RootElement,
                _installation.OrcaRuntime);

            if (request.LayerEvents is { Count: > 0 } layerEvents)
            {
                using var printer = JsonDocument.Parse(File.ReadAllText(compiled.PrinterPath));
                // nozzle_diameter is flattened to comma-joined text before parsing. Worked:
                // ["0.4","0.6"] gives "0.4,0.6", a number array [0.4] gives "0.4", a plain string
                // is used as is, and a missing key yields an empty list.
                var nozzleDiameters = printer.RootElement.TryGetProperty(
                    "nozzle_diameter",
                    out var diameter)
                    ? OrcaLayerEvents.ParseNumbers(
                        diameter.ValueKind == JsonValueKind.Array
                            ? string.Join(',', diameter.EnumerateArray().Select(
                                item => item.ValueKind == JsonValueKind.String
                                    ? item.GetString()
                                    : item.GetRawText()))
                            : diameter.ValueKind == JsonValueKind.String
                                ? diameter.GetString()
                                : diameter.GetRawText())
                    : [];
                // The composer returns the custom G-code JSON plus the events as actually placed.
                // The latter are kept for the placement check after slicing.
                var (customGCodeJson, snapped) = OrcaLayerEvents.Compose(
                    process.RootElement, layerEvents, nozzleDiameters);
                snappedLayerEvents = snapped;
                customGCodePath = Path.Combine(jobDirectory, "custom-gcodes.json");
                File.WriteAllText(customGCodePath, customGCodeJson);
            }
        }
        // The compiled settings are saved for diagnostics before material slots are validated, so
        // a rejected job still records them.
        SlicingDiagnosticSettings.Save(jobDirectory, compiled, request);
        // Material slots are checked against the request's original object inputs, not against the
        // constrained list used for staging.
        ValidateOrcaMaterialSlots(request.ObjectInputs, compiled.MaterialSlotCount);
        var projectSettingsPath = OrcaProjectSettingsComposer.TryCompose(
            request.PrinterProfileDirectory, request.PrinterProfile, compiled,
            request.Overrides, request.PrinterOverrides, request.FilamentOverrides);
        // Any non-empty object list is built into model.3mf, even a single object. Otherwise the
        // request model is copied as model.stl. The null-forgiving operator holds because
        // RequiresOrcaJob3mf guarantees a non-empty list.
        var stagedModelPath = RequiresOrcaJob3mf(objectInputs)
            ? _orcaJob3mfBuilder.Build(objectInputs!, Path.Combine(jobDirectory, "model.3mf"),
                projectSettingsPath, cancellationToken)
            : StageModelForEngine(request.ModelPath, jobDirectory, "model.stl");
        var engineOutputDirectory = Path.GetDirectoryName(engineOutputPath)
            ?? throw new InvalidOperationException("Orca 输出路径缺少父目录。");
        var orcaDataDirectory = Path.Combine(jobDirectory, "orca-datadir");
        Directory.CreateDirectory(engineOutputDirectory);
        Directory.CreateDirectory(orcaDataDirectory);
        // Printer and process settings go in one --load-settings value joined by ';', and filament
        // files are joined the same way in one --load-filaments value.
        var arguments = new List<string>
        {
            "--debug", "2",
            "--datadir", orcaDataDirectory,
            "--load-settings", compiled.PrinterPath + ";" + compiled.ProcessPath,
            "--load-filaments", string.Join(';', compiled.FilamentPaths)
        };
        // Display colours are passed only when more than one filament is compiled.
        if (compiled.FilamentPaths.Count > 1)
        {
            // Orca's slice CLI requires an explicit filament display color for every active
            // extruder.
            var filamentDisplayColors = NormalizeOrcaFilamentColors(
                request.FilamentColors, compiled.FilamentPaths.Count);
            arguments.Add("--filament-colour");
            arguments.Add(string.Join(';', filamentDisplayColors));
        }
        if (customGCodePath is not null)
        {
            arguments.Add("--load-custom-gcodes");
            arguments.Add(customGCodePath);
        }
        // The staged model path is the last argument, after the slice and output-directory
        // options.
        arguments.AddRange(["--slice", "0", "--outputdir", engineOutputDirectory,
            stagedModelPath]);
        // The compiled process file is reported as the job's profile path.
        return (_installation.OrcaSlicerPath, arguments, compiled.ProcessPath);
    }

    /// <summary>
    /// Returns exactly filamentCount colours, or an empty list when the count is zero or negative.
    /// Worked: colours ["#ff00aa", "red"] with a count of 3 give ["#FF00AA", fallback[1],
    /// fallback[2]]. An invalid or missing entry takes the fallback at its own index modulo 8, so a
    /// ninth filament reuses fallback[0].
    /// </summary>
    internal static IReadOnlyList<string> NormalizeOrcaFilamentColors(
        IReadOnlyList<string>? colors,
        int filamentCount)
    {
        if (filamentCount <= 0)
        {
            return [];
        }
        var fallback = new[]
        {
            "#26B8AE", "#20242B", "#F59E0B", "#EF4444",
            "#3B82F6", "#8B5CF6", "#22C55E", "#F97316"
        };
        var normalized = new string[filamentCount];
        for (var index = 0; index < filamentCount; index++)
        {
            var candidate = colors is not null && index < colors.Count
                ? colors[index]
                : null;
            normalized[index] = IsOrcaHexColor(candidate)
                ? candidate!.ToUpperInvariant()
                : fallback[index % fallback.Length];
        }
        return normalized;
    }

    /// <summary>
    /// Accepts only '#' followed by six hex digits in either case. "#FFF", "FF00AA" and null are
    /// rejected.
    /// </summary>
    private static bool IsOrcaHexColor(string? value)
    {
        return value is { Length: 7 } && value[0] == '#'
               && value[1..].All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Throws InvalidDataException on the first problem found. The compiled filament count must be
    /// between 1 and 8. Each object's extruder must be below that count. Each facet's height band
    /// and subdivision path must be well formed, and each facet's extruder must lie in [0, count).
    /// Worked: with a count of 2, an object on extruder index 2 fails and the message names
    /// material 3.
    /// </summary>
    internal static void ValidateOrcaMaterialSlots(
        IReadOnlyList<SliceObjectInput>? objectInputs,
        int compiledFilamentCount)
    {
        if (compiledFilamentCount <= 0 || compiledFilamentCount > 8)
        {
            throw new InvalidDataException(
                $"Orca 作业耗材数量无效：{compiledFilamentCount}。");
        }
        foreach (var input in objectInputs ?? [])
        {
            if (input.ExtruderIndex >= compiledFilamentCount)
            {
                throw new InvalidDataException(
                    $"对象引用了不存在的耗材 {input.ExtruderIndex + 1}；本次作业只编译了 {compiledFilamentCount} 个耗材。");
            }
            foreach (var facet in input.MaterialFacets ?? [])
            {
                var band = facet.HeightBand;
                // A null height band passes this pattern; only a present band that reports itself
                // invalid is rejected.
                if (band is { IsValid: false })
                {
                    throw new InvalidDataException(
                        $"逐面涂色高度区间无效：三角面 {facet.TriangleIndex}。");
                }
                // The subdivision path may hold at most four characters, each '0' to '3'. Worked:
                // "0312" passes, "01230" is too long, and "04" has an invalid digit. An empty path
                // passes.
                if (facet.SubdivisionPath.Length > 4
                    || facet.SubdivisionPath.Any(c => c is < '0' or > '3'))
                {
                    throw new InvalidDataException(
                        $"逐面涂色细分路径无效：三角面 {facet.TriangleIndex}。");
                }
            }
            // Facet extruders are checked only after every facet of the object passed the band and
            // path checks. A facet failing both reports the band or path error.
            var invalidFacet = (input.MaterialFacets ?? []).FirstOrDefault(facet =>
                facet.ExtruderIndex < 0 || facet.ExtruderIndex >= compiledFilamentCount);
            if (invalidFacet is not null)
            {
                throw new InvalidDataException(
                    $"逐面涂色引用了不存在的耗材 {invalidFacet.ExtruderIndex + 1}；本次作业只编译了 {compiledFilamentCount} 个耗材。");
            }
        }
    }

    /// <summary>
    /// A single object still counts, because any non-empty list is built into a 3MF.
    /// </summary>
    internal static bool RequiresOrcaJob3mf(IReadOnlyList<SliceObjectInput>? objectInputs) =>
        objectInputs is { Count: > 0 };

    private static string StageModelForEngine(string sourcePath, string jobDirectory, string fileName)
    {
        var stagedModelPath = Path.Combine(jobDirectory, fileName);
        // The source is resolved to a full path and the copy overwrites, so rerunning within the
        // same job directory replaces the staged model.
        File.Copy(Path.GetFullPath(sourcePath), stagedModelPath, overwrite: true);
        return stagedModelPath;
    }

    private static void PromoteEngineOutput(string engineOutputPath, string outputPath)
    {
        // An engine can exit with code 0 without writing output. This check turns that case into a
        // clear error instead of a failed copy.
        if (!File.Exists(engineOutputPath))
        {
            throw new InvalidDataException("切片引擎正常退出，但没有生成 G-code 文件。");
        }
        // The final export is never half-written: the engine writes to an isolated job path, the
        // job validates it, and only then replaces the user-selected output file.
        File.Copy(engineOutputPath, Path.GetFullPath(outputPath), overwrite: true);
    }

    /// <summary>
    /// Exposes only the translated message, with the same translation SliceAsync uses for non-zero
    /// exits.
    /// </summary>
    internal static string BuildProcessFailureMessage(
        SlicerProcessResult process,
        IReadOnlyList<string>? engineDiagnostics = null)
        => SlicerFailureTranslator.TranslateProcessFailure(process, engineDiagnostics).Message;

    /// <summary>
    /// Searches the job directory tree for files named 00000.log and keeps the two most recently
    /// written. It takes the last 400 lines of each and drops blank lines, so at most 800 lines are
    /// returned. IO and access errors give an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadEngineDiagnosticLines(string jobDirectory)
    {
        try
        {
            return Directory.EnumerateFiles(jobDirectory, "00000.log", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(2)
                .SelectMany(path => File.ReadLines(path).TakeLast(400))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Rewrites job.json for the given outcome stage. Only IO, access and InvalidOperation errors
    /// are swallowed, including the one raised when a Cura request has no Cura runtime. Any other
    /// exception escapes to the caller. The model is hashed again on every call.
    /// </summary>
    private async Task WriteJobDiagnosticAsync(
        string jobDirectory,
        string jobId,
        DateTimeOffset startedAtUtc,
        string outcome,
        SliceRequest request,
        SlicerProcessResult? process,
        IReadOnlyList<SliceIssue> issues,
        Exception? exception)
    {
        try
        {
            var model = new FileInfo(request.ModelPath);
            // A missing model yields an empty hash and a size of 0 instead of failing the
            // diagnostic.
            var modelHash = model.Exists ? await ComputeSha256Async(model.FullName).ConfigureAwait(false) : string.Empty;
            var settingsHash = ComputeSettingsSha256(request);
            var runtimeDescriptor = request.Engine == SlicerEngineKind.Cura
                ? _installation.CuraRuntime ?? throw new InvalidOperationException("当前安装不包含 CuraEngine。")
                : _installation.OrcaRuntime;
            // objectCount reports 1 when ObjectInputs is null, but an empty list reports 0.
            var payload = new
            {
                schemaVersion = 1,
                jobId,
                startedAtUtc,
                finishedAtUtc = DateTimeOffset.UtcNow,
                outcome,
                engine = request.Engine.ToString(),
                runtimeId = runtimeDescriptor.RuntimeId,
                runtimeVersion = runtimeDescriptor.Version,
                profilePackId = _installation.ProfilePack.ProfilePackId,
                printerProfile = request.PrinterProfile ?? string.Empty,
                materialProfile = request.MaterialProfile,
                qualityProfile = request.QualityProfile,
                modelFileName = model.Name,
                modelFileSizeBytes = model.Exists ? model.Length : 0,
                modelSha256 = modelHash,
                objectCount = request.ObjectInputs?.Count ?? 1,
                settingsSha256 = settingsHash,
                platform = RuntimeInformation.OSDescription,
                architecture = RuntimeInformation.ProcessArchitecture.ToString(),
                exitCode = process?.ExitCode,
                durationMs = process is null ? null : (long?)process.Duration.TotalMilliseconds,
                estimatedPeakBytes = process?.EstimatedPeakBytes,
                approvedPeakBytes = process?.ApprovedPeakBytes,
                observedPeakBytes = process?.ObservedPeakBytes,
                issues = issues.Select(issue => new
                {
                    issue.Code,
                    severity = issue.Severity.ToString(),
                    issue.Message,
                    issue.UserTitle,
                    issue.TechnicalDetails
                }),
                exception = exception is null ? null : new
                {
                    type = exception.GetType().FullName,
                    message = exception.Message,
                    stackTrace = exception.StackTrace
                },
                filesRetainedForFiveDays = new[]
                {
                    "job.json",
                    "stdout.log",
                    "stderr.log",
                    "00000.log"
                }
            };
            var path = Path.Combine(jobDirectory, "job.json");
            // Writing to a temporary file and then moving it over job.json means a reader sees
            // either the previous or the new complete file. A failed write leaves the earlier
            // manifest in place.
            var temporaryPath = path + ".tmp";
            await File.WriteAllTextAsync(temporaryPath, JsonSerializer.Serialize(payload,
                new JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(false);
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception writeException) when (writeException is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A diagnostic manifest must never turn a completed slice into a user-visible failure.
        }
    }

    private static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream).ConfigureAwait(false);
        // The file hash is returned as 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Concatenates all three override maps, treating null as empty, and sorts by key then value
    /// ordinally. A key present in two maps appears twice. Layer events follow in request order,
    /// and their heights use round-trip "R" formatting. Worked: overrides {b=2, a=1} plus one event
    /// at 1.5 with command cmd give the text "a=1\nb=2\nlayer_event=1.5|cmd". That text is hashed
    /// as UTF-8 to lowercase hex.
    /// </summary>
    internal static string ComputeSettingsSha256(SliceRequest request)
    {
        var merged = (request.Overrides ?? new Dictionary<string, string>())
            .Concat(request.PrinterOverrides ?? new Dictionary<string, string>())
            .Concat(request.FilamentOverrides ?? new Dictionary<string, string>())
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ThenBy(pair => pair.Value, StringComparer.Ordinal);
        var layerEventLines = (request.LayerEvents ?? [])
            .Select(item => FormattableString.Invariant(
                $"layer_event={item.Height:R}|{item.Command}"));
        var canonical = string.Join("\n", merged.Select(pair => pair.Key + "=" + pair.Value)
            .Concat(layerEventLines));
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Checks run in order and the first failure throws, so a missing model is reported before a
    /// wrong extension. The last step creates the output's parent directory as a side effect.
    /// </summary>
    private static void ValidateRequest(SliceRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!File.Exists(request.ModelPath))
        {
            throw new FileNotFoundException("STL model was not found.", request.ModelPath);
        }

        if (!Directory.Exists(request.PrinterProfileDirectory))
        {
            throw new DirectoryNotFoundException(request.PrinterProfileDirectory);
        }

        if (!Path.GetExtension(request.ModelPath).Equals(".stl", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("The first desktop milestone accepts STL input only.");
        }

        // Layer events are accepted only for Orca, and their own validation runs only when at
        // least one event is given.
        if (request.LayerEvents is { Count: > 0 })
        {
            if (request.Engine != SlicerEngineKind.Orca)
            {
                throw new NotSupportedException("按高度暂停换丝只支持 Orca 引擎。");
            }
            OrcaLayerEvents.Validate(request.LayerEvents);
        }

        // More than 256 object inputs are rejected; this bound keeps the staged Cura file names
        // within three digits.
        if (request.ObjectInputs is not null && request.ObjectInputs.Count > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(request),
                "A slice job accepts at most 256 mesh inputs.");
        }
        foreach (var input in request.ObjectInputs ?? [])
        {
            // A missing file and a non-STL extension are both reported as FileNotFoundException.
            if (!File.Exists(input.ModelPath)
                || !Path.GetExtension(input.ModelPath).Equals(".stl", StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException("Per-mesh STL model was not found.", input.ModelPath);
            }

            // Extruder indices from 0 to 15 pass here. For Orca jobs, material-slot validation
            // later limits them to the compiled filament count, at most 8.
            if (input.ExtruderIndex is < 0 or > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(request),
                    "Per-mesh extruder index must be between 0 and 15.");
            }
            if ((input.SupportFacets ?? []).Any(facet => facet.TriangleIndex < 0))
            {
                throw new ArgumentOutOfRangeException(nameof(request),
                    "Orca 支撑标记三角面编号不能为负数。");
            }
            // Two support marks on the same triangle index are rejected with
            // InvalidOperationException rather than an out-of-range error.
            if ((input.SupportFacets ?? [])
                .GroupBy(facet => facet.TriangleIndex)
                .Any(group => group.Count() > 1))
            {
                throw new InvalidOperationException(
                    "同一三角面不能同时包含多个 Orca 支撑标记。");
            }
            // An extruder_nr object override must parse as an invariant integer equal to
            // ExtruderIndex. Worked: "1" with index 1 passes, "01" also parses to 1 and passes,
            // and "x" or "2" fails.
            if (input.Overrides?.TryGetValue("extruder_nr", out var objectExtruderText) == true
                && (!int.TryParse(
                        objectExtruderText,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var objectOverrideExtruder)
                    || objectOverrideExtruder != input.ExtruderIndex))
            {
                throw new InvalidOperationException(
                    "Per-mesh extruder_nr 必须与结构化 ExtruderIndex 一致。");
            }
        }

        // An output path with no parent directory, such as a bare root, throws here.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.OutputPath))
            ?? throw new ArgumentException("Output path must include a directory."));
    }

    /// <summary>
    /// Creates a fresh directory for one job and schedules retention cleanup of its root on each
    /// call. The name combines a UTC second-precision timestamp with a 32-hex-digit GUID, so jobs
    /// started in the same second do not collide.
    /// </summary>
    private static string CreateJobDirectory(string outputPath)
    {
        // Jobs for outputs inside the application's ready-artifact folder are kept in a dedicated
        // job root; all other jobs sit next to the user-selected output.
        var activeRoot = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brinelor Desktop Global", "artifacts", "ready"));
        var userDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath))
            ?? throw new ArgumentException("Output path must include a directory.", nameof(outputPath));
        // Only subfolders of the ready folder match, because a separator is appended before
        // comparing. A sibling like "ready2" does not match, and an output placed directly in the
        // ready folder gets a .slice-jobs folder beside it.
        var root = userDirectory.StartsWith(activeRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Brinelor Desktop Global", "slice-jobs")
            : Path.Combine(userDirectory, ".slice-jobs");
        Directory.CreateDirectory(root);
        SlicingStorageRetention.ScheduleCleanup(root, SlicingStorageRetention.JobPolicy);
        var directory = Path.Combine(root, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// The name must be a bare file name, must resolve under the directory and must exist. Worked:
    /// "..\x.def.json" fails the first check because its file name part differs from the whole. The
    /// prefix comparison ignores case.
    /// </summary>
    private static string ResolveApprovedChildFile(string directory, string fileName)
    {
        if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
        {
            throw new ArgumentException("Profile must be a file in the selected machine directory.", nameof(fileName));
        }

        var rootPath = Path.GetFullPath(directory);
        var fullPath = Path.GetFullPath(Path.Combine(rootPath, fileName));
        if (!fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(fullPath))
        {
            throw new FileNotFoundException("Cura profile was not found in selected machine directory.", fullPath);
        }

        return fullPath;
    }

    private static string EnsureExtension(string fileName, string extension)
        => fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? fileName : fileName + extension;

    /// <summary>
    /// Adds one "-s key=value" pair per override, in ordinal key order, so the same overrides
    /// always produce the same argument list. Keys may contain only ASCII letters, digits and
    /// underscores. Values are not checked and travel as a single argument.
    /// </summary>
    private static void AppendCuraOverrides(List<string> arguments, IReadOnlyDictionary<string, string>? overrides)
    {
        if (overrides is null)
        {
            return;
        }

        foreach (var (key, value) in overrides.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(key) || key.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_'))
            {
                throw new ArgumentException("Invalid Cura setting key: " + key, nameof(overrides));
            }

            arguments.Add("-s");
            arguments.Add(key + "=" + value);
        }
    }

    /// <summary>
    /// The out value is left at 0 when the line does not match or the number fails to parse. The
    /// engine kind chooses which pattern is tried.
    /// </summary>
    internal static bool TryParseProgress(SlicerEngineKind engine, string line, out double percent)
    {
        percent = 0;
        var match = engine == SlicerEngineKind.Cura
            ? CuraProgressRegex().Match(line)
            : OrcaProgressRegex().Match(line);
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float,
            CultureInfo.InvariantCulture, out percent);
    }

    /// <summary>
    /// Matches "Progress" anywhere in the line, ignoring case, then lazily takes the first number
    /// directly followed by optional spaces and '%'. Worked: "Progress 3 of 10: 42.5%" yields 42.5,
    /// because 3 and 10 are not followed by '%'.
    /// </summary>
    [GeneratedRegex(@"Progress[^\r\n]*?(\d+(?:\.\d+)?)\s*%", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex CuraProgressRegex();

    /// <summary>
    /// Matches only a number at the start of the line, after optional whitespace, followed by
    /// optional spaces and "=&gt;". Worked: "  35 =&gt; text" yields 35, while "step 35 =&gt; text"
    /// does not match.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d+(?:\.\d+)?)\s*=>", RegexOptions.CultureInvariant)]
    private static partial Regex OrcaProgressRegex();
}
