// STAND-IN: not the product's cloud. A small local server on 127.0.0.1 standing in for the
// Brinelor cloud services, so the programs can be run and tested without them. The programs reach
// it through their own service-address settings (the update manager: BRINELOR_UPDATE_ROOT).
// Served so far: the update feed (software/v1/...), published by UpdateFeedPublisher from
// component folders on disk and signed with keys the stand-in creates on first start.
using Brinelor.CloudStandIn;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("UpdateFeed");
var dataDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(settings["DataDirectory"])
    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor.CloudStandIn", "update")
    : settings["DataDirectory"]!);
var publisher = new UpdateFeedPublisher(
    dataDirectory,
    settings.GetSection("Channels").Get<string[]>() ?? ["stable"],
    settings["MinimumManagerVersion"] ?? "0.0.1");

var app = builder.Build();
foreach (var line in publisher.Publish(DateTimeOffset.UtcNow))
{
    app.Logger.LogInformation("{Line}", line);
}

// The update feed: trust documents, channel feeds and packages, as files under software/v1/.
app.MapGet("/software/v1/{**path}", (string path) =>
{
    var root = Path.Combine(dataDirectory, "software", "v1") + Path.DirectorySeparatorChar;
    var file = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
    return file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.Run();
