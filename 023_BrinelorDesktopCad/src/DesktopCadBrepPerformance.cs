/*
 * Keeps the bookkeeping for one measured OCCT worker request. Validate checks a performance JSON
 * payload against the expected request id and process id. Observe sends each worker output line
 * either into that single measurement or into a bounded diagnostic queue. Finish writes one JSON
 * record per request under the root directory. Start returns null, and the constructor is private,
 * so no instance is created through Start. The measured entry-point script wraps worker.evaluate
 * and prints a BREP_PERFORMANCE: line to stderr after each evaluation.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using TorviNia.Core.Procedural;

namespace Brinelor.Desktop.Cad;

/// <summary>Validates kernel performance measurements reported by the local OCCT worker and keeps the most recent diagnostic lines.</summary>
internal sealed class DesktopCadBrepPerformance
{
    private readonly string _root;
    private readonly Guid _request;
    private readonly string _fingerprint;
    /// <summary>
    /// Taken at construction; Finish reports elapsed time from this point.
    /// </summary>
    private readonly long _start = Stopwatch.GetTimestamp();
    private readonly Queue<string> _diagnosticLines = new();
    /// <summary>
    /// Stays null until the first performance line arrives; a second such line is rejected as a
    /// duplicate.
    /// </summary>
    private JsonElement? _measurement;
    private DesktopCadBrepPerformance(string root, Guid request, string fingerprint) { _root = root; _request = request; _fingerprint = fingerprint; }

    internal static DesktopCadBrepPerformance? Start(Guid request, string fingerprint) => null;

    internal static JsonElement Validate(string json, Guid request, int pid)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Requires a matching requestId and pid, finite non-negative wallSeconds and cpuSeconds,
        // and a positive processPeakResidentBytes. A missing property or a wrong value kind throws
        // from GetProperty or the typed getters instead of this error.
        if (!(root.GetProperty("requestId").GetGuid() == request && root.GetProperty("pid").GetInt32() == pid && root.GetProperty("wallSeconds").TryGetDouble(out var wall) && double.IsFinite(wall) && wall >= 0 && root.GetProperty("cpuSeconds").TryGetDouble(out var cpu) && double.IsFinite(cpu) && cpu >= 0 && root.GetProperty("processPeakResidentBytes").TryGetInt64(out var rss) && rss > 0)) throw new InvalidDataException("BREP_PERFORMANCE_INVALID");
        // Clone detaches the element from the JsonDocument, which is disposed when the method
        // returns.
        return root.Clone();
    }

    internal void Observe(string line, int pid)
    {
        if (line.StartsWith("BREP_PERFORMANCE:", StringComparison.Ordinal))
        {
            if (_measurement is not null) throw new InvalidDataException("BREP_PERFORMANCE_DUPLICATE");
            _measurement = Validate(line["BREP_PERFORMANCE:".Length..], _request, pid);
        }
        else if (!string.IsNullOrWhiteSpace(line) && line != "BREP_NODE_COMPLETED")
        {
            // Lines are cut to 1024 characters and only the newest 16 are kept, so the 17th line
            // drops the oldest.
            _diagnosticLines.Enqueue(line.Length <= 1024 ? line : line[..1024]);
            if (_diagnosticLines.Count > 16) _diagnosticLines.Dequeue();
        }
    }

    /// <summary>
    /// Writes this request's record (measurement, exit, elapsed time and the kept diagnostic lines)
    /// as one JSON file under the performance root.
    /// </summary>
    internal void Finish(int pid, int exitCode)
    {
        Directory.CreateDirectory(_root);
        var record = new { requestId = _request, fingerprint = _fingerprint, pid, exitCode, elapsedSeconds = Stopwatch.GetElapsedTime(_start).TotalSeconds, measurement = _measurement, diagnostics = _diagnosticLines.ToArray() };
        // The file name is the request Guid in N format, so a second Finish for the same request
        // overwrites the first.
        File.WriteAllText(Path.Combine(_root, _request.ToString("N") + ".json"), JsonSerializer.Serialize(record));
    }

    internal const string NormalEntryPoint = "import sys,runpy;sys.path.insert(0,sys.argv[1]);runpy.run_module('brinelor_occt.worker',run_name='__main__')";
    /// <summary>
    /// Reported times subtract the stage callback's wait_seconds and wait_cpu_seconds. Peak RSS is
    /// multiplied by 1024 except on macOS, where ru_maxrss is already in bytes.
    /// </summary>
    internal const string MeasuredEntryPoint = "import sys,time,resource,json,os\nsys.path.insert(0,sys.argv[1])\nfrom brinelor_occt import worker\noriginal=worker.evaluate\ndef measured(request,session,*args,**kwargs):\n    began=time.perf_counter();cpu=time.process_time()\n    try:return original(request,session,*args,**kwargs)\n    finally:\n        usage=resource.getrusage(resource.RUSAGE_SELF)\n        callback=kwargs.get('stage_callback');wait=getattr(callback,'wait_seconds',0.0);wait_cpu=getattr(callback,'wait_cpu_seconds',0.0)\n        print('BREP_PERFORMANCE:'+json.dumps(dict(requestId=request['requestId'],pid=os.getpid(),wallSeconds=time.perf_counter()-began-wait,cpuSeconds=time.process_time()-cpu-wait_cpu,presentationWaitSeconds=wait,processPeakResidentBytes=usage.ru_maxrss*(1 if sys.platform=='darwin' else 1024))),file=sys.stderr,flush=True)\nworker.evaluate=measured\nworker.serve(sys.stdin.buffer,sys.stdout.buffer)";
}
