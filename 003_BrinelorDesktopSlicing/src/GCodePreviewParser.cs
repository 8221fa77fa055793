/*
 * Reads a sliced G-code file line by line on a background thread and builds a layered preview
 * document of its moves, retraction and seam markers, per-feature totals and the filament
 * diameters it finds. ParseAsync checks its arguments and then runs ParseCore, which owns a
 * segment store and disposes it if parsing fails. ParseIntoStore keeps the machine state
 * (positions, modes, tool, temperatures, fan, motion limits) in locals and updates it as each
 * command is read. Each line is tried first against slicer comment markers (objects, layers, Z,
 * height, width, feature type), then against commands. Motion commands become one or more segments
 * appended to the current LayerBuilder, and every LayerBuilder reads its segments back as one
 * contiguous slice of the shared store.
 */
using System.Globalization;

namespace Brinelor.Desktop.Slicing;

public sealed class GCodePreviewParser
{
    /// <summary>
    /// Default cap passed to the segment store when the caller does not supply one.
    /// </summary>
    private const int DefaultMaximumSegments = 500_000;
    /// <summary>
    /// Hard limits on how many markers one parse may collect across all layers; reaching either
    /// limit throws InvalidDataException.
    /// </summary>
    private const int MaximumRetractionMarkers = 10_000_000;
    private const int MaximumSeamMarkers = 10_000_000;

    public Task<GCodePreviewDocument> ParseAsync(
        string gcodePath,
        int maximumSegments = DefaultMaximumSegments,
        CancellationToken cancellationToken = default)
        => ParseAsync(gcodePath, new GCodePreviewParserOptions(null, null), maximumSegments, cancellationToken);

    /// <summary>
    /// Argument checks run on the caller's thread, so a missing file or a non-positive segment
    /// limit throws straight away rather than through the returned task.
    /// </summary>
    public Task<GCodePreviewDocument> ParseAsync(
        string gcodePath,
        GCodePreviewParserOptions options,
        int maximumSegments = DefaultMaximumSegments,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!File.Exists(gcodePath))
        {
            throw new FileNotFoundException(
                "G-code preview source was not found.",
                gcodePath
            );
        }
        if (maximumSegments <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumSegments));
        }

        // Passing the token to Task.Run means a token that is already canceled yields a canceled
        // task without parsing; ParseCore also checks it while reading.
        return Task.Run(
            () => ParseCore(gcodePath, options, maximumSegments, cancellationToken),
            cancellationToken
        );
    }

    private static GCodePreviewDocument ParseCore(
        string path,
        GCodePreviewParserOptions options,
        int maximumSegments,
        CancellationToken cancellationToken
    )
    {
        // A completed preview owns its materialized segments. Transfer that
        // ownership into the document only after parsing succeeds; an invalid
        // or canceled file must not retain a partial retained backing store.
        var store = new GCodeSegmentStore(maximumSegments);
        // The catch covers every failure, including OperationCanceledException, so the store is
        // disposed before the exception propagates; on success it is handed to the document
        // through SegmentStore.
        try
        {
            return ParseIntoStore(
                path,
                options,
                store,
                maximumSegments,
                cancellationToken
            );
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }

    private static GCodePreviewDocument ParseIntoStore(
        string path,
        GCodePreviewParserOptions options,
        GCodeSegmentStore store,
        int maximumSegments,
        CancellationToken cancellationToken
    )
    {
        // The HashSet drops duplicate object names while the list keeps the order in which names
        // were first seen.
        var objectNames = new HashSet<string>(StringComparer.Ordinal);
        var orderedObjectNames = new List<string>();
        // A sorted set, so several pause markers in one layer give one index and the exported
        // indices come out ascending.
        var pauseLayerIndices = new SortedSet<int>();
        string? currentObjectName = null;
        var layers = new List<LayerBuilder>();
        LayerBuilder? currentLayer = null;
        // Modal state starts as absolute XYZ, absolute E, incremental arc centres and the XY arc
        // plane, until G90/G91, M82/M83, G90.1/G91.1 and G17/G18/G19 change it.
        var absoluteXyz = true;
        var absoluteArcCenters = false;
        var arcPlaneIsXy = true;
        var absoluteExtrusion = true;
        var commandedX = 0d;
        var commandedY = 0d;
        var commandedZ = 0d;
        var currentFeedRate = 0d;
        var totalExtrusion = 0d;
        // Extrusion and retraction are tracked per tool; tool 0 is seeded so lookups work before
        // any T command.
        var extrusionByTool = new Dictionary<int, double>{[0] = 0d};
        var retractionByTool = new Dictionary<int, double>{[0] = 0d};
        var retractedTools = new HashSet<int>();
        var hotendTemperatureByTool = new Dictionary<int, double> { [0] = 0d };
        var hotendTemperature = 0d;
        double? bedTemperature = null;
        var currentFanPercent = 0d;
        var currentPrintAccelerationMillimetersPerSecondSquared = 0d;
        // NaN marks jerk and pressure advance as not yet given by the file; segments carry NaN
        // until M205, M900 or SET_PRESSURE_ADVANCE sets a valid value.
        var currentPrintJerkMillimetersPerSecond = double.NaN;
        var currentPressureAdvanceSeconds = double.NaN;
        var currentToolIndex = 0;
        var currentWidth = 0d;
        var currentHeight = 0d;
        var sourceLine = 0;
        var featureSummaries = new Dictionary<GCodeFeatureKind, FeatureSummaryBuilder>();
        var currentFeature = GCodeFeatureKind.Other;
        var storedSegments = 0;
        var storedRetractionMarkers = 0;
        var retractionMarkersTruncated = false;
        var storedSeamMarkers = 0;
        var previousExteriorWallMotion = false;
        var minimumX = double.PositiveInfinity;
        var minimumY = double.PositiveInfinity;
        var maximumX = double.NegativeInfinity;
        var maximumY = double.NegativeInfinity;
        var filamentDiameters = new SortedDictionary<int, double>();
        // Diameters from the options are added first and the metadata parser never overwrites an
        // existing key, so caller-supplied values win over values in the file.
        foreach (var (toolIndex, diameter) in options.FilamentDiameterByTool ?? new Dictionary<int, double>())
        {
            if (
                toolIndex is >= 0 and <= 31
                && IsSupportedFilamentDiameter(diameter)
            )
            {
                filamentDiameters[toolIndex] = diameter;
            }
        }

        using var input = new GCodePreviewInput(path, cancellationToken);
        options.Progress?.Report(
            new GCodePreviewParseProgress(0, input.Length, false)
        );
        foreach (var rawLine in input.ReadLines())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reports progress once every 4096 lines (when the count before this line is 4096,
            // 8192 and so on), which keeps reporting cheap on large files.
            if (sourceLine > 0 && (sourceLine & 0xFFF) == 0)
            {
                options.Progress?.Report(
                    new GCodePreviewParseProgress(sourceLine, input.Length, false)
                    {
                        ProcessedBytes = input.ConsumedLineBytes
                    }
                );
            }
            sourceLine++;
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // Runs on every non-empty line before the other checks; a metadata line still falls
            // through them and is dropped later because it starts with ';' and leaves an empty
            // command.
            ApplyFilamentDiameterMetadata(line, filamentDiameters);
            if (TryParseObjectMarker(line, out var startsObject, out var objectName))
            {
                // A stop marker clears the current object whatever name it carries, so later
                // segments get an empty object name until the next start marker.
                currentObjectName = startsObject ? objectName : null;
                if (
                    startsObject
                    && !string.IsNullOrWhiteSpace(objectName)
                    && objectNames.Add(objectName)
                )
                {
                    orderedObjectNames.Add(objectName);
                }
                continue;
            }
            // A new layer takes the last commanded Z as a provisional height, which a later ;Z:
            // marker or the first Z move can replace.
            if (TryStartLayer(
                    line,
                    layers.Count,
                    commandedZ,
                    out var parsedStartedLayer
                ) && parsedStartedLayer is { } startedLayer)
            {
                currentLayer = startedLayer;
                layers.Add(currentLayer);
                // Records where this layer's run begins in the shared store; the layer's segments
                // are everything appended from then until the next layer starts.
                currentLayer.AttachStore(store);
                // Clearing these per layer means the first outer-wall move of a new layer always
                // gets a seam marker, and segments carry no height until a ;HEIGHT: marker appears
                // in this layer.
                previousExteriorWallMotion = false;
                currentHeight = 0d;
                continue;
            }
            if (
                line.Equals(";CUSTOM_GCODE", StringComparison.OrdinalIgnoreCase)
                || line.Equals(";PAUSE_PRINT", StringComparison.OrdinalIgnoreCase)
            )
            {
                // Pauses seen before the first layer marker are ignored because there is no layer
                // index to attach them to.
                if (currentLayer is not null)
                {
                    pauseLayerIndices.Add(layers.Count - 1);
                }
                continue;
            }
            if (line.StartsWith(";Z:", StringComparison.OrdinalIgnoreCase)
                && currentLayer is not null
                && TryParseNumber(line.AsSpan(3), out var markerZ))
            {
                // A ;Z: marker fixes the layer Z and also becomes the commanded Z, so the next
                // move's Z interpolation and travel length start from it.
                currentLayer.SetLayerZ(markerZ);
                commandedZ = markerZ;
                continue;
            }
            if (line.StartsWith(";HEIGHT:", StringComparison.OrdinalIgnoreCase)
                && currentLayer is not null
                && TryParseNumber(line.AsSpan(8), out var markerHeight)
                && IsSupportedLayerHeight(markerHeight))
            {
                // Every valid marker updates the per-segment height, but the layer height is set
                // only by the first valid one in that layer.
                currentHeight = markerHeight;
                if (!IsSupportedLayerHeight(currentLayer.HeightMillimeters))
                {
                    currentLayer.HeightMillimeters = markerHeight;
                }
                continue;
            }
            // Width has no layer check and is not reset at layer changes, so it carries forward
            // until the next valid ;WIDTH: marker.
            if (line.StartsWith(";WIDTH:", StringComparison.OrdinalIgnoreCase)
                && TryParseNumber(line.AsSpan(7), out var parsedWidth)
                && IsSupportedExtrusionDimension(parsedWidth))
            {
                currentWidth = parsedWidth;
                continue;
            }
            if (line.StartsWith(";TYPE:", StringComparison.OrdinalIgnoreCase))
            {
                currentFeature = ParseFeature(line[6..]);
                continue;
            }
            if (line.StartsWith("; FEATURE:", StringComparison.OrdinalIgnoreCase))
            {
                currentFeature = ParseFeature(line[10..]);
                continue;
            }

            // Anything after ';' is an inline comment; a line that is only a comment ends here.
            var commandEnd = line.IndexOf(';');
            var command = (commandEnd >= 0 ? line[..commandEnd] : line).Trim();
            if (command.Length == 0)
            {
                continue;
            }

            // Splitting on a null separator array splits on any whitespace, and RemoveEmptyEntries
            // drops repeated spaces; command is non-empty here, so tokens[0] exists.
            var tokens = command.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var normalizedCommand = tokens[0].ToUpperInvariant();
            if (TryParseToolCommand(normalizedCommand, out var selectedToolIndex))
            {
                // Saves the E position of the tool being left and restores the one for the new
                // tool, so absolute E values stay per tool; an unseen tool starts at 0 and its
                // hotend temperature at 0.
                extrusionByTool[currentToolIndex] = totalExtrusion;
                currentToolIndex = selectedToolIndex;
                totalExtrusion = extrusionByTool.GetValueOrDefault(currentToolIndex);
                hotendTemperature = hotendTemperatureByTool.GetValueOrDefault(currentToolIndex);
                continue;
            }
            if (normalizedCommand == "G90")
            {
                absoluteXyz = true;
                continue;
            }
            if (normalizedCommand is "G90.1" or "G91.1")
            {
                absoluteArcCenters = normalizedCommand == "G90.1";
                continue;
            }
            if (normalizedCommand is "G17" or "G18" or "G19")
            {
                arcPlaneIsXy = normalizedCommand == "G17";
                continue;
            }
            if (normalizedCommand == "G91")
            {
                absoluteXyz = false;
                continue;
            }
            if (normalizedCommand == "M82")
            {
                absoluteExtrusion = true;
                continue;
            }
            if (normalizedCommand == "M83")
            {
                absoluteExtrusion = false;
                continue;
            }
            if (normalizedCommand == "G92")
            {
                // G92 only rewrites the axes it names; it moves nothing, and the new E origin is
                // stored for the current tool at once.
                ApplyCoordinateReset(
                    tokens,
                    ref commandedX,
                    ref commandedY,
                    ref commandedZ,
                    ref totalExtrusion
                );
                extrusionByTool[currentToolIndex] = totalExtrusion;
                continue;
            }
            if (normalizedCommand is "M104" or "M109")
            {
                ApplyHotendTemperature(
                    tokens,
                    currentToolIndex,
                    hotendTemperatureByTool,
                    ref hotendTemperature
                );
                continue;
            }
            if (normalizedCommand is "M140" or "M190")
            {
                // S is preferred; M190 falls back to R when no S is present, and M140 uses S only.
                // Negative or non-finite values leave the last bed temperature unchanged.
                var temperatureToken = tokens
                    .Skip(1)
                    .FirstOrDefault(token =>
                        token.StartsWith("S", StringComparison.OrdinalIgnoreCase))
                    ?? (normalizedCommand == "M190"
                        ? tokens
                            .Skip(1)
                            .FirstOrDefault(token =>
                                token.StartsWith("R", StringComparison.OrdinalIgnoreCase))
                        : null);
                if (temperatureToken is not null
                    && double.TryParse(
                        temperatureToken[1..],
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var parsedTemperature
                    )
                    && double.IsFinite(parsedTemperature)
                    && parsedTemperature >= 0)
                {
                    bedTemperature = parsedTemperature;
                }
                continue;
            }
            if (normalizedCommand == "M106")
            {
                currentFanPercent = ParseFanPercent(tokens);
                continue;
            }
            if (normalizedCommand == "M107")
            {
                currentFanPercent = 0;
                continue;
            }
            if (normalizedCommand == "M204")
            {
                ApplyPrintAcceleration(tokens, ref currentPrintAccelerationMillimetersPerSecondSquared);
                continue;
            }
            if (normalizedCommand == "M205")
            {
                ApplyPrintJerk(tokens, ref currentPrintJerkMillimetersPerSecond);
                continue;
            }
            if (normalizedCommand == "M900")
            {
                ApplyPressureAdvance(tokens, prefix: 'K', ref currentPressureAdvanceSeconds);
                continue;
            }
            if (normalizedCommand == "SET_PRESSURE_ADVANCE")
            {
                ApplyNamedPressureAdvance(tokens, ref currentPressureAdvanceSeconds);
                continue;
            }
            // Only bare G10/G11 are taken as firmware retract and unretract; with parameters they
            // fall through and are skipped as unsupported motion.
            if (tokens.Length == 1 && normalizedCommand is "G10" or "G11")
            {
                var retracting = normalizedCommand == "G10";
                // The set tracks which tools are retracted, so a repeated G10 or G11 changes
                // nothing and adds no marker; these markers carry an amount of 0.
                var changedRetractionState = retracting
                    ? retractedTools.Add(currentToolIndex)
                    : retractedTools.Remove(currentToolIndex);
                if (changedRetractionState && currentLayer is not null)
                {
                    TryAddRetractionMarker(
                        currentLayer,
                        commandedX,
                        commandedY,
                        commandedZ,
                        currentToolIndex,
                        retracting
                            ? GCodeRetractionKind.Retract
                            : GCodeRetractionKind.Unretract,
                        0,
                        maximumSegments,
                        ref storedRetractionMarkers,
                        ref retractionMarkersTruncated
                    );
                }
                continue;
            }
            var arcCommand = normalizedCommand is "G2" or "G3" or "G02" or "G03";
            if (!arcCommand && normalizedCommand is not ("G0" or "G1" or "G00" or "G01"))
            {
                continue;
            }

            // Working copies of the position and E; they are committed at the end of the move,
            // after segments are built from the old and new values.
            var nextX = commandedX;
            var nextY = commandedY;
            var nextZ = commandedZ;
            var nextExtrusion = totalExtrusion;
            var feed = currentFeedRate;
            var movementTouched = false;
            var zTouched = false;
            var eTouched = false;
            double? arcI = null;
            double? arcJ = null;
            double? arcR = null;
            double arcRevolutions = 0;
            foreach (var token in tokens.Skip(1))
            {
                if (token.Length < 2 || !TryParseNumber(token.AsSpan(1), out var number))
                {
                    continue;
                }
                switch (char.ToUpperInvariant(token[0]))
                {
                    case 'X':
                        // In relative mode each axis adds to the last commanded value, e.g. Y at
                        // 10 with G91 and Y5 gives 15.
                        nextX = absoluteXyz ? number : commandedX + number;
                        movementTouched = true;
                        break;
                    case 'Y':
                        nextY = absoluteXyz ? number : commandedY + number;
                        movementTouched = true;
                        break;
                    case 'Z':
                        nextZ = absoluteXyz ? number : commandedZ + number;
                        zTouched = true;
                        break;
                    case 'E':
                        // E is absolute only when both M82 and G90 are in force; G91 makes E
                        // relative here even after M82.
                        nextExtrusion = absoluteExtrusion && absoluteXyz
                            ? number
                            : totalExtrusion + number;
                        eTouched = true;
                        break;
                    case 'F':
                        feed = number;
                        break;
                    case 'I':
                        arcI = number;
                        break;
                    case 'J':
                        arcJ = number;
                        break;
                    case 'R':
                        arcR = number;
                        break;
                    case 'P':
                        arcRevolutions = number;
                        break;
                }
            }
            // A move that changes X or Y by no more than 0.000001 mm does not count as planar
            // motion, so pure Z or E moves produce no segment.
            var movedPlanarPosition = movementTouched
                && (Math.Abs(nextX - commandedX) > 0.000001
                    || Math.Abs(nextY - commandedY) > 0.000001);

            var movementExtrusion = eTouched ? nextExtrusion - totalExtrusion : 0d;
            var currentRetraction = retractionByTool.GetValueOrDefault(currentToolIndex);
            var filamentChangeExtrudedLength = 0d;
            // A negative E delta adds to the tool's outstanding retraction. A positive delta first
            // pays that back as an unretract and only the rest counts as extrusion: 0.8 retracted
            // then E+1.0 gives a 0.8 unretract and 0.2 mm extruded.
            if (movementExtrusion < -0.000001)
            {
                currentRetraction += -movementExtrusion;
                TryAddRetractionMarker(
                    currentLayer,
                    commandedX,
                    commandedY,
                    commandedZ,
                    currentToolIndex,
                    GCodeRetractionKind.Retract,
                    -movementExtrusion,
                    maximumSegments,
                    ref storedRetractionMarkers,
                    ref retractionMarkersTruncated
                );
            }
            else if (movementExtrusion > 0.000001)
            {
                var recovery = Math.Min(currentRetraction, movementExtrusion);
                if (recovery > 0.000001)
                {
                    currentRetraction -= recovery;
                    TryAddRetractionMarker(
                        currentLayer,
                        commandedX,
                        commandedY,
                        commandedZ,
                        currentToolIndex,
                        GCodeRetractionKind.Unretract,
                        recovery,
                        maximumSegments,
                        ref storedRetractionMarkers,
                        ref retractionMarkersTruncated
                    );
                }

                filamentChangeExtrudedLength = movementExtrusion - recovery;
            }
            retractionByTool[currentToolIndex] = currentRetraction;
            var activelyExtruding = filamentChangeExtrudedLength > 0.000001;
            // When no ;Z: marker and no earlier Z move has fixed the layer's Z, the first Z word
            // in the layer sets it.
            if (zTouched && currentLayer is not null && !currentLayer.HasResolvedLayerZ)
            {
                currentLayer.SetLayerZ(nextZ);
            }
            GCodeArcGeometry? arcGeometry = null;
            // An arc command with no displacement, no E change and no I, J, R or P is treated as a
            // linear move and gets no arc geometry.
            var plainMove = arcCommand
                && !movedPlanarPosition
                && nextZ == commandedZ
                && nextExtrusion == totalExtrusion
                && !arcI.HasValue
                && !arcJ.HasValue
                && !arcR.HasValue
                && arcRevolutions == 0;
            if (arcCommand && !plainMove && currentLayer is not null)
            {
                if (!arcPlaneIsXy)
                {
                    // Arcs outside the XY plane (after G18 or G19) stop the parse with
                    // InvalidDataException, whose message includes the source line number.
                    throw new InvalidDataException(
                        $"第 {sourceLine} 行：预览仅支持 XY 平面的 G2/G3 圆弧。"
                    );
                }
                arcGeometry = GCodeArcGeometry.Create(
                    commandedX,
                    commandedY,
                    nextX,
                    nextY,
                    arcI,
                    arcJ,
                    arcR,
                    normalizedCommand is "G2" or "G02",
                    absoluteArcCenters,
                    arcRevolutions
                );
            }
            // A linear move is one step from the old position to the new one; an arc is split into
            // SegmentCount chords, each ending at PointAt(step).
            var steps = arcGeometry?.SegmentCount ?? 1;
            var previousX = commandedX;
            var previousY = commandedY;
            // The loop runs only with a current layer and real XY motion or arc geometry, so moves
            // before the first layer marker update state but store no segments.
            for (var step = 1; step <= steps && (movedPlanarPosition || arcGeometry is not null) && currentLayer is not null; step++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (segmentEndX, segmentEndY) = arcGeometry is null
                    ? (nextX, nextY)
                    : arcGeometry.PointAt(step);
                // Only moves with net extrusion after retraction recovery keep the current ;TYPE:
                // feature; everything else, including unretract-only moves, is Travel.
                var feature = activelyExtruding
                    ? currentFeature
                    : GCodeFeatureKind.Travel;
                var isExteriorWallMotion = feature == GCodeFeatureKind.OuterWall;
                // A seam marker goes at the start point of the first outer-wall step after any
                // other kind of motion, so each unbroken outer-wall run gets one seam.
                if (isExteriorWallMotion && !previousExteriorWallMotion)
                {
                    TryAddSeamMarker(
                        currentLayer,
                        previousX,
                        previousY,
                        commandedZ,
                        currentToolIndex,
                        ref storedSeamMarkers
                    );
                }
                previousExteriorWallMotion = isExteriorWallMotion;
                var divisorForLength = arcGeometry?.SegmentCount ?? 1;
                // Each arc step gets an equal share of the arc length and of the Z change, and the
                // two are combined; for a line the full XY distance is used.
                var planarLength = arcGeometry is null
                    ? Math.Sqrt(Math.Pow(nextX - commandedX, 2) + Math.Pow(nextY - commandedY, 2))
                    : arcGeometry.Length / divisorForLength;
                var axialLength = (nextZ - commandedZ) / divisorForLength;
                planarLength = Math.Sqrt(
                    planarLength * planarLength + axialLength * axialLength
                );
                // Feed is in mm per minute, so time is length / feed * 60: 10 mm at F1200 takes
                // 0.5 s. A zero or negative feed gives zero time.
                var commandedRate = feed > 0 ? planarLength / feed * 60 : 0;
                storedSegments++;
                currentLayer.MoveCount++;
                currentLayer.CommandedPlanarMotionTimeSeconds += commandedRate;
                // The net extrusion is divided evenly over the arc steps, or given whole to a
                // linear move.
                var segmentExtrusion = filamentChangeExtrudedLength / (arcGeometry?.SegmentCount ?? 1);
                if (activelyExtruding)
                {
                    // Bed temperature and XY bounds are taken only from extruding steps, so travel
                    // moves do not widen the preview bounds.
                    currentLayer.CaptureBedTemperature(bedTemperature);
                    CaptureBounds(previousX, previousY, segmentEndX, segmentEndY);
                    var summary = featureSummaries.GetValueOrDefault(feature);
                    summary ??= new FeatureSummaryBuilder(feature);
                    summary.PathLengthMillimeters += planarLength;
                    summary.CommandedMotionTimeSeconds += commandedRate;
                    summary.SegmentCount++;
                    featureSummaries[feature] = summary;
                }

                currentLayer.AddSegment(
                    new GCodePreviewSegment(
                        previousX,
                        previousY,
                        segmentEndX,
                        segmentEndY,
                        feed,
                        feature,
                        currentToolIndex,
                        hotendTemperature,
                        currentFanPercent,
                        segmentExtrusion,
                        commandedRate,
                        currentWidth,
                        currentHeight,
                        currentPrintAccelerationMillimetersPerSecondSquared,
                        currentPrintJerkMillimetersPerSecond,
                        currentPressureAdvanceSeconds,
                        sourceLine,
                        command[..Math.Min(command.Length, 256)],
                        currentObjectName ?? string.Empty,
                        step - 1,
                        commandedZ + (nextZ - commandedZ) * (step - 1) / (arcGeometry?.SegmentCount ?? 1),
                        commandedZ + (nextZ - commandedZ) * step / (arcGeometry?.SegmentCount ?? 1)
                    ),
                    cancellationToken
                );
                previousX = segmentEndX;
                previousY = segmentEndY;
            }
            // The new position, E and feed are committed even when no segment was stored, so later
            // relative moves and segment starts use them.
            commandedX = nextX;
            commandedY = nextY;
            commandedZ = nextZ;
            totalExtrusion = nextExtrusion;
            extrusionByTool[currentToolIndex] = totalExtrusion;
            currentFeedRate = feed;
        }

        // A file with no ;LAYER_CHANGE or ;LAYER: marker is rejected, because its segments would
        // have no layer to belong to.
        if (layers.Count == 0)
        {
            throw new InvalidDataException(
                "G-code does not contain supported Cura or Orca layer markers."
            );
        }

        // With no extruding segment the bounds fall back to a unit square from (0,0) to (1,1).
        var bounds = double.IsFinite(minimumX)
            ? new GCodePreviewBounds(minimumX, minimumY, maximumX, maximumY)
            : new GCodePreviewBounds(0, 0, 1, 1);
        // Layer heights must be resolved before Build, since Build copies HeightMillimeters into
        // each layer.
        ResolveDerivedLayerHeights(layers);
        // The store is sealed after all segments have been appended and before the layers read
        // their slices into the document.
        store.Seal();
        var sourceIdentity = input.Complete();
        cancellationToken.ThrowIfCancellationRequested();
        var document = new GCodePreviewDocument(
            layers.Select(layer => layer.Build()).ToArray(),
            bounds,
            storedSegments,
            retractionMarkersTruncated,
            featureSummaries.Values.OrderBy(summary => summary.Feature)
                .Select(summary => summary.Build()).ToArray(),
            new Dictionary<int, double>(filamentDiameters)
        )
        {
            ObjectNames = orderedObjectNames.ToArray(),
            PauseLayerIndices = pauseLayerIndices.ToArray(),
            SegmentStore = store,
            SourceIdentity = sourceIdentity
        };
        // The result is thrown away; Get is called for every layer here, on the parsing thread and
        // under the token, before the document is returned.
        foreach (var layer in document.Layers)
        {
            GCodePreviewLayerStatistics.Get(
                layer,
                document.FilamentDiameterByTool,
                cancellationToken
            );
        }
        options.Progress?.Report(
            new GCodePreviewParseProgress(sourceLine, input.Length, true)
            {
                ProcessedBytes = input.ConsumedLineBytes
            }
        );
        cancellationToken.ThrowIfCancellationRequested();
        return document;

        // Local function that widens the captured min/max locals to include both ends of a
        // segment.
        void CaptureBounds(double startX, double startY, double endX, double endY)
        {
            minimumX = Math.Min(minimumX, Math.Min(startX, endX));
            minimumY = Math.Min(minimumY, Math.Min(startY, endY));
            maximumX = Math.Max(maximumX, Math.Max(startX, endX));
            maximumY = Math.Max(maximumY, Math.Max(startY, endY));
        }
    }

    /// <summary>
    /// Parses markers such as "; printing object Part id:3 copy 0", giving the name "Part": the
    /// name ends at " id:" or, without one, at " copy ". A stop marker is parsed the same way.
    /// </summary>
    private static bool TryParseObjectMarker(string line, out bool startsObject, out string? objectName)
    {
        startsObject = line.StartsWith(
            "; printing object ",
            StringComparison.OrdinalIgnoreCase
        );
        var stopsObject = line.StartsWith(
            "; stop printing object ",
            StringComparison.OrdinalIgnoreCase
        );
        if (!startsObject && !stopsObject)
        {
            objectName = null;
            return false;
        }

        var suffix = (startsObject
            ? line["; printing object ".Length..]
            : line["; stop printing object ".Length..]).Trim();
        var idMarker = suffix.IndexOf(
            " id:",
            StringComparison.OrdinalIgnoreCase
        );
        if (idMarker < 0)
        {
            idMarker = suffix.IndexOf(
                " copy ",
                StringComparison.OrdinalIgnoreCase
            );
        }
        objectName = (idMarker >= 0
                ? suffix[..idMarker]
                : suffix).Trim();
        return true;
    }

    private static void ApplyFilamentDiameterMetadata(
        string line,
        IDictionary<int, double> filamentDiameters
    )
    {
        // Accepts only comment lines of the form "name = value" or "name: value"; '=' is looked
        // for first, and a separator at index 0 means there is no name.
        if (!line.StartsWith(';'))
        {
            return;
        }

        var metadata = line[1..].Trim();
        var separator = metadata.IndexOf('=');
        if (separator < 0)
        {
            separator = metadata.IndexOf(':');
        }
        if (separator <= 0)
        {
            return;
        }
        var name = metadata[..separator].Trim();
        // Spaces and underscores are treated alike and case is ignored, so "filament diameter" and
        // "FILAMENT_DIAMETER" both match.
        if (name.Replace(' ', '_').ToLowerInvariant() != "filament_diameter")
        {
            return;
        }
        var values = metadata[(separator + 1)..]
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Comma-separated values map to tools 0, 1, 2 in order, up to tool 31; a diameter is set
        // only if none is known yet for that tool, so the first valid source wins.
        for (var toolIndex = 0; toolIndex < values.Length && toolIndex <= 31; toolIndex++)
        {
            if (
                TryParseNumber(values[toolIndex].Trim('"'), out var diameter)
                && IsSupportedFilamentDiameter(diameter)
                && !filamentDiameters.ContainsKey(toolIndex)
            )
            {
                filamentDiameters[toolIndex] = diameter;
            }
        }
    }

    private static bool IsSupportedFilamentDiameter(double diameter)
        => double.IsFinite(diameter) && diameter is >= 0.5 and <= 5;

    private static bool IsSupportedLayerHeight(double height)
        => double.IsFinite(height) && height > 0 && height <= 10;

    private static bool IsSupportedExtrusionDimension(double value)
        => double.IsFinite(value) && value > 0 && value <= 10;

    /// <summary>
    /// A layer with no usable height from a ;HEIGHT: marker gets its Z minus the highest Z seen in
    /// earlier layers, e.g. Z 0.2 then 0.4 gives 0.2 and 0.2. A result at or below 0 or above 10
    /// becomes 0.
    /// </summary>
    private static void ResolveDerivedLayerHeights(
        IReadOnlyList<LayerBuilder> layers
    )
    {
        var previousResolvedZ = 0d;
        foreach (var layer in layers)
        {
            if (!IsSupportedLayerHeight(layer.HeightMillimeters))
            {
                var derivedHeight = layer.Z - previousResolvedZ;
                layer.HeightMillimeters =
                    IsSupportedLayerHeight(derivedHeight) ? derivedHeight : 0d;
            }

            // The reference Z only rises, so a layer whose Z is lower than an earlier one still
            // measures its height from the highest earlier layer.
            if (double.IsFinite(layer.Z) && layer.Z > previousResolvedZ)
            {
                previousResolvedZ = layer.Z;
            }
        }
    }

    private static bool TryStartLayer(
        string line,
        int index,
        double currentZ,
        out LayerBuilder? layer
    )
    {
        layer = null;
        // ;LAYER_CHANGE layers are labelled with their zero-based index; ;LAYER: layers keep the
        // text after the colon as their label.
        if (line.Equals(";LAYER_CHANGE", StringComparison.OrdinalIgnoreCase))
        {
            layer = new LayerBuilder(
                index,
                index.ToString(CultureInfo.InvariantCulture),
                currentZ
            );
            return true;
        }
        if (!line.StartsWith(";LAYER:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var sourceLabel = line[7..].Trim();
        layer = new LayerBuilder(index, sourceLabel, currentZ);
        return true;
    }

    private static void ApplyHotendTemperature(
        IReadOnlyList<string> tokens,
        int currentToolIndex,
        IDictionary<int, double> temperatures,
        ref double currentTemperature
    )
    {
        var toolIndex = currentToolIndex;
        double? temperature = null;
        foreach (var token in tokens.Skip(1))
        {
            if (token.Length < 2
                || !TryParseNumber(token.AsSpan(1), out var number))
            {
                continue;
            }
            var key = char.ToUpperInvariant(token[0]);
            // A T word redirects the target to another tool only when it is a whole number from 0
            // to 31; otherwise the current tool is set.
            if (key == 'T'
                && number is >= 0 and <= 31
                && Math.Abs(number - Math.Round(number)) < 0.000001)
            {
                toolIndex = (int)Math.Round(number);
                continue;
            }
            if (key is 'R' or 'S')
            {
                // Marlin-style M109/M104 commands can identify a tool
                // with Tn and a target with either Rn or Sn.
                temperature = Math.Max(0, number);
            }
        }

        // M109/M104 can identify a dual-extruder target with Tn Sn.
        if (temperature is null)
        {
            return;
        }
        var selectedTemperature = temperature.Value;
        temperatures[toolIndex] = selectedTemperature;
        // Setting another tool's temperature is saved for that tool and does not change the
        // temperature stamped on current segments.
        if (toolIndex == currentToolIndex)
        {
            currentTemperature = selectedTemperature;
        }
    }

    private static double ParseFanPercent(IReadOnlyList<string> tokens)
    {
        // With no S word, M106 means full power; the first valid S is scaled from 0 to 255 into a
        // percentage, e.g. S128 gives about 50.2%, clamped to 0 to 100.
        var powerPercent = 255.0;
        foreach (var token in tokens.Skip(1))
        {
            if (token.Length < 2 ||
                char.ToUpperInvariant(token[0]) != 'S' ||
                !TryParseNumber(token.AsSpan(1), out var number))
            {
                continue;
            }

            powerPercent = number;
            break;
        }

        return Math.Clamp(powerPercent / 255 * 100, 0, 100);
    }

    private static void ApplyPrintAcceleration(IReadOnlyList<string> tokens, ref double printAcceleration)
    {
        double? legacyPrintAcceleration = null;
        double? combinedAcceleration = null;

        foreach (var token in tokens.Skip(1))
        {
            if (token.Length < 2 ||
                !TryParseNumber(token.AsSpan(1), out var number))
            {
                continue;
            }

            switch (char.ToUpperInvariant(token[0]))
            {
                case 'P':
                    legacyPrintAcceleration = number;
                    break;
                case 'S':
                    combinedAcceleration = number;
                    break;
            }
        }

        // P is taken over S when both are present; values outside 0 to 1,000,000 leave the current
        // acceleration unchanged.
        var selectedAcceleration = legacyPrintAcceleration ?? combinedAcceleration;
        if (selectedAcceleration is >= 0 and <= 1_000_000)
        {
            printAcceleration = selectedAcceleration.Value;
        }
    }

    private static void ApplyPrintJerk(IReadOnlyList<string> tokens, ref double printJerk)
    {
        // Treat the planar axis values as one unsigned linear-speed jerk limit.
        // Z is intentionally ignored because it is not the bed-contact speed;
        // E is a separate extruder-axis jerk value.
        var planarJerkValues = new List<double>();
        foreach (var token in tokens.Skip(1))
        {
            if (token.Length < 2 ||
                char.ToUpperInvariant(token[0]) is not ('X' or 'Y') ||
                !TryParseNumber(token.AsSpan(1), out var number) ||
                number < 0 ||
                number > 10_000)
            {
                continue;
            }
            planarJerkValues.Add(number);
        }

        if (planarJerkValues.Count > 0)
        {
            // The largest valid X or Y value becomes the jerk; an M205 without a valid X or Y
            // leaves the last value as it was.
            printJerk = planarJerkValues.Max();
        }
    }

    private static void ApplyPressureAdvance(
        IReadOnlyList<string> tokens,
        char prefix,
        ref double pressureAdvance
    )
    {
        // The first token with the given prefix and a value from 0 to 100 is used; later tokens
        // are not read.
        foreach (var token in tokens.Skip(1))
        {
            if (token.Length < 2
                || char.ToUpperInvariant(token[0]) != prefix
                || !TryParseNumber(token.AsSpan(1), out var value)
                || value is < 0 or > 100)
            {
                continue;
            }
            pressureAdvance = value;
            return;
        }
    }

    private static void ApplyNamedPressureAdvance(
        IReadOnlyList<string> tokens,
        ref double pressureAdvance
    )
    {
        foreach (var token in tokens.Skip(1))
        {
            // Only a token of the form ADVANCE=value, in any case, is used, with the same 0 to 100
            // range.
            var separator = token.IndexOf('=');
            if (separator <= 0
                || !token[..separator].Equals(
                    "ADVANCE",
                    StringComparison.OrdinalIgnoreCase
                )
                || !TryParseNumber(token.AsSpan(separator + 1), out var value)
                || value is < 0 or > 100)
            {
                continue;
            }
            pressureAdvance = value;
            return;
        }
    }

    private static void TryAddRetractionMarker(
        LayerBuilder? layer,
        double x,
        double y,
        double z,
        int toolIndex,
        GCodeRetractionKind kind,
        double amount,
        int maximumSegments,
        ref int storedRetractionMarkers,
        ref bool truncated
    )
    {
        // Markers need a layer, so retractions before the first layer marker are counted in the
        // tool's state but not shown.
        if (layer is null)
        {
            return;
        }
        if (storedRetractionMarkers >= MaximumRetractionMarkers)
        {
            throw new InvalidDataException("G-code 回抽标记超过完整预览的资源上限。");
        }
        // The last argument is how many segments the layer held when the marker was added;
        // MoveCount and StoredSegmentCount rise together in the segment loop, so it is the index
        // of the next segment.
        layer.RetractionMarkers.Add(
            new GCodeRetractionMarker(
                x,
                y,
                z,
                toolIndex,
                kind,
                amount,
                Math.Min(layer.MoveCount, layer.StoredSegmentCount)
            )
        );
        storedRetractionMarkers++;
    }

    private static void TryAddSeamMarker(
        LayerBuilder? layer,
        double x,
        double y,
        double z,
        int toolIndex,
        ref int storedSeamMarkers
    )
    {
        if (storedSeamMarkers >= MaximumSeamMarkers)
        {
            throw new InvalidDataException("G-code 接缝标记超过完整预览的资源上限。");
        }
        // The caller only calls this inside the segment loop, whose condition requires a current
        // layer, so the layer is never null here.
        layer!.SeamMarkers.Add(
            new GCodeSeamMarker(
                x,
                y,
                z,
                toolIndex,
                Math.Min(layer.MoveCount, layer.StoredSegmentCount)
            )
        );
        storedSeamMarkers++;
    }

    private static GCodeFeatureKind ParseFeature(string value)
    {
        // Tests run in order and the first match wins, so "EXTERNAL PERIMETER" hits OuterWall
        // before the broader "PERIMETER" test, and "SOLID INFILL" hits SolidInfill before "FILL".
        var normalized = value.Trim().ToUpperInvariant();
        if (normalized.Contains("PRIME-TOWER", StringComparison.Ordinal)
            || normalized.Contains("PRIME TOWER", StringComparison.Ordinal)
            || normalized.Contains("WIPE TOWER", StringComparison.Ordinal))
        {
            return GCodeFeatureKind.PrimeTower;
        }
        if (normalized.Contains("WALL-OUTER", StringComparison.Ordinal)
            || normalized.Contains("OUTER WALL", StringComparison.Ordinal)
            || normalized.Contains("EXTERNAL PERIMETER", StringComparison.Ordinal))
        {
            return GCodeFeatureKind.OuterWall;
        }
        if (normalized.Contains("WALL-INNER", StringComparison.Ordinal)
            || normalized.Contains("INNER WALL", StringComparison.Ordinal)
            || normalized.Contains("PERIMETER", StringComparison.Ordinal))
        {
            return GCodeFeatureKind.InnerWall;
        }
        if (normalized.Contains("SKIN", StringComparison.Ordinal)
            || normalized.Contains("SOLID", StringComparison.Ordinal)
            || normalized.Contains("TOP", StringComparison.Ordinal))
        {
            return GCodeFeatureKind.SolidInfill;
        }
        if (normalized.Contains("FILL", StringComparison.Ordinal))
        {
            return GCodeFeatureKind.Infill;
        }
        if (normalized.Contains("SUPPORT", StringComparison.Ordinal))
        {
            return GCodeFeatureKind.Support;
        }
        if (normalized.Contains("SKIRT", StringComparison.Ordinal)
            || normalized.Contains("BRIM", StringComparison.Ordinal)
            || normalized.Contains("RAFT", StringComparison.Ordinal))
        {
            return GCodeFeatureKind.Adhesion;
        }
        return GCodeFeatureKind.Other;
    }

    private static bool TryParseToolCommand(string command, out int toolIndex)
    {
        toolIndex = 0;
        // The command is already upper case; NumberStyles.None accepts digits only, so "T1" gives
        // 1 while "T-1", "T+1" or "T1.0" fail, and indices above 31 are rejected.
        if (command.Length <= 1
            || command[0] != 'T'
            || !int.TryParse(
                command.AsSpan(1),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out toolIndex
            ))
        {
            return false;
        }
        return toolIndex is >= 0 and <= 31;
    }

    private static void ApplyCoordinateReset(
        IReadOnlyList<string> tokens,
        ref double x,
        ref double y,
        ref double z,
        ref double e
    )
    {
        foreach (var token in tokens.Skip(1))
        {
            if (token.Length < 2 || !TryParseNumber(token.AsSpan(1), out var number))
            {
                continue;
            }
            switch (char.ToUpperInvariant(token[0]))
            {
                case 'X': x = number; break;
                case 'Y': y = number; break;
                case 'Z': z = number; break;
                case 'E': e = number; break;
            }
        }
    }

    /// <summary>
    /// Parses with the invariant culture, so '.' is always the decimal point; NaN and infinities
    /// are rejected so they never reach positions or totals.
    /// </summary>
    private static bool TryParseNumber(ReadOnlySpan<char> text, out double value)
        => double.TryParse(
               text,
               NumberStyles.Float,
               CultureInfo.InvariantCulture,
               out value
           ) && double.IsFinite(value);

    /// <summary>
    /// Collects one layer's state during parsing; its segments are not copied but read back as a
    /// slice of the shared store starting where the layer began.
    /// </summary>
    private sealed class LayerBuilder
    {
        private GCodeSegmentStore? _store;
        /// <summary>
        /// Index in the shared store of this layer's first segment, recorded by AttachStore.
        /// </summary>
        private int _start;
        private double? _minimumBedTemperature;
        private double? _maximumBedTemperature;
        private bool _hasUnspecifiedBedTemperature;

        internal List<GCodeRetractionMarker> RetractionMarkers { get; } = [];
        internal List<GCodeSeamMarker> SeamMarkers { get; } = [];

        internal LayerBuilder(int index, string sourceLabel, double z)
        {
            Index = index;
            SourceLabel = sourceLabel;
            Z = z;
        }

        internal int Index { get; }
        internal string SourceLabel { get; }
        internal double Z { get; set; }
        internal bool HasResolvedLayerZ { get; private set; }
        internal double HeightMillimeters { get; set; }
        /// <summary>
        /// Slice is read from _start for StoredSegmentCount items, so it is valid only if no other
        /// layer appended to the store in between, which holds because only the current layer
        /// receives segments.
        /// </summary>
        internal IReadOnlyList<GCodePreviewSegment> Segments =>
            _store!.Slice(_start, StoredSegmentCount);
        internal int StoredSegmentCount { get; private set; }
        internal int MoveCount { get; set; }
        internal double CommandedPlanarMotionTimeSeconds { get; set; }
        /// <summary>
        /// Tracks the lowest and highest bed temperature over the layer's extruding moves; a move
        /// made before any valid M140 or M190 sets the unspecified flag.
        /// </summary>
        internal void CaptureBedTemperature(double? value)
        {
            if (value is null)
            {
                _hasUnspecifiedBedTemperature = true;
                return;
            }
            _minimumBedTemperature = Math.Min(_minimumBedTemperature ?? value.Value, value.Value);
            _maximumBedTemperature = Math.Max(_maximumBedTemperature ?? value.Value, value.Value);
        }

        internal void AttachStore(GCodeSegmentStore store)
        {
            _store = store;
            _start = store.Count;
        }
        internal void AddSegment(
            GCodePreviewSegment segment,
            CancellationToken cancellationToken
        )
        {
            _store!.Append(segment, cancellationToken);
            StoredSegmentCount++;
        }

        internal void SetLayerZ(double value)
        {
            Z = value;
            HasResolvedLayerZ = true;
        }

        /// <summary>
        /// Marker lists are copied to arrays, so the built layer does not share them with the
        /// builder.
        /// </summary>
        internal GCodePreviewLayer Build() => new(
                Index,
                SourceLabel,
                Z,
                HeightMillimeters,
                Segments,
                MoveCount,
                CommandedPlanarMotionTimeSeconds
            )
        {
            RetractionMarkers = RetractionMarkers.ToArray(),
            SeamMarkers = SeamMarkers.ToArray(),
            MinimumBedTemperatureCelsius = _minimumBedTemperature,
            MaximumBedTemperatureCelsius = _maximumBedTemperature,
            HasUnspecifiedBedTemperature = _hasUnspecifiedBedTemperature
        };
    }

    /// <summary>
    /// Running per-feature totals of path length, commanded time and segment count, filled from
    /// extruding steps only and built into the document in feature order.
    /// </summary>
    private sealed class FeatureSummaryBuilder
    {
        internal FeatureSummaryBuilder(GCodeFeatureKind feature)
        {
            Feature = feature;
        }

        internal GCodeFeatureKind Feature { get; }
        internal double PathLengthMillimeters { get; set; }
        internal double CommandedMotionTimeSeconds { get; set; }
        internal int SegmentCount { get; set; }

        internal GCodePreviewFeatureSummary Build() =>
            new(
                Feature,
                PathLengthMillimeters,
                CommandedMotionTimeSeconds,
                SegmentCount
            );
    }
}
