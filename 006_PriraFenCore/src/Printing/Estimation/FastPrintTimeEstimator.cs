/*
 * Estimates print time from a mesh stream by normalizing settings, resolving a profile, analyzing
 * the mesh and sampling its layers at the profile's layer height, then turning heuristic path
 * lengths into per-category seconds. Each path is divided by its profile speed and scaled by copy
 * count and calibration, and heating, homing and per-layer overhead are added. The result carries
 * rounded seconds, a half-hour figure, a low/high band set by a confidence grade, and warnings
 * merged from all stages.
 */
namespace PriraFen.Core.Printing.Estimation;

public sealed class FastPrintTimeEstimator : IFastPrintTimeEstimator
{
    public async Task<PrintEstimateResult> EstimateAsync(Stream modelStream, PrintEstimateSettings settings, IPrintEstimateProfileSource profileSource, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(modelStream);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(profileSource);
        // Trimmed lowercase values with fallbacks make the exact string comparisons below work;
        // the copy count is raised to at least 1.
        var normalized = settings with { Material = Normalize(settings.Material, "pla"), PrintProfile = Normalize(settings.PrintProfile, "normal"), PrintMode = Normalize(settings.PrintMode, "silent"), SupportType = Normalize(settings.SupportType, "none"), AdhesionType = Normalize(settings.AdhesionType, "raft"), SupportStructure = Normalize(settings.SupportStructure, "normal"), Duplicate = Math.Max(1, settings.Duplicate) };
        var warnings = new List<string>();
        // The resolver may append warnings to this list; they are merged into the result later.
        var profile = await PrintProfileResolver.ResolveAsync(normalized, profileSource, warnings, cancellationToken).ConfigureAwait(false);
        var geometry = PrintGeometryAnalyzer.Analyze(await MeshGeometryReader.ReadAsync(modelStream, cancellationToken).ConfigureAwait(false), normalized, cancellationToken);
        var layers = PrintLayerSampler.Sample(geometry, profile.LayerHeight, cancellationToken, 48);
        return Estimate(normalized, profile, geometry, layers, warnings);
    }

    private static PrintEstimateResult Estimate(PrintEstimateSettings settings, ResolvedPrintProfile profile, MeshGeometry geometry, LayerSampleSummary layers, IReadOnlyCollection<string> profileWarnings)
    {
        var duplicate = settings.Duplicate;
        var infill = settings.InfillDensity ?? profile.DefaultInfillDensity;
        // Fuzzy skin adds 18% to wall path length.
        var wall = layers.EstimatedPerimeterLayerSum * profile.WallLineCount * (settings.FuzzySkin ? 1.18d : 1d);
        // Area taken by walls, subtracted from the layer area before infill is computed.
        var innerWall = layers.EstimatedPerimeterLayerSum * profile.LineWidth * profile.WallLineCount;
        // Example: area sum 10000, walls 2000, 20% infill and line width 0.4 give 8000 × 0.2 / 0.4
        // = 4000.
        var infillPath = Math.Max(0, layers.EstimatedAreaLayerSum - innerWall) * (infill / 100d) / profile.LineWidth;
        // Top and bottom solid layers are capped at the actual layer count.
        var solidLayers = Math.Min(layers.LayerCount, profile.TopBottomLayers * 2d);
        // Scaled by the unfilled fraction, so 100% infill adds no solid path.
        var solidPath = layers.MeanArea * solidLayers * Math.Max(0, 1d - (infill / 100d)) / profile.LineWidth;
        var supportPath = SupportPath(settings, profile, geometry);
        var adhesionPath = AdhesionPath(settings, profile, geometry);
        // Adhesion is left out of the travel factor; each island adds at least 2 units or 5 line
        // widths, and each extra copy adds 10 per layer.
        var travel = (wall + infillPath + solidPath + supportPath) * profile.TravelFactor
            + layers.EstimatedIslandLayerSum * Math.Max(2d, profile.LineWidth * 5d)
            + layers.LayerCount * Math.Max(0, duplicate - 1) * 10d;
        var calibration = profile.MotionFactor * profile.CalibrationMultiplier;
        // A temperature of 25 or below, or a null bed temperature, falls back to the profile
        // default.
        var nozzle = settings.Temperature > 25 ? settings.Temperature : profile.DefaultNozzleTemperature;
        var bed = settings.BedTemperature is > 25 ? settings.BedTemperature.Value : profile.DefaultBedTemperature;
        // Heating takes the longer of nozzle and bed warm-up rather than their sum; layer overhead
        // uses only the calibration multiplier and is not multiplied by copy count.
        var breakdown = new EstimateBreakdown(
            Math.Max(Math.Max(0, nozzle - 25) * profile.NozzleHeatSecondsPerDegree, Math.Max(0, bed - 25) * profile.BedHeatSecondsPerDegree) + profile.HomingSeconds,
            wall / profile.WallSpeed * duplicate * calibration,
            infillPath / profile.InfillSpeed * duplicate * calibration,
            solidPath / profile.SolidSpeed * duplicate * calibration,
            supportPath / profile.SupportSpeed * duplicate * calibration,
            adhesionPath / profile.AdhesionSpeed * duplicate * calibration,
            travel / profile.TravelSpeed * duplicate * calibration,
            layers.LayerCount * profile.LayerOverheadSeconds * profile.CalibrationMultiplier);
        var seconds = Math.Max(1, (int)Math.Round(breakdown.TotalSeconds));
        var (confidence, ratio) = Confidence(geometry, layers);
        // Example: 1000 s at low confidence (ratio 0.40) gives a band of 600 to 1400 s, with the
        // low end kept at 1 s or more.
        var low = Math.Max(1, (int)Math.Round(seconds * (1 - ratio)));
        var high = (int)Math.Round(seconds * (1 + ratio));
        var warnings = profileWarnings.Concat(geometry.Warnings).Concat(layers.Warnings).Distinct(StringComparer.Ordinal).ToArray();
        return new PrintEstimateResult(seconds, RoundHours(seconds), low, high, confidence, profile.LayerHeight, layers.LayerCount, geometry.Triangles.Count, warnings);
    }

    private static double SupportPath(PrintEstimateSettings settings, ResolvedPrintProfile profile, MeshGeometry geometry)
    {
        // No support is added when support is off or there is no overhang area.
        if (settings.SupportType == "none" || geometry.OverhangProjectedArea <= 0)
        {
            return 0;
        }
        var addon = settings.SupportType == "buildplate" ? 0.75d : 1d;
        var structure = settings.SupportStructure == "tree" ? 0.58d : 1d;
        // Overhang area times model height approximates a support volume, and dividing by line
        // width times layer height turns it into a path length.
        return geometry.OverhangProjectedArea * geometry.Dimensions.Z * profile.SupportHeightFactor * addon * structure * profile.SupportDensity / (profile.LineWidth * profile.LayerHeight);
    }

    private static double AdhesionPath(PrintEstimateSettings settings, ResolvedPrintProfile profile, MeshGeometry geometry)
    {
        var width = geometry.Dimensions.X;
        var depth = geometry.Dimensions.Y;
        var perimeter = 2 * (width + depth);
        // Skirt and brim count 3 and 8 loops of the footprint rectangle; a raft counts three
        // passes over its area; any other value adds nothing.
        return settings.AdhesionType switch
        {
            "skirt" => perimeter * 3,
            "brim" => perimeter * 8,
            "raft" => width * depth * 3 / profile.LineWidth,
            _ => 0,
        };
    }

    private static (string Confidence, double Ratio) Confidence(MeshGeometry geometry, LayerSampleSummary layers)
    {
        // With zero samples the rate is 0, which lands in the low grade.
        var validRate = (double)layers.ValidSectionCount / Math.Max(layers.SampleCount, 1);
        // Watertight is compared with false and true separately, so an unknown value drops to
        // medium instead of low.
        if (geometry.Watertight == false || layers.OpenSectionCount > 0 || validRate < 0.8)
        {
            return ("low", 0.40);
        }
        if (geometry.Watertight != true || validRate < 1 || geometry.IndependentRegions > 8)
        {
            return ("medium", 0.25);
        }
        return ("high", 0.15);
    }

    /// <summary>
    /// Rounds to the nearest half hour with a floor of 0.5: 2700 s gives 1.0 h and 100 s gives 0.5
    /// h.
    /// </summary>
    private static double RoundHours(int seconds) => Math.Max(1, (int)Math.Floor(seconds / 1800d + 0.5)) * 0.5;

    private static string Normalize(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim().ToLowerInvariant();
}
