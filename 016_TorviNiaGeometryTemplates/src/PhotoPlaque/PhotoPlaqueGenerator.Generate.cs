/*
 * Turns a plaque request into a stored part-set template instance. Generate either evaluates the
 * inputs or takes a supplied result, rejects invalid results and bad item ids, then for each
 * member builds a mesh through BuildMember and ToHost, gates it with MeshPassesGate, places it
 * with TemplateFrame and PrintFrame, and records sizes, fingerprints and revisions. SourceFrom
 * decides where the image comes from: stored bytes checked against their SHA-256 digest and
 * decoded through Decode, or else a saved field checked against its own id. Identity rebuilds the
 * source from a saved instance, re-evaluates it and derives an identity state. Two static
 * concurrent caches, keyed by image digest and by an identity key string, are shared by all
 * callers, and only BuildSection uses the kernel given to the constructor.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.DeskPlate;
using TorviNia.Geometry.Templates.Planter;

namespace TorviNia.Geometry.Templates.PhotoPlaque;

public sealed class PhotoPlaqueGenerator {
    /// <summary>
    /// Boolean kernel set once in the constructor; only BuildSection uses it, to subtract the
    /// cutter box from a mesh.
    /// </summary>
    private DeskPlateBooleanKernel grk;

    public PhotoPlaqueGenerator(DeskPlateBooleanKernel kernel) {
        grk = kernel;
    }

    /// <summary>
    /// When set, Decode calls this for every uncached image instead of the built-in path, which
    /// handles only data sniffed as PNG. It is static, so one assignment affects every generator
    /// and thread.
    /// </summary>
    public static Func<byte[], PhotoPlaqueDecodedImage>? Decoder { get; set; }

    // ---- Нормализация входов --------------------------------------------------

    public static PhotoPlaqueInputs Inputs(PhotoPlaqueGenerationRequest request) {
        ArgumentNullException.ThrowIfNull(request);
        // The middle argument is always null here; Generate calls this only when the request
        // carries no precomputed Result.
        return new PhotoPlaqueInputs(request.Parameters, null, request.Source);
    }

    public static PhotoPlaqueSource SourceFromInstance(CadPartSetTemplateInstance instance) {
        // Identity uses this so that a saved instance resolves its image or field exactly as a
        // fresh request would.
        return SourceFrom(instance.Parameters, instance.ImageSources, instance.SignalFields);
    }

    public static PhotoPlaqueSource SourceFrom(
        IReadOnlyDictionary<string, TemplateParameterValue> values,
        IReadOnlyDictionary<string, byte[]>? images,
        IReadOnlyDictionary<string, PhotoPlaqueStoredField>? fields) {
        ArgumentNullException.ThrowIfNull(values);
        var image = PhotoPlaqueParameterResolver.ImageResource(values);
        // An image path wins only when the resource exists, the bytes map holds its id and the
        // bytes are non-empty; in any other case the field id is consulted instead.
        if (image != null && images != null && images.TryGetValue(image.Id, out var bytes) && bytes is { Length: > 0 }) {
            var digest = PhotoPlaqueImageInspector.Sha256Hex(bytes);
            // An empty recorded Sha skips the check. The comparison is ordinal string equality, so
            // a digest in a different hex letter case also counts as a mismatch.
            if (image.Sha.Length > 0 && digest != image.Sha) {
                return new PhotoPlaqueSource(
                    "bad",
                    image,
                    null,
                    null,
                    PhotoPlaqueParameterResolver.Phrase("src.shaMismatch"));
            }
            // The digest is passed on so Decode neither hashes the bytes twice nor uses a
            // different cache key.
            var decoded = Decode(bytes, digest);
            return decoded != null
                ? new PhotoPlaqueSource("orig", image, decoded, null, null)
                : new PhotoPlaqueSource(
                    "bad",
                    image,
                    null,
                    null,
                    PhotoPlaqueParameterResolver.Phrase("src.decodeFail"));
        }
        var id = PhotoPlaqueParameterResolver.FieldId(values);
        if (id.Length > 0) {
            // A missing fields map, an absent id and a null entry all give "fldMissing" rather
            // than "bad".
            if (fields == null
                || !fields.TryGetValue(id, out var field)
                || field == null) return new PhotoPlaqueSource("fldMissing", image, null, null, null);
            // The structure check runs before the id is recomputed, so a malformed field reports
            // its own problem text instead of an id mismatch.
            var structure = field.StructureProblem();
            if (structure != null) return new PhotoPlaqueSource("bad", image, null, field, structure);
            // The field must hash back to the id named in the parameters; a field that was edited
            // or swapped under the same id fails here.
            if (field.ComputeId() != id)
                return new PhotoPlaqueSource(
                    "bad",
                    image,
                    null,
                    field,
                    PhotoPlaqueParameterResolver.Phrase("src.fieldMismatch"));
            return new PhotoPlaqueSource("saved", image, null, field, null);
        }
        // Reached when neither image bytes nor a field id applied; the image resource, possibly
        // null, is kept for reporting.
        return PhotoPlaqueSource.Missing(image);
    }

    // В кэше — только успешно декодированные изображения; декод синхронный.
    public static PhotoPlaqueDecodedImage? Decode(byte[] bytes, string? sha = null) {
        ArgumentNullException.ThrowIfNull(bytes);
        // A sha supplied by the caller is used as the key as given, without rehashing the bytes.
        sha ??= PhotoPlaqueImageInspector.Sha256Hex(bytes);
        // A cache hit hands the same decoded object to every caller.
        if (DecodeCache.TryGetValue(sha, out var cached)) return cached;
        PhotoPlaqueDecodedImage? result = null;
        try {
            var decoder = Decoder;
            if (decoder != null) {
                result = decoder(bytes);
            } else {
                // Without a custom decoder only PNG data is decoded; any other sniffed type leaves
                // the result null, which SourceFrom reports as a decode failure.
                var format = PhotoPlaqueImageFormat.Sniff(bytes);
                if (format.Type == "png") {
                    var header = PhotoPlaquePngHeader.Parse(bytes);
                    result = PhotoPlaquePngCodec.Decode(header, default);
                }
            }
        } catch (Exception error)
        when (error is PhotoPlaqueImageException
            or System.IO.InvalidDataException
            or ArgumentException) {
            // Only these three exception types turn into a null result; any other exception
            // propagates to the caller.
            result = null;
        }
        if (result != null) {
            // Failures are never stored, so they are retried on each call. The cache is emptied
            // once it holds more than 8 entries: with 9 cached, the next new decode clears it and
            // leaves only itself.
            if (DecodeCache.Count > 8) DecodeCache.Clear();
            DecodeCache[sha] = result;
        }
        return result;
    }

    // ---- Генерация -------------------------------------------------------------

    public static CadPartSetTemplateInstance Generate(
        PhotoPlaqueGenerationRequest request,
        CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(request);
        var values = request.Parameters;
        // A precomputed Result skips evaluation entirely; otherwise the inputs are evaluated for
        // the request's device.
        var result = request.Result ?? PhotoPlaqueEvaluator.EvaluateCached(
            Inputs(request), request.Device, token);
        if (!result.IsValid) {
            // An error-level issue is preferred over a pending one; with neither, the field, code
            // and message fall back to "s.Wi", "B-PLQ-MESH" and the generic failure text.
            var issue = result.Issues.FirstOrDefault(i => i.Level == "error")
                ?? result.Issues.FirstOrDefault(i => i.Level == "pend");
            throw new PhotoPlaqueGenerationException(
                issue?.Field ?? "s.Wi",
                issue?.Code ?? "B-PLQ-MESH",
                issue?.Message ?? Fail());
        }
        // Cancellation is checked once here and again inside BuildMember for each member.
        token.ThrowIfCancellationRequested();
        // In the id check below, the indexer in the second test is reached only when the first
        // test passed, so every key exists. Two members mapped to the same Guid give one distinct
        // value against a count of two and throw.
        var members = result.Members;
        // Идентификаторы элементов — только явные и уникальные, никогда не выдуманные.
        if (members.Any(r => !request.ItemIds.TryGetValue(r, out var assigned) || assigned == Guid.Empty)
            || members.Select(r => request.ItemIds[r]).Distinct().Count() != members.Count)
            throw new PhotoPlaqueGenerationException(
                "mt",
                "B-PLQ-MEMBERS",
                PhotoPlaqueParameterResolver.Phrase("gen.members"));
        // The current rule version is stored as "geometry.version", used to build every member and
        // recorded on the instance and in any migration record.
        var rule = PhotoPlaqueGeometryRules.Current;
        var geometry = new Dictionary<string, double>(StringComparer.Ordinal) { ["geometry.version"] = rule };
        // Envelope axes reordered to the host frame; "env" and "envelope" carry the same values,
        // the latter only for X and Y.
        var host = HostEnvelope(result);
        geometry["env.x"] = host[0];
        geometry["env.y"] = host[1];
        geometry["env.z"] = host[2];
        geometry["envelope.x"] = host[0];
        geometry["envelope.y"] = host[1];
        var baseplate = Placement(result);
        geometry["place.x"] = baseplate.Origin.X;
        geometry["place.y"] = baseplate.Origin.Y;
        geometry["place.z"] = baseplate.Origin.Z;
        // Migration applies only when both a migration method and a previous instance are given.
        var migrating = request.MigrationHow != null && request.Previous != null;
        var outputs = new List<CadPartSetTemplateOutput>();
        var migrated = new Dictionary<string, (string OldFingerprint, string NewFingerprint, bool Changed, int OldRevision, int NewRevision)>(StringComparer.Ordinal);
        var pose = PhotoPlaqueParameterResolver.Pose(values);
        foreach (var member in members) {
            var local = BuildMember(result, member, rule, token);
            if (!MeshPassesGate(local, token)) throw new PhotoPlaqueGenerationException(
                "s.Wi",
                "B-PLQ-MESH",
                Fail());
            // The fingerprint is taken from the untransformed local mesh, so moving a part leaves
            // it unchanged, while the hash below covers the placed mesh and changes with position.
            var fingerprint = PlanterGeometry.LocalFingerprint(local);
            var geometryMesh = DeskPlateGeometryKit.Transform(local, TemplateFrame(result, member));
            var pose7 = PrintFrame(result, member);
            // The placed mesh is transformed again by the print pose, so the print sizes describe
            // the part in its printing orientation, whereas the plain sizes come from the local
            // mesh.
            var (printMin, printMax) = DeskPlateGeometryKit.Bounds(DeskPlateGeometryKit.Transform(geometryMesh, pose7));
            var (localMin, localMax) = DeskPlateGeometryKit.Bounds(local);
            geometry[member + ".x"] = localMax.X - localMin.X;
            geometry[member + ".y"] = localMax.Y - localMin.Y;
            geometry[member + ".z"] = localMax.Z - localMin.Z;
            geometry[member + ".print.x"] = printMax.X - printMin.X;
            geometry[member + ".print.y"] = printMax.Y - printMin.Y;
            geometry[member + ".print.z"] = printMax.Z - printMin.Z;
            geometry[member + ".volume"] = PlanterGeometry.Volume(local);
            var hash = CadTemplateInstance.Hash(geometryMesh);
            var prior = request.Previous?.Output(member);
            // A member with no prior output starts at revision 1.
            int revision = 1;
            if (prior != null) {
                // The remesh flag compares geometry fingerprints when the prior output has one and
                // falls back to comparing mesh hashes otherwise; a prior revision of null counts
                // as 1. The second item of this member's planned entry becomes the new revision.
                revision = PhotoPlaqueParameterResolver.VersionPlan(
                    1,
                    false,
                    migrating,
                    new Dictionary<string, (int? Revision, bool Remesh)>(StringComparer.Ordinal) {
                        [member] = (prior.Revision ?? 1,
                            prior.GeometryFingerprint != null
                            ? prior.GeometryFingerprint != fingerprint
                            : prior.MeshFingerprint != hash)
                    }).Members[member].Item2;
            }
            // Records old and new fingerprints, with an empty string when the prior output had
            // none, plus both revisions, for the migration log.
            if (migrating && prior != null)
                migrated[member] = (
                    prior.GeometryFingerprint ?? "",
                    fingerprint,
                    prior.GeometryFingerprint == fingerprint,
                    prior.Revision ?? 1,
                    revision);
            // The display name falls back to the role name when Names lacks the member or maps it
            // to null.
            outputs.Add(new CadPartSetTemplateOutput(
                member,
                request.ItemIds[member],
                request.Names.GetValueOrDefault(member) ?? PhotoPlaqueTemplateDefinition.RoleName(member),
                geometryMesh,
                pose7,
                hash) {
                PrintPose = PhotoPlaqueTemplateDefinition.PoseKey(member, pose),
                GeometryFingerprint = fingerprint,
                Revision = revision
            });
        }
        // Image, panel and band sizes are written only when the evaluation produced dimensions.
        var dims = result.Dims;
        if (dims != null) {
            geometry["image.w"] = dims.Wi;
            geometry["image.h"] = dims.Hi;
            geometry["panel.w"] = dims.Wp;
            geometry["panel.h"] = dims.Hp;
            geometry["band.tm"] = dims.Tm;
        }
        if (result.ZActual is (var zMin, var zMax)) {
            geometry["z.min"] = zMin;
            geometry["z.max"] = zMax;
        }
        if (result.Fit != null) geometry["seat.area"] = result.Fit.SeatArea;
        // A copy, so adding the migration log below leaves the request's own parameter dictionary
        // untouched.
        var valuesStored = values.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (migrating) {
            // A previous generator version of zero or less is recorded as null.
            var record = new PhotoPlaqueMigration(
                // Время задаёт вызывающий; без него — текущее время UTC.
                request.MigrationAt ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                request.MigrationHow!,
                request.Previous!.GeneratorVersion > 0 ? (int?)request.Previous.GeneratorVersion : null,
                rule,
                request.Previous!.ResultVersion,
                request.ResultVersion,
                migrated);
            // The "id.log" entry is replaced with the text AppendMigration builds from the copied
            // values and this record.
            valuesStored["id.log"] = new TemplateTextValue(
                PhotoPlaqueParameterResolver.AppendMigration((IReadOnlyDictionary<string, TemplateParameterValue>)valuesStored, record));
        }
        // Notes of three proto kinds are dropped, then messages over 400 characters; duplicates
        // are removed and at most the first 8 remain, in order.
        var notes = result.Notes
            .Where(n => n.Proto is not ("def90" or "dormant" or "realUnverified"))
            .Select(n => n.Message)
            .Where(n => n.Length <= 400).Distinct().Take(8).ToList();
        // Passages, vectors and QR codes stay empty here, but they still enter both the instance
        // and its input fingerprint.
        var passages = new Dictionary<string, TemplateTextOutline>(StringComparer.Ordinal);
        var vectors = new Dictionary<string, TemplateVectorRegion>(StringComparer.Ordinal);
        var codes = new Dictionary<string, TemplateQrCodeSnapshot>(StringComparer.Ordinal);
        // Role and item-id pairs, in member order, feed the input fingerprint, so reassigning an
        // id changes it.
        var graph = outputs.Select(o => (o.Role, o.ItemId)).ToArray();
        // The template key and the version 1 appear both here and in ComputeInputFingerprint; the
        // two must stay in step or the stored fingerprint stops matching.
        var instance = new CadPartSetTemplateInstance(
            request.InstanceId,
            "decor.photo-plaque",
            1,
            rule,
            1,
            valuesStored, passages, vectors, codes, outputs,
            request.Origin,
            geometry,
            notes,
            request.SuiteName,
            CadPartSetTemplateInstance.ComputeInputFingerprint(
                "decor.photo-plaque", valuesStored, passages, vectors, codes, graph, request.Origin, 1)) {
            ResultVersion = request.ResultVersion,
            ImageSources = request.ImageSources,
            SignalFields = request.SignalFields
        };
        // The instance is validated before it is returned, so the caller never receives one that
        // fails validation.
        instance.Validate();
        return instance;
    }

    public static CadMeshData BuildMember(
        PhotoPlaqueResult result, string role,
        int? rule = null, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(result);
        // A result that is not drawable, or one that lacks this role's part, raises the generic
        // mesh error.
        if (!result.Drawable || result.Part(role) is not { } part)
            throw new PhotoPlaqueGenerationException(
                "s.Wi",
                "B-PLQ-MESH",
                Fail());
        token.ThrowIfCancellationRequested();
        // Without a rule the current one applies; Identity passes other rule versions to compare
        // fingerprints across them.
        return PhotoPlaqueGeometryRules.Variant(
            rule ?? PhotoPlaqueGeometryRules.Current, role, ToHost(part.Mesh));
    }

    // Перевод меша в СК хоста: (x, y, z) → (x, −z, y); нормаль вершины — сумма
    // ненормированных нормалей прилегающих граней.
    public static CadMeshData ToHost(PhotoPlaqueMesh mesh) {
        ArgumentNullException.ThrowIfNull(mesh);
        var v = mesh.V;
        var t = mesh.T;
        // V holds flat x, y, z triples and T holds flat index triples, so each index is multiplied
        // by 3 to reach its coordinates.
        var count = v.Length / 3;
        var acc = new double[v.Length];
        for (var face = 0; face < t.Length; face += 3) {
            var a = t[face] * 3;
            var b = t[face + 1] * 3;
            var c = t[face + 2] * 3;
            var ux = v[b] - v[a];
            var uy = v[b + 1] - v[a + 1];
            var uz = v[b + 2] - v[a + 2];
            var vx = v[c] - v[a];
            var vy = v[c + 1] - v[a + 1];
            var vz = v[c + 2] - v[a + 2];
            // Cross product (b−a)×(c−a). For the triangle (0,0,0), (1,0,0), (0,1,0) it gives
            // (0,0,1), which the mapping below turns into the host normal (0,−1,0).
            var nx = uy * vz - uz * vy;
            var ny = uz * vx - ux * vz;
            var nz = ux * vy - uy * vx;
            foreach (var index in new[] { a, b, c }) {
                acc[index] += nx;
                acc[index + 1] += ny;
                acc[index + 2] += nz;
            }
        }
        var vertices = new CadMeshVertex[count];
        for (var i = 0; i < count; i++) {
            var x = acc[i * 3];
            var y = acc[i * 3 + 1];
            var z = acc[i * 3 + 2];
            var length = Math.Sqrt(x * x + y * y + z * z);
            // A vertex whose summed normal is near zero, such as one used by no face, gets (0,0,1)
            // in host axes.
            var normal = length > 1e-15
                ? new CadVector3(x / length, -z / length, y / length)
                : new CadVector3(0, 0, 1);
            vertices[i] = new CadMeshVertex(
                new CadVector3(v[i * 3], -v[i * 3 + 2], v[i * 3 + 1]),
                normal,
                default);
        }
        // The index array is copied, so the returned mesh shares no array with the source.
        return new CadMeshData(vertices, (int[])t.Clone());
    }

    // ---- Геометрия -------------------------------------------------------------

    // Габарит в осях хоста: X, Z, Y результата.
    private static double[] HostEnvelope(PhotoPlaqueResult r) {
        // For a result size of [10, 20, 30] the host envelope is [10, 30, 20].
        return [r.EnvelopeSize[0], r.EnvelopeSize[2], r.EnvelopeSize[1]];
    }

    // Начало координат — по центру габарита в X и Z, по его нижней границе в Y.
    public static CadRigidPose Placement(PhotoPlaqueResult result) {
        ArgumentNullException.ThrowIfNull(result);
        var b = result.EnvelopeBox;
        // Host Y is −z and host Z is y, which is why the Z centre enters with a positive sign and
        // −Y0 lifts the bottom to zero: X0=−50, X1=50, Z0=0, Z1=4, Y0=−10 gives an origin of (0,
        // 2, 10).
        return CadRigidPose.Identity with {
            Origin = new CadVector3(-(b.X0 + b.X1) / 2.0, (b.Z0 + b.Z1) / 2.0, -b.Y0)
        };
    }

    // Сдвиг детали на её OffsetY вдоль оси Z хоста.
    public static CadRigidPose TemplateFrame(PhotoPlaqueResult result, string role) {
        ArgumentNullException.ThrowIfNull(result);
        // A missing part gives no shift. The result's Y axis is host Z, which is why OffsetY moves
        // the part along Z.
        var shift = result.Part(role)?.OffsetY ?? 0.0;
        var pose = Placement(result);
        return pose with { Origin = pose.Origin + new CadVector3(0, 0, shift) };
    }

    // Печатная поза детали: поза из параметров и поворот out.rot (0, если не задан).
    public static CadRigidPose PrintFrame(PhotoPlaqueResult result, string role) {
        ArgumentNullException.ThrowIfNull(result);
        // The rotation comes from the values only when "out.rot" is known; otherwise the pose
        // frame receives 0.
        var rotation = PhotoPlaqueParameterResolver.Known(result.Values, "out.rot")
            ? PhotoPlaqueParameterResolver.N(result.Values, "out.rot") : 0.0;
        return PhotoPlaqueTemplateDefinition.PoseFrame(role, PhotoPlaqueParameterResolver.Pose(result.Values), rotation);
    }

    // ---- Диагностика -----------------------------------------------------------

    // Невалидное, но строимое исполнение остаётся видимым: меш каждой роли для диагностики.
    public static IReadOnlyDictionary<string, CadMeshData>? BuildDiagnostic(
        PhotoPlaqueResult result, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(result);
        // Returns null for a valid result, which goes through Generate instead, and for one that
        // cannot be drawn.
        if (result.IsValid || !result.Drawable) return null;
        token.ThrowIfCancellationRequested();
        return result.Members.ToDictionary(
            r => r,
            r => DeskPlateGeometryKit.Transform(ToHost(result.Part(r)!.Mesh), TemplateFrame(result, r)),
            StringComparer.Ordinal);
    }

    // ---- Разрез ----------------------------------------------------------------

    // Две плоскости разреза: вертикальная по X и горизонтальная через середину изображения.
    public static IReadOnlyList<PhotoPlaqueSectionPlane> SectionPlanes(PhotoPlaqueResult result) {
        ArgumentNullException.ThrowIfNull(result);
        var dims = result.Dims;
        if (dims == null) return Array.Empty<PhotoPlaqueSectionPlane>();
        // The horizontal plane sits at the image's vertical middle: Iy0=10 and Hi=40 give 30.
        var mid = dims.Iy0 + dims.Hi / 2.0;
        return [
            new PhotoPlaqueSectionPlane("x", new CadVector3(1, 0, 0), 0.0, false, 0.0),
            new PhotoPlaqueSectionPlane("y", new CadVector3(0, 0, 1), mid, true, mid)
        ];
    }

    public CadMeshData BuildSection(
        PhotoPlaqueResult result,
        PhotoPlaqueSectionPlane plane,
        CadMeshData mesh,
        CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(plane);
        ArgumentNullException.ThrowIfNull(mesh);
        // Plane positions are mapped through the panel's template frame, so D is measured in the
        // panel's coordinates even when another mesh is cut.
        var local = TemplateFrame(result, "panel");
        // The cutter is a large box bounded at ±4000 whose one face sits at the mapped plane
        // position: its X for the vertical plane, its Z for the horizontal one.
        var cutter = !plane.Horizontal
            ? PlanterGeometry.Box(
                -4000, local.Point(new CadVector3(plane.D, 0, 0)).X,
                -4000, 4000, -4000, 4000)
            : PlanterGeometry.Box(
                -4000, 4000, -4000, 4000,
                local.Point(new CadVector3(0, 0, plane.D)).Z, 4000);
        try {
            return grk.Subtract(mesh, [cutter], token);
        } catch (Exception error)
        when (error is System.IO.InvalidDataException or InvalidOperationException) {
            // Kernel failures of these two types become a "B-PLQ-BOOLEAN" generation error; any
            // other exception propagates unchanged.
            throw new PhotoPlaqueGenerationException(
                "s.Wi",
                "B-PLQ-BOOLEAN",
                Fail());
        }
    }

    // Гейт варианта: валидный меш, не больше одной связной компоненты, замкнутый, положительный объём.
    public static bool MeshPassesGate(CadMeshData mesh, CancellationToken token = default) {
        ArgumentNullException.ThrowIfNull(mesh);
        try {
            StlMeshValidator.Validate(mesh);
        }
        catch (System.IO.InvalidDataException) {
            // A structurally invalid mesh fails the gate instead of throwing; other exception
            // types from the validator still propagate.
            return false;
        }
        // The analysis runs read-only, so the mesh is inspected but not repaired.
        var report = StlMeshAdvancedRepair.AnalyzeReadOnly(mesh, null, token);
        return report.ConnectedComponentCount <= 1
            && report is { IsWatertight: true, SignedVolume: > 0 };
    }

    // ---- Состояние шаблона -----------------------------------------------------

    public static PhotoPlaqueIdentityState Identity(CadPartSetTemplateInstance instance) {
        ArgumentNullException.ThrowIfNull(instance);
        var source = SourceFromInstance(instance);
        // The key joins the input fingerprint, generator version, role fingerprints sorted by
        // role, the source key and the rules epoch, so a change in any of them misses the cache;
        // output order does not matter.
        var key = string.Concat(
            instance.InputFingerprint, "|",
            instance.GeneratorVersion.ToString(CultureInfo.InvariantCulture), "|",
            string.Join(",", instance.Outputs
                .OrderBy(o => o.Role, StringComparer.Ordinal)
                .Select(o => o.Role + ":" + o.GeometryFingerprint)), "|",
            source.Key, "|", PhotoPlaqueGeometryRules.Epoch.ToString(CultureInfo.InvariantCulture));
        if (IdentityCache.TryGetValue(key, out var cached)) return cached;
        PhotoPlaqueResult? result = null;
        try {
            result = PhotoPlaqueEvaluator.EvaluateCached(
                new PhotoPlaqueInputs(instance.Parameters, null, source), null, default);
        } catch (Exception error)
        when (error is InvalidCastException or KeyNotFoundException) {
            // Evaluation failures of these two types are treated as no result, which makes the
            // state invalid.
            result = null;
        }
        var valid = result is { IsValid: true };
        var fingerprints = instance.Outputs.ToDictionary(
            o => o.Role, o => o.GeometryFingerprint, StringComparer.Ordinal);
        var state = PhotoPlaqueParameterResolver.IdentityDecide(
            instance.GeneratorVersion, valid, fingerprints,
            rule => {
                // Rebuilds each member's fingerprint under the given rule; null when there is no
                // result or any member cannot be built.
                if (result == null) return null;
                try {
                    return result.Members.ToDictionary(
                        r => r, r => PlanterGeometry.LocalFingerprint(
                            BuildMember(result, r, rule)), StringComparer.Ordinal);
                } catch (PhotoPlaqueGenerationException) {
                    return null;
                }
            });
        // An invalid state caused by a missing source is reported with the resource reason and
        // that issue's head as detail.
        if (state.State == "invalid" && result?.Issues.FirstOrDefault(i => i.Proto == "srcMissing") is { } missing)
            state = state with { Reason = "id.why.resource", Detail = missing.Head };
        // The identity cache is emptied once it holds more than 512 entries, then the new state is
        // stored.
        if (IdentityCache.Count > 512) IdentityCache.Clear();
        IdentityCache[key] = state;
        return state;
    }

    /// <summary>
    /// Keyed by the composite identity string built in Identity and shared by every caller.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PhotoPlaqueIdentityState> IdentityCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by SHA-256 hex, or by the digest a caller passes in; it holds only successful decodes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PhotoPlaqueDecodedImage> DecodeCache = new(StringComparer.Ordinal);

    public static string Fail() {
        // Generic failure text used as the message of most generation errors raised in this class.
        return PhotoPlaqueParameterResolver.Phrase("gen.fail");
    }
}
