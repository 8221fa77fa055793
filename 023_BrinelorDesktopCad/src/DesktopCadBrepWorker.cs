/*
 * Runs a CAD boundary-representation program in a separate Python worker process and turns the
 * worker's JSON reply into a display mesh, evidence and selection data. Each public entry point
 * parses or freezes its input and then calls EvaluateCoreAsync. That method admits one request at
 * a time through a shared semaphore and reserves memory budgets. It checks the runtime files
 * against their manifest, starts the worker, sends one length-prefixed request and drains stderr
 * for progress and traces, all under a wall-clock limit. The reply is then checked against the
 * request's identity, source fingerprint and history before ReadMesh builds vertices with normals
 * from AssignVertexNormals.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brinelor.Desktop.Resources;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Stateless apart from the static gate, the memory limit computed when the type is first
/// initialized, and the test-only override.
/// </summary>
public static class DesktopCadBrepWorker
{
    /// <summary>
    /// Upper bound in bytes for a request envelope and in characters for source text, so
    /// 268,435,456 of either.
    /// </summary>
    internal const int MessageLimit = 256 * 1024 * 1024;
    /// <summary>
    /// Half of the memory the GC reports as available, but never below 4 GiB. With 16 GiB reported
    /// this gives 8 GiB; with 6 GiB it gives 4 GiB.
    /// </summary>
    internal static readonly long MemoryLimit = Math.Max(4L * 1024 * 1024 * 1024, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 2);
    /// <summary>
    /// When the worker's memory limit is at least this value, the worker is started with parallel
    /// meshing on. The 16 GiB example above, which gives 8 GiB, reaches it.
    /// </summary>
    internal const long ParallelMeshMemoryLimit = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Budget held for the worker process while it runs. It is lowered to the memory limit when a
    /// test override sets that limit below 768 MiB.
    /// </summary>
    private const long AdmissionReserveBytes = 768L * 1024 * 1024;
    /// <summary>
    /// Failure code from the worker that causes the collected stderr trace tail to be written
    /// through Trace before the exception is thrown.
    /// </summary>
    public const string UnexpectedKernelCode = "KERNEL_UNEXPECTED_ERROR";
    /// <summary>
    /// AsyncLocal, so an override set in one test flow does not leak into concurrent flows; null
    /// means MemoryLimit applies.
    /// </summary>
    internal static readonly AsyncLocal<long?> MemoryLimitOverrideForTests = new();
    /// <summary>
    /// Estimates the bytes that building and sending a request needs, and reserves that much from
    /// the shared budget while the request exists.
    /// </summary>
    internal static long TransferReservationBytes(CadBrepProgram program, string? rawSource, string? previousSource)
    {
        // Counts UTF-16 characters of both sources, not encoded bytes.
        long raw = (rawSource?.Length ?? 0) + (previousSource?.Length ?? 0);
        // When no raw text is given the program is serialized later, so each node is assumed to
        // need about 1 KiB.
        if (rawSource is null) raw += (long)program.Nodes.Count * 1_024;
        // Raw size times 8, clamped to between 16 MiB and 512 MiB. For example, a
        // 1,000,000-character source alone gives 8,000,000, which is raised to 16 MiB. A
        // 100,000,000-character source gives 800,000,000, which is capped at 512 MiB.
        return Math.Clamp(raw * 2L * 4L, 16L * 1024 * 1024, 512L * 1024 * 1024);
    }
    /// <summary>
    /// Linked into the worker's lifetime token. When it runs out, the resulting cancellation is
    /// reported as BREP_WORKER_TIMEOUT rather than as a caller cancellation.
    /// </summary>
    public static TimeSpan WallClock { get; } = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Capacity of one, so at most one worker process runs at a time across every entry point in
    /// the process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, used for both the request
    /// envelope and the response parts.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Evaluates the source and streams a preview mesh for each listed stage node to the present
    /// callback, ending with the program output. The stage list itself is validated in
    /// EvaluateCoreAsync.
    /// </summary>
    public static Task<DesktopCadBrepResult> EvaluateStagesAsync(string runtimeDirectory, string sourceJson, string? previousSourceJson, IReadOnlyList<string> stageNodes, Func<DesktopCadBrepStage, CancellationToken, Task> present, CancellationToken cancellationToken, Guid? localRegionTarget = null, Guid? localTrimTarget = null)
    {
        // Measures length in characters only; the encoded size is bounded later by
        // BoundedMessageStream while the request is built.
        if (sourceJson.Length > MessageLimit || previousSourceJson?.Length > MessageLimit) throw new InvalidDataException("BREP_SOURCE_LIMIT");
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json) ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        return EvaluateCoreAsync(runtimeDirectory, program, sourceJson, previousSourceJson, 0.15, false, null, cancellationToken, null, null, localRegionTarget, null, null, stageNodes, present, null, null, localTrimTarget);
    }
    /// <summary>
    /// Rebuilds a single local region against the previous source; the worker gets a version 5
    /// envelope carrying both sources and the target.
    /// </summary>
    internal static Task<DesktopCadBrepResult> ReplaceLocalRegionAsync(string runtimeDirectory, string sourceJson, string previousSourceJson, Guid target, CancellationToken cancellationToken, bool includeCache = true)
    {
        // An empty target is rejected along with oversized text, so the worker always gets a
        // concrete region id.
        if (sourceJson.Length > MessageLimit || previousSourceJson.Length > MessageLimit || target == Guid.Empty) throw new InvalidDataException("LOCAL_REGION_REPLACEMENT_SCOPE");
        // A JSON null here reaches the ArgumentNullException check at the start of
        // EvaluateCoreAsync.
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json)!;
        return EvaluateCoreAsync(runtimeDirectory, program, sourceJson, previousSourceJson, 0.15, includeCache, null, cancellationToken, localRegionTarget: target);
    }
    /// <summary>
    /// Asks the worker to insert a trim patch at the target; this always builds a version 11
    /// envelope with the cache turned off.
    /// </summary>
    internal static Task<DesktopCadBrepResult> InsertLocalTrimPatchAsync(string runtimeDirectory, string sourceJson, string previousSourceJson, Guid target, CancellationToken cancellationToken)
    {
        if (sourceJson.Length > MessageLimit || previousSourceJson.Length > MessageLimit || target == Guid.Empty) throw new InvalidDataException("LOCAL_PATCH_AUTHORIZATION_SCOPE");
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json)!;
        return EvaluateCoreAsync(runtimeDirectory, program, sourceJson, previousSourceJson, 0.15, false, null, cancellationToken, localTrimTarget: target);
    }
    /// <summary>
    /// Runs an engineering inspection and reads its report from the "engineering" evidence property
    /// of the reply.
    /// </summary>
    public static async Task<DesktopCadBrepEngineeringReport> InspectEngineeringAsync(string runtimeDirectory, string sourceJson, DesktopCadBrepEngineeringRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The request is frozen against this exact source text. The same frozen string is sent to
        // the worker and later handed to Read, so the report is matched to what was requested.
        string frozen = request.Freeze(sourceJson);
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json);
        var result = await EvaluateCoreAsync(runtimeDirectory, program!, sourceJson, null, 0.15, false, null, cancellationToken, engineeringJson: frozen).ConfigureAwait(false);
        // The fingerprint of the source that was actually evaluated goes into the report together
        // with the frozen request.
        return DesktopCadBrepEngineeringReport.Read(result.Evidence.GetProperty("engineering"), result.SourceFingerprint, frozen);
    }
    /// <summary>
    /// Runs an export-deviation inspection and reads the "exportDeviation" evidence property.
    /// </summary>
    public static async Task<DesktopCadBrepExportInspectionReport> InspectExportAsync(string runtimeDirectory, string sourceJson, DesktopCadBrepExportInspectionRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string frozen = request.Freeze();
        // Checks the UTF-8 byte count rather than characters, since one character can take up to
        // three bytes.
        if (Encoding.UTF8.GetByteCount(sourceJson) > MessageLimit) throw new InvalidDataException("BREP_SOURCE_LIMIT");
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json);
        var result = await EvaluateCoreAsync(runtimeDirectory, program!, sourceJson, null, 0.15, false, null, cancellationToken, exportJson: frozen).ConfigureAwait(false);
        return DesktopCadBrepExportInspectionReport.Read(result.Evidence.GetProperty("exportDeviation"), result.SourceFingerprint, frozen);
    }
    /// <summary>
    /// Evaluates an already parsed program; with no raw text, CreateRequest serializes it and the
    /// fingerprint is taken over those serialized bytes.
    /// </summary>
    public static Task<DesktopCadBrepResult> EvaluateAsync(
        string runtimeDirectory,
        CadBrepProgram program,
        double displayChord = .15,
        bool includeCache = true,
        IProgress<int>? completedNodes = null,
        CancellationToken cancellationToken = default) =>
        EvaluateCoreAsync(runtimeDirectory, program, null, null, displayChord, includeCache, completedNodes, cancellationToken);
    /// <summary>
    /// Evaluates raw source JSON. The fingerprint is taken over this text's UTF-8 bytes, not over a
    /// reserialized program.
    /// </summary>
    public static Task<DesktopCadBrepResult> EvaluateSourceAsync(
        string runtimeDirectory,
        string sourceJson,
        double displayChord = .15,
        bool includeCache = true,
        IProgress<int>? completedNodes = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceJson);
        // The character check runs first because it is cheap; the byte count also catches text
        // that is short in characters but multi-byte when encoded.
        if (sourceJson.Length > MessageLimit || Encoding.UTF8.GetByteCount(sourceJson) > MessageLimit)
            throw new InvalidDataException("BREP_SOURCE_LIMIT");
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        return EvaluateCoreAsync(runtimeDirectory, program, sourceJson, null, displayChord, includeCache, completedNodes, cancellationToken);
    }
    /// <summary>
    /// Like EvaluateSourceAsync with a caller-chosen chord, but the reply is rejected if the worker
    /// marked its preview as coarsened.
    /// </summary>
    public static Task<DesktopCadBrepResult> EvaluateExactMeshAsync(
        string runtimeDirectory,
        string sourceJson,
        double chord,
        bool includeCache = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceJson);
        if (sourceJson.Length > MessageLimit || Encoding.UTF8.GetByteCount(sourceJson) > MessageLimit)
            throw new InvalidDataException("BREP_SOURCE_LIMIT");
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        // The chord must still fall within the 0.001 to 2 range enforced by EvaluateCoreAsync.
        return EvaluateCoreAsync(runtimeDirectory, program, sourceJson, null, chord, includeCache, null, cancellationToken, requireExactMesh: true);
    }
    /// <summary>
    /// Rebuilds against a previous source. The reply must carry a rebuildProof whose two
    /// fingerprints match the current and previous sources.
    /// </summary>
    public static Task<DesktopCadBrepResult> RebuildSourceAsync(
        string runtimeDirectory,
        string sourceJson,
        string previousSourceJson,
        double displayChord = .15,
        IProgress<int>? completedNodes = null,
        CancellationToken cancellationToken = default,
        bool includeCache = true)
    {
        if (sourceJson.Length > MessageLimit || previousSourceJson.Length > MessageLimit)
            throw new InvalidDataException("BREP_SOURCE_LIMIT");
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        return EvaluateCoreAsync(
            runtimeDirectory, program, sourceJson, previousSourceJson, displayChord, includeCache, completedNodes, cancellationToken);
    }
    /// <summary>
    /// Previews a rebinding proposal: the proposal's source is evaluated against the previous
    /// source with its TargetInstance sent as the single replacement target.
    /// </summary>
    public static Task<DesktopCadBrepResult> PreviewReplacementAsync(
        string runtimeDirectory,
        DesktopCadBrepRebindingProposal proposal,
        string previousSourceJson,
        CancellationToken cancellationToken = default,
        bool includeCache = true)
    {
        if (proposal.SourceJson.Length > MessageLimit || previousSourceJson.Length > MessageLimit)
            throw new InvalidDataException("BREP_SOURCE_LIMIT");
        var program = JsonSerializer.Deserialize<CadBrepProgram>(
                          proposal.SourceJson,
                          Json)
                      ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        // TargetInstance is passed in the replacement slot, so CreateRequest builds a version 3
        // envelope unless an earlier branch there applies.
        return EvaluateCoreAsync(
            runtimeDirectory,
            program,
        proposal.SourceJson,
            previousSourceJson,
            0.15,
            includeCache,
            null,
            cancellationToken,
            proposal.TargetInstance);
    }
    /// <summary>
    /// Measures continuity between frozen face pairs and reads the result from the "continuity"
    /// evidence property.
    /// </summary>
    public static async Task<DesktopCadBrepContinuityReport> InspectContinuityAsync(
        string runtimeDirectory, string sourceJson, DesktopCadBrepSelection selection,
        IReadOnlyList<string> keys, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Copies the keys, so later changes to the caller's list cannot make the pairs that were
        // sent differ from the keys used to read the report.
        string[] frozenKeys = keys.ToArray();
        // Face pairs are resolved against this source and selection before any worker runs.
        var pairs = DesktopCadBrepContinuityReport.Freeze(sourceJson, selection, frozenKeys);
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json);
        var result = await EvaluateCoreAsync(
                runtimeDirectory, program!, sourceJson, null, .15, false, null, cancellationToken, continuityPairs: pairs).ConfigureAwait(false);
        return DesktopCadBrepContinuityReport.Read(
            result.Evidence.GetProperty("continuity"), result.SourceFingerprint, frozenKeys);
    }
    /// <summary>
    /// Runs a diagnostic for one face and reads the "surfaceDiagnostic" evidence property.
    /// </summary>
    public static async Task<DesktopCadBrepSurfaceDiagnostic> InspectSurfaceDiagnosticAsync(
        string runtimeDirectory, string sourceJson, DesktopCadBrepSelection selection, DesktopCadBrepFaceReference face,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The frozen face reference is both the request field and the key for reading the result.
        var frozen = DesktopCadBrepSurfaceDiagnostic.Freeze(sourceJson, selection, face);
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json);
        var result = await EvaluateCoreAsync(
                runtimeDirectory, program!, sourceJson, null, .15, false, null, cancellationToken, surfaceDiagnosticFace: frozen).ConfigureAwait(false);
        return DesktopCadBrepSurfaceDiagnostic.Read(
            result.Evidence.GetProperty("surfaceDiagnostic"), result.SourceFingerprint, frozen);
    }
    /// <summary>
    /// Evaluates the requested surface samples and reads the "surfaceSamples" evidence property.
    /// </summary>
    public static async Task<DesktopCadBrepSurfaceSampleReport> InspectSurfaceSamplesAsync(
        string runtimeDirectory, string sourceJson, IReadOnlyList<DesktopCadBrepSurfaceSample> samples,
        CancellationToken cancellationToken = default)
    {
        var frozen = DesktopCadBrepSurfaceSampleReport.Freeze(sourceJson, samples);
        var program = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json);
        var result = await EvaluateCoreAsync(
                runtimeDirectory, program!, sourceJson, null, .15, false, null, cancellationToken, surfaceSamples: frozen).ConfigureAwait(false);
        return DesktopCadBrepSurfaceSampleReport.Read(
            result.Evidence.GetProperty("surfaceSamples"), result.SourceFingerprint, frozen);
    }
    /// <summary>
    /// Shared path for every entry point. It validates the input, builds the envelope and verifies
    /// the runtime. It then starts the worker, exchanges framed messages and checks the reply
    /// before turning it into a result. The optional arguments pick the kind of request in
    /// CreateRequest; at most one of them is expected to be set.
    /// </summary>
    private static async Task<DesktopCadBrepResult> EvaluateCoreAsync(
        string runtimeDirectory,
        CadBrepProgram program,
        string? rawSource,
        string? previousSource,
        double displayChord,
        bool includeCache,
        IProgress<int>? completedNodes,
        CancellationToken cancellationToken,
        Guid? replacement = null,
        DesktopCadBrepFaceReference[][]? continuityPairs = null,
        Guid? localRegionTarget = null,
        DesktopCadBrepSurfaceSample[]? surfaceSamples = null,
        DesktopCadBrepFaceReference? surfaceDiagnosticFace = null,
        IReadOnlyList<string>? stageNodes = null,
        Func<DesktopCadBrepStage, CancellationToken, Task>? presentStage = null,
        string? engineeringJson = null,
        string? exportJson = null,
        Guid? localTrimTarget = null,
        bool requireExactMesh = false)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Runs before the gate is taken, so an invalid program is rejected without waiting behind
        // another evaluation.
        program.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("BREP_PLATFORM_UNSUPPORTED");
        // IsFinite rejects NaN and infinities, which the plain comparisons would not; the bounds
        // themselves are inclusive.
        if (!double.IsFinite(displayChord) || displayChord < .001 || displayChord > 2)
            throw new ArgumentOutOfRangeException(nameof(displayChord));
        // All later work, including budget reservations and the worker process, happens while this
        // single slot is held.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Held until the end of the try block, so the budget covers request building, the
            // envelope copy and the whole exchange.
            using var transferBudget = ResourceBudget.Shared.Reserve(
                TransferReservationBytes(program, rawSource, previousSource),
                "BrepTransfer",
                cancellationToken);
            // Serialization and SHA-256 hashing are CPU-bound, so they run on the thread pool and
            // stay cancellable.
            var request = await Task.Run(() =>
                    CreateRequest(
                        program,
                        rawSource,
                        previousSource,
                        displayChord,
                        includeCache,
                        cancellationToken,
                        replacement,
                        continuityPairs,
                        localRegionTarget,
                        surfaceSamples,
                        surfaceDiagnosticFace,
                        engineeringJson,
                        exportJson,
                        localTrimTarget),
                    cancellationToken)
                .ConfigureAwait(false);
            Guid requestId = request.Id;
            if (stageNodes is not null)
            {
                // A staged request needs a callback and one to three distinct node ids, each
                // present in the program, with the program output last. For example, nodes [a, b,
                // out] pass only when out equals program.Output.
                if (presentStage is null || stageNodes.Count is < 1 or > 3 ||
                    stageNodes.Distinct(StringComparer.Ordinal).Count() != stageNodes.Count ||
                    stageNodes.Any(node => program.Nodes.All(candidate => candidate.Id != node)) ||
                    stageNodes[^1] != program.Output)
                    throw new InvalidDataException("BREP_STAGE_REQUEST");
                // The finished envelope is parsed again so it can be nested as the source of a
                // version 8 evaluate-staged wrapper. The request id and fingerprint stay those of
                // the inner envelope.
                using var probe = JsonDocument.Parse(request.Data);
                request = request with
                {
                    Data = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        version = 8, requestId, operation = "evaluate-staged", source = probe
                        .RootElement, nodes = stageNodes
                    })
                };
                // Wrapping adds bytes, so the size limit is checked again after wrapping.
                if (request.Data.Length > MessageLimit)
                    throw new InvalidDataException("BREP_SOURCE_LIMIT");
            }
            // May return null; every later use is null-conditional, and a null value also selects
            // the plain macOS launch script.
            var performance = DesktopCadBrepPerformance.Start(requestId, request.Fingerprint);
            // Verifies the runtime against its manifest on every call and gets the interpreter
            // path to launch.
            string executable = await VerifyRuntimeAsync(runtimeDirectory, cancellationToken).ConfigureAwait(false);
            long memoryLimit = MemoryLimitOverrideForTests.Value ?? MemoryLimit;
            // Reserves the admission amount, not the full limit; BindWorker later lets the budget
            // read the worker's actual private bytes.
            using var workerMemoryBudget = ResourceBudget.Shared.Reserve(
                Math.Min(AdmissionReserveBytes, memoryLimit),
                "BrepWorker",
                cancellationToken);
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = runtimeDirectory
            };
            // Python's -B stops the worker from writing bytecode files into the verified runtime
            // directory.
            startInfo.ArgumentList.Add("-B");
            if (OperatingSystem.IsMacOS())
            {
                // Isolated mode (-I) and no site import (-S) keep user and environment paths out.
                // The inline script therefore adds the bundled site-packages, passed as argv[1],
                // to sys.path itself.
                startInfo.ArgumentList.Add("-I");
                startInfo.ArgumentList.Add("-S");
                startInfo.ArgumentList.Add("-c");
                // Without performance tracking the worker module runs as __main__. With tracking,
                // worker.evaluate is wrapped to print a BREP_PERFORMANCE line to stderr before the
                // worker serves its stdin and stdout. The line carries wall and CPU seconds minus
                // time spent waiting on stage presentation, plus peak resident size.
                startInfo.ArgumentList.Add(
                    performance is null
                        ? "import sys,runpy;sys.path.insert(0,sys.argv[1]);runpy.run_module('brinelor_occt.worker',run_name='__main__')"
                        : "import sys,time,resource,json,os\nsys.path.insert(0,sys.argv[1])\nfrom brinelor_occt import worker\noriginal=worker.evaluate\ndef measured(request,session,*args,**kwargs):\n    began=time.perf_counter();cpu=time.process_time()\n    try:return original(request,session,*args,**kwargs)\n    finally:\n        usage=resource.getrusage(resource.RUSAGE_SELF)\n        callback=kwargs.get('stage_callback');wait=getattr(callback,'wait_seconds',0.0);wait_cpu=getattr(callback,'wait_cpu_seconds',0.0)\n        print('BREP_PERFORMANCE:'+json.dumps(dict(requestId=request['requestId'],pid=os.getpid(),wallSeconds=time.perf_counter()-began-wait,cpuSeconds=time.process_time()-cpu-wait_cpu,presentationWaitSeconds=wait,processPeakResidentBytes=usage.ru_maxrss)),file=sys.stderr,flush=True)\nworker.evaluate=measured\nworker.serve(sys.stdin.buffer,sys.stdout.buffer)");
                startInfo.ArgumentList.Add(Path.Combine(runtimeDirectory, "Lib", "site-packages"));
            }
            else
            {
                // On Windows the worker module runs with -m from the interpreter in the runtime
                // directory, which is also the working directory.
                startInfo.ArgumentList.Add("-m");
                startInfo.ArgumentList.Add("brinelor_occt.worker");
            }
            // Removing these variables keeps host Python settings from changing which modules the
            // worker loads.
            startInfo.Environment.Remove("PYTHONPATH");
            startInfo.Environment.Remove("PYTHONHOME");
            // For example, a 6 GiB limit gives "0" and an 8 GiB limit gives "1".
            startInfo.Environment["BRINELOR_BREP_PARALLEL_MESH"] = memoryLimit >= ParallelMeshMemoryLimit ? "1" : "0";
            long performanceStarted = Stopwatch.GetTimestamp();
            using Process process = Process.Start(startInfo) ?? throw new IOException("BREP_WORKER_START_FAILED");
            // Captured for the stage callback, so each stage preview carries the fingerprint of
            // the source being evaluated.
            string fingerprint = request.Fingerprint;
            double presentMilliseconds = 0;
            // Builds a stage from one frame and times the caller's presentation. The total goes
            // into the timing record so presentation waits can be told apart from worker time.
            async Task ReadStageAsync(JsonElement frame, CancellationToken token)
            {
                var stage = new DesktopCadBrepStage(
                    frame.GetProperty("sequence").GetInt32(),
                    frame.GetProperty("node").GetString(),
                    ReadMesh(frame.GetProperty("preview"), token),
                    fingerprint);
                long presentStarted = Stopwatch.GetTimestamp();
                await presentStage!(stage, token).ConfigureAwait(false);
                presentMilliseconds += Stopwatch.GetElapsedTime(presentStarted).TotalMilliseconds;
            }
            // Cancelled by the caller, by the 30-minute wall clock, or by the memory and
            // diagnostics watchers, which stops all pending pipe I/O.
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            lifetime.CancelAfter(WallClock);
            OwnedWorkerMemoryLimit? attached = null;
            Task? memoryProbe = null;
            Task? diagnostics = null;
            StringBuilder stderrTail = new();
            Exception? memoryFailure = null;
            try
            {
                // Applies the memory limit to the started process; BindWorker then reads the
                // group's private bytes through this attachment.
                attached = OwnedWorkerMemoryLimit.Attach(process, memoryLimit);
                workerMemoryBudget.BindWorker(process, () => attached.ReadGroupPrivateBytes(process));
                // macOS also gets a poll every 20 ms that compares private bytes to the limit. Its
                // loop ends quietly when the lifetime token is cancelled.
                if (OperatingSystem.IsMacOS())
                    memoryProbe = Task.Run(async () =>
                    {
                        try
                        {
                            while (!process.HasExited)
                            {
                                if (OwnedWorkerMemoryLimit.ReadPrivateBytes(process) > memoryLimit)
                                    throw new IOException("BREP_WORKER_MEMORY_LIMIT");
                                await Task.Delay(20, lifetime.Token).ConfigureAwait(false);
                            }
                        }
                        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                        catch (Exception exception)
                        {
                            // Any probe failure is stored as an IOException. The exchange is then
                            // cancelled and the process tree killed, and the catch filter below
                            // reports this failure instead of the cancellation it causes.
                            memoryFailure = exception as IOException ?? new IOException("BREP_WORKER_MEMORY_PROBE", exception);
                            lifetime.Cancel();
                            if (!process.HasExited) process.Kill(true);
                        }
                    });
                // Reads stderr for the whole exchange, turning completion lines into progress and
                // collecting trace text for the unexpected-kernel report.
                diagnostics = Task.Run(async () =>
                {
                    try
                    {
                        await DrainDiagnosticsAsync(
                            process.StandardError.BaseStream,
                            completedNodes,
                            lifetime.Token,
                            performance,
                            process.Id,
                            stderrTail).ConfigureAwait(false);
                    }
                    catch (InvalidDataException exception)
                    {
                        // A diagnostics limit ends the exchange and the worker at once.
                        memoryFailure ??= exception;
                        // ??= keeps a memory failure that was recorded first.
                        lifetime.Cancel();
                        if (!process.HasExited) process.Kill(true);
                    }
                });
                // Every request frame is a 4-byte little-endian length followed by the envelope
                // bytes.
                byte[] length = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(length, request.Data.Length);
                await process.StandardInput.BaseStream.WriteAsync(
                    length, lifetime.Token).ConfigureAwait(false);
                await process.StandardInput.BaseStream.WriteAsync(request.Data, lifetime.Token).ConfigureAwait(false);
                await process.StandardInput.BaseStream.FlushAsync(lifetime.Token).ConfigureAwait(false);
                byte[] bytes;
                // A plain evaluation closes stdin right after the request, so the worker sees end
                // of input, and then reads a single response frame.
                if (stageNodes is null)
                {
                    process.StandardInput.Close();
                    bytes = await DesktopCadBrepResponseFrame.ReadAsync(
                        process.StandardOutput.BaseStream,
                        lifetime.Token).ConfigureAwait(false);
                }
                else bytes = await DesktopCadBrepStageTransport.ReadAsync(
                    process.StandardOutput.BaseStream,
                    process.StandardInput.BaseStream,
                    requestId,
                    fingerprint,
                    stageNodes,
                    request.Data.Length,
                    (frame, token) => ReadStageAsync(frame, token),
                    lifetime.Token,
                    process.StandardInput.Close).ConfigureAwait(false);
                // The watcher tasks are awaited before the stored failure and the exit code are
                // checked, so a limit hit late in the run is still reported.
                await process.WaitForExitAsync(lifetime.Token).ConfigureAwait(false);
                await diagnostics.ConfigureAwait(false);
                if (memoryProbe is not null) await memoryProbe.ConfigureAwait(false);
                if (memoryFailure is not null) throw memoryFailure;
                if (process.ExitCode != 0)
                    throw new IOException("BREP_WORKER_EXIT");
                // The response must echo protocol version 1 and this request's id; a reply for any
                // other request is rejected.
                using var document = JsonDocument.Parse(bytes);
                var root = document.RootElement;
                if (root.GetProperty("version").GetInt32() != 1 || root.GetProperty("requestId").GetGuid() != request.Id)
                    throw new InvalidDataException("BREP_RESPONSE_IDENTITY");
                // Timing is recorded before the status check, so failed evaluations are measured
                // too.
                DesktopCadBrepTimingScope.Record(
                    performanceStarted, presentMilliseconds,
                    root.TryGetProperty("timing", out var timing) ? timing : null);
                // Any status other than "success" becomes a DesktopCadBrepException with the
                // worker's code and node. An edge failure is validated before it is attached, and
                // details go through BoundDetails.
                if (root.GetProperty("status").GetString() != "success")
                {
                    if (root.GetProperty("code").GetString() == UnexpectedKernelCode)
                        Trace.TraceError("BREP kernel unexpected error: {0}", stderrTail.ToString());
                    CadBrepEdgeFailure? edgeFailure = root.TryGetProperty("edgeFailure", out var edge)
                        ? edge.Deserialize<CadBrepEdgeFailure>(Json)
                        : null;
                    edgeFailure?.Validate();
                    throw new DesktopCadBrepException(
                            root.GetProperty("code").GetString() ?? "BREP_FAILURE",
                            root.GetProperty("node").GetString())
                        {
                            EdgeFailure = edgeFailure,
                            Details = root.TryGetProperty("details", out var details)
                                ? DesktopCadBrepException.BoundDetails(details)
                                : null
                        };
                }
                // The runtime contract check and the fingerprint match come before any result data
                // is read.
                DesktopCadBrepRuntimeContract.ValidateResponse(root);
                if (root.GetProperty("sourceFingerprint").GetString() != fingerprint)
                    throw new InvalidDataException("BREP_RESPONSE_SOURCE");
                // With a previous source, the reply must prove it rebuilt from exactly that
                // history. Both fingerprints in rebuildProof must match, or BREP_RESPONSE_HISTORY
                // is thrown.
                if (previousSource is not null &&
                    (!root.TryGetProperty("rebuildProof", out var rebuildProof) ||
                     rebuildProof.GetProperty("sourceFingerprint")
                         .GetString() != fingerprint ||
                     rebuildProof.GetProperty(
                             "previousSourceFingerprint")
                         .GetString() !=
                     CadBrepDocumentState.Fingerprint(previousSource)))
                    throw new InvalidDataException("BREP_RESPONSE_HISTORY");
                // The cache is decoded only to validate it against the fingerprint and kernel
                // name; the decoded value is not kept here.
                if (includeCache)
                {
                    var cache = JsonSerializer.Deserialize<CadBrepCacheEnvelope>(
                        root.GetProperty("cache"),
                        Json) ?? throw new InvalidDataException("BREP_CACHE_MISSING");
                    cache.ValidateAndDecode(fingerprint, root.GetProperty("kernel").GetString() ?? "");
                }
                // Only the presence of a "coarsened" property is checked, not its value.
                if (requireExactMesh && root.GetProperty("preview").TryGetProperty("coarsened", out _))
                    throw new InvalidDataException("PREVIEW_MESH_LIMIT");
                var mesh = ReadMesh(root.GetProperty("preview"), cancellationToken);
                var selection = root.TryGetProperty("selection", out var selectionElement)
                    ? DesktopCadBrepSelection.Read(selectionElement, program, fingerprint)
                    : null;
                // Clone detaches the root from the JsonDocument, which is disposed when this
                // method returns, so the evidence stays readable.
                return new DesktopCadBrepResult(mesh, fingerprint, root.Clone(), selection);
            }
            catch (Exception) when (memoryFailure is not null && !cancellationToken.IsCancellationRequested)
            {
                throw memoryFailure;
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("BREP_WORKER_TIMEOUT", exception);
            }
            finally
            {
                // Cleanup runs on every path: kill the tree, wait without a token so the exit is
                // observed, then cancel lifetime so the macOS probe loop stops.
                if (!process.HasExited)
                    process.Kill(true);
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                lifetime.Cancel();
                if (memoryProbe is not null)
                    await memoryProbe.ConfigureAwait(false);
                try
                {
                    // Cancellation from the diagnostics reader is expected here, since lifetime
                    // was just cancelled.
                    if (diagnostics is not null)
                        try
                        {
                            await diagnostics.ConfigureAwait(false);
                        } catch (OperationCanceledException) { }
                }
                finally
                {
                    workerMemoryBudget.Dispose();
                    attached?.Dispose();
                    performance?.Finish(process.Id, process.ExitCode);
                }
            }
        }
        finally
        {
            // Released only after the process has exited and every watcher has finished, so the
            // next request never overlaps a dying worker.
            Gate.Release();
        }
    }
    /// <summary>
    /// Id is the envelope's requestId, Fingerprint the SHA-256 of the source bytes, and Data the
    /// serialized envelope.
    /// </summary>
    private sealed record RequestPayload(Guid Id, string Fingerprint, byte[] Data);
    /// <summary>
    /// In-memory buffer that checks cancellation on every write and refuses any write that would
    /// push it past MessageLimit.
    /// </summary>
    private sealed class BoundedMessageStream : MemoryStream
    {
        private readonly CancellationToken token;
        public BoundedMessageStream(CancellationToken token) => this.token = token;
        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count); base.Write(buffer, offset, count);
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length); base.Write(buffer);
        }
        private void Check(int count)
        {
            token.ThrowIfCancellationRequested();
            // Compared against the remaining room, so the sum cannot overflow. For example, at
            // position MessageLimit minus 10, an 11-byte write throws and a 10-byte write fits.
            if (count > MessageLimit - Position) throw new InvalidDataException("BREP_MESSAGE_LIMIT");
        }
    }
    /// <summary>
    /// Builds the worker envelope. The source bytes are fingerprinted, and one envelope shape is
    /// chosen by a fixed priority: trim 11, export 10, engineering 9, surface diagnostic 7, surface
    /// samples 6, local region 5, continuity 4, replacement 3, then 1 without history or 2 with it.
    /// Only the first matching option is sent.
    /// </summary>
    private static RequestPayload CreateRequest(
        CadBrepProgram program,
        string? rawSource,
        string? previousSource,
        double chord,
        bool includeCache,
        CancellationToken token,
        Guid? replacement,
        DesktopCadBrepFaceReference[][]? continuityPairs,
        Guid? localRegionTarget,
        DesktopCadBrepSurfaceSample[]? surfaceSamples,
        DesktopCadBrepFaceReference? surfaceDiagnosticFace,
        string? engineeringJson,
        string? exportJson,
        Guid? localTrimTarget)
    {
        using var buffer = new BoundedMessageStream(token);
        // The fingerprint is taken over these exact bytes: the serialized program, or the UTF-8 of
        // the raw source as given.
        if (rawSource is null)
            JsonSerializer.Serialize(buffer, program, Json);
        else
            buffer.Write(Encoding.UTF8.GetBytes(rawSource));
        byte[] bytes = buffer.ToArray();
        // The source travels in the envelope as a string decoded from the same hashed bytes.
        string sourceText = Encoding.UTF8.GetString(bytes);
        // Lowercase hex SHA-256; the reply's sourceFingerprint must equal this string.
        string fingerprint = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var envelopeId = Guid.NewGuid();
        // The envelope goes through the same size limit as the source, since it embeds the source
        // plus the previous source or inspection text.
        using var envelope = new BoundedMessageStream(token);
        // Trim, export, engineering, diagnostic, sample and continuity envelopes always set
        // includeCache to false. Only versions 1, 2, 3 and 5 pass the caller's value on.
        if (localTrimTarget.HasValue)
            JsonSerializer.Serialize(envelope, new
            {
                version = 11, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15, includeCache = false,
                previousSource,
                previousSourceFingerprint = CadBrepDocumentState.Fingerprint(previousSource!), localTrimTarget = localTrimTarget.GetValueOrDefault()
            }, Json);
        else if (exportJson is not null)
            JsonSerializer.Serialize(envelope, new
            {
                version = 10, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15, includeCache = false,
                exportInspection = exportJson, exportInspectionFingerprint = CadBrepDocumentState.Fingerprint(exportJson)
            }, Json);
        else if (engineeringJson is not null)
            JsonSerializer.Serialize(envelope, new
            {
                version = 9, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15, includeCache = false,
                engineeringInspection = engineeringJson,
                engineeringInspectionFingerprint = CadBrepDocumentState.Fingerprint(engineeringJson)
            }, Json);
        else if (surfaceDiagnosticFace is not null)
            JsonSerializer.Serialize(envelope, new
            {
                version = 7, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15,
                includeCache = false, surfaceDiagnosticFace
            }, Json);
        else if (surfaceSamples is not null)
            JsonSerializer.Serialize(envelope, new
            {
                version = 6, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15,
                includeCache = false, surfaceSamples
            }, Json);
        else if (localRegionTarget is { } localTarget)
            JsonSerializer.Serialize(envelope, new
            {
                version = 5, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15, includeCache,
                previousSource,
                previousSourceFingerprint = CadBrepDocumentState.Fingerprint(previousSource!), localRegionTarget = localTarget
            }, Json);
        else if (continuityPairs is not null)
            JsonSerializer.Serialize(envelope, new
            {
                version = 4, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15,
                includeCache = false, continuityPairs
            }, Json);
        else if (replacement is { } target)
            JsonSerializer.Serialize(envelope, new
            {
                version = 3, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15, includeCache,
                previousSource,
                previousSourceFingerprint = CadBrepDocumentState.Fingerprint(previousSource!), replacementTargets = new[] { target }
            }, Json);
        else if (previousSource is null)
            JsonSerializer.Serialize(envelope, new
            {
                version = 1, requestId = envelopeId, operation = "evaluate", source = sourceText,
                sourceFingerprint = fingerprint, displayChord = chord, modelChord = .15, includeCache
            }, Json);
        else
            JsonSerializer.Serialize(envelope, new
            {
                version = 2,
                requestId = envelopeId,
                operation = "evaluate",
                source = sourceText,
                sourceFingerprint = fingerprint,
                displayChord = chord,
                modelChord = .15,
                includeCache,
                previousSource,
                previousSourceFingerprint = CadBrepDocumentState.Fingerprint(previousSource)
            }, Json);
        // The random envelope id is what the response's requestId is checked against.
        return new RequestPayload(envelopeId, fingerprint, envelope.ToArray());
    }
    /// <summary>
    /// Wraps a vertex array and a flat index list, where every three indices form one triangle.
    /// </summary>
    private readonly record struct Triangle(
        CadMeshVertex[] Vertices,
        int[] Indices)
    {
        /// <summary>
        /// Cross product of the edges b-a and c-a for the triangle starting at t. Its length is
        /// twice the triangle's area, so summing it weights by area. For a=(0,0,0), b=(1,0,0),
        /// c=(0,1,0) it returns (0,0,1), length 1 for area 0.5.
        /// </summary>
        public (double X, double Y, double Z) Cross(int t)
        {
            var a = Vertices[Indices[t]].Position;
            var b = Vertices[Indices[t + 1]].Position;
            var c = Vertices[Indices[t + 2]].Position;
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            return (uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
        }
    }
    /// <summary>
    /// Returns null for a zero, NaN or infinite length, so callers can fall back with ??. For
    /// (3,4,0) it returns (0.6,0.8,0).
    /// </summary>
    internal static CadVector3? Unit(double x, double y, double z)
    {
        double length = Math.Sqrt(x * x + y * y + z * z);
        return double.IsFinite(length) && length > 0
            ? new CadVector3(x / length, y / length, z / length)
            : null;
    }
    /// <summary>
    /// Checks that the runtime directory matches its manifest file by file and returns the path of
    /// the bundled Python interpreter.
    /// </summary>
    internal static async Task<string> VerifyRuntimeAsync(string directory, CancellationToken token)
    {
        if (!Path.IsPathFullyQualified(directory))
            throw new ArgumentException("BREP_RUNTIME_ABSOLUTE_PATH_REQUIRED", nameof(directory));
        // Trailing separators are removed so that root plus one separator forms the prefix every
        // listed file must start with.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        string resultPath = Path.Combine(root, "candidate-manifest.json");
        // The manifest is size-checked before it is read into memory.
        if (!File.Exists(resultPath) || new FileInfo(resultPath).Length > 1024 * 1024)
            throw new InvalidDataException("BREP_RUNTIME_MANIFEST");
        byte[] manifestBytes = await File.ReadAllBytesAsync(resultPath, token).ConfigureAwait(false);
        using var manifest = JsonDocument.Parse(manifestBytes);
        if (manifest.RootElement.GetProperty("schema").GetInt32() != 1 ||
            manifest.RootElement.GetProperty("kind").GetString() != "LocalOcctCandidate")
            throw new InvalidDataException("BREP_RUNTIME_VERSION");
        DesktopCadBrepRuntimeContract.ValidateManifest(manifest.RootElement);
        // Only the macOS arm64 build is treated as the macOS runtime; any other abi value is taken
        // as the Windows layout.
        bool mac = manifest.RootElement.GetProperty("abi").GetString() == "cp313-macosx_11_0_arm64";
        if (mac != OperatingSystem.IsMacOS() ||
            (mac && System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture !=
                System.Runtime.InteropServices.Architecture.Arm64))
            throw new PlatformNotSupportedException("BREP_RUNTIME_HOST_MISMATCH");
        JsonElement files = manifest.RootElement.GetProperty("files");
        // One to 2,000 listed files are accepted.
        if (files.GetArrayLength() is < 1 or > 2000)
            throw new InvalidDataException("BREP_RUNTIME_MANIFEST_LIMIT");
        // Case-insensitive, so two entries differing only in letter case count as duplicates, and
        // the final membership checks ignore case too.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement file in files.EnumerateArray())
        {
            token.ThrowIfCancellationRequested();
            string relative = file.GetProperty("path").GetString() ?? throw new InvalidDataException("BREP_RUNTIME_PATH");
            string path = Path.GetFullPath(Path.Combine(root, relative));
            // Rejects absolute entries, entries that resolve outside root after normalization
            // (such as "../x") and duplicates. The separator in the prefix check also rejects
            // sibling directories that merely start with the root's name.
            if (Path.IsPathFullyQualified(relative) ||
                !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !paths.Add(path))
                throw new InvalidDataException("BREP_RUNTIME_PATH");
            // Walks from the file up to and including root itself, rejecting any reparse point,
            // such as a symbolic link, along the way.
            for (string? cursor = path;
                 cursor is not null && cursor.Length >= root.Length;
                 cursor = Path.GetDirectoryName(cursor))
                if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("BREP_RUNTIME_LINK");
            // Length is checked first, so a file of the wrong size is rejected without being
            // hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != file.GetProperty("bytes").GetInt64())
                throw new InvalidDataException("BREP_RUNTIME_LENGTH");
            await using var stream = File.OpenRead(path);
            string hash = Convert.ToHexStringLower(
                await SHA256.HashDataAsync(stream, token).ConfigureAwait(false));
            if (hash != file.GetProperty("sha256").GetString())
                throw new InvalidDataException("BREP_RUNTIME_HASH");
        }
        // The expected interpreter location depends on the platform detected from the abi.
        string python = mac
            ? Path.Combine(root, "python", "bin", "python3.13")
            : Path.Combine(root, "python.exe");
        // Both the interpreter and the worker module must be among the hashed entries, not merely
        // present on disk.
        if (!paths.Contains(python) ||
            !paths.Contains(Path.Combine(root, "Lib", "site-packages", "brinelor_occt", "worker.py")))
            throw new InvalidDataException("BREP_RUNTIME_INCOMPLETE");
        return python;
    }
    /// <summary>
    /// Turns a preview element into a validated mesh with computed normals.
    /// </summary>
    internal static CadMeshData ReadMesh(
        JsonElement preview, CancellationToken token)
    {
        JsonElement positions;
        JsonElement indices;
        if (preview.GetProperty("units").GetString() != "mm")
            throw new InvalidDataException("BREP_PREVIEW_UNITS");
        positions = preview.GetProperty("positions");
        indices = preview.GetProperty("indices");
        // Accepts 3 to 500,000 vertices, that is 9 to 1,500,000 coordinates, and 1 to 250,000
        // triangles, that is 3 to 750,000 indices. Both arrays must hold whole triples.
        if (positions.GetArrayLength() is < 9 or > 1500000 ||
            positions.GetArrayLength() % 3 != 0 ||
            indices.GetArrayLength() is < 3 or > 750000 ||
            indices.GetArrayLength() % 3 != 0)
            throw new InvalidDataException("BREP_PREVIEW_LIMIT");
        var vertices = new CadMeshVertex[positions.GetArrayLength() / 3];
        for (int v = 0; v < vertices.Length; v++)
        {
            token.ThrowIfCancellationRequested();
            // Normals start as zero and are filled in by AssignVertexNormals below.
            vertices[v] = new CadMeshVertex(new CadVector3(
                positions[v * 3].GetDouble(),
                positions[v * 3 + 1].GetDouble(),
                positions[v * 3 + 2].GetDouble()), CadVector3.Zero);
        }
        int[] triangles = indices.EnumerateArray().Select(
            value => value.GetInt32()).ToArray();
        var mesh = new CadMeshData(vertices, triangles);
        // The first validation runs before any index is used to address vertices; the second
        // checks the mesh again after the normals are written.
        mesh.Validate(token);
        AssignVertexNormals(vertices, triangles, token);
        mesh.Validate(token);
        return mesh;
    }
    // Area-weighted vertex normals. A vertex without a usable normal takes one
    // from an adjacent vertex, visiting vertices in index order.
    internal static void AssignVertexNormals(CadMeshVertex[] vertices, int[] indices, CancellationToken token = default)
    {
        // Works on the caller's arrays: the normals are written back into the vertices array
        // passed in.
        var t = new Triangle(vertices, indices);
        int n = t.Vertices.Length;
        // For each vertex, sumsX holds the running sum of the unnormalized cross products of its
        // triangles, and sumsY holds the single longest finite one.
        var sumsX = new double[n * 3];
        var sumsY = new double[n * 3];
        var lengths = new double[n];
        for (int first = 0; first < t.Indices.Length; first += 3)
        {
            token.ThrowIfCancellationRequested();
            var omega = t.Cross(first);
            double length = Math.Sqrt(omega.X * omega.X + omega.Y * omega.Y + omega.Z * omega.Z);
            for (int corner = 0; corner < 3; corner++)
            {
                int source = t.Indices[first + corner];
                sumsX[source * 3] += omega.X;
                sumsX[source * 3 + 1] += omega.Y;
                sumsX[source * 3 + 2] += omega.Z;
                // Strictly greater, so when two triangles tie in length, the one seen first keeps
                // the fallback slot.
                if (double.IsFinite(length) && length > lengths[source])
                {
                    lengths[source] = length;
                    sumsY[source * 3] = omega.X;
                    sumsY[source * 3 + 1] = omega.Y;
                    sumsY[source * 3 + 2] = omega.Z;
                }
            }
        }
        var normals = new CadVector3?[n];
        // The area-weighted sum is used first. If it cancels out, the longest face normal is used
        // instead. Two triangles at a vertex with crosses (0,0,2) and (0,0,-1) sum to (0,0,1).
        // Crosses (0,0,1) and (0,0,-1) sum to zero, so the first of them, (0,0,1), is kept.
        for (int v = 0; v < n; v++)
            normals[v] = Unit(sumsX[v * 3], sumsX[v * 3 + 1], sumsX[v * 3 + 2])
                ?? Unit(sumsY[v * 3], sumsY[v * 3 + 1], sumsY[v * 3 + 2]);
        if (normals.Any(n => n is null))
        {
            // Only vertices still lacking a normal get neighbour sets: the other two corners of
            // every triangle they belong to. Sorted sets fix the order in which neighbours are
            // tried.
            var adjacency = new Dictionary<int, SortedSet<int>>();
            for (int triangle = 0; triangle < t.Indices.Length; triangle += 3)
                for (int corner = 0; corner < 3; corner++)
                {
                    int index = t.Indices[triangle + corner];
                    if (normals[index] is not null) continue;
                    if (!adjacency.TryGetValue(index, out var neighbours))
                        adjacency[index] = neighbours = [];
                    neighbours.Add(t.Indices[triangle + (corner + 1) % 3]);
                    neighbours.Add(t.Indices[triangle + (corner + 2) % 3]);
                }
            bool changed = true;
            // Repeats until a pass changes nothing, so a normal can spread along a chain of
            // vertices across several passes.
            while (changed)
            {
                changed = false;
                // Ordered traversal keeps edge cases reproducible across .NET
                // hash-table layout while preserving the deterministic first fix.
                foreach (int v in adjacency.Keys.Order())
                {
                    if (normals[v] is not null) continue;
                    foreach (int neighbour in adjacency[v])
                        if (normals[neighbour] is { } seed)
                        {
                            normals[v] = seed;
                            changed = true;
                            break;
                        }
                }
            }
        }
        // Vertices that no pass could fill, including those used by no triangle, get (0,0,1).
        for (int v = 0; v < n; v++)
        {
            t.Vertices[v] = t.Vertices[v] with { Normal = normals[v] ?? new CadVector3(0, 0, 1) };
        }
    }
    /// <summary>
    /// Reads worker stderr until it ends or the token is cancelled. It reports completed nodes,
    /// collects trace lines and passes every complete line to the performance tracker.
    /// </summary>
    private static async Task DrainDiagnosticsAsync(
        Stream stream, IProgress<int>? progress, CancellationToken token,
        DesktopCadBrepPerformance? performance, int pid, StringBuilder? trace = null)
    {
        byte[] buffer = new byte[4096];
        int total = 0, completed = 0;
        var line = new StringBuilder();
        int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The 64 KiB limit covers the whole stream, not a single line. Reaching it throws
            // InvalidDataException, which the caller turns into killing the worker.
            if (total > 64 * 1024) throw new InvalidDataException("BREP_DIAGNOSTIC_LIMIT");
            for (int i = 0; i < read; i++)
            {
                if (buffer[i] == '\n')
                {
                    string text = line.ToString().TrimEnd('\r');
                    // Progress carries the running count of completed nodes, so the third
                    // completion line reports 3.
                    if (text == "BREP_NODE_COMPLETED") progress?.Report(++completed);
                    else if (trace is not null && text.StartsWith("BREP_TRACE ", StringComparison.Ordinal) && trace.Length < 16_000)
                        lock (trace) trace.AppendLine(text["BREP_TRACE ".Length..]);
                    performance?.Observe(text, pid);
                    line.Clear();
                }
                else
                {
                    // Each byte becomes one char with no UTF-8 decoding, and a line longer than
                    // 4,096 bytes fails the exchange. A last line without a newline is never
                    // processed.
                    if (line.Length >= 4096) throw new InvalidDataException("BREP_DIAGNOSTIC_LINE_LIMIT");
                    line.Append((char)buffer[i]);
                }
            }
        }
    }
}
