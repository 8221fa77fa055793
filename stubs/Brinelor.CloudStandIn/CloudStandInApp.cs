// STAND-IN: builds the cloud stand-in server (see Program.cs), so that tests can start it in-process.
namespace Brinelor.CloudStandIn;

public static class CloudStandInApp
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var dataRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(builder.Configuration["DataDirectory"])
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brinelor.CloudStandIn")
            : builder.Configuration["DataDirectory"]!);
        var certificate = StandInTls.LoadOrCreate(dataRoot);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var settings = builder.Configuration.GetSection("UpdateFeed");
        var dataDirectory = Path.GetFullPath(string.IsNullOrWhiteSpace(settings["DataDirectory"])
            ? Path.Combine(dataRoot, "update")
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

        // The sign-in (door) service, reached over HTTPS; the services below know their callers by its tokens.
        var door = new DoorService(builder.Configuration.GetSection("Door"), dataRoot);
        door.Map(app);
        new GalleryService(builder.Configuration.GetSection("Gallery"), dataRoot, door).Map(app);
        new ModelingService(dataRoot, door, app.Logger).Map(app);
        new AiCadService(builder.Configuration.GetSection("AiCad"), dataRoot, door).Map(app);
        new AcademyService(dataRoot).Map(app);
        new FirmwareCatalogService(dataRoot).Map(app);
        new PrinterCloudService(dataRoot, door).Map(app);
        return app;
    }
}
