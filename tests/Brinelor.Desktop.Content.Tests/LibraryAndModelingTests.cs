/*
 * Covers local content and online modeling: the library listing of files under a temp root, the
 * recent-model store, and DesignTemplateExecutionCoordinator, which creates a modeling task
 * through IModelingTaskGateway, polls its status and writes the last status to a journal file.
 * FakeGateway replays a fixed list of statuses and keeps the settings it was given, so the tests
 * see both what was sent and how each status is handled. A poll interval of zero keeps polling
 * from waiting between calls. Every test works under its own folder, which Dispose deletes.
 */
using Brinelor.Desktop.Content.Modeling;
using PriraFen.Modeling.Contracts;
using PriraFen.Modeling.Http;
using TorviNia.Core.Templates;

namespace Brinelor.Desktop.Content.Tests;

public sealed class LibraryAndModelingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the GUID gives each test its own folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "content-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void LocalLibraryListsNonEmptyFilesByKind()
    {
        // An empty file and a .txt file are written next to three real ones; the expected listing
        // has only the three non-empty model, generated and G-code files, named without their
        // extensions.
        Write("Models/part.stl", "solid");
        Write("Generated/gen.stl", "solid");
        Write("GCode/print.gcode", "G1");
        Write("Models/empty.stl", "");
        Write("Models/notes.txt", "text");

        var items = new LocalDesktopContentService(_root).GetLibraryItems();

        // Listing order is not relied on; sorting by name gives gen, part, print.
        Assert.Equal(
            [("gen", DesktopLibraryItemKind.GeneratedModel), ("part", DesktopLibraryItemKind.Model), ("print", DesktopLibraryItemKind.GCode)],
            items.Select(item => (item.Name, item.Kind)).OrderBy(item => item.Name));
        Assert.All(items, item => Assert.Equal(DesktopLibraryItemSource.Local, item.Source));
    }

    [Fact]
    public async Task RecentModelsDropAFileThatBecameEmpty()
    {
        Write("Models/kept.stl", "solid");
        Write("Models/emptied.stl", "solid");
        var store = new RecentModelStore(Path.Combine(_root, "recent.json"));
        // Both files are recorded while they have content; emptying one afterwards shows that
        // LoadAsync checks the files again when loading.
        await store.RecordAsync([Path.Combine(_root, "Models/kept.stl"), Path.Combine(_root, "Models/emptied.stl")]);
        Write("Models/emptied.stl", "");

        var models = await store.LoadAsync();

        Assert.Equal("kept", Assert.Single(models).Name);
    }

    [Fact]
    public async Task ModelingTaskPollsUntilCompletedAndJournalsIt()
    {
        // The polls return Waiting, then Executing, then Completed, and only Completed carries a
        // result with a mesh URL.
        var gateway = new FakeGateway(ModelingStatus.Waiting, ModelingStatus.Executing, ModelingStatus.Completed);
        var journal = new ModelingTaskJournalStore(Path.Combine(_root, "journal.json"));

        var result = await new DesignTemplateExecutionCoordinator(gateway, journal, pollInterval: TimeSpan.Zero).ExecuteAsync(Request());

        Assert.Equal(["mesh.stl"], result.Result!.MeshUrls);
        // The settings sent to CreateAsync carry the category from the execution descriptor and
        // the request's text, "Hello", in place of the parameter's default "Name".
        Assert.Equal("TextEngrave", gateway.Settings!["category"]);
        Assert.Equal("Hello", gateway.Settings["text"]);
        var entry = Assert.Single(await journal.LoadAsync());
        Assert.Equal(ModelingStatus.Completed, entry.LastStatus);
    }

    [Theory]
    [InlineData(ModelingStatus.Failed, typeof(InvalidOperationException))]
    [InlineData(ModelingStatus.Cancelled, typeof(InvalidOperationException))]
    [InlineData(ModelingStatus.Unknown, typeof(InvalidDataException))]
    public async Task ModelingTaskStopsOnTerminalOrUnknownStatus(ModelingStatus status, Type expected)
    {
        var journal = new ModelingTaskJournalStore(Path.Combine(_root, "journal.json"));
        var coordinator = new DesignTemplateExecutionCoordinator(new FakeGateway(status), journal, pollInterval: TimeSpan.Zero);

        // With one status the gateway returns it on the first poll: Failed and Cancelled end in
        // InvalidOperationException, Unknown in InvalidDataException, and the journal still gets
        // one entry with that status.
        await Assert.ThrowsAsync(expected, () => coordinator.ExecuteAsync(Request()));

        Assert.Equal(status, Assert.Single(await journal.LoadAsync()).LastStatus);
    }

    private static OnlineTemplateExecutionRequest Request()
    {
        var definition = new ParametricTemplateDefinition(
            "v3-online", "v3-online.nametag", 1, "v3-online.textengrave", 1, 1, "literal:Name tag", "literal:",
            ["v3-online"], [], TemplateResultKind.GeneratedMesh, TemplateLifecycleState.Stable, TemplateSourceKind.Online,
            [new TemplateParameterDescriptor("text", TemplateParameterKind.Text, "label", "help", new TemplateTextValue("Name"), MaxLength: 64)],
            "accent", "icon", "licence",
            OnlineExecution: new OnlineTemplateExecutionDescriptor("t-1", "NameTag", "TextEngrave", "TextEngrave", "TextEngrave",
                OnlineTemplateAvailability.Available, true, false, new string('a', 64)));
        // The request gives the one text parameter "Hello", overriding the definition's default,
        // with no upload parts.
        return new OnlineTemplateExecutionRequest(definition,
            new Dictionary<string, TemplateParameterValue> { ["text"] = new TemplateTextValue("Hello") },
            [], "user-1", DesktopModelingRegion.China, new string('b', 64), "token");
    }

    private void Write(string relativePath, string content)
    {
        var path = Path.Combine(_root, relativePath);
        // The parent folder is created first, because File.WriteAllText does not create missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    private sealed class FakeGateway(params ModelingStatus[] statuses) : IModelingTaskGateway
    {
        private int _polls;

        public IReadOnlyDictionary<string, object?>? Settings { get; private set; }

        public Task<ModelingTaskCreated> CreateAsync(string region, object settings, IReadOnlyList<ModelingUploadPart> uploads, string bearerToken, CancellationToken cancellationToken)
        {
            // The cast throws InvalidCastException, failing the test, if the coordinator passes
            // settings of any other type.
            Settings = (IReadOnlyDictionary<string, object?>)settings;
            return Task.FromResult(new ModelingTaskCreated(Guid.NewGuid().ToString()));
        }

        public Task<ModelingTaskContract> GetAsync(string region, string taskId, string bearerToken, CancellationToken cancellationToken)
        {
            // _polls counts GetAsync calls and Math.Min holds the index at the last status, so
            // extra polls repeat it: with three statuses, the fifth poll still returns the third.
            var status = statuses[Math.Min(_polls++, statuses.Length - 1)];
            return Task.FromResult(new ModelingTaskContract
            {
                Status = status,
                Result = status == ModelingStatus.Completed ? new ModelingTaskResultContract { MeshUrls = ["mesh.stl"] } : null
            });
        }
    }
}
