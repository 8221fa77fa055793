/*
 * Describes the input fields that each advanced CAD geometry kind needs, and turns the dialog's
 * text values back into a CadAdvancedGeometryDefinition. Describe builds the field list with
 * defaults, units, choices and numeric bounds. Parse calls Describe again for the same kind,
 * checks that the supplied dictionary matches those fields, and then reads each value through
 * local helpers that share the values dictionary and the parsed segment count. IsActive decides
 * which fields matter under the current shape and path choices, so inactive fields may stay blank.
 * Numbers are read with the invariant culture, and range or format failures throw
 * InvalidDataException with a code string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TorviNia.Core.Models;
using TorviNia.Core.Operations;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Validates and converts advanced CAD dialog text.
/// </summary>
public static class CadAdvancedCommandInputs
{
    /// <summary>
    /// Fields accumulate in blocks keyed on kind, and one kind can fall into several blocks:
    /// Extrude gets section, cap and height fields, and Revolve gets section and axis fields. The
    /// ids added for any one kind are distinct, which Parse relies on when it compares counts.
    /// </summary>
    public static IReadOnlyList<CadAdvancedInputField> Describe(CadAdvancedGeometryKind kind)
    {
        // Rejects numeric casts that name no enum member, before any field is added.
        if (!Enum.IsDefined(kind)) throw new InvalidDataException("CAD_COMMAND_UNKNOWN");
        var fields = new List<CadAdvancedInputField>();
        // Both lobes carry the same eight settings. Parse reads them through Lobe(1) and Lobe(2),
        // so the id pattern meshLobe{n}Name has to stay as written.
        if (kind is CadAdvancedGeometryKind.AppearanceMesh)
        {
            AddNumber(fields, kind, "meshWidth", "80", "mm");
            AddNumber(fields, kind, "meshDepth", "60", "mm");
            AddNumber(fields, kind, "meshRiseX", "8", "mm");
            AddNumber(fields, kind, "meshRiseY", "-6", "mm");
            AddNumber(fields, kind, "meshLayerDistance", "3", "mm");
            AddNumber(fields, kind, "meshUSegments", "32", "");
            AddNumber(fields, kind, "meshVSegments", "24", "");
            AddNumber(fields, kind, "meshLobe1CenterX", "10", "mm");
            AddNumber(fields, kind, "meshLobe1CenterY", "4", "mm");
            AddNumber(fields, kind, "meshLobe1RadiusX", "12", "mm");
            AddNumber(fields, kind, "meshLobe1RadiusY", "8", "mm");
            AddNumber(fields, kind, "meshLobe1RotationDegrees", "0", "°");
            AddNumber(fields, kind, "meshLobe1Amplitude", "6", "mm");
            AddNumber(fields, kind, "meshLobe1SkewX", "0.4", "");
            AddNumber(fields, kind, "meshLobe1SkewY", "0.2", "");
            AddNumber(fields, kind, "meshLobe2CenterX", "-16", "mm");
            AddNumber(fields, kind, "meshLobe2CenterY", "-10", "mm");
            AddNumber(fields, kind, "meshLobe2RadiusX", "10", "mm");
            AddNumber(fields, kind, "meshLobe2RadiusY", "8", "mm");
            AddNumber(fields, kind, "meshLobe2RotationDegrees", "90", "°");
            AddNumber(fields, kind, "meshLobe2Amplitude", "-4", "mm");
            AddNumber(fields, kind, "meshLobe2SkewX", "-0.3", "");
            AddNumber(fields, kind, "meshLobe2SkewY", "0.1", "");
        }
        if (kind is CadAdvancedGeometryKind.Revolve or CadAdvancedGeometryKind.Sweep or CadAdvancedGeometryKind.Loft or CadAdvancedGeometryKind.Extrude)
        {
            // Revolve places its first section at 15,0,0 with a vertical y axis of 0,0,1. Other
            // kinds start at the origin with a 0,1,0 y axis.
            AddSection(fields, kind, "section1", kind is CadAdvancedGeometryKind.Revolve ? "15,0,0" : "0,0,0", kind is CadAdvancedGeometryKind.Revolve);
            if (kind is CadAdvancedGeometryKind.Loft) AddSection(fields, kind, "section2", "0,0,30", false);
            AddChoice(fields, "capEnds", "True", ["True", "False"]);
            // Extrude adds no segments field, so Parse falls back to 32 for it.
            if (kind is not CadAdvancedGeometryKind.Extrude)
                AddNumber(fields, kind, "segments", "32", "");
        }
        if (kind is CadAdvancedGeometryKind.Extrude)
        {
            AddNumber(fields, kind, "height", "5", "mm");
            AddChoice(fields, "extrudeDirection", "Positive", Enum.GetNames<CadExtrudeDirection>());
            AddChoice(fields, "workplane", "Reference", ["Reference", "Current"]);
        }
        // Taper shares the axis fields but gets endScale instead of an angle. Revolve defaults to
        // a full 360 degree turn and the others to 45.
        if (kind is CadAdvancedGeometryKind.Revolve or CadAdvancedGeometryKind.Twist or CadAdvancedGeometryKind.Bend or CadAdvancedGeometryKind.Taper)
        {
            fields.Add(new("axisOrigin", "0,0,0", "mm"));
            fields.Add(new("axisDirection", "0,0,1"));
            if (kind is not CadAdvancedGeometryKind.Taper)
                AddNumber(fields, kind, "angle", kind is CadAdvancedGeometryKind.Revolve ? "360" : "45", "°");
        }
        // All path settings are listed whatever the path kind; IsActive later marks which of them
        // the chosen pathKind uses.
        if (kind is CadAdvancedGeometryKind.Sweep)
        {
            AddChoice(fields, "pathKind", "Polyline", Enum.GetNames<CadPathKind>());
            // Semicolons separate points and commas separate coordinates, so the default is two
            // points 30 mm apart along z.
            fields.Add(new("pathPoints", "0,0,0;0,0,30", "mm"));
            fields.Add(new("pathOrigin", "0,0,0", "mm"));
            AddNumber(fields, kind, "pathRadius", "30", "mm");
            AddNumber(fields, kind, "pathAngle", "90", "°");
            AddNumber(fields, kind, "pathPitch", "30", "mm");
            AddNumber(fields, kind, "pathTurns", "1", "");
            AddChoice(fields, "pathReverse", "False", ["False", "True"]);
            AddChoice(fields, "orientation", "ParallelTransport", Enum.GetNames<CadSweepOrientation>());
            AddNumber(fields, kind, "twist", "0", "°");
        }
        if (kind is CadAdvancedGeometryKind.Chamfer or CadAdvancedGeometryKind.Fillet or CadAdvancedGeometryKind.Shell)
            AddNumber(fields, kind, "distance", "1", "mm");
        if (kind is CadAdvancedGeometryKind.Fillet or CadAdvancedGeometryKind.Chamfer)
        {
            AddChoice(fields, "edges", "All", Enum.GetNames<CadFeatureEdgeSelection>());
            AddNumber(fields, kind, "hardEdgeAngle", "30", "°");
            if (kind is CadAdvancedGeometryKind.Fillet) AddNumber(fields, kind, "segments", "4", "");
        }
        if (kind is CadAdvancedGeometryKind.Shell) { AddChoice(fields, "opening", "Top", Enum.GetNames<CadShellOpening>()); AddChoice(fields, "outward", "False", ["False", "True"]); }
        if (kind is CadAdvancedGeometryKind.Subdivide) { AddNumber(fields, kind, "levels", "1", ""); AddChoice(fields, "preserveHardEdges", "True", ["True", "False"]); AddNumber(fields, kind, "hardEdgeAngle", "30", "°"); }
        // Entered as a percentage; Parse divides by 100, so the default 50 becomes a scale of 0.5.
        if (kind is CadAdvancedGeometryKind.Taper) AddNumber(fields, kind, "endScale", "50", "%");
        return fields.AsReadOnly();
    }

    /// <summary>Returns whether a stored field belongs to the selected contour mode or path mode.</summary>
    public static bool IsActive(string fieldId, IReadOnlyDictionary<string, string> values)
    {
        // Section ids look like section2.width, and the part before the first dot names the
        // section whose .shape value decides the mode. With shape Contours only .contours is
        // active; otherwise only .width and .height are. Other section fields fall through to the
        // switch below and count as active.
        if (fieldId.StartsWith("section", StringComparison.Ordinal) && fieldId.Contains('.'))
        {
            var prefix = fieldId[..fieldId.IndexOf('.', StringComparison.Ordinal)];
            bool contours = values.GetValueOrDefault(prefix + ".shape") == "Contours";
            if (fieldId.EndsWith(".contours", StringComparison.Ordinal)) return contours;
            if (fieldId.EndsWith(".width", StringComparison.Ordinal) || fieldId.EndsWith(".height", StringComparison.Ordinal))
                return !contours;
        }
        // With no pathKind key, GetValueOrDefault yields null and every path-specific field is
        // inactive. For Helix, pathOrigin, pathRadius, pathPitch and pathTurns are active, while
        // pathPoints and pathAngle are not.
        string path = values.GetValueOrDefault("pathKind");
        return fieldId switch
        {
            "pathPoints" => path == "Polyline",
            "pathOrigin" or "pathRadius" => path is "Arc" or "Helix",
            "pathAngle" => path == "Arc",
            "pathPitch" or "pathTurns" => path == "Helix",
            _ => true,
        };
    }

    /// <summary>
    /// Throws InvalidDataException for any unusable input rather than returning a partial
    /// definition.
    /// </summary>
    public static CadAdvancedGeometryDefinition Parse(
        CadAdvancedGeometryKind kind,
        IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var fields = Describe(kind);
        // Every described id must be present and the counts must match, so the dictionary must
        // hold exactly the described keys and no extra ones. Each value must be non-null and at
        // most 65,536 characters. Only active fields must also be non-blank and, for choice
        // fields, equal one of the listed choices exactly.
        if (values.Count != fields.Count || fields.Any(field =>
                !values.TryGetValue(field.Id, out var value) || value is null || value.Length > 65_536 ||
                (IsActive(field.Id, values) && (string.IsNullOrWhiteSpace(value) ||
                 (field.Choices is not null && !field.Choices.Contains(value))))))
            throw new InvalidDataException("CAD_ADVANCED_INPUT_FIELDS");

        // Read before the initializer because Ellipse sections and the sweep path both use it.
        // Kinds without a segments field get 32, and the 3 to 256 range here applies to every
        // kind.
        int segments = values.ContainsKey("segments") ? Integer("segments", 3, 256) : 32;
        // Every property is set for every kind. Those whose keys the kind does not describe take
        // the fallback written on their line, through NumberOrDefault or a ContainsKey check.
        var definition = new CadAdvancedGeometryDefinition
        {
            Kind = kind,
            AppearanceMesh = kind is not CadAdvancedGeometryKind.AppearanceMesh ? null : new()
            {
                Version = 2,
                Lobe1 = Lobe(1), Lobe2 = Lobe(2),
                Width = Number("meshWidth", 1, 1000),
                Depth = Number("meshDepth", 1, 1000),
                RiseX = Number("meshRiseX", -100, 100),
                RiseY = Number("meshRiseY", -100, 100),
                LayerDistance = Number("meshLayerDistance", .1, 100),
                USegments = Integer("meshUSegments", 2, 256),
                VSegments = Integer("meshVSegments", 2, 256),
            },
            RevolveUseSectionFrame = kind is CadAdvancedGeometryKind.Revolve,
            Sections = kind is CadAdvancedGeometryKind.Loft
                ? [Section("section1"), Section("section2")]
                : kind is CadAdvancedGeometryKind.Revolve or CadAdvancedGeometryKind.Sweep or CadAdvancedGeometryKind.Extrude
                    ? [Section("section1")] : [],
            Path = kind is not CadAdvancedGeometryKind.Sweep ? null : new()
            {
                Kind = Enum<CadPathKind>("pathKind"),
                Points = values["pathKind"] == "Polyline" ? Points3(values["pathPoints"]) : [],
                Origin = values["pathKind"] == "Polyline" ? CadVector3.Zero : Vector("pathOrigin"),
                Radius = values["pathKind"] == "Polyline" ? 30 : Number("pathRadius", .001, 10000),
                AngleDegrees = values["pathKind"] == "Arc" ? Number("pathAngle", -360, 360) : 90,
                Pitch = values["pathKind"] == "Helix" ? Number("pathPitch", -10000, 10000) : 30,
                Turns = values["pathKind"] == "Helix" ? Number("pathTurns", .001, 100) : 1,
                Segments = segments,
                Reverse = Boolean("pathReverse"),
            },
            AxisOrigin = values.ContainsKey("axisOrigin") ? Vector("axisOrigin") : CadVector3.Zero,
            AxisDirection = values.ContainsKey("axisDirection") ? Vector("axisDirection") : new(0, 0, 1),
            AngleDegrees = NumberOrDefault("angle", 360, -3600, 3600),
            Segments = segments,
            CapEnds = !values.ContainsKey("capEnds") || Boolean("capEnds"),
            Orientation = values.ContainsKey("orientation") ? Enum<CadSweepOrientation>("orientation") : CadSweepOrientation.ParallelTransport,
            TwistDegrees = NumberOrDefault("twist", 0, -3600, 3600),
            Distance = kind is CadAdvancedGeometryKind.Extrude ? Number("height", .1, 300) : NumberOrDefault("distance", 1, .001, 10000),
            ExtrudeDirection = kind is CadAdvancedGeometryKind.Extrude
                ? Enum<CadExtrudeDirection>("extrudeDirection") : CadExtrudeDirection.Positive,
            Edges = values.ContainsKey("edges") ? Enum<CadFeatureEdgeSelection>("edges") : CadFeatureEdgeSelection.All,
            HardEdgeAngleDegrees = NumberOrDefault("hardEdgeAngle", 30, .001, 179.999),
            Opening = values.ContainsKey("opening") ? Enum<CadShellOpening>("opening") : CadShellOpening.Top,
            Outward = values.ContainsKey("outward") && Boolean("outward"),
            Levels = values.ContainsKey("levels") ? Integer("levels", 1, 4) : 1,
            PreserveHardEdges = !values.ContainsKey("preserveHardEdges") || Boolean("preserveHardEdges"),
            EndScale = NumberOrDefault("endScale", 50, .1, 10000) / 100,
        };
        return definition;

        // Indexing relies on the key check above; a key outside the description would throw
        // KeyNotFoundException.
        double Number(string key, double min, double max) => Scalar(values[key], min, max);
        double NumberOrDefault(string key, double fallback, double min, double max) => values.ContainsKey(key) ? Number(key, min, max) : fallback;
        // Bounds are checked on the double first and fractions are rejected afterwards. For
        // example, "12" gives 12, "12.5" throws CAD_ADVANCED_INTEGER_REQUIRED, and "1e1" passes as
        // 10.
        int Integer(string key, int min, int max)
        {
            double number = Number(key, min, max);
            if (number != Math.Truncate(number)) throw new InvalidDataException("CAD_ADVANCED_INTEGER_REQUIRED");
            return (int)number;
        }
        CadVector3 Vector(string key) => ParseVector(values[key]);
        // Rectangle and Ellipse build one ring from width and height, centred on the section's 2D
        // origin. For Contours the typed rings are parsed, and width and height are set to 0
        // without being read, since they are inactive and may be blank.
        CadSectionDefinition Section(string prefix)
        {
            bool regular = values[prefix + ".shape"] != "Contours";
            double width = regular ? Number(prefix + ".width", .001, 10000) : 0;
            double height = regular ? Number(prefix + ".height", .001, 10000) : 0;
            // With width 10 and height 10, the Rectangle ring is (-5,-5), (5,-5), (5,5), (-5,5),
            // counter-clockwise. The Ellipse ring has one point per segment at angle
            // i·Tau/segments, so 32 segments give a point every 11.25 degrees, starting on the +x
            // semi-axis.
            CadVector2[][] contours = values[prefix + ".shape"] switch
            {
                "Rectangle" => [[new(-width / 2, -height / 2), new(width / 2, -height / 2), new(width / 2, height / 2), new(-width / 2, height / 2)]],
                "Ellipse" => [Enumerable.Range(0, segments).Select(i => new CadVector2(width / 2 * Math.Cos(i * Math.Tau / segments), height / 2 * Math.Sin(i * Math.Tau / segments))).ToArray()],
                _ => ParseContours(values[prefix + ".contours"]),
            };
            // Sweep sections have no origin or yAxis field, so they get the zero origin and a
            // 0,1,0 y axis; only Loft sections carry startFraction.
            return new(contours)
            {
                Origin = values.ContainsKey(prefix + ".origin") ? Vector(prefix + ".origin") : CadVector3.Zero,
                XAxis = Vector(prefix + ".xAxis"),
                YAxis = values.ContainsKey(prefix + ".yAxis") ? Vector(prefix + ".yAxis") : new(0, 1, 0),
                StartFraction = NumberOrDefault(prefix + ".startFraction", 0, 0, Math.BitDecrement(1.0)),
            };
        }
        // Each lobe uses the same ranges that Parse checks for both indexes: centres ±500, radii
        // 0.1 to 500, rotation ±360, amplitude ±100 and skew ±0.9.
        CadAppearanceLobeDefinition Lobe(int index) => new()
        {
            CenterX = Number($"meshLobe{index}CenterX", -500, 500),
            CenterY = Number($"meshLobe{index}CenterY", -500, 500),
            RadiusX = Number($"meshLobe{index}RadiusX", .1, 500),
            RadiusY = Number($"meshLobe{index}RadiusY", .1, 500),
            RotationDegrees = Number($"meshLobe{index}RotationDegrees", -360, 360),
            Amplitude = Number($"meshLobe{index}Amplitude", -100, 100),
            SkewX = Number($"meshLobe{index}SkewX", -.9, .9),
            SkewY = Number($"meshLobe{index}SkewY", -.9, .9),
        };
        // Any value other than exactly "True" reads as false; the choice check above already
        // limits these active fields to True and False.
        bool Boolean(string key) => values[key] == "True";
        // Enum.Parse is case-sensitive here, and choice lists built from Enum.GetNames supply
        // matching names.
        T Enum<T>(string key) where T : struct, System.Enum => System.Enum.Parse<T>(values[key]);
    }

    /// <summary>
    /// The invariant culture with NumberStyles.Float accepts a decimal point and an exponent but no
    /// group separators, so "1,5" fails. NaN, infinities and values outside the inclusive min to
    /// max range also throw CAD_ADVANCED_NUMBER_INVALID.
    /// </summary>
    private static double Scalar(string text, double min, double max)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value) || value < min || value > max)
            throw new InvalidDataException("CAD_ADVANCED_NUMBER_INVALID");
        return value;
    }

    private static CadVector3 ParseVector(string text)
    {
        // A vector needs exactly three comma-separated numbers, each within ±10000. "0,0,1"
        // parses, while "0,0" or "0,0,1,0" throw CAD_ADVANCED_VECTOR_REQUIRED.
        var parts = text.Split(',');
        if (parts.Length != 3) throw new InvalidDataException("CAD_ADVANCED_VECTOR_REQUIRED");
        return new(Scalar(parts[0], -10000, 10000), Scalar(parts[1], -10000, 10000), Scalar(parts[2], -10000, 10000));
    }
    private static CadVector3[] Points3(string text)
    {
        // A path needs between 2 and 1024 semicolon-separated points, so a single point throws
        // CAD_ADVANCED_PATH_COUNT.
        var rows = text.Split(';');
        if (rows.Length is < 2 or > 1024) throw new InvalidDataException("CAD_ADVANCED_PATH_COUNT");
        return rows.Select(ParseVector).ToArray();
    }
    private static CadVector2[][] ParseContours(string text)
    {
        // Rings are separated by '|' and points within a ring by ';', with up to 32 rings of 3 to
        // 1024 points each. The default "-5,-5;5,-5;5,5;-5,5" is one square ring of four points.
        // An empty string splits into one empty ring, which fails the point count.
        var contours = text.Split('|');
        if (contours.Length > 32) throw new InvalidDataException("CAD_ADVANCED_CONTOUR_COUNT");
        return contours.Select(ring =>
        {
            var points = ring.Split(';');
            if (points.Length is < 3 or > 1024) throw new InvalidDataException("CAD_ADVANCED_CONTOUR_COUNT");
            return points.Select(point =>
            {
                var parts = point.Split(',');
                if (parts.Length != 2) throw new InvalidDataException("CAD_ADVANCED_POINT_REQUIRED");
                return new CadVector2(Scalar(parts[0], -10000, 10000), Scalar(parts[1], -10000, 10000));
            }).ToArray();
        }).ToArray();
    }
    /// <summary>
    /// Attaches a minimum, a maximum and an integer flag to each numeric field, chosen here from
    /// its id rather than passed by callers. Parse applies its ranges separately in its own calls.
    /// </summary>
    private static void AddNumber(List<CadAdvancedInputField> fields, CadAdvancedGeometryKind kind, string id, string value, string unit = "")
    {
        double audited_min, audited_max;
        switch (id)
        {
            case "meshWidth" or "meshDepth": (audited_min, audited_max) = (1, 1000); break;
            case "meshRiseX" or "meshRiseY": (audited_min, audited_max) = (-100, 100); break;
            case "meshLayerDistance": (audited_min, audited_max) = (.1, 100); break;
            case "meshUSegments" or "meshVSegments": (audited_min, audited_max) = (2, 256); break;
            default:
                // Lobe ids are matched by prefix and suffix. Any lobe setting not matched by an
                // earlier branch, which covers SkewX and SkewY, gets ±0.9.
                if (id.StartsWith("meshLobe", StringComparison.Ordinal) &&
                    (id.EndsWith("CenterX", StringComparison.Ordinal) || id.EndsWith("CenterY", StringComparison.Ordinal))) (audited_min, audited_max) = (-500, 500);
                else if (id.StartsWith("meshLobe", StringComparison.Ordinal) &&
                    (id.EndsWith("RadiusX", StringComparison.Ordinal) || id.EndsWith("RadiusY", StringComparison.Ordinal))) (audited_min, audited_max) = (.1, 500);
                else if (id.StartsWith("meshLobe", StringComparison.Ordinal) && id.EndsWith("RotationDegrees", StringComparison.Ordinal)) (audited_min, audited_max) = (-360, 360);
                else if (id.StartsWith("meshLobe", StringComparison.Ordinal) && id.EndsWith("Amplitude", StringComparison.Ordinal)) (audited_min, audited_max) = (-100, 100);
                else if (id.StartsWith("meshLobe", StringComparison.Ordinal)) (audited_min, audited_max) = (-.9, .9);
                else switch (id)
            {
                // The segments bound depends on kind: 3 to 16 for Fillet, 3 to 256 otherwise.
                case "segments": (audited_min, audited_max) = kind is CadAdvancedGeometryKind.Fillet ? (3, 16) : (3, 256); break;
                case "distance": (audited_min, audited_max) = (.001, 1000); break;
                case "levels": (audited_min, audited_max) = (1, 4); break;
                case "height": (audited_min, audited_max) = (.1, 300); break;
                case "pathAngle": (audited_min, audited_max) = (-360, 360); break;
                case "pathPitch": (audited_min, audited_max) = (-10000, 10000); break;
                case "pathTurns": (audited_min, audited_max) = (.001, 100); break;
                case "angle" or "twist": (audited_min, audited_max) = (-3600, 3600); break;
                case "hardEdgeAngle": (audited_min, audited_max) = (.001, 179.999); break;
                case "endScale": (audited_min, audited_max) = (.1, 10000); break;
                // Ids not listed above, such as section width and height, get 0.001 to 10000; a
                // startFraction field gets 0 up to just below 1.
                default: (audited_min, audited_max) = id.EndsWith(".startFraction", StringComparison.Ordinal)
                    ? (0.0, Math.BitDecrement(1.0)) : (.001, 10000); break;
            }
                break;
        }
        fields.Add(new(id, value, unit) {
            IsNumeric = true,
            Minimum = audited_min,
            Maximum = audited_max,
            IsInteger = id is "segments" or "levels" or "meshUSegments" or "meshVSegments",
        });
    }
    /// <summary>
    /// Parse compares active values against these choices exactly.
    /// </summary>
    private static void AddChoice(List<CadAdvancedInputField> fields, string id, string value, string[] choices) => fields.Add(new(id, value, "", Array.AsReadOnly(choices)));
    /// <summary>
    /// Every section lists shape, width, height, contours and xAxis whatever the shape, leaving
    /// IsActive to decide which apply. Extrude allows only Contours and leaves the contours text
    /// empty, so a ring must be entered before Parse accepts it.
    /// </summary>
    private static void AddSection(List<CadAdvancedInputField> fields, CadAdvancedGeometryKind kind, string prefix, string origin, bool vertical)
    {
        if (kind is CadAdvancedGeometryKind.Extrude) AddChoice(fields, prefix + ".shape", "Contours", ["Contours"]);
        else AddChoice(fields, prefix + ".shape", "Rectangle", ["Rectangle", "Ellipse", "Contours"]);
        AddNumber(fields, kind, prefix + ".width", "10", "mm");
        AddNumber(fields, kind, prefix + ".height", "10", "mm");
        fields.Add(new(prefix + ".contours", kind is CadAdvancedGeometryKind.Extrude ? "" : "-5,-5;5,-5;5,5;-5,5", "mm"));
        fields.Add(new(prefix + ".xAxis", "1,0,0"));
        // Sweep sections skip origin and yAxis, which makes Parse use its defaults for them.
        if (kind is not CadAdvancedGeometryKind.Sweep)
        {
            fields.Add(new(prefix + ".origin", origin, "mm"));
            fields.Add(new(prefix + ".yAxis", vertical ? "0,0,1" : "0,1,0"));
        }
        // Only Loft sections get a startFraction field, and Parse reads it with a default of 0.
        if (kind is CadAdvancedGeometryKind.Loft) AddNumber(fields, kind, prefix + ".startFraction", "0", "");
    }
}
