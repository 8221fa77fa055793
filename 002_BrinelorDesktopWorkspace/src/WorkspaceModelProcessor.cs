/*
 * Runs mesh import and display simplification in a child process of the desktop host. The parent
 * and the worker exchange files in a per-job work directory. ProcessAsync checks the derived-mesh
 * cache, sizes and reserves a memory budget, and writes request.json. It then launches the host
 * with --workspace-worker, attaches a memory limit and guard, and only after that writes the
 * admitted marker the worker waits on. TryRunWorker and RunWorkerAsync validate the request, parse
 * or read the source, simplify it natively when it exceeds the target, and write stage, mesh,
 * result or failure files. The parent polls those files, checks the result against its request and
 * promotes new display meshes into the cache.
 */
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using SysPath = System.IO.Path;
using Brinelor.Desktop.Resources;

namespace Brinelor.Desktop.Workspace;

public static class WorkspaceModelProcessor
{
    /// <summary>
    /// Each async flow gets its own override, so a test scope does not change the host seen by
    /// other concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<HostOverride?> TestHost = new();
    /// <summary>
    /// One permit, so within this process only one worker job runs at a time, and later callers
    /// queue in WaitAsync.
    /// </summary>
    private static readonly SemaphoreSlim WorkerGate = new(1, 1);
    /// <summary>
    /// Used only when the worker reads request.json; property names must match the record exactly
    /// because case-insensitive matching is off.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = false };
    /// <summary>
    /// Root of the derived-mesh cache; TryRunWorker accepts only request files below its "work"
    /// subdirectory.
    /// </summary>
    private static readonly string CacheRoot = SysPath.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Brinelor Desktop Global",
        "DerivedMeshes");
    /// <summary>
    /// Lazy, so the cache object is built on first use of Cache rather than at type initialisation.
    /// </summary>
    private static readonly Lazy<WorkspaceDerivedMeshCache> CacheInstance = new(
        static () => new WorkspaceDerivedMeshCache(CacheRoot));
    private static string? _executable;
    private static Action<string>? _diagnostic;
    /// <summary>
    /// A test override, when present in the current async flow, takes precedence over the path set
    /// by Configure.
    /// </summary>
    private static string? Executable => TestHost.Value?.Executable ?? _executable;
    /// <summary>
    /// Diagnostics are dropped while a test override is active, even if Configure supplied a
    /// callback.
    /// </summary>
    private static Action<string>? Diagnostic => TestHost.Value is null ? _diagnostic : null;

    public static WorkspaceDerivedMeshCache Cache => CacheInstance.Value;

    /// <summary>
    /// Native simplifier; 0 means success, and BuildNativeDisplay maps 2, 3, 4 and other codes to
    /// exceptions and reads the output file written to outputPath.
    /// </summary>
    [DllImport("brinelor_display_mesh", EntryPoint = "pp_display_simplify", CallingConvention = CallingConvention.Cdecl)]
    private static extern int Simplify(
        [In] CadMeshVertex[] positions,
        uint vertexCount,
        [In] int[] indices,
        uint indexCount,
        uint targetTriangles,
        float maximumError,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string outputPath,
        out float measuredError);

    /// <summary>
    /// True once Configure has succeeded or a test override is active in this flow; ProcessAsync
    /// throws otherwise.
    /// </summary>
    public static bool IsEnabled => Executable is not null;
    public static bool IsApplicationHostPath(string executablePath)
    {
        // Only the file name is compared, case-insensitively, so any directory is accepted as long
        // as the name is the host with or without ".exe".
        string name = SysPath.GetFileName(executablePath) ?? string.Empty;
        return name.Equals("Brinelor.Desktop.App", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Brinelor.Desktop.App.exe", StringComparison.OrdinalIgnoreCase);
    }
    public static void Configure(string executable, Action<string>? diagnostic = null)
    {
        // Relative paths are resolved against the current directory before the existence and name
        // checks.
        string full = SysPath.GetFullPath(executable);
        if (!File.Exists(full) || !IsApplicationHostPath(full))
        {
            throw new ArgumentException("A Brinelor Desktop application host is required.", nameof(executable));
        }
        _executable = full;
        _diagnostic = diagnostic;
    }

    internal static IDisposable UseHostForTests(string executable)
    {
        string full = SysPath.GetFullPath(executable);
        if (!File.Exists(full) || !IsApplicationHostPath(full))
        {
            throw new ArgumentException("A Brinelor Desktop application host is required.", nameof(executable));
        }
        // The prior value is captured so that nested scopes each restore their own predecessor on
        // dispose.
        HostOverride? previous = TestHost.Value;
        TestHost.Value = new HostOverride(full);
        return new HostConfigurationScope(previous);
    }

    private sealed record HostOverride(string Executable);

    /// <summary>
    /// Restores the override that was active before UseHostForTests, which may be null.
    /// </summary>
    private sealed class HostConfigurationScope(HostOverride? previous) : IDisposable
    {
        public void Dispose()
        {
            TestHost.Value = previous;
        }
    }
    /// <summary>
    /// Returns false when the arguments are not a worker request, so the host can start normally;
    /// otherwise it handles the request and returns true with Environment.ExitCode set.
    /// </summary>
    public static bool TryRunWorker(string[] args)
    {
        if (args.Length == 0 || args[0] != "--workspace-worker")
        {
            return false;
        }
        // Exit code 2 marks a malformed invocation or request location; no failure file is written
        // for it.
        if (args.Length != 2)
        {
            Environment.ExitCode = 2;
            return true;
        }
        string requestPath = SysPath.GetFullPath(args[1]);
        string requestRoot = SysPath.GetFullPath(CacheRoot)
            + SysPath.DirectorySeparatorChar + "work" + SysPath.DirectorySeparatorChar;
        string? directory = SysPath.GetDirectoryName(requestPath);
        // The request must be a file named request.json, at most 8192 bytes, under CacheRoot/work,
        // inside a directory named as a 32-digit GUID in "N" format, and that directory must not
        // be a reparse point.
        if (directory is null
            || !requestPath.StartsWith(requestRoot, StringComparison.OrdinalIgnoreCase)
            || SysPath.GetFileName(requestPath) != "request.json"
            || !Guid.TryParseExact(SysPath.GetFileName(directory), "N", out _)
            || !File.Exists(requestPath)
            || new FileInfo(requestPath).Length > 8192
            || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
        {
            Environment.ExitCode = 2;
            return true;
        }
        try
        {
            // Polls every 20 ms for up to 10 seconds until the parent writes "admitted", which
            // happens only after the memory limit and guard are attached to this process.
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!File.Exists(SysPath.Combine(directory, "admitted")))
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new IOException("Worker was not admitted.");
                }
                Thread.Sleep(20);
            }

            // A JSON null literal deserializes to null and is rejected here like malformed
            // content.
            WorkerRequest request = JsonSerializer.Deserialize<WorkerRequest>(File.ReadAllText(requestPath), JsonOptions)
                ?? throw new InvalidDataException("Invalid worker request.");
            // Target range 4 to 300000 matches the clamp in ProcessAsync; 64 characters is the
            // length of a hex SHA-256 digest.
            if (request.Version != 1 || request.TargetTriangles is < 4 or > 300000
                || request.Mode is not ("Import" or "Display") || request.SourceFingerprint.Length != 64)
            {
                throw new InvalidDataException("Unsupported worker request.");
            }
            RunWorkerAsync(request, directory).GetAwaiter().GetResult();
            Environment.ExitCode = 0;
        }
        catch (OutOfMemoryException)
        {
            WriteFailure(directory, ResourceFailureReason.Unknown);
            Environment.ExitCode = 20;
        }
        catch (ResourceBudgetException exception)
        {
            WriteFailure(directory, exception.Reason);
            Environment.ExitCode = 20;
        }
        catch (Exception exception)
        {
            // Any other failure exits with 21 and records only the exception type name plus the
            // native code that BuildNativeDisplay stores in Exception.Data.
            File.WriteAllText(SysPath.Combine(directory, "failure.json"), JsonSerializer.Serialize(new WorkerFailure(
                null,
                exception.GetType().Name,
                exception.Data["NativeCode"] as int?)));
            Environment.ExitCode = 21;
        }
        return true;
    }

    /// <summary>
    /// Serialized by the parent into request.json; CachedDisplayTriangles of 0 means the parent has
    /// no cached display and the worker may build one.
    /// </summary>
    private sealed record WorkerRequest(
        int Version,
        string Mode,
        string Input,
        string SourceFingerprint,
        int TargetTriangles,
        int CachedDisplayTriangles);

    /// <summary>
    /// HasDisplay tells the parent whether display.ppmesh was produced; RelativeError is null when
    /// a cached display was reused.
    /// </summary>
    private sealed record WorkerResult(
        string SourceFingerprint,
        int SourceTriangles,
        int DisplayTriangles,
        double? RelativeError,
        bool HasDisplay,
        long ParseMilliseconds,
        long LodMilliseconds);

    /// <summary>
    /// Either Reason is set (budget failure) or Type is set (other exception); the parent checks
    /// Reason first.
    /// </summary>
    private sealed record WorkerFailure(
        ResourceFailureReason? Reason,
        string Type,
        int? NativeCode = null);

    /// <summary>
    /// Import mode: the worker parses the STL at path and may also build a display mesh.
    /// </summary>
    internal static Task<ProcessedWorkspaceModel> ImportAsync(
        string path,
        string fingerprint,
        int target,
        IProgress<WorkspaceLoadProgress>? progress,
        CancellationToken token)
    {
        return ProcessAsync(path, null, fingerprint, target, progress, token);
    }

    /// <summary>
    /// Display mode: the mesh is already in memory and is written to the work directory for the
    /// worker to simplify.
    /// </summary>
    internal static Task<ProcessedWorkspaceModel> DisplayAsync(
        CadMeshData mesh,
        string fingerprint,
        int target,
        CancellationToken token)
    {
        return ProcessAsync(null, mesh, fingerprint, target, null, token);
    }

    private static async Task<ProcessedWorkspaceModel> ProcessAsync(
        string? sourcePath,
        CadMeshData? sourceMesh,
        string fingerprint,
        int target,
        IProgress<WorkspaceLoadProgress>? progress,
        CancellationToken token)
    {
        // Checked before waiting on the gate, so an unconfigured processor fails at once.
        string executable = Executable
            ?? throw new InvalidOperationException("Model worker is not configured.");
        // Clamped to the same 4 to 300000 range the worker enforces; for example 1 becomes 4.
        target = Math.Clamp(target, 4, 300000);
        await WorkerGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            string key = WorkspaceDerivedMeshCache.CreateKey(fingerprint, target);
            // The cache key combines fingerprint and clamped target, so different targets for one
            // source are cached separately.
            CadMeshData? cachedDisplay = await Task.Run(() => WorkspaceModelProcessor.Cache.TryRead(key, token), token).ConfigureAwait(false);
            // Only display mode can return straight from the cache; import mode still needs the
            // worker to parse the source, and instead passes the cached triangle count so the
            // worker skips simplification.
            if (sourceMesh is not null && cachedDisplay is not null)
            {
                return new ProcessedWorkspaceModel(sourceMesh, cachedDisplay, null, true);
            }
            // Import mode estimates from the STL file without parsing it fully; display mode knows
            // the exact count.
            long triangles = sourceMesh is null
                ? EstimateTriangles(sourcePath!, token)
                : sourceMesh.TriangleIndices.Length / 3;
            // Memory reserved for the worker: 512 bytes per triangle plus 256 MiB; for 1,000,000
            // triangles that is 512,000,000 + 268,435,456 = 780,435,456 bytes, and overflow
            // throws.
            long reservedBytes = checked((triangles * 512L) + (256L * 1024 * 1024));
            // Disk work estimate: 204 bytes per source triangle plus 420 per triangle up to four
            // times the target, plus 4 MiB; for 1,000,000 triangles and target 100,000 that is
            // 204,000,000 + 168,000,000 + 4,194,304.
            long requestedWork = checked((triangles * 204L) + (Math.Min(triangles, target * 4L) * 420L) + (4L * 1024 * 1024));
            using ResourceBudget.Reservation reservation = ResourceBudget.Shared.Reserve(reservedBytes, "ModelWorker", token);
            using WorkspaceDerivedMeshCache.WorkLease work = WorkspaceModelProcessor.Cache.CreateWork(requestedWork, token);
            // Import mode lets the worker read the user's file directly; display mode hands it a
            // copy inside the work directory.
            string input = sourcePath ?? SysPath.Combine(work.Directory, "input.ppmesh");
            if (sourceMesh is not null)
            {
                await Task.Run(() => WorkspaceMeshFile.Write(input, sourceMesh, token, true), token).ConfigureAwait(false);
            }
            var request = new WorkerRequest(1,
                sourcePath is null ? "Display" : "Import",
                input,
                fingerprint,
                target,
                cachedDisplay?.TriangleIndices.Length / 3 ?? 0);
            // request.json is written before launch because the worker validates it on startup.
            await File.WriteAllTextAsync(SysPath.Combine(work.Directory, "request.json"), JsonSerializer.Serialize(request), token).ConfigureAwait(false);

            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = SysPath.GetDirectoryName(executable)
            };
            startInfo.ArgumentList.Add("--workspace-worker");
            startInfo.ArgumentList.Add(SysPath.Combine(work.Directory, "request.json"));
            // The worker process does not inherit this variable from the parent environment.
            startInfo.Environment.Remove("BRINELOR_DESKTOP_GPU_STATUS_FILE");
            using Process process = Process.Start(startInfo) ?? throw new ResourceBudgetException(ResourceFailureReason.LaunchFailure, "ModelWorker");
            // Linked source lets the finally block stop an early source read without cancelling
            // the caller's token.
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            OwnedWorkerMemoryLimit? limit = null;
            OwnedWorkerGuard? guard = null;
            Task<CadMeshData>? earlySource = null;
            bool sourceReadyReported = false;
            bool concurrentPipelineDeferred = false;
            try
            {
                // The memory limit and the reservation's private-bytes reader are bound to the
                // process before the admitted marker is written, so the worker does no work
                // outside them.
                limit = OwnedWorkerMemoryLimit.Attach(process, reservedBytes);
                OwnedWorkerMemoryLimit attachedLimit = limit;
                reservation.BindWorker(process, () => attachedLimit.ReadGroupPrivateBytes(process));
                guard = await OwnedWorkerGuard.StartAsync(process, ResourceBudget.Shared, token).ConfigureAwait(false);
                // Releases the worker from its admission wait loop in TryRunWorker.
                await File.WriteAllTextAsync(SysPath.Combine(work.Directory, "admitted"), "1", token).ConfigureAwait(false);
                string? lastStage = null;
                var sw = Stopwatch.StartNew();
                // Passed to WhenAny so the loop wakes as soon as the worker exits instead of
                // waiting out the 50 ms delay.
                Task processExit = process.WaitForExitAsync(token);
                // Each pass checks cancellation, guard liveness, the four-minute budget and memory
                // pressure, then starts an early source read and forwards stage changes.
                while (!process.HasExited)
                {
                    token.ThrowIfCancellationRequested();
                    guard?.EnsureAlive(process);
                    if (sw.Elapsed > TimeSpan.FromMinutes(4))
                    {
                        throw new TimeoutException("Model worker time budget exceeded.");
                    }
                    ResourceBudgetSnapshot snapshot = ResourceBudget.Shared.ReadSnapshot();
                    string sourceResult = SysPath.Combine(work.Directory, "original.ppmesh");
                    // In import mode the worker writes original.ppmesh while it may still be
                    // simplifying; reading it now overlaps parent and worker work.
                    if (sourceMesh is null && earlySource is null && File.Exists(sourceResult))
                    {
                        // The file length is used as the memory estimate for reading it, and the
                        // read is only started when current budget headroom covers it.
                        long available = ResourceBudget.CalculateAvailable(snapshot, ResourceBudget.Shared.ReservedBytes);
                        if (new FileInfo(sourceResult).Length <= available)
                        {
                            earlySource = Task.Run(() => WorkspaceMeshFile.Read(sourceResult, cancellation.Token), cancellation.Token);
                        }
                        else if (concurrentPipelineDeferred is false)
                        {
                            // When budget is short the read is deferred until after the worker
                            // exits, and this is reported once per job.
                            concurrentPipelineDeferred = true;
                            WorkspaceModelProcessor.Diagnostic?.Invoke("MODEL_IPC_DEFERRED|reason=ConcurrentBudget|waitForWorkerExit=True");
                        }
                    }
                    // Reported once, after the early read has finished successfully.
                    if (earlySource?.IsCompletedSuccessfully == true && !sourceReadyReported)
                    {
                        sourceReadyReported = true;
                        WorkspaceModelProcessor.Diagnostic?.Invoke(
                            $"MODEL_SOURCE_READY|triangles={triangles}|milliseconds={sw.ElapsedMilliseconds}|isolated=True");
                    }
                    // Called on each pass with the latest budget snapshot; it can end the job by
                    // throwing while the worker runs.
                    ResourceBudget.EnsureWorkerCanContinue(snapshot, "ModelWorker");
                    string stagePath = SysPath.Combine(work.Directory, "stage");
                    if (File.Exists(stagePath))
                    {
                        try
                        {
                            string stage = File.ReadAllText(stagePath);
                            // Only known stage names are reported, and only when they change, each
                            // as a single-step progress value.
                            if (stage != lastStage && stage is "Reading" or "Parsing" or "Lod")
                            {
                                lastStage = stage;
                                progress?.Report(new WorkspaceLoadProgress(stage, 1, 1));
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                    // Delay also observes the token, so cancellation ends the wait immediately.
                    await Task.WhenAny(processExit, Task.Delay(50, token)).ConfigureAwait(false);
                }
                reservation.Dispose();
                // Non-zero exit: failure.json, if present and at most 4096 bytes, decides which
                // exception type is rethrown in the parent.
                if (process.ExitCode != 0)
                {
                    string failurePath = SysPath.Combine(work.Directory, "failure.json");
                    WorkerFailure? failure = File.Exists(failurePath) && new FileInfo(failurePath).Length <= 4096
                        ? JsonSerializer.Deserialize<WorkerFailure>(await File.ReadAllTextAsync(failurePath, token).ConfigureAwait(false))
                        : null;
                    WorkspaceModelProcessor.Diagnostic?.Invoke($"MODEL_WORKER_FAILED|exit={process.ExitCode}|reason={failure?.Reason}|type={failure?.Type}|nativeCode={failure?.NativeCode}");
                    if (failure?.Reason is { } workerFailure)
                    {
                        throw new ResourceBudgetException(workerFailure, "ModelWorker");
                    }
                    if (failure?.Type == nameof(InvalidDataException))
                    {
                        throw new InvalidDataException("Invalid model or worker result.");
                    }
                    // Exit codes without a usable failure file, including code 2, surface as a
                    // launch failure.
                    throw new ResourceBudgetException(ResourceFailureReason.LaunchFailure, "ModelWorker");
                }
                string resultPath = SysPath.Combine(work.Directory, "result.json");
                // Size cap of 4096 bytes keeps a damaged result file from being read in full.
                if (!File.Exists(resultPath) || new FileInfo(resultPath).Length > 4096)
                {
                    throw new InvalidDataException("Missing worker result.");
                }
                WorkerResult result = JsonSerializer.Deserialize<WorkerResult>(
                    await File.ReadAllTextAsync(resultPath, token).ConfigureAwait(false))
                    ?? throw new InvalidDataException("Invalid worker result.");
                WorkspaceModelProcessor.Diagnostic?.Invoke($"MODEL_WORKER_COMPLETED|sourceTriangles={result.SourceTriangles}|displayTriangles={result.DisplayTriangles}|parseMs={result.ParseMilliseconds}|lodMs={result.LodMilliseconds}|totalMs={sw.ElapsedMilliseconds}|cacheHit={cachedDisplay is not null}|relativeError={result.RelativeError}");
                // The result must echo the request's fingerprint, report 1 to 10,000,000 source
                // triangles and 1 to source-count display triangles, and any error must be finite
                // in [0, 0.001001], leaving room above the 0.001 passed natively; a new display
                // also needs an error value.
                if (result.SourceFingerprint != fingerprint
                    || result.SourceTriangles is < 1 or > 10000000
                    || result.DisplayTriangles is < 1 || result.DisplayTriangles > result.SourceTriangles
                    || ((result.RelativeError is { } measuredError) && (!double.IsFinite(measuredError) || measuredError < 0 || measuredError > 0.001001))
                    || (cachedDisplay is null && result.HasDisplay && result.RelativeError is null))
                {
                    throw new InvalidDataException("Worker result does not match the request.");
                }

                // Prefers the in-memory mesh, then the early read, and only otherwise reads
                // original.ppmesh now.
                CadMeshData importedMesh = sourceMesh
                    ?? await (earlySource ?? Task.Run(() => WorkspaceMeshFile.Read(
                        SysPath.Combine(work.Directory, "original.ppmesh"), token), token)).ConfigureAwait(false);
                CadMeshData? display = cachedDisplay;
                if (display is null && result.HasDisplay)
                {
                    // The key passed here is the same value the worker supplied as identity when
                    // writing display.ppmesh.
                    display = await Task.Run(() => WorkspaceMeshFile.Read(SysPath.Combine(work.Directory, "display.ppmesh"), token, key), token).ConfigureAwait(false);
                }
                // Counts from the files must equal the counts in result.json, so a stale or
                // mixed-up file fails here.
                if (importedMesh.TriangleIndices.Length / 3 != result.SourceTriangles
                    || display is not null && display.TriangleIndices.Length / 3 != result.DisplayTriangles)
                {
                    throw new InvalidDataException("Worker mesh counts do not match.");
                }
                // Only a freshly built and validated display is promoted; a cache hit is already
                // stored.
                if (display is not null && cachedDisplay is null)
                {
                    await Task.Run(
                        () => WorkspaceModelProcessor.Cache.TryPromoteValidated(key, work, token),
                        token).ConfigureAwait(false);
                }
                token.ThrowIfCancellationRequested();
                return new ProcessedWorkspaceModel(importedMesh, display, result.RelativeError, cachedDisplay is not null);
            }
            finally
            {
                // Cleanup order: release the budget and limit, cancel the early read, kill the
                // whole process tree if it is still running and wait for it, then dispose the
                // guard.
                reservation.Dispose();
                limit?.Dispose();
                cancellation.Cancel();
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                        await process.WaitForExitAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    guard?.Dispose();
                }
                // The early read is awaited so it does not outlive the work lease; its
                // cancellation or failure is ignored here.
                if (earlySource is not null)
                {
                    try { await earlySource.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    catch (Exception) when (!earlySource.IsCompletedSuccessfully) { }
                }
            }
        }
        finally
        {
            WorkerGate.Release();
        }
    }

    /// <summary>
    /// Runs inside the worker process after admission; writes stage markers, the source and display
    /// meshes, and finally result.json.
    /// </summary>
    private static async Task RunWorkerAsync(WorkerRequest request, string directory)
    {
        var watch = Stopwatch.StartNew();
        File.WriteAllText(SysPath.Combine(directory, "stage"), "Parsing");
        CadMeshData source;
        // Import mode hashes the file and parses it from the same open stream, so the parsed bytes
        // are those that matched the fingerprint.
        if (request.Mode == "Import")
        {
            ImportProbe probe = new();
            await using (var input = new FileStream(
                request.Input,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                256 * 1024,
                FileOptions.SequentialScan))
            {
                byte[] hash = await SHA256.HashDataAsync(input).ConfigureAwait(false);
                string fingerprint = Convert.ToHexString(hash);
                // Ordinal comparison against the uppercase hex from ToHexString, so callers must
                // send the fingerprint in that form.
                if (fingerprint != request.SourceFingerprint)
                {
                    throw new InvalidDataException("Source fingerprint changed.");
                }
                // Rewinds after hashing; LastProbe is reset so the first budget probe during
                // import is never throttled.
                input.Position = 0;
                probe.LastProbe = 0;
                // Import stops at 10,000,000 triangles, the same ceiling used by EstimateTriangles
                // and the parent's result check.
                source = await StlMeshImporter.ImportAsync(input, 10_000_000, null, probe.Read).ConfigureAwait(false);
            }
        }
        else
        {
            source = WorkspaceMeshFile.Read(request.Input, CancellationToken.None);
        }
        // Only import mode writes original.ppmesh, in parallel with simplification, since display
        // mode's source is already with the parent.
        Task persistSource = request.Mode == "Import"
            ? Task.Run(() => WorkspaceMeshFile.Write(SysPath.Combine(directory, "original.ppmesh"), source, CancellationToken.None, false))
            : Task.CompletedTask;
        int sourceTriangles = source.TriangleIndices.Length / 3;
        CadMeshData? newDisplay = null;
        // Error is 0.0 when no cached display exists, covering the case where the source is
        // already within the target; with a cached display it stays null.
        double? relativeError = request.CachedDisplayTriangles > 0 ? null : 0.0;
        long parseMilliseconds = watch.ElapsedMilliseconds;
        watch.Restart();
        try
        {
            // Simplification runs only without a cached display and when the source has more
            // triangles than the target; for example, 50,000 source triangles with target 100,000
            // skip it.
            if (request.CachedDisplayTriangles == 0 && sourceTriangles > request.TargetTriangles)
            {
                File.WriteAllText(SysPath.Combine(directory, "stage"), "Lod");
                (newDisplay, double measuredError) = await Task.Run(() => BuildNativeDisplay(source, request.TargetTriangles, directory)).ConfigureAwait(false);
                relativeError = measuredError;
                // The display file is stamped with the same cache key the parent uses when reading
                // it back.
                WorkspaceMeshFile.Write(SysPath.Combine(directory, "display.ppmesh"), newDisplay, CancellationToken.None, false, identity: WorkspaceDerivedMeshCache.CreateKey(request.SourceFingerprint, request.TargetTriangles));
            }
        }
        finally
        {
            // Awaited in finally so original.ppmesh is complete before result.json is written or
            // an exception leaves the worker.
            await persistSource.ConfigureAwait(false);
        }
        string result = SysPath.Combine(directory, "result.json");
        // Without a new display, reports the cached count when one exists, otherwise the source
        // count.
        int displayTriangles = newDisplay?.TriangleIndices.Length / 3
            ?? (request.CachedDisplayTriangles > 0 ? request.CachedDisplayTriangles : sourceTriangles);
        File.WriteAllText(result, JsonSerializer.Serialize(new WorkerResult(
            request.SourceFingerprint,
            sourceTriangles,
            displayTriangles,
            relativeError,
            newDisplay is not null,
            parseMilliseconds,
            watch.ElapsedMilliseconds)));
    }
    private sealed class ImportProbe
    {
        public long LastProbe;
        /// <summary>
        /// Non-zero byte counts always check the budget; zero-byte probes run at most once per 50
        /// ms after the first.
        /// </summary>
        public void Read(long bytes)
        {
            long now = Stopwatch.GetTimestamp();
            if (bytes is 0 && LastProbe is not 0
                && Stopwatch.GetElapsedTime(LastProbe, now).TotalMilliseconds < 50)
            {
                return;
            }
            ResourceBudget.Shared.EnsureAvailable(bytes, "Import");
            LastProbe = now;
        }
    }
    private static (CadMeshData Mesh, double RelativeError) BuildNativeDisplay(
        CadMeshData source,
        int target,
        string directory)
    {
        // The native call and the raw output format both use 64-byte vertices, so any other
        // managed layout is refused.
        if (Marshal.SizeOf<CadMeshVertex>() != 64)
        {
            throw new PlatformNotSupportedException("Invalid native vertex layout.");
        }
        string path = SysPath.Combine(directory, "display.ppraw");
        int result = Simplify(
            source.Vertices,
            checked((uint)source.Vertices.Length),
            source.TriangleIndices,
            checked((uint)source.TriangleIndices.Length),
            checked((uint)target),
            0.001f,
            path,
            out float measuredError);
        // Native codes 2 and 4 become budget failures, 3 is an unmet quality budget, and any other
        // non-zero code is an invalid mesh; the code is kept in Exception.Data for failure.json.
        if (result == 2)
        {
            throw new ResourceBudgetException(ResourceFailureReason.Unknown, "DisplayLod");
        }
        if (result == 4)
        {
            throw new ResourceBudgetException(ResourceFailureReason.HandleLimitExceeded, "DisplayLod");
        }
        if (result != 0)
        {
            throw new InvalidDataException(result == 3
                ? "Display quality budget cannot be met."
                : "Invalid native display mesh.")
            {
                Data = { ["NativeCode"] = result }
            };
        }
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        // Raw layout: a 32-bit marker, vertex count, index count, then 64 bytes per vertex and 4
        // bytes per index.
        if (reader.ReadUInt32() != 0x3444_4F4C)
        {
            throw new InvalidDataException("Invalid native mesh format.");
        }
        int vertexCount = reader.ReadInt32();
        int indexCount = reader.ReadInt32();
        // The file length must match exactly; for 1,000 vertices and 3,000 indices that is 12 +
        // 64,000 + 12,000 = 76,012 bytes.
        if (vertexCount is < 3 or > 3_600_000 || indexCount is < 3 or > 3_600_000
            || indexCount % 3 != 0
            || stream.Length != 12L + vertexCount * 64L + indexCount * 4L)
        {
            throw new InvalidDataException("Invalid native mesh capacity.");
        }
        using ResourceBudget.Reservation normalWork = ResourceBudget.Shared.Reserve(
            (vertexCount * 64L) + (indexCount * 4L),
            "DisplayNormals");
        // Both arrays are allocated through the reservation that covers their combined size.
        var vertices = normalWork.Allocate<CadMeshVertex[]>(checked(vertexCount * 64L), () => new CadMeshVertex[vertexCount]);
        var indices = normalWork.Allocate<int[]>(checked(indexCount * 4L), () => new int[indexCount]);
        // Reads the raw bytes straight into the arrays, relying on the 64-byte vertex layout
        // checked above.
        stream.ReadExactly(MemoryMarshal.AsBytes(vertices.AsSpan()));
        stream.ReadExactly(MemoryMarshal.AsBytes(indices.AsSpan()));
        // Validated against desktop limits before being returned to RunWorkerAsync.
        var mesh = new CadMeshData(vertices, indices) { Limits = CadMeshLimits.Desktop };
        mesh.Validate();
        return (mesh, measuredError);
    }

    /// <summary>
    /// Binary STL is detected from its header; otherwise the file is scanned as ASCII, and the
    /// count must fall between 1 and 10,000,000.
    /// </summary>
    internal static long EstimateTriangles(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var stream = File.OpenRead(path);
        Span<byte> header = stackalloc byte[84];
        if (stream.Length >= header.Length)
        {
            stream.ReadExactly(header);
            uint binary = BinaryPrimitives.ReadUInt32LittleEndian(header[80..]);
            // Binary STL: an 80-byte header, a little-endian triangle count, then 50 bytes per
            // triangle; 1,000 triangles give 84 + 50,000 = 50,084 bytes.
            if (binary is > 0 and <= 10_000_000 && stream.Length == 84L + (binary * 50L))
            {
                return binary;
            }
        }
        // Header mismatch or a file shorter than 84 bytes falls back to counting ASCII lines whose
        // first token is "facet".
        stream.Position = 0;
        using var text = new StreamReader(stream);
        char[] buffer = new char[4096];
        long triangles = 0;
        int matched = 0;
        bool inToken = false;
        bool facet = true;
        int read;
        while ((read = text.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            for (int i = 0; i < read; i++)
            {
                char c = buffer[i];
                // Whitespace ends the first token of a line; inToken then means the first token is
                // finished and the rest of the line is skipped.
                if (char.IsWhiteSpace(c))
                {
                    if (!inToken && matched > 0)
                    {
                        // Counts only when the finished first token is exactly five letters
                        // matching "facet", so "endfacet" and "facets" are not counted.
                        if (facet && matched == 5 && ++triangles > 10_000_000)
                        {
                            throw new InvalidDataException("STL triangle limit exceeded.");
                        }
                        inToken = true;
                    }
                    // Line breaks reset the per-line state, so each line is judged by its own
                    // first token.
                    if (c is '\n' or '\r')
                    {
                        matched = 0;
                        inToken = false;
                        facet = true;
                    }
                    continue;
                }
                if (!inToken)
                {
                    // Case-insensitive match of each character against "facet"; a sixth character
                    // makes facet false because matched is no longer below 5.
                    facet &= matched < 5 && char.ToLowerInvariant(c) == "facet"[Math.Min(matched, 4)];
                    matched = Math.Min(matched + 1, 6);
                }
            }
        }
        // Counts a final "facet" token that reaches end of file without trailing whitespace.
        if (!inToken && facet && matched == 5)
        {
            triangles++;
        }
        if (triangles is <= 0 or > 10_000_000)
        {
            throw new InvalidDataException("STL triangle count is invalid.");
        }
        return triangles;
    }

    /// <summary>
    /// Writes only the failure reason, which the parent maps to a ResourceBudgetException.
    /// </summary>
    private static void WriteFailure(string directory, ResourceFailureReason reason)
    {
        File.WriteAllText(SysPath.Combine(directory, "failure.json"), JsonSerializer.Serialize(new WorkerFailure(reason, null)));
    }
}
