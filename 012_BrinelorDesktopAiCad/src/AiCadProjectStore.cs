using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Brinelor.Desktop.AiCad.Models;
using TorviNia.Core.Models;
using TorviNia.Core.Services;

namespace Brinelor.Desktop.AiCad;

/// <summary>
/// The local projects that AI CAD designs were applied to or saved as, kept per account under the
/// app data folder: an index file and the snapshot files its tokens name.
/// </summary>
public sealed class AiCadProjectStore(IDesktopAiCadHost host)
{
    private const string DesktopArchiveExtension = ".selritiax";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object sync = new();
    private string? loadedScope;
    private List<AiCadLocalProject> projects = [];

    internal IDesktopAiCadHost Host => host;

    /// <summary>The projects of the signed-in account.</summary>
    public IReadOnlyList<AiCadLocalProject> All
    {
        get { lock (sync) return [.. Current()]; }
    }

    /// <summary>A desktop archive (.selritiax) rather than the shared .selritia format.</summary>
    public static bool IsDesktopArchive(string path) =>
        path.EndsWith(DesktopArchiveExtension, StringComparison.OrdinalIgnoreCase);

    public AiCadLocalProject? Find(string? projectId)
    {
        if (projectId is null) return null;
        lock (sync) return Current().FirstOrDefault(p => p.ProjectId == projectId);
    }

    /// <summary>Adds the project or replaces the one with its id, and writes the index.</summary>
    public AiCadLocalProject Upsert(AiCadLocalProject project)
    {
        lock (sync)
        {
            var list = Current();
            project = project with { OwnerScope = loadedScope };
            var index = list.FindIndex(p => p.ProjectId == project.ProjectId);
            if (index >= 0) list[index] = project; else list.Add(project);
            Directory.CreateDirectory(Root(loadedScope!));
            var path = Path.Combine(Root(loadedScope!), "projects.json");
            File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(list, Json));
            File.Move(path + ".tmp", path, true);
            return project;
        }
    }

    /// <summary>The project's current state: its unsaved draft, else its last snapshot, else its saved file.</summary>
    public async Task<CadProjectSnapshot> ReadSnapshotAsync(AiCadLocalProject project, CancellationToken token)
    {
        if ((project.DraftSnapshotToken ?? project.SnapshotToken) is { } snapshot)
        {
            await using var stream = File.OpenRead(Path.Combine(Root(host.CurrentAccountScope), Path.GetFileName(snapshot)));
            return await CadProjectSerializer.LoadSnapshotAsync(stream, token);
        }
        if (project.SavedLocationToken is { } location)
            return await host.LoadProjectAsync(location, token);
        throw new InvalidDataException("PROJECT_SNAPSHOT_MISSING");
    }

    /// <summary>
    /// Records a save of the project at a location. Save-as records a new project for the copy and
    /// leaves the original entry as it was.
    /// </summary>
    public async Task<AiCadLocalProject> RecordSavedAsync(AiCadLocalProject project, CadProjectSnapshot snapshot,
        string fileName, string location, bool saveAs, CancellationToken token)
    {
        var snapshotToken = await WriteSnapshotAsync(snapshot, token);
        var now = DateTimeOffset.UtcNow;
        return Upsert(project with
        {
            ProjectId = saveAs ? NewProjectId() : project.ProjectId,
            FileName = fileName,
            SavedSpec = project.Spec,
            SavedAt = now,
            Dirty = AiCadDirtyReason.None,
            SaveFailedAt = null,
            SavedLocationToken = location,
            SnapshotToken = snapshotToken,
            DraftSnapshotToken = null,
            DocumentId = snapshot.Document.ProjectId,
            LastEditedAt = now
        });
    }

    /// <summary>
    /// Applies a design candidate: over the source project (its earlier state kept for undo), or
    /// as a new unsaved project named after the design.
    /// </summary>
    public async Task<AiCadLocalProject> ApplyCandidateAsync(AiCadLocalProject? source, CadProjectSnapshot candidate,
        CadProjectSnapshot baseline, string title, string designId, int version, CancellationToken token)
    {
        var draft = await WriteSnapshotAsync(candidate, token);
        var now = DateTimeOffset.UtcNow;
        if (source is not null)
            return Upsert(source with
            {
                Dirty = AiCadDirtyReason.Applied, DesignId = designId, FromVersion = version,
                UndoSnapshotToken = await WriteSnapshotAsync(baseline, token),
                DraftSnapshotToken = draft, DocumentId = candidate.Document.ProjectId, LastEditedAt = now
            });
        var spec = new AiCadModelSpec(AiCadShapeType.Empty);
        return Upsert(new AiCadLocalProject(NewProjectId(), title + ".selritia", spec, spec, now, null,
            AiCadDirtyReason.NewProject, designId, version, null)
        {
            DraftSnapshotToken = draft, DocumentId = candidate.Document.ProjectId, LastEditedAt = now
        });
    }

    private static string NewProjectId() => "P-" + Guid.NewGuid().ToString("N");

    private async Task<string> WriteSnapshotAsync(CadProjectSnapshot snapshot, CancellationToken token)
    {
        var root = Root(host.CurrentAccountScope);
        Directory.CreateDirectory(root);
        var name = "snapshot-" + Guid.NewGuid().ToString("N") + ".selritia";
        await using (var stream = File.Create(Path.Combine(root, name)))
            await CadProjectSerializer.SaveAsync(snapshot, stream, token);
        return name;
    }

    /// <summary>The account folder is the hex SHA-256 of the account scope, so scope text never becomes a path.</summary>
    private string Root(string scope) => Path.Combine(host.AppDataDirectory, "CAD", "ai-projects",
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(scope))));

    private List<AiCadLocalProject> Current()
    {
        var scope = host.CurrentAccountScope;
        if (scope == loadedScope) return projects;
        var path = Path.Combine(Root(scope), "projects.json");
        projects = File.Exists(path)
            ? JsonSerializer.Deserialize<List<AiCadLocalProject>>(File.ReadAllBytes(path), Json) ?? []
            : [];
        loadedScope = scope;
        return projects;
    }
}
