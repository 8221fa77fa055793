using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Content;

namespace Brinelor.CloudStandIn.Tests;

public sealed class AcademyStandInTests
{
    // Part 015's academy client loads the machine's courses in the page's language from the stand-in.
    [Fact]
    public async Task DesktopAcademyServiceLoadsTheMachinesSnapshot()
    {
        await using var standIn = await StandIn.StartAsync(data => StandIn.Write(Path.Combine(data, "academy", "academy.en-US.json"), """
            {"beginnerCourses": [{"id": "b1", "kind": "Lesson", "title": "First print", "subtitle": "", "url": "https://academy.example/b1", "imageUrl": "", "badge": "", "lessonNumber": 1}],
             "deviceVideos": {"Tina 2": [{"id": "v1", "kind": "Video", "title": "Levelling", "subtitle": "", "url": "https://academy.example/v1", "imageUrl": "", "badge": ""}]},
             "stemLevels": [{"levelNumber": 1, "courses": []}]}
            """));
        Environment.SetEnvironmentVariable("BRINELOR_DESKTOP_ACADEMY_BASE_URL", new Uri(standIn.Root, "academy/").AbsoluteUri);
        var service = new DesktopAcademyService(standIn.Http, () => DesktopAccountRegion.Global);

        // The lower-case machine name still finds the "Tina 2" videos, so the lookup ignores case.
        var snapshot = await service.LoadAsync("tina 2", "en-US");
        var other = await service.LoadAsync("Other", "en-US");

        Assert.Equal(("First print", DesktopAcademyResourceKind.Lesson), (snapshot.BeginnerCourses.Single().Title, snapshot.BeginnerCourses.Single().Kind));
        Assert.Equal(["Levelling"], snapshot.DeviceVideos.Select(video => video.Title));
        Assert.Equal(1, snapshot.StemLevels.Single().LevelNumber);
        // "Other" has no entry under deviceVideos, so it gets an empty list and one warning rather
        // than an exception.
        Assert.Empty(other.DeviceVideos);
        Assert.Single(other.Warnings);
    }
}
