/*
 * Builds a per-account design library by merging local projects from the project store with cloud
 * items that the workspace returns in pages. It also keeps user title and hidden preferences and
 * caches thumbnails. Every public method first calls EnsureOwner, which resets all state and
 * reloads the cached items and preferences from host preferences whenever the account scope
 * changes. The async methods capture the owner before awaiting and throw
 * OperationCanceledException if the account changed meanwhile. ReadAsync also checks a generation
 * counter, so only the most recent read applies its page.
 */
using System.Text.Json;
using TorviNia.AiServer.Contracts;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.AiCad;

public sealed class AiCadDesignLibrary(AiCadProjectStore projects, AiCadUnifiedWorkspace workspace)
{
    private AiCadProjectStore projects = projects;
    private AiCadUnifiedWorkspace workspace = workspace;
    private readonly IDesktopAiCadHost host = workspace.Host;
    /// <summary>
    /// The account scope the cached state belongs to; every public method compares it against the
    /// host's current scope.
    /// </summary>
    private string owner = "";
    private readonly Dictionary<string, CadDesignLibraryItem> remote = [];
    /// <summary>
    /// Keyed by both entry ids ("l-" plus project id) and remote ids, because EditAsync writes the
    /// same preference under both.
    /// </summary>
    private Dictionary<string, Preference> preferences = [];
    /// <summary>
    /// Allows at most two thumbnail loads or renders at once.
    /// </summary>
    private readonly SemaphoreSlim thumbnailGate = new(2, 2);
    private readonly Dictionary<string, byte[]> thumbnails = [];
    private readonly HashSet<string> unavailableThumbnails = [];
    private string? query;
    private bool showHidden;
    /// <summary>
    /// UpdatedAt of the last item on the newest page, used by Entries to hold back local-only
    /// entries older than what has been paged in so far.
    /// </summary>
    private DateTimeOffset? remoteBoundary;
    /// <summary>
    /// Bumped by each read and by an account switch; a read whose captured value no longer matches
    /// discards its page.
    /// </summary>
    private long readGeneration;
    public string? Next { get; private set; }
    public bool Loaded { get; private set; }
    public string? Notice { get; private set; }
    public CadDesignStorage? Storage { get; private set; }
    public bool RefreshRequired { get; set; }
    private string LText(string key, params object[] values) =>
        AiCadLibraryText.LText(host, key, values);
    private string Key => "aicad.library." + host.CurrentAccountScope;
    private void EnsureOwner()
    {
        var account = host.CurrentAccountScope;
        if (owner == account) return;
        owner = account;
        // Bumping the generation here makes any read still running for the previous account fail
        // its check.
        Interlocked.Increment(ref readGeneration);
        query = null;
        showHidden = false;
        remote.Clear();
        preferences = [];
        Next = null;
        Loaded = false;
        Storage = null;
        Notice = null;
        remoteBoundary = null;
        thumbnails.Clear();
        unavailableThumbnails.Clear();
        // If the cache JSON is malformed, preferences stay empty; if only the preferences JSON is
        // malformed, the cached items already loaded are kept.
        try
        {
            foreach (var item in JsonSerializer.Deserialize<CadDesignLibraryItem[]>(host.Preferences.Get(Key + ".cache", "[]")) ?? [])
                remote[item.Id] = item;
            preferences = JsonSerializer.Deserialize<Dictionary<string, Preference>>(host.Preferences.Get(Key + ".preferences", "{}")) ?? [];
        }
        catch (JsonException)
        {
            Notice = LText("CacheInvalid");
        }
    }
    /// <summary>
    /// Returns entries newest first, using the later of the entry date and the remote UpdatedAt,
    /// with ties broken by ordinal Id.
    /// </summary>
    public IReadOnlyList<AiCadLibraryEntry> Entries(string? search = null, bool hidden = false)
    {
        EnsureOwner();
        var local = new Dictionary<string, CadDesignLibraryItem>(remote);
        var all = new List<AiCadLibraryEntry>();
        foreach (var project in projects.All)
        {
            // Example: a cloud project id becomes "p-" followed by its 32 hex digits, which is how
            // remote item ids are matched.
            var cloudProjectId = project.CloudFileHead?.ProjectId ?? project.DocumentId;
            var cloudId = cloudProjectId is { } projectId ? "p-" + projectId.ToString("N") : null;
            CadDesignLibraryItem? cloud = null;
            // Matched items are taken out of the copy so they are not listed a second time as
            // remote-only entries.
            if (cloudId is not null) local.Remove(cloudId, out cloud);
            if (cloud is null && project.DesignId is { } design)
            {
                // Fallback match for projects that carry only a design id of the form "ops-" plus
                // a session or task guid.
                cloud = local.Values.FirstOrDefault(x =>
                    "ops-" + x.SessionId?.ToString("N") == design
                    || "ops-" + x.TaskId?.ToString("N") == design);
                if (cloud is not null) local.Remove(cloud.Id);
            }
            // The entry date falls back from the last edit time to the save time to the creation
            // time.
            all.Add(new("l-" + project.ProjectId, project.DisplayName, project.LastEditedAt ?? project.SavedAt ?? project.CreatedAt, project, cloud));
        }
        all.AddRange(local.Values.Select(r => new AiCadLibraryEntry(r.Id, r.Title.Replace(".selritia", "", StringComparison.OrdinalIgnoreCase), r.UpdatedAt, null, r)));
        // The hidden preference is looked up by entry id first, then by remote id, and a missing
        // preference counts as visible. Without a search, local-only entries older than
        // remoteBoundary stay out while more pages remain, so they do not jump ahead of cloud
        // items not yet fetched. Search matches the title (after any renamed title is applied) or
        // the local file name.
        return all.Where(e =>
                ((preferences.GetValueOrDefault(e.Id)
                  ?? preferences.GetValueOrDefault(e.Remote?.Id ?? ""))?.Hidden ?? false) == hidden)
            .Where(e =>
                !string.IsNullOrWhiteSpace(search)
                || e.Remote is not null
                || Next is null
                || remoteBoundary is null
                || e.UpdatedAt >= remoteBoundary)
            .Select(e => e with
            {
                Title = preferences.GetValueOrDefault(e.Id)?.Title
                    ?? preferences.GetValueOrDefault(e.Remote?.Id ?? "")?.Title
                    ?? e.Title
            })
            .Where(e => string.IsNullOrWhiteSpace(search)
                || e.Title.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)
                || (e.Local?.FileName.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase) ?? false))
            .OrderByDescending(e => e.Remote?.UpdatedAt > e.UpdatedAt ? e.Remote!.UpdatedAt : e.UpdatedAt)
            .ThenBy(e => e.Id, StringComparer.Ordinal)
            .ToArray();
    }
    /// <summary>
    /// Changing the search or hidden filter forces a reset to the first page. With preserveLoaded,
    /// a reset only refreshes the head and keeps the deeper pages already loaded.
    /// </summary>
    public async Task ReadAsync(bool reset, CancellationToken token, string? search = null, bool hidden = false, bool preserveLoaded = false)
    {
        EnsureOwner();
        var account = owner;
        if (!workspace.Enabled || account == "guest") throw new InvalidOperationException("LOGIN_REQUIRED");
        var generation = Interlocked.Increment(ref readGeneration);
        var sameQuery = query == search && showHidden == hidden;
        if (!sameQuery) reset = true;
        var mergeHead = reset && preserveLoaded && Loaded && sameQuery && !RefreshRequired;
        var page = await workspace.LibraryAsync(reset ? null : Next, search, hidden, token);
        token.ThrowIfCancellationRequested();
        // Drops the page if the account changed or a newer read started while this one awaited.
        if (account != host.CurrentAccountScope || generation != readGeneration) throw new OperationCanceledException();
        query = search;
        showHidden = hidden;
        if (reset && !mergeHead) remote.Clear();
        if (mergeHead)
        {
            // Cached items inside the refreshed range that the page no longer contains are
            // removed. Example: if the page's last item is dated 10:00, a cached item from 11:00
            // that is missing is dropped, while one from 9:00 is kept.
            var boundary = page.Items.LastOrDefault()?.UpdatedAt;
            foreach (var stale in remote.Values.Where(r => (page.Next is null
                                          || (boundary.HasValue && r.UpdatedAt >= boundary))
                                          && page.Items.All(n => n.Id != r.Id)).ToArray())
                remote.Remove(stale.Id);
        }
        foreach (var item in page.Items)
        {
            remote[item.Id] = item;
            // Each fetched item keeps any stored title and takes the hidden preference from the
            // listing the server reported it in.
            preferences[item.Id] = new(preferences.GetValueOrDefault(item.Id)?.Title, hidden);
        }
        // A head merge that still has more pages keeps the existing cursor and boundary, so paging
        // continues after the deepest page already loaded.
        if (!mergeHead || page.Next is null)
        {
            Next = page.Next;
            remoteBoundary = page.Items.LastOrDefault()?.UpdatedAt;
        }
        Loaded = true;
        Notice = null;
        RefreshRequired = false;
        // Only the unfiltered, visible listing is stored as the offline cache.
        if (!hidden && string.IsNullOrWhiteSpace(search))
            host.Preferences.Set(Key + ".cache", JsonSerializer.Serialize(remote.Values));
    }
    /// <summary>
    /// A local entry must still match a stored project on project, document and design ids. The
    /// revision comes from a design id such as "ops-" followed by a 32-hex guid.
    /// </summary>
    public async Task<CadDesignLibraryAssociation> ResolveAsync(AiCadLibraryEntry entry, CancellationToken token)
    {
        EnsureOwner();
        var account = owner;
        Guid? project = null, revision = null;
        if (entry.Local is { } local)
        {
            if (!projects.All.Any(p => p.ProjectId == local.ProjectId && p.DocumentId == local.DocumentId && p.DesignId == local.DesignId))
                throw new OperationCanceledException();
            project = local.CloudFileHead?.ProjectId ?? local.DocumentId;
            if (local.DesignId is { } design && design.StartsWith("ops-", StringComparison.Ordinal)
                && Guid.TryParseExact(design[4..], "N", out var parsed)) revision = parsed;
        }
        else
        {
            project = entry.Remote?.ProjectId;
            revision = entry.Remote?.TaskId ?? entry.Remote?.SessionId;
        }
        // Entries with nothing to link resolve to "unlinked" without calling the server.
        if (project is null && revision is null) return new("unlinked", null);
        if (!workspace.Enabled || account == "guest") throw new InvalidOperationException(LText("HistoryFailed"));
        var association = await workspace.ResolveLibraryAsync(project, revision, token);
        token.ThrowIfCancellationRequested();
        if (account != host.CurrentAccountScope) throw new OperationCanceledException();
        return association;
    }
    public async Task ReadStorageAsync(CancellationToken token)
    {
        EnsureOwner();
        var account = owner;
        var value = await workspace.StorageAsync(token);
        if (account != host.CurrentAccountScope) throw new OperationCanceledException();
        Storage = value;
    }
    /// <summary>
    /// After the server delete, thumbnails are cleared and RefreshRequired is set, so the next
    /// preserveLoaded read does a full reset instead of a head merge.
    /// </summary>
    public async Task DeleteCloudAsync(CadDesignLibraryItem item, CancellationToken token)
    {
        EnsureOwner();
        var account = owner;
        await workspace.DeleteLibraryDesignAsync(item.Id, token);
        if (account != host.CurrentAccountScope) throw new OperationCanceledException();
        remote.Remove(item.Id);
        RefreshRequired = true;
        thumbnails.Clear();
        unavailableThumbnails.Clear();
        host.Preferences.Set(Key + ".cache", JsonSerializer.Serialize(remote.Values));
    }
    /// <summary>
    /// Titles must be non-blank, at most 80 characters and free of control characters, and an
    /// active cloud design cannot be hidden. Only entries with a remote item go to the server;
    /// local-only edits are kept in preferences alone.
    /// </summary>
    public async Task EditAsync(AiCadLibraryEntry entry, string? title, bool? hidden, CancellationToken token)
    {
        EnsureOwner();
        var account = owner;
        if (hidden == true && entry.Remote?.Active == true) throw new InvalidOperationException(LText("ActiveCannotRemove"));
        if (title is not null && (string.IsNullOrWhiteSpace(title) || title.Length > 80 || title.Any(char.IsControl)))
            throw new InvalidOperationException(LText("NameInvalid"));
        if (entry.Remote is { } item)
            await workspace.EditLibraryAsync(item.Id, new(title, hidden), token);
        if (account != host.CurrentAccountScope) throw new OperationCanceledException();
        var old = preferences.GetValueOrDefault(entry.Id) ?? new(null, false);
        // A null title or hidden flag keeps the previous value, and the stored title is trimmed.
        preferences[entry.Id] = new(title?.Trim() ?? old.Title, hidden ?? old.Hidden);
        // The preference is also copied under the remote id, so lookups by either id in Entries
        // find it.
        if (entry.Remote is { } cloud) preferences[cloud.Id] = preferences[entry.Id];
        host.Preferences.Set(Key + ".preferences", JsonSerializer.Serialize(preferences));
    }
    public async Task<byte[]?> ThumbnailAsync(AiCadLibraryEntry entry, CancellationToken token)
    {
        EnsureOwner();
        var account = owner;
        // Local keys include the snapshot token and save time, so saving a project yields a new
        // key instead of a stale image.
        var key = entry.Local is { } local
            ? $"local:{local.ProjectId}:{local.DraftSnapshotToken ?? local.SnapshotToken}:{local.SavedAt}"
            : $"remote:{entry.Remote?.JobId}:{entry.Remote?.ThumbnailHash}";
        if (thumbnails.TryGetValue(key, out var cached)) return cached;
        if (unavailableThumbnails.Contains(key)) return null;
        await thumbnailGate.WaitAsync(token);
        try
        {
            // Checked again after waiting, because another caller may have filled the cache while
            // this one was queued.
            if (thumbnails.TryGetValue(key, out cached)) return cached;
            byte[]? value = null;
            if (entry.Local is { } selected)
            {
                var snapshot = await projects.ReadSnapshotAsync(selected, token);
                // Rendering runs on the thread pool so the caller's thread is not blocked.
                value = await Task.Run(()
                    => AiCadLibraryThumbnailRenderer.Render(snapshot.Document, token), token);
            }
            else if (entry.Remote is { } remote
                     && remote.JobId is { } id
                     && remote.ThumbnailHash is { } hash)
                value = await workspace.LibraryThumbnailAsync(id, hash, token);
            if (account != host.CurrentAccountScope) throw new OperationCanceledException();
            if (value is not null)
            {
                // At 100 images, one entry is evicted, namely the first one the dictionary
                // enumerates.
                if (thumbnails.Count >= 100) thumbnails.Remove(thumbnails.Keys.First());
                thumbnails[key] = value;
            }
            else
            {
                // Keys that failed are remembered so they are not retried, and that set is cleared
                // as a whole once it reaches 200.
                if (unavailableThumbnails.Count >= 200) unavailableThumbnails.Clear();
                unavailableThumbnails.Add(key);
            }
            return value;
        }
        finally { thumbnailGate.Release(); }
    }
    private sealed record Preference(string? Title, bool Hidden);
}
