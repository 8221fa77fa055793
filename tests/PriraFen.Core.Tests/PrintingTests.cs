/*
 * Checks the print-time estimator, the filament profile catalog and the Latin search filter
 * against small in-memory inputs. The estimator test feeds an ASCII STL cube built by Cube,
 * settings from Settings, and printer profiles from Profiles. Profiles holds JSON text keyed by
 * asset path, so the estimator only sees files listed there. Requesting PETG when only a PLA file
 * exists makes the estimator fall back to PLA and report it in its warnings. The catalog and
 * search tests call static methods directly and compare their results with expected values.
 */
using System.Text;
using PriraFen.Core.Gallery.Search;
using PriraFen.Core.Printers.Filament;
using PriraFen.Core.Printing.Estimation;

namespace PriraFen.Core.Tests;

public class PrintingTests
{
    /// <summary>
    /// Serves profile text from a fixed dictionary, so no asset files are read. Only the basic,
    /// s_normal and m_pla files exist under Root. Any other path, such as a PETG material file,
    /// reads as missing.
    /// </summary>
    private sealed class Profiles : IPrintEstimateProfileSource
    {
        private const string Root = "print_estimator/profiles/CuraEngine/TP18/";
        private static readonly Dictionary<string, string> Files = new()
        {
            [Root + "basic.def.json"] = Cura(("layer_height", "0.2"), ("line_width", "0.4"), ("wall_line_count", "2"),
                ("speed_wall_0", "25"), ("speed_wall_x", "40"), ("top_bottom_thickness", "0.8"), ("speed_infill", "50"),
                ("speed_topbottom", "30"), ("speed_support_infill", "40"), ("speed_travel", "120"), ("speed_print_layer_0", "20")),
            [Root + "s_normal.def.json"] = Cura(("infill_sparse_density", "15")),
            [Root + "m_pla.def.json"] = Cura(("default_material_print_temperature", "200"), ("material_bed_temperature", "60")),
        };

        /// <summary>
        /// Builds the override JSON for one profile, e.g. ("layer_height", "0.2") becomes
        /// {"overrides":{"layer_height":{"default_value":0.2}}}. Values are inserted without
        /// quotes, so they stay JSON numbers.
        /// </summary>
        private static string Cura(params (string Key, string Value)[] values) => "{\"overrides\":{" + string.Join(",", values.Select(v => $"\"{v.Key}\":{{\"default_value\":{v.Value}}}")) + "}}";

        /// <summary>
        /// GetValueOrDefault returns null for an unlisted path. The ! only silences the nullable
        /// warning, so callers still receive null for a missing profile.
        /// </summary>
        public Task<string> TryReadTextAsync(string assetPath, CancellationToken cancellationToken = default) =>
            Task.FromResult(Files.GetValueOrDefault(assetPath)!);
    }

    /// <summary>
    /// Writes an ASCII STL of an axis-aligned cube with side s from its 8 corners, using two
    /// triangles per face for 12 facets in all. Every facet normal is written as 0 0 0, so only the
    /// vertex order carries orientation.
    /// </summary>
    private static Stream Cube(float s)
    {
        (float, float, float)[] v = [(0, 0, 0), (s, 0, 0), (s, s, 0), (0, s, 0), (0, 0, s), (s, 0, s), (s, s, s), (0, s, s)];
        int[][] faces = [[0, 2, 1], [0, 3, 2], [4, 5, 6], [4, 6, 7], [0, 1, 5], [0, 5, 4], [1, 2, 6], [1, 6, 5], [2, 3, 7], [2, 7, 6], [3, 0, 4], [3, 4, 7]];
        var text = new StringBuilder("solid cube\n");
        foreach (var f in faces)
        {
            text.Append("facet normal 0 0 0\nouter loop\n");
            foreach (var i in f) text.Append($"vertex {v[i].Item1} {v[i].Item2} {v[i].Item3}\n");
            text.Append("endloop\nendfacet\n");
        }
        return new MemoryStream(Encoding.ASCII.GetBytes(text.Append("endsolid cube\n").ToString()));
    }

    /// <summary>
    /// Fills every positional settings field with a fixed value. Only material and nozzle vary
    /// between tests.
    /// </summary>
    private static PrintEstimateSettings Settings(string material = "pla", float nozzle = 0.4f) => new(
        "job", "device", "TINA2S", material, "normal", "silent", nozzle, "none", "skirt", 200, 60, null, null, null,
        null!, 0, false, 1, null, "normal");

    [Fact]
    public async Task Estimates_print_time_of_a_cube_from_the_printer_profile()
    {
        // A 20 mm cube at the profile's 0.2 mm layer height gives 20 / 0.2 = 100 layers, which the
        // assertions below check.
        var result = await new FastPrintTimeEstimator().EstimateAsync(Cube(20), Settings("petg"), new Profiles());

        Assert.Equal(0.2, result.LayerHeight, 3);
        Assert.Equal(100, result.EstimatedLayerCount);
        Assert.Equal(12, result.TriangleCount);
        Assert.InRange(result.EstimatedSeconds, result.LowerSeconds, result.UpperSeconds);
        Assert.True(result.EstimatedSeconds > 0);
        // No PETG profile for this printer: the estimate falls back to PLA and says so.
        Assert.Contains(result.Warnings, w => w.Contains("pla", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Rejects_a_nozzle_size_of_zero()
    {
        // A nozzle of 0 must fail with PrintEstimateException rather than produce an estimate.
        await Assert.ThrowsAsync<PrintEstimateException>(() =>
            new FastPrintTimeEstimator().EstimateAsync(Cube(20), Settings(nozzle: 0), new Profiles()));
    }

    [Theory]
    [InlineData(FilamentPrinterModel.Tina2S, FilamentMaterial.Petg, 245)]
    [InlineData(FilamentPrinterModel.Tina2Plus, FilamentMaterial.Abs, 240)]
    [InlineData(FilamentPrinterModel.Tina2C, FilamentMaterial.Abs, null)]
    public void Filament_profiles_give_each_model_its_materials(FilamentPrinterModel model, FilamentMaterial material, int? temperature)
    {
        // FirstOrDefault returns null when the model lists no entry for the material.
        // profile?.MaintenanceTemperature then yields null, which matches the Tina2C/ABS row.
        var profile = FilamentOperationProfileCatalog.Get(model)
            .Materials.FirstOrDefault(item => item.Material == material);
        Assert.Equal(temperature, profile?.MaintenanceTemperature);
    }

    /// <summary>
    /// Each row pairs a query with one title. A query that only starts a longer word ("head" in
    /// "Headphones") is dropped, while "house" in "Tiny houses" and the non-Latin query "猫" are
    /// both kept.
    /// </summary>
    [Theory]
    [InlineData("head", "Headphones stand", false)]
    [InlineData("house", "Tiny houses", true)]
    [InlineData("猫", "Cat", true)]
    public void Latin_search_keeps_only_whole_word_hits(string query, string title, bool kept) =>
        Assert.Equal(kept, LatinSearchMatchPolicy.Keep(query, [title]));
}
