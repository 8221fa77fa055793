/*
 * When the arguments contain the seed flag, this code writes a sample library under the user's
 * Documents folder and records it with the recent-item stores. The library holds one saved CAD
 * design, six slicing project files and a copy of the bundled STL model. Each project is built
 * from that model loaded twice into a workspace with a 200-unit build volume. The outcome is
 * written as indented JSON to a status file under local application data, as either the paths and
 * counts or an error message. Without the flag it returns false and touches nothing on disk.
 */
using System.Text.Json;
using Brinelor.Desktop.Cad;
using Brinelor.Desktop.Workspace;

namespace Brinelor.Desktop.App.Services;

public static class HomeTestDataSeeder
{
    private const string SeedArgument = "--seed-home-test-data";

    public static async Task<bool> TryRunAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default)
    {
        // The flag must match a whole argument exactly, apart from letter case.
        if (!arguments.Contains(SeedArgument, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var libraryRoot = Path.Combine(documents, "Brinelor Desktop");
        var designsDirectory = Path.Combine(libraryRoot, "Designs");
        var projectsDirectory = Path.Combine(libraryRoot, "Projects");
        var modelsDirectory = Path.Combine(libraryRoot, "Models");
        var designPath = Path.Combine(designsDirectory, "姓名挂牌-验收.selritiax");
        // Range(1, 6) with the 00 format gives the file name suffixes 01 through 06.
        var slicingPaths = Enumerable.Range(1, 6)
            .Select(index => Path.Combine(projectsDirectory, $"首页最近项目-{index:00}-验收.3mf"))
            .ToArray();
        var modelPath = Path.Combine(modelsDirectory, "圆柱模型-验收.stl");
        var sourceModelPath = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "demo-cylinder.stl");
        var statusPath = Path.Combine(
            local,
            "Brinelor Desktop",
            "home-seed-result.json");

        object result;
        try
        {
            // The check runs before any library directory is created, so a missing asset leaves
            // only the status file behind.
            if (!File.Exists(sourceModelPath))
            {
                throw new FileNotFoundException(
                    "发布物缺少内置测试模型。",
                    sourceModelPath);
            }

            Directory.CreateDirectory(designsDirectory);
            Directory.CreateDirectory(projectsDirectory);
            Directory.CreateDirectory(modelsDirectory);

            var cadSession = new CadDesignSession();
            await cadSession.SaveAsync(designPath, cancellationToken);
            var recentDesignStore = new RecentCadDesignStore();
            // The design is registered with the object count of the session that was just saved.
            await recentDesignStore.RecordAsync(
                designPath,
                cadSession.Document.Objects.Count,
                cancellationToken);

            var workspace = new ModelWorkspaceService();
            workspace.SetBuildVolume(new BuildVolume(200, 200, 200));
            // The same source path is passed twice, so the workspace imports the one model two
            // times.
            await workspace.LoadAsync(
                new[] { sourceModelPath, sourceModelPath },
                cancellationToken: cancellationToken);
            // The count is taken once, summed over every plate of a single snapshot, and the same
            // value is recorded for all six projects.
            var objectCount = workspace.CreateSnapshot().Plates.Sum(
                plate => plate.ObjectCount);
            var recentSlicingStore = new RecentSlicingProjectStore();
            foreach (var slicingPath in slicingPaths)
            {
                // All six projects are saved from the same unchanged workspace state.
                await workspace.SaveProjectAsync(slicingPath, cancellationToken);
                await recentSlicingStore.RecordAsync(
                    slicingPath,
                    objectCount,
                    cancellationToken);
            }

            File.Copy(sourceModelPath, modelPath, overwrite: true);
            // The copy's modification time is set two minutes earlier than the current UTC time.
            File.SetLastWriteTimeUtc(
                modelPath,
                DateTime.UtcNow.AddMinutes(-2));

            result = new
            {
                Success = true,
                CompletedAt = DateTimeOffset.UtcNow,
                LibraryRoot = libraryRoot,
                DesignPath = designPath,
                SlicingPaths = slicingPaths,
                ModelPath = modelPath,
                RecentDesignIndex = recentDesignStore.IndexPath,
                RecentSlicingIndex = recentSlicingStore.IndexPath,
                DesignObjects = cadSession.Document.Objects.Count,
                ImportedObjects = objectCount
            };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // The failure record leaves out the index paths and counts. The filter lets
            // OperationCanceledException escape, so cancellation writes no status file.
            result = new
            {
                Success = false,
                CompletedAt = DateTimeOffset.UtcNow,
                Error = error.Message,
                LibraryRoot = libraryRoot,
                DesignPath = designPath,
                SlicingPaths = slicingPaths,
                ModelPath = modelPath
            };
        }

        // The status directory is created here because the library directories made earlier are
        // under Documents, not local application data.
        Directory.CreateDirectory(Path.GetDirectoryName(statusPath)!);
        await File.WriteAllTextAsync(
            statusPath,
            JsonSerializer.Serialize(
                result,
                new JsonSerializerOptions { WriteIndented = true }),
            cancellationToken);

        // True means the flag was handled, whether or not seeding succeeded.
        return true;
    }
}
