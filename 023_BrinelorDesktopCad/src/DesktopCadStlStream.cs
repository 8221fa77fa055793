using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.CompilerServices;
using System.Text;

namespace Brinelor.Desktop.Cad;

// Streaming STL writer for the assembly's manufacturing export. A kernel process meshes one part
// at a time; for each meshed part this client checks disk space and memory and then sends that
// part's placement, so the kernel writes it into the target STL. The finished file is checked by
// DesktopCadStlStreamValidator before it is moved into place.
public static class DesktopCadStlStream
{
    private const string EntryPoint =
        "import os,threading,time;"
        + "os.setpgrp();_pp=os.getppid();"                              // own its process group so the whole tree can be killed together
        + "threading.Thread(target=lambda:any(time.sleep(1) or "        // parent-death watchdog: kill the group once the parent is gone
        + "(os.getppid()!=_pp and os.killpg(0,9)) for _ in iter(int,1)),daemon=True).start();"
        + "import sys,runpy;"
        + "sys.path.insert(0,sys.argv[1]);"
        + "sys.argv=[sys.argv[0]]+sys.argv[2:];"
        + "runpy.run_module('brinelor_occt.stl_export',run_name='__main__')";

    /// <summary>Free disk that must remain after writing the STL, in bytes.</summary>
    public const long DiskReserveBytes = 256L << 20;
    /// <summary>Usable memory that must remain throughout the export, in bytes.</summary>
    public const long MemoryReserveBytes = 512L << 20;
    /// <summary>Estimated kernel memory per triangle while meshing.</summary>
    public const long KernelBytesPerTriangle = 120;
    /// <summary>Estimated memory per triangle while checking the written file.</summary>
    public const long CheckBytesPerTriangle = 60;
    /// <summary>50-byte STL triangle record.</summary>
    public const long FileBytesPerTriangle = 50;

    /// <summary>Optional probe for the system's memory state; a null probe or a null result skips the memory checks.</summary>
    public static Func<DesktopCadMemoryState?>? AvailableMemoryProbe { get; set; }

    /// <summary>Hang guard: the longest time the whole export may take.</summary>
    public static TimeSpan WallClock { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The triangle count scales with the ratio of preview chord to export chord, never below 1:
    /// 2,000 preview triangles at chord 0.5 exported at 0.1 estimate 10,000; a coarser export still
    /// estimates the preview count.
    /// </summary>
    public static long EstimateTriangles(long previewTriangles, double previewChord, DesktopCadStlPrecision precision) =>
        (long)Math.Ceiling(Math.Max(1, previewTriangles) * Math.Max(1, previewChord / precision.Chord));

    public static void CheckResources(string targetDirectory, long estimatedTriangles) =>
        CheckResources(targetDirectory, estimatedTriangles, AvailableMemoryProbe);

    internal static void CheckResources(string targetDirectory, long estimatedTriangles, Func<DesktopCadMemoryState?>? probe)
    {
        var free = new DriveInfo(Path.GetFullPath(targetDirectory)).AvailableFreeSpace;
        // The 84 bytes are the STL header (80) plus the triangle count (4); e.g. 1,000,000
        // triangles need 84 + 50,000,000 bytes plus the 256 MB reserve, about 305 MB.
        var requiredDisk = 84 + estimatedTriangles * FileBytesPerTriangle + DiskReserveBytes;
        if (free < requiredDisk)
            throw new DesktopCadStlExportException(
                "EXPORT_DISK_SPACE",
                $"about {Mb(requiredDisk)} MB free disk space is needed (estimated {estimatedTriangles} triangles plus {Mb(DiskReserveBytes)} MB reserve); {Mb(free)} MB is free",
                requiredDisk, free);

        var memory = probe?.Invoke();
        if (memory is null) return;
        // Meshing and checking happen one after the other, so only the larger per-triangle cost is
        // charged: 1,000,000 triangles at 120 bytes plus the 512 MB reserve is about 627 MB.
        var requiredMemory = estimatedTriangles * Math.Max(KernelBytesPerTriangle, CheckBytesPerTriangle) + MemoryReserveBytes;
        if (memory.Critical || memory.AvailableBytes < requiredMemory)
            throw new DesktopCadStlExportException(
                "EXPORT_MEMORY",
                $"about {Mb(requiredMemory)} MB memory is needed (estimated {estimatedTriangles} triangles plus {Mb(MemoryReserveBytes)} MB reserve); {Mb(memory.AvailableBytes)} MB is usable" +
                (memory.Critical ? " and system memory pressure is critical" : ""),
                requiredMemory, memory.AvailableBytes);
    }

    public static async Task<DesktopCadStlStreamResult> WriteAsync(
        string runtimeDirectory,
        IReadOnlyList<DesktopCadStlStreamPart> parts,
        string stlPath,
        DesktopCadStlPrecision precision,
        long estimatedTriangles,
        IProgress<DesktopCadStlStreamProgress>? progress,
        CancellationToken token)
    {
        if (parts.Count == 0) throw new ArgumentException("at least one part", nameof(parts));
        var python = Path.Combine(runtimeDirectory, "python", "bin", "python3");
        var sitePackages = Path.Combine(runtimeDirectory, "Lib", "site-packages");
        if (!File.Exists(python) || !File.Exists(Path.Combine(sitePackages, "brinelor_occt", "stl_export.py")))
            throw new DesktopCadStlExportException("EXPORT_RUNTIME_MISSING", "the manufacturing export module is not in the kernel runtime");
        var target = Path.GetFullPath(stlPath);
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        CheckResources(directory, estimatedTriangles);
        var watch = Stopwatch.StartNew();
        // The work folder sits beside the target so the final move stays on the same volume the
        // disk checks measured.
        var work = Path.Combine(directory, ".stl-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(work, "tmp"));
        Process? process = null;
        try
        {
            // Part files, ordered as the job lists them: the stream's "first" offsets follow this order.
            for (var i = 0; i < parts.Count; i++)
                await File.WriteAllBytesAsync(Path.Combine(work, $"p{i}.brep"), parts[i].Brep, token);
            await File.WriteAllTextAsync(Path.Combine(work, "job.json"), JsonSerializer.Serialize(new
            {
                parts = parts.Select((_, i) => new { file = $"p{i}.brep" }),
                chord = precision.Chord,
                angle = precision.Angle,
                output = "out.stl",
            }), token);

            var start = new ProcessStartInfo(python)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = work,
            };
            // -I and -S isolate the interpreter from user site-packages and environment settings,
            // and -B avoids writing bytecode into the runtime; the site-packages path and work
            // directory become argv[1] and argv[2] for EntryPoint.
            foreach (var argument in new[] { "-B", "-I", "-S", "-c", EntryPoint, sitePackages, work })
                start.ArgumentList.Add(argument);
            // The environment is cleared so only the temp directory inside the work folder and a
            // UTF-8 locale reach the kernel.
            start.Environment.Clear();
            start.Environment["TMPDIR"] = Path.Combine(work, "tmp");
            start.Environment["LANG"] = "en_US.UTF-8";

            process = Process.Start(start) ?? throw new DesktopCadStlExportException("EXPORT_PROCESS_FAILED", "the export process did not start");
            // Track the process group so it can be reaped on cancellation or a crash.
            DesktopCadProcessGroup.Track(process);
            // Unbounded, so the stdout reader never blocks the kernel while the loop is busy with
            // checks or replies.
            var lines = Channel.CreateUnbounded<string>();
            var reader = Task.Run(async () =>
            {
                try
                {
                    string? line;
                    while ((line = await process.StandardOutput.ReadLineAsync()) is not null) lines.Writer.TryWrite(line);
                }
                finally { lines.Writer.TryComplete(); }
            });
            // Bounded tail of stderr, so its size does not grow with the model.
            var stderr = DesktopCadProcessGroup.DrainTailAsync(process.StandardError, 4000);

            long peak = 0;
            var part = 0;
            var writing = false;
            JsonElement? done = null;
            var deadline = DateTime.UtcNow + WallClock;
            progress?.Report(new DesktopCadStlStreamProgress("meshing", 0, parts.Count, 0, 0));
            while (done is null)
            {
                token.ThrowIfCancellationRequested();
                var resident = DesktopCadProcessGroup.ResidentBytes(process.Id);
                peak = Math.Max(peak, resident);
                var midMemory = AvailableMemoryProbe?.Invoke();
                // Memory is rechecked on every pass, not only before each part, so a rise during
                // meshing stops the export before the system runs out; StopBelowReserve lets the
                // probe opt out of the reserve floor while still stopping on critical pressure.
                if (midMemory is not null && (midMemory.Critical || midMemory.StopBelowReserve && midMemory.AvailableBytes < MemoryReserveBytes))
                    throw new DesktopCadStlExportException(
                        "EXPORT_MEMORY",
                        $"{(midMemory.Critical ? "system memory pressure became critical" : $"usable memory fell to {Mb(midMemory.AvailableBytes)} MB")} while exporting (kernel process {Mb(resident)} MB); stopped before memory ran out",
                        MemoryReserveBytes, midMemory.AvailableBytes);
                if (writing)
                {
                    var midFree = new DriveInfo(directory).AvailableFreeSpace;
                    if (midFree < DiskReserveBytes)
                        throw new DesktopCadStlExportException("EXPORT_DISK_SPACE", $"free disk space fell to {Mb(midFree)} MB while writing; stopped to keep at least {Mb(DiskReserveBytes)} MB free", DiskReserveBytes, midFree);
                }
                if (DateTime.UtcNow > deadline)
                {
                    var key = "EXPORT_TIMEOUT";
                    throw new DesktopCadStlExportException(key, $"the export did not finish within {WallClock.TotalMinutes:0} minutes (hang guard)");
                }
                while (lines.Reader.TryRead(out var line))
                {
                    // Lines that are not JSON objects are kernel chatter and are ignored; only
                    // objects carry events.
                    if (!line.StartsWith('{')) continue;
                    using var row = JsonDocument.Parse(line);
                    var data = row.RootElement;
                    // An object without an "event" property, or with an unknown event, falls
                    // through the switch and is ignored.
                    switch (data.TryGetProperty("event", out var eventProperty) ? eventProperty.GetString() : null)
                    {
                        case "meshed":
                        {
                            // The part index from the kernel selects this part's placement, so
                            // events must refer to parts in the order the job file lists them.
                            part = data.GetProperty("part").GetInt32();
                            var triangles = data.GetProperty("triangles").GetInt64();
                            var diskFree = new DriveInfo(directory).AvailableFreeSpace;
                            // The check covers only this part's triangles plus the reserve, since
                            // earlier parts are already on disk and counted out of the free space.
                            var neededDisk = triangles * FileBytesPerTriangle + DiskReserveBytes;
                            if (diskFree < neededDisk)
                            {
                                // The kernel waits for a reply after each "meshed" event; refusing
                                // with write=false lets it stop instead of blocking on stdin
                                // before this client kills it.
                                await process.StandardInput.WriteLineAsync("{\"write\":false}");
                                await process.StandardInput.FlushAsync(token);
                                throw new DesktopCadStlExportException(
                                    "EXPORT_DISK_SPACE",
                                    $"part {part + 1} has {triangles} triangles and needs about {Mb(neededDisk)} MB free disk space; {Mb(diskFree)} MB is free",
                                    neededDisk, diskFree);
                            }
                            var memory = AvailableMemoryProbe?.Invoke();
                            if (memory is not null && memory.AvailableBytes < triangles * CheckBytesPerTriangle + MemoryReserveBytes)
                            {
                                await process.StandardInput.WriteLineAsync("{\"write\":false}");
                                await process.StandardInput.FlushAsync(token);
                                var neededMemory = triangles * CheckBytesPerTriangle + MemoryReserveBytes;
                                throw new DesktopCadStlExportException(
                                    "EXPORT_MEMORY",
                                    $"checking part {part + 1} ({triangles} triangles) needs about {Mb(neededMemory)} MB memory; {Mb(memory.AvailableBytes)} MB is usable",
                                    neededMemory, memory.AvailableBytes);
                            }
                            var bounds = data.GetProperty("bounds").EnumerateArray().Select(v => v.GetDouble()).ToArray();
                            var placement = parts[part].Placement(bounds);
                            // A placement must be a full 4x4 matrix of finite numbers; anything
                            // else would write NaN or misplaced triangles into the file.
                            if (placement.Length != 16 || !placement.All(double.IsFinite))
                                throw new DesktopCadStlExportException("EXPORT_PROCESS_FAILED", $"the placement of part {part + 1} is not a finite 4x4 transform");
                            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { write = true, transform = placement }));
                            await process.StandardInput.FlushAsync(token);
                            // From the first approved part on, the kernel is writing, so the loop
                            // starts checking that disk space stays above the reserve.
                            writing = true;
                            progress?.Report(new DesktopCadStlStreamProgress("writing", part, parts.Count, 0, triangles));
                            break;
                        }
                        case "progress":
                            progress?.Report(new DesktopCadStlStreamProgress("writing", data.GetProperty("part").GetInt32(), parts.Count,
                                data.GetProperty("written").GetInt64(), data.GetProperty("triangles").GetInt64()));
                            // The part just finished and the next one is being meshed:
                            // without this the UI would sit on the last written count.
                            if (data.GetProperty("written").GetInt64() == data.GetProperty("triangles").GetInt64()
                                && data.GetProperty("part").GetInt32() + 1 < parts.Count)
                                progress?.Report(new DesktopCadStlStreamProgress("meshing", data.GetProperty("part").GetInt32() + 1, parts.Count, 0, 0));
                            break;
                        case "done":
                            // The element is cloned because the JsonDocument is disposed at the
                            // end of this iteration.
                            done = data.Clone();
                            break;
                        case "failed":
                        {
                            var code = data.GetProperty("code").GetString() ?? "";
                            // Meshing failures are reported as a precision problem the user can
                            // change; every other kernel code is a process failure.
                            throw code is "TESSELLATION_FAILED" or "FACE_MESH_MISSING" or "NONFINITE_MESH"
                                ? new DesktopCadStlExportException("EXPORT_TESSELLATION_FAILED", $"the kernel could not mesh the solid at this precision ({code})")
                                : new DesktopCadStlExportException("EXPORT_PROCESS_FAILED", $"the export process failed: {code}");
                        }
                    }
                }
                if (done is not null) break;
                // Checked after draining, so a "done" read in the same batch as the end of output
                // still counts as success.
                if (lines.Reader.Completion.IsCompleted)
                {
                    var (errors, _) = await stderr;
                    throw new DesktopCadStlExportException(
                        "EXPORT_PROCESS_FAILED",
                        "the export process ended without a result: " + errors);
                }
                // The wait is capped at 250 ms so the memory, disk and time checks keep running
                // while the kernel is silent.
                try { await lines.Reader.WaitToReadAsync(token).AsTask().WaitAsync(TimeSpan.FromMilliseconds(250), token); }
                catch (TimeoutException) { }
            }
            // A "done" event alone is not enough: the process must also exit within 30 seconds
            // with code 0.
            if (!process.WaitForExit(30000) || process.ExitCode != 0)
                throw new DesktopCadStlExportException("EXPORT_PROCESS_FAILED", "the export process did not exit cleanly");
            await reader;
            var summary = done.Value.GetProperty("parts").EnumerateArray().ToArray();
            // Each summary entry lines up by index with the parts list; a mismatch would pair
            // results with the wrong part.
            if (summary.Length != parts.Count)
                throw new DesktopCadStlExportException("EXPORT_PROCESS_FAILED", "the export process reported a different number of parts");
            var output = Path.Combine(work, "out.stl");
            var total = summary.Sum(s => s.GetProperty("count").GetInt64());
            // Each part's first triangle index and count let the validator check the file part by
            // part.
            var ranges = summary.Select(s => (s.GetProperty("first").GetInt64(), s.GetProperty("count").GetInt64())).ToArray();
            IReadOnlyList<DesktopCadStlPartReadback> readback;
            try
            {
                // The checking stage reports part 0 throughout; the triangle counts carry its
                // progress.
                var checking = 0;
                readback = await Task.Run(() => DesktopCadStlStreamValidator.Validate(output, ranges,
                    new Progress<long>(k => progress?.Report(new DesktopCadStlStreamProgress("checking", checking, parts.Count, k, total))), token), token);
            }
            catch (InvalidDataException ex)
            {
                throw new DesktopCadStlExportException("EXPORT_CHECK_FAILED", ex.Message);
            }
            // Cancellation during validation is honoured before the target file is replaced.
            token.ThrowIfCancellationRequested();
            var size = new FileInfo(output).Length;
            // The STL is complete and verified; move it to the target path.
            File.Move(output, target, true);
            var result = parts.Select((p, i) => new DesktopCadStlStreamPartResult(
                p.Name, readback[i].Triangles, readback[i].Bounds,
                summary[i].GetProperty("volume").GetDouble(), readback[i].Volume, readback[i].Shells)).ToArray();
            return new DesktopCadStlStreamResult(target, total, size, result, precision, peak, watch.Elapsed.TotalSeconds);
        }
        finally
        {
            // The process group is reaped on every exit path, including errors and cancellation,
            // before the work folder is deleted.
            if (process is not null)
            {
                DesktopCadProcessGroup.Reap(process, TimeSpan.FromSeconds(10));
                process.Dispose();
            }
            // Cleanup failures are swallowed so they do not hide the export's own result or
            // exception.
            try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Rounds up to whole mebibytes, so 1 byte reports as 1 MB and a shortfall is never shown as 0.
    /// </summary>
    private static long Mb(long bytes) => (bytes + 1048576L - 1) / 1048576;
}

public sealed record DesktopCadStlPartReadback(long Triangles, double[] Bounds, double Volume, int Shells);

/// <summary>The system's memory for the export checks: usable bytes, whether pressure is critical, and whether the bytes are measured available physical memory (false: a budget from installed memory).</summary>
public sealed record DesktopCadMemoryState(long AvailableBytes, bool Critical, bool IsPhysicalAvailable)
{
    /// <summary>Only measured available memory stops the export below the reserve; a budget from installed memory stops it only on critical pressure.</summary>
    public bool StopBelowReserve => IsPhysicalAvailable;
}

/// <summary>One part of a streamed STL: its triangles, bounds and shells as read back from the file, and the kernel's and the file's volume.</summary>
public sealed record DesktopCadStlStreamPartResult(string Name, long Triangles, double[] Bounds, double KernelVolume, double Volume, int Shells);

/// <summary>A finished streamed STL: where it is, its triangles and bytes, its parts, the precision, the kernel's peak resident bytes and the seconds it took.</summary>
public sealed record DesktopCadStlStreamResult(string Path, long Triangles, long Bytes, IReadOnlyList<DesktopCadStlStreamPartResult> Parts, DesktopCadStlPrecision Precision, long PeakResidentBytes, double Seconds);

/// <summary>A manufacturing STL export that stopped: a code (EXPORT_DISK_SPACE, EXPORT_MEMORY, ...) the app maps to a message, the bytes needed and available where a resource ran short, and the triangle count where the in-memory limit was passed.</summary>
public sealed class DesktopCadStlExportException(string code, string message, long neededBytes = 0, long availableBytes = 0)
    : Exception(message)
{
    public string Code { get; } = code;
    public long NeededBytes { get; } = neededBytes;
    public long AvailableBytes { get; } = availableBytes;
    public long? Triangles { get; init; }
}

/// <summary>
/// Reads back a finished binary STL: the header count must match the file length and the parts'
/// ranges, every coordinate must be finite; per part it gives the triangle count, the bounds
/// (min x, y, z, max x, y, z), the enclosed volume and the number of shells (triangles joined
/// through shared vertex positions).
/// </summary>
internal static class DesktopCadStlStreamValidator
{
    public static IReadOnlyList<DesktopCadStlPartReadback> Validate(string path, IReadOnlyList<(long First, long Count)> ranges, IProgress<long>? progress, CancellationToken token)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var reader = new BinaryReader(stream);
        if (stream.Length < 84) throw new InvalidDataException("the STL file is shorter than its header");
        stream.Position = 80;
        long count = reader.ReadUInt32();
        if (stream.Length != 84 + count * 50) throw new InvalidDataException($"the STL file holds {(stream.Length - 84) / 50d:0.#} triangle records but its header says {count}");
        if (ranges.Sum(r => r.Count) != count) throw new InvalidDataException($"the parts list {ranges.Sum(r => r.Count)} triangles but the file has {count}");
        var result = new List<DesktopCadStlPartReadback>(ranges.Count);
        long done = 0;
        foreach (var (first, partCount) in ranges)
        {
            if (first < 0 || first + partCount > count) throw new InvalidDataException("a part's triangle range lies outside the file");
            stream.Position = 84 + first * 50;
            double[] bounds = [double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue];
            double volume = 0;
            var vertexIds = new Dictionary<(float, float, float), int>();
            var parent = new List<int>();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            var corner = new (float X, float Y, float Z)[3];
            for (long t = 0; t < partCount; t++)
            {
                if ((t & 0xFFFF) == 0) { token.ThrowIfCancellationRequested(); progress?.Report(done + t); }
                stream.Position += 12;
                int root = -1;
                for (int k = 0; k < 3; k++)
                {
                    corner[k] = (reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    float[] c = [corner[k].X, corner[k].Y, corner[k].Z];
                    for (int axis = 0; axis < 3; axis++)
                    {
                        if (!float.IsFinite(c[axis])) throw new InvalidDataException($"triangle {first + t} has a non-finite coordinate");
                        bounds[axis] = Math.Min(bounds[axis], c[axis]);
                        bounds[axis + 3] = Math.Max(bounds[axis + 3], c[axis]);
                    }
                    if (!vertexIds.TryGetValue(corner[k], out var id)) { id = parent.Count; parent.Add(id); vertexIds.Add(corner[k], id); }
                    id = Find(id);
                    if (root < 0) root = id; else if (id != root) parent[id] = root;
                }
                stream.Position += 2;
                var (a, b, c3) = (corner[0], corner[1], corner[2]);
                volume += ((double)a.X * ((double)b.Y * c3.Z - (double)b.Z * c3.Y)
                    - (double)a.Y * ((double)b.X * c3.Z - (double)b.Z * c3.X)
                    + (double)a.Z * ((double)b.X * c3.Y - (double)b.Y * c3.X)) / 6d;
            }
            done += partCount;
            int shells = Enumerable.Range(0, parent.Count).Count(i => Find(i) == i);
            result.Add(new DesktopCadStlPartReadback(partCount, partCount == 0 ? new double[6] : bounds, volume, shells));
        }
        progress?.Report(done);
        return result;
    }
}
