/*
 * Checks a thickness request against a parsed source program, then turns it into frozen JSON text.
 * Later it checks an engineering response against that frozen text and wraps the response in a
 * report. Freeze has to run first, because Read on the report re-parses the frozen text. It
 * compares that text with the response's request fingerprint, face indices, minimum thickness and
 * section presence. The report record keeps the raw response JSON and parses it again on every
 * property access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Procedural;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

/// <summary>
/// Any JSON member without a matching constructor parameter makes deserialization throw.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DesktopCadBrepEngineeringRequest
(
    int Version,
    double MinimumThickness,
    IReadOnlyList<DesktopCadBrepFaceReference> OuterFaces,
    IReadOnlyList<DesktopCadBrepFaceReference> InnerFaces,
    double[]? Direction,
    DesktopCadBrepSectionPlane? Section)
{
    /// <summary>
    /// Checks the source first and then each request field. It throws InvalidDataException with a
    /// code string at the first failure. On success it returns this record serialized with the
    /// shared options.
    /// </summary>
    public string Freeze(string sourceJson)
    {
        void Vector(double[] values)
        {
            // A vector needs exactly three finite components, each within ±10000, and a squared
            // length of at least 1e-24. For example, (0,0,1e-13) gives 1e-26 and is rejected.
            if (values == null || values.Length != 3 || values.Any(v => !double.IsFinite(v) || Math.Abs(v) > 10000) || values.Sum(v => v * v) < 1e-24) throw new InvalidDataException("ENGINEERING_VECTOR_SCHEMA");
        }
        var source = JsonSerializer.Deserialize<CadBrepProgram>(sourceJson, Json) ?? throw new InvalidDataException("ENGINEERING_SOURCE");
        source.Validate();
        // MinimumThickness must lie in the closed range 0.001 to 10000.
        if (Version != 1 || !double.IsFinite(MinimumThickness) || MinimumThickness is < .001 or > 10000) throw new InvalidDataException("ENGINEERING_REQUEST_SCHEMA");
        foreach (var faces in new[] { OuterFaces, InnerFaces })
        {
            // Each face list needs 1 to 16 entries, with no duplicates as judged by the entry
            // type's equality.
            if (faces == null || faces.Count is < 1 or > 16 || faces.Distinct().Count() != faces.Count) throw new InvalidDataException("ENGINEERING_FACE_LIMIT");
            // A face must name an instance present among the source nodes. Its role must be 1 to
            // 64 characters and contain neither '/' nor '|'.
            foreach (var face in faces)
                if (face == null || !source.Nodes.Any(n => n.Instance == face.Instance)
                    || face.Role is not { Length: >= 1 and <= 64 } || face.Role.Contains('/') || face.Role.Contains('|')) throw new InvalidDataException("ENGINEERING_FACE_SCHEMA");
        }
        if (Direction != null) Vector(Direction);
        // The section normal follows the same vector rule, and its offset must be finite and
        // within ±10000.
        if (Section is { } section) { Vector(section.Normal); if (!double.IsFinite(section.Offset) || Math.Abs(section.Offset) > 10000) throw new InvalidDataException("ENGINEERING_SECTION_SCHEMA"); }
        return JsonSerializer.Serialize(this, Json);
    }
    /// <summary>
    /// Nothing is validated again here, so the input is expected to be text produced by Freeze.
    /// </summary>
    internal static DesktopCadBrepEngineeringRequest Read(string frozen) => JsonSerializer.Deserialize<DesktopCadBrepEngineeringRequest>(frozen, Json) ?? throw new InvalidDataException("ENGINEERING_REQUEST_SCHEMA");
    /// <summary>
    /// Web defaults give camelCase names. A missing constructor parameter raises an error instead
    /// of taking a default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true };
}

public sealed record DesktopCadBrepEngineeringReport
(
    string SourceFingerprint,
    string RequestJson,
    string ReportJson)
{
    /// <summary>
    /// Each access parses ReportJson again.
    /// </summary>
    public string Status => ReadData().GetProperty("status").GetString()!;
    public double MinimumThickness => ReadData().GetProperty("minimumThickness").GetDouble();

    public System.Text.Json.JsonElement ReadData() => System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(ReportJson);
    /// <summary>
    /// Any failed check throws ENGINEERING_RESPONSE, and any non-finite number throws
    /// ENGINEERING_NONFINITE.
    /// </summary>
    internal static DesktopCadBrepEngineeringReport Read(System.Text.Json.JsonElement data, string sourceFingerprint, string frozen)
    {
        static void Require(bool condition) { if (!condition) throw new InvalidDataException("ENGINEERING_RESPONSE"); }
        static double Number(System.Text.Json.JsonElement value) { var n = value.GetDouble(); if (!double.IsFinite(n)) throw new InvalidDataException("ENGINEERING_NONFINITE"); return n; }
        var request = DesktopCadBrepEngineeringRequest.Read(frozen);
        // The requestFingerprint must equal the fingerprint of the frozen text, so a response for
        // any other request fails. The minimum thickness is compared for exact equality.
        Require(data.GetProperty("version").GetInt32() == 1 && data.GetProperty("coordinateSpace").GetString() == "source-mm"
            && data.GetProperty("requestFingerprint").GetString() == CadBrepDocumentState.Fingerprint(frozen)
            && data.GetProperty("scope").GetString() == "registered-opposite-face-set-only"
            && data.GetProperty("wholeManufacturing").GetString() == "Unknown"
            && Number(data.GetProperty("minimumThickness")) == request.MinimumThickness);
        var status = data.GetProperty("status").GetString();
        Require(status is "Pass" or "Fail" or "Unknown");
        var coverage = data.GetProperty("coverageComplete").GetBoolean();
        var pairs = data.GetProperty("pairs");
        var witnesses = data.GetProperty("witnesses");
        Require(pairs.GetArrayLength() <= 256 && witnesses.GetArrayLength() <= 336);
        // seen rejects duplicate pairs and counts coverage. outers collects outer faces that have
        // at least one witness. complete drops to false at the first Unknown pair.
        var seen = new HashSet<(int, int)>(); var outers = new HashSet<int>(); bool complete = true, fail = false;
        // Infinity stays in place when there are no pairs or no witnesses.
        double lower = double.PositiveInfinity, upper = double.PositiveInfinity;
        int cells = 0;
        foreach (var pair in pairs.EnumerateArray())
        {
            var outer = pair.GetProperty("outerIndex").GetInt32(); var inner = pair.GetProperty("innerIndex").GetInt32();
            Require(outer >= 0 && outer < request.OuterFaces.Count && inner >= 0 && inner < request.InnerFaces.Count && seen.Add((outer, inner)));
            var pairLower = Number(pair.GetProperty("lowerBound")); var pairStatus = pair.GetProperty("status").GetString();
            var pairCells = pair.GetProperty("cells").GetInt32(); var remaining = pair.GetProperty("remainingCells").GetInt32();
            Require(pairLower >= 0 && pairLower <= 100000 && pairCells is >= 0 and <= 512 && remaining is >= 0 and <= 513);
            // The running cell total across all pairs may not pass 8192.
            cells += pairCells; Require(cells <= 8192);
            Require(pairStatus is "Pass" or "Unknown");
            // A Pass pair needs a lower bound of at least the minimum thickness, zero remaining
            // cells, at least one cell and the full-domain method.
            if (pairStatus == "Pass") Require(pairLower >= request.MinimumThickness && remaining == 0 && pairCells > 0 && pair.GetProperty("method").GetString() == "native-surface-control-hull-full-domain");
            else complete = false;
            // Unknown pairs also lower the overall minimum.
            lower = Math.Min(lower, pairLower);
        }
        foreach (var witness in witnesses.EnumerateArray())
        {
            var outer = witness.GetProperty("outerIndex").GetInt32(); var inner = witness.GetProperty("innerIndex").GetInt32();
            Require(outer >= 0 && outer < request.OuterFaces.Count && inner >= 0 && inner < request.InnerFaces.Count);
            var u = Number(witness.GetProperty("u")); var v = Number(witness.GetProperty("v"));
            // Parameters must be strictly inside the unit square.
            Require(u > 0 && u < 1 && v > 0 && v < 1);
            var start = witness.GetProperty("start").EnumerateArray().Select(Number).ToArray();
            var end = witness.GetProperty("end").EnumerateArray().Select(Number).ToArray();
            Require(start.Length == 3 && end.Length == 3 && start.Concat(end).All(n => Math.Abs(n) <= 100000));
            var length = Number(witness.GetProperty("length")); var bound = Number(witness.GetProperty("upperBound"));
            // The stated length must match the start-to-end distance within max(1e-7,
            // length·1e-10). For a length of 20000 that is 2e-6. The upper bound may not be below
            // the length.
            Require(length is > 0 and <= 20000 && bound >= length && bound <= 20001
                && Math.Abs(Math.Sqrt(start.Zip(end, (a, b) => (a - b) * (a - b)).Sum()) - length) <= Math.Max(1e-7, length * 1e-10)
                && witness.GetProperty("consecutiveIntersections").GetBoolean() && witness.GetProperty("interiorMidpoint").GetBoolean());
            // A single witness whose bound is under the minimum thickness makes the result Fail.
            outers.Add(outer); fail |= bound < request.MinimumThickness; upper = Math.Min(upper, bound);
        }
        // Coverage needs every outer×inner pair, for example 6 pairs for 2 outer and 3 inner
        // faces. It also needs all pairs to be Pass and at least one witness for each outer face.
        var expectedCoverage = seen.Count == request.OuterFaces.Count * request.InnerFaces.Count && complete && outers.Count == request.OuterFaces.Count;
        // Fail takes precedence. Otherwise the status is Pass only with full coverage, else
        // Unknown.
        Require(coverage == expectedCoverage && status == (fail ? "Fail" : coverage ? "Pass" : "Unknown"));
        // When the optional lowerBound is present, it must equal the pair minimum, or 0 if there
        // were no pairs.
        if (data.TryGetProperty("lowerBound", out var reportedLower)) Require(Number(reportedLower) == (double.IsPositiveInfinity(lower) ? 0 : lower));
        // witnessUpperBound must be null when there were no witnesses.
        if (data.TryGetProperty("witnessUpperBound", out var reportedUpper)) Require(double.IsPositiveInfinity(upper) ? reportedUpper.ValueKind == System.Text.Json.JsonValueKind.Null : Number(reportedUpper) == upper);
        var missing = data.GetProperty("missingFaces");
        Require(missing.GetArrayLength() <= 32);
        // Reported missing faces force Unknown with empty pair and witness arrays.
        if (missing.GetArrayLength() > 0) Require(status == "Unknown" && pairs.GetArrayLength() == 0 && witnesses.GetArrayLength() == 0);
        var section = data.GetProperty("section");
        if (section.ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            // A section result is accepted only when the request asked for one, and the else
            // branch enforces the reverse.
            Require(request.Section is not null);
            var sectionStatus = section.GetProperty("status").GetString();
            var edges = section.GetProperty("edges"); Require(edges.GetArrayLength() <= 128 && sectionStatus is "Measured" or "Empty" or "Unknown");
            // Measured needs at least one edge, while Empty and Unknown need none.
            Require(sectionStatus == "Measured" ? edges.GetArrayLength() > 0 : edges.GetArrayLength() == 0);
            foreach (var edge in edges.EnumerateArray())
            {
                // The parsed measurement is discarded; the call only validates it.
                DesktopCadBrepEdgeMeasurement.Read(edge.GetProperty("measurement"));
                var line = edge.GetProperty("displayPolyline");
                // Each display polyline must hold exactly 65 three-component points.
                Require(line.GetArrayLength() == 65);
                foreach (var point in line.EnumerateArray()) Require(point.GetArrayLength() == 3 && point.EnumerateArray().Select(Number).All(n => Math.Abs(n) <= 100000));
            }
        }
        else Require(request.Section is null);
        // The report keeps the response's raw text and the frozen request exactly as received.
        return new(sourceFingerprint, frozen, data.GetRawText());
    }
}
