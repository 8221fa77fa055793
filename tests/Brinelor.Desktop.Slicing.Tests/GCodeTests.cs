/*
 * Checks the slicing pipeline's G-code readers on one sample file with small edits applied.
 * GCodeInspector pulls header figures and blocking issues, GCodePreviewParser builds per-layer
 * segments, and GCodeExtrusionMeshBuilder sizes and meshes those segments. GCodeEditingService
 * wraps an edit as a child artifact. Write gives each variant its own file in a temporary
 * directory that Dispose removes.
 */
using Brinelor.Desktop.Slicing;

namespace Brinelor.Desktop.Slicing.Tests;

public sealed class GCodeTests : IDisposable
{
    /// <summary>
    /// The header gives the time and filament figures the inspector should prefer. G28 and the
    /// M104/M140/M84 tail are the start and end sequences the blocking-issue cases remove.
    /// </summary>
    private const string Sample = """
        ; estimated printing time (normal mode) = 1h 2m 3s
        ; filament used [mm] = 123.4
        ;LAYER_COUNT:2
        G28
        M190 S60
        M109 S210
        M82
        G92 E0
        ;LAYER:0
        ;TYPE:WALL-OUTER
        ;WIDTH:0.45
        G1 Z0.2 F600
        G0 X10 Y10
        G1 X20 Y10 E1.0 F1200
        G1 X20 Y20 E2.0
        ;LAYER:1
        G1 Z0.4
        G1 X10 Y20 E3.0
        M104 S0
        M140 S0
        M84
        ; layer_height = 0.2
        ; filament_type = PLA
        """;

    private readonly string _directory = Directory.CreateTempSubdirectory("slicing-tests-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    private string Write(string text)
    {
        var path = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".gcode");
        // Padding comments keep every sample above the inspector's 256-byte minimum.
        File.WriteAllText(path, text + "\n" + string.Concat(Enumerable.Repeat("; padding line\n", 20)));
        return path;
    }

    [Fact]
    public void InspectorReadsHeaderFiguresAndPassesACompleteFile()
    {
        var inspection = new GCodeInspector().Inspect(Write(Sample));

        Assert.Empty(inspection.Issues);
        Assert.Equal(2, inspection.Summary.LayerCount);
        // The header time 1h 2m 3s is 3600 + 120 + 3 = 3723 seconds.
        Assert.Equal(3723, inspection.Summary.EstimatedPrintTimeSeconds);
        Assert.Equal(123.4, inspection.Summary.FilamentUsedMillimeters);
        // The source hash is reported as 64 hex characters, which is a SHA-256 digest.
        Assert.Equal(64, inspection.SourceIdentity!.Sha256.Length);
    }

    /// <summary>
    /// Each edit introduces exactly one Error: deleting G28, deleting the end sequence, or
    /// appending a move whose X value is NaN.
    /// </summary>
    [Theory]
    [InlineData("G28", "", "missing_start_sequence")]
    [InlineData("M104 S0\nM140 S0\nM84", "", "missing_end_sequence")]
    [InlineData("G1 X20 Y20 E2.0", "G1 X20 Y20 E2.0\nG1 X NaN", "non_finite_gcode_value")]
    public void InspectorReportsBlockingIssues(string line, string replacement, string code)
    {
        var inspection = new GCodeInspector().Inspect(Write(Sample.Replace(line, replacement)));

        var issue = Assert.Single(inspection.Issues);
        Assert.Equal(code, issue.Code);
        Assert.Equal(SliceIssueSeverity.Error, issue.Severity);
    }

    [Fact]
    public void InspectorSumsExtrusionWithoutRetractPrimePairsWhenHeaderLacksFilament()
    {
        // Relative E: 5 extruded, retract 2, prime 3 (only 1 is new), 4 more: 10 mm in all.
        var text = Sample.Replace("; filament used [mm] = 123.4\n", string.Empty)
            .Replace("M82", "M83").Replace("E1.0", "E5").Replace("E2.0", "E-2\nG1 E3").Replace("E3.0", "E4");

        Assert.Equal(10, new GCodeInspector().Inspect(Write(text)).Summary.FilamentUsedMillimeters);
    }

    [Fact]
    public void InspectorCountsExtrusionOfARelativePositioningMoveAsADelta()
    {
        // Under G91 the E1 of the last move is 1 mm more, although M82 is in force: 3 mm in all.
        var text = Sample.Replace("; filament used [mm] = 123.4\n", string.Empty)
            .Replace("G1 X10 Y20 E3.0", "G91\nG1 X-10 E1\nG90");

        Assert.Equal(3, new GCodeInspector().Inspect(Write(text)).Summary.FilamentUsedMillimeters);
    }

    [Fact]
    public async Task PreviewReadsARetractionUnderRelativePositioningAsADelta()
    {
        // Under G91, E-0.8 is a 0.8 mm retraction. Read as an absolute E after E2.0, it would be
        // 2.8 mm.
        using var document = await new GCodePreviewParser().ParseAsync(Write(Sample.Replace("G1 X20 Y20 E2.0", "G1 X20 Y20 E2.0\nG91\nG1 E-0.8\nG90")));

        var retraction = Assert.Single(document.Layers.SelectMany(layer => layer.RetractionMarkers),
            marker => marker.Kind == GCodeRetractionKind.Retract);
        Assert.Equal(0.8, retraction.AmountMillimeters, 6);
    }

    [Fact]
    public async Task PreviewParsesLayersAndBuildsExtrusionTubes()
    {
        using var document = await new GCodePreviewParser().ParseAsync(Write(Sample));

        Assert.Equal(2, document.Layers.Count);
        // The WALL-OUTER type stays in force across the layer change, so three segments carry it,
        // all at the declared 0.45 mm width.
        var walls = document.Layers.SelectMany(layer => layer.Segments)
            .Where(segment => segment.Feature == GCodeFeatureKind.OuterWall).ToArray();
        Assert.Equal(3, walls.Length);
        Assert.All(walls, wall => Assert.Equal(0.45, wall.LineWidthMillimeters));

        var layer = document.Layers[0];
        var prisms = layer.Segments
            .Select(segment => GCodeExtrusionMeshBuilder.TryResolveDimensions(segment, layer.HeightMillimeters, 1.75, out var size)
                ? new GCodeExtrusionPrism(segment, layer.Z, size!) : null)
            .OfType<GCodeExtrusionPrism>().ToArray();
        var mesh = GCodeExtrusionMeshBuilder.Build(prisms);
        // Layer 0 has two extruding moves; its G0 travel is filtered out because
        // TryResolveDimensions rejects it. 64 positions and 168 indices give each prism 32
        // vertices and 28 triangles.
        Assert.Equal(2, mesh.BuiltSegmentCount);
        Assert.Equal(64, mesh.Positions.Length);
        Assert.Equal(168, mesh.TriangleIndices.Length);
    }

    /// <summary>
    /// The infill width is derived. 0.05 mm of 1.75 mm filament is about 0.1203 mm³. Over a 10 mm,
    /// 0.2 mm-high line, the cross-section is 0.012026 mm². Width = area / height + height × (1 −
    /// π/4) = 0.0601 + 0.0429 = 0.1030. Travel, or a move with no width and no extrusion, yields
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(GCodeFeatureKind.OuterWall, 0.45, 0, 0.45, true)]
    [InlineData(GCodeFeatureKind.Infill, 0, 0.05, 0.1030, false)]
    [InlineData(GCodeFeatureKind.Travel, 0.45, 0, null, false)]
    [InlineData(GCodeFeatureKind.Infill, 0, 0, null, false)]
    public void ExtrusionWidthIsExplicitOrDerivedFromFilamentVolume(
        GCodeFeatureKind feature, double width, double extrusion, double? expected, bool explicitWidth)
    {
        var segment = new GCodePreviewSegment(0, 0, 10, 0, 30, feature,
            ExtrusionDeltaMillimeters: extrusion, LineWidthMillimeters: width);

        var resolved = GCodeExtrusionMeshBuilder.TryResolveDimensions(segment, 0.2, 1.75, out var size);

        Assert.Equal(expected is not null, resolved);
        if (expected is not null)
        {
            Assert.Equal(expected.Value, size!.WidthMillimeters, 3);
            Assert.Equal(explicitWidth, size.HasExplicitWidth);
        }
    }

    [Fact]
    public async Task EditedGCodeBecomesAChildArtifactAndIsRemovedUncommitted()
    {
        var source = Write(Sample);
        var inspection = new GCodeInspector().Inspect(source);
        var manifest = new SliceArtifactManifest(1, "parent", DateTimeOffset.UtcNow, SliceArtifactState.Ready, SlicerEngineKind.Orca,
            "rt", "", "", "1", "", "m.stl", "", "", "", "", Path.GetFileName(source), inspection.SourceIdentity!.Sha256.ToLowerInvariant(),
            inspection.Summary, [], SliceArtifactManifestService.SafetyValidatorVersion) { RequiredMotionBlock = "", ModelDisplayName = "m" };
        var result = new SliceResult(true, source, null, inspection.Summary, [], null)
        {
            ArtifactManifest = manifest,
            ArtifactManifestPath = await new SliceArtifactManifestService().WriteAsync(manifest, source)
        };
        var service = new GCodeEditingService();

        // Moving one corner by 1 mm is enough to produce a child manifest that points at the
        // parent id and is flagged as manually edited.
        var candidate = await service.PrepareAsync(result, Sample.Replace("X20 Y20", "X21 Y20"), null, hasHeatedBed: true);
        Assert.Equal(("parent", true), (candidate.Result.ArtifactManifest!.ParentArtifactId, candidate.Result.ArtifactManifest.IsManuallyEdited));
        candidate.Dispose();
        // Disposing a candidate that was never committed deletes its output file.
        Assert.False(File.Exists(candidate.Result.OutputPath));
        // The sample heats the bed with M190 and M140, and preparing it for a printer without a
        // heated bed is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.PrepareAsync(result, Sample, null, hasHeatedBed: false));
    }
}
