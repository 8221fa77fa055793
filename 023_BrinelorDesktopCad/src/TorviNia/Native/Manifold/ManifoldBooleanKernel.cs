/*
 * Runs union, difference and intersection on two or more triangle meshes through a native Manifold
 * C ABI, and records telemetry for each call. Execute totals the input sizes, starts a periodic
 * resource sampler and hands off to ExecuteCore. ExecuteCore checks the ABI once, runs a resource
 * preflight, creates a native context, and ingests each operand through PrepareInput and
 * CreateMesh. It then evaluates under caller cancellation, a watchdog and a progress reporter, and
 * copies the result back through CopyResult. ThrowIfFailed turns native status codes into managed
 * exceptions, and Execute maps those to a telemetry outcome before rethrowing; instance state
 * shared across calls is the ABI-checked flag and a small cache of repaired first operands, each
 * behind its own lock.
 */
using System.Diagnostics;

using System.Text;

using TorviNia.Core.Exporting;

using TorviNia.Core.Models;

using SCL = System.Convert;



namespace TorviNia.Native.Manifold;



/// <summary>Manifold C ABI v1 的托管句柄适配器。</summary>

public sealed class ManifoldBooleanKernel : ICadBooleanKernel

{

    /// <summary>
    /// The only version pm_abi_version may report; any other value makes EnsureNativeAbi throw with
    /// the AbiMismatch reason.
    /// </summary>
    private const uint ExpectedAbiVersion = 1u;

    /// <summary>
    /// Supplies the device profile and runtime snapshots for telemetry, and also backs _resources,
    /// so preflight and telemetry read the same source.
    /// </summary>
    private readonly ICadPlatformResourceProvider _resourceProvider;

    /// <summary>
    /// Gates work by size: the preflight check before ingest and the extraction check before result
    /// buffers are allocated.
    /// </summary>
    private readonly CadOperationResourceManager _resources;

    private readonly ICadOperationTelemetrySink _operationTelemetrySink;

    /// <summary>
    /// Set only after a successful version check; read with Volatile outside the lock so later
    /// calls skip locking.
    /// </summary>
    private bool _abiValidated;

    private readonly object _abiValidationSync = new();

    private readonly object _preparedInputGate = new();

    /// <summary>
    /// Repaired first operands keyed by the SHA-256 hex of their vertex count, vertex bytes and
    /// index bytes; read and written only under _preparedInputGate.
    /// </summary>
    private readonly Dictionary<string, CadMeshData> _preparedInputs = new(StringComparer.Ordinal);

    /// <summary>
    /// Sum of the estimated footprints of the entries in _preparedInputs, kept under the same lock
    /// and reset together with the dictionary.
    /// </summary>
    private long _preparedInputBytes;

    /// <summary>
    /// Period of the resource sampler in Execute; the peak and minimum values only reflect samples
    /// taken at this rate plus the start and end snapshots.
    /// </summary>
    private static readonly TimeSpan MemorySampleInterval = TimeSpan.FromMilliseconds(500);



    /// <summary>使用指定的平台资源提供程序创建布尔运算内核。</summary>

    public ManifoldBooleanKernel(ICadPlatformResourceProvider? resourceProvider = null, ICadOperationTelemetrySink? operationTelemetrySink = null)

    {

        // A null provider falls back to the default one, and the resource manager is built from
        // whichever provider is chosen.
        _resourceProvider = resourceProvider ?? new DefaultCadPlatformResourceProvider();

        _resources = new CadOperationResourceManager(_resourceProvider);

        // A null sink becomes the shared no-op sink, so TryReportTelemetry never has to check for
        // null.
        _operationTelemetrySink = operationTelemetrySink ?? NullCadOperationTelemetrySink.Instance;

    }



    /// <summary>始终返回 v3.5.2 原生基线的稳定标识。</summary>

    public string Id => "manifold-v3.5.2-pmabi1";



    /// <summary>执行带阶段反馈和独立取消语义的同步布尔运算。</summary>

    public CadMeshData Execute(BooleanOperationKind operation, IReadOnlyList<CadMeshData> operands, CadBooleanExecutionOptions options)

    {

        ArgumentNullException.ThrowIfNull(operands);

        ArgumentNullException.ThrowIfNull(options);

        // A single mesh is rejected before any telemetry or native work starts, so no telemetry
        // record is produced for it.
        if (operands.Count < 2)

        {

            throw new ArgumentException("布尔运算至少需要两个网格。", nameof(operands));

        }



        // Totals are summed as long; triangles are index count divided by 3, so three operands
        // with 36 indices each give 36 triangles.
        var inputVertices = operands.Sum(mesh => (long)mesh.Vertices.Length);

        var inputTriangles = operands.Sum(mesh => (long)mesh.TriangleIndices.Length / 3L);

        var deviceProfile = _resourceProvider.GetDeviceProfile();

        var startResources = _resourceProvider.CaptureRuntimeSnapshot();

        // The overlap ratio is computed from the managed operands here, before the ABI check, so
        // it is recorded even if the native library is missing.
        var telemetry = new CadBooleanTelemetryCapture(

            deviceProfile,

            startResources,

            CalculateBoundingBoxOverlapRatio(operands));

        var stopwatch = Stopwatch.StartNew();

        // Every 500 ms the sampler folds a fresh snapshot into the capture; it is nullable so
        // StopAndDrainTimer can take and clear it exactly once.
        Timer? memorySampler = new Timer(_ => TryCaptureRuntimeResources(telemetry), null, MemorySampleInterval, MemorySampleInterval);

        try

        {

            var result = ExecuteCore(operation, operands, options, inputVertices, inputTriangles, telemetry);

            // Output counts are overwritten with those of the returned managed mesh, replacing the
            // native counts that ExecuteCore recorded before extraction.
            telemetry.Outcome = CadBooleanTelemetryOutcome.Success;

            telemetry.Stage = CadBooleanTelemetryStage.Completed;

            telemetry.OutputVertexCount = result.Vertices.Length;

            telemetry.OutputTriangleCount = result.TriangleIndices.Length / 3L;

            return result;

        }

        catch (CadBooleanKernelUnavailableException)

        {

            // The catch clauses run from the most specific to the least specific; the final
            // Exception clause must stay last, or the clauses above it would never be reached.
            telemetry.Outcome = CadBooleanTelemetryOutcome.NativeUnavailable;

            telemetry.ErrorCode = "native-unavailable";

            throw;

        }

        catch (CadBooleanResourceException)

        {

            // The stage tells the two denials apart: a resource exception raised while Stage is
            // still Preflight is the preflight refusal, and any later one, such as a native
            // allocation failure mapped by ThrowIfFailed, is a resource denial.
            telemetry.Outcome = telemetry.Stage == CadBooleanTelemetryStage.Preflight
                ? CadBooleanTelemetryOutcome.PreflightDenied
                : CadBooleanTelemetryOutcome.ResourceDenied;

            telemetry.ErrorCode = telemetry.Outcome == CadBooleanTelemetryOutcome.PreflightDenied
                ? "preflight-denied"
                : "resource-denied";

            throw;

        }

        catch (CadBooleanComplexityException)

        {

            // ExecuteCore raises this only when the watchdog fired during evaluation and the
            // caller had not cancelled.
            telemetry.Outcome = CadBooleanTelemetryOutcome.Timeout;

            telemetry.ErrorCode = "timeout";

            throw;

        }

        catch (OperationCanceledException) when (options.CancellationToken.IsCancellationRequested)

        {

            // The filter claims cancellation only when the caller's own token is set, so user
            // intent wins even if the watchdog also fired.
            telemetry.Outcome = CadBooleanTelemetryOutcome.UserCancelled;

            telemetry.ErrorCode = "user-cancelled";

            throw;

        }

        catch (OperationCanceledException)

        {

            // Any other cancellation is attributed to the watchdog and counted as a timeout, with
            // its own error code.
            telemetry.Outcome = CadBooleanTelemetryOutcome.Timeout;

            telemetry.ErrorCode = "watchdog-cancelled";

            throw;

        }

        catch (InvalidDataException)

        {

            // ThrowIfFailed raises this for the InvalidArgument and NumericalFailure statuses.
            telemetry.Outcome = CadBooleanTelemetryOutcome.InvalidMesh;

            telemetry.ErrorCode = "invalid-mesh";

            throw;

        }

        catch (Exception)

        {

            // Everything else, including the InvalidOperationException from an unmapped native
            // status, is recorded as a native error.
            telemetry.Outcome = CadBooleanTelemetryOutcome.NativeError;

            telemetry.ErrorCode = "native-error";

            throw;

        }

        finally

        {

            // The sampler is stopped and drained before the final snapshot, so no sample can land
            // after the record is built.
            StopAndDrainTimer(ref memorySampler);

            TryCaptureRuntimeResources(telemetry);

            stopwatch.Stop();

            // Reporting runs in finally, so a record is enqueued on success and on every failure
            // path.
            TryReportTelemetry(operation, operands.Count, inputVertices, inputTriangles, stopwatch.Elapsed, telemetry);

        }

    }



    /// <summary>
    /// Sets telemetry.Stage before each step, so when an exception escapes, Stage names the step
    /// that failed; Execute relies on this to classify resource denials.
    /// </summary>
    private CadMeshData ExecuteCore(

        BooleanOperationKind operation,

        IReadOnlyList<CadMeshData> operands,

        CadBooleanExecutionOptions options,

        long vertices,

        long triangles,

        CadBooleanTelemetryCapture telemetry)

    {

        telemetry.Stage = CadBooleanTelemetryStage.AbiValidation;

        EnsureNativeAbi();

        telemetry.Stage = CadBooleanTelemetryStage.Preflight;

        // The heap factor passed to preflight is 2 for union and 2.5 for subtract and intersect.
        var estimatedHeapFactor = operation == BooleanOperationKind.Union ? 2d : 2.5d;

        var preflight = _resources.CheckBooleanInput(vertices, triangles, operands.Count, estimatedHeapFactor);

        telemetry.PreflightDecision = preflight.Decision;

        telemetry.NativeBudgetBytes = preflight.NativeBudgetBytes;

        telemetry.EstimatedPeakBytes = preflight.EstimatedPeakBytes;

        // Throwing here leaves Stage at Preflight, which Execute reports as preflight-denied.
        if (preflight.Decision == CadOperationDecision.Denied)

        {

            throw new CadBooleanResourceException(preflight.Reason);

        }



        telemetry.Stage = CadBooleanTelemetryStage.Ingest;

        // No context exists yet, so a failure here is reported without native error detail.
        ThrowIfFailed(NativeMethods.pm_context_create(out var contextPtr), null);

        // Declared outside the try, so it is disposed only after the finally block below has
        // released every mesh handle.
        using var context = new ManifoldContextHandle(contextPtr);

        var stopwatch = Stopwatch.StartNew();

        var timedOut = 0;

        // Caller cancellation is forwarded to the native context; the raw handle is passed as
        // state so the static lambda captures nothing.
        var cancellationRegistration = options.CancellationToken.Register(static state =>

        {

            NativeMethods.pm_context_request_cancel((IntPtr)state!);

        }, context.DangerousGetHandle());

        // A one-shot timer that fires after MaximumDuration; it sets timedOut before requesting
        // cancel so the check after evaluation can tell a timeout from user cancellation.
        Timer? watchdog = new Timer(_ =>

        {

            Interlocked.Exchange(ref timedOut, 1);

            NativeMethods.pm_context_request_cancel(context.DangerousGetHandle());

        }, null, options.MaximumDuration, Timeout.InfiniteTimeSpan);

        // Scales native progress to a percent and clamps it to 0–99, keeping 100 for the
        // completion report; a native 0.996 rounds to 100 and is reported as 99.
        Timer? reporter = new Timer(_ =>

        {

            var progress = (int)Math.Clamp(Math.Round(NativeMethods.pm_context_progress(context.DangerousGetHandle()) * 100), 0, 99);

            options.Progress?.Report(new CadBooleanProgress("native-boolean", progress, 100, 0, stopwatch.Elapsed));

        }, null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));

        // Holds every handle created so far, so the finally block can release them even if a later
        // operand fails to ingest.
        var meshes = new List<ManifoldMeshHandle>(operands.Count);

        try

        {

            for (var i = 0; i < operands.Count; i += 1)

            {

                options.CancellationToken.ThrowIfCancellationRequested();

                // Only the first operand may use the prepared-input cache, and only when the
                // options ask for it.
                meshes.Add(CreateMesh(context, operands[i], options.ReuseFirstOperandPreparation && i == 0, options.CancellationToken));

            }



            // The raw handles stay valid during the native call because the meshes list keeps
            // their owners alive until the finally block.
            var handles = meshes.Select(static handle => handle.DangerousGetHandle()).ToArray();

            PmStatus status;

            IntPtr resultPtr;

            unsafe

            {

                fixed (IntPtr* pointer = handles)

                {

                    telemetry.Stage = CadBooleanTelemetryStage.Evaluation;

                    status = NativeMethods.pm_boolean_many(context.DangerousGetHandle(), ToNativeOperation(operation), pointer, (nuint)handles.Length, out resultPtr);

                }

            }



            // Both timers are stopped right after evaluation so no callback touches the context
            // afterwards; the calls in finally then find null and return at once.
            StopAndDrainTimer(ref reporter);

            StopAndDrainTimer(ref watchdog);

            // A timeout is reported only if the native status is Cancelled, the watchdog flag is
            // set and the caller's token is not; if the caller also cancelled, ThrowIfFailed
            // raises a plain cancellation instead.
            if (status == PmStatus.Cancelled && Volatile.Read(ref timedOut) == 1 && !options.CancellationToken.IsCancellationRequested)

            {

                throw new CadBooleanComplexityException($"布尔运算超过 {options.MaximumDuration.TotalSeconds:0} 秒安全时限，已停止并保留原对象。请减少单次组合对象或简化文字轮廓。");

            }



            ThrowIfFailed(status, context);



            // Wrapped at once so the native result is released even if reading its counts or
            // copying it throws.
            using var result = new ManifoldMeshHandle(resultPtr);

            telemetry.Stage = CadBooleanTelemetryStage.ResultInspection;

            ThrowIfFailed(NativeMethods.pm_mesh_get_counts(result.DangerousGetHandle(), out var outputVertices, out var outputTriangles), context);

            telemetry.OutputVertexCount = checked((long)outputVertices);

            telemetry.OutputTriangleCount = checked((long)outputTriangles);

            telemetry.Stage = CadBooleanTelemetryStage.ResultExtraction;

            // Counts are checked against the resource manager before CopyResult allocates managed
            // buffers of that size.
            _resources.EnsureResultExtractionAllowed(outputVertices, outputTriangles);

            var extracted = CopyResult(context, result, outputVertices, outputTriangles, options.CancellationToken);

            options.Progress?.Report(new CadBooleanProgress("completed", 1, 1, checked((long)outputTriangles), stopwatch.Elapsed));

            return extracted;

        }

        finally

        {

            // On the failure paths this is where the timers are stopped; the registration is
            // removed before the meshes are freed, in reverse order of creation, and the context
            // is released last.
            StopAndDrainTimer(ref reporter);

            StopAndDrainTimer(ref watchdog);

            cancellationRegistration.Dispose();

            for (var i = meshes.Count - 1; i >= 0; i -= 1)

            {

                meshes[i].Dispose();

            }

        }

    }



    /// <summary>
    /// Called both from the sampler timer thread and from Execute's finally block; Observe
    /// serializes them with its own lock.
    /// </summary>
    private void TryCaptureRuntimeResources(CadBooleanTelemetryCapture capture)
    {
        try
        {
            capture.Observe(_resourceProvider.CaptureRuntimeSnapshot());
        }
        catch
        {
            // Resource telemetry must never alter the outcome of a geometry operation.
        }
    }



    /// <summary>
    /// Builds the record under the capture's lock and enqueues it; any exception is swallowed, so
    /// reporting cannot replace the operation's result or exception.
    /// </summary>
    private void TryReportTelemetry(

        BooleanOperationKind operation,

        int objectCount,

        long inputVertexCount,

        long inputTriangleCount,

        TimeSpan duration,

        CadBooleanTelemetryCapture capture)

    {

        try

        {

            _operationTelemetrySink.TryEnqueue(capture.CreateRecord(

                Id,

                operation,

                objectCount,

                inputVertexCount,

                inputTriangleCount,

                duration));

        }

        catch

        {

        }

    }



    /// <summary>
    /// Builds an axis-aligned box for each operand and returns the largest pairwise overlap volume
    /// divided by the smaller box's volume; boxes [0,2]³ and [1,3]³ overlap by 1 out of 8, giving
    /// 0.125.
    /// </summary>
    private static double CalculateBoundingBoxOverlapRatio(IReadOnlyList<CadMeshData> operands)

    {

        var bounds = new List<MeshBounds>(operands.Count);

        foreach (var mesh in operands)

        {

            // An empty mesh, or any non-finite coordinate below, makes the whole ratio 0 rather
            // than skipping that operand.
            if (mesh.Vertices.Length == 0)

            {

                return 0d;

            }



            var minX = double.PositiveInfinity;

            var minY = double.PositiveInfinity;

            var minZ = double.PositiveInfinity;

            var maxX = double.NegativeInfinity;

            var maxY = double.NegativeInfinity;

            var maxZ = double.NegativeInfinity;

            foreach (var vertex in mesh.Vertices)

            {

                var position = vertex.Position;

                if (!double.IsFinite(position.X) || !double.IsFinite(position.Y) || !double.IsFinite(position.Z))

                {

                    return 0d;

                }



                minX = Math.Min(minX, position.X);

                minY = Math.Min(minY, position.Y);

                minZ = Math.Min(minZ, position.Z);

                maxX = Math.Max(maxX, position.X);

                maxY = Math.Max(maxY, position.Y);

                maxZ = Math.Max(maxZ, position.Z);

            }



            bounds.Add(new MeshBounds(minX, minY, minZ, maxX, maxY, maxZ));

        }



        var maximumRatio = 0d;

        for (var firstIndex = 0; firstIndex < bounds.Count - 1; firstIndex += 1)

        {

            for (var secondIndex = firstIndex + 1; secondIndex < bounds.Count; secondIndex += 1)

            {

                var first = bounds[firstIndex];

                var second = bounds[secondIndex];

                var overlapX = Math.Max(0d, Math.Min(first.MaxX, second.MaxX) - Math.Max(first.MinX, second.MinX));

                var overlapY = Math.Max(0d, Math.Min(first.MaxY, second.MaxY) - Math.Max(first.MinY, second.MinY));

                var overlapZ = Math.Max(0d, Math.Min(first.MaxZ, second.MaxZ) - Math.Max(first.MinZ, second.MinZ));

                var overlapVolume = overlapX * overlapY * overlapZ;

                var smallerVolume = Math.Min(first.Volume, second.Volume);

                // Pairs where either box is flat have zero volume and are skipped, which avoids
                // dividing by zero.
                if (smallerVolume > 0)

                {

                    maximumRatio = Math.Max(maximumRatio, overlapVolume / smallerVolume);

                }

            }

        }



        return Math.Clamp(maximumRatio, 0d, 1d);

    }


    /// <summary>
    /// Double-checked locking: the lock-free read handles the common case, and the second read
    /// inside the lock stops two threads from both running the check.
    /// </summary>
    private void EnsureNativeAbi()
    {
        if (Volatile.Read(ref _abiValidated))
        {
            return;
        }

        lock (_abiValidationSync)
        {
            if (_abiValidated)
            {
                return;
            }

            uint abiVersion;
            try
            {
                abiVersion = NativeMethods.pm_abi_version();
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                // Load failures become the NativeLibraryUnavailable reason; the flag stays false,
                // so the next call tries again.
                throw new CadBooleanKernelUnavailableException(
                    CadBooleanKernelUnavailableReason.NativeLibraryUnavailable,
                    "Manifold 原生布尔内核不可用。",
                    ex);
            }

            if (abiVersion != ExpectedAbiVersion)
            {
                throw new CadBooleanKernelUnavailableException(
                    CadBooleanKernelUnavailableReason.AbiMismatch,
                    $"Manifold 原生库 ABI 版本不匹配：期望 {ExpectedAbiVersion}，实际 {abiVersion}。",
                    null);
            }

            // The flag is written only after the version matches, so a mismatch keeps throwing on
            // every call.
            Volatile.Write(ref _abiValidated, true);
        }
    }



    /// <summary>
    /// Exchange clears the caller's reference, so repeat calls do nothing; Dispose(WaitHandle)
    /// signals only after any running callback finishes, which stops the watchdog or reporter from
    /// touching a context that is about to be freed.
    /// </summary>
    private static void StopAndDrainTimer(ref Timer? timer)

    {

        var current = Interlocked.Exchange(ref timer, null);

        if (current is null)

        {

            return;

        }



        using var wait = new ManualResetEvent(false);

        if (current.Dispose(wait))

        {

            wait.WaitOne();

        }

        else

        {

            current.Dispose();

        }

    }



    /// <summary>
    /// Flattens the prepared mesh into xyz doubles and uint indices for the native ingest call;
    /// vertex 2 at (1,2,3) fills positions[6..8]. The returned handle is owned by the caller.
    /// </summary>
    private ManifoldMeshHandle CreateMesh(ManifoldContextHandle context, CadMeshData source, bool reusePreparation, CancellationToken cancellationToken)

    {

        var mesh = PrepareInput(source, reusePreparation, cancellationToken);

        StlMeshValidator.Validate(mesh);

        var positions = new double[mesh.Vertices.Length * 3];

        for (var index = 0; index < mesh.Vertices.Length; index += 1)

        {

            var position = mesh.Vertices[index].Position;

            positions[index * 3] = position.X;

            positions[index * 3 + 1] = position.Y;

            positions[index * 3 + 2] = position.Z;

        }



        var indices = new uint[mesh.TriangleIndices.Length];

        for (var index = 0; index < indices.Length; index += 1)

        {

            // A negative index throws OverflowException here instead of wrapping to a large
            // unsigned value.
            indices[index] = checked((uint)mesh.TriangleIndices[index]);

        }



        PmStatus status;

        IntPtr meshPtr;

        unsafe

        {

            fixed (double* positionPointer = positions)

            fixed (uint* indexPointer = indices)

            {

                // The native call receives the triangle count, which is the index count divided by
                // 3, and the TryManifoldMerge ingest policy; its second output is discarded.
                status = checked(NativeMethods.pm_mesh_create_f64(

                    context.DangerousGetHandle(),

                    positionPointer,

                    (nuint)mesh.Vertices.Length,

                    indexPointer,

                    (nuint)(indices.Length / 3),

                    PmMeshIngestPolicy.TryManifoldMerge,

                    out _,

                    out meshPtr));

            }

        }



        ThrowIfFailed(status, context);

        return new ManifoldMeshHandle(meshPtr);

    }



    /// <summary>
    /// Validates the source, optionally returns a cached repaired mesh, and otherwise repairs with
    /// planar hole filling off, validates again and may cache the result.
    /// </summary>
    private CadMeshData PrepareInput(

        CadMeshData source,

        bool reusePreparation,

        CancellationToken token)

    {

        source.Validate(token);

        string? cacheKey = null;

        // Reuse is allowed only when the estimate of 64 bytes per vertex plus 4 per index fits 4
        // MiB; 50,000 vertices and 150,000 indices give 3,800,000 ≤ 4,194,304.
        if (reusePreparation && 64L * source.Vertices.Length + 4L * source.TriangleIndices.Length <= 4L * 1024L * 1024L)

        {

            source = source.CreateWritableCopy(null, token);

            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(

                System.Security.Cryptography.HashAlgorithmName.SHA256);

            // The vertex count is hashed first, which fixes where the vertex bytes end and the
            // index bytes begin; whole vertex structs are hashed, so any field difference produces
            // another key.
            hash.AppendData(BitConverter.GetBytes(source.Vertices.Length));

            hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(source.Vertices.AsSpan()));

            hash.AppendData(System.Runtime.InteropServices.MemoryMarshal.AsBytes(source.TriangleIndices.AsSpan()));

            cacheKey = SCL.ToHexString(hash.GetHashAndReset());

            token.ThrowIfCancellationRequested();

            lock (_preparedInputGate)

            {

                // A hit returns the shared cached instance and skips repair; CreateMesh still
                // validates it.
                if (_preparedInputs.TryGetValue(cacheKey, out var cached))

                {

                    return cached;

                }

            }

        }



        var prepared = StlMeshAdvancedRepair.Repair(

                source,

                new StlMeshAdvancedRepairOptions(FillPlanarHoles: false),

                token)

                .Mesh;

        StlMeshValidator.Validate(prepared);

        token.ThrowIfCancellationRequested();

        // The footprint is recomputed on the repaired mesh, and that mesh must also fit within 4
        // MiB before it can be cached.
        var footprint = 64L * prepared.Vertices.Length + 4L * prepared.TriangleIndices.Length;

        if (cacheKey is not null && footprint <= 4L * 1024L * 1024L)

        {

            lock (_preparedInputGate)

            {

                // Eviction is all or nothing: the cache is cleared at 4 entries or when adding
                // would pass 16 MiB; with 14 MiB held, a 3 MiB entry clears it and leaves 3 MiB.
                if (_preparedInputs.Count >= 4 || _preparedInputBytes + footprint > 16L * 1024L * 1024L)

                {

                    _preparedInputs.Clear();

                    _preparedInputBytes = 0;

                }



                // If another thread added the same key after the lookup, the existing entry stays
                // and its bytes are not counted twice.
                if (_preparedInputs.TryAdd(cacheKey, prepared))

                {

                    _preparedInputBytes += footprint;

                }
            }

        }



        return prepared;

    }



    /// <summary>
    /// Copies the native result into buffers sized exactly from the counts, rebuilds the vertices
    /// with a zero second vector, and runs StlMeshRepair on the result; 8 vertices and 12 triangles
    /// need 24 doubles and 36 indices.
    /// </summary>
    private static CadMeshData CopyResult(ManifoldContextHandle context, ManifoldMeshHandle result, ulong vertexCount, ulong triangleCount, CancellationToken cancellationToken)

    {

        // Counts that do not fit an int throw OverflowException instead of truncating.
        var vertexCountInt = checked((int)vertexCount);

        var triangleIndices = checked((int)triangleCount * 3);

        var positions = new double[checked(vertexCountInt * 3)];

        var indices = new uint[triangleIndices];

        unsafe

        {

            fixed (double* positionPointer = positions)

            fixed (uint* indexPointer = indices)

            {

                ThrowIfFailed(checked(NativeMethods.pm_mesh_copy_f64(

                        result.DangerousGetHandle(),

                        positionPointer,

                        (nuint)positions.Length,

                        indexPointer,

                        (nuint)indices.Length)), context);

            }

        }



        var vertices = new CadMeshVertex[vertexCountInt];

        for (var index = 0; index < vertexCountInt; index += 1)

        {

            vertices[index] = new CadMeshVertex(

                new CadVector3(positions[index * 3], positions[index * 3 + 1], positions[index * 3 + 2]),

                CadVector3.Zero);

        }



        var triangles = new int[indices.Length];

        for (var index = 0; index < indices.Length; index += 1)

        {

            triangles[index] = checked((int)indices[index]);

        }



        return StlMeshRepair.Repair(new CadMeshData(vertices, triangles), cancellationToken);

    }



    /// <summary>
    /// Any enum value other than the three mapped ones throws inside ExecuteCore, and Execute
    /// records that as a native error.
    /// </summary>
    private static PmBooleanOperation ToNativeOperation(BooleanOperationKind operation) => operation switch

    {

        BooleanOperationKind.Union => PmBooleanOperation.Union,

        BooleanOperationKind.Subtract => PmBooleanOperation.Difference,

        BooleanOperationKind.Intersect => PmBooleanOperation.Intersection,

        _ => throw new ArgumentOutOfRangeException(nameof(operation)),

    };



    /// <summary>
    /// Success returns; Cancelled becomes OperationCanceledException, which Execute classifies as
    /// user or watchdog cancellation; other statuses read the context's error text and map to the
    /// exception types below.
    /// </summary>
    private static unsafe void ThrowIfFailed(PmStatus status, ManifoldContextHandle? context)

    {

        if (status == PmStatus.Success)

        {

            return;

        }



        if (status == PmStatus.Cancelled)

        {

            throw new OperationCanceledException("Manifold 布尔运算已取消。");

        }



        var detail = "原生几何内核未返回详细信息。";

        if (context is not null && !context.IsInvalid)

        {

            // Two-call pattern: a null buffer queries the full length, then a second call copies
            // the text.
            NativeMethods.pm_context_copy_error(context.DangerousGetHandle(), null, 0, out var fullLength);

            // The text is capped at 2048 bytes, so a 5000-byte message is cut off; a length of 0
            // or 1 keeps the default detail.
            var detailLength = checked((int)Math.Min(fullLength, 2048UL));

            if (detailLength > 1)

            {

                var buffer = new byte[detailLength];

                fixed (byte* pointer = buffer)

                {

                    NativeMethods.pm_context_copy_error(context.DangerousGetHandle(), pointer, (nuint)buffer.Length, out _);

                }



                // Trailing NUL bytes left in the fixed buffer are trimmed off.
                detail = Encoding.UTF8.GetString(buffer).TrimEnd('\0');

            }

        }



        Exception exception = status switch

        {

            PmStatus.InvalidArgument or PmStatus.NumericalFailure => new InvalidDataException("模型网格不适合布尔运算：" + detail),

            PmStatus.AllocationFailed or PmStatus.ResourceLimitExceeded or PmStatus.OperatorAborted => new CadBooleanResourceException("原生布尔运算资源不足：" + detail),

            _ => new InvalidOperationException("原生布尔运算失败：" + detail),

        };

        throw exception;

    }





    private readonly record struct MeshBounds(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)

    {

        /// <summary>
        /// Each extent is clamped at zero, so a flat or inverted box gets volume 0.
        /// </summary>
        public double Volume => Math.Max(0, MaxX - MinX) * Math.Max(0, MaxY - MinY) * Math.Max(0, MaxZ - MinZ);

    }



    /// <summary>
    /// Mutable accumulator for one Execute call; Observe and CreateRecord lock because the sampler
    /// runs on a timer thread, while the stage and outcome setters called from Execute are
    /// unlocked.
    /// </summary>
    private sealed class CadBooleanTelemetryCapture

    {

        private readonly object sync = new();



        public CadBooleanTelemetryCapture(

            CadDeviceProfile deviceProfile,

            CadRuntimeResourceSnapshot startResources,

            double boundingBoxOverlapRatio)

        {

            DeviceProfile = deviceProfile;

            StartResources = startResources;

            BoundingBoxOverlapRatio = boundingBoxOverlapRatio;

            // Peaks and minimums are seeded from the start snapshot, so a run that gets no samples
            // still reports the starting values.
            PeakProcessFootprintBytes = startResources.ProcessFootprintBytes;

            PeakManagedHeapBytes = startResources.ManagedHeapBytes;

            MinimumSystemAvailableMemoryBytes = startResources.SystemAvailableMemoryBytes;

            MinimumProcessAllocationHeadroomBytes = startResources.ProcessAllocationHeadroomBytes;

        }



        public CadDeviceProfile DeviceProfile { get; }



        public CadRuntimeResourceSnapshot StartResources { get; }



        public double BoundingBoxOverlapRatio { get; }



        /// <summary>
        /// Stays at NativeError unless a catch clause or the success path in Execute sets it.
        /// </summary>
        public CadBooleanTelemetryOutcome Outcome { get; set; } = CadBooleanTelemetryOutcome.NativeError;



        public CadOperationDecision? PreflightDecision { get; set; }



        public long NativeBudgetBytes { get; set; }



        public long EstimatedPeakBytes { get; set; }



        public long OutputVertexCount { get; set; }



        public long OutputTriangleCount { get; set; }



        public CadBooleanTelemetryStage Stage { get; set; }



        public string ErrorCode { get; set; } = "none";



        public long PeakProcessFootprintBytes { get; private set; }



        public long PeakManagedHeapBytes { get; private set; }



        public long? MinimumSystemAvailableMemoryBytes { get; private set; }



        public long? MinimumProcessAllocationHeadroomBytes { get; private set; }



        /// <summary>
        /// Keeps the running maximum of the footprint and managed heap, and the running minimum of
        /// the two nullable memory figures.
        /// </summary>
        public void Observe(CadRuntimeResourceSnapshot snapshot)

        {

            lock (sync)

            {

                PeakProcessFootprintBytes = Math.Max(PeakProcessFootprintBytes, snapshot.ProcessFootprintBytes);

                PeakManagedHeapBytes = Math.Max(PeakManagedHeapBytes, snapshot.ManagedHeapBytes);

                MinimumSystemAvailableMemoryBytes = MinimumNullable(

                    MinimumSystemAvailableMemoryBytes,

                    snapshot.SystemAvailableMemoryBytes);

                MinimumProcessAllocationHeadroomBytes = MinimumNullable(

                    MinimumProcessAllocationHeadroomBytes,

                    snapshot.ProcessAllocationHeadroomBytes);

            }

        }



        public CadBooleanOperationTelemetry CreateRecord(

            string kernelId,

            BooleanOperationKind operation,

            int objectCount,

            long inputVertexCount,

            long inputTriangleCount,

            TimeSpan duration)

        {

            lock (sync)

            {

                // The record's timestamp comes from the start snapshot, not from the time the
                // record is built.
                return new CadBooleanOperationTelemetry(

                    1,

                    StartResources.CapturedAtUtc,

                    kernelId,

                    operation,

                    objectCount,

                    inputVertexCount,

                    inputTriangleCount,

                    BoundingBoxOverlapRatio,

                    DeviceProfile,

                    StartResources,

                    PeakProcessFootprintBytes,

                    PeakManagedHeapBytes,

                    MinimumSystemAvailableMemoryBytes,

                    MinimumProcessAllocationHeadroomBytes,

                    PreflightDecision,

                    NativeBudgetBytes,

                    EstimatedPeakBytes,

                    OutputVertexCount,

                    OutputTriangleCount,

                    duration,

                    Outcome,

                    Stage,

                    ErrorCode);

            }

        }



        /// <summary>
        /// A null value means unknown rather than zero: (null, 500) gives 500, (800, 500) gives
        /// 500, and two nulls give null.
        /// </summary>
        private static long? MinimumNullable(long? first, long? second)

        {

            if (!first.HasValue || !second.HasValue)

            {

                return first ?? second;

            }



            return Math.Min(first.Value, second.Value);

        }

    }

}
