/*
 * Covers the profile and job side of slicing. It reads preset catalogs and compiles engine
 * profiles with overrides, and packs an STL into a 3MF job. It slices a cube end to end through
 * the runtime found under stubs/SlicerRuntime. It also round-trips preset packages and names
 * output files. Profiles are written as small JSON files under a temporary root that Dispose
 * deletes, and each test builds its own files.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.Slicing.Tests;

public sealed class ProfileAndJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("slicing-profiles-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string WriteFile(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// One printer with one matching process and filament, plus a filament bound to P9, which every
    /// P1 lookup must leave out.
    /// </summary>
    private string WriteOrcaProfiles()
    {
        WriteFile("orca/printer/P1.json", """{"type":"machine","name":"P1","nozzle_diameter":["0.4"]}""");
        WriteFile("orca/process/0.20mm Q @P1.json",
            """{"type":"process","name":"0.20mm Q @P1","compatible_printers":["P1"],"layer_height":"0.2","sparse_infill_density":"15%"}""");
        WriteFile("orca/filament/Generic PLA @P1.json",
            """{"type":"filament","name":"Generic PLA @P1","compatible_printers":["P1"],"filament_type":["PLA"],"nozzle_temperature":["210"]}""");
        WriteFile("orca/filament/Other @P9.json",
            """{"type":"filament","name":"Other @P9","compatible_printers":["P9"],"filament_type":["PETG"]}""");
        return Path.Combine(_root, "orca");
    }

    [Fact]
    public void CatalogListsPresetsForThePrinterWithDerivedNames()
    {
        var orca = new SlicerProfileCatalog().LoadOrca(WriteOrcaProfiles(), "P1");
        var material = Assert.Single(orca.Materials);
        // Only the P1 filament is listed, and its display name is derived from the preset name
        // rather than copied.
        Assert.Equal("Official PLA", material.DisplayName);
        Assert.Equal("0.2", Assert.Single(orca.Qualities).LayerHeight);

        WriteFile("cura/machine/m_pla_basic.def.json", "{}");
        var cura = new SlicerProfileCatalog().LoadCura(Path.Combine(_root, "cura/machine"));
        Assert.Equal("PLA Basic", Assert.Single(cura.Materials).DisplayName);
    }

    [Fact]
    public void OrcaCompilerWritesProfilesWithOverridesAndRefusesForeignPresets()
    {
        var machine = WriteOrcaProfiles();
        var compiler = new OrcaProfileCompiler();

        // The override replaces the preset's layer height of 0.2 in the written process file.
        var compiled = compiler.Compile(machine, "0.20mm Q @P1", "Generic PLA @P1", "P1", Path.Combine(_root, "out"),
            processOverrides: new Dictionary<string, string> { ["layer_height"] = "0.16" });

        var process = JsonNode.Parse(File.ReadAllText(compiled.ProcessPath))!;
        Assert.Equal("0.16", process["layer_height"]!.ToString());
        Assert.Single(compiled.FilamentPaths);
        var refused = Assert.Throws<InvalidDataException>(() => compiler.Compile(
            machine, "0.20mm Q @P1", "Other @P9", "P1", Path.Combine(_root, "out2")));
        // A filament whose compatible printers omit P1 makes Compile throw InvalidDataException.
        Assert.Contains("不兼容", refused.Message);
    }

    [Fact]
    public void CuraCompilerMakesTheMaterialCopyInheritTheQuality()
    {
        WriteFile("cura/fdmprinter.def.json", """{"name":"base"}""");
        // The quality names its parent by relative path and the material by bare name. Compiling
        // rewrites the material's copy to inherit the quality.
        WriteFile("cura/machine/s_fine.def.json", """{"inherits":"../fdmprinter"}""");
        var material = WriteFile("cura/machine/m_pla.def.json", """{"inherits":"fdmprinter","overrides":{}}""");

        var compiled = new CuraProfileCompiler().Compile(
            Path.Combine(_root, "cura/machine"), "s_fine", "m_pla", Path.Combine(_root, "cura-out"));

        Assert.Equal("s_fine", JsonNode.Parse(File.ReadAllText(compiled.ResolvedProfilePath))!["inherits"]!.ToString());
        Assert.Equal("fdmprinter", JsonNode.Parse(File.ReadAllText(material))!["inherits"]!.ToString()); // source untouched
        // The inherited base definition is copied into the snapshot, so the compiled profile does
        // not depend on the source folder.
        Assert.True(File.Exists(Path.Combine(compiled.SnapshotRoot, "fdmprinter.def.json")));
    }

    [Fact]
    public void Job3mfHoldsTheObjectMeshAndSettings()
    {
        // A closed tetrahedron as ASCII STL: four facets of three vertices.
        string[] corners = ["0 0 0", "10 0 0", "0 10 0", "0 0 10"];
        int[][] faces = [[0, 2, 1], [0, 1, 3], [0, 3, 2], [1, 2, 3]];
        var stl = WriteFile("tetra.stl", "solid t\n" + string.Concat(faces.Select(face =>
            "facet normal 0 0 0\nouter loop\n" + string.Concat(face.Select(i => $"vertex {corners[i]}\n")) +
            "endloop\nendfacet\n")) + "endsolid t\n");

        var path = new OrcaJob3mfBuilder().Build(
            [new SliceObjectInput(Guid.NewGuid(), stl)], Path.Combine(_root, "job.3mf"), """{"layer_height":"0.2"}""");

        using var archive = ZipFile.OpenRead(path);
        var names = archive.Entries.Select(entry => entry.FullName).ToArray();
        Assert.Contains("3D/3dmodel.model", names);
        Assert.Contains("Metadata/project_settings.config", names);
        var objectModel = archive.Entries.Single(entry => entry.FullName.StartsWith("3D/Objects/", StringComparison.Ordinal));
        using var reader = new StreamReader(objectModel.Open());
        // Splitting on "<triangle " yields one more piece than there are triangle elements, so 4
        // means all four facets were stored.
        Assert.Equal(4, reader.ReadToEnd().Split("<triangle ").Length - 1);
    }

    [Fact]
    public async Task CubeSlicesThroughTheStandInRuntimeIntoOneLayerPerLayerHeight()
    {
        // Walks up from the test binaries until a directory with stubs/SlicerRuntime appears.
        var bundle = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(bundle.FullName, "stubs", "SlicerRuntime"))) bundle = bundle.Parent!;
        Assert.True(new SlicerRuntimeRegistry(Path.Combine(bundle.FullName, "stubs", "SlicerRuntime"))
            .TryCreateInstallation(null, "", out var installation));
        // A 20 mm cube on the ME40 plate: corner i has x = bit 2, y = bit 1, z = bit 0.
        int[][] quads = [[0, 1, 3, 2], [4, 6, 7, 5], [0, 4, 5, 1], [2, 3, 7, 6], [0, 2, 6, 4], [1, 5, 7, 3]];
        // Each quad becomes two triangles, (a, b, c) and (a, c, d), giving 12 facets. Corners span
        // X and Y from 100 to 120 and Z from 0 to 20.
        var cube = WriteFile("cube.stl", "solid c\n" + string.Concat(quads.SelectMany(q => new[] { q[..3], new[] { q[0], q[2], q[3] } })
            .Select(face => "facet normal 0 0 0\nouter loop\n" + string.Concat(face.Select(i =>
                $"vertex {100 + 20 * (i >> 2)} {100 + 20 * (i >> 1 & 1)} {20 * (i & 1)}\n")) + "endloop\nendfacet\n")) + "endsolid c\n");

        // The override sets 0.15 mm layers on top of the 0.20mm Normal preset. The cube passes
        // through the profile compiler, the process host and the inspector in turn.
        var result = await new LocalSlicingService(installation!, new OrcaProfileCompiler(), new SlicerProcessHost(), new GCodeInspector())
            .SliceAsync(new SliceRequest(SlicerEngineKind.Orca, cube, Path.Combine(_root, "cube.gcode"),
                installation!.OrcaProfilesDirectory, "Generic PLA @ME40", "0.20mm Normal @ME40", "ME40", "",
                new Dictionary<string, string> { ["layer_height"] = "0.15" }, ObjectInputs: [new SliceObjectInput(Guid.NewGuid(), cube)]));

        Assert.True(result.Success, string.Join("\n", result.Issues.Select(issue => issue.Message)));
        Assert.Equal(133, result.Summary!.LayerCount); // a 0.2 mm first layer, then 19.8 mm in 0.15 mm layers
    }

    [Theory]
    [InlineData(SlicerEngineKind.Orca)]
    [InlineData(SlicerEngineKind.Cura)]
    public async Task PresetPackageRoundTripsWithoutLocalIdentity(SlicerEngineKind engine)
    {
        var preset = new SlicerParameterPreset(Guid.NewGuid(), "Fine", engine, "P1", "Generic PLA @P1", "0.20mm Q @P1",
            new Dictionary<string, string> { ["layer_height"] = "0.18" }, DateTimeOffset.UtcNow);
        var service = new SlicerParameterPresetPackageService();
        var path = Path.Combine(_root, "fine.polopreset");

        await service.ExportAsync(preset, path);
        var draft = await service.ImportAsync(path, new SlicerParameterPresetImportContext("P1", "Generic PLA @P1", "0.20mm Q @P1"));

        // The exported file never contains the preset's Guid, yet the import keeps the engine,
        // printer directory name and override.
        Assert.DoesNotContain(preset.Id.ToString(), File.ReadAllText(path), StringComparison.OrdinalIgnoreCase);
        Assert.Equal((engine, "P1", "0.18"), (draft.Engine, draft.PrinterProfileDirectoryName, draft.Overrides["layer_height"]));
    }

    [Fact]
    public void OutputPathIsAFreshReadyFolderNamedAfterTheTask()
    {
        var factory = new SliceOutputPathFactory(Path.Combine(_root, "ready"));

        // The task name comes from the file name without extension, or "model" when empty. Parts
        // are joined as task, plate, printer and material, and a null plate is left out.
        var first = factory.Create(SliceOutputPathFactory.GetEffectiveTaskName(@"C:\jobs\Part.3mf"), "TINA2S", "P01-Plate", "PLA");
        var second = factory.Create(SliceOutputPathFactory.GetEffectiveTaskName(""), "TINA2S", null, "PLA");

        Assert.Equal("Part-P01-Plate-TINA2S-PLA.gcode", Path.GetFileName(first));
        Assert.Equal("model-TINA2S-PLA.gcode", Path.GetFileName(second));
        // Each Create makes its own subfolder one level below the ready root.
        Assert.NotEqual(Path.GetDirectoryName(first), Path.GetDirectoryName(second));
        Assert.Equal(Path.Combine(_root, "ready"), Path.GetDirectoryName(Path.GetDirectoryName(first)));
    }
}
