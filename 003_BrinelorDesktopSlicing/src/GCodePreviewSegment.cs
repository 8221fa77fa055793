/*
 * One preview move from (X1,Y1) to (X2,Y2), with its feature, tool and per-move print values.
 * Layer statistics add its planar length and leave travel moves out of tool lists and metric
 * ranges.
 */
namespace Brinelor.Desktop.Slicing;

public readonly record struct GCodePreviewSegment(
    double X1,
    double Y1,
    double X2,
    double Y2,
    double Speed,
    GCodeFeatureKind Feature,
    int ToolIndex = 0,
    double HotendTemperatureCelsius = 0,
    double FanPercent = 0,
    double ExtrusionDeltaMillimeters = 0,
    double CommandedMoveTimeSeconds = 0,
    double LineWidthMillimeters = 0,
    double ExtrusionHeightMillimeters = 0,
    double PrintAccelerationMillimetersPerSecondSquared = 0,
    double PrintJerkMillimetersPerSecond = double.NaN,
    double PressureAdvance = double.NaN,
    int SourceLineNumber = 0,
    string SourceCommand = "",
    string ObjectName = "",
    int SourceCommandSegmentIndex = 0,
    double Z1 = double.NaN,
    double Z2 = double.NaN);
