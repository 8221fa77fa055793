/*
 * Drives PrintJobLedgerStore through its job lifecycle against a ledger file in a fresh temporary
 * directory. Jobs move from enqueue to dispatch to completion or cancel. Each test checks the
 * persisted result by loading the file again, often through a second store instance, so disk state
 * rather than memory is what is proven. The tests also cover corrupt files, artifacts altered
 * after enqueue, hash mismatches, illegal transitions, and how a job is matched to a device.
 */
using System.Security.Cryptography;
using System.Text;

namespace Brinelor.Desktop.Jobs.Tests;

public sealed class PrintJobLedgerStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jobs-ledger-" + Guid.NewGuid().ToString("N"));

    public PrintJobLedgerStoreTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    private string LedgerPath => Path.Combine(_root, "jobs", "print-jobs.json");

    /// <summary>
    /// Each call rewrites the same box.gcode and manifest under the root. The hash is taken from
    /// the written bytes unless a caller passes a deliberately wrong one.
    /// </summary>
    private PrintJobDraft Draft(string artifactId = "slice-1", string? sha = null)
    {
        var gcode = Path.Combine(_root, "box.gcode");
        File.WriteAllText(gcode, "G28\nG1 X10\n");
        var manifest = Path.Combine(_root, "box.manifest.json");
        File.WriteAllText(manifest, "{}");
        sha ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(gcode)));
        return new PrintJobDraft(artifactId, gcode, manifest, sha, "box.stl", "TINA2S");
    }

    [Fact]
    public async Task Job_is_recorded_dispatched_and_reloaded()
    {
        var store = new PrintJobLedgerStore(LedgerPath);

        var queued = await store.EnqueueDurableAsync(Draft(), "printer-1", "Printer");
        // A second durable enqueue of the same draft returns the existing job rather than adding
        // one, even though it omits the target.
        Assert.Equal(queued.JobId, (await store.EnqueueDurableAsync(Draft())).JobId);
        var submitting = await store.BeginDispatchAsync(Draft(), queued.JobId, "Printer", "printer-1");
        await store.CompleteDispatchAsync(submitting.JobId, true, "Legacy HTTP", "box.gcode", "ok");

        // A fresh instance proves the Submitted state and its message code were written to disk,
        // not only held in memory.
        var reloaded = Assert.Single(await new PrintJobLedgerStore(LedgerPath).LoadAsync());
        Assert.Equal(LocalPrintJobState.Queued, queued.State);
        // The G-code is copied into the store's own artifact root instead of staying at the
        // draft's path.
        Assert.StartsWith(store.ArtifactRootPath, queued.GCodePath);
        Assert.Equal(LocalPrintJobState.Submitting, submitting.State);
        Assert.Equal(LocalPrintJobState.Submitted, reloaded.State);
        Assert.Equal(("jobs.submitted", "Legacy HTTP", "printer-1"), (reloaded.MessageCode, reloaded.Protocol, reloaded.TargetStableId));
        Assert.False(reloaded.IsActive);
        Assert.Contains("\"Submitted\"", File.ReadAllText(LedgerPath));
    }

    [Fact]
    public async Task Corrupt_ledger_is_moved_aside_and_reset()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LedgerPath)!);
        File.WriteAllText(LedgerPath, "[{ not json");
        var store = new PrintJobLedgerStore(LedgerPath);

        Assert.Empty(await store.LoadAsync());
        // LastRecovery records where the unreadable bytes were moved. They are preserved exactly,
        // and the ledger path is left free for new writes.
        Assert.Equal("[{ not json", File.ReadAllText(store.LastRecovery!.BackupPath));
        Assert.False(File.Exists(LedgerPath));
        await store.EnqueueAsync(Draft());
        Assert.Single(await store.LoadAsync());
    }

    [Fact]
    public async Task Load_after_crash_fails_altered_jobs_and_clears_staging()
    {
        var store = new PrintJobLedgerStore(LedgerPath);
        var job = await store.EnqueueDurableAsync(Draft());
        // Altering the stored copy after enqueue changes its hash. On the next load the job is
        // marked Failed and the leftover staging directory is deleted.
        File.AppendAllText(job.GCodePath, "M104 S300\n");
        var staging = Path.Combine(store.ArtifactRootPath, ".interrupted.tmp");
        Directory.CreateDirectory(staging);

        var recovered = Assert.Single(await new PrintJobLedgerStore(LedgerPath).LoadAsync());

        Assert.Equal((LocalPrintJobState.Failed, "jobs.hash_mismatch"), (recovered.State, recovered.MessageCode));
        Assert.False(Directory.Exists(staging));
        Assert.Equal(LocalPrintJobState.Failed, Assert.Single(await store.LoadAsync()).State);
    }

    [Fact]
    public async Task Durable_enqueue_rejects_a_hash_mismatch_and_keeps_nothing()
    {
        var store = new PrintJobLedgerStore(LedgerPath);

        await Assert.ThrowsAsync<InvalidDataException>(() => store.EnqueueDurableAsync(Draft(sha: new string('0', 64))));

        // A rejected durable enqueue leaves neither a copied artifact nor a ledger entry behind.
        Assert.Empty(Directory.EnumerateFileSystemEntries(store.ArtifactRootPath));
        Assert.Empty(await store.LoadAsync());
    }

    [Theory]
    [InlineData("complete")]
    [InlineData("cancel")]
    [InlineData("usb")]
    public async Task Terminal_or_undispatched_jobs_refuse_illegal_transitions(string step)
    {
        var store = new PrintJobLedgerStore(LedgerPath);
        var job = await store.EnqueueAsync(Draft());
        await store.CancelAsync(job.JobId, "stop");

        // After a cancel the job is terminal. Completing a dispatch that never began, cancelling
        // twice, and finishing a USB print must all throw while the state stays Cancelled.
        Task call = step switch
        {
            "complete" => store.CompleteDispatchAsync(job.JobId, true, "p", null, "m"),
            "cancel" => store.CancelAsync(job.JobId, "again"),
            _ => store.CompleteUsbPrintAsync(job.JobId, "done"),
        };

        await Assert.ThrowsAsync<InvalidOperationException>(() => call);
        Assert.Equal(LocalPrintJobState.Cancelled, Assert.Single(await store.LoadAsync()).State);
    }

    /// <summary>
    /// Cases: stable ids match without regard to case even when names differ. Differing ids do not
    /// match even with equal names. Without a saved id, names match without regard to case. Both
    /// sides empty never match.
    /// </summary>
    [Theory]
    [InlineData("id-1", "", "ID-1", "Other", true)]
    [InlineData("id-1", "Printer", "id-2", "Printer", false)]
    [InlineData("", "Printer", "id-2", "printer", true)]
    [InlineData("", "", "id-2", "", false)]
    public void Device_scope_prefers_the_stable_id(string savedId, string savedName, string deviceId, string deviceName, bool matches)
    {
        var record = new LocalPrintJobRecord("j", "a", "", "", "", "", "T", LocalPrintJobState.Queued,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, savedName, TargetStableId: savedId);

        Assert.Equal(matches, PrintJobDeviceScope.Matches(record, deviceId, deviceName));
    }
}
