using PriraFen.Modeling.Contracts;
using PriraFen.Modeling.Http;

namespace Brinelor.CloudStandIn.Tests;

public sealed class ModelingStandInTests
{
    // Part 020's catalogue and task clients read the online templates (and revalidate them by
    // ETag), then run a QR-code task to a millimetre STL built by the stand-in.
    [Fact]
    public async Task ModelingClientsReadTheCatalogueAndRunATaskAgainstTheStandIn()
    {
        await using var standIn = await StandIn.StartAsync(data => StandIn.Write(Path.Combine(data, "modeling", "templates.json"),
            """[{"name": "ImageCurve", "text": "Image", "templates": [{"id": "t1", "name": "QRCode", "text": "QR code", "thumbnailUrl": "files/qr.png"}]}]"""));
        var policy = new ModelingNetworkPolicy(new Uri(standIn.Root, "modeling-service/"), new HashSet<string> { "127.0.0.1" });
        var catalog = new ModelingCatalogClient(standIn.Http, policy);
        var tasks = new ModelingTaskClient(standIn.Http, policy);

        var first = await catalog.GetCatalogAsync("en-US");
        var again = await catalog.GetCatalogAsync("en-US", first.ETag);
        var created = await tasks.CreateAsync(
            new { name = "Link", userId = "user-7", category = "ImageCurve", templateName = "QRCode", text = "https://example.com/" }, [], standIn.Token);
        var task = await tasks.GetAsync(created.Id, standIn.Token);
        // Polls at most 100 times, 50 ms apart (about five seconds), before the status assertion
        // below fails.
        for (var poll = 0; poll < 100 && task.Status is not (ModelingStatus.Completed or ModelingStatus.Failed); poll++)
        {
            await Task.Delay(50);
            task = await tasks.GetAsync(created.Id, standIn.Token);
        }
        var stl = await standIn.Http.GetByteArrayAsync(task.Result!.MeshUrls.Single());

        // The relative thumbnailUrl comes back resolved against the modeling-service/ base.
        Assert.Equal(new Uri(standIn.Root, "modeling-service/files/qr.png").AbsoluteUri, first.Categories.Single().Templates.Single().ThumbnailUrl);
        Assert.True(again.NotModified);
        Assert.Equal((ModelingStatus.Completed, "mm"), (task.Status, task.Result.Unit));
        // Binary STL size is 84 header bytes plus 50 bytes per triangle; for example, 300
        // triangles give 15,084 bytes.
        Assert.Equal(84 + 50 * (int)BitConverter.ToUInt32(stl, 80), stl.Length);
        Assert.True(BitConverter.ToUInt32(stl, 80) > 12 * 20);
        // Without a name and a category the task is refused, and the client throws.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            tasks.CreateAsync(new { userId = "user-9", templateName = "QRCode", text = "x" }, [], standIn.Token));
    }
}
