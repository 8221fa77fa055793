/*
 * Builds a desk nameplate as one or two printable meshes from a parameter dictionary. Generate
 * checks the parameters, encodes a QR snapshot per content face, gathers the required text
 * outlines and pattern regions, and lays out every face. It then builds geometry by structure: S01
 * is a tilted panel fused to a base with ribs, S02 is a separate panel with a tongue plus a
 * slotted base, and any other structure is an extruded triangular tube. Each member must pass
 * mesh-closure checks before it is measured in its print pose, tagged for accent colouring and
 * packed into a part-set instance. Layout failures are rethrown as DeskPlateGenerationException,
 * often carrying a "set:" correction found by trial layouts. The boolean kernel passed to the
 * constructor is the only instance state, and it does every union and subtraction.
 */
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using System.Numerics;

namespace TorviNia.Geometry.Templates.DeskPlate;

public sealed class DeskPlateGenerator(DeskPlateBooleanKernel kernel)
{
    private DeskPlateBooleanKernel _kernel = kernel;

    /// <summary>
    /// Repeats the two cavity tests that Triangle applies, for an arbitrary angle, so the angle
    /// search can probe candidates without building geometry. The first test is inner apex height
    /// minus base thickness ≥ 2; the second is inner half-base ≥ 1. Example for the first: l 60,
    /// angle giving s 0.866 and c 0.5, t 3, tb 2 gives 51.96 − 6 − 2 = 43.96.
    /// </summary>
    private static bool TriangleCavity(double l, double t, double tb, double angle)
    {
        var a = DeskPlateGeometryRules.Radians(angle); double s = Math.Sin(a), c = Math.Cos(a);
        double d = DeskPlateGeometryRules.TriangleDepth(l, angle);
        return l * s - t / c - tb >= 2 && d / 2 - t * s - (tb + t * c) * c / s >= 1;
    }

    /// <summary>
    /// Lays out every content face and collects failures instead of stopping at the first, so a
    /// problem on the back face is still seen. On failure it tries, in order, a height search, a
    /// pattern-size search and a merge of per-face corrections. If none of these applies it throws
    /// the combined failures.
    /// </summary>
    private static IReadOnlyDictionary<string, DeskPlateFaceArt> LayoutFaces(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        Vector2[][] outline,
        IReadOnlyDictionary<string, TemplateTextOutline> texts,
        IReadOnlyDictionary<string, TemplateVectorRegion> patterns,
        IReadOnlyDictionary<string, TemplateQrCodeSnapshot> qr,
        CancellationToken token)
    {
        var arts = new Dictionary<string, DeskPlateFaceArt>(StringComparer.Ordinal);
        var failures = new List<DeskPlateGenerationException>();
        foreach (var face in DeskPlateParameterResolver.ContentFaces(values))
        {
            try
            {
                // A face without a QR snapshot gets null from GetValueOrDefault.
                arts[face] = DeskPlateFaceLayout.Layout(values, face, outline, texts, patterns,
                    qr.GetValueOrDefault(face), token);
            }
            catch (DeskPlateGenerationException error)
            {
                failures.Add(error);
            }
        }

        if (failures.Count == 0)
        {
            return arts;
        }

        var first = failures[0];
        // Only QR quiet-zone or QR-text failures where no face already proposed a correction
        // trigger the height search. The field and code of the rethrown error come from the first
        // face in ContentFaces order.
        if (first.Code is "C-QR-QUIET" or "C-QR-TEXT" && failures.All(f => f.Correction is null))
        {
            // A mutable copy, so trial heights never touch the caller's parameters.
            var trial = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            double height = N(values, "height");
            // The outline is rebuilt from the trial values because it depends on height. Every
            // face is laid out again, and any DeskPlateGenerationException counts as infeasible.
            // Other exception types still propagate.
            bool Feasible(double height)
            {
                trial["height"] = new TemplateNumberValue(height);
                try
                {
                    var outline = FaceOutlineFor(trial);
                    foreach (var face in DeskPlateParameterResolver.ContentFaces(trial))
                    {
                        DeskPlateFaceLayout.Layout(trial, face, outline, texts, patterns,
                            qr.GetValueOrDefault(face), token);
                    }
                    return true;
                }
                catch (DeskPlateGenerationException)
                {
                    return false;
                }
            }

            double? safe = null;
            // The coarse search starts at the next even number strictly above the current height
            // and steps by 2 up to 100. Example: height 37 gives ceil(18.5)·2 + 2 = 40, and height
            // 38 also gives 40. If nothing fits, this branch falls through to the later checks.
            for (double candidate = Math.Ceiling(height / 2) * 2 + 2; candidate <= 100; candidate += 2d)
            {
                if (Feasible(candidate))
                {
                    safe = candidate;
                    break;
                }
            }
            if (safe is double safeHeight)
            {
                double exact = safeHeight;
                // Refines downward in 0.5 mm steps, at most three steps and never down to the
                // original height, keeping the last feasible value. Example: a coarse result of 40
                // with height 37 tries 39.5, 39 and 38.5; if 39 fails, exact is 39.5.
                for (double candidate = safeHeight - 0.5; candidate > height && candidate > safeHeight - 2; candidate -= 0.5)
                {
                    if (!Feasible(candidate))
                    {
                        break;
                    }
                    exact = candidate;
                }
                // The correction is formatted with the invariant culture so the decimal separator
                // is always '.', whatever the machine locale.
                throw new DeskPlateGenerationException(first.Field, first.Code,
                    first.Message + $" 可将牌面高增大到 {exact:0.#} mm。",
                    "set:height=" + exact.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // A failure to fit auto-sized text on exactly one face, with no correction attached, may
        // be cured by a smaller pattern on that face.
        if (first.Code is "C-TXT-AUTO-MIN" or "C-TXT-AUTO-SUB-MIN" && first.Correction is null && failures.Count == 1)
        {
            // With one failure, the failed face is the single content face that has no layout in
            // arts.
            string face = DeskPlateParameterResolver.ContentFaces(values).First(f => !arts.ContainsKey(f));
            // Shrinking the pattern is only proposed when the failed face actually shows a
            // pattern.
            if (DeskPlateParameterResolver.ClassicFace(values, face).Pattern != "none")
            {
                var trial = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                double currentSize = N(values, "patternSize");
                // Rounds the current size down to a 0.5 step, then starts one step smaller.
                // Example: 12.3 gives floor(24.6)/2 − 0.5 = 11.5, and 12.0 also gives 11.5. The
                // search stops at 3.
                double start = Math.Floor(currentSize * 2) / 2 - 0.5;
                double? safe = null;
                for (double candidate = start; candidate >= 3; candidate -= 0.5)
                {
                    trial["patternSize"] = new TemplateNumberValue(candidate);
                    try
                    {
                        // Only the failed face is relaid, with the original outline, since pattern
                        // size does not change the silhouette.
                        DeskPlateFaceLayout.Layout(trial, face, outline, texts, patterns,
                            qr.GetValueOrDefault(face), token);
                        safe = candidate;
                        break;
                    }
                    catch (DeskPlateGenerationException) { }
                }
                if (safe is double size)
                {
                    throw new DeskPlateGenerationException(first.Field, first.Code,
                        first.Message + $" 可将图案缩小到 {size:0.#} mm。",
                        "set:patternSize=" + size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        // Applies when several faces fail with the same code and each proposes its own "set:"
        // correction. Those corrections are merged so one action fixes both faces.
        if (failures.Count > 1 && failures.All(f => f.Code == first.Code && f.Correction?.StartsWith("set:", StringComparison.Ordinal) == true))
        {
            int distinctCorrections = failures.Select(f => f.Correction).Distinct().Count();
            if (distinctCorrections > 1)
            {
                // Drops the "set:" prefix, splits each correction on ';' and each assignment at
                // its first '=', then groups by parameter id. A group whose values all parse as
                // numbers keeps the minimum; otherwise it keeps the first value. Example:
                // "set:tongueWidth=30;x=4" and "set:tongueWidth=26" merge to "tongueWidth=26;x=4".
                IEnumerable<string> reconciled = failures
                    .SelectMany(f => f.Correction![4..].Split(';', StringSplitOptions.RemoveEmptyEntries))
                    .Select(a => (Id: a[..a.IndexOf('=')], Value: a[(a.IndexOf('=') + 1)..]))
                    .GroupBy(a => a.Id, StringComparer.Ordinal)
                    .Select(g => g.Key + "=" + (g.All(a => double.TryParse(a.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                        ? g.Min(a => double.Parse(a.Value, System.Globalization.CultureInfo.InvariantCulture))
                            .ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : g.First().Value));
                throw new DeskPlateGenerationException(first.Field, first.Code,
                    first.Message + "（背面同样需要调整，修正将两面一起处理。）",
                    "set:" + string.Join(";", reconciled));
            }
        }

        // Reached when no repair search produced a correction.
        throw DeskPlateGenerationException.Combine(failures);
    }

    /// <summary>
    /// Gives the face silhouette in face-local 2D coordinates. S03 ignores the shape, corner and
    /// chamfer parameters and uses a soft rectangle shrunk by 0.4 mm per side with a 1.5 mm corner.
    /// Example: width 100 becomes 99.2. The shrunk shape is then passed through Transform with the
    /// inset.
    /// </summary>
    public static Vector2[][] FaceOutlineFor(
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        double width = N(values, "width"), height = N(values, "height");
        if (E(values, "structure") == "S03")
        {
            const double inset = 0.4;
            return NameplatePlanarGeometry.Transform(
                DeskPlateGeometryKit.FaceOutline("rect-soft",
                    width - 2 * inset, height - 2 * inset, 1.5, 0),
                1, 0, 0, inset);
        }
        return DeskPlateGeometryKit.FaceOutline(
            E(values, "shape"), width, height, N(values, "corner"), N(values, "chamfer"));
    }

    /// <summary>
    /// The flat shoulder left on the narrower side of a centered tongue.
    /// </summary>
    public static double ShoulderFlat(Vector2[][] outline, double tongueWidth)
    {
        // left is negative for a centred outline. The tongue edge on each side sits at
        // ∓tongueWidth/2.
        var (left, right) = DeskPlateGeometryKit.Span(outline, 0.01);
        // Example: span −50…50 with a tongue of 80 gives min(−40 + 50, 50 − 40) = 10.
        return Math.Min(-tongueWidth / 2 - left, right - tongueWidth / 2);
    }

    /// <summary>
    /// The largest tongue the panel can afford: the tongue sits centered on
    /// the width axis, so its half-width plus the 2 mm minimum footing must
    /// fit inside the narrower side of the silhouette.
    /// Null when even a 20 mm tongue leaves less than 2 mm of footing.
    /// </summary>
    public static double? MaximumTongueWidth(Vector2[][] outline)
    {
        var (left, right) = DeskPlateGeometryKit.Span(outline, 0.01);
        // Takes the narrower half-span, subtracts the 2 mm footing, doubles it to a full width and
        // rounds down to 0.5 mm. Example: span −48.3…48.3 gives 46.3·2 = 92.6, and floor(185.2)/2
        // = 92.5.
        double limit = Math.Floor(2.0 * (Math.Min(-left, right) - 2.0) * 2.0) / 2.0;
        return limit >= 20 ? limit : null;
    }

    /// <summary>The printed member roles of a structure.</summary>
    public static IReadOnlyList<string> RolesFor(string structure) =>
        structure == "S02" ? ["panel", "base"] : ["body"];

    /// <summary>
    /// Returns an empty map unless the use parameter is "qr". For each face it reuses, in order: a
    /// previous snapshot with the same payload, content type and error-correction level from the
    /// "qrcoder" encoder at policy version 1; then a snapshot already made in this call for another
    /// face with the same payload and type; otherwise it encodes anew.
    /// </summary>
    public static IReadOnlyDictionary<string, TemplateQrCodeSnapshot> EncodeFaces(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, TemplateQrCodeSnapshot>? previous,
        CancellationToken token)
    {
        var result = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        if (((TemplateEnumValue)values["use"]).Value != "qr")
        {
            return result;
        }
        string ecl = ((TemplateEnumValue)values["qrErrorCorrection"]).Value;
        foreach (var face in DeskPlateParameterResolver.ContentFaces(values))
        {
            var content = DeskPlateParameterResolver.QrFace(values, face);
            string payload = DeskPlateParameterResolver.Payload(content);
            var previousCode = previous?.Values.FirstOrDefault(x =>
                x.Payload == payload && x.ContentType == content.Type &&
                x.ErrorCorrection == ecl && x.EncoderId == "qrcoder" && x.PolicyVersion == 1);
            // The fallback lookup ignores the error-correction level, because every snapshot made
            // in this call uses the same ecl.
            previousCode ??= result.Values.FirstOrDefault(x => x.Payload == payload && x.ContentType == content.Type);
            try
            {
                result[face] = previousCode ?? DeskPlateQrEncoder.Encode(payload, content.Type, ecl, token);
            }
            catch (DeskPlateQrCapacityException error)
            {
                // A capacity overflow is reported on the face's SSID field for Wi-Fi content and
                // on its text field otherwise. The correction proposes error-correction level L.
                // The back-face label is prefixed only when the back uses its own qrBack fields.
                throw new DeskPlateGenerationException(content.PayloadPrefix + (content.Type == "wifi" ? "Ssid" : "Text"),
                    "C-QR-CAPACITY", (face == "back" && content.PayloadPrefix == "qrBack" ? "背面 · " : "") + error.Message,
                    "set:qrErrorCorrection=L");
            }
        }
        return result;
    }

    public CadPartSetTemplateInstance Generate(
        DeskPlateGenerationRequest request, CancellationToken token = default)
    {
        // Generate runs validation, QR encoding, input gathering, layout, per-structure meshing
        // and member checks in that order. Each later step relies on the earlier ones, and the
        // token is checked between the heavy stages.
        ArgumentNullException.ThrowIfNull(request);
        var values = request.Parameters;
        // Parameters are resolved for the front face, and only the first issue is reported,
        // together with its correction if the resolver offers one.
        var resolved = DeskPlateParameterResolver.Resolve(values, "front");
        if (!resolved.IsValid)
        {
            var first = resolved.Issues[0];
            throw new DeskPlateGenerationException(first.ParameterId, first.Code, first.Message,
                resolved.CorrectionActions.GetValueOrDefault(first.ParameterId));
        }
        token.ThrowIfCancellationRequested();
        string structure = E(values, "structure");
        var qr = EncodeFaces(values, request.PreviousQr, token);
        // Every required text slot must have an outline in the request, or a missing-font error is
        // raised on the subtitle or main font field.
        var texts = DeskPlateParameterResolver.RequiredTextSlots(values).ToDictionary(
            slot => slot,
            slot => request.Texts.TryGetValue(slot, out var outline)
                ? outline
                : throw new DeskPlateGenerationException(CadPartSetTemplateInstance.IsSubtitle(slot) ? "fontSub" : "fontMain", "W-FONT-MISSING", "缺少文字轮廓，请选择本机可用字体。", null),
            StringComparer.Ordinal);
        // A supplied pattern is accepted only when its asset id matches the selected pattern. The
        // QR icon error is reported on the qrIconPattern field.
        var patterns = DeskPlateParameterResolver.RequiredPatterns(values).ToDictionary(
            p => p.Field, p => request.Patterns.TryGetValue(p.Field, out var region) && region.AssetId == p.Pattern ? region : throw new DeskPlateGenerationException(p.Field == "qrIcon" ? "qrIconPattern" : p.Field, "W-PATTERN-MISSING", "图案素材缺失，请重新选择图案。", null), StringComparer.Ordinal);
        var features = new Dictionary<string, double>(StringComparer.Ordinal);
        var notes = new List<string>();
        double width = N(values, "width"), height = N(values, "height"), thickness = N(values, "thickness");
        double radians = DeskPlateGeometryRules.Radians(N(values, "angle")), sin = Math.Sin(radians), cos = Math.Cos(radians);
        var outline = FaceOutlineFor(values);
        var arts = LayoutFaces(values, outline, texts, patterns, qr, token);
        foreach (var art in arts.Values)
        {
            // Measures from all faces share one map; a later face overwrites an id already written
            // by an earlier one.
            foreach (var (id, value) in art.Measures) features[id] = value;
        }
        token.ThrowIfCancellationRequested();
        var roleBodies = new List<(string Role, CadMeshData Body, CadRigidPose Print, string PrintPose)>();
        switch (structure)
        {
            case "S01":
                roleBodies.Add(("body", TiltBody(values, outline, arts["front"], features, notes, token), CadRigidPose.Identity, "use-pose"));
                break;
            case "S02":
                // S02 uses only the front layout for the panel. The panel's print pose is the
                // inverse of its placement frame, which brings it back into its own local frame
                // for printing.
                var (panel, panelFrame, baseBody) = Insert(values, outline, arts["front"], features, notes, token);
                roleBodies.Add(("panel", panel, panelFrame.Inverse(), "flat-panel"));
                roleBodies.Add(("base", baseBody, CadRigidPose.Identity, "base-down"));
                break;
            default:
                roleBodies.Add(("body", Triangle(values, arts, features, token), CadRigidPose.Identity, "use-pose"));
                break;
        }
        var parts = new List<CadPartSetTemplateOutput>();
        var envelopeMin = new CadVector3(double.MaxValue, double.MaxValue, double.MaxValue);
        var envelopeMax = new CadVector3(double.MinValue, double.MinValue, double.MinValue);
        foreach (var (role, body, print, printPose) in roleBodies)
        {
            token.ThrowIfCancellationRequested();
            // Each member must validate, be watertight, form exactly one connected component and
            // have positive signed volume. Otherwise the whole generation fails.
            var topology = StlMeshAdvancedRepair.AnalyzeReadOnly(body, cancellationToken: token);
            bool validated = true;
            try
            {
                StlMeshValidator.Validate(body);
            }
            catch (InvalidDataException)
            {
                validated = false;
            }
            if (!validated || !topology.IsWatertight || topology.ConnectedComponentCount != 1 || topology.SignedVolume <= 0)
            {
                // A failing S02 base is reported on slotBaseHeight; every other member is reported
                // on structure.
                throw new DeskPlateGenerationException(structure == "S02" && role == "base" ? "slotBaseHeight" : "structure", "B-MEMBER-FAIL", RoleName(role) + "的融合结果未通过网格闭合检查，本次未更新，整套保持上次有效结果。可调整边框、尺寸或文字后重试。", null);
            }
            // The envelope is accumulated in assembled coordinates, while the per-role x, y and z
            // extents below are measured after applying the print pose.
            var (min, max) = DeskPlateGeometryKit.Bounds(body);
            envelopeMin = new CadVector3(Math.Min(envelopeMin.X, min.X), Math.Min(envelopeMin.Y, min.Y), Math.Min(envelopeMin.Z, min.Z));
            envelopeMax = new CadVector3(Math.Max(envelopeMax.X, max.X), Math.Max(envelopeMax.Y, max.Y), Math.Max(envelopeMax.Z, max.Z));
            var print2 = DeskPlateGeometryKit.Transform(body, print);
            var (printMin, printMax) = DeskPlateGeometryKit.Bounds(print2);
            features[role + ".x"] = printMax.X - printMin.X;
            features[role + ".y"] = printMax.Y - printMin.Y;
            features[role + ".z"] = printMax.Z - printMin.Z;
            // Face frames belonging to this role are composed with the print pose so the overhang
            // check sees the printed orientation of each decorated face.
            var printedFrames = arts.Keys.Select(face => FaceFrame(values, face)).Where(f => f.Role == role)
                .Select(f => (print.Compose(f.Frame), width, height)).ToArray();
            var (overhang, overhangArea) = DeskPlateGeometryKit.Overhang(print2, printedFrames);
            features[role + ".overhang"] = overhang;
            features[role + ".overhangArea"] = overhangArea;
            features[role + ".volume"] = topology.SignedVolume;
            // Without an explicit member name, a single body takes the suite name, and other roles
            // get the suite name followed by their localised role name.
            string memberName = request.MemberNames.TryGetValue(role, out var n)
                ? n : request.SuiteName + (role == "body" ? "" : " · " + RoleName(role));
            if (!request.ItemIds.TryGetValue(role, out var itemId) || itemId == Guid.Empty)
            {
                throw new InvalidOperationException("缺少成员物品身份。");
            }
            // Accent faces are built with the same frames used to place the content, so the tagger
            // can match triangles on the finished body.
            var accents = arts.Where(pair => FaceFrame(values, pair.Key).Role == role)
                .Select(pair => AccentFace(pair.Value, FaceFrame(values, pair.Key).Frame, values)).ToArray();
            var (triangles, engravedTriangles) = TemplateAccentTagger.TagParts(body, accents, token);
            parts.Add(new CadPartSetTemplateOutput(role, itemId, memberName, body, print,
                CadTemplateInstance.Hash(body))
            {
                PrintPose = printPose,
                AccentTriangles = TemplateAccentTriangles.Encode(triangles),
                AccentPlanes = structure == "S01" ? null : TemplateAccentTagger.Planes(accents),
                AccentEngraved = TemplateAccentTagger.Engraved(accents),
                AccentEngravedTriangles = TemplateAccentTriangles.EncodeSubset(engravedTriangles)
            });
        }
        features["envelope.x"] = envelopeMax.X - envelopeMin.X;
        features["envelope.y"] = envelopeMax.Y - envelopeMin.Y;
        features["envelope.z"] = envelopeMax.Z - envelopeMin.Z;
        // The instance stores a copy of the parameters and a fingerprint over the template id, the
        // inputs, the role/item pairs and the origin. Validate runs before the result is returned.
        var result = new CadPartSetTemplateInstance(request.InstanceId, "text-signage.desk-plate", 1,
            1, 1, new Dictionary<string, TemplateParameterValue>(values, StringComparer.Ordinal),
            texts, patterns, qr, parts, request.Origin, features, notes, request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint("text-signage.desk-plate", values, texts, patterns, qr,
                parts.Select(x => (x.Role, x.ItemId)), request.Origin, 1)) { ResultVersion = request.ResultVersion };
        result.Validate();
        return result;
    }

    /// <summary>
    /// Gives the member role and the frame that maps face-local content onto that member: an origin
    /// plus three axis vectors. For S02 the origin sits above the slot origin, raised along the
    /// face normal by the fit's shoulder lift and moved half a thickness along the tongue-down
    /// axis.
    /// </summary>
    public static (string Role, CadRigidPose Frame) FaceFrame(
        IReadOnlyDictionary<string, TemplateParameterValue> values, string face)
    {
        double thickness = N(values, "thickness");
        double radians = DeskPlateGeometryRules.Radians(N(values, "angle"));
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        string structure = E(values, "structure");
        if (structure == "S02")
        {
            var fit = DeskPlateGeometryRules.SlotFit(thickness, N(values, "clearance"), N(values, "insertDepth"),
                N(values, "angle"), N(values, "slotBaseHeight"), N(values, "tongueWidth"));
            var slotOrigin = new CadVector3(0, -N(values, "slotBaseDepth") / 2 + fit.SlotOriginFromFront, N(values, "slotBaseHeight"));
            CadVector3 normal = new(0, cos, sin), tongueDown = new(0, -sin, cos);
            return ("panel", new CadRigidPose(slotOrigin + Scale(normal, fit.ShoulderLift) + Scale(tongueDown, thickness / 2),
                new CadVector3(1, 0, 0), normal, tongueDown));
        }
        // S01 places the face 6 mm behind the base's front edge, on top of the base. Any other
        // structure puts the front and back faces on opposite sides of the triangle at ∓depth/2.
        // The back frame flips the x axis and the Y component of the normal so back content reads
        // correctly from behind.
        return structure switch
        {
            "S01" => ("body", new CadRigidPose(new CadVector3(0, -N(values, "baseDepth") / 2 + 6, N(values, "baseThickness")),
                new CadVector3(1, 0, 0), new CadVector3(0, cos, sin), new CadVector3(0, -sin, cos))),
            _ => face == "back"
                ? ("body", new CadRigidPose(new CadVector3(0, DeskPlateGeometryRules.TriangleDepth(N(values, "height"), N(values, "angle")) / 2, 0),
                    new CadVector3(-1, 0, 0), new CadVector3(0, -cos, sin), new CadVector3(0, sin, cos)))
                : ("body", new CadRigidPose(new CadVector3(0, -DeskPlateGeometryRules.TriangleDepth(N(values, "height"), N(values, "angle")) / 2, 0),
                    new CadVector3(1, 0, 0), new CadVector3(0, cos, sin), new CadVector3(0, -sin, cos))),
        };
    }

    public static string RoleName(string role) => role switch
    {
        "panel" => "牌面", "base" => "底座", _ => "整件"
    };

    /// <summary>
    /// The S01 body is a rounded base shoe, an extruded panel whose outline is extended down into
    /// the shoe, and one rib per rib centre. These are fused in one union, and any engravings are
    /// subtracted after the union.
    /// </summary>
    private CadMeshData TiltBody(IReadOnlyDictionary<string, TemplateParameterValue> values,
        Vector2[][] outline, DeskPlateFaceArt art, Dictionary<string, double> measures,
        List<string> notes, CancellationToken token)
    {
        double width = N(values, "width"), height = N(values, "height"), thickness = N(values, "thickness");
        double radians = DeskPlateGeometryRules.Radians(N(values, "angle")); double sin = Math.Sin(radians), cos = Math.Cos(radians);
        double baseWidth = N(values, "baseWidth"), baseDepth = N(values, "baseDepth"), baseThickness = N(values, "baseThickness");
        var (_, frame) = FaceFrame(values, "front");
        // The corner radius is capped at 3 and at half the smaller side minus 0.5. Example: 40×30
        // gives 3, and a 5 mm side gives 2.
        var shoePlate = NameplatePlanarGeometry.Shape("rounded-rectangle", baseWidth, baseDepth,
            Math.Min(3, Math.Min(baseWidth, baseDepth) / 2 - 0.5), 3);
        var shoe = DeskPlateGeometryKit.Prism(shoePlate, 0, baseThickness, token);
        if (B(values, "padGrooves"))
        {
            // Four 4 mm recesses, 0.6 mm deep, centred 7 mm in from each corner. They start at
            // −0.02 so each cut opens through the bottom face.
            var grooves = new[] { -1, 1 }.SelectMany(sx => new[] { -1, 1 }.Select(sy =>
                DeskPlateGeometryKit.Prism([NameplatePlanarGeometry.Ellipse(4, 4, sx * (baseWidth / 2 - 7), sy * (baseDepth / 2 - 7))],
                    -0.02, 0.6, token))).ToArray();
            shoe = _kernel.Subtract(shoe, grooves, token);
            measures["s01.padDepth"] = 0.6;
        }
        // The outline's horizontal extent, taken at a small height above its bottom edge, sets the
        // width of the downward strip.
        var (sideLeft, sideRight) = DeskPlateGeometryKit.Span(outline, Math.Min(0.5, height / 4));
        // How far the panel outline is extended below its bottom edge: baseThickness/sin +
        // thickness·cos/sin + 1. Example: base 4, thickness 3, sin 0.966, cos 0.259 gives 4.14 +
        // 0.80 + 1 ≈ 5.94.
        double deepest = baseThickness / sin + thickness * cos / sin + 1;
        // The strip overlaps the outline up to min(1, height/4), so the union is one connected
        // region.
        var plate = NameplatePlanarGeometry.Union([.. outline,
            [
                new Vector2((float)sideLeft, (float)-deepest), new((float)sideRight, (float)-deepest),
                new((float)sideRight, (float)Math.Min(1, height / 4)), new((float)sideLeft, (float)Math.Min(1, height / 4)),
            ],
        ]);
        var panel = DeskPlateGeometryKit.Transform(Plate(plate, thickness, art, values, token, out var engrave), frame);
        // Removes everything of the panel below baseThickness − 0.8, so the panel ends 0.8 mm
        // inside the shoe and fuses with it.
        panel = _kernel.Subtract(panel,
            [DeskPlateGeometryKit.Box(-width - 50, -baseDepth - 200, -50, width + 50, baseDepth + 200, baseThickness - 0.8, token)],
            token);
        var pieces = new List<CadMeshData> { shoe, panel };
        // The Y coordinate where each rib meets the top of the base.
        double p = frame.Origin.Y + thickness / sin;
        foreach (double x in DeskPlateGeometryRules.RibCenters(E(values, "supportMode"), width, baseWidth))
        {
            double ribThickness = N(values, "supportThickness");
            double v = VerticalSpan(outline, x);
            // The rib reach is capped by 70 % of the panel's height and by 85 % of the outline's
            // vertical extent at this rib's x. Both are projected by cos, so narrow parts of the
            // silhouette get shorter ribs.
            double reach = Math.Min(0.7 * height * cos, 0.85 * v * cos);
            var top = new Vector2((float)(p + reach), (float)(baseThickness + reach * sin / cos));
            // The five-point profile starts 1 mm before p and 0.5 mm down into the base. It rises
            // along the panel slope to the top point and is 0.6 mm thick along (−sin, cos).
            var rib = new[]
            {
                new Vector2((float)(p - 1), (float)(baseThickness - 0.5)), new((float)(p + reach), (float)(baseThickness - 0.5)),
                top, new((float)(top.X - 0.6 * sin), (float)(top.Y + 0.6 * cos)), new((float)(p - 0.6 * sin), (float)(baseThickness + 0.6 * cos)),
            };
            pieces.Add(DeskPlateGeometryKit.ProfileAlongX([rib], x - ribThickness / 2, x + ribThickness / 2, token));
            // Records the reach of the last rib; earlier ribs are overwritten.
            measures["s01.ribLength"] = reach;
        }
        var body = _kernel.Union(pieces, token);
        if (engrave.Count > 0)
        {
            body = _kernel.Subtract(body, engrave.Select(mesh => DeskPlateGeometryKit.Transform(mesh, frame)).ToArray(), token);
        }
        measures["s01.requiredDepth"] = DeskPlateGeometryRules.TiltRequiredDepth(height, thickness, N(values, "angle"));
        // The stability note suggests a base width of the face width plus 4, rounded up.
        if (baseWidth < 0.6 * width)
        {
            notes.Add($"站立提示：底座宽 {baseWidth:0.#} mm 小于牌面宽的 60%，建议改为 {Math.Ceiling(width + 4):0} mm；不用于证明支撑接触。");
        }
        return body;
    }

    /// <summary>
    /// Builds the S02 pair. The panel's outline gains a centred tongue of fit.TongueLength, and the
    /// base is a rounded prism with a mouth subtracted. A shoulder narrower than 2 mm is rejected,
    /// with the largest workable tongue width proposed when one exists.
    /// </summary>
    private (CadMeshData Panel, CadRigidPose PanelFrame, CadMeshData Base)
        Insert(IReadOnlyDictionary<string, TemplateParameterValue> values,
        Vector2[][] outline, DeskPlateFaceArt art, Dictionary<string, double> measures,
        List<string> notes, CancellationToken token)
    {
        double width = N(values, "width"), height = N(values, "height"), thickness = N(values, "thickness"),
            clearance = N(values, "clearance"), insert = N(values, "insertDepth"), tongueWidth = N(values, "tongueWidth"),
            baseWidth = N(values, "slotBaseWidth"), baseDepth = N(values, "slotBaseDepth"), slotBaseHeight = N(values, "slotBaseHeight");
        double radians = DeskPlateGeometryRules.Radians(N(values, "angle")); double sin = Math.Sin(radians), cos = Math.Cos(radians);
        var fit = DeskPlateGeometryRules.SlotFit(thickness, clearance, insert, N(values, "angle"), slotBaseHeight, tongueWidth);
        double shoulder = ShoulderFlat(outline, tongueWidth);
        if (shoulder < 2)
        {
            throw new DeskPlateGenerationException("tongueWidth", "C-S02-SHOULDER",
                $"插舌两侧肩部平直段只有 {Math.Max(0, shoulder):0.##} mm，不足 2 mm，牌面无法可靠落座；请减小插舌宽或圆角/切角。",
                MaximumTongueWidth(outline) is { } limit
                    ? "set:tongueWidth=" + limit.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : null);
        }
        var slotOrigin = new CadVector3(0, -baseDepth / 2 + fit.SlotOriginFromFront, slotBaseHeight);
        CadVector3 normal = new(0, cos, sin), tongueDown = new(0, -sin, cos);
        // The slot pose is the same slot frame FaceFrame builds for S02, without the shoulder-lift
        // and half-thickness offsets.
        var base2Panel = new CadRigidPose(slotOrigin, new CadVector3(1, 0, 0), normal, tongueDown);
        var (_, panel2Body) = FaceFrame(values, "front");
        // The tongue strip runs from −TongueLength up to 0.5, overlapping the face outline so the
        // union is one piece.
        var plateOutline = NameplatePlanarGeometry.Union([.. outline,
            [
                new Vector2((float)(-tongueWidth / 2), (float)-fit.TongueLength),
                new Vector2((float)(tongueWidth / 2), (float)-fit.TongueLength),
                new((float)(tongueWidth / 2), 0.5f), new((float)(-tongueWidth / 2), 0.5f),
            ],
        ]);
        // Unlike S01, engravings are cut while the panel is still in local coordinates, before it
        // is moved into place.
        var panel = Plate(plateOutline, thickness, art, values, token, out var panelEngraved);
        if (panelEngraved.Count > 0)
        {
            panel = _kernel.Subtract(panel, panelEngraved, token);
        }
        panel = DeskPlateGeometryKit.Transform(panel, panel2Body);
        // The mouth's half-thickness adds the clearance to each side of the panel, and its width
        // adds the clearance to each side of the tongue. Example: thickness 3 and clearance 0.2
        // give a 3.4 mm gap.
        double playHalf = thickness / 2 + clearance;
        var mouth = DeskPlateGeometryKit.Transform(DeskPlateGeometryKit.Box(-(tongueWidth / 2 + clearance), -insert,
            -playHalf, tongueWidth / 2 + clearance, 40, playHalf, token), base2Panel);
        var baseBody = _kernel.Subtract(DeskPlateGeometryKit.Prism(
            NameplatePlanarGeometry.Shape("rounded-rectangle", baseWidth, baseDepth,
                Math.Min(3, Math.Min(baseWidth, baseDepth) / 2 - 0.5), 3), 0, slotBaseHeight, token),
            [mouth], token);
        measures["fit.slotNormal"] = fit.SlotNormal;
        measures["fit.floor"] = fit.FloorThickness;
        measures["fit.tongueLength"] = fit.TongueLength;
        // A fixed value, not derived from the fit.
        measures["fit.endGap"] = 0.30;
        measures["fit.deepest"] = fit.DeepestDepth;
        measures["fit.shoulderLift"] = fit.ShoulderLift;
        measures["fit.insertDepth"] = insert;
        measures["fit.shoulder"] = shoulder;
        measures["fit.slotOrigin"] = fit.SlotOriginFromFront;
        // The base depth left behind the slot origin. The note fires when the panel's centre of
        // mass, at height/2·cos, projects further back than this.
        double back = baseDepth - fit.SlotOriginFromFront;
        if (height / 2 * cos > back)
        {
            notes.Add($"站立稳定性提示：牌面重心约在槽口后 {height / 2 * cos:0.#} mm，超出底座后部 {back:0.#} mm；建议增大底座深。");
        }
        return (panel, panel2Body, baseBody);
    }

    private static CadVector3 Scale(CadVector3 v, double k) => new(v.X * k, v.Y * k, v.Z * k);

    /// <summary>
    /// Vertical span of the cross-section at horizontal coordinate x.
    /// </summary>
    private static double VerticalSpan(Vector2[][] rings, double x)
    {
        var transposed = rings.Select(r => r.Select(p => new Vector2(p.Y, p.X)).ToArray()).ToArray();
        var (low, high) = DeskPlateGeometryKit.Span(transposed, x);
        return high;
    }

    /// <summary>
    /// The S03 body is an outer triangle of base depth and apex height height·sin, minus an inner
    /// triangle that starts at the base thickness. The profile is extruded across the width, and
    /// every laid-out face's content is fused on in its own frame.
    /// </summary>
    private CadMeshData Triangle(IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, DeskPlateFaceArt> arts, Dictionary<string, double> measures, CancellationToken token)
    {
        double width = N(values, "width"), height = N(values, "height"), thickness = N(values, "thickness"),
            baseThickness = N(values, "triBaseThickness");
        double radians = DeskPlateGeometryRules.Radians(N(values, "angle")); double sin = Math.Sin(radians), cos = Math.Cos(radians);
        double depth = DeskPlateGeometryRules.TriangleDepth(height, N(values, "angle"));
        // The inner apex lies thickness/cos below the outer apex.
        double opening = height * sin, cavity = opening - thickness / cos;
        // flat is the half-width of the inner triangle at the height of the base thickness.
        double flat = depth / 2 - thickness * sin - (baseThickness + thickness * cos) * cos / sin;
        if (cavity - baseThickness < 2 || flat < 1)
        {
            string? angleFix = null;
            // Searches smaller angles in 0.5° steps down to 50, starting one step below the
            // current angle rounded down to 0.5. Example: 62.3 gives 62, so the first candidate is
            // 61.5. With no candidate found, the error points at height with no correction.
            for (double candidate = Math.Floor(N(values, "angle") * 2) / 2 - 0.5; candidate >= 50; candidate -= 0.5)
            {
                if (TriangleCavity(height, thickness, baseThickness, candidate))
                {
                    angleFix = "set:angle=" + candidate.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    break;
                }
            }
            throw new DeskPlateGenerationException(angleFix is null ? "height" : "angle", "C-S03-INNER",
                "三角内腔不足，无法形成连续三角筒；可减小夹角或增大牌面高。", angleFix);
        }
        var panel = new[] { new Vector2((float)(-depth / 2), 0), new Vector2((float)(depth / 2), 0), new Vector2(0, (float)opening) };
        // Listed after the outer ring, so ProfileAlongX receives both rings, outer triangle then
        // inner triangle.
        var leftCavity = new[] { new Vector2((float)-flat, (float)baseThickness), new Vector2(0, (float)cavity), new Vector2((float)flat, (float)baseThickness) };
        var structures = new List<CadMeshData> { DeskPlateGeometryKit.ProfileAlongX(
            [panel, leftCavity], -width / 2, width / 2, token) };
        var text = new List<CadMeshData>();
        foreach (var (face, art) in arts)
        {
            var (_, frame) = FaceFrame(values, face);
            var faceParts = Content(art, values, token, out var faceEngrave);
            structures.AddRange(faceParts.Select(mesh => DeskPlateGeometryKit.Transform(mesh, frame)));
            text.AddRange(faceEngrave.Select(m => DeskPlateGeometryKit.Transform(m, frame)));
        }
        var body = _kernel.Union(structures, token);
        // Engravings are subtracted only after all faces are fused, so they cut through any raised
        // content as well.
        if (text.Count > 0) body = _kernel.Subtract(body, text, token);
        measures["s03.depth"] = depth;
        measures["s03.cavity"] = cavity - baseThickness;
        return body;
    }

    private CadMeshData Plate(Vector2[][] plate, double t, DeskPlateFaceArt art,
        IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token, out List<CadMeshData> engrave)
    {
        // The plate spans z from −t to 0, so its front face is z = 0 and raised content sits on
        // it.
        var parts = new List<CadMeshData> { DeskPlateGeometryKit.Prism(plate, -t, 0, token) };
        parts.AddRange(Content(art, values, token, out engrave));
        return parts.Count == 1 ? parts[0] : _kernel.Union(parts, token);
    }

    /// <summary>
    /// Produces the raised meshes for one face and, through engrave, the meshes the caller must
    /// subtract. Each Raised call starts at −0.02 so the content overlaps the plate. Each passes
    /// its parameter field, which SectionOpen uses to name the field when an extrusion fails.
    /// </summary>
    private List<CadMeshData> Content(DeskPlateFaceArt art, IReadOnlyDictionary<string, TemplateParameterValue> values, CancellationToken token,
        out List<CadMeshData> engrave)
    {
        var result = new List<CadMeshData>();
        engrave = [];
        bool qrMode = E(values, "use") == "qr";
        var qr = qrMode ? DeskPlateParameterResolver.QrFace(values, art.Face) : null;
        var classic = qrMode ? null : DeskPlateParameterResolver.ClassicFace(values, art.Face);
        // In QR mode classic is null and the QR face supplies the title field; otherwise the
        // classic face supplies the title and pattern fields.
        string titleField = classic?.TitleField ?? qr!.TitlePrefix + "Title";
        string patternField = classic?.PatternField ?? "qrIconPattern";
        result.AddRange(_kernel.Raised([(titleField, art.Text)], -0.02, N(values, "textRaise"), SectionOpen, token));
        result.AddRange(_kernel.Raised([(patternField, art.Pattern)], -0.02, N(values, "patternRaise"), SectionOpen, token));
        result.AddRange(_kernel.Raised([("borderWidth", art.BorderBands)], -0.02, N(values, "borderHeight"), SectionOpen, token));
        if (art.RoundedBorder)
        {
            double border = N(values, "borderWidth");
            double height = N(values, "borderHeight");
            // If the rounded border cannot be built, a stepped bead is tried instead. An empty
            // bead is reported as a border-width error, and a bead that fails to build is reported
            // as an open section.
            try
            {
                result.Add(NameplateGenerator.RoundedBorder(art.Outline, border, height, -0.005, token));
            }
            catch (Exception error) when (error is InvalidDataException or NameplateGenerationException)
            {
                IReadOnlyList<CadMeshData> fill;
                try
                {
                    fill = DeskPlateGeometryKit.SteppedBead(art.Outline, border, height, 0, token);
                }
                catch (InvalidDataException ex)
                {
                    throw SectionOpen("borderWidth", ex);
                }
                if (fill.Count == 0)
                {
                    throw new DeskPlateGenerationException("borderWidth", "C-BORDER",
                        "当前边框宽无法沿牌面形成连续圆润环带，请减小边框宽。", null);
                }
                result.AddRange(fill);
            }
        }
        if (art.QrModules.Length > 0)
        {
            // Without QR face data the module field name defaults to the front QR size prefix.
            string moduleField = (qr?.SizePrefix ?? "qrFront") + "Module";
            if (E(values, "qrRelief") == "engrave")
            {
                // Engraved modules span from −qrDepth to 0.02 and go to engrave, so the plate
                // surface is cut through cleanly.
                engrave.AddRange(_kernel.Raised([(moduleField, art.QrModules)], -N(values, "qrDepth"), 0.02, SectionOpen, token));
            }
            else
            {
                result.AddRange(_kernel.Raised([(moduleField, art.QrModules)], -0.02, N(values, "qrRaise"), SectionOpen, token));
            }
        }
        return result;
    }

    /// <summary>
    /// Matches the error callback that Raised expects and turns an open extrusion into a
    /// field-specific generation error. The inner exception is not kept.
    /// </summary>
    private static DeskPlateGenerationException SectionOpen(string field, InvalidDataException error) => new(field, "B-SECTION-OPEN", "文字或图案截面挤出后不闭合，本次未更新，保持上次有效结果；可更换字体、调整字高或图案后重试。", null);

    /// <summary>
    /// Everything Content emits on one face.
    /// </summary>
    private static TemplateAccentFace AccentFace(DeskPlateFaceArt art, CadRigidPose frame,
        IReadOnlyDictionary<string, TemplateParameterValue> values)
    {
        // The same flag Content tests.
        bool engraved = art.QrModules.Length > 0 && E(values, "qrRelief") == "engrave";
        // Collects every raised outline drawn on this face. Engraved QR modules are excluded here
        // and passed separately with their depth.
        var rings = new List<Vector2[]>();
        rings.AddRange(art.Text);
        rings.AddRange(art.Pattern);
        rings.AddRange(art.BorderBands);
        if (art.RoundedBorder)
        {
            rings.AddRange(TemplateAccentTagger.Band(art.Outline, N(values, "borderWidth")));
        }
        if (!engraved)
        {
            rings.AddRange(art.QrModules);
        }
        // The accent height is the largest raise among the element kinds actually present, so an
        // empty kind cannot inflate it.
        double raise = Math.Max(Math.Max(art.Text.Length > 0 ? N(values, "textRaise") : 0,
            art.Pattern.Length > 0 ? N(values, "patternRaise") : 0),
            Math.Max(art.BorderBands.Length > 0 || art.RoundedBorder
                ? N(values, "borderHeight") : 0,
                !engraved && art.QrModules.Length > 0 ? N(values, "qrRaise") : 0));
        return new TemplateAccentFace(frame, 1, rings.ToArray(), raise,
            engraved ? art.QrModules : [], engraved ? N(values, "qrDepth") : 0);
    }

    /// <summary>
    /// E, N and B cast the stored value, so a missing id throws a key lookup error and a wrong type
    /// throws InvalidCastException.
    /// </summary>
    private static string E(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateEnumValue)values[id]).Value;
    /// <summary>
    /// Accepts both number and integer values and reads either as a double.
    /// </summary>
    private static double N(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => values[id] switch { TemplateNumberValue value => value.Value, TemplateIntegerValue value => value.Value, _ => throw new InvalidCastException(id) };
    private static bool B(IReadOnlyDictionary<string, TemplateParameterValue> values, string id) => ((TemplateBooleanValue)values[id]).Value;
}
