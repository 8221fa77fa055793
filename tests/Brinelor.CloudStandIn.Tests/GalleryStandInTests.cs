/*
 * Seeds a gallery with one category and three models: a public downloadable dragon with an STL and
 * a cover, a vase by another user, and a private draft by user-7. It checks browsing, tag search,
 * the owner listing and both downloads through the desktop gallery service. The service takes its
 * access token and its user id from delegates.
 */
using System.Net;
using Brinelor.Desktop.Content;

namespace Brinelor.CloudStandIn.Tests;

public sealed class GalleryStandInTests
{
    // Part 015's gallery client browses, searches, lists the owner's models and downloads a
    // thumbnail and a model from the stand-in, reached by this machine's host name over HTTPS.
    [Fact]
    public async Task DesktopGalleryServiceBrowsesSearchesAndDownloadsFromTheStandIn()
    {
        // An 80-byte header followed by a zero triangle count makes a binary STL with no facets,
        // 84 bytes in all.
        byte[] stl = [.. new byte[80], 0, 0, 0, 0];
        // The first four bytes of the PNG signature followed by filler; the test only compares the
        // bytes.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        await using var standIn = await StandIn.StartAsync(data =>
        {
            var gallery = Path.Combine(data, "gallery");
            StandIn.Write(Path.Combine(gallery, "categories.json"), """[{"id": 12, "index": 0, "text": "Toys", "texts": {"en-US": "Toys and games"}}]""");
            StandIn.Write(Path.Combine(gallery, "models", "dragon", "model.json"),
                """{"displayId": 7, "name": "Dragon", "tags": ["fantasy"], "creatorId": "user-7", "creator": "Maker", "categoryIds": [12], "downloadable": true, "collectedBy": ["user-9"]}""");
            File.WriteAllBytes(Path.Combine(gallery, "models", "dragon", "dragon.stl"), stl);
            File.WriteAllBytes(Path.Combine(gallery, "models", "dragon", "cover.png"), png);
            StandIn.Write(Path.Combine(gallery, "models", "vase", "model.json"), """{"displayId": 8, "name": "Vase", "creatorId": "user-9", "downloadable": true}""");
            // The private draft is missing from the full browse but appears in user-7's owner
            // listing.
            StandIn.Write(Path.Combine(gallery, "models", "draft", "model.json"), """{"displayId": 9, "name": "Draft", "creatorId": "user-7", "accessibility": "private"}""");
        });
        var root = new UriBuilder(standIn.Root) { Host = Dns.GetHostName(), Path = "/gallery/" }.Uri;
        var service = new DesktopGalleryService(standIn.Http, new DesktopGalleryOptions(root, Path.Combine(standIn.Data, "library")),
            () => standIn.Token, () => "user-7");

        var categories = await service.GetCategoriesAsync(language: "en-US");
        var all = await service.BrowseAsync(0, 10, null, null, language: "en-US");
        var found = await service.BrowseAsync(0, 10, "fantasy", null, language: "en-US");
        var owned = await service.BrowseOwnerAsync(0, 10, language: "en-US");
        var dragon = found.Items.Single();
        var thumbnail = await service.DownloadThumbnailAsync(dragon);
        var download = await service.DownloadPrimaryStlAsync(dragon);

        // The en-US entry under texts wins over the plain text field as the category name.
        Assert.Contains(categories, category => category is { Id: 12, Name: "Toys and games", Kind: DesktopGalleryCategoryKind.Server });
        Assert.Equal(["Dragon", "Vase"], all.Items.Select(item => item.Name));
        // One user in collectedBy gives a CollectedCount of 1.
        Assert.Equal(("Dragon", 1, true), (dragon.Name, dragon.CollectedCount, dragon.CanDownload));
        // Ordering and then reversing makes the check independent of the listing order: Dragon
        // sorts after Draft.
        Assert.Equal(["Dragon", "Draft"], owned.Items.Select(item => item.Name).Order().Reverse());
        Assert.Equal(png, thumbnail);
        Assert.Equal(stl, File.ReadAllBytes(download.Path));
    }
}
