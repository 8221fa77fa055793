/*
 * Checks a B-rep continuity result against the exact source and selection it was requested for,
 * then rebuilds it as a typed report. Freeze parses and validates the source, confirms that the
 * selection still matches it, and turns each requested edge key into its pair of face references.
 * Read checks a JSON result's contract fields, sample totals and per-edge keys against the same
 * key list, recomputes each sample's measurement from its serialized surface jets, and accepts a
 * certificate only when the coverage, reason and version select one of the certificate readers.
 * Every certificate reader throws CONTINUITY_CERTIFICATE on any mismatch and returns a clone of
 * the element it checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorviNia.Core.Models;
using TorviNia.Geometry;

namespace Brinelor.Desktop.Cad;

/// <summary>Continuity report for the edges of an exact seam-role selection.</summary>
/// <param name="SourceFingerprint">Exact source fingerprint.</param>
/// <param name="SamplesUsed">Total samples across all edges.</param>
public sealed record DesktopCadBrepContinuityReport(
    string SourceFingerprint,
    int SamplesUsed,
    IReadOnlyList<DesktopCadBrepContinuityEdge> Edges)
{
    /// <summary>
    /// Returns one face-reference array per key, in the order of keys. Each inner array has exactly
    /// two entries because edges with any other face count are rejected.
    /// </summary>
    internal static DesktopCadBrepFaceReference[][] Freeze(
        string source,
        DesktopCadBrepSelection selection,
        IReadOnlyList<string> keys)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(source);
        // The cap counts the string's UTF-16 characters, not encoded bytes, and is applied before
        // deserialization so oversized text is never parsed.
        if (source.Length > 67_108_864)
            throw new InvalidDataException("BREP_SOURCE_LIMIT");
        // Uses the shared Json options, so unknown members or missing required constructor
        // parameters fail here. A JSON null literal deserializes to null and is reported as
        // BREP_SOURCE_EMPTY.
        var document = JsonSerializer.Deserialize<TorviNia.Core.Procedural.CadBrepProgram>(source, Json)
            ?? throw new InvalidDataException("BREP_SOURCE_EMPTY");
        // The document is validated before the identity comparison, so a malformed source fails on
        // validation rather than being reported as stale.
        document.Validate();
        // The selection is stale unless the fingerprint of this exact source text and all four
        // identity fields (project, item, revision, output) match.
        if (selection.SourceFingerprint !=
            TorviNia.Core.Procedural.CadBrepDocumentState.Fingerprint(source) ||
            selection.Project != document.Project || selection.Item != document.Item ||
            selection.Revision != document.Revision ||
            selection.Output != document.Output)
            throw new InvalidDataException("BREP_SELECTION_STALE");
        // Between 1 and 16 keys, compared ordinally, so "A" and "a" count as different keys and an
        // exact duplicate fails.
        if (keys.Count < 1 || keys.Count > 16 ||
            keys.Distinct(StringComparer.Ordinal).Count() != keys.Count)
            throw new InvalidDataException("CONTINUITY_SELECTION_LIMIT");
        return keys.Select(key =>
        {
            // SingleOrDefault throws InvalidOperationException, not InvalidDataException, if the
            // selection holds two edges with the same key.
            var edge = selection.Edges.SingleOrDefault(e => e.Key == key);
            // A missing, non-selectable or non-manifold edge means the selection must be bound
            // again, so this uses a different code from the limit errors.
            if (edge is null || !edge.Selectable || edge.Faces.Count != 2)
                throw new InvalidDataException("RequiresRebinding");
            return edge.Faces.ToArray();
        }).ToArray();
    }

    /// <summary>
    /// fingerprint is not compared with anything in value. It is copied into the report as given.
    /// keys is the expected edge set, and each result row must name one of them.
    /// </summary>
    internal static DesktopCadBrepContinuityReport Read(
        JsonElement value, string fingerprint, IReadOnlyList<string> keys)
    {
        // The version is read first because both the contract check and the certificate dispatch
        // depend on it. Any missing property in this method makes GetProperty throw
        // KeyNotFoundException rather than InvalidDataException.
        var version = value.GetProperty("version").GetInt32();
        // wholeEdgeProof is read only when the version is 1, and a version 1 result that claims it
        // is rejected. Versions outside 1 to 7 fail on the next clause.
        if (value.GetProperty("coordinateSpace").GetString() != "source-mm" ||
            value.GetProperty("method").GetString() != "native-D2-on-source-role-seam" ||
            (version == 1 &&
             value.GetProperty("wholeEdgeProof").GetBoolean()) ||
            version is not (>= 1 and <= 7) ||
            value.GetProperty("sampleLimit").GetInt32() != 4096)
            throw new InvalidDataException("CONTINUITY_CONTRACT");
        var declaredSamples = value.GetProperty("samplesUsed").GetInt32();
        var rows = value.GetProperty("edges");
        // Exactly one row per requested key. The declared total is checked against the 4096 cap
        // before any row is read.
        if (declaredSamples is < 0 or > 4096 || rows.GetArrayLength() != keys.Count ||
            keys.Count is < 1 or > 16)
            throw new InvalidDataException("CONTINUITY_SAMPLE_LIMIT");
        var edges = new List<DesktopCadBrepContinuityEdge>();
        // Combined with the row-count check and the membership test, this makes each requested key
        // appear exactly once when keys holds no duplicates.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var actualSamples = 0;
        foreach (var item in rows.EnumerateArray())
        {
            // A JSON null key or reason becomes empty, which then fails the membership or
            // reason-length test below.
            var key = item.GetProperty("key").GetString() ?? "";
            var reason = item.GetProperty("reason").GetString() ?? "";
            // The step and subdivision settings must echo the fixed request values of 1 mm and 8
            // exactly.
            if (!keys.Contains(key, StringComparer.Ordinal) || !seen.Add(key) ||
                reason.Length is < 1 or > 128 ||
                item.GetProperty("requestedMaximumStepMm").GetDouble() != 1 ||
                item.GetProperty("minimumSubdivisions").GetInt32() != 8)
                throw new InvalidDataException("CONTINUITY_IDENTITY");
            JsonElement? certificate = null;
            // Each reason is accepted only from its minimum version onward, and
            // VERIFIED_MULTI_SPAN_TRIM only at version 7. A Pass row whose reason is unknown or
            // too new for the version falls through to the last branch and throws. For example,
            // version 3 with EXACT_PLANAR_BOUNDARY_JETS fails. Any other row must have coverage
            // Unknown and a certificate that is absent or null.
            var coverage = item.GetProperty("coverage").GetString();
            if (coverage == "Pass" && version >= 2 &&
                reason == "EXACT_BOUNDARY_JET_IDENTITY")
                certificate = ReadCertificate(item.GetProperty("certificate"));
            else if (coverage == "Pass" && version >= 3 &&
                reason == "VERIFIED_BOUNDARY_INTERVAL")
                certificate = ReadIntervalCertificate(item.GetProperty("certificate"));
            else if (coverage == "Pass" && version >= 3 &&
                reason == "EXACT_CYLINDER_CARRIER")
                certificate = ReadCylinderCertificate(item.GetProperty("certificate"));
            else if (coverage == "Pass" && version >= 4 &&
                reason == "EXACT_PLANAR_BOUNDARY_JETS")
                certificate = ReadPlanarBoundaryCertificate(item.GetProperty("certificate"));
            else if (coverage == "Pass" && version >= 5 &&
                reason == "VERIFIED_ORIENTED_BOUNDARY")
                certificate = ReadOrientedCertificate(item.GetProperty("certificate"));
            else if (coverage == "Pass" && version >= 6 &&
                reason == "VERIFIED_RATIONAL_BOUNDARY")
                certificate = ReadRationalBoundaryCertificate(item.GetProperty("certificate"));
            else if (coverage == "Pass" && version == 7 &&
                reason == "VERIFIED_MULTI_SPAN_TRIM")
                certificate = ReadMultiSpanTrimCertificate(item.GetProperty("certificate"));
            else if (coverage != "Unknown" ||
                item.TryGetProperty("certificate", out var unknownCertificate) &&
                unknownCertificate.ValueKind != JsonValueKind.Null)
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
            // A null length is allowed and disables the upper arc-length check for this edge's
            // samples.
            double? length = item.GetProperty("length").ValueKind == JsonValueKind.Null
                ? null
                : item.GetProperty("length").GetDouble();
            if (length is { } g && (!double.IsFinite(g) || g <= 0))
                throw new InvalidDataException("CONTINUITY_LENGTH");
            var sampleArray = item.GetProperty("samples");
            // The running total is checked after each row, so a result that exceeds its declared
            // count stops before the rest is read. The checked addition throws OverflowException
            // instead of wrapping.
            actualSamples = checked(actualSamples + sampleArray.GetArrayLength());
            if (actualSamples > declaredSamples)
                throw new InvalidDataException("CONTINUITY_SAMPLE_LIMIT");
            var samples = new List<DesktopCadBrepContinuityPoint>();
            // Starting at -1 lets the first sample sit at arc length 0. After that, arc lengths
            // must strictly increase.
            var lastArc = -1d;
            foreach (var sample in sampleArray.EnumerateArray())
            {
                var parameter = sample.GetProperty("parameter").GetDouble();
                var arc = sample.GetProperty("arcLength").GetDouble();
                // The small tolerance admits rounding past the edge end. With a length of 10, an
                // arc of 10.00000005 is accepted and 10.0000002 is rejected.
                if (!double.IsFinite(parameter) || !double.IsFinite(arc) || arc < 0 ||
                    arc <= lastArc || length is { } total && arc > total + 1e-7)
                    throw new InvalidDataException("CONTINUITY_SAMPLE_POSITION");
                lastArc = arc;
                var firstJson = sample.GetProperty("first");
                var secondJson = sample.GetProperty("second");
                CadSurfaceJet? first = null;
                CadSurfaceJet? second = null;
                CadVector3? tangent = null;
                CadSurfaceContinuitySample measurement;
                // If either jet is null or the sample carries a reason, all three checks become
                // Unknown and the jets and tangent stay null. Jets present alongside a reason are
                // discarded.
                if (firstJson.ValueKind == JsonValueKind.Null ||
                    secondJson.ValueKind == JsonValueKind.Null ||
                    sample.GetProperty("reason").ValueKind != JsonValueKind.Null)
                    measurement = new(
                        CadSurfaceCheckState.Unknown,
                        CadSurfaceCheckState.Unknown,
                        CadSurfaceCheckState.Unknown,
                        null,
                        null,
                        null,
                        null,
                        null,
                        "CONTINUITY_DERIVATIVE_UNAVAILABLE");
                else
                {
                    // The measurement is computed here by Compare from the deserialized jets and
                    // tangent, not read from the row. The tangent is required whenever both jets
                    // are present.
                    first = JsonSerializer.Deserialize<CadSurfaceJet>(firstJson, Json);
                    second = JsonSerializer.Deserialize<CadSurfaceJet>(secondJson, Json);
                    tangent = JsonSerializer.Deserialize<CadVector3>(
                        sample.GetProperty("tangent"), Json);
                    measurement = CadSurfaceContinuity.Compare(
                        first,
                        second,
                        tangent.Value);
                }
                // The point keeps the raw jets and tangent along with the measurement so they
                // remain available from the report.
                samples.Add(new DesktopCadBrepContinuityPoint(parameter, arc, measurement)
                {
                    First = first,
                    Second = second,
                    Tangent = tangent
                });
            }
            // Without a certificate, the edge state comes only from the sampled measurements.
            var state = CadSurfaceContinuity.ClassifySampledEdge(
                samples.Select(static p => p.Measurement));
            // A certificate can raise the state to Pass only when there is at least one sample and
            // every sample's G2 check passed. A certificate with no samples, or with any failing
            // or unknown sample, leaves the sampled classification unchanged.
            if (certificate is not null && samples.Count > 0 &&
                samples.All(static p => p.Measurement.G2 == CadSurfaceCheckState.Pass))
                state = CadSurfaceCheckState.Pass;
            edges.Add(new DesktopCadBrepContinuityEdge(key, reason, length, state,
                samples.AsReadOnly())
            {
                Certificate = certificate
            });
        }
        // The counted samples must equal the declared total exactly, not just stay below it.
        if (actualSamples != declaredSamples)
            throw new InvalidDataException("CONTINUITY_SAMPLE_LIMIT");
        // From version 2 onward at least one edge must carry a certificate. A version 1 result
        // cannot carry one, because every certificate branch requires version 2 or later.
        if (version >= 2 != edges.Any(static e => e.Certificate is not null))
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        return new DesktopCadBrepContinuityReport(fingerprint, actualSamples, edges.AsReadOnly());
    }

    /// <summary>
    /// Validates the version 7 multi-span trim certificate. The raw text is capped at 4096
    /// characters, and each descriptive field must match its fixed text exactly.
    /// </summary>
    private static JsonElement ReadMultiSpanTrimCertificate(JsonElement value)
    {
        const string method = "multi-span-graph-trim-support-D2-v1";
        if (value.GetRawText().Length > 4096 ||
            value.GetProperty("method").GetString() != method ||
            value.GetProperty("continuity").GetString() != "G2" ||
            !value.GetProperty("includesMixedDerivative").GetBoolean() ||
            value.GetProperty("parameterMap").GetString() !=
            "identical native pcurve on both faces" ||
            value.GetProperty("coverage").GetString() != "entire actual common trim edge" ||
            value.GetProperty("endpointSides").GetString() != "one-sided included")
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        var operations = value.GetProperty("operations").GetInt32();
        if (operations is < 0 or > 250000)
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        var removed = value.GetProperty("removedInteriorControls").GetInt32();
        var retained = value.GetProperty("retainedBoundaryControls").GetInt32();
        // Each count is capped at 256, so the sum cannot overflow before it is compared.
        if (removed is < 0 or > 256 || retained is < 0 or > 256 || removed + retained > 256)
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        // The nested refinement proof must state its method, include the mixed derivative, have a
        // regular projection and cover the whole multi-span domain.
        var proof = value.GetProperty("refinementProof");
        if (proof.GetProperty("method").GetString() !=
                "exact-rational-knot-insertion-and-outward-graph-D2-bound" ||
            !proof.GetProperty("includesMixedDerivative").GetBoolean() ||
            !proof.GetProperty("regularProjection").GetBoolean() ||
            proof.GetProperty("parameterCoverage").GetString() !=
                "entire multi-span domain including one-sided knot limits")
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        // Each outer bound must be finite, non-negative and within its limit, and it must equal
        // the proof's matching field exactly. For the normal angle, the proof field carries a
        // Degrees suffix. A position bound of 0.03 in both places passes, while 0.06 exceeds the
        // 0.05 limit.
        foreach (var (bound, source, limit) in new[]
        {
            ("positionUpperBound", "positionUpperBound", 0.05),
            ("normalAngleUpperBound", "normalAngleUpperBoundDegrees", 1d),
            ("curvatureUpperBound", "curvatureUpperBound", 0.002)
        })
        {
            var outer = value.GetProperty(bound).GetDouble();
            if (!double.IsFinite(outer) || outer < 0 || outer > limit ||
                proof.GetProperty(source).GetDouble() != outer)
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        }
        // Both errors must be finite and non-negative. Only gradientError has an upper limit
        // (0.5), and hessianError has none.
        foreach (var bound in new[] { "gradientError", "hessianError" })
        {
            var error = proof.GetProperty(bound).GetDouble();
            if (!double.IsFinite(error) || error < 0 ||
                bound == "gradientError" && error > 0.5)
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        }
        // Clone gives an element that stays valid after the document owning value is disposed.
        return value.Clone();
    }

    /// <summary>
    /// Validates the version 6 rational certificate. It expects exactly two reductions, each with a
    /// positive finite weight scale, a boundary of 0 or 1, pole counts in range, three constant
    /// bands and denominator jet residuals of exactly three zeros.
    /// </summary>
    private static JsonElement ReadRationalBoundaryCertificate(JsonElement value)
    {
        if (value.GetRawText().Length > 35_840 ||
            value.GetProperty("method").GetString() is not "rational-constant-boundary-jets-v1" ||
            value.GetProperty("continuity").GetString() != "G2" ||
            value.GetProperty("arithmetic").GetString() != "exact-binary-rational")
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        var reductions = value.GetProperty("reductions");
        if (reductions.GetArrayLength() != 2)
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        foreach (var reduction in reductions.EnumerateArray())
        {
            var scale = reduction.GetProperty("weightScale").GetDouble();
            if (!double.IsFinite(scale) || scale <= 0 ||
                reduction.GetProperty("boundary").GetInt32() is not (0 or 1) ||
                reduction.GetProperty("uPoles").GetInt32() is < 3 or > 16 ||
                reduction.GetProperty("vPoles").GetInt32() is < 2 or > 16 ||
                reduction.GetProperty("constantBands").GetInt32() != 3 ||
                !reduction.GetProperty("denominatorJetResiduals").EnumerateArray()
                    .Select(v => v.GetDouble()).SequenceEqual(new double[3]))
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        }
        // The normalized certificate's boundaries must list the reductions' boundaries in the same
        // order.
        var normalized = value.GetProperty("normalizedCertificate");
        if (!normalized.GetProperty("pcurveBoundaries").EnumerateArray()
                .Select(v => v.GetInt32())
                .SequenceEqual(reductions.EnumerateArray()
                    .Select(v => v.GetProperty("boundary").GetInt32())))
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        // The nested certificate is checked only for its exceptions, and the readers' return
        // values are discarded. The oriented reader can itself nest one more level. Cylinder and
        // multi-span certificates are not accepted here.
        switch (normalized.GetProperty("method").GetString())
        {
            case "bezier-oriented-boundary-v1":
                ReadOrientedCertificate(normalized);
                break;
            case "bezier-exact-boundary-jet-v1":
                ReadCertificate(normalized);
                break;
            case "bezier-planar-boundary-jets-v1":
                ReadPlanarBoundaryCertificate(normalized);
                break;
            case "bezier-boundary-interval-v1":
                ReadIntervalCertificate(normalized);
                break;
            default:
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        }
        return value.Clone();
    }

    /// <summary>
    /// Validates the version 5 oriented certificate. Both faces must use the same boundary index,
    /// and only one of them may have its u direction reversed.
    /// </summary>
    private static JsonElement ReadOrientedCertificate(JsonElement value)
    {
        if (value.GetRawText().Length > 33_792 ||
            value.GetProperty("method").GetString() != "bezier-oriented-boundary-v1" ||
            value.GetProperty("continuity").GetString() != "G2" ||
            value.GetProperty("parameterMap").GetString() != "u-prime=1-u")
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        var boundaries = value.GetProperty("pcurveBoundaries").EnumerateArray()
            .Select(v => v.GetInt32()).ToArray();
        var reversed = value.GetProperty("uReversed").EnumerateArray()
            .Select(v => v.GetBoolean()).ToArray();
        // Only two pairings are valid: boundaries [1,1] with reversal [false,true], or [0,0] with
        // [true,false].
        if (!(boundaries is [1, 1] && reversed is [false, true]) &&
            !(boundaries is [0, 0] && reversed is [true, false]))
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        // After normalization the boundaries must be [1,0], which all three nested readers accept
        // in their boundary check.
        var normalized = value.GetProperty("normalizedCertificate");
        if (!normalized.GetProperty("pcurveBoundaries").EnumerateArray()
                .Select(v => v.GetInt32()).SequenceEqual([1, 0]))
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        switch (normalized.GetProperty("method").GetString())
        {
            case "bezier-exact-boundary-jet-v1":
                ReadCertificate(normalized);
                break;
            case "bezier-planar-boundary-jets-v1":
                ReadPlanarBoundaryCertificate(normalized);
                break;
            case "bezier-boundary-interval-v1":
                ReadIntervalCertificate(normalized);
                break;
            default:
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        }
        return value.Clone();
    }

    /// <summary>
    /// Validates the version 4 planar certificate. Every residual and bound named below must be
    /// exactly zero, not merely small.
    /// </summary>
    private static JsonElement ReadPlanarBoundaryCertificate(JsonElement value)
    {
        const string method = "bezier-planar-boundary-jets-v1";
        if (value.GetRawText().Length > 2048 ||
            value.GetProperty("method").GetString() != method ||
            value.GetProperty("continuity").GetString() != "G2" ||
            value.GetProperty("arithmetic").GetString() != "exact-binary-rational" ||
            value.GetProperty("uPoles").GetInt32() is < 3 or > 16 ||
            value.GetProperty("vPoles").GetInt32() is < 2 or > 16 ||
            value.GetProperty("endpointSides").GetString() != "one-sided included")
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        foreach (var bound in new[]
        {
            "positionCoefficientResidual",
            "tangentPlaneResidual",
            "secondFundamentalResidual",
            "curvatureUpperBound",
            "normalAngleUpperBound"
        })
            if (value.GetProperty(bound).GetDouble() != 0)
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        var jacobian = value.GetProperty("jacobianSquaredLowerBound").GetDouble();
        var interval = value.GetProperty("parameterInterval").EnumerateArray()
            .Select(v => v.GetDouble()).ToArray();
        var boundaries = value.GetProperty("pcurveBoundaries").EnumerateArray()
            .Select(v => v.GetInt32()).ToArray();
        // The Jacobian lower bound must exceed 1e-24. The interval must be exactly [0,1], and the
        // boundaries must be one of the two opposite pairs.
        if (!double.IsFinite(jacobian) || jacobian <= 1e-24 ||
            !interval.SequenceEqual([0, 1]) ||
            !(boundaries is [0, 1] || boundaries is [1, 0]))
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        return value.Clone();
    }

    /// <summary>
    /// Validates the version 2 exact-jet certificate. It requires a constant Jacobian norm above
    /// 1e-12, three zero coefficient residuals, the full [0,1] interval and opposite boundaries.
    /// </summary>
    private static JsonElement ReadCertificate(JsonElement value)
    {
        const string method = "bezier-exact-boundary-jet-v1";
        if (value.GetRawText().Length > 2048 ||
            value.GetProperty("method").GetString() != method ||
            value.GetProperty("continuity").GetString() != "G2" ||
            value.GetProperty("arithmetic").GetString() != "exact-binary-rational" ||
            value.GetProperty("uPoles").GetInt32() is < 3 or > 16 ||
            value.GetProperty("vPoles").GetInt32() is < 2 or > 16 ||
            value.GetProperty("endpointSides").GetString() != "one-sided included")
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        var norm = value.GetProperty("constantJacobianNorm").GetDouble();
        var residuals = value.GetProperty("coefficientResiduals").EnumerateArray()
            .Select(v => v.GetDouble()).ToArray();
        var interval = value.GetProperty("parameterInterval").EnumerateArray()
            .Select(v => v.GetDouble()).ToArray();
        var boundaries = value.GetProperty("pcurveBoundaries").EnumerateArray()
            .Select(v => v.GetInt32()).ToArray();
        if (!double.IsFinite(norm) || norm <= 1e-12 ||
            !residuals.SequenceEqual([0, 0, 0]) ||
            !interval.SequenceEqual([0, 1]) ||
            !(boundaries is [0, 1] || boundaries is [1, 0]))
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        return value.Clone();
    }

    /// <summary>
    /// Validates the version 3 interval certificate. The declared curvature limit must be exactly
    /// 0.002, and the overall bound may not exceed it.
    /// </summary>
    private static JsonElement ReadIntervalCertificate(JsonElement value)
    {
        const string method = "bezier-boundary-interval-v1";
        if (value.GetRawText().Length > 32_768 ||
            value.GetProperty("method").GetString() != method ||
            value.GetProperty("continuity").GetString() != "G2" ||
            value.GetProperty("arithmetic").GetString() != "exact-binary-rational-bernstein" ||
            value.GetProperty("uPoles").GetInt32() is < 3 or > 16 ||
            value.GetProperty("vPoles").GetInt32() is < 2 or > 16 ||
            value.GetProperty("endpointSides").GetString() != "one-sided included" ||
            value.GetProperty("bound").GetString() !=
                "norm(deltaSuu)*trace(JtJ)/lower(norm(Su cross Sv)^2)" ||
            value.GetProperty("curvatureLimit").GetDouble() != 0.002)
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        var bound = value.GetProperty("curvatureUpperBound").GetDouble();
        var cellLimit = value.GetProperty("cellLimit").GetInt32();
        var cellsUsed = value.GetProperty("cellsUsed").GetInt32();
        var residuals = value.GetProperty("coefficientResiduals").EnumerateArray()
            .Select(v => v.GetDouble()).ToArray();
        var interval = value.GetProperty("parameterInterval").EnumerateArray()
            .Select(v => v.GetDouble()).ToArray();
        var boundaries = value.GetProperty("pcurveBoundaries").EnumerateArray()
            .Select(v => v.GetInt32()).ToArray();
        var intervals = value.GetProperty("intervals");
        // The cell counts tie to the interval count. With 4 intervals, cellsUsed must be 7 and
        // cellLimit at least 4. The coefficient residuals must be exactly two zeros.
        if (!double.IsFinite(bound) || bound < 0 ||
            bound > 0.002 ||
            cellLimit is < 1 or > 128 || cellsUsed is < 1 || cellsUsed > 2 * cellLimit - 1 ||
            intervals.GetArrayLength() < 1 || intervals.GetArrayLength() > cellLimit ||
            cellsUsed != 2 * intervals.GetArrayLength() - 1 ||
            !residuals.SequenceEqual([0, 0]) ||
            !interval.SequenceEqual([0, 1]) ||
            !(boundaries is [0, 1] || boundaries is [1, 0]))
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        // The intervals must tile [0,1] with no gaps or overlaps, and the overall bound must equal
        // the largest per-interval value. For example, [[0,0.5,0.001],[0.5,1,0.0015]] passes with
        // a bound of 0.0015 but fails with 0.002.
        var previous = 0d;
        var nominalBound = 0d;
        foreach (var row in intervals.EnumerateArray())
        {
            // Each row is a [start, end, certified] triple.
            if (row.GetArrayLength() != 3)
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
            var start = row[0].GetDouble();
            var end = row[1].GetDouble();
            var certified = row[2].GetDouble();
            if (start != previous || !double.IsFinite(end) || end <= start || end > 1 ||
                !double.IsFinite(certified) || certified < 0 || certified > bound)
                throw new InvalidDataException("CONTINUITY_CERTIFICATE");
            previous = end;
            nominalBound = Math.Max(nominalBound, certified);
        }
        if (previous != 1 || nominalBound != bound)
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        return value.Clone();
    }

    /// <summary>
    /// Validates the version 3 cylinder certificate. The radius must be above 1e-8, the three
    /// bounds must be exactly zero, and both axis residual vectors must be exactly three zeros.
    /// </summary>
    private static JsonElement ReadCylinderCertificate(JsonElement value)
    {
        const string method = "cylinder-identical-carrier-v1";
        if (value.GetRawText().Length > 2048 ||
            value.GetProperty("method").GetString() != method ||
            value.GetProperty("continuity").GetString() != "G2" ||
            value.GetProperty("arithmetic").GetString() != "exact-binary-rational" ||
            value.GetProperty("coverage").GetString() != "entire-native-common-edge" ||
            value.GetProperty("endpointSides").GetString() != "one-sided included")
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        var radius = value.GetProperty("radius").GetDouble();
        if (!double.IsFinite(radius) || radius <= 1e-8 ||
            value.GetProperty("positionUpperBound").GetDouble() != 0 ||
            value.GetProperty("normalAngleUpperBound").GetDouble() != 0 ||
            value.GetProperty("curvatureUpperBound").GetDouble() != 0 ||
            !value.GetProperty("axisCrossResidual").EnumerateArray().Select(v => v.GetDouble())
                .SequenceEqual(new double[3]) ||
            !value.GetProperty("axisOffsetCrossResidual").EnumerateArray().Select(v => v.GetDouble())
                .SequenceEqual(new double[3]))
            throw new InvalidDataException("CONTINUITY_CERTIFICATE");
        return value.Clone();
    }

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names. Unmapped members fail, and
    /// required constructor parameters are enforced. These options are shared by Freeze's source
    /// parsing and Read's jet and tangent deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };
}
