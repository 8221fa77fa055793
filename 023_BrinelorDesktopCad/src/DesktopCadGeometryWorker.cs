/*
 * Runs CAD geometry work (boolean merges, profile extrusions, advanced modifiers and
 * whole-document materialization) either in-process or in a child process started from a
 * configured executable with a worker argument. The parent validates and serializes a request,
 * takes a process-wide semaphore so this class runs one worker at a time, reserves memory from a
 * shared budget, and exchanges one length-prefixed JSON message over standard input and output.
 * While waiting, it polls the child for cancellation, liveness and memory use and scans standard
 * error for failure tokens. The child enters through TryRun, dispatches the request by kind and
 * writes back a response tagged with the same request id and version. Version 3 requests, chosen
 * when a call runs inside InLocalTask, drop the fixed timeout and count caps, size their limits
 * from currently available memory, and can use hashed, chunked framing; EvaluationScope keeps one
 * worker alive across several requests.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Holds only static state: the configured worker path, the process gate and the local-task flag,
/// so every caller in the process shares one worker slot.
/// </summary>
public static class DesktopCadGeometryWorker
{
    /// <summary>
    /// Acquired before any worker process is started, by SendAtAsync for one request and by
    /// EvaluationScope for its whole lifetime, so a one-shot request waits while a scope is open.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Set by InLocalTask and read by SendAtAsync. Because AsyncLocal flows into calls made inside
    /// the action, a request sent from there is upgraded to version 3.
    /// </summary>
    private static readonly AsyncLocal<bool> LocalTaskExecution = new();
    /// <summary>
    /// Cap for one framed message on versions 1 and 2. A version 3 payload above it is sent with
    /// the chunked framing in WriteMessageAsync.
    /// </summary>
    private const int MaximumMessageBytes = 52428800;
    /// <summary>
    /// Memory budget reserved and enforced per worker for versions 1 and 2 and for evaluation
    /// sessions. Version 3 can raise it in proportion to the request size.
    /// </summary>
    private const long WorkerMemoryBytes = 805306368;
    /// <summary>
    /// A MemoryStream that throws InvalidDataException as soon as a write would push its length
    /// past the limit. Serialization therefore stops early instead of building an oversized buffer
    /// first.
    /// </summary>
    private sealed class MessageStream(long maximum = 52428800) : MemoryStream { private readonly long _maximum = maximum; public override void Write(byte[] buffer, int offset, int count) { if (Length + count > _maximum) throw new InvalidDataException("CAD_WORKER_MESSAGE_LIMIT"); base.Write(buffer, offset, count); } public override void Write(ReadOnlySpan<byte> buffer) { if (Length + buffer.Length > _maximum) throw new InvalidDataException("CAD_WORKER_MESSAGE_LIMIT"); base.Write(buffer); } }
    /// <summary>
    /// Stays null until Configure succeeds, and IsConfigured is derived from it. While it is null
    /// every operation runs in-process.
    /// </summary>
    private static string? _executable;

    /// <summary>
    /// Replaces every object in the document with a baked mesh copy and drops procedural data. The
    /// result must keep the same object count and id order, or it is rejected.
    /// </summary>
    public static async Task<CadDocument> MaterializeDocumentAsync(CadDocument document, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document); cancellationToken.ThrowIfCancellationRequested();
        // Wraps the document in a draft snapshot with fresh task and draft ids, which satisfies
        // the non-empty id checks in Validate. The zero counters are passed as they stand.
        var snapshot = new TorviNia.Core.Procedural.CadNativeDraftSnapshot(Guid.NewGuid(), Guid.NewGuid(), document.ProjectId, document.Revision, 0, TorviNia.Core.Procedural.CadNativeDraftState.Editable, document, new Dictionary<string, Guid>(), 0, 0);
        CadObject[] materialized;
        // The definition, source and role are placeholders that Validate still requires to be
        // present. For the Materialize kind only the snapshot drives the work, and the response
        // must carry MaterializedObjects instead of Result.
        if (IsConfigured) materialized = (await InspectOrRenderAsync(new(Guid.NewGuid(), new CadAdvancedGeometryDefinition(), null!, "Bake geometry", CadObjectRole.Solid) { Kind = DesktopCadWorkerKind.Materialize, Snapshot = DesktopCadWorkerSnapshot.From(snapshot) }, cancellationToken).ConfigureAwait(false)).MaterializedObjects ?? throw new InvalidDataException("CAD_WORKER_MISSING_MATERIALIZED_OBJECTS");
        else
        {
            using var compiler = new DesktopCadMeshCompiler();
            await compiler.InitializeAsync(cancellationToken).ConfigureAwait(false);
            // The mesh compiler is initialized once and reused for every object. The compile loop
            // runs on the thread pool so that the async caller is not blocked.
            materialized = await Task.Run(() => MaterializeObjects(document.Objects, compiler, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The output is checked the same way whether it came from the worker or from in-process
        // code. Each object must be Combined with mesh data and no primitive parameters or
        // generated source, and ids must match in order.
        if (materialized.Length != document.Objects.Count || !materialized.Select(item => item.Id).SequenceEqual(document.Objects.Select(item => item.Id)) || materialized.Any(item => item.ShapeKind is not CadShapeKind.Combined || item.MeshData is null || item.PrimitiveParameters is not null || item.GeneratedSource is not null)) throw new InvalidDataException("CAD_WORKER_INVALID_MATERIALIZATION");
        // The rebuilt document is validated before it is returned, so the caller receives either a
        // consistent document or an exception.
        var result = document with { Objects = materialized, Procedural = null }; TorviNia.Core.Services.CadDocumentValidator.Validate(result); return result;
    }
    /// <summary>
    /// Shared by MaterializeDocumentAsync and by the worker's materialize branch. The triangle and
    /// copy counters run across all objects, not per object.
    /// </summary>
    private static CadObject[] MaterializeObjects(IReadOnlyList<CadObject> source, DesktopCadMeshCompiler compiler, CancellationToken token)
    {
        long triangles = 0, copied = 0; var materialized = new List<CadObject>(source.Count);
        foreach (var source_object in source)
        {
            token.ThrowIfCancellationRequested();
            // The compiler reports each byte copy through this callback. Comparing against the
            // remaining budget instead of adding first keeps the sum from overflowing. For
            // example, with 400,000,000 already copied, a 3,000,000-byte charge exceeds the
            // 402,653,184 limit and throws.
            void Charge(long bytes) { token.ThrowIfCancellationRequested(); if (bytes < 0 || bytes > 402653184L - copied) throw new TorviNia.Core.Services.CadProjectBudgetExceededException("CAD_WORKER_COPY_BUDGET"); copied += bytes; }
            var item = compiler.MaterializeObjectForOperation(source_object, Charge);
            // The compiler is expected to return a mesh, and three indices make one triangle. An
            // object with 3,000 indices adds 1,000 toward the 1,000,000 cap.
            triangles += item.MeshData!.TriangleIndices.Length / 3;
            if (triangles > 1000000L) throw new InvalidDataException("CAD_WORKER_RESOURCE_LIMIT");
            materialized.Add(item);
        }
        return [.. materialized];
    }
    /// <summary>
    /// Accepts only a fully qualified path to an existing file. After it succeeds, ExecuteBoolean,
    /// ExecuteProfile and advanced execution send work to that executable.
    /// </summary>
    public static void Configure(string executable) { if (!Path.IsPathFullyQualified(executable) || !File.Exists(executable)) throw new ArgumentException("几何宿主必须是本机绝对路径。", nameof(executable)); _executable = executable; }
    public static bool IsConfigured => _executable is not null;
    /// <summary>
    /// Boolean and profile work decide between worker and in-process inside their own methods.
    /// Advanced work chooses here, calling Execute when a worker is configured and
    /// ExecuteAdvancedInline otherwise.
    /// </summary>
    public static CadNativeGeometryExecutors CreateExecutors() => new(ExecuteBoolean, ExecuteProfile, (definition, source, name, role, token) => IsConfigured ? Execute(definition, source, name, role, token) : ExecuteAdvancedInline(definition, source, name, role, token)) { SupportDomain = CheckSupportDomain };
    public static CadNativeGeometryExecutors CreateLocalTaskExecutors()
    {
        var executors = CreateExecutors();
        // Wraps each executor from CreateExecutors so that it runs with LocalTaskExecution set,
        // which makes any worker request it sends use version 3 limits.
        return new((editor, operation, ids, token) => InLocalTask(() => executors.Boolean(editor, operation, ids, token)), (profile, name, role, transform, token) => InLocalTask(() => executors.Profile(profile, name, role, transform, token)), (definition, source, name, role, token) => InLocalTask(() => executors.Advanced(definition, source, name, role, token))) { SupportDomain = executors.SupportDomain };
    }
    /// <summary>
    /// Restores the previous flag value in finally, so nested calls and exceptions leave the flag
    /// as it was on entry.
    /// </summary>
    private static T InLocalTask<T>(Func<T> action)
    {
        var previous = LocalTaskExecution.Value; LocalTaskExecution.Value = true;
        try { return action(); }
        finally { LocalTaskExecution.Value = previous; }
    }
    /// <summary>
    /// Returns null, meaning no failure, for every definition kind except Shell. A Shell is checked
    /// against the source mesh in world coordinates.
    /// </summary>
    public static CadOperationFailure? CheckSupportDomain(CadAdvancedGeometryDefinition definition, CadObject source, CancellationToken token)
    {
        if (definition.Kind is not CadAdvancedGeometryKind.Shell) return null;
        // The compiler is initialized only for Combined sources. Other shapes are compiled without
        // it.
        using var compiler = new DesktopCadMeshCompiler(); if (source.ShapeKind is CadShapeKind.Combined) compiler.InitializeAsync(token).GetAwaiter().GetResult();
        // A source that already carries a mesh is transformed to world space directly. Otherwise
        // it is compiled from its shape definition first.
        return TorviNia.Geometry.CadAdvancedMeshModifier.CheckSupportDomain(source.MeshData is not null ? TorviNia.Geometry.CadAdvancedGeometryExecutor.ToWorld(source, token) : compiler.CompileObjectForOperation(source), definition, source.Transform, source.Id, token);
    }
    /// <summary>
    /// The in-process path for advanced geometry when no worker is configured. The compiler is
    /// passed as a callback so the executor can compile the source on demand.
    /// </summary>
    private static CadObject ExecuteAdvancedInline(CadAdvancedGeometryDefinition definition, CadObject? source, string name, CadObjectRole role, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var compiler = new DesktopCadMeshCompiler(); if (source?.ShapeKind is CadShapeKind.Combined) compiler.InitializeAsync(token).GetAwaiter().GetResult();
        return TorviNia.Geometry.CadAdvancedGeometryExecutor.Execute(definition, source, name, role, compiler.CompileObjectForOperation, token);
    }
    /// <summary>
    /// In both paths the combined mesh is applied to the caller's editor through
    /// ReplaceWithCombinedResult. Only the mesh computation moves to the worker.
    /// </summary>
    public static CadObject ExecuteBoolean(TorviNia.Core.Editing.CadEditor editor, BooleanOperationKind operation, IReadOnlyList<Guid> ids, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!IsConfigured)
        {
            using var compiler = new DesktopCadMeshCompiler();
            // Initialization is needed only when at least one target object is Combined.
            // GetRequiredObject also rejects any id that is not in the document.
            if (ids.Any(id => editor.Document.GetRequiredObject(id).ShapeKind is CadShapeKind.Combined)) compiler.InitializeAsync(token).GetAwaiter().GetResult();
            var result = compiler.ComputeBoolean(editor.Document, operation, ids, token); token.ThrowIfCancellationRequested();
            return editor.ReplaceWithCombinedResult(ids, result.Name, result.Transform, result.MeshData);
        }
        var document = editor.Document;
        // The worker receives a snapshot of every object, group and selected id, not just the
        // targets, because its boolean step reloads the whole document into an editor. Fresh task
        // and draft ids satisfy the non-empty checks in Validate.
        var workerResult = ExecuteAsync(new(Guid.NewGuid(), new(), null!, "Boolean", CadObjectRole.Solid) { Kind = DesktopCadWorkerKind.Boolean, BooleanOperation = operation, TargetObjectIds = [.. ids], Snapshot = new(Guid.NewGuid(), Guid.NewGuid(), document.ProjectId, document.Revision, 0, [.. document.Objects], [.. document.Groups], [.. document.SelectedObjectIds]) }, cancellationToken: token).GetAwaiter().GetResult(); token.ThrowIfCancellationRequested();
        return editor.ReplaceWithCombinedResult(ids, workerResult.Name, workerResult.Transform, workerResult.MeshData);
    }
    public static CadObject ExecuteProfile(CadProfileDefinition profile, string name, CadObjectRole role, CadTransform transform, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The worker path sends the profile and transform as an ExtrudeProfile request. Without a
        // worker, the same factory that the worker uses builds the object directly.
        var result = IsConfigured ? ExecuteAsync(new(Guid.NewGuid(), new(), null!, name, role) { Kind = DesktopCadWorkerKind.ExtrudeProfile, Profile = profile, Transform = transform }, cancellationToken: token).GetAwaiter().GetResult() : TorviNia.Importing.Svg.AiProfileGeometryFactory.Create(profile, name, role, transform);
        token.ThrowIfCancellationRequested();
        return result;
    }
    /// <summary>
    /// Blocks the calling thread on the worker round trip, because the executor delegates are
    /// synchronous.
    /// </summary>
    public static CadObject Execute(CadAdvancedGeometryDefinition definition, CadObject source, string name, CadObjectRole role, CancellationToken cancellationToken) => ExecuteAsync(new DesktopCadGeometryRequest(Guid.NewGuid(), definition, source, name, role), cancellationToken: cancellationToken).GetAwaiter().GetResult();

    /// <summary>
    /// Throws InvalidOperationException when Configure has not been called. Otherwise it forwards
    /// to the configured executable.
    /// </summary>
    public static Task<CadObject> ExecuteAsync(DesktopCadGeometryRequest request, TimeSpan? maximumDuration = null, CancellationToken cancellationToken = default) => ExecuteAtAsync(_executable ?? throw new InvalidOperationException("几何 Worker 尚未配置。"), request, maximumDuration, cancellationToken);
    /// <summary>
    /// Requires a Result in the response. Materialize responses carry objects elsewhere and so must
    /// go through InspectOrRenderAsync instead.
    /// </summary>
    internal static async Task<CadObject> ExecuteAtAsync(string executable, DesktopCadGeometryRequest request, TimeSpan? maximumDuration = null, CancellationToken cancellationToken = default) => (await SendAtAsync(executable, request, maximumDuration, cancellationToken).ConfigureAwait(false)).Result ?? throw new InvalidDataException("CAD_WORKER_INVALID_RESPONSE");
    /// <summary>
    /// Returns the whole response so that callers such as MaterializeDocumentAsync can read
    /// MaterializedObjects.
    /// </summary>
    public static Task<DesktopCadGeometryResponse> InspectOrRenderAsync(DesktopCadGeometryRequest request, CancellationToken cancellationToken = default) => SendAtAsync(_executable ?? throw new InvalidOperationException("几何 Worker 尚未配置。"), request, cancellationToken: cancellationToken);

    /// <summary>
    /// The optional callback receives the worker's process id once the worker reports on standard
    /// error that materialization has begun.
    /// </summary>
    internal static async Task<DesktopCadGeometryResponse> SendAtAsync(string executable, DesktopCadGeometryRequest request, TimeSpan? maximumDuration = null, CancellationToken cancellationToken = default, Action<int>? materializationStarted = null)
    {
        // The duration must be above zero and at most 30 seconds, and it defaults to 30. The
        // version 3 upgrade happens before validation, so the relaxed version 3 limits apply from
        // the start.
        var duration = maximumDuration ?? TimeSpan.FromSeconds(30); if (LocalTaskExecution.Value) request = request with { Version = 3 }; if (duration <= TimeSpan.Zero || duration > TimeSpan.FromSeconds(30)) throw new ArgumentOutOfRangeException(nameof(maximumDuration));
        // Validation and serialization run on the thread pool before the gate is taken, so an
        // invalid or oversized request fails without waiting for a worker slot.
        var input = await Task.Run(() => { cancellationToken.ThrowIfCancellationRequested(); Validate(request); return SerializeBounded(request, request.Version, cancellationToken); }, cancellationToken).ConfigureAwait(false);
        // Released in the outer finally, so the gate is freed on every exit path, including
        // failures before the process starts.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Version 3 reserves at least the standard budget, growing with the payload. A
            // 40,000,000-byte input gives 40,000,000 × 24 + 134,217,728 = 1,094,217,728, above
            // 805,306,368. A 10,000,000-byte input gives 374,217,728, so the standard budget is
            // used.
            var sourceMemory = request.Version == 3 ? Math.Max(WorkerMemoryBytes, unchecked(input.Length) * 24L + 134217728L) : WorkerMemoryBytes;
            // The reservation against the shared budget is taken before the process starts, and it
            // is disposed in the inner finally after the process has exited.
            using var reservation = Brinelor.Desktop.Resources.ResourceBudget.Shared.Reserve(sourceMemory, "NativeCadWorker", cancellationToken);
            var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(executable)! };
            info.ArgumentList.Add("--native-cad-geometry-worker");
            // The child inherits only the listed variables that are present in the parent. Every
            // other variable is removed before start.
            var original = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in new[] { "SystemRoot", "WINDIR", "PATH", "TEMP", "TMP", "HOME", "DOTNET_ROOT" })
                if (info.Environment.TryGetValue(key, out var value)) original[key] = value;
            info.Environment.Clear(); foreach (var item in original) info.Environment[item.Key] = item.Value;
            // The child is started with only the worker argument, so TryRun processes a single
            // request and exits.
            using var process = Process.Start(info) ?? throw new IOException("CAD_WORKER_START_FAILED");
            using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Only versions 1 and 2 get the time limit. A version 3 request runs until the caller
            // cancels or a check in the loop fails.
            if (request.Version != 3) lifetime.CancelAfter(duration);
            // The catch blocks below turn a cancellation that the caller did not request into
            // TimeoutException. A stream that ends before a full response becomes an IOException
            // named after the failure token read from standard error, when one was seen.
            string? failureClassification = null; Brinelor.Desktop.Resources.OwnedWorkerMemoryLimit? ownedLimit = null; Brinelor.Desktop.Resources.OwnedWorkerGuard? ownedGuard = null;
            try
            {
                // The memory limit is attached right after start and bound to the reservation, so
                // the shared budget accounts for the process group's private bytes.
                ownedLimit = Brinelor.Desktop.Resources.OwnedWorkerMemoryLimit.Attach(process, sourceMemory);
                reservation.BindWorker(process, () => ownedLimit.ReadGroupPrivateBytes(process));
                ownedGuard = await Brinelor.Desktop.Resources.OwnedWorkerGuard.StartAsync(process, Brinelor.Desktop.Resources.ResourceBudget.Shared, lifetime.Token).ConfigureAwait(false);
                var errors = process.StandardError.BaseStream;
                // Standard error is drained concurrently so that the child cannot block on a full
                // pipe. The drain also records failure tokens and the materialization marker.
                Task drainError = DrainErrorsAsync(errors, lifetime.Token, materializationStarted is null ? null : () => materializationStarted(process.Id), value => failureClassification = value);
                // Closing standard input after the single message tells the child that no further
                // input will come.
                await WriteMessageAsync(process.StandardInput.BaseStream, input, lifetime.Token).ConfigureAwait(false); process.StandardInput.Close();
                var receive = ReadMessageAsync(process.StandardOutput.BaseStream, lifetime.Token);
                // Polls every 100 milliseconds until the response arrives. Each pass checks
                // cancellation, that the guard still sees the process alive, whether the error
                // drain faulted, and whether group memory exceeds the reserved amount.
                while (!receive.IsCompleted)
                {
                    await Task.WhenAny(receive, Task.Delay(100, lifetime.Token)).ConfigureAwait(false);
                    lifetime.Token.ThrowIfCancellationRequested();
                    ownedGuard?.EnsureAlive(process);
                    if (drainError.IsFaulted) await drainError.ConfigureAwait(false);
                    if (ownedLimit.ReadGroupPrivateBytes(process) > sourceMemory) throw new IOException("CAD_WORKER_MEMORY_LIMIT");
                }
                var responseData = await receive.ConfigureAwait(false);
                // Waits for a clean exit and for the error drain before trusting the response. A
                // nonzero exit code discards the response, even when it was complete.
                await process.WaitForExitAsync(lifetime.Token).ConfigureAwait(false); await drainError.ConfigureAwait(false);
                if (process.ExitCode != 0) throw new IOException("CAD_WORKER_EXITED");
                // Deserialized with options that match the request version, so the mesh converter
                // applies the same byte cap as on the way out.
                var response = JsonSerializer.Deserialize<DesktopCadGeometryResponse>(responseData, WireOptions(cancellationToken, request.Version)) ?? throw new InvalidDataException("CAD_WORKER_INVALID_RESPONSE");
                // A response whose version or request id differs from the request is rejected, so
                // output from a different request cannot be mistaken for this one.
                if (response.Version != request.Version || response.RequestId != request.RequestId) throw new InvalidDataException("CAD_WORKER_WRONG_RESPONSE");
                // A non-OK status with a structured failure is rethrown as
                // CadOperationFailureException. Without one, the status string becomes the
                // exception message.
                if (response.Status != "OK") { var failure = response.Failure; if (failure is not null) throw new CadOperationFailureException(failure); throw new InvalidDataException(response.Status); }
                response.Result?.MeshData?.Validate(cancellationToken);
                return response;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new TimeoutException("CAD_WORKER_TIMEOUT"); }
            catch (EndOfStreamException error) { throw new IOException(failureClassification ?? "CAD_WORKER_EXITED_BEFORE_RESPONSE", error); }
            finally
            {
                // Kills the whole process tree if it is still running and then waits for exit, so
                // the limit and reservation are released only after the child is gone.
                if (!process.HasExited) process.Kill(true);
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                // The guard is disposed first. The nested finally still releases the reservation
                // and the memory limit if that throws.
                try { ownedGuard?.Dispose(); }
                finally { reservation.Dispose(); ownedLimit?.Dispose(); }
            }
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Returns false when the first argument is not the worker switch, so normal startup continues.
    /// Otherwise it returns true, and the exit code tells the parent whether the request was
    /// served.
    /// </summary>
    public static bool TryRun(string[] arguments)
    {
        if (arguments.Length == 0 || arguments[0] != "--native-cad-geometry-worker") return false;
        // The exit code starts as 23 and becomes 0 only after a successful run. Rejected arguments
        // and caught failures therefore leave it nonzero.
        Environment.ExitCode = 23;
        // Session mode is accepted only as exactly the worker switch followed by the evaluation
        // session switch.
        var session = arguments is { Length: 2 } && arguments[0] == "--native-cad-geometry-worker" && arguments[1] == "--evaluation-session";
        // Any other argument shape is consumed without doing any work.
        if (arguments.Length != 1 && !session) return true;
        // In session mode the loop serves one request after another and ends only when RunAsync
        // throws. Single mode serves one request and then sets the exit code to 0.
        try { using var input = Console.OpenStandardInput(); using var output = Console.OpenStandardOutput(); do RunAsync(input, output, Console.Error).GetAwaiter().GetResult(); while (session); Environment.ExitCode = 0; }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or ArgumentException or InvalidOperationException or OutOfMemoryException)
        {
            // Keep the reserved classification token stable and do not expose hostile request data.
            Console.Error.WriteLine("CAD_WORKER_FAILURE_" + error.GetType().Name);
            // Only the exception type name is written to standard error, in the form
            // DrainErrorsAsync looks for.
            Environment.ExitCode = 23;
        }
        return true;
    }

    /// <summary>
    /// Keeps one session-mode worker alive for several requests. It starts the worker on first use
    /// and holds the gate, the budget reservation and a single lifetime timer until disposal. Any
    /// failed request disposes the whole scope.
    /// </summary>
    internal sealed class EvaluationScope : IAsyncDisposable
    {
        private readonly string? _host;
        private readonly TimeSpan _duration;
        private Process? _process; private Brinelor.Desktop.Resources.ResourceBudget.Reservation? _reservation; private Brinelor.Desktop.Resources.OwnedWorkerMemoryLimit? _limit; private Brinelor.Desktop.Resources.OwnedWorkerGuard? _guard; private CancellationTokenSource? _lifetime; private Task? _drainError;
        private bool _gateHeld; private bool _disposed;
        /// <summary>
        /// The duration bounds the whole session from worker start, not each request. As in
        /// SendAtAsync, it must be above zero and at most 30 seconds.
        /// </summary>
        internal EvaluationScope(string? executable = null, TimeSpan? maximumDuration = null)
        {
            _host = executable ?? _executable;
            _duration = maximumDuration ?? TimeSpan.FromSeconds(30);
            if (_duration <= TimeSpan.Zero || _duration > TimeSpan.FromSeconds(30)) throw new ArgumentOutOfRangeException(nameof(maximumDuration));
            // Without a host, the scope falls back to the static executors, which run in-process
            // because no executable is configured. With a host, each delegate calls this scope's
            // own ExecuteAsync and blocks on it, so all three operations share the session worker.
            Executors = _host is null ? CreateExecutors() : new((editor, operation, ids, token) => { var document = editor.Document; var request = new DesktopCadGeometryRequest(Guid.NewGuid(), new(), null!, "Boolean", CadObjectRole.Solid) { Kind = DesktopCadWorkerKind.Boolean, BooleanOperation = operation, TargetObjectIds = [.. ids], Snapshot = new(Guid.NewGuid(), Guid.NewGuid(), document.ProjectId, document.Revision, 0, [.. document.Objects], [.. document.Groups], [.. document.SelectedObjectIds]) }; var result = ExecuteAsync(request, token).GetAwaiter().GetResult(); token.ThrowIfCancellationRequested(); return editor.ReplaceWithCombinedResult(ids, result.Name, result.Transform, result.MeshData); }, (profile, name, role, transform, token) => ExecuteAsync(new(Guid.NewGuid(), new(), null!, name, role) { Kind = DesktopCadWorkerKind.ExtrudeProfile, Profile = profile, Transform = transform }, token).GetAwaiter().GetResult(), (definition, source, name, role, token) => ExecuteAsync(new(Guid.NewGuid(), definition, source, name, role), token).GetAwaiter().GetResult());
        }
        internal CadNativeGeometryExecutors Executors { get; }
        /// <summary>
        /// Serialization happens before the worker starts, so an invalid request is rejected before
        /// the gate is taken. The catch blocks dispose the scope on any failure and map a
        /// cancellation that the caller did not request to TimeoutException.
        /// </summary>
        internal async Task<CadObject> ExecuteAsync(DesktopCadGeometryRequest request, CancellationToken token = default)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                token.ThrowIfCancellationRequested(); Validate(request);
                var input = SerializeBounded(request, request.Version, token);
                // The process is started lazily. The first call takes the gate and the
                // reservation, and later calls reuse the same worker.
                if (_process is null) await StartAsync(token).ConfigureAwait(false);
                // Links the caller's token with the session lifetime, so either one cancels the
                // read and write of this request.
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime!.Token); var active = cancellation.Token;
                await WriteMessageAsync(_process!.StandardInput.BaseStream, input, active).ConfigureAwait(false);
                var receive = ReadMessageAsync(_process.StandardOutput.BaseStream, active);
                while (!receive.IsCompleted)
                {
                    // Same polling as SendAtAsync: wake every 100 milliseconds, then check
                    // cancellation, liveness and the error drain.
                    await Task.WhenAny(receive, Task.Delay(100, active)).ConfigureAwait(false); active.ThrowIfCancellationRequested(); _guard?.EnsureAlive(_process);
                    if (_drainError!.IsFaulted) await _drainError.ConfigureAwait(false);
                    // The session is held to the fixed worker budget, because its reservation is
                    // made once, before any request size is known.
                    if (_limit!.ReadGroupPrivateBytes(_process) > WorkerMemoryBytes) throw new IOException("CAD_WORKER_MEMORY_LIMIT");
                }
                var responseData = await receive.ConfigureAwait(false); active.ThrowIfCancellationRequested();
                var response = JsonSerializer.Deserialize<DesktopCadGeometryResponse>(responseData, WireOptions(active)) ?? throw new InvalidDataException("CAD_WORKER_INVALID_RESPONSE");
                if (response.Version != request.Version || response.RequestId != request.RequestId) throw new InvalidDataException("CAD_WORKER_WRONG_RESPONSE");
                if (response.Status != "OK") { var failure = response.Failure; if (failure is not null) throw new CadOperationFailureException(failure); throw new InvalidDataException(response.Status); }
                var result = response.Result ?? throw new InvalidDataException("CAD_WORKER_INVALID_RESPONSE");
                result.MeshData?.Validate(active);
                return result;
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { await DisposeAsync().ConfigureAwait(false); throw new TimeoutException("CAD_WORKER_TIMEOUT"); }
            catch { await DisposeAsync().ConfigureAwait(false); throw; }
        }
        /// <summary>
        /// Called at most once per scope, because ExecuteAsync starts the worker only while
        /// _process is null.
        /// </summary>
        private async Task StartAsync(CancellationToken token)
        {
            // _gateHeld is set as soon as the gate is taken, so DisposeAsync releases it even if
            // reservation or process start fails afterwards.
            await Gate.WaitAsync(token).ConfigureAwait(false); _gateHeld = true; _reservation = Brinelor.Desktop.Resources.ResourceBudget.Shared.Reserve(WorkerMemoryBytes, "NativeCadWorker", token);
            var info = new ProcessStartInfo(_host ?? throw new InvalidOperationException("几何 Worker 尚未配置。")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(_host)! };
            info.ArgumentList.Add("--native-cad-geometry-worker"); info.ArgumentList.Add("--evaluation-session");
            var original = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in new[] { "SystemRoot", "WINDIR", "PATH", "TEMP", "TMP", "HOME", "DOTNET_ROOT" })
                if (info.Environment.TryGetValue(key, out var value)) original[key] = value;
            info.Environment.Clear();
            foreach (var item in original) info.Environment[item.Key] = item.Value;
            _process = Process.Start(info) ?? throw new IOException("CAD_WORKER_START_FAILED");
            // The session timer starts here, so every later request shares what remains of the
            // duration.
            _lifetime = new(_duration);
            _limit = Brinelor.Desktop.Resources.OwnedWorkerMemoryLimit.Attach(_process, WorkerMemoryBytes);
            _reservation.BindWorker(_process, () => _limit.ReadGroupPrivateBytes(_process));
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
            _guard = await Brinelor.Desktop.Resources.OwnedWorkerGuard.StartAsync(_process, Brinelor.Desktop.Resources.ResourceBudget.Shared, startup.Token).ConfigureAwait(false);
            // No materialization or failure callbacks are passed, so this drain only empties
            // standard error, enforces the size cap and reports read errors through its task.
            _drainError = DrainErrorsAsync(_process.StandardError.BaseStream, _lifetime.Token);
        }
        /// <summary>
        /// Idempotent. Teardown kills the process tree and waits for exit, then awaits the error
        /// drain and ignores cancellation and IO errors from it, because the process was just
        /// killed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_process is not null){ if (!_process.HasExited) _process.Kill(true); await _process.WaitForExitAsync().ConfigureAwait(false); }
                if (_drainError is not null) try { await _drainError.ConfigureAwait(false); } catch (Exception error) when (error is OperationCanceledException or IOException) { }
            }
            finally
            {
                // The guard is disposed first. The nested finally still frees the reservation,
                // limit, process and timer and releases the gate if this scope holds it.
                try { _guard?.Dispose(); }
                finally { _reservation?.Dispose(); _limit?.Dispose(); _process?.Dispose(); _lifetime?.Dispose(); if (_gateHeld) Gate.Release(); }
            }
        }
    }

    /// <summary>
    /// Worker side of one exchange. It reads one request, dispatches on its kind and writes back
    /// one response. Geometry failures of the three listed exception types become a non-OK
    /// response, and any other exception propagates to TryRun.
    /// </summary>
    internal static async Task RunAsync(Stream input, Stream output, TextWriter? progress = null)
    {
        // The version is read from the raw bytes first, because it selects the deserializer
        // options and the size limits for both the request and the response.
        var data = await ReadMessageAsync(input, CancellationToken.None).ConfigureAwait(false); var version = ReadWireVersion(data);
        var request = JsonSerializer.Deserialize<DesktopCadGeometryRequest>(data, WireOptions(version: version)) ?? throw new InvalidDataException("CAD_WORKER_INVALID_REQUEST");
        DesktopCadGeometryResponse response;
        try
        {
            // The worker validates again instead of relying on the parent's checks.
            Validate(request);
            // The advanced branch mirrors ExecuteAdvancedInline and initializes the compiler only
            // when the source is Combined.
            if (request.Kind == DesktopCadWorkerKind.Advanced)
            {
                using var compiler = new DesktopCadMeshCompiler();
                if (request.Source?.ShapeKind is CadShapeKind.Combined) await compiler.InitializeAsync(CancellationToken.None).ConfigureAwait(false);
                response = new(request.RequestId, "OK", TorviNia.Geometry.CadAdvancedGeometryExecutor.Execute(request.Definition, request.Source, request.Name, request.Role, compiler.CompileObjectForOperation, CancellationToken.None));
            }
            else if (request.Kind == DesktopCadWorkerKind.ExtrudeProfile)
            {
                response = new(request.RequestId, "OK", TorviNia.Importing.Svg.AiProfileGeometryFactory.Create(request.Profile!, request.Name, request.Role, request.Transform!));
            }
            else if (request.Kind == DesktopCadWorkerKind.Boolean)
            {
                using var compiler = new DesktopCadMeshCompiler();
                // The worker rebuilds the document from the snapshot, so the result's object ids
                // and structure come from the parent's copy.
                var document = request.Snapshot!.ToSnapshot().Document;
                if (request.TargetObjectIds!.Any(id => document.GetRequiredObject(id).ShapeKind is CadShapeKind.Combined)) await compiler.InitializeAsync(CancellationToken.None).ConfigureAwait(false);
                var result = compiler.ComputeBoolean(document, request.BooleanOperation!.Value, request.TargetObjectIds, CancellationToken.None);
                // The worker applies the result to its own editor so it can return the combined
                // object. The parent then applies the same mesh to its real editor.
                var editor = new TorviNia.Core.Editing.CadEditor(); editor.LoadDocument(document);
                response = new(request.RequestId, "OK", editor.ReplaceWithCombinedResult(request.TargetObjectIds, result.Name, result.Transform, result.MeshData));
            }
            else
            {
                // Every other kind, including Materialize, lands here. This branch always
                // initializes the compiler.
                using var compiler = new DesktopCadMeshCompiler();
                await compiler.InitializeAsync(CancellationToken.None).ConfigureAwait(false);
                // The marker is flushed before the long materialization starts. The parent's
                // DrainErrorsAsync watches for it to report the worker's process id.
                if (progress is not null) { await progress.WriteLineAsync("CAD_WORKER_MATERIALIZE_STARTED").ConfigureAwait(false); await progress.FlushAsync().ConfigureAwait(false); }
                response = new(request.RequestId, "OK", null) { MaterializedObjects = MaterializeObjects(request.Snapshot!.Objects, compiler, CancellationToken.None) };
            }
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException or InvalidOperationException)
        {
            Trace.TraceError("CAD worker geometry failed: {0}", error);
            // Failures whose message calls for rebinding topology selections get a status of their
            // own. Every other handled failure is reported as outside the supported domain, and
            // both carry a structured failure.
            response = new(request.RequestId, CadTopologySelectionBinding.RequiresRebinding(error.Message) ? "TOPOLOGY_REBIND_REQUIRED" : "CAD_GEOMETRY_OUTSIDE_SUPPORTED_DOMAIN", null) { Failure = CadOperationFailure.FromException(error) };
        }
        // The response is stamped with the request's version, because the parent rejects any
        // mismatch.
        response = response with { Version = request.Version };
        await WriteMessageAsync(output, SerializeBounded(response, request.Version, default), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs in both the parent and the worker. Versions 1 and 2 use fixed caps. Version 3 drops the
    /// count caps and checks estimated byte size against AvailableMessageBytes instead.
    /// </summary>
    private static void Validate(DesktopCadGeometryRequest request)
    {
        // The request must have version 1, 2 or 3, a non-empty id, a defined kind and role, a
        // definition, and a name of 1 to 128 characters that is not only whitespace.
        ArgumentNullException.ThrowIfNull(request); if (request.Version is not 1 and not 2 and not 3 || request.RequestId == Guid.Empty || !Enum.IsDefined(request.Kind) || request.Definition is null || string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 128 || !Enum.IsDefined(request.Role)) throw new InvalidDataException("CAD_WORKER_INVALID_REQUEST");
        request.Source?.MeshData?.Validate();
        // Estimates the source mesh size at 64 bytes per vertex plus 4 per index. For example,
        // 1,000,000 vertices and 3,000,000 indices give 76,000,000 bytes, under the 134,217,728
        // cap for versions 1 and 2. Below version 3, more than 3,000,000 indices is also refused.
        if (request.Source?.MeshData is { } mesh && ((request.Version != 3 && mesh.TriangleIndices.Length > 3000000) || mesh.Vertices.Length * 64L + mesh.TriangleIndices.Length * 4L > (request.Version == 3 ? AvailableMessageBytes() : 134217728L))) throw new InvalidDataException("CAD_WORKER_RESOURCE_LIMIT");
        // Wraps the profile in a one-step extrude program, so the operation validator checks its
        // name, role, profile and transform.
        if (request.Kind is DesktopCadWorkerKind.ExtrudeProfile) TorviNia.Core.Operations.CadOperationValidator.ValidateProgram([new() { Id = "profile", Kind = CadOperationKind.ExtrudeProfile, ResultRef = "result", Name = request.Name, Role = request.Role, Profile = request.Profile, Transform = request.Transform }], false); // Reuse existing parameter/profile/transform whitelists.
        if (request.Kind is DesktopCadWorkerKind.Boolean or DesktopCadWorkerKind.Materialize)
        {
            var snapshot = request.Snapshot ?? throw new InvalidDataException("CAD_WORKER_MISSING_SNAPSHOT");
            // Boolean and materialize requests need a snapshot with non-empty ids, a non-negative
            // revision and non-null arrays. Below version 3, each array holds at most 1,000
            // entries.
            if (snapshot.TaskId == Guid.Empty || snapshot.DraftId == Guid.Empty || snapshot.ProjectId == Guid.Empty || snapshot.DraftRevision < 0 || snapshot.Objects is null || snapshot.Groups is null || snapshot.SelectedObjectIds is null || (request.Version != 3 && (snapshot.Objects.Length > 1000 || snapshot.Groups.Length > 1000 || snapshot.SelectedObjectIds.Length > 1000) || request.ConfigurationFingerprint.Length > 128)) throw new InvalidDataException("CAD_WORKER_INVALID_SNAPSHOT");
            // The snapshot is turned into a document and fully validated before any geometry runs.
            TorviNia.Core.Services.CadDocumentValidator.Validate(snapshot.ToSnapshot().Document);
            // A boolean needs a defined operation and at least two distinct target ids, each of
            // which must be an object in the snapshot.
            if (request.Kind is DesktopCadWorkerKind.Boolean && (request.BooleanOperation is not { } operation || !Enum.IsDefined(operation) || request.TargetObjectIds is not { Length: >= 2 } ids || (request.Version != 3 && ids.Length > 1000) || ids.Distinct().Count() != ids.Length || ids.Any(id => snapshot.Objects.All(item => item.Id != id)))) throw new InvalidDataException("CAD_WORKER_INVALID_BOOLEAN_INPUT");
            if (request.Version != 3 && snapshot.Objects.Sum(item => item.MeshData?.TriangleIndices.Length ?? 0L) > 3000000L) throw new InvalidDataException("CAD_WORKER_RESOURCE_LIMIT");
            // Version 3 estimates the whole snapshot at 4,096 bytes per object plus the mesh cost.
            // For example, 10 objects with no meshes come to 40,960 bytes.
            if (request.Version == 3 && snapshot.Objects.Sum(item => 4096L + (item.MeshData?.Vertices.Length ?? 0) * 64L + (item.MeshData?.TriangleIndices.Length ?? 0) * 4L) > AvailableMessageBytes()) throw new InvalidDataException("CAD_WORKER_MEMORY_UNAVAILABLE");
        }
    }
    /// <summary>
    /// Scans only top-level properties and skips nested values, so a Version property inside the
    /// payload cannot be picked up. A message without one is treated as version 1.
    /// </summary>
    private static int ReadWireVersion(byte[] data)
    {
        var reader = new Utf8JsonReader(data);
        while (reader.Read())
            if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1 && reader.ValueTextEquals("Version"))
            {
                reader.Read();
                return reader.GetInt32();
            }
            else if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1) reader.Skip();
        return 1;
    }
    /// <summary>
    /// Builds fresh options each call, holding a mesh converter tied to the given token and byte
    /// cap. Version 3 uses the memory-based cap, and every other version uses the fixed message
    /// cap.
    /// </summary>
    private static JsonSerializerOptions WireOptions(CancellationToken token = default, int version = 2) => new() { Converters = { new DesktopWorkerMeshConverter(token, version == 3 ? AvailableMessageBytes() : MaximumMessageBytes) } };
    /// <summary>
    /// Version 1 serializes with default options and no mesh converter, while versions 2 and 3 use
    /// WireOptions. The stream limit stops output at the cap for the version.
    /// </summary>
    private static byte[] SerializeBounded<T>(T value, int version, CancellationToken token = default)
    { using var stream = new MessageStream(version == 3 ? AvailableMessageBytes() : MaximumMessageBytes); JsonSerializer.Serialize(stream, value, version >= 2 ? WireOptions(token, version) : null); token.ThrowIfCancellationRequested(); return stream.ToArray(); }
    /// <summary>
    /// Small payloads go out as a 4-byte little-endian length followed by the bytes. Larger
    /// payloads, which only version 3 can produce, use chunked framing.
    /// </summary>
    private static async Task WriteMessageAsync(Stream stream, byte[] payload, CancellationToken token)
    {
        if (payload.Length > MaximumMessageBytes)
        {
            // The large-message header is an 8-byte block: the -3 marker and the total length,
            // both little-endian, followed by a 32-byte SHA-256 of the whole payload.
            var marker = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(marker, -3);
            BinaryPrimitives.WriteInt32LittleEndian(marker.AsSpan(4), payload.Length);
            await stream.WriteAsync(marker, token).ConfigureAwait(false);
            await stream.WriteAsync(SHA256.HashData(payload), token).ConfigureAwait(false);
            // Each chunk is preceded by its own 4-byte length. A 60,000,000-byte payload goes out
            // as 14 chunks of 4,194,304 bytes and a final chunk of 1,279,744.
            const int chunk = 4 * 1024 * 1024;
            for (var offset = 0; offset < payload.Length; offset += chunk)
            {
                var count = Math.Min(chunk, payload.Length - offset);
                var count32 = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(count32, count);
                await stream.WriteAsync(count32, token).ConfigureAwait(false);
                await stream.WriteAsync(payload.AsMemory(offset, count), token).ConfigureAwait(false);
            }
            await stream.FlushAsync(token).ConfigureAwait(false);
            return;
        }
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, payload.Length); await stream.WriteAsync(length, token).ConfigureAwait(false); await stream.WriteAsync(payload, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false);
    }
    /// <summary>
    /// Reverses WriteMessageAsync. A leading -3 selects chunked framing, and any other value is
    /// taken as a plain length.
    /// </summary>
    private static async Task<byte[]> ReadMessageAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[4]; await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length == -3)
        {
            await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
            length = BinaryPrimitives.ReadInt32LittleEndian(header);
            // A chunked message must be larger than the plain cap, matching when the writer
            // switches, and must fit the memory-based limit before the buffer is allocated.
            if (length <= MaximumMessageBytes || length > AvailableMessageBytes()) throw new InvalidDataException("CAD_WORKER_MEMORY_UNAVAILABLE");
            var digest = new byte[32];
            await stream.ReadExactlyAsync(digest, token).ConfigureAwait(false);
            var result = new byte[length];
            const int chunk = 4 * 1024 * 1024;
            for (var offset = 0; offset < length;)
            {
                await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
                var count = BinaryPrimitives.ReadInt32LittleEndian(header);
                // Every chunk length must equal what the writer would produce at that offset: a
                // full chunk, or whatever remains for the last one.
                if (count != Math.Min(chunk, length - offset)) throw new InvalidDataException("CAD_WORKER_CHUNK_LENGTH");
                await stream.ReadExactlyAsync(result.AsMemory(offset, count), token).ConfigureAwait(false);
                offset += count;
            }
            // The hash is compared only after every chunk has been read, so a corrupted or
            // truncated transfer fails as a whole.
            if (!SHA256.HashData(result).AsSpan().SequenceEqual(digest)) throw new InvalidDataException("CAD_WORKER_CHUNK_HASH");
            return result;
        }
        // Plain lengths must be from 2 to the fixed cap. Two bytes is the size of the smallest
        // JSON object, and zero or negative values are refused.
        if (length is < 2 or > MaximumMessageBytes) throw new InvalidDataException("CAD_WORKER_MESSAGE_LIMIT"); var message = new byte[length]; await stream.ReadExactlyAsync(message, token).ConfigureAwait(false); return message;
    }
    /// <summary>
    /// Reads standard error until it closes and reports failure tokens to the callback. More than
    /// 64 KiB of output faults the task, which the polling loops then rethrow.
    /// </summary>
    private static async Task DrainErrorsAsync(Stream stream, CancellationToken token, Action? materializationStarted = null, Action<string>? failure = null)
    {
        var buffer = new byte[4096]; var total = 0; StringBuilder? diagnostic = materializationStarted is null ? null : new();
        int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            var text = Encoding.UTF8.GetString(buffer, 0, read);
            // Each block is decoded and searched separately for the failure tokens that TryRun
            // writes.
            foreach (var classification in new[] { "OutOfMemoryException", "InvalidDataException", "JsonException", "ArgumentException", "InvalidOperationException", "IOException" })
                if (text.Contains("CAD_WORKER_FAILURE_" + classification, StringComparison.Ordinal)) failure?.Invoke("CAD_WORKER_FAILURE_" + classification);
            total += read; if (total > 64 * 1024) throw new IOException("CAD_WORKER_DIAGNOSTIC_LIMIT");
            if (diagnostic is not null)
            {
                diagnostic.Append(Encoding.UTF8.GetString(buffer, 0, read));
                // The text is accumulated across blocks only until the start marker is found. The
                // callback fires once, and accumulation then stops.
                if (diagnostic.ToString().Contains("CAD_WORKER_MATERIALIZE_STARTED", StringComparison.Ordinal)) { materializationStarted?.Invoke(); diagnostic = null; }
            }
        }
    }
    /// <summary>
    /// Allows an eighth of the memory the GC reports as available beyond the current managed heap,
    /// capped at 536,870,911. With 8 GiB available and 1 GiB in use, 7 GiB / 8 = 939,524,096, so
    /// the cap applies. The value is never negative.
    /// </summary>
    private static long AvailableMessageBytes() => Math.Min(536870911, Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetTotalMemory(false)) / 8);
}
