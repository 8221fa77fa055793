/*
 * Checks that RecentCadDesignStore writes its list to an index file that a new instance reads back
 * newest first, keeping a path recorded twice once with its latest object count and project id. It
 * also checks removal, and that a corrupt index loads as empty with a ReadFailed status.
 */
using Brinelor.Desktop.Cad;

namespace Brinelor.Desktop.Cad.Tests;

public class RecentCadDesignStoreTests
{
    [Fact]
    public async Task RecordedDesignsReloadNewestFirstWithoutRepeats()
    {
        var root = Directory.CreateTempSubdirectory("recent-cad-").FullName;
        var first = Path.Combine(root, "a.selritiax");
        var second = Path.Combine(root, "b.selritiax");
        File.WriteAllText(first, "a");
        File.WriteAllText(second, "bb");
        var index = Path.Combine(root, "index", "recent.json");
        var id = Guid.NewGuid();
        var store = new RecentCadDesignStore(index);
        await store.RecordAsync(first, 1);
        await store.RecordAsync(second, 2);
        // Recording the first path again moves it ahead of the second and replaces its count of 1
        // with 3.
        await store.RecordAsync(first, 3, projectId: id);

        // A fresh instance has only the index file to go on, so the checks below show what was
        // written to disk.
        var reloaded = new RecentCadDesignStore(index);
        var projects = await reloaded.LoadAsync();
        Assert.Equal([first, second], projects.Select(x => x.Path));
        Assert.Equal((3, id), (projects[0].ObjectCount, projects[0].ProjectId));
        Assert.Equal(new RecentCadDesignStatus(RecentCadDesignStatusCode.Loaded, 2), reloaded.Status);

        Assert.Equal([second], (await reloaded.RemoveAsync(first)).Select(x => x.Path));
        File.WriteAllText(index, "{broken");
        Assert.Empty(await reloaded.LoadAsync());
        Assert.Equal(RecentCadDesignStatusCode.ReadFailed, reloaded.Status.Code);
    }
}
